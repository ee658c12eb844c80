using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX
{
    // Decides how hotbar mesh effects are treated. A copy is detected by identity: an instance that
    // was not created while an attach was in progress and does not carry the original flag is a
    // copy (Unity deserializes prefab instances without running field initializers). Only originals
    // recolor; existing effects are kept, destroyed at once, or destroyed deferred.
    internal static class StockInkCopyGuard
    {
        internal enum ExistingStep
        {
            Keep,
            DestroyNow,
            DestroyDeferred
        }

        internal static bool IsCopy(bool attaching, bool original)
        {
            // Truth table: created during an attach means never a copy, the original flag means
            // never a copy, and neither means a copy.
            return !attaching && !original;
        }

        internal static bool Acts(bool attaching, bool original)
        {
            return !IsCopy(attaching, original);
        }

        internal static bool Recolors(bool original)
        {
            return original;
        }

        /// <summary>
        /// Rules: not original gives DestroyDeferred, original and enabled gives Keep, original and
        /// disabled gives DestroyNow.
        /// </summary>
        internal static ExistingStep StepFor(bool original, bool enabled)
        {
            if (!original)
            {
                return ExistingStep.DestroyDeferred;
            }

            // A disabled original goes at once, so the replacement Ensure adds in the same call
            // never coexists with it.
            return enabled ? ExistingStep.Keep : ExistingStep.DestroyNow;
        }
    }
}
