using TMPro;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    // the face's all-caps advance per cap height, measured by TMP itself as the difference
    // between a long and a short run of capitals.
    internal static class VisorFontRuler
    {
        private const string RulerShort = "HH";
        private const string RulerLong = "HHHHHHHHHHHH";

        // fallback when no advance could be measured.
        internal static float AdvancePerCap(Transform parent, TMP_FontAsset font, float cap, float fallback, bool topLine = false)
        {
            // a hidden label of the same kind as the ones it sizes.
            VisorFrameLabel ruler = new VisorFrameLabel(parent, "Ruler", font, cap, 0f, TextAlignmentOptions.BaselineLeft, ImmersiveStyle.Frame, false, 0f, topLine);
            ruler.Show(false);
            ruler.SetText(VisorFontRuler.RulerShort);
            float narrow = ruler.Measure();
            ruler.SetText(VisorFontRuler.RulerLong);
            // Subtracting the short run cancels overhead common to both runs over the 10 extra
            // glyphs. Widths of 30 and 120 give 9 per glyph, which is 0.9 at cap 10.
            float advance = (ruler.Measure() - narrow) / (VisorFontRuler.RulerLong.Length - VisorFontRuler.RulerShort.Length);
            // A zero, negative or NaN advance falls back.
            return advance > 0f ? advance / cap : fallback;
        }
    }
}
