/*
 * Turns the game's round-end text into the plain, upper-cased strings and fitted widths a Visor
 * page draws. Plain strips rich-text tags, and most helpers run their input through it or through
 * Upper first, so markup never reaches parsing or measuring. Width assumes a fixed advance per
 * character, which lets Cut and JoinNotes shorten a string step by step until it fits a given
 * room. Parsers split the COLLECTED, FINES and note cells into their parts. The char-array writers
 * CopyUpper, LevelCounter and Digits fill a caller's reusable buffer and return the used length
 * instead of building strings.
 */
using System;
using System.Globalization;
using System.Text;

namespace SYVADEX.Themes.Immersive;

internal static class VisorRoundEndPageText
{
        internal const string Ellipsis = "…";
        internal const string Separator = "  ·  ";
        internal const string ReportTitle = "PERFORMANCE REPORT";

        internal const string Collected = "COLLECTED";
        internal const string Contract = "CONTRACT";
        internal const string NoContract = "NONE";
        internal const string Columns0 = "CREW";
        internal const string Columns1 = "STATUS";
        internal const string Columns2 = "NOTES";
        internal const string Alive = "ALIVE";
        internal const string Deceased = "DECEASED";
        internal const string Missing = "MISSING";
        internal const string Fines = "FINES";
        internal const string Rank = "RANK";
        internal const string TokensGranted = "TOKENS GRANTED";
        internal const string TokenGranted = "TOKEN GRANTED";
        private const string NotesHeading = "Notes:";
        private const string CauseOfDeathHeading = "Cause of Death:";
        internal const string Dot = " · ";
        /// <summary>
        /// Buffer size LevelCounter needs: two int values of up to ten digits each, plus " / " and
        /// " XP" (10 + 3 + 10 + 3 = 26).
        /// </summary>
        private const int LevelCounterChars = 26;

        /// <summary>
        /// Removes every '&lt;…&gt;' span by jumping from each '&lt;' to the next '&gt;' after it;
        /// a '&lt;' with no later '&gt;' is kept as text, so "&lt;b&gt;FINES&lt;/b&gt; due" becomes
        /// "FINES due".
        /// </summary>
        internal static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            int open = text.IndexOf('<');
            // With no '<', or no '>' after the first one, nothing can be a tag, so the input
            // string itself is returned.
            if (open < 0 || text.IndexOf('>', open) < 0) return text;

            StringBuilder kept = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                // close is past i only when a '>' follows this '<'; setting i to it lets the
                // loop's i++ step beyond the tag.
                if (close > i)
                {
                    i = close;
                    continue;
                }

