// Stand-in for the core mod's ZENRIRIXCompany.Experience.Fonts.VanillaHudFace: the look of a stock HUD text,
// taken by VanillaHudText.StockFace and put on another label.
using TMPro;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.Fonts
{
    /// <summary>The look of a stock HUD text: its font, material, colour, style and spacing.</summary>
    public readonly struct VanillaHudFace
    {
        readonly TMP_FontAsset _font;
        readonly Material _material;
        readonly Color _color;
        readonly FontStyles _style;
        readonly float _characterSpacing;

        internal VanillaHudFace(TMP_Text source)
        {
            _font = source.font;
            _material = source.fontSharedMaterial;
            _color = source.color;
            _style = source.fontStyle;
            _characterSpacing = source.characterSpacing;
        }

        /// <summary>Gives the label this face at the given size; an empty face changes only the size.</summary>
        public void Style(TMP_Text label, float fontSize)
        {
            if (label == null) return;
            if (_font != null)
            {
                label.font = _font;
                if (_material != null) label.fontSharedMaterial = _material;
                label.color = _color;
                label.fontStyle = _style;
                label.characterSpacing = _characterSpacing;
            }
            label.fontSize = fontSize;
        }
    }
}
