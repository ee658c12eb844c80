/*
 * Splits the text on whitespace and requires exactly a time part and an AM or PM marker in any
 * case. It then maps the hour with hour % 12, adding 12 for PM.
 */
using System;
using System.Globalization;

namespace SYVADEX;

/// <summary>
/// Rewrites a 12-hour clock text ("7:42 AM") to 24-hour "07:42" with no AM/PM. Returns null for
/// text that is not in that form.
/// </summary>
internal static class ClockTextFormat
{
    internal static string To24Hour(string twelveHour)
    {
        if (string.IsNullOrEmpty(twelveHour)) return null;
        var parts = twelveHour.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return null;

        bool pm;
        if (string.Equals(parts[1], "PM", StringComparison.OrdinalIgnoreCase)) pm = true;
        else if (string.Equals(parts[1], "AM", StringComparison.OrdinalIgnoreCase)) pm = false;
        else return null;

        int colon = parts[0].IndexOf(':');
        // colon <= 0 rejects a missing or leading colon, and NumberStyles.None rejects signs and
        // spaces. Hour 0 and one-digit minutes still pass: "7:5 AM" becomes "07:05".
        if (colon <= 0
            || !int.TryParse(parts[0].Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out int hour)
            || !int.TryParse(parts[0].Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int minute)
            || hour > 12 || minute > 59)
            return null;

        // 12 AM gives 0, shown as "00"; 12 PM gives 12; "7:42 PM" gives 19, shown as "19:42".
        int result = hour % 12 + (pm ? 12 : 0);
        return result.ToString("00", CultureInfo.InvariantCulture) + ":"
               + minute.ToString("00", CultureInfo.InvariantCulture);
    }
}
