namespace SYVADEX
{
    /// <summary>
    /// Edge detector for a boolean cue: 1 on a rise, -1 on a fall, 0 otherwise. The first step
    /// only primes the state.
    /// </summary>
    internal struct HudCueEdge
    {
        private bool _primed;
        private bool _value;

        internal int Step(bool value)
        {
            // The first value only primes the state, so a cue that is already on reports no rise.
            if (!_primed)
            {
                _primed = true;
                _value = value;
                return 0;
            }
            if (value == _value)
            {
                return 0;
            }
            _value = value;
            return value ? 1 : -1;
        }
    }
}
