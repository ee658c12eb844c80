/*
 * Keeps per-card item data for the three collected-receipt cards. A caller first captures an item
 * along with the box index it expects, then commits with the index after the increment. Commit
 * stores the pending item in the card that index maps to, or marks that card empty when nothing
 * was captured. TryGet reads a card back, and Reset forgets everything.
 */
using UnityEngine.UI;
using ZENRIRIXSurface = ZENRIRIXCompany.Experience.UITheme.HudSurface;
using ZENRIRIXPackages = ZENRIRIXCompany.Experience.UITheme.HudThemePackages;
using ZENRIRIXSlot = ZENRIRIXCompany.Experience.UITheme.HudSurfaceSlot;
using ZENRIRIXOwner = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnership;
using ZENRIRIXOwnerKind = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind;
using ZENRIRIXMotion = ZENRIRIXCompany.Experience.UITheme.HudMotionCue;
using ZENRIRIXRegistry = ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry;

namespace SYVADEX
{
    /// <summary>Pending semantic item/body metadata for the three-card collected receipt.</summary>
    internal sealed class ScrapCollectedCardItems
    {
        private const int NoIndex = -1;
        private readonly ScrapCollectedCardItem[] _items = new ScrapCollectedCardItem[ScrapCollectedCards.Count];
        private readonly bool[] _has = new bool[ScrapCollectedCards.Count];
        private ScrapCollectedCardItem _pending;
        private int _pendingIndex;
        private bool _hasPending;
        /// <summary>
        /// Stays NoIndex until the first commit, so a first commit with no capture changes nothing.
        /// </summary>
        private int _lastIndex = NoIndex;

        internal void Capture(int nextBoxIndex, in ScrapCollectedCardItem item)
        {
            _pending = item;
            _pendingIndex = nextBoxIndex;
            _hasPending = true;
        }

        internal void Commit(int nextBoxIndexAfter)
        {
            bool wasPending = _hasPending;
            _hasPending = false;
            int before = wasPending ? _pendingIndex : _lastIndex;
            _lastIndex = nextBoxIndexAfter;
            // No change when the index did not move. Example: Capture(4, item) then Commit(5)
            // stores the item in card (5 + 2) % 3 = 1; a bare Commit(5) after that returns early,
            // while a bare Commit(6) marks card 2 empty.
            if (before == nextBoxIndexAfter || (!wasPending && before == NoIndex))
                return;
            int card = ScrapCollectedCards.CardFor(nextBoxIndexAfter);
            _has[card] = wasPending;
            if (wasPending) _items[card] = _pending;
        }

        internal bool TryGet(int card, out ScrapCollectedCardItem item)
        {
            // The unsigned cast also rejects negative card numbers.
            if ((uint)card < (uint)_items.Length && _has[card])
            {
                item = _items[card];
                return true;
            }
            item = default(ScrapCollectedCardItem);
            return false;
        }

        internal void Reset()
        {
            _hasPending = false;
            _lastIndex = NoIndex;
            // Item values are left in place; _has alone decides what TryGet returns.
            for (int i = 0; i < _has.Length; i++) _has[i] = false;
        }
    }
}
