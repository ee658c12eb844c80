using UnityEngine;

namespace SYVADEX
{
    // Color helpers for the round-end countdown timer's held color: RGB comparison, alpha
    // replacement, and the restore/release decisions. Pure functions over plain values.
    internal static class RoundEndColorOwnership
    {
        // Squared RGB distance under which two colors count as the same.
        private const float SameSquaredDistance = 1e-10f;

        internal static bool SameRgb(Color a, Color b)
        {
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b;
            // The result ignores alpha and uses a strict comparison. A 0.001 difference in one
            // channel squares to 1e-6, which is not the same. The threshold is about 1e-5 of total
            // RGB distance.
            return dr * dr + dg * dg + db * db < SameSquaredDistance;
        }

        // Alpha replaced, RGB exact.
        internal static Color AtAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        // Restore the held color only while the current color still matches the color seen when the
        // hold was taken.
        internal static bool ShouldRestoreHeld(Color current, Color seenAtHold)
        {
            // A color changed by anything else since the hold was taken is not overwritten. Alpha
            // changes alone do not block the restore.
            return SameRgb(current, seenAtHold);
        }

        // The held RGB with the current color's alpha.
        internal static Color Released(Color held, Color current)
        {
            // Only RGB comes from the hold. Whatever alpha the current color has survives the
            // release.
            return AtAlpha(held, current.a);
        }
    }
}
