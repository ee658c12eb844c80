using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A key cap in the frame: a sheet graphic for the key picture plus frame labels
/// for its text, with rulers that measure a caption's width in its own style.
/// The layer's light and ink apply to both.
/// </summary>
internal sealed class VisorFrameKeyCap
{
    private const string Ellipsis = "\u2026"; //Horizontal ellipsis, narrower than "...".

    private readonly Transform _root;
    private readonly TMP_FontAsset _font;
    private readonly VisorTipSheetGraphic _graphic;
    private readonly VisorTextWidth _measure;
    private readonly string _ellipsis;
    private VisorFrameLabel _text;
    private VisorHudLight _light;
    private Color32 _colour;
    private float _level;
    private bool _drawn;
    private readonly VisorKeyPicture _picture = new();

    //One label per caption size.
    private readonly List<VisorFrameLabel> _texts = new(2);
    private readonly List<float> _textCaps = new(2);

    //One ruler per caption size.
    private readonly List<VisorFrameLabel> _rulers = new(2);
    private readonly List<float> _rulerCaps = new(2);

    internal VisorFrameKeyCap(Transform root, string name, TMP_FontAsset font, Sprite sheet, VisorHudLight light)
    {
        _root = root;
        _font = font;
        _light = light;
        // The cap starts in the frame colour at full level, so it is tinted before any SetInk.
        _colour = ImmersiveStyle.Frame;
        _level = 1;
        _graphic = VisorTipSheetGraphic.Create(root, name, sheet,
            VisorFrameSpriteInk.Tint(_colour, _level));
        _graphic.UseLight(light);
        _measure = new VisorTextWidth(Measure);
        // This falls back to three dots when the font and its fallbacks lack the ellipsis. The
        // check may also add the glyph to a dynamic atlas.
        _ellipsis = font != null && font.HasCharacter(Ellipsis[0], true, true) ? Ellipsis : "...";
    }

    internal bool Shown => _picture.Shown;

    internal VisorTipCell Cell => _picture.Cell;

    internal float Width => _picture.Width;

    internal float MinWidth => _picture.MinWidth;

    internal bool SetLabel(string label) =>
        _picture.SetLabel(label, ControlTipBindingGlyphs.UsingController,
            _graphic.HasSheet, _measure, _ellipsis, null);

    internal bool SetLabel(string label, string path, bool pad) =>
        _picture.SetLabel(label, pad, _graphic.HasSheet, _measure, _ellipsis, path);

    internal void SetInk(Color32 colour, float level)
    {
        // Alpha is not compared, so only a change in RGB or level counts.
        if (colour.r == _colour.r && colour.g == _colour.g && colour.b == _colour.b && level == _level) return;
        _colour = colour;
        _level = level;
        _graphic.color = VisorFrameSpriteInk.Tint(colour, level);
        // Only the label in use is re-inked, and its own style level still scales the layer level.
        if (_text != null) Ink(_text, _picture.Text.Level);
    }

    /// <summary>
    /// Draws the key with its ink from left over width (a width under Width cuts the caption), on
    /// the straight line through (lineX, lineY) with the given shear; an unshown key hides.
    /// </summary>
    internal void Draw(float left, float width, float lineX, float lineY, float shear)
    {
        if (!_picture.Shown) { Hide(); return; }
        _picture.Lay(new VisorStraightLine(lineX, lineY, shear), left, width, _measure, _ellipsis);
        VisorTipText text = _picture.Text;
        VisorFrameLabel label = TextFor(text.Cap);
        if (_text != null && !ReferenceEquals(_text, label)) _text.Show(false);
        _text = label;
        label.SetText(text.Text);
        label.SetSpacing(text.Spacing);
        Ink(label, text.Level);
        label.Place(text.X, text.Y, text.Slope, 0f, 0f);
        label.Show(text.Text.Length > 0);
        _graphic.Draw(_picture);
        _drawn = true;
    }

    internal void Hide()
    {
        if (!_drawn) return;
        _drawn = false;
        _graphic.Draw(null);
        _text?.Show(false);
    }

    internal void UseLight(VisorHudLight light)
    {
        _light = light;
        _graphic.UseLight(light);
        // Rulers get no light, since they are never shown.
        for (int i = 0; i < _texts.Count; i++) _texts[i].UseLight(light);
    }

    private void Ink(VisorFrameLabel label, float styleLevel)
    {
        label.SetColour(_colour);
        label.SetLevel(_level * styleLevel);
    }

    private VisorFrameLabel TextFor(float cap)
    {
        // This is an exact float match, and each distinct caption size keeps its own label from
        // then on.
        int i = _textCaps.IndexOf(cap);
        if (i >= 0) return _texts[i];
        var text = VisorPaint.Label(_root, _font,
            new VisorText { Text = "KeyText", Cap = cap, Align = VisorAlign.Centre, Level = _level, Colour = _colour });
        text.UseLight(_light);
        _texts.Add(text);
        _textCaps.Add(cap);
        return text;
    }

    /// <summary>
    /// The width of <paramref name="text"/> in the caption's style, measured on a
    /// hidden ruler kept per caption size with the style's spacing.
    /// </summary>
    private float Measure(string text, in VisorText style)
    {
        int i = _rulerCaps.IndexOf(style.Cap);
        VisorFrameLabel ruler;
        if (i >= 0) ruler = _rulers[i];
        else
        {
            // Left-aligned and never inked or lit, because only its text width matters.
            ruler = VisorPaint.Label(_root, _font, new VisorText { Text = "KeyRuler", Cap = style.Cap, Align = VisorAlign.Left });
            ruler.Show(false); //Only a measure, never shown.
            _rulers.Add(ruler);
            _rulerCaps.Add(style.Cap);
        }
        // Spacing is set on every call because one ruler serves every style of this caption size.
        ruler.SetSpacing(style.Spacing);
        ruler.SetText(text);
        return ruler.Measure();
    }
}
