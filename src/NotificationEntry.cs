namespace SYVADEX
{
    /// <summary>
    /// One recorded notification. The queue stores the posted strings as given.
    /// </summary>
    internal sealed class NotificationEntry
    {
        /// <summary>
        /// Only the lane is fixed at construction; Initialize sets everything else and may be
        /// called again.
        /// </summary>
        internal NotificationEntry(NotificationLane lane)
        {
            Lane = lane;
        }

        public NotificationLane Lane { get; }

        public NotificationTier Tier { get; private set; }

        /// <summary>Stock header, verbatim (may be null or empty).</summary>
        public string Header { get; private set; }

        /// <summary>Stock body, or the sole Global/Status line.</summary>
        public string Body { get; private set; }

        /// <summary>Original stock text.</summary>
        public string Raw { get; private set; }

        public float CreatedAt { get; private set; }

        public float LastPostAt { get; private set; }

        public float ExpiresAt { get; private set; }

        /// <summary>The tier duration this entry was last refreshed with (seconds).</summary>
        public float Duration { get; private set; }

        public long Sequence { get; private set; }

        internal void Initialize(
            NotificationTier tier,
            string header,
            string body,
            string raw,
            float now,
            float duration,
            long sequence)
        {
            Tier = tier;
            Header = header;
            Body = body;
            Raw = raw;
            CreatedAt = now;
            Duration = duration;
            Sequence = sequence;
            // Runs after Duration is set. For example, now 10 with duration 7.05 gives ExpiresAt
            // 17.05.
            Refresh(now);
        }

        internal void Refresh(float now)
        {
            LastPostAt = now;
            // A repost extends the lifetime from the latest post; CreatedAt stays unchanged.
            ExpiresAt = now + Duration;
        }

        internal void ReplaceStatusBody(string body, string raw)
        {
            // Tier, header and all timings are left unchanged.
            Body = body;
            Raw = raw;
        }

        internal void ReleaseText()
        {
            // Only the strings are dropped; tier, timings and sequence are kept.
            Header = null;
            Body = null;
            Raw = null;
        }
    }
}
