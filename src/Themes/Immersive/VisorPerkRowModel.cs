/*
 * Rules for showing and placing perk icons in the HUD tray: icons draw only while root and vitals
 * are live, and each shown icon gets a slot ranked by its x.
 */
namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Geometry law of the HUD perk tray, stated once for both the authored seat and the
    /// tumble fallback.
    /// </summary>
    internal static class VisorPerkRowModel
    {
        internal const float TrackStart = 165f;
        internal const float Box = 28.5f;
        internal const float Pitch = 34.2f;
        internal const float FirstLeft = 171.25f;
        internal const float Above = 16.25f;
        internal const float FramePer1080 = 1.3333334f;

        internal static bool Draws(bool rootAlive, bool vitalsLive) => rootAlive && vitalsLive;

        internal static bool HidesStock(bool vitalsLive) => vitalsLive;

        internal static bool OwesStockAlpha(bool owed, bool hid, bool hides)
        {
            return !hides && (owed || hid);
        }

        /// <summary>
        /// Rank among shown icons by x, ties broken by index; a hidden icon gets -1. Shown icons at
        /// x 10, 5, 5 get slots 2, 0, 1.
        /// </summary>
        internal static int Slot(int icon, bool[] shown, float[] x, int count)
        {
            if (!shown[icon]) return -1;
            int slot = 0;
            for (int other = 0; other < count; other++)
                if (other != icon && shown[other] && (x[other] < x[icon] || (x[other] == x[icon] && other < icon))) slot++;
            return slot;
        }

        /// <summary>
        /// Slots step 34.2 right from 185.5; offsets scale by FramePer1080, and the centre y is
        /// Above less than the track line's y at that left.
        /// </summary>
        internal static void Place(int slot, float offsetX, float offsetY, float topLineShift,
            out float centreX, out float centreY)
        {
            float left = 185.5f + slot * Pitch;
            centreX = left + offsetX * FramePer1080;
            centreY = VisorVitalsTexts.TrackY(left, topLineShift) - Above - offsetY * FramePer1080;
        }
    }
}