                kept.Append(text[i]);
            }

            return kept.ToString();
        }

        /// <summary>
        /// Null, empty, markup-only and whitespace-only input all give the empty string; otherwise
        /// the plain text is trimmed and upper-cased with the invariant culture.
        /// </summary>
        internal static string Upper(string text)
        {
            string plain = Plain(text);
            return string.IsNullOrWhiteSpace(plain) ? string.Empty : plain.Trim().ToUpperInvariant();
        }

        /// <summary>Tracked string width; mirrors the instrument font's fixed advance.</summary>
        internal static float Width(string text, float cap, float spacing, float advance) =>
            Width(text == null ? 0 : text.Length, cap, spacing, advance);

        /// <summary>
        /// Each character takes advance × cap, and spacing sits only between characters: 5
        /// characters at cap 10, advance 0.6, spacing 1 measure 5·6 + 4·1 = 34. A count of zero or
        /// less measures 0.
        /// </summary>
        internal static float Width(int count, float cap, float spacing, float advance) =>
            count > 0 ? count * advance * cap + (count - 1) * spacing : 0f;

        /// <summary>Ellipsis fitted to room, else empty so callers keep their fallback.</summary>
        internal static string Cut(string text, float cap, float spacing, float advance, float room)
        {
            // Empty text, or a room that is zero, negative or NaN, gives the empty string.
            if (string.IsNullOrEmpty(text) || !(room > 0f)) return string.Empty;
            if (Width(text, cap, spacing, advance) <= room) return text;

            // A margin of 0.42 × cap is demanded on top of the measured prefix plus ellipsis, so a
            // cut string always leaves that much of the room unused.
            float ellipsis = 0.42f * cap;
            // Drops one character at a time from the end, trimming trailing spaces before adding
            // the ellipsis. At cap 10, advance 0.6, spacing 1 an n-character string measures 7n −
            // 1, so for "ABCDEFGH" in room 40 the first fit is "ABCD…" (34 + 4.2 = 38.2).
            int kept = text.Length - 1;
            while (kept > 0 && Width(text.Substring(0, kept).TrimEnd() + Ellipsis, cap, spacing, advance) + ellipsis > room)
                kept--;
            // When not even one character fits, the bare ellipsis is returned whether or not it
            // fits the room.
            return kept > 0 ? text.Substring(0, kept).TrimEnd() + Ellipsis : Ellipsis;
        }

        /// <summary>Split game COLLECTED as "$66/$41" into $66, / $41 and the collected share clamped to 0..1.</summary>
        internal static bool TryCollected(string value, out string got, out string of, out float share)
        {
            // Outputs are reset first, so every false return leaves them empty and zero.
            got = of = string.Empty;
            share = 0f;
            value = Plain(value);
            if (string.IsNullOrWhiteSpace(value)) return false;

            int slash = value.IndexOf('/');
            // Exactly one slash is required; none or a second one fails.
            if (slash < 0 || value.IndexOf('/', slash + 1) >= 0) return false;

            if (!TryAmount(value.Substring(0, slash), out string gotDigits, out double gotValue) ||
                !TryAmount(value.Substring(slash + 1), out string ofDigits, out double ofValue)) return false;

            // The amounts keep their grouping marks as written, so "$1,200/$3,000" gives "$1,200"
            // and "/ $3,000", while share comes from the parsed values (0.4).
            got = "$" + gotDigits;
            of = "/ $" + ofDigits;
            // The ratio is clamped to 0..1 and a zero total gives 0, so "$66/$41" yields 1 rather
            // than about 1.61.
            share = ofValue > 0 ? (float)Math.Max(0, Math.Min(1, gotValue / ofValue)) : 0f;
            return true;
        }

        /// <summary>A full share gets 10, none gets 0; tiny positive shares still get 1.</summary>
        internal static int Lit(float share)
        {
            // Zero, negative and NaN shares light nothing.
            if (!(share > 0f)) return 0;

            // Rounds share × 10 half away from zero, then clamps to 1..10: 0.04 → 0 → 1, 0.25 →
            // 2.5 → 3, and anything above 1 caps at 10.
            int lit = (int)Math.Round(share * 10f, MidpointRounding.AwayFromZero);
            return lit < 1 ? 1 : (lit > 10 ? 10 : lit);
        }

        /// <summary>Contract line repeating the verdict word (e.g. "TARGET FAILED" under a FAILED stamp) is redundant.</summary>
        internal static bool Repeats(string value, string outcome)
        {
            // Both sides go through Upper, so tags, case and surrounding spaces don't affect the
            // match.
            string line = Upper(value);
            string stamp = Upper(outcome);
            // Either word being a prefix of the other counts, as does the line ending with the
            // stamp; an empty side never does.
            return line.Length > 0 && stamp.Length > 0 &&
                (line.StartsWith(stamp, StringComparison.Ordinal) ||
                 line.EndsWith(stamp, StringComparison.Ordinal) ||
                 stamp.StartsWith(line, StringComparison.Ordinal));
        }

        /// <summary>Reshape a vanilla FINES cell into reasons joined by the separator plus split "-30%" share.</summary>
        internal static void SplitFines(string line, out string text, out string share)
        {
            // Outputs start empty, so blank input returns with no text and no share.
            text = share = string.Empty;
            line = Plain(line);
            if (string.IsNullOrWhiteSpace(line)) return;

            StringBuilder kept = new StringBuilder(line.Length);
            for (int i = 0; i < line.Length; i++)
            {
                // Only the first "-digits%" run becomes the share; a later one, or a dash whose
                // digits are not followed by '%', stays in the text.
                if (line[i] == '-' && share.Length == 0 && i + 1 < line.Length && char.IsDigit(line[i + 1]))
                {
                    int digits = i + 1;
                    while (digits < line.Length && char.IsDigit(line[digits])) digits++;
                    if (digits < line.Length && line[digits] == '%')
                    {
                        share = line.Substring(i, digits - i + 1);
                        i = digits;
                        continue;
                    }
                }

                char ch = line[i];
                // Parentheses and carriage returns are dropped, so "(-30%)" leaves no empty
                // brackets behind.
                if (ch == '(' || ch == ')' || ch == '\r') continue;

                // Each newline becomes a \x1 marker, which the split below uses as the boundary
                // between fines.
                kept.Append(ch == '\n' ? '\x1' : ch);
            }

            string[] fines = kept.ToString().Split('\x1');
            StringBuilder reasons = new StringBuilder();
            for (int i = 0; i < fines.Length; i++)
            {
                // Each fine is trimmed and loses trailing colons, and blank pieces are skipped:
                // "Lost crew: (-30%)\nDamage:" gives share "-30%" and text "LOST CREW  ·  DAMAGE".
                string fine = fines[i].Trim().TrimEnd(':').Trim();
                if (fine.Length == 0) continue;

                if (reasons.Length > 0) reasons.Append(Separator);
                reasons.Append(fine);
            }

            text = Upper(reasons.ToString());
        }

        /// <summary>
        /// Colons are removed and each pair of spaces becomes one, so "Total:  $40" becomes "TOTAL
        /// $40".
        /// </summary>
        internal static string Due(string total) => Upper(total).Replace(":", string.Empty).Replace("  ", " ");

        /// <summary>
        /// Stores at most lines.Length cleaned, upper-cased lines but returns how many there were
        /// in all, so the result can exceed the array and JoinNotes can count the rest as hidden.
        /// </summary>
        internal static int NoteLines(string notes, string[] lines)
        {
            // Slots past the new count are left null rather than holding lines from an earlier
            // call.
            Array.Clear(lines, 0, lines.Length);
            if (string.IsNullOrWhiteSpace(notes)) return 0;

            int count = 0;
            foreach (string raw in notes.Split('\n'))
            {
                string text = Plain(raw).Trim();
                // The headings "Notes:" and "Cause of Death:" are skipped in any case.
                if (text.Equals(NotesHeading, StringComparison.OrdinalIgnoreCase) ||
                    text.Equals(CauseOfDeathHeading, StringComparison.OrdinalIgnoreCase)) continue;
                // One leading '*' or '>' marker is removed, then the rest is trimmed again.
                if (text.StartsWith("*", StringComparison.Ordinal) || text.StartsWith(">", StringComparison.Ordinal))
                    text = text.Substring(1).Trim();
                if (text.Length == 0) continue;

                if (count < lines.Length) lines[count] = text.ToUpperInvariant();
                count++;
            }
            return count;
        }

        internal static string JoinNotes(string[] lines, int count, float cap, float spacing, float advance, float room)
        {
            if (count <= 0) return string.Empty;

            // Starts from as many lines as were stored and drops one per try, appending "+hidden"
            // whenever fewer than count are shown; the first text within room wins. With stored A,
            // B, C and count 3 the tries are "A · B · C", "A · B · +1", "A · +2" and "+3".
            for (int shown = Math.Min(count, lines.Length); shown >= 0; shown--)
            {
                string text = shown > 0 ? string.Join(Dot, lines, 0, shown) : string.Empty;
                if (shown < count) text = (text.Length > 0 ? text + Dot : string.Empty) + More(count - shown);
                if (Width(text, cap, spacing, advance) <= room) return text;
            }

            // If even the bare "+count" is too wide, it is still returned.
            return More(count);
        }

        internal static string More(int count) =>
            "+" + count.ToString(CultureInfo.InvariantCulture);

        internal static string MoreRows(int hidden) => More(hidden) + " MORE";

        /// <summary>Signed XP or EXP phrase.</summary>
        internal static string Gain(int gain, bool xp)
        {
            // Positive gains get a '+' from More, and negative ones keep their own minus sign: 25
            // with xp reads "+25 XP", and -5 without it reads "-5 EXP".
            if (gain == 0) return string.Empty;
            return (gain > 0 ? More(gain) : gain.ToString(CultureInfo.InvariantCulture)) + (xp ? " XP" : " EXP");
        }

        /// <summary>Copy the text without markup, trimmed and upper-cased, into the reusable array.</summary>
        internal static int CopyUpper(string text, ref char[] chars)
        {
            int length = 0;

            // Tags are skipped as in Plain. Whitespace before the first kept character is dropped,
            // and null text returns 0.
            for (int i = 0; text != null && i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > i)
                {
                    i = close;
                    continue;
                }

                if (length == 0 && char.IsWhiteSpace(text[i])) continue;
                // Grows only when full, to double the used length but at least 16: an empty array
                // becomes 16 slots, and a full 16 becomes 32.
                if (length == chars.Length) Array.Resize(ref chars, Math.Max(16, length * 2));
                chars[length++] = char.ToUpperInvariant(text[i]);
            }

            while (length > 0 && char.IsWhiteSpace(chars[length - 1])) length--;
            return length;
        }

        /// <summary>Write the XP counter without building rich-text segments or a string.</summary>
        internal static int LevelCounter(int xp, int span, ref char[] chars)
        {
            // Writes, for example, xp 1200 and span 5000 as "1200 / 5000 XP" and returns 14; the
            // resize guarantees the writes below fit for any int values.
            if (chars.Length < LevelCounterChars) Array.Resize(ref chars, LevelCounterChars);

            int length = Digits(xp, chars, 0);
            chars[length++] = ' ';
            chars[length++] = '/';
            chars[length++] = ' ';
            length = Digits(span, chars, length);
            chars[length++] = ' ';
            chars[length++] = 'X';
            chars[length++] = 'P';
            return length;
        }

        /// <summary>
        /// True for "+40 XP" and for a bare two-character "XP", false for "+40 EXP".
        /// </summary>
        internal static bool EndsInXp(char[] chars, int length) =>
            length >= 2 && chars[length - 2] == 'X' && chars[length - 1] == 'P' &&
            (length < 3 || chars[length - 3] != 'E');

        /// <summary>Pick the positive token count from the live text without allocating.</summary>
        internal static int Tokens(string text)
        {
            // Returns the first run of ASCII digits as a number, or 0 when there is none; a minus
            // sign is not read, so "-3" gives 3. Tags are skipped only before the run starts, so
            // "<size=40>3 TOKENS" yields 3, not 40.
            int granted = 0;
            int digits = 0;

            for (int i = 0; text != null && i < text.Length; i++)
            {
                char c = text[i];
                int close = c == '<' ? text.IndexOf('>', i) : -1;
                if (close > i && digits == 0)
                {
                    i = close;
                    continue;
                }

                if (c < '0' || c > '9')
                {
                    // The first non-digit after the run, including a '<', ends it.
                    if (digits > 0) break;
                    continue;
                }

                digits++;
                // Only the first nine digits are accumulated, which keeps the value below
                // int.MaxValue; "12345678901" gives 123456789.
                if (digits <= 9) granted = granted * 10 + (c - '0');
            }

            return granted;
        }

        /// <summary>Status word for a crew state name.</summary>
        internal static string StateWord(string stateName)
        {
            // Matches the exact lower-case names; anything else, including null, gives the empty
            // string.
            switch (stateName)
            {
                case "alive": return Alive;
                case "dead": return Deceased;
                case "missing": return Missing;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Writes digits least-significant first from index at, then reverses that span: 120 at 0
        /// is written '0','2','1', ends as "120" and returns 3. The do-while writes a single '0'
        /// for zero.
        /// </summary>
        private static int Digits(int value, char[] chars, int at)
        {
            int length = at;
            do
            {
                chars[length++] = (char)('0' + value % 10);
                value /= 10;
            } while (value > 0);

            for (int first = at, last = length - 1; first < last; first++, last--)
            {
                char c = chars[first];
                chars[first] = chars[last];
                chars[last] = c;
            }

            return length;
        }

        /// <summary>
        /// Allows one leading '$', a digit at both ends and only digits, commas, periods, spaces
        /// and no-break spaces in between. Every separator is then removed before parsing, so
        /// "12.50" parses as 1250 and "1 200" as 1200.
        /// </summary>
        private static bool TryAmount(string text, out string digits, out double value)
        {
            digits = text.Trim();
            value = 0;
            if (digits.StartsWith("$", StringComparison.Ordinal)) digits = digits.Substring(1).Trim();
            if (digits.Length == 0 || !char.IsDigit(digits[0]) || !char.IsDigit(digits[digits.Length - 1]))
                return false;

            for (int i = 0; i < digits.Length; i++)
            {
                char c = digits[i];
                if (!char.IsDigit(c) && c != ',' && c != '.' && c != '\u00a0' && c != ' ') return false;
            }

            return double.TryParse(
                digits.Replace(",", string.Empty).Replace(".", string.Empty)
                    .Replace("\u00a0", string.Empty).Replace(" ", string.Empty),
                NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
}
