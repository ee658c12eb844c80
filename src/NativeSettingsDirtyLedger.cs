namespace SYVADEX
{
    // Tracks whether settings were marked dirty by someone other than this mod's own reset,
    // so a reset of its own values does not clear a flag others still need.
    internal sealed class NativeSettingsDirtyLedger
    {
        bool _ownMark;

        internal bool Tracked { get; private set; }
        internal bool OthersDirty { get; private set; }

        /// <summary>
        /// Records whether the flag was already set by others before tracking began.
        /// </summary>
        internal void Track(bool alreadyMarked)
        {
            Tracked = true;
            OthersDirty = alreadyMarked;
        }

        internal void BeginOwnMark()
        {
            _ownMark = true;
        }

        internal void EndOwnMark()
        {
            _ownMark = false;
        }

        // A mark during the own-reset window is the reset's own echo and must not flag
        // OthersDirty; a hidden mark clears it.
        internal void OnStockMark(bool visible)
        {
            // A hidden mark means nothing is pending, so the outside flag is dropped.
            if (!visible)
            {
                OthersDirty = false;
                return;
            }

            if (!_ownMark)
            {
                OthersDirty = true;
            }
        }

        internal bool MayClear(bool flagSet)
        {
            // Clearing needs all three: the flag is set, tracking has started, and no outside mark
            // was seen.
            return flagSet && Tracked && !OthersDirty;
        }
    }
}
