using System;
using System.Globalization;
using System.Text;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The departure line's vanilla string work, without Unity.
/// </summary>
internal static class HairlineClockFormat
{
    internal const string LeavesLabel = "LEAVES ";
    internal const string LeavingPrefix = "⚠ ";
    internal const string Midnight = "12:00 AM";

    // Elapsed minutes start at 06:00, so wall clock = elapsed + 360; midnight is elapsed 1080.
    private const int DayStartMinutes = 360;
    private const float MidnightElapsedMinutes = 1080f;

    /// <summary>
    /// Collapses every whitespace run into one space and drops leading and trailing whitespace.
    /// </summary>
    internal static string OneLine(string? vanilla)
    {
        if (string.IsNullOrEmpty(vanilla)) return string.Empty;

        StringBuilder sb = new(vanilla.Length);
        bool pending = false;
        foreach (char c in vanilla)
        {
            if (char.IsWhiteSpace(c))
            {
                // A run of whitespace becomes one pending space, and only when text comes before
                // it. Leading and trailing runs are dropped, so "  LEAVES\n 6:00 " gives "LEAVES
                // 6:00".
                pending = sb.Length > 0;
                continue;
            }
            if (pending) { sb.Append(' '); pending = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats a normalized shift time as a 12-hour clock, invariantly.
    /// </summary>
    /// <remarks>
    /// From midnight on the answer is the literal "12:00 AM" regardless of the shift length.
    /// </remarks>
    internal static string FormatTime(float normalizedTime, float numberOfHours)
    {
        // The negated test also rejects an hour count that is NaN, zero or negative.
        if (!(numberOfHours > 0f) ||
            float.IsNaN(normalizedTime) || float.IsInfinity(normalizedTime) ||
            float.IsInfinity(numberOfHours)) return string.Empty;

        // A negative product stays on the 06:00 line.
        float minute = normalizedTime * (60f * numberOfHours);
        if (minute >= MidnightElapsedMinutes) return Midnight;

        // Truncates to whole minutes. For example, 0.5 of an 18-hour shift is 540 minutes, so
        // total is 900, which gives "3:00 PM".
        int total = (minute > 0f ? (int)minute : 0) + DayStartMinutes;
        int hour = total / 60;
        string meridiem = hour < 12 ? " AM" : " PM";
        // Hour is never below 6 and never above 23. 12 stays "12" for noon.
        if (hour > 12) hour %= 12;
        return hour.ToString(CultureInfo.InvariantCulture) + ":" +
               (total % 60).ToString("00", CultureInfo.InvariantCulture) + meridiem;
    }

    /// <summary>
    /// The label's full contents for either badge, or nothing until a departure is known.
    /// </summary>
    internal static string DepartureLine(string? time, bool leaving)
    {
        if (string.IsNullOrEmpty(time)) return string.Empty;
        return leaving ? LeavingPrefix + LeavesLabel + time : LeavesLabel + time;
    }
}
