using TMPro;
using ZENRIRIXCompany.Experience.Fonts;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Bare font identity and face-state equality only. Oversized instances preserve vanilla
    /// font/material/raycast/color/fallback/rich-text/spacing/flow; no layout policy lives here.
    /// </summary>
    internal static class VanillaTooltipLabelStyle
    {
        internal static void Style(TMP_Text label, in VanillaHudFace face)
        {
            // Size always comes from the policy's FontSize.
            face.Style(label, VanillaTooltipPolicy.FontSize);
        }

        internal static void Mirror(TMP_Text label, TMP_Text source)
        {
            // Assigns only on a difference, so a matching frame writes nothing.
            if (label.color != source.color) label.color = source.color;
        }
    }
}
