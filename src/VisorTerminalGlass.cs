using System;

namespace SYVADEX
{
    // Eases the glass toward its terminal state over EaseSeconds and back.
    internal static class VisorTerminalGlass
    {
        internal const float EaseSeconds = 0.25f;

        // Terminal glare removes only half
        internal const float GlareShare = 0.5f;

        // Linear easing on unscaled time
        internal static float Step(float ease, bool active, bool atTerminal, float unscaledDeltaTime)
        {
            if (!active) return 0f;
            if (!(unscaledDeltaTime > 0f)) return ease;
            float step = unscaledDeltaTime / EaseSeconds;
            // At 60 fps, dt ≈ 0.0167 gives a step of ≈ 0.067, so a full ease takes about 15
            // frames.
            return atTerminal ? Math.Min(1f, ease + step) : Math.Max(0f, ease - step);
        }

        /// <summary>
        /// At ease 1 the rim bend is gone entirely; at ease 0.5 it is halved.
        /// </summary>
        internal static float RimBend(float configured, float ease) => configured * (1f - ease);
        /// <summary>
        /// At ease 1 the glare is configured × 0.5.
        /// </summary>
        internal static float Glare(float configured, float ease) => configured * (1f - GlareShare * ease);
    }
}
