namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// One notice slot of the line: a copy of the entry's fields as last set, and whether the
    /// slot holds an entry at all.
    /// </summary>
    internal struct VisorNoticeCandidate
    {
        internal bool Used;
        internal long Sequence;
        internal NotificationLane Lane;
        internal NotificationTier Tier;
        internal string Header;
        internal string Body;
        internal float LastPostAt;
        internal float ExpiresAt;
    }
}
