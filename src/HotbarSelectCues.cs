namespace SYVADEX
{
    /// <summary>
    /// Reports which selection changed since the previous step, but only when the change came
    /// from a switch or a grab. The first step only primes the state.
    /// </summary>
    internal struct HotbarSelectCues
    {
        private bool _primed;
        private int _row;
        private bool _utility;

        internal HotbarSelectCue Step(int rowSelected, bool utilitySelected, HotbarWriter writer)
        {
            HotbarSelectCue cue = HotbarSelectCue.None;
            // Drop, place and destroy changes still update the state below without a cue, so a
            // later switch compares against them.
            if (_primed && (writer == HotbarWriter.Switch || writer == HotbarWriter.Grab))
            {
                if (rowSelected != _row)
                {
                    cue |= HotbarSelectCue.Row;
                }
                if (utilitySelected != _utility)
                {
                    cue |= HotbarSelectCue.Utility;
                }
            }
            // Primed by the first step whatever the writer.
            _primed = true;
            _row = rowSelected;
            _utility = utilitySelected;
            return cue;
        }
    }
}
