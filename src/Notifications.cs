/*
 * Enums for notification cues, lanes and tiers.
 */
namespace SYVADEX;

/// <summary>
/// Flags, so cues combine: Show | Warning is 3.
/// </summary>
[System.Flags]
internal enum NotificationCardCue
{
    None = 0,
    Show = 1,
    Warning = 2,
    Hide = 4
}

internal enum NotificationLane
{
    Tip,
    Global,
    Status
}

/// <summary>
/// Tiers ordered from Info to Danger.
/// </summary>
internal enum NotificationTier
{
    Info,
    Global,
    Warning,
    Danger
}
