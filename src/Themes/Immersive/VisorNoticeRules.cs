/*
 * Turns a notification's header and body into one uppercase line no wider than 720 units by the
 * caller's measure, and gives its ink level, warning triangle and fade start.
 */
using System;
using System.Globalization;
using System.Text;

namespace SYVADEX.Themes.Immersive
{
    internal static class VisorNoticeRules
    {
        internal const float InfoLevel = .92f;
        internal const float WarningLevel = 1f;
        internal const float MaxTextWidth = 720f;
        internal const string CutMark = "...";
        internal const string Separator = "  ";

        internal static bool TriangleFor(NotificationTier tier) => tier >= NotificationTier.Warning;
        internal static float LevelFor(NotificationTier tier) => TriangleFor(tier) ? WarningLevel : InfoLevel;
        internal static bool HasText(string header, string body) =>
            !string.IsNullOrWhiteSpace(header) || !string.IsNullOrWhiteSpace(body);

        /// <summary>
        /// A header shows its first non-blank line, joined by two spaces to the body with
        /// whitespace collapsed; without a header the body's first line alone is used. If header
        /// and detail don't fit, the detail is cut with "...", and if none of it fits the header
        /// stands alone.
        /// </summary>
        internal static string TextOf(string header, string body, Func<string, float> measure)
        {
            string first = FirstLine(header);
            if (first.Length == 0)
            {
                string line = FirstLine(body);
                return line.Length == 0 || measure(line) <= MaxTextWidth ? line : Cut(string.Empty, line, measure, true);
            }

            string detail = Collapse(body);
            if (detail.Length == 0) return first;

            string joined = first + Separator + detail;
            return measure(joined) <= MaxTextWidth ? joined : Cut(first + Separator, detail, measure, false) ?? first;
        }

        /// <summary>
        /// Binary search for the longest tail prefix that fits with the mark: low always fits or is
        /// 0, high starts at the full length, already known not to fit. When forced, one character
        /// is kept even if nothing fits.
        /// </summary>
        private static string Cut(string prefix, string tail, Func<string, float> measure, bool forced)
        {
            int low = 0;
            int high = tail.Length;
            while (low + 1 < high)
            {
                int length = (low + high) / 2;
                if (measure(Marked(prefix, tail, length)) <= MaxTextWidth) low = length; else high = length;
            }
            return low > 0 ? Marked(prefix, tail, low) : (forced ? Marked(prefix, tail, 1) : null);
        }

        private static string Marked(string prefix, string tail, int length) =>
            prefix + tail.Substring(0, length).TrimEnd() + CutMark;

        private static string FirstLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            int start = 0;
            while (start < text.Length)
            {
                int end = text.IndexOf('\n', start);
                if (end < 0) end = text.Length;
                string line = text.Substring(start, end - start).Trim();
                if (line.Length > 0) return line.ToUpper(CultureInfo.InvariantCulture);
                start = end + 1;
            }
            return string.Empty;
        }

        private static string Collapse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            StringBuilder result = new StringBuilder(text.Length);
            bool space = false;
            foreach (char item in text)
            {
                // Runs of whitespace become one space, only between words: leading whitespace
                // never sets the flag and trailing whitespace is never appended.
                if (char.IsWhiteSpace(item)) { space = result.Length > 0; continue; }
                if (space) { result.Append(' '); space = false; }
                result.Append(item);
            }
            return result.ToString().ToUpper(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Status notices start fading 2.2s after their last post; others 0.4s before they expire.
        /// </summary>
        internal static float FadeOutStart(NotificationLane lane, float lastPostAt, float expiresAt) =>
            lane == NotificationLane.Status ? lastPostAt + 2.2f : expiresAt - .4f;
    }
}
