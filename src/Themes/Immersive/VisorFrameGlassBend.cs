using UnityEngine;

namespace SYVADEX.Themes.Immersive {
    /// <summary>
    /// Reading the flat panel THROUGH the glass: every visor line follows the
    /// pane's projected form (VisorGlassBend), and a label is placed at the
    /// bend's height with its slope and curvature.
    /// </summary>
    internal static class VisorFrameGlassBend {
        /// <summary>One label at (x, y) on the glass.</summary>
        internal static void Place(VisorFrameLabel label, float x, float y) {
            label.Place(x, VisorGlassBend.Y(x, y),
                VisorGlassBend.Slope(x, y), 0f, VisorGlassBend.Curve(x, y));
        }

        /// <summary>One straight rule as a chain: its two ends plus every rim
        /// sample between them, each lifted through the bend.</summary>
        internal static void Rule(VisorFrameStrokes strokes,
            float x0, float x1, float y, float level, float width, Color32 colour) {
            strokes.Begin();
            strokes.Point(x0, VisorGlassBend.Y(x0, y), level);
            // Starts from x0 at 40 units per index; the `x > x0` test below skips any sample not
            // past x0, so no point repeats an end.
            for (int k = (int)Mathf.Floor(x0 / 40f - 0.5f) + 1; ; k++) {
                float x = VisorFrameRim.SampleX(k);
                // Stops at the first sample at or past x1; the negated test also stops on NaN.
                if (!(x < x1)) break;
                if (x > x0) strokes.Point(x, VisorGlassBend.Y(x, y), level);
            }
            strokes.Point(x1, VisorGlassBend.Y(x1, y), level);
            strokes.End(width, false, colour, 0f, true);
        }

        /// <summary>A group takes its own fade past an ancestor's gate.
        /// Idempotent, and only ever sets it to true.</summary>
        internal static void FreeOfRootGate(CanvasGroup group) {
            // Reading first skips a redundant property write.
            if (group != null && !group.ignoreParentGroups) group.ignoreParentGroups = true;
        }

        internal static float GateAlpha { get { return GameplayHudHost.RoundEndGlassAlpha; } }
    }
}
