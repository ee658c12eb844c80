/*
 * Copies a TextMeshPro text's style properties into an immutable value and writes them back to
 * that same text later. Capturing a null text yields the default snapshot, whose Restore does
 * nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Shared;

/// <summary>
/// Captures a TMP text's visible style, not Graphic.color alone: font, material, size, color, style,
/// spacing, alignment, wrapping, overflow and enabled state are restored field-for-field.
/// </summary>
internal readonly struct TextStyleSnapshot
{
    // A target captured when the style snapshot was taken.
    private readonly TMP_Text _target;
    private readonly TMP_FontAsset _font;
    private readonly Material _fontSharedMaterial;
    private readonly float _fontSize;
    private readonly Color _color;
    private readonly FontStyles _fontStyle;
    private readonly float _characterSpacing;
    private readonly float _lineSpacing;
    private readonly TextAlignmentOptions _alignment;
    private readonly bool _enableWordWrapping;
    private readonly TextOverflowModes _overflowMode;
    private readonly bool _enabled;

    /// <summary>
    /// Reads each property once, so later property assignments on the text do not change the
    /// snapshot.
    /// </summary>
    private TextStyleSnapshot(TMP_Text target)
    {
        _target = target;
        _font = target.font;
        _fontSharedMaterial = target.fontSharedMaterial;
        _fontSize = target.fontSize;
        _color = target.color;
        _fontStyle = target.fontStyle;
        _characterSpacing = target.characterSpacing;
        _lineSpacing = target.lineSpacing;
        _alignment = target.alignment;
        _enableWordWrapping = target.enableWordWrapping;
        _overflowMode = target.overflowMode;
        _enabled = target.enabled;
    }

    /// <summary>The captured target.</summary>
    internal TMP_Text Target => _target;

    internal static TextStyleSnapshot Capture(TMP_Text target)
    {
        return target == null ? default : new TextStyleSnapshot(target);
    }

    internal void Restore()
    {
        // Unity's overloaded null check also catches a text destroyed since capture, making
        // Restore a no-op then.
        if (_target == null)
        {
            return;
        }

        // Properties are written back in capture order with enabled last, so the text is
        // re-enabled only after every style field is set.
        _target.font = _font;
        _target.fontSharedMaterial = _fontSharedMaterial;
        _target.fontSize = _fontSize;
        _target.color = _color;
        _target.fontStyle = _fontStyle;
        _target.characterSpacing = _characterSpacing;
        _target.lineSpacing = _lineSpacing;
        _target.alignment = _alignment;
        _target.enableWordWrapping = _enableWordWrapping;
        _target.overflowMode = _overflowMode;
        _target.enabled = _enabled;
    }
}
