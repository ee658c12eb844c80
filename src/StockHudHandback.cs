using System;
using UnityEngine;

namespace SYVADEX
{
    // Pre-tint baseline handback: restores the stock baseline and then announces the released
    // targets to the preset-tint subscribers.
    internal static class StockHudHandback
    {
        // Subscribers receive the targets released by a hand-back.
        internal static Action<object[]> PresetTint;

        // The targets most recently reported to PresetTint, set only for the duration of the
        // announcement; subscribers consult MayTint.
        private static object[] _handedBack;

        // The pre-tint snapshot when one was captured, otherwise the live color.
        internal static Color Baseline(bool hasPreTintSnapshot, Color preTintSnapshot, Color live)
        {
            return hasPreTintSnapshot ? preTintSnapshot : live;
        }

        // Restore the baseline BEFORE announcing the release to PresetTint subscribers, so their
        // reload derives from the restored baseline.
        internal static void HandBack(object[] handedBack, Action restoreStockBaseline)
        {
            // The restore always runs, even with no subscribers or a null target list.
            restoreStockBaseline();
            // Local copy, so a subscriber that unsubscribes during the call cannot null the
            // delegate mid-announcement.
            var subscribers = PresetTint;
            if (subscribers == null || handedBack == null)
            {
                return;
            }

            // The outer list is saved and restored in finally, so nested hand-backs see their own
            // targets and a throwing subscriber does not leave the list set.
            var previous = _handedBack;
            _handedBack = handedBack;
            try
            {
                subscribers(handedBack);
            }
            finally
            {
                _handedBack = previous;
            }
        }

        // False while an announcement is in flight and the target is not among the reported
        // releases.
        internal static bool MayTint(object target)
        {
            var handedBack = _handedBack;
            if (handedBack == null)
            {
                // Outside an announcement every target may tint.
                return true;
            }

            for (var i = 0; i < handedBack.Length; i++)
            {
                // Identity comparison: an equal but distinct object is not a reported release.
                if (ReferenceEquals(handedBack[i], target))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
