/*
 * Inserts desired tip texts into rows 1 and up of a line array of text components while keeping
 * each row's surrounding text, and removes them again on Release. Each owned row is recorded as
 * Base + Ours + Tail. Every Sync first re-finds Ours in the live text, moving rows it can no
 * longer find to _lost and reclaiming them if they reappear. It then rebuilds per-row bodies
 * without our text, plans which desired entries go to which row, and writes only rows whose owned
 * text changes. Records belong to one array instance; a different array, or Forget, discards them
 * without touching any text.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using TMPro;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Shifting-window stock tip ownership: visible lines [1..n) show expanded desired rows,
    /// rows become blank only when they cannot fit outside [0]. Text without one exact owned
    /// line is zero writes; vanilla claim/write is [0]-only.
    /// </summary>
    internal sealed class PromptStockTipLines
    {
        /// <summary>
        /// Number of consecutive Sync calls that lose an owned row without a vanilla write before
        /// the class stops planning new targets.
        /// </summary>
        private const int FightFrames = 8;
        /// <summary>
        /// Per row, the owned Base/Ours/Tail split as last verified; index 0 is never filled.
        /// </summary>
        private readonly Record[] _records;
        /// <summary>
        /// Records whose text could not be found; Reclaim restores one when its exact Base + Ours
        /// prefix reappears.
        /// </summary>
        private readonly Record[] _lost;
        /// <summary>
        /// Scratch rows rebuilt each Sync: row text with the owned part removed (Base for owned
        /// rows, live text otherwise), used for duplicate checks and newline choice.
        /// </summary>
        private readonly string[] _virtual;
        private readonly string[] _tails;
        private readonly Target[] _targets;
        /// <summary>
        /// The array instance the records were made for, compared by reference rather than
        /// contents.
        /// </summary>
        private TextMeshProUGUI[] _lines;
        private int _ownedCount;
        private int _streak;
        private bool _backedOff;

        internal PromptStockTipLines(int capacity)
        {
            // A negative capacity becomes 0, which makes every Sync and Release touch no rows.
            int cap = Math.Max(0, capacity);
            _records = new Record[cap];
            _lost = new Record[cap];
            _virtual = new string[cap];
            _tails = new string[cap];
            _targets = new Target[cap];
        }

        internal int OwnedCount => _ownedCount;

        internal bool BackedOff => _backedOff;

        /// <summary>
        /// Returns true only when at least one row's text was assigned. desiredCount is clamped to
        /// 0..desired.Length, so a null desired or a zero count clears every owned row in both
        /// modes.
        /// </summary>
        internal bool Sync(TextMeshProUGUI[] lines, string[] desired, int desiredCount, bool vanillaWrite)
        {
            // A new array instance drops all records without restoring the old rows' text.
            if (lines == null || !ReferenceEquals(lines, _lines)) Forget();
            if (lines == null) return false;
            _lines = lines;
            int n = Math.Min(lines.Length, _records.Length);
            desiredCount = desired == null ? 0 : Math.Max(0, Math.Min(desiredCount, desired.Length));
            bool changed = false;
            // Row 0 is skipped because it is never owned, only read.
            for (int i = 1; i < n; i++)
            {
                // A row whose owned text vanished moves to _lost and counts as a change for the
                // back-off streak.
                if (_records[i].Ours != null && !RefreshOwned(lines[i], ref _records[i]))
                {
                    _lost[i] = _records[i];
                    _records[i] = default;
                    _ownedCount--;
                    changed = true;
                }
            }

            // With no vanillaWrite, eight Syncs in a row that each lose a row set _backedOff. One
            // Sync that loses nothing resets the streak, while a change below the limit keeps it.
            // Once set, only a vanillaWrite call or Forget clears it.
            if (vanillaWrite)
            {
                _backedOff = false;
                _streak = 0;
            }
            else if (changed && ++_streak >= FightFrames)
            {
                _backedOff = true;
            }
            else if (!changed)
            {
                _streak = 0;
            }

            // Reclaim runs before bodies are rebuilt, so a reappearing record contributes its Base
            // and Tail instead of its full text.
            Reclaim(lines, n);

            // Virtual body excludes any owned tail: the tail remains vanilla text, advanced
            // unchanged. A blank placeholder is also not promotable desired text.
            for (int i = 0; i < n; i++)
            {
                _virtual[i] = _records[i].Ours != null ? _records[i].Base
                    : lines[i] != null ? lines[i].text : null;
                _tails[i] = _records[i].Ours != null ? _records[i].Tail : null;
                _targets[i] = default;
            }

            // When backed off, no new rows are planned and every target stays default, so each row
            // can only keep or shrink its existing owned text.
            if (!_backedOff) PlanTargets(lines, desired, desiredCount, n);
            // Rows are computed in ascending order because FilterOwned checks the Text already set
            // on lower rows.
            for (int i = 1; i < n; i++)
                _targets[i].Text = _backedOff ? FilterOwned(i, desired, desiredCount, n)
                    : TargetText(i, _records[i].Ours, desired, n);

            bool wrote = false;
            for (int i = 1; i < n; i++)
            {
                if (lines[i] == null) continue;
                string currentOurs = _records[i].Ours;
                string target = _targets[i].Text;
                // Ordinal equality also matches two nulls, so unowned rows without a target and
                // unchanged owned text are not written.
                if (string.Equals(currentOurs, target, StringComparison.Ordinal)) continue;
                // A null target yields the body plus the tail, i.e. the row without our text.
                lines[i].text = ComposeText(_virtual[i], target, _tails[i]);
                if (currentOurs != null) _ownedCount--;
                // Example: virtual "Hp", target "\nTip", tail "\nUse" writes "Hp\nTip\nUse" and
                // records Base "Hp", Ours "\nTip", Tail "\nUse".
                _records[i] = target == null ? default : new Record
                {
                    Base = _virtual[i],
                    Ours = target,
                    Tail = _tails[i],
                };
                if (target != null) _ownedCount++;
                // The row was just rewritten from its current body, so an older lost record for it
                // no longer applies.
                _lost[i] = default;
                wrote = true;
            }

            return wrote;
        }

        /// <summary>
        /// Removes owned text only from rows still holding their exact record; a different array
        /// instance writes nothing. It always ends in Forget, so later Syncs start without
        /// ownership.
        /// </summary>
        internal bool Release(TextMeshProUGUI[] lines)
        {
            bool wrote = false;
            if (lines != null && ReferenceEquals(lines, _lines))
            {
                int n = Math.Min(lines.Length, _records.Length);
                Reclaim(lines, n);
                for (int i = 1; i < n; i++)
                {
                    // Remove only an exact still-current suffix. A lost shared record cannot
                    // be identified here, and a live other owner would mis-clean negatively.
                    if (_records[i].Ours == null || !RefreshOwned(lines[i], ref _records[i])) continue;
                    lines[i].text = ComposeText(_records[i].Base, null, _records[i].Tail);
                    wrote = true;
                }
            }
            Forget();
            return wrote;
        }

        internal void Forget()
        {
            Array.Clear(_records, 0, _records.Length);
            Array.Clear(_lost, 0, _lost.Length);
            Array.Clear(_virtual, 0, _virtual.Length);
            Array.Clear(_tails, 0, _tails.Length);
            Array.Clear(_targets, 0, _targets.Length);
            _ownedCount = 0; _streak = 0; _backedOff = false; _lines = null;
        }

        /// <summary>
        /// Restores lost records only for rows not currently owned, and only when Base + Ours again
        /// starts the row followed by the end or a newline.
        /// </summary>
        private void Reclaim(TextMeshProUGUI[] lines, int limit)
        {
            for (int i = 1; i < limit; i++)
                if (_records[i].Ours == null && _lost[i].Ours != null
                    && RefreshTail(lines[i], ref _lost[i]))
                {
                    _records[i] = _lost[i];
                    _lost[i] = default;
                    _ownedCount++;
                }
        }

        /// <summary>
        /// Re-finds the owned text and rewrites Base, Ours and Tail to match. It first tries the
        /// exact Base + Ours prefix, otherwise scans from the right for the last occurrence of Ours
        /// on whole lines. Example: Base "Hp", Ours "\nTip", text now "Hp2\nTip\nUse": the prefix
        /// check fails and the scan matches at index 3, giving Base "Hp2" and Tail "\nUse".
        /// </summary>
        private static bool RefreshOwned(TextMeshProUGUI line, ref Record record)
        {
            if (RefreshTail(line, ref record)) return true;
            if (line == null || line.text == null) return false;
            string text = line.text;
            string ours = record.Ours;
            // When Ours has no leading newline, a match must start a line; the newline before it
            // is then taken out of Base and prepended to Ours, so ComposeText keeps the separator.
            bool newline = ours[0] == '\n';
            for (int index = text.Length - ours.Length; index >= 0; index--)
            {
                int end = index + ours.Length;
                if (!(newline || index <= 0 || text[index - 1] == '\n')
                    || !(end >= text.Length || text[end] == '\n')
                    || string.CompareOrdinal(text, index, ours, 0, ours.Length) != 0) continue;
                // A leading newline belongs to its old basis; the rest never joins the
                // preceding real line without the composer's explicit newline.
                record.Base = text.Substring(0, newline ? index : Math.Max(0, index - 1));
                if (!newline && index > 0) record.Ours = "\n" + ours;
                CaptureTail(text, end, ref record);
                return true;
            }

            // The terminal owned newline may have lost its basis through vanilla Trim while
            // another mod inserted its own newline after the old prefix.
            int startOnlyLength = ours.Length - 1;
            if (newline && text.Length >= startOnlyLength
                && (text.Length == startOnlyLength || text[startOnlyLength] == '\n')
                && string.CompareOrdinal(text, 0, ours, 1, startOnlyLength) == 0)
            {
                record.Base = string.Empty;
                record.Ours = ours.Substring(1);
                CaptureTail(text, startOnlyLength, ref record);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Succeeds only when the text still begins with Base + Ours followed by the end or a
        /// newline; on success only the Tail is refreshed.
        /// </summary>
        private static bool RefreshTail(TextMeshProUGUI line, ref Record record)
        {
            if (line == null) return false;
            string text = line.text;
            int baseLength = record.Base == null ? 0 : record.Base.Length;
            int end = baseLength + record.Ours.Length;
            if (text == null || text.Length < end
                || (baseLength != 0 && string.CompareOrdinal(text, 0, record.Base, 0, baseLength) != 0)
                || string.CompareOrdinal(text, baseLength, record.Ours, 0, record.Ours.Length) != 0
                || (text.Length > end && text[end] != '\n')) return false;
            CaptureTail(text, end, ref record);
            return true;
        }

        /// <summary>
        /// Replaces Tail only when the suffix actually differs, keeping the existing string
        /// otherwise; an empty suffix is stored as null.
        /// </summary>
        private static void CaptureTail(string text, int start, ref Record record)
        {
            int length = text.Length - start;
            int oldLength = record.Tail == null ? 0 : record.Tail.Length;
            if (length == oldLength && (length == 0
                || string.CompareOrdinal(text, start, record.Tail, 0, length) == 0)) return;
            record.Tail = length == 0 ? null : text.Substring(start);
        }

        /// <summary>
        /// With owned text the parts are concatenated; without it the row reverts to basis + tail.
        /// </summary>
        private static string ComposeText(string basis, string ours, string tail)
        {
            if (ours != null) return basis + ours + tail;
            if (string.IsNullOrEmpty(tail)) return basis;
            // Even an empty basis cannot create a tail's internal line break.
            if (string.IsNullOrWhiteSpace(basis) && tail[0] == '\n')
                return string.Create(
                    (basis?.Length ?? 0) + tail.Length - 1, (basis, tail),
                    (text, state) =>
                    {
                        state.Item1.AsSpan().CopyTo(text);
                        state.Item2.AsSpan(1).CopyTo(text.Slice(state.Item1?.Length ?? 0));
                    });
            return basis + tail;
        }

        /// <summary>
        /// An entry is wanted only when it is not blank, does not equal an earlier desired entry,
        /// and is not already a whole line of any row body or tail. Owned text is excluded from the
        /// bodies, so our own earlier insertions do not suppress it.
        /// </summary>
        private bool IsWanted(string[] desired, int index, int limit)
        {
            string text = desired[index];
            if (string.IsNullOrWhiteSpace(text) || Contains(desired, index, text)) return false;
            for (int i = 0; i < limit; i++)
                if (ContainsLine(_virtual[i], text, 0, text.Length)
                    || ContainsLine(_tails[i], text, 0, text.Length)) return false;
            return true;
        }

        /// <summary>
        /// Assigns each wanted entry a row, starting just after the highest row whose body or tail
        /// is not blank (never before row 1) and skipping null rows. Example: four rows, only rows
        /// 0 and 1 with text, wanted A, B, C: A goes to row 2, B to row 3, and C overflows into row
        /// 3, whose range becomes desired indices 1..2.
        /// </summary>
        private void PlanTargets(TextMeshProUGUI[] lines, string[] desired, int desiredCount, int limit)
        {
            int highestBody = limit - 1;
            while (highestBody >= 0 && string.IsNullOrWhiteSpace(_virtual[highestBody])
                && string.IsNullOrWhiteSpace(_tails[highestBody])) highestBody--;
            int next = Math.Max(1, highestBody + 1);
            // If no free row remains, overflow joins the highest text row after its body; with no
            // such row at index 1 or above, planning stops.
            int last = highestBody >= 1 ? highestBody : -1;
            for (int desiredIndex = 0; desiredIndex < desiredCount; desiredIndex++)
            {
                if (!IsWanted(desired, desiredIndex, limit)) continue;
                while (next < limit && lines[next] == null) next++;
                if (next < limit)
                {
                    _targets[next] = new Target { First = desiredIndex, End = desiredIndex + 1 };
                    last = next++;
                }
                else if (last >= 1)
                {
                    // After the readable prefix is full, keep priority order but compact the
                    // overflow into the last planned row.
                    if (_targets[last].End == 0) _targets[last].First = desiredIndex;
                    _targets[last].End = desiredIndex + 1;
                }
                else break;
            }
        }

        /// <summary>
        /// Returns current itself when it already spells the target, so Sync sees no change.
        /// Otherwise it joins the range's still-wanted entries with newlines, prefixing one when
        /// the row body has text or current already starts with one. Returns null if none are
        /// wanted.
        /// </summary>
        private string TargetText(int index, string current, string[] desired, int limit)
        {
            Target target = _targets[index];
            if (target.End == 0) return null;
            bool newline = !string.IsNullOrWhiteSpace(_virtual[index])
                || (current != null && current[0] == '\n');
            if (MatchesTarget(current, target, desired, limit, newline)) return current;
            string text = null;
            for (int i = target.First; i < target.End; i++)
                if (IsWanted(desired, i, limit))
                    text = text == null ? newline ? "\n" + desired[i] : desired[i]
                        : text + "\n" + desired[i];
            return text;
        }

        /// <summary>
        /// Succeeds only when current equals the range's wanted entries in order, each preceded by
        /// a newline except possibly the first, with nothing left over.
        /// </summary>
        private bool MatchesTarget(string current, Target target, string[] desired, int limit, bool newline)
        {
            if (current == null) return false;
            int index = 0;
            for (int i = target.First; i < target.End; i++)
            {
                if (!IsWanted(desired, i, limit)) continue;
                if (newline)
                {
                    if (index >= current.Length || current[index++] != '\n') return false;
                }
                string text = desired[i];
                if (current.Length - index < text.Length
                    || string.CompareOrdinal(current, index, text, 0, text.Length) != 0)
                    return false;
                index += text.Length;
                newline = true;
            }
            return index == current.Length;
        }

        /// <summary>
        /// Keeps only owned lines that are still wanted, not shown by a lower row's target and not
        /// repeated earlier in the same text. Nothing dropped returns the same string, so no write
        /// happens; nothing kept returns null. Example: ours "\nA\nB" with B no longer desired
        /// yields "\nA".
        /// </summary>
        private string FilterOwned(int index, string[] desired, int desiredCount, int limit)
        {
            string ours = _records[index].Ours;
            if (ours == null) return null;
            bool dropped = false;
            int desiredKept = 0;
            for (int start = 0; start < ours.Length;)
            {
                int end = LineEnd(ours, start);
                // Empty segments, such as the one before a leading newline, are skipped.
                if (end > start)
                {
                    // Physical selection, not first string identity: equal desired texts
                    // are separate priority slots when an older identical target exists.
                    if (KeptDesiredIndex(index, ours, start, end - start, desired, desiredCount, limit) < 0)
                        dropped = true;
                    else desiredKept++;
                }
                start = end + 1;
            }
            // A refreshed duplicate record can overlap an older owner even when physical
            // target selection would drop the line. Keep the exact preserved line.
            if (!dropped) return ours;
            if (desiredKept == 0) return null;

            string result = null;
            bool newline = ours[0] == '\n';
            for (int start = 0; start < ours.Length;)
            {
                int end = LineEnd(ours, start);
                int desiredIndex = end == start ? -1
                    : KeptDesiredIndex(index, ours, start, end - start, desired, desiredCount, limit);
                if (desiredIndex >= 0)
                    result = result == null ? (newline ? "\n" + desired[desiredIndex] : desired[desiredIndex])
                        : result + "\n" + desired[desiredIndex];
                start = end + 1;
            }
            return result;
        }

        /// <summary>
        /// Returns the desired index whose text equals this owned line and is still wanted. Returns
        /// -1 when a lower row's target already has the line or it appears earlier in ours.
        /// </summary>
        private int KeptDesiredIndex(int index, string ours, int start, int length,
            string[] desired, int desiredCount, int limit)
        {
            for (int owner = 1; owner < index; owner++)
                if (ContainsLine(_targets[owner].Text, ours, start, length)) return -1;
            if (ContainsLine(ours, ours, start, length, start)) return -1; // duplicate: earliest wins
            for (int i = 0; i < desiredCount; i++)
            {
                string text = desired[i];
                if (text != null && text.Length == length
                    && string.CompareOrdinal(ours, start, text, 0, length) == 0
                    && IsWanted(desired, i, limit)) return i;
            }
            return -1; // malformed or newline-containing owned row: never promoted
        }

        /// <summary>
        /// Index of the next newline at or after start, or the text length when there is none.
        /// </summary>
        private static int LineEnd(string text, int start)
        {
            int newline = text.IndexOf('\n', start);
            return newline < 0 ? text.Length : newline;
        }

        /// <summary>
        /// Tests whether any newline-separated line of text before end equals the given slice of
        /// line; end defaults to the whole text.
        /// </summary>
        private static bool ContainsLine(string text, string line, int start, int length, int end = -1)
        {
            if (text == null) return false;
            if (end < 0) end = text.Length;
            for (int i = 0; i < end;)
            {
                int newline = text.IndexOf('\n', i, end - i);
                int lineEnd = newline < 0 ? end : newline;
                if (lineEnd - i == length && string.CompareOrdinal(text, i, line, start, length) == 0)
                    return true;
                i = lineEnd + 1;
            }
            return false;
        }

        /// <summary>
        /// Ordinal membership check over the first count entries only, which lets IsWanted detect
        /// an earlier entry with the same text.
        /// </summary>
        private static bool Contains(string[] lines, int count, string text)
        {
            for (int i = 0; i < count; i++)
                if (string.Equals(lines[i], text, StringComparison.Ordinal)) return true;
            return false;
        }

        private struct Record
        {
            /// <summary>
            /// Row text before the owned part; empty when the owned text starts the row.
            /// </summary>
            internal string Base;
            /// <summary>
            /// The owned text as written, including its leading newline when it has one.
            /// </summary>
            internal string Ours;
            // Original vanilla suffix at the placeholder (unit usage/action hint). It must
            // remain unchanged; tooltip entries are inserted before it.
            internal string Tail;
        }

        private struct Target
        {
            /// <summary>
            /// Half-open range of desired indices shown on the row; End 0 means no target.
            /// </summary>
            internal int First;
            internal int End;
            /// <summary>
            /// Text to write, filled in by Sync after planning.
            /// </summary>
            internal string Text;
        }
    }
}
