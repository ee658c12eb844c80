/*
 * Holds one notification lifetime in seconds for each tier, with a Vanilla preset. For maps a tier
 * to its lifetime.
 */
using System;

namespace SYVADEX
{
    /// <summary>
    /// Per-tier notification lifetimes in seconds.
    /// </summary>
    internal readonly struct NotificationDurations
    {
        public static NotificationDurations Vanilla { get; }
            = new NotificationDurations(7.05f, 6.95f, 6.95f, 4.52f);

        public NotificationDurations(
            float info, float warning, float global, float danger)
        {
            Info = info;
            Warning = warning;
            Global = global;
            Danger = danger;
        }

        public float Info { get; }
        public float Warning { get; }
        public float Global { get; }
        public float Danger { get; }

        public float For(NotificationTier tier)
        {
            switch (tier)
            {
                case NotificationTier.Info: return Info;
                case NotificationTier.Warning: return Warning;
                case NotificationTier.Global: return Global;
                case NotificationTier.Danger: return Danger;
                // Reached for any NotificationTier value outside the four cases, such as an
                // integer cast to the enum.
                default: throw new ArgumentOutOfRangeException(nameof(tier));
            }
        }
    }
}
