using System;

namespace SYVADEX
{
    // The tooltip board's rows, derived once per assignment rather than once per
    // paint. Pure C#, with no UnityEngine types. Each row is addressed by the
    // slot it came from, its start and its length within that slot's text.
    // Empty and whitespace-only lines are skipped.
    internal sealed class MinimalTooltipLayout
    {
        /// <summary>
        /// Parallel per-row arrays that start at 8 and double together when full, so all three
        /// always share one length.
        /// </summary>
        int[] _slots = new int[8];
        int[] _starts = new int[8];
        int[] _lengths = new int[8];

        internal int Count { get; private set; }

        internal int Slot(int row) => _slots[row];
        internal int Start(int row) => _starts[row];
        internal int Length(int row) => _lengths[row];

        // Rows stack downward from the given top at a fixed pitch.
        internal static float RowTop(float top, int row) => top + row * 27f;

        // Slices the tooltip's rows out of the slot buffers, once per assignment.
        // A trailing '\r' before a line break is not counted as part of the line,
        // and the buffers themselves are never written.
        internal void Build(string[] slots, int count)
        {
            Count = 0;
            // Only the first count slots are read, and a null slot adds no rows.
            for (int s = 0; s < count; s++)
            {
                string text = slots[s];
                if (text == null) continue;
                int pos = 0;
                while (pos < text.Length)
                {
                    int nl = text.IndexOf('\n', pos);
                    int end = nl < 0 ? text.Length : nl;
                    int len = end - pos;
                    // For "a\r\nb" this gives rows (start 0, length 1) and (start 3, length 1).
                    if (len > 0 && text[end - 1] == '\r') len--;
                    // A wholly blank line takes no row.
                    int firstVisible = pos;
                    while (firstVisible < pos + len && char.IsWhiteSpace(text[firstVisible])) firstVisible++;
                    if (firstVisible < pos + len)
                    {
                        if (Count == _slots.Length)
                        {
                            int grown = _slots.Length * 2;
                            Array.Resize(ref _slots, grown);
                            Array.Resize(ref _starts, grown);
                            Array.Resize(ref _lengths, grown);
                        }
                        _slots[Count] = s;
                        // The start keeps any leading whitespace. Only the blank test skips past
                        // it.
                        _starts[Count] = pos;
                        _lengths[Count] = len;
                        Count++;
                    }
                    // Steps over the '\n'. A text ending in '\n' adds no trailing row, and with no
                    // break end equals Length, which ends the loop.
                    pos = end + 1;
                }
            }
        }
    }
}
