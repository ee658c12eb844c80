/*
 * caches each sign's rect once, when the type is first used, by sampling the curved baseline
 * across its width; the per-frame queries only copy the cached four numbers out, and the overloads
 * taking a VisorInk either clear the owner's report or report that fixed rect under it.
 */
namespace SYVADEX.Themes.Immersive
{
    // the two sign classes' glass slots: the pickup prompt and the notice, both centred at 1280,
    // each reaching from the highest to the lowest point of its curved baseline plus a margin
    // above and below
    internal static class VisorInkSlots
    {
        internal const float PickupHalfWidth = 280f;
        internal const float NoticeHalfWidth = 400f;
        internal const float TriangleReach = 26.4f;
        internal const float TriangleHeight = 31.8f;

        private const float Centre = 1280f;
        private const int ExtentSteps = 128;

        // an unboxed per-frame query
        internal static void Pickup(out float left, out float top, out float right, out float bottom)
        {
            Read(PickupSlot, out left, out top, out right, out bottom);
        }

        internal static void Notice(out float left, out float top, out float right, out float bottom)
        {
            Read(NoticeSlot, out left, out top, out right, out bottom);
        }

        internal static void Pickup(VisorInk ink, object owner, bool shows)
        {
            if (ink == null)
                return;
            // hiding clears the owner's entry, so its rect stops counting among what the text
            // stands on.
            if (!shows)
            {
                ink.Clear(owner);
                return;
            }
            // the rect never changes, and Report returns early on an identical rect, so reporting
            // every shown frame bumps the ink's Version only on the first one.
            Pickup(out float left, out float top, out float right, out float bottom);
            ink.Report(owner, left, top, right, bottom);
        }

        internal static void Notice(VisorInk ink, object owner, bool shows)
        {
            if (ink == null)
                return;
            if (!shows)
            {
                ink.Clear(owner);
                return;
            }
            Notice(out float left, out float top, out float right, out float bottom);
            ink.Report(owner, left, top, right, bottom);
        }

        private static readonly float[] PickupSlot = Slot(PickupHalfWidth, 186f, 20.31f, 8.13f);
        private static readonly float[] NoticeSlot = Slot(NoticeHalfWidth, 227f, 31.54f, 0f);

        private static float[] Slot(float halfWidth, float above, float over, float under)
        {
            float left = Centre - halfWidth;
            float right = Centre + halfWidth;
            float low = VisorFrameNoticeModel.Baseline(left, above);
            float high = low;
            // samples ExtentSteps + 1 evenly spaced points, both ends included; for the pickup
            // that runs from 1000 to 1560 in steps of 4.375.
            for (int i = 1; i <= ExtentSteps; i++)
            {
                float y = VisorFrameNoticeModel.Baseline(left + (right - left) * i / ExtentSteps, above);
                low = System.Math.Min(low, y);
                high = System.Math.Max(high, y);
            }
            // top is the smallest sampled baseline minus `over`, bottom the largest plus `under`.
            return new float[] { left, low - over, right, high + under };
        }

        private static void Read(float[] slot, out float left, out float top, out float right, out float bottom)
        {
            left = slot[0];
            top = slot[1];
            right = slot[2];
            bottom = slot[3];
        }
    }
}
