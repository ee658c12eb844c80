namespace SYVADEX
{
    /// <summary>
    /// Three slots. Indices outside 0..2 are ignored, or read as not displayed.
    /// </summary>
    internal sealed class ScrapCollectedSlotModel<T> where T : class
    {
        private readonly T[] _displayed = new T[3];
        private readonly bool[] _claimed = new bool[3];
        private readonly bool[] _retired = new bool[3];

        internal void Displayed(int slot, T hologram)
        {
            if (slot < 0 || slot >= _displayed.Length) return;
            _displayed[slot] = hologram;
            // A null hologram retires the slot; a non-null one re-arms it.
            _retired[slot] = hologram == null;
        }

        /// <summary>
        /// Whether the slot's hologram reads as displayed: ownership proven, and a
        /// remembered hologram that is still the live child. A remembered hologram
        /// that no longer matches the live child is forgotten and the slot retired.
        /// </summary>
        internal bool Visible(int slot, T liveChild, bool owned)
        {
            if (slot < 0 || slot >= _displayed.Length) return false;
            // A live child is adopted only if the slot is not retired. A retired slot waits for
            // Displayed to pass a non-null hologram.
            if (_displayed[slot] == null && !_retired[slot] && liveChild != null)
                _displayed[slot] = liveChild;
            // With the class constraint, != compares references, so an equal but different
            // instance still counts as replaced.
            if (_displayed[slot] != null && _displayed[slot] != liveChild)
            {
                _displayed[slot] = null;
                _retired[slot] = true;
            }
            return owned && _displayed[slot] != null;
        }

        internal ScrapCollectedSlotTransition Update(int slot, T liveChild, bool owned, bool stockOwner, bool sourceVisible)
        {
            // Visible runs before the range check and returns false out of range itself.
            var displayed = Visible(slot, liveChild, owned) && sourceVisible;
            if (slot < 0 || slot >= _claimed.Length)
                return default;

            var appeared = displayed && !_claimed[slot];
            var vanished = !displayed && _claimed[slot];
            _claimed[slot] = displayed;
            return new ScrapCollectedSlotTransition(
                displayed,
                appeared,
                vanished,
                vanished && !owned && stockOwner);
        }

        internal void Clear()
        {
            System.Array.Clear(_displayed, 0, _displayed.Length);
            System.Array.Clear(_claimed, 0, _claimed.Length);
            // After Clear every slot is retired, so no live child is adopted until Displayed
            // re-arms it.
            for (var i = 0; i < _retired.Length; i++) _retired[i] = true;
        }
    }
}
