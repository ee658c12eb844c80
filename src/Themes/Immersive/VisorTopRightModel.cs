using System;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Width police for the top-right profile. Binary-search the longest prefix by
/// calling the supplied measure.
/// </summary>
internal static class VisorTopRightModel
{
    /// <summary>
    /// `text` when it fits `width`, otherwise its longest end-trimmed prefix
    /// followed by `ellipsis`; the ellipsis counts inside the width.
    /// </summary>
    internal static string Cut(string text, float width, in VisorText style,
        VisorTextWidth measure, string ellipsis)
    {
        // Null comes back as an empty string, and text that already fits is returned as is.
        if (string.IsNullOrEmpty(text) || measure(text, in style) <= width) return text ?? string.Empty;

        // The full text is known not to fit, so the search covers prefix lengths from 0 to
        // Length-1. A result of 0 leaves only the ellipsis.
        int low = 0, high = text.Length - 1;
        while (low < high)
        {
            // Rounding up makes "low = mid" always advance. Without it the loop stalls when high
            // is low+1.
            int mid = (low + high + 1) / 2;
            if (measure(text.Substring(0, mid).TrimEnd() + ellipsis, in style) <= width) low = mid;
            else high = mid - 1;
        }

        // When even one character plus the ellipsis is too wide, the result is the bare ellipsis,
        // which may itself exceed the width.
        return text.Substring(0, low).TrimEnd() + ellipsis;
    }
}
