using System;
using TMPro;
using UnityEngine;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Owns the HairlineBootLine's lifetime across theme changes.
/// </summary>
internal sealed class HairlineBootLinePresenter
{
    private readonly Func<bool> _isHairline;
    private readonly Func<TMP_FontAsset?> _font;
    private readonly string? _version;
    private Transform? _bound;
    private HairlineBootLine? _line;

    // Stylings that came apart leave their failure count behind on the handed-back line;
    // the presenter keeps the tally so the total stays observable across swaps.
    private int _handedBackFailures;

    internal HairlineBootLinePresenter(Func<bool> isHairline, Func<TMP_FontAsset?> font, string? version)
    {
        _isHairline = isHairline ?? throw new ArgumentNullException(nameof(isHairline));
        _font = font ?? throw new ArgumentNullException(nameof(font));
        _version = version;
    }

    internal bool Applied => _line != null;

    /// <summary>
    /// Every failure this presenter's styling ever left behind, retired lines included.
    /// </summary>
    internal int LedgerFailures => _handedBackFailures + (_line?.Failures ?? 0);

    internal void Bind(Transform systemsOnline)
    {
        // Binding the same subtree again keeps the current line. A different subtree first
        // restores the line against the old one.
        if (_bound != null && ReferenceEquals(_bound, systemsOnline)) return;
        DropLine();
        _bound = systemsOnline;
    }

    internal void ThemeChanged()
    {
        // Unity's null check is also true when the bound transform has been destroyed.
        if (_bound == null)
        {
            // Watched a subtree that has since gone — nothing left to act on.
            DropLine();
            _bound = null;
            return;
        }

        bool hairline = _isHairline();
        if (hairline && _line == null)
        {
            // Apply may return null, for example when the text is missing. That leaves Applied
            // false, and the next theme change tries again.
            _line = HairlineBootLine.Apply(_bound, _font(), _version);
        }
        else if (!hairline && _line != null)
        {
            DropLine();
        }
    }

    /// <summary>
    /// Restores the line and forgets the bound subtree.
    /// </summary>
    internal void Release()
    {
        DropLine();
        _bound = null;
    }

    internal bool Owns(Transform? target) => _line is { } line && line.Owns(target);

    private void DropLine()
    {
        HairlineBootLine? line = _line;
        if (line == null) return;
        // The field is cleared before Restore, so a Restore that throws cannot leave a restored
        // line installed.
        _line = null;
        line.Restore();
        // Failures is read after Restore, so failures that happen while restoring are counted.
        _handedBackFailures += line.Failures;
    }
}
