/*
 * Rate gives up to five beads per second, shaped by haze between BeadStartHaze and BeadFullHaze
 * and scaled by fog strength capped at 1. Wipe gives the clearing that rain height drives.
 * SpawnWeight estimates the visor's soft rim from a fixed shape, a top band and a chin cut-out. It
 * then feeds either nearness to that rim or the side position into VisorFogFrontModel, together
 * with the arrive and clear fronts, to weight each point.
 */
using System;

namespace SYVADEX
{
    /// Pure rules behind the visor fog beads: their spawn rate, their wipe and where on the
    /// glass they may spawn as the fog fronts arrive and clear.
    internal static class VisorFogBeadModel
    {
        /// <summary>
        /// No beads below haze 0.35. The haze factor reaches its full value at 0.75.
        /// </summary>
        internal const float BeadStartHaze = 0.35f;
        internal const float BeadFullHaze = 0.75f;

        internal const float BeadsPerSecond = 5f;

        internal const float BeadClear = 0.75f;
        internal const float BeadClearGain = 4f;

        internal static float Rate(float haze, float strength)
        {
            return BeadsPerSecond * VisorFogModel.SmoothStep(BeadStartHaze, BeadFullHaze, haze)
                   * Math.Min(1f, VisorFogModel.Strength(strength));
        }

        /// <summary>
        /// With a clamp to 0..1: rain height 0.1 gives 0.75 × 0.4 = 0.3, and 0.25 or more gives the
        /// full 0.75.
        /// </summary>
        internal static float Wipe(float rainHeight)
        {
            return BeadClear * VisorFogModel.Clamp01(rainHeight * BeadClearGain);
        }

        internal const float RestAspect = 1.6538461f;
        internal const float TopBandCentreHeight = 0.08f;
        internal const float TopBandSideHeight = 0.005f;
        internal const float ChinWidth = 0.33333334f;
        internal const float ChinHeight = 0.09f;
        internal const float SoftRimInside = 0.24f;
        internal const float SoftRimReach = 0.36f;

        internal static float ApproxSoftRim(float u, float v)
        {
            u = VisorFogModel.Clamp01(u);
            v = VisorFogModel.Clamp01(v);
            float centred = 2f * u - 1f;
            // The top band is 0.08 tall at the centre (u = 0.5) and narrows to 0.005 at the sides,
            // so at the centre top = 0.92 - v.
            float top = 1f - (TopBandSideHeight
                + (TopBandCentreHeight - TopBandSideHeight) * (1f - centred * centred)) - v;
            // Horizontal distances outside the chin's central third are scaled by RestAspect
            // before being measured.
            float across = (Math.Abs(u - 0.5f) - ChinWidth * 0.5f) * RestAspect;
            float down = v - ChinHeight;
            // A box distance: outside the chin it is the straight-line distance to the box, and
            // inside it is the larger of the two negative gaps.
            float chin = across > 0f || down > 0f
                ? (float)Math.Sqrt(Math.Max(0f, across) * Math.Max(0f, across)
                                   + Math.Max(0f, down) * Math.Max(0f, down))
                : Math.Max(across, down);
            // The nearer of the band and the chin decides the value, and inverting the smooth step
            // makes it highest close to the rim.
            return 1f - VisorFogModel.SmoothStep(-SoftRimInside, SoftRimReach, Math.Min(top, chin));
        }

        internal static float ApproxRimNear(float u, float v)
        {
            u = VisorFogModel.Clamp01(u);
            v = VisorFogModel.Clamp01(v);
            return VisorFogFrontModel.RimNear(ApproxSoftRim(u, v), u, v, RestAspect);
        }

        internal static float ApproxRimOrder(float u, float v)
        {
            return VisorFogFrontModel.ArriveOrder(ApproxRimNear(u, v), 0.5f, 0.65f);
        }

        internal static float ApproxSideOrder(float u, bool mirrored)
        {
            return VisorFogModel.Clamp01(VisorFogFrontModel.SideU(u, mirrored));
        }

        internal static float ApproxClearOrder(float u, float v)
        {
            return VisorFogFrontModel.ClearOrder(ApproxRimNear(u, v), 0.5f, 0.65f);
        }

        internal static float SpawnWeight(float u, float v, float arriveFront, float clearFront, bool steamSource, bool mirrored)
        {
            // A steam source spreads by side position (optionally mirrored) instead of rim
            // nearness. Clearing always follows the rim.
            return VisorFogFrontModel.Amount(arriveFront, clearFront,
                steamSource ? ApproxSideOrder(u, mirrored) : ApproxRimOrder(u, v), ApproxClearOrder(u, v), 0.5f);
        }
    }
}
