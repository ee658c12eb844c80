namespace SYVADEX.Themes.Immersive
{
    // The loading screen's two readouts. Each keeps its text until a different raw string arrives;
    // the raw string is upper-cased and cut to the readout's width, ending in "..." when it does
    // not fit.
    internal sealed class VisorLoadingTextModel
    {
        internal const float SecondBaseline = 152.75f;

        /// <summary>
        /// Null reads as empty; the invariant culture keeps the casing the same whatever the
        /// player's locale.
        /// </summary>
        internal static string Capitals(string text) => text == null ? string.Empty : text.ToUpperInvariant();

        // Each line's own height, spacing, level and colour.
        internal static readonly VisorText LineStyle = new VisorText
        {
            Text = "Line", Cap = 26f, Spacing = 2.603037f,
            Align = VisorAlign.Centre, Level = 0.92f, Colour = ImmersiveStyle.Frame
        };
        internal static readonly VisorText StatusStyle = new VisorText
        {
            Text = "Status", Cap = 20.3f, Spacing = 3.470716f,
            Align = VisorAlign.Centre, Level = 0.6f, Colour = ImmersiveStyle.Frame
        };

        internal bool SetLine(string raw, VisorTextWidth measure)
            => Set(ref _lineRaw, ref _line, raw, in LineStyle, measure);
        internal bool SetStatus(string raw, VisorTextWidth measure)
            => Set(ref _statusRaw, ref _status, raw, in StatusStyle, measure);

        // The strings go back to unknown, and the texts empty until the next write.
        internal void Reset()
        {
            // After a reset any non-null string redraws, but a null one matches the null kept here
            // and leaves the texts empty.
            _lineRaw = _statusRaw = null;
            _line = _status = string.Empty;
        }

        private static bool Set(ref string last, ref string drawn, string raw, in VisorText style,
            VisorTextWidth measure)
        {
            // Ordinal comparison: only an exact change of raw text costs a new measure and cut.
            if (string.Equals(raw, last, System.StringComparison.Ordinal))
                return false;
            last = raw;
            // Both readouts are cut to a width of 1152.
            drawn = VisorTopRightModel.Cut(Capitals(raw), 1152f, in style, measure, "...");
            return true;
        }

        // The layer's fade-in times its fade-out times its own alpha.
        internal static float Level(float sinceShow, float sinceHide, float layerAlpha)
        {
            // Either fade at zero hides the readout, whatever the layer's alpha.
            return VisorFrameNoticeModel.WarningFadeInAlpha(sinceShow)
                * VisorFrameNoticeModel.WarningFadeOutAlpha(sinceHide) * layerAlpha;
        }

        // A parabola through the compass base line, lowered by `below`, at both ends and the middle
        // of the span; an empty span takes the base line's slope at its middle and no bend.
        internal static void Fit(float left, float right, float below, out float midX, out float midY,
            out float slope, out float bend)
        {
            midX = (left + right) / 2;
            midY = VisorFrameLayout.CompassBaseY(midX) + below;
            float half = (right - left) / 2;
            // The negated test also catches a reversed span and NaN ends.
            if (!(half > 0f))
            {
                slope = VisorFrameLayout.CompassSlope(midX);
                bend = 0f;
                return;
            }
            float l = VisorFrameLayout.CompassBaseY(left) + below;
            float r = VisorFrameLayout.CompassBaseY(right) + below;
            // The rise from end to end over the span's width.
            slope = (r - l) / (2 * half);
            // With y = midY + slope * dx + bend * dx², both ends sum to 2 * midY + 2 * bend *
            // half²; l 10, r 14, midY 11, half 2 give slope 1 and bend 0.25.
            bend = ((l + r) / 2 - midY) / (half * half);
        }
        private string _lineRaw;
        private string _statusRaw;
        private string _line = string.Empty;
        private string _status = string.Empty;
        internal string Line => _line;
        internal string Status => _status;
    }
}
