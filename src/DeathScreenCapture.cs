/*
 * Double-buffers the items the local player held at death: a staging pair of arrays is filled
 * before the death is confirmed, Confirm swaps it into the active pair, and Settle passes the
 * items no longer held to the death log before clearing. Generation lets a reader detect that the
 * buffer was committed or cleared since it last looked.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // The held-item buffer: items are staged before the death is known and
    // committed only once it is confirmed.
    internal sealed class DeathScreenCapture
    {
        private const int InitialSlots = 5;

        private object[] _stagedReferences = new object[InitialSlots];
        private HudDeathItem[] _stagedItems = new HudDeathItem[InitialSlots];

        private object[] _activeReferences = new object[InitialSlots];
        private HudDeathItem[] _activeItems = new HudDeathItem[InitialSlots];

        internal int StagedCount { get; private set; }
        internal int ActiveCount { get; private set; }

        internal int StagedCause { get; private set; }
        internal int ActiveCause { get; private set; }

        // Increments on every commit and clear.
        internal int Generation { get; private set; }

        /// <summary>
        /// Counts non-null references in both the staged and active arrays; cleared slots are null,
        /// so this matches what the buffer still keeps alive.
        /// </summary>
        internal int HeldReferences
        {
            get
            {
                var count = 0;
                for (var i = 0; i < _stagedReferences.Length; i++)
                {
                    if (_stagedReferences[i] != null) count++;
                }

                for (var i = 0; i < _activeReferences.Length; i++)
                {
                    if (_activeReferences[i] != null) count++;
                }

                return count;
            }
        }

        internal void BeginStage(int cause, int slots)
        {
            // Arrays only grow: staged ones are replaced outright since they are cleared next,
            // while active ones are resized to keep a committed capture and to match length for
            // the swap in Confirm.
            if (_stagedReferences.Length < slots)
            {
                _stagedReferences = new object[slots];
                _stagedItems = new HudDeathItem[slots];
                Array.Resize(ref _activeReferences, slots);
                Array.Resize(ref _activeItems, slots);
            }

            ClearStaged();
            StagedCause = cause;
        }

        internal void Stage(object reference, in HudDeathItem item)
        {
            var index = StagedCount;
            // Items past capacity are dropped without notice.
            if (index >= _stagedReferences.Length) return;

            _stagedReferences[index] = reference;
            _stagedItems[index] = item;
            StagedCount = index + 1;
        }

        internal void Confirm()
        {
            (_activeReferences, _stagedReferences) = (_stagedReferences, _activeReferences);
            (_activeItems, _stagedItems) = (_stagedItems, _activeItems);
            // The swap reuses the old active arrays as the next staging arrays, which ClearStaged
            // then empties.
            ActiveCount = StagedCount;
            ActiveCause = StagedCause;
            ClearStaged();
            Generation++;
        }

        internal void Unconfirmed()
        {
            ClearStaged();
        }

        // The buffer clears in the finally, so a fault cannot strand
        // references.
        internal void Settle(Func<object, bool> stillHeld, HudDeathLog log)
        {
            var bareCount = 0;
            // Compacts items in place: with three active items where only the second is still
            // held, bareCount ends at 2 holding items 0 and 2. A null stillHeld treats every item
            // as no longer held; references are not compacted, only cleared below.
            for (var i = 0; i < ActiveCount; i++)
            {
                if (stillHeld == null || !stillHeld(_activeReferences[i]))
                {
                    _activeItems[bareCount++] = _activeItems[i];
                }
            }

            try
            {
                // A null log skips settlement, but the finally still clears the active buffer.
                if (log == null) return;
                log.SettleItems(_activeItems, bareCount);
            }
            finally
            {
                ClearActive();
            }
        }

        internal void Clear()
        {
            ClearStaged();
            ClearActive();
            // Bumping Generation here stops a presenter that recorded the old value from settling
            // against this emptied buffer.
            Generation++;
        }

        private void ClearStaged()
        {
            Array.Clear(_stagedReferences, 0, _stagedReferences.Length);
            Array.Clear(_stagedItems, 0, _stagedItems.Length);
            StagedCount = 0;
        }

        private void ClearActive()
        {
            Array.Clear(_activeReferences, 0, _activeReferences.Length);
            Array.Clear(_activeItems, 0, _activeItems.Length);
            ActiveCount = 0;
        }
    }
}
