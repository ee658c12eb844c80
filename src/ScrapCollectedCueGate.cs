namespace SYVADEX
{
    /// <summary>Sounds one semantic card's theme shown transition once while display and text remain.</summary>
    internal sealed class ScrapCollectedCueGate
    {
        private readonly bool[] _pending = new bool[ScrapCollectedCards.Count];

        /// <summary>Queues the shown cue for a concrete card.</summary>
        internal void Displayed(int card)
        {
            if ((uint)card < (uint)_pending.Length) _pending[card] = true;
        }

        /// <summary>Consumes a card's pending cue once it is themed and shown.</summary>
        internal bool Take(int card, bool themed, bool shown)
        {
            if ((uint)card >= (uint)_pending.Length) return false;
            // Without a theme, the pending cue is dropped and cannot fire later. Out-of-range
            // cards are ignored.
            if (!themed) { _pending[card] = false; return false; }
            if (!shown || !_pending[card]) return false;
            _pending[card] = false;
            return true;
        }

        internal void Clear()
        {
            for (int i = 0; i < _pending.Length; i++) _pending[i] = false;
        }
    }
}
