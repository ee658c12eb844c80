using System;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Plays a slot's theme motion cue through its attached presenter, returning the
    /// presenter's duration, or 0 where nothing was played (no attachment, or a
    /// non-positive duration), which the consumer's own duration then covers. A throwing
    /// presenter warns once per surface, not per frame.
    /// </summary>
    internal static class HudSurfaceSlotMotion
    {
        /// <summary>
        /// Indexed by the surface's integer value. The flags are static, so each warning appears
        /// once for the process's lifetime.
        /// </summary>
        private static readonly bool[] Warned = new bool[29];

        internal static float PlayCue(this HudSurfaceSlot slot, HudMotionCue cue)
        {
            HudSurfaceAttachment attachment = slot?.Attachment;
            // With no attachment nothing plays, and the consumer's own duration covers the motion.
            if (attachment is null) { return 0f; }
            try
            {
                float duration = attachment.Play(cue);
                // Zero or a negative duration becomes 0, which hands timing back to the consumer.
                return duration > 0f ? duration : 0f;
            }
            catch (Exception e)
            {
                int index = (int)slot.Surface;
                if (!Warned[index])
                {
                    Warned[index] = true;
                    UiPlugin.Log?.LogWarning("[SYVADEX] HUD theme attachment for " + slot.Surface + " failed to play " + cue
                        + "; keeping the consumer's motion: " + e.Message);
                }

                return 0f;
            }
        }
    }
}
