using System;
using TMPro;
using UnityEngine;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// A text's font asset together with its shared material.
/// </summary>
internal readonly struct HairlineFontPair : IEquatable<HairlineFontPair>
{
    internal readonly TMP_FontAsset Font;
    internal readonly Material Material;

    internal HairlineFontPair(TMP_FontAsset font, Material material)
    {
        Font = font;
        Material = material;
    }

    /// <summary>
    /// The pair a text currently draws with.
    /// </summary>
    internal static HairlineFontPair Read(TMP_Text text)
    {
        return new HairlineFontPair(text.font, text.fontSharedMaterial);
    }

    /// <summary>
    /// Writes the pair to a text, skipping a missing half.
    /// </summary>
    internal void WriteTo(TMP_Text text)
    {
        // This is a reference check, not Unity's ==, so only a null reference skips its half.
        if (Font is not null)
        {
            text.font = Font;
        }

        if (Material is not null)
        {
            text.fontSharedMaterial = Material;
        }
    }

    public bool Equals(HairlineFontPair other)
    {
        // Equality is by reference: two distinct assets with identical content are not equal.
        return ReferenceEquals(Font, other.Font) && ReferenceEquals(Material, other.Material);
    }

    public override bool Equals(object obj)
    {
        return obj is HairlineFontPair other && Equals(other);
    }

    public override int GetHashCode()
    {
        // A null half contributes zero to the hash.
        return (Font is not null ? Font.GetHashCode() * 397 : 0)
            ^ (Material is not null ? Material.GetHashCode() : 0);
    }
}
