namespace SYVADEX.Themes.Immersive
{
    // the screen-space light plane: every visor patch of HUD light is a slot in it. a slot keeps its
    // index while its owner stays; when the owner goes, the slot parks, and the next owner to ask
    // reuses it, preferring one that sits the same side of the HUD band
    internal sealed class VisorHudLightSlots
    {
        internal const float DriftStep = 0.25f;
        internal const float ShimmerSeconds = 0.25f;
        internal const int ShimmerBudget = 2;

        private int _cursor;

        internal int Count { get; private set; }
        internal bool Active(int index) => _slots[index].Active;
        internal bool Under(int index) => _slots[index].Under;
        internal object Owner(int index) => _slots[index].Owner;
        internal int Due(int k) => _due[k];

        internal int Find(object owner)
        {
            for (int i = 0; i < Count; i++)
                if (_slots[i].Active && _slots[i].Owner == owner)
                    return i;
            return -1;
        }

        internal int Cover(object owner, float left, float top, float right, float bottom, bool under,
            float now, out VisorHudLightCover outcome)
        {
            int index = Find(owner);
            if (index >= 0)
            {
                ref Slot cur = ref _slots[index];
                // Exact float comparison: any change of rect or side counts as a move and resets
                // the shimmer.
                if (cur.Left == left && cur.Top == top && cur.Right == right && cur.Bottom == bottom && cur.Under == under)
                {
                    outcome = VisorHudLightCover.Unchanged;
                    return index;
                }
                outcome = VisorHudLightCover.Moved;
            }
            else
            {
                index = Parked(under);
                if (index >= 0)
                    outcome = VisorHudLightCover.Reused;
                else
                {
                    // Capacity starts at eight and doubles; slots are never removed, so Count only
                    // grows.
                    if (Count == _slots.Length)
                        System.Array.Resize(ref _slots, Count * 2);
                    index = Count++;
                    outcome = VisorHudLightCover.Created;
                }
            }
            ref Slot s = ref _slots[index];
            s.Owner = owner;
            s.Left = left;
            s.Top = top;
            s.Right = right;
            s.Bottom = bottom;
            s.Active = true;
            s.Under = under;
            // a fresh rect paints now, so the shimmer's next instant is a full period out
            s.NextShimmer = now + ShimmerSeconds;
            return index;
        }

        // the parked index, or -1 when nothing was covered; the slot itself stays, so a caller can
        // still tell which side of the band it was
        internal int Uncover(object owner)
        {
            int index = Find(owner);
            if (index < 0)
                return -1;
            // Drops the owner reference; the rect and side stay for Parked to match on.
            _slots[index].Owner = null;
            _slots[index].Active = false;
            return index;
        }

        // makes every slot's shimmer due at once
        internal void RushShimmer()
        {
            // Zero is never later than a now of zero or more, so every active below-band slot is
            // taken by the next TakeShimmerDue, within the budget.
            for (int i = 0; i < Count; i++)
                _slots[i].NextShimmer = 0f;
        }

        // the below-band owners whose instant is due, already advanced, capped by the budget; when
        // more are due than the budget allows, the next frames serve the rest of them
        internal int TakeShimmerDue(float now)
        {
            int n = 0;
            // The scan starts where the last take stopped, so slots past the budget are served
            // first next frame instead of being starved.
            int start = _cursor;
            // With Count zero the loop never runs, so the modulo below never divides by zero.
            for (int step = 0; step < Count && n < ShimmerBudget; step++)
            {
                int i = (start + step) % Count;
                ref Slot s = ref _slots[i];
                if (!s.Active || !s.Under || now < s.NextShimmer)
                    continue;
                s.NextShimmer = now + ShimmerSeconds;
                _due[n++] = i;
                // The cursor moves only past a slot actually taken.
                _cursor = (i + 1) % Count;
            }
            return n;
        }

        // what an owner's own painting will depend on, as it stands this frame
        internal static VisorHudLifts Lifts(bool under, bool pulsing, bool bandOver)
        {
            // Owners below the band never depend on the pulse or the band.
            if (under)
                return VisorHudLifts.None;
            return (pulsing ? VisorHudLifts.Pulse : 0) | (bandOver ? VisorHudLifts.BandOver : 0);
        }

        // the bands' drift shift floored to the step
        internal static float DriftShift(float shift)
        {
            // Floors toward negative infinity: 0.6 gives 0.5, and -0.1 gives -0.25.
            return (float)System.Math.Floor(shift / DriftStep) * DriftStep;
        }

        // a rebuild when a shimmer is owed, when something must lift now, or when what lifted at the
        // last rebuild has stopped
        internal static bool Rebuilds(bool shimmerDue, VisorHudLifts now, VisorHudLifts built)
            => shimmerDue || (now | built) != 0;

        // a parked slot on the same side first, otherwise the first parked one
        private int Parked(bool under)
        {
            int first = -1;
            for (int i = 0; i < Count; i++)
            {
                if (_slots[i].Active)
                    continue;
                // A same-side match returns at once; otherwise the earliest parked slot of either
                // side is used.
                if (_slots[i].Under == under)
                    return i;
                if (first < 0)
                    first = i;
            }
            return first;
        }

        private Slot[] _slots = new Slot[8];

        /// <summary>
        /// Holds only the last TakeShimmerDue's result; Due(k) is meaningful for k below the count
        /// it returned.
        /// </summary>
        private readonly int[] _due = new int[ShimmerBudget];

        private struct Slot
        {
            internal object Owner;
            internal float Left, Top, Right, Bottom;
            internal bool Active;
            internal bool Under;
            internal float NextShimmer;
        }
    }
}
