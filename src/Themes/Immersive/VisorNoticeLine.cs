/*
 * Chooses which single notification the visor shows from up to nine candidates, three lanes of
 * three, and times its fade in, hold, yield and fade out. Set copies entries into slots; Step,
 * called with the current time, drops memory of vanished entries, follows or ends the current one,
 * and picks or pre-empts with the best eligible candidate. A shown entry is remembered on leaving:
 * status-lane ones as deferred, which may return later, others as retired, which are skipped while
 * still present. Version increments on each start, stop or text change, so readers can redraw only
 * then.
 */
using System;

namespace SYVADEX.Themes.Immersive
{
    internal sealed class VisorNoticeLine
    {
        internal const int Slots = 9;
        internal const float MinLeft = 1f;
        internal const float Hold = 3.15f;
        private const int Remembered = 10;

        private readonly Func<string, float> _measure;
        private readonly VisorNoticeCandidate[] _slots = new VisorNoticeCandidate[Slots];
        /// <summary>
        /// Bounded sequence lists, oldest first; Add drops the oldest when full and Forget removes
        /// any sequence no longer held by a slot.
        /// </summary>
        private readonly long[] _retired = new long[Remembered];
        private readonly long[] _deferred = new long[Remembered];
        private int _retiredCount;
        private int _deferredCount;
        /// <summary>
        /// Count of used slots; with Active it decides Idle, so Step does nothing once both are
        /// clear.
        /// </summary>
        private int _used;
        private string _header;
        private string _body;
        private float _start;
        private float _fadeAt;
        /// <summary>
        /// Time a hand-over fade started to make room for a waiting entry; infinity means no yield
        /// is pending.
        /// </summary>
        private float _yieldAt = float.PositiveInfinity;

        internal VisorNoticeLine(Func<string, float> measure) => _measure = measure ?? throw new ArgumentNullException(nameof(measure));
        internal string Text { get; private set; } = string.Empty;
        internal bool Active { get; private set; }
        internal long Sequence { get; private set; }
        internal NotificationLane Lane { get; private set; }
        internal NotificationTier Tier { get; private set; }
        internal int Version { get; private set; }
        internal bool Idle => !Active && _used == 0;

        /// <summary>
        /// An out-of-range lane or index is ignored; a null entry frees the slot, anything else
        /// overwrites it with the entry's fields.
        /// </summary>
        internal void Set(NotificationLane lane, int index, NotificationEntry entry)
        {
            if ((uint)index >= 3 || (uint)lane >= 3) return;
            ref VisorNoticeCandidate cell = ref _slots[(int)lane * 3 + index];
            if (entry == null)
            {
                if (cell.Used) { cell.Used = false; _used--; }
                return;
            }
            if (!cell.Used) { cell.Used = true; _used++; }
            cell.Sequence = entry.Sequence;
            cell.Lane = entry.Lane;
            cell.Tier = entry.Tier;
            cell.Header = entry.Header;
            cell.Body = entry.Body;
            cell.LastPostAt = entry.LastPostAt;
            cell.ExpiresAt = entry.ExpiresAt;
        }

        internal void Step(float now)
        {
            if (Idle) return;
            Forget(_retired, ref _retiredCount);
            Forget(_deferred, ref _deferredCount);
            if (Active) Follow(now);
            if (!Active) { ShowBest(now); return; }

            // A newer eligible entry of equal or higher tier replaces the current one at once.
            int preempt = Preempting(now);
            if (preempt >= 0)
            {
                Leave();
                Begin(preempt, now);
            }
            else if (float.IsPositiveInfinity(_yieldAt))
            {
                // After 3.3s on screen (0.15 plus Hold), a candidate with at least 1.4s before its
                // own fade starts a yield; the yield is dropped again if no candidate keeps 1s
                // left.
                if (now >= _start + 0.15f + Hold && Waiting(now, 1.4f))
                    _yieldAt = now;
            }
            else if (!Waiting(now, MinLeft)) _yieldAt = float.PositiveInfinity;
        }

        internal float Alpha(float now)
        {
            if (!Active) return 0f;
            float cut = Math.Min(_fadeAt, _yieldAt);
            return VisorFrameNoticeModel.WarningFadeInAlpha(now - _start) * VisorFrameNoticeModel.WarningFadeOutAlpha(now - cut);
        }

