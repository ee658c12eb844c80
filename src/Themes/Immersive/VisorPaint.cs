/*
 * Creates a visor text label from a text description, mapping its alignment to a TextMesh Pro
 * baseline alignment and falling back to the text kind's name when no text is given.
 */
using TMPro;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>TMP wording and layout only.</summary>
    internal static class VisorPaint
    {
        internal static VisorFrameLabel Label(Transform parent, TMP_FontAsset? font, in VisorText text)
        {
            TextAlignmentOptions align = text.Align == VisorAlign.Right ? TextAlignmentOptions.BaselineRight :
                text.Align == VisorAlign.Centre ? TextAlignmentOptions.Baseline : TextAlignmentOptions.BaselineLeft;
            VisorFrameLabel label = new VisorFrameLabel(
                parent, text.Text ?? text.Kind.ToString(), font, text.Cap, text.Level, align, text.Colour);
            label.SetSpacing(text.Spacing);
            return label;
        }
    }
}
