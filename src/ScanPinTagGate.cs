using System;

namespace SYVADEX
{
    // Tracks, per node, whether its tag yields behind a pin. A marked node
    // stays suppressed until its return clock runs out; a visible return
    // clears the mark once.
    internal sealed class ScanPinTagGate
    {
        internal const float PinReturnSeconds = 0.3f;

        private readonly bool[] _marked;
        private readonly float[] _returnAt;

        internal ScanPinTagGate(int nodeCount)
        {
            // A negative count gives empty arrays, and every node then reads out of range.
            int count = Math.Max(0, nodeCount);
            _marked = new bool[count];
            _returnAt = new float[count];
        }

        internal void Reset(int node)
        {
            // The uint cast folds the negative check into one compare, because -1 becomes a huge
            // value.
            if ((uint)node < (uint)_marked.Length)
            {
                _marked[node] = false;
            }
        }

        internal void Clear()
        {
            // Only the marks are cleared. A leftover _returnAt does no harm, since marking always
            // rewrites it.
            Array.Clear(_marked, 0, _marked.Length);
        }

        // A pin-only frame marks the node and restarts its return clock; the
        // node stays suppressed while marked and the clock has not run out.
        internal bool Suppressed(int node, bool pinOnly, float now)
        {
            if ((uint)node >= (uint)_marked.Length)
            {
                return false;
            }
            if (pinOnly)
            {
                _marked[node] = true;
                // Each pin-only frame pushes the clock out. With the last pin-only frame at 5.0,
                // suppression ends at 5.3.
                _returnAt[node] = now + PinReturnSeconds;
            }
            // The mark outlives the clock. Only TakeReturn, Reset or Clear removes it.
            return _marked[node] && now < _returnAt[node];
        }

        // A visible return consumes the mark. Returns whether it did.
        internal bool TakeReturn(int node, bool visible)
        {
            if (!visible || (uint)node >= (uint)_marked.Length || !_marked[node])
            {
                return false;
            }
            _marked[node] = false;
            return true;
        }

        // A tag shown last frame hides when its node is unassigned, or when it
        // is suppressed and not held back by the sweep; dropped nodes never hide
        // here.
        internal static bool HidesTag(
            bool shownLastFrame,
            bool dropped,
            bool unassigned,
            bool suppressed,
            bool heldBySweep)
        {
            return !dropped && shownLastFrame && (unassigned || (suppressed && !heldBySweep));
        }
    }
}
