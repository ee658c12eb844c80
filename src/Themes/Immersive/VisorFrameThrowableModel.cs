/*
 * Tracks one throwable display state (shown, count clamped to 0–999, held), derives fade levels
 * for its icon and count text, and places it against a hotbar anchor. Set bumps Version only on a
 * real change, so a reader can compare versions to skip redrawing. Place uses the row's anchor and
 * shear to turn ink extents into icon and text positions.
 */
using System;

namespace SYVADEX.Themes.Immersive
{
    internal sealed class VisorFrameThrowableModel
    {
        internal const float IconBox = 0.68f;

        internal const float IconLevel = 0.8f;
        internal const float EmptyIconLevel = 0.3f;

        internal const float CountCap = 16.243654f;

        internal const float CountSpacing = 0.54229933f;

        internal const float CountLevel = 0.92f;
        internal const float KeyLevel = 0.85f;
        internal const float TextGap = 8.676789f;
        internal const float CountDrop = 17.258883f;
        internal const float KeyRise = 7.106599f;

        internal const int MaxCount = 999;

        internal bool Shown { get; private set; }
        internal int Count { get; private set; }
        internal bool Held { get; private set; }

        internal int Version { get; private set; }

        // Whether anything changed.
        internal bool Set(bool shown, int count, bool held)
        {
            // Clamped before the comparison, so out-of-range repeats match the stored value and
            // are not reported as changes; for example, -3 becomes 0 and 1500 becomes 999.
            count = count < 0 ? 0 : count > MaxCount ? MaxCount : count;
            if (shown == Shown && count == Count && held == Held)
            {
                return false;
            }
            Shown = shown;
            Count = count;
            Held = held;
            Version++;
            return true;
        }

        internal float IconLevelNow => Count == 0 ? EmptyIconLevel : IconLevel;

        internal bool CountWarns => Count == 0;

        /// <summary>
        /// held is the blend factor passed to VisorSlotFade.Level. An empty count always draws at
        /// full level 1.0, alongside CountWarns.
        /// </summary>
        internal float CountLevelAt(float held)
        {
            return Count == 0 ? 1.0f : VisorSlotFade.Level(CountLevel, 1.0f, held);
        }

        internal static float KeyLevelAt(float held)
        {
            return VisorSlotFade.Level(KeyLevel, 1.0f, held);
        }

        internal static bool Place(VisorFrameHotbarModel row, float inkLeft,
            float inkTop, float inkRight, float inkBottom, out VisorThrowablePlace place)
        {
            place = default(VisorThrowablePlace);
            if (!row.ThrowableAnchor(out float anchorX, out float anchorY,
                out float shear))
            {
                return false;
            }
            // The origin sits one ink width left of the anchor and rises with the shear. For
            // example, inkLeft 2, inkRight 30, anchor (100, 50) and shear 0.1 give width 32,
            // OriginX 68, OriginY 46.8 and InkRight 98.
            float width = inkLeft + inkRight;
            place.Shear = shear;
            place.OriginX = anchorX - width;
            place.OriginY = anchorY - shear * width;
            place.InkLeft = place.OriginX + inkLeft;
            place.InkRight = place.OriginX + inkRight;
            float centreX = (inkLeft + inkRight) * 0.5f;
            place.IconX = place.OriginX + centreX;
            // The icon's vertical centre follows the slant at its horizontal centre.
            place.IconY = place.OriginY + (inkTop + inkBottom) * 0.5f + shear * centreX;
            place.IconBox = IconBox * (inkBottom - inkTop);
            place.TextX = place.InkRight + TextGap;
            // Both text baselines take the slant's rise at TextX, so they follow the sheared line.
            float yGain = shear * (place.TextX - place.OriginX);
            place.CountBaseline = place.OriginY + inkTop + yGain + CountDrop;
            place.KeyBaseline = place.OriginY + inkBottom + yGain - KeyRise;
            return true;
        }
    }
}
