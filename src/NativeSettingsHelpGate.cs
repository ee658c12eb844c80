namespace SYVADEX
{
    // The help-line write suppression: per-frame feeds of the same row would otherwise re-enter
    // the text setter every frame. A write fires only the first frame a row is shown, or the
    // frame after MarkDirty.
    internal sealed class NativeSettingsHelpGate
    {
        object _shown;
        bool _dirty;

        internal void MarkDirty()
        {
            _dirty = true;
        }

        internal void Reset()
        {
            _shown = null;
            _dirty = false;
        }

        internal bool ShouldWrite(object row)
        {
            // Compared by reference. Null is a row too, so a null row right after Reset writes
            // nothing.
            if (row == _shown && !_dirty)
            {
                return false;
            }

            _shown = row;
            _dirty = false;
            return true;
        }
    }
}
