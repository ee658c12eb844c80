/*
 * Enums for the clock's 12- or 24-hour format and its outside display mode.
 */
namespace SYVADEX;

internal enum ClockFormat
{
    TwelveHour,
    TwentyFourHour
}

internal enum ClockOutsideMode
{
    Vanilla,
    Always
}
