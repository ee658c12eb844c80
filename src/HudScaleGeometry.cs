using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// The geometry of a box scaled about its pivot, as pure functions: a point maps as
    /// <c>pivot + scale * (v - pivot)</c>.
    /// </summary>
    internal static class HudScaleGeometry
    {
        /// <summary>A coordinate mapped about a pivot on one axis; identity for a scale of 1, a non-positive or non-finite scale, or a non-finite pivot.</summary>
        internal static float About(float value, float pivot, float scale)
        {
            // "!(scale > 0f)" also catches NaN.
            if (scale == 1f || !(scale > 0f) || float.IsInfinity(scale) || !Finite(pivot)) { return value; }
            // Example: pivot 540, value 0, scale 0.8 gives 540 − 432 = 108.
            return pivot + scale * (value - pivot);
        }

        /// <summary>
        /// A reserved top edge mapped about the box's centre by its scale; a non-positive
        /// edge means no reservation and passes through.
        /// </summary>
        internal static float ReservedEdge(float reservedTop1080, float boxCentre1080, float boxScale)
        {
            // Zero or a negative edge passes through unmapped.
            return reservedTop1080 > 0f ? About(reservedTop1080, boxCentre1080, boxScale) : reservedTop1080;
        }

        /// <summary>
        /// A measured top inset, less the distance a box scaled about its pivot pulls in a
        /// point <paramref name="topAbovePivot"/> above that pivot.
        /// </summary>
        internal static float LayoutTopInset(float measuredInset, float topAbovePivot, float boxScale)
        {
            // Example: inset 100, top 400 above the pivot, scale 0.8 gives 100 − 0.2 × 400 = 20.
            return boxScale != 1f && boxScale > 0f && !float.IsInfinity(boxScale) && Finite(topAbovePivot)
                ? measuredInset - (1f - boxScale) * topAbovePivot
                : measuredInset;
        }

        /// <summary>Rejects non-finite pivots before they can scale a coordinate.</summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
