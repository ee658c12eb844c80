namespace SYVADEX
{
    /// <summary>
    /// Frame stamps of custom fog and rain drawing. Stock condensation is suppressed while either
    /// drew in this frame or the previous one.
    /// </summary>
    internal static class VisorCondensationSuppression
    {
        private static bool _fogMarked;
        private static int _fogFrame;
        private static bool _rainMarked;
        private static int _rainFrame;
        private static bool _planMarked;
        private static int _planFrame;
        private static bool _planBroken;

        internal static void MarkFogDrawn(int frame)
        {
            _fogFrame = frame;
            _fogMarked = true;
            _planBroken = false;
        }

        internal static void MarkRainDrawn(int frame)
        {
            _rainFrame = frame;
            _rainMarked = true;
            _planBroken = false;
        }

        /// True while the painted condensation plan still represents this frame: a re-plan
        /// on a new frame after a plan frame that neither fog nor rain stamped breaks it
        /// until the next fog or rain mark.
        internal static bool PlanDraw(int frame)
        {
            // A plan left from an earlier frame that no fog or rain mark matched breaks the plan.
            // It stays broken until MarkFogDrawn or MarkRainDrawn clears it.
            if (_planMarked && _planFrame != frame && !Stamped(_planFrame))
            {
                _planBroken = true;
            }
            _planFrame = frame;
            _planMarked = true;
            return !_planBroken;
        }

        internal static bool ShouldSuppress(int frame)
        {
            return Recent(_fogMarked, _fogFrame, frame) || Recent(_rainMarked, _rainFrame, frame);
        }

        internal static bool Request(bool suppress, bool requested)
        {
            return requested && !suppress;
        }

        internal static float SpriteAlpha(bool suppress, float vanillaAlpha)
        {
            return suppress ? 0f : vanillaAlpha;
        }

        internal static void ResetPlan()
        {
            _planMarked = false;
            _planFrame = 0;
            _planBroken = false;
        }

        /// Clears the fog and rain frame stamps as well as the plan, so no frame stamp can
        /// pair with a later scene's frame count.
        internal static void Reset()
        {
            _fogMarked = false;
            _fogFrame = 0;
            _rainMarked = false;
            _rainFrame = 0;
            ResetPlan();
        }

        private static bool Recent(bool marked, int stamp, int frame)
        {
            if (!marked)
            {
                return false;
            }
            // Widened to long so the subtraction cannot overflow. Example: stamp 100 suppresses
            // frames 100 and 101 but not 102; an earlier frame gives a negative delta and does not
            // count.
            long delta = (long)frame - stamp;
            return delta == 0L || delta == 1L;
        }

        private static bool Stamped(int frame)
        {
            return _fogMarked && _fogFrame == frame || _rainMarked && _rainFrame == frame;
        }
    }
}
