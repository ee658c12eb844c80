/*
 * Turns captured desk items into receipt data and decides when a receipt may be shown. Items are
 * grouped into lines inside a DeskSaleSnapshot, which also formats the text and HUD rows.
 * DeskSaleReceiptModel.Begin stamps each snapshot with a sequence number per desk. Present accepts
 * only the newest capture for that desk and freezes it into a DeskSaleReceipt with all strings
 * prebuilt. The time methods then judge that receipt against the caller's clock: visible, near
 * hiding, scroll position and expiry. The Model is the state shared between the patches that
 * capture and display and the renderer that reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal readonly struct DeskSaleItem
    {
        /// <summary>
        /// Groups items into receipt lines; DeskSaleHud fills it from the item properties' instance
        /// id.
        /// </summary>
        internal readonly int TypeKey;
        internal readonly int ItemId;
        internal readonly string Name;
        internal readonly bool IsScrap;
        internal readonly int Value;

        internal DeskSaleItem(int typeKey, int itemId, string name, bool isScrap, int value)
        {
            TypeKey = typeKey;
            ItemId = itemId;
            // Null names become empty, so formatting never has to check for null.
            Name = name ?? string.Empty;
            IsScrap = isScrap;
            Value = value;
        }

        internal bool EarnsCredits
        {
            // Scrap counts toward credits, and so does the item whose ItemId equals
            // GoldBarBuiltInId even if it is not flagged as scrap.
            get { return IsScrap || ItemId == DeskSaleReceiptModel.GoldBarBuiltInId; }
        }
    }

    internal readonly struct DeskSaleLine
    {
        internal readonly int TypeKey;
        internal readonly string Name;
        internal readonly bool EarnsCredits;
        internal readonly int Count;
        /// <summary>
        /// Held as long, so summing many item values in one line cannot overflow int.
        /// </summary>
        internal readonly long Value;

        internal DeskSaleLine(DeskSaleItem item, int count, long value)
        {
            TypeKey = item.TypeKey;
            Name = item.Name;
            EarnsCredits = item.EarnsCredits;
            Count = count;
            Value = value;
        }
    }

    internal sealed class DeskSaleSnapshot
    {
        private readonly DeskSaleLine[] _lines;

        internal int LineCount { get { return _lines.Length; } }
        internal int ItemCount { get; }
        internal long EligibleValue { get; }
        internal float BuyingRate { get; }

        internal DeskSaleLine GetLine(int index)
        {
            return _lines[index];
        }

        internal DeskSaleSnapshot(System.Collections.Generic.IReadOnlyList<DeskSaleItem> items, float buyingRate)
        {
            BuyingRate = buyingRate;
            // Counts every item, including ones that earn nothing.
            ItemCount = items.Count;
            var lines = new List<DeskSaleLine>();
            long eligible = 0;
            for (int index = 0; index < items.Count; index++)
            {
                DeskSaleItem item = items[index];
                if (item.EarnsCredits)
                {
                    // Only credit-earning values enter EligibleValue; others still appear as
                    // lines. Example: scrap A worth 30, scrap A worth 20 and non-scrap B worth 10
                    // give lines A x2 $50 and B x1 $10, with EligibleValue 50.
                    eligible += item.Value;
                }

                int existing = -1;
                // Linear search keeps lines in first-seen order. Matching also on EarnsCredits
                // keeps credited and uncredited items of one type on separate lines.
                for (int line = 0; line < lines.Count; line++)
                {
                    if (lines[line].TypeKey == item.TypeKey &&
                        lines[line].EarnsCredits == item.EarnsCredits)
                    {
                        existing = line;
                        break;
                    }
                }

                if (existing < 0)
                {
                    lines.Add(new DeskSaleLine(item, 1, item.Value));
                }
                else
                {
                    // Readonly structs are replaced, not mutated; the name comes from the latest
                    // item of that type.
                    lines[existing] = new DeskSaleLine(
                        item,
                        lines[existing].Count + 1,
                        lines[existing].Value + item.Value);
                }
            }

            EligibleValue = eligible;
            _lines = lines.ToArray();
        }

        internal string FormatItems()
        {
            var text = new StringBuilder();
            for (int index = 0; index < _lines.Length; index++)
            {
                DeskSaleLine line = _lines[index];
                if (index > 0)
                {
                    text.Append('\n');
                }

                // Line breaks inside a name become spaces, so each line stays one row of text.
                text.Append(line.Name.Replace('\r', ' ').Replace('\n', ' '));
                text.Append(" (x").Append(line.Count.ToString(CultureInfo.InvariantCulture));
                text.Append(") : $").Append(line.Value.ToString(CultureInfo.InvariantCulture));
                if (!line.EarnsCredits)
                {
                    text.Append(" (not credited)");
                }
            }
            return text.ToString();
        }

        internal HudDeskSaleRow[] FormatRows()
        {
            int windowRows = 16;
            bool overflow = _lines.Length > windowRows;
            // With more than 16 lines, 15 item rows are shown and the 16th sums the rest. Example:
            // 20 lines show 15 rows plus "+5 MORE" with the total value of the last 5.
            int itemRows = overflow ? windowRows - 1 : _lines.Length;
            var rows = new HudDeskSaleRow[overflow ? windowRows : itemRows];
            for (int index = 0; index < itemRows; index++)
            {
                rows[index] = new HudDeskSaleRow(LineName(_lines[index]), LineValue(_lines[index]));
            }
            if (overflow)
            {
                long hidden = 0;
                for (int index = itemRows; index < _lines.Length; index++)
                {
                    // The hidden total adds every hidden line, including uncredited ones.
                    hidden += _lines[index].Value;
                }
                rows[itemRows] = new HudDeskSaleRow(
                    "+" + (_lines.Length - itemRows).ToString(CultureInfo.InvariantCulture) + " MORE",
                    "$" + hidden.ToString(CultureInfo.InvariantCulture));
            }
            return rows;
        }

        private static string LineName(DeskSaleLine line)
        {
            return line.Name.Replace('\r', ' ').Replace('\n', ' ') +
                " (x" + line.Count.ToString(CultureInfo.InvariantCulture) + ")";
        }

        private static string LineValue(DeskSaleLine line)
        {
            return "$" + line.Value.ToString(CultureInfo.InvariantCulture) +
                (line.EarnsCredits ? string.Empty : " (not credited)");
        }

        internal string FormatTotalLabel()
        {
            return "$" + EligibleValue.ToString(CultureInfo.InvariantCulture) +
                " × " + (BuyingRate * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "% =";
        }

        internal static string FormatTotalValue(int creditsEarned)
        {
            return "$" + creditsEarned.ToString(CultureInfo.InvariantCulture);
        }

        internal string FormatTotal(int creditsEarned)
        {
            return FormatTotalLabel() + " " + FormatTotalValue(creditsEarned);
        }
    }

    internal sealed class DeskSalePending
    {
        internal readonly int DeskId;
        internal readonly long Sequence;
        internal readonly DeskSaleSnapshot Snapshot;

        internal DeskSalePending(int deskId, long sequence, DeskSaleSnapshot snapshot)
        {
            DeskId = deskId;
            Sequence = sequence;
            Snapshot = snapshot;
        }
    }

    internal sealed class DeskSaleReceipt
    {
        internal readonly DeskSaleSnapshot Snapshot;
        internal readonly int CreditsEarned;
        internal readonly float StartedAt;
        internal readonly string ItemsText;
        internal readonly string TotalText;
        internal readonly HudDeskSaleRow[] Rows;
        internal readonly string TotalLabelText;
        internal readonly string TotalValueText;
        internal readonly string ScrollHintText;

        internal DeskSaleReceipt(DeskSaleSnapshot snapshot, int creditsEarned, float startedAt)
        {
            Snapshot = snapshot;
            CreditsEarned = creditsEarned;
            StartedAt = startedAt;
            // Every string is built once here; the receipt is never changed after construction.
            ItemsText = snapshot.FormatItems();
            TotalText = snapshot.FormatTotal(creditsEarned);
            Rows = snapshot.FormatRows();
            TotalLabelText = snapshot.FormatTotalLabel();
            TotalValueText = DeskSaleSnapshot.FormatTotalValue(creditsEarned);
            const int RowsInWindow = 11;
            // A hint appears only with 12 or more rows, which FormatRows caps at 16.
            ScrollHintText = Rows.Length > RowsInWindow
                ? snapshot.LineCount.ToString(CultureInfo.InvariantCulture) + " item types · scrolling"
                : string.Empty;
        }
    }

    internal sealed class DeskSaleReceiptModel
    {
        internal const int GoldBarBuiltInId = 14;
        internal const float LifetimeSeconds = 6.1666665f;
        internal const float HideLeadSeconds = 0.2f;

        /// <summary>
        /// Maps each desk id to the sequence of its newest capture that has not yet been presented.
        /// </summary>
        private readonly Dictionary<int, long> _latestByDesk = new Dictionary<int, long>();
        private long _sequence;

        internal DeskSaleReceipt Active { get; private set; }

        internal DeskSalePending Begin(int deskId, DeskSaleSnapshot snapshot)
        {
            // Pre-increment starts at 1 and gives each capture a number unique within this model.
            long sequence = ++_sequence;
            _latestByDesk[deskId] = sequence;
            return new DeskSalePending(deskId, sequence, snapshot);
        }

        internal bool Present(DeskSalePending pending, int creditsEarned, float now)
        {
            // Cleared first, so a rejected Present also hides any receipt already shown.
            Active = null;
            long latest;
            // Rejects a missing capture or one that is no longer the newest for its desk. Example:
            // two captures on desk 7 get sequences 1 and 2; presenting the first fails because the
            // latest is 2.
            if (pending == null || !_latestByDesk.TryGetValue(pending.DeskId, out latest) ||
                latest != pending.Sequence)
            {
                return false;
            }
            // Removing the entry makes a second Present with the same pending fail.
            _latestByDesk.Remove(pending.DeskId);
            Active = new DeskSaleReceipt(pending.Snapshot, creditsEarned, now);
            return true;
        }

        internal bool IsActive(float now)
        {
            return Active != null &&
                now >= Active.StartedAt &&
                now < Active.StartedAt + LifetimeSeconds;
        }

        internal bool IsHideDue(float now)
        {
            // True only during the last HideLeadSeconds of the receipt's lifetime.
            return IsActive(now) && now >= Active.StartedAt + LifetimeSeconds - HideLeadSeconds;
        }

        internal bool CanPresent(bool owned, bool viable, bool visible, bool suppressed, float now)
        {
            return owned && viable && visible && !suppressed && IsActive(now);
        }

        internal float ScrollFraction(float now)
        {
            if (Active == null)
            {
                return 0f;
            }
            // Stays 0 for the first 0.4 s, then rises to 1 about 5.37 s after start, before the
            // lifetime ends. The result is clamped to the range 0 to 1.
            return Math.Max(0f, Math.Min(1f, (now - Active.StartedAt - 0.4f) / 4.966666f));
        }

        internal void Expire(float now)
        {
            // Expire also drops a receipt whose StartedAt is later than now, since IsActive is
            // false then.
            if (Active != null && !IsActive(now))
            {
                Active = null;
            }
        }

        internal void Reset()
        {
            Active = null;
            // Clearing the per-desk sequences makes every pending capture fail to present;
            // _sequence keeps counting, so new numbers never repeat old ones.
            _latestByDesk.Clear();
        }
    }
}