        private void Follow(float now)
        {
            int current = Find(Sequence);
            // The shown entry's slot was cleared or replaced, so the line goes dark.
            if (current < 0) { Active = false; Version++; return; }
            ref VisorNoticeCandidate slot = ref _slots[current];
            _fadeAt = VisorNoticeRules.FadeOutStart(slot.Lane, slot.LastPostAt, slot.ExpiresAt);
            if (!string.Equals(slot.Header, _header, StringComparison.Ordinal) ||
                !string.Equals(slot.Body, _body, StringComparison.Ordinal))
            {
                _header = slot.Header;
                _body = slot.Body;
                string measured = VisorNoticeRules.TextOf(slot.Header, slot.Body, _measure);
                if (!string.Equals(measured, Text, StringComparison.Ordinal)) { Text = measured; Version++; }
            }
            // Ends 0.4s after the earlier of the natural fade and a yield.
            if (now >= Math.Min(_fadeAt, _yieldAt) + 0.4f) { Leave(); Active = false; Version++; }
        }

        private void Leave()
        {
            if (Lane == NotificationLane.Status) Add(_deferred, ref _deferredCount, Sequence);
            else Add(_retired, ref _retiredCount, Sequence);
        }

        private void ShowBest(float now)
        {
            // Prefers the highest tier, then the newest sequence; if only deferred entries remain,
            // the oldest still-eligible deferred one returns.
            int best = Best(now, NotificationTier.Info, long.MinValue);
            if (best < 0) best = Longest(now);
            if (best >= 0) Begin(best, now);
        }

        private int Preempting(float now) => Best(now, Tier, Sequence);

        private bool Waiting(float now, float left)
        {
            for (int i = 0; i < Slots; i++) if (Eligible(i, now, left)) return true;
            return false;
        }

        private int Best(float now, NotificationTier minTier, long after)
        {
            int best = -1;
            for (int i = 0; i < Slots; i++)
            {
                ref VisorNoticeCandidate slot = ref _slots[i];
                if (Eligible(i, now, MinLeft) && slot.Tier >= minTier && slot.Sequence > after && !Has(_deferred, _deferredCount, slot.Sequence) &&
                    (best < 0 || slot.Tier > _slots[best].Tier || (slot.Tier == _slots[best].Tier && slot.Sequence > _slots[best].Sequence))) best = i;
            }
            return best;
        }

        private int Longest(float now)
        {
            for (int i = 0; i < _deferredCount; i++)
            {
                int index = Find(_deferred[i]);
                if (index >= 0 && Eligible(index, now, MinLeft)) return index;
            }
            return -1;
        }

        private bool Eligible(int index, float now, float left)
        {
            ref VisorNoticeCandidate slot = ref _slots[index];
            // Eligible means a used slot other than the one on screen, not retired, with some text
            // and at least left seconds before its fade.
            return slot.Used && (!Active || slot.Sequence != Sequence) &&
                !Has(_retired, _retiredCount, slot.Sequence) &&
                VisorNoticeRules.HasText(slot.Header, slot.Body) &&
                VisorNoticeRules.FadeOutStart(slot.Lane, slot.LastPostAt, slot.ExpiresAt) - now >= left;
        }

        private void Begin(int index, float now)
        {
            ref VisorNoticeCandidate slot = ref _slots[index];
            // Starting an entry clears its deferral so a later Leave can record it afresh.
            Remove(_deferred, ref _deferredCount, slot.Sequence);
            Active = true;
            Sequence = slot.Sequence;
            Lane = slot.Lane;
            Tier = slot.Tier;
            _start = now;
            _yieldAt = float.PositiveInfinity;
            _fadeAt = VisorNoticeRules.FadeOutStart(slot.Lane, slot.LastPostAt, slot.ExpiresAt);
            _header = slot.Header;
            _body = slot.Body;
            Text = VisorNoticeRules.TextOf(slot.Header, slot.Body, _measure);
            Version++;
        }

        private int Find(long sequence)
        {
            for (int i = 0; i < Slots; i++) if (_slots[i].Used && _slots[i].Sequence == sequence) return i;
            return -1;
        }
        private static bool Has(long[] list, int count, long sequence)
        {
            for (int i = 0; i < count; i++) if (list[i] == sequence) return true;
            return false;
        }
        private static void Add(long[] list, ref int count, long sequence)
        {
            if (Has(list, count, sequence)) return;
            // When full the oldest entry shifts out: with 10 held, index 0 is dropped and the new
            // sequence lands at index 9.
            if (count == list.Length) { Array.Copy(list, 1, list, 0, count - 1); count--; }
            list[count++] = sequence;
        }
        private static void Remove(long[] list, ref int count, long sequence)
        {
            for (int i = 0; i < count; i++) if (list[i] == sequence)
                { Array.Copy(list, i + 1, list, i, count - i - 1); count--; return; }
        }
        private void Forget(long[] list, ref int count)
        {
            int kept = 0;
            for (int i = 0; i < count; i++) if (Find(list[i]) >= 0) list[kept++] = list[i];
            count = kept;
        }
    }
}
