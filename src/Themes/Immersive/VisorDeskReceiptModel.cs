/*
 * Keeps the sale slip's display strings and their ink box. Set reads up to eight lines from a
 * snapshot as all-caps names, ×counts, values and credited flags, plus the sold, MORE and total
 * strings. Lay then cuts each name to fit left of its count column using the face's advance.
 * MeasureBox unions every text run and rule, bent through VisorGlassBend.Y, into the box. SetFont
 * re-lays when the advance or ellipsis changes, and Set restarts the fade state that SetVisible,
 * Show, Hide and Alpha share.
 */
using System;
using System.Globalization;

namespace SYVADEX.Themes.Immersive
{
    // the sale slip's content, as up to eight text rows plus its own geometry: the model holds
    // the truncated display text and the measured ink box. what fits is decided here, from
    // the face's all-caps advance.
    internal sealed class VisorDeskReceiptModel
    {
        internal const string PaycheckText = "PAYCHECK";
        internal const string TotalText = "TOTAL";
        internal const string NotCreditedText = "NOT CREDITED";

        // at most eight lines are listed; the rest are counted in the MORE line.
        internal const int Rows = 8;
        /// <summary>
        /// how long Alpha takes to fall to zero once Hide has set its clock.
        /// </summary>
        internal const float FadeOutSeconds = 0.2f;

        /// <summary>
        /// left edge of the name column and right edge of the value column; the caps and spacings
        /// that follow are glyph heights and gaps between glyphs in the same units.
        /// </summary>
        private const float NameLeft = 1670.1736f;
        private const float ValueRight = 2169.0889f;
        private const float ColumnGap = 15.1843815f;
        private const float NameCap = 13.711152f;
        private const float NameSpacing = 1.0845987f;
        private const float SmallCap = 12.695511f;
        private const float ValueSpacing = 3.253796f;
        private const float CaptionSpacing = 5.4229937f;

        /// <summary>
        /// null means no receipt: no rows, empty strings and a zero box.
        /// </summary>
        private DeskSaleSnapshot _snapshot;
        /// <summary>
        /// min(snapshot lines, Rows).
        /// </summary>
        private int _rows;
        private float _boxLeft;
        private float _boxTop;
        private float _boxRight;
        private float _boxBottom;

        // whether the receipt is meant to be visible; Alpha is zero while it is not.
        private bool _visible;
        /// <summary>
        /// _rawNames keeps the uncut all-caps name so SetFont can cut again; _names holds what is
        /// shown.
        /// </summary>
        private readonly string[] _rawNames = new string[Rows];
        private readonly string[] _names = new string[Rows];
        private readonly string[] _counts = new string[Rows];
        private readonly string[] _values = new string[Rows];
        private readonly bool[] _credited = new bool[Rows];
        /// <summary>
        /// never null, so their Length can be read without checks.
        /// </summary>
        private string _sold = string.Empty;
        private string _more = string.Empty;
        private string _total = string.Empty;

        // the face's advance per cap height and its ellipsis, until SetFont says otherwise.
        private float _advance = 0.86f;
        private string _ellipsis = "…";

        // when the fade in and the fade out started.
        private float _shownAt = float.NaN;
        private float _hiddenAt = float.NaN;

        internal VisorDeskReceiptModel()
        {
            // every slot starts empty so the getters return strings before any Set.
            for (int row = 0; row < Rows; row++)
            {
                _rawNames[row] = _names[row] = _counts[row] = _values[row] = string.Empty;
            }
        }

        internal bool HasReceipt
        {
            get { return _snapshot != null; }
        }

        internal int RowCount
        {
            get { return _rows; }
        }

        internal string Sold
        {
            get { return _sold; }
        }

        /// <summary>
        /// rows are indexed 0 to Rows - 1 with no check; rows at or past RowCount read as empty.
        /// </summary>
        internal string Name(int row)
        {
            return _names[row];
        }

        internal string Count(int row)
        {
            return _counts[row];
        }

        internal string Value(int row)
        {
            return _values[row];
        }

        internal bool Credited(int row)
        {
            return _credited[row];
        }

        internal float NameLevel(int row)
        {
            // rows without credits are dimmed to 0.45.
            return _credited[row] ? 0.9f : 0.45f;
        }

        internal float CountLevel(int row)
        {
            return _credited[row] ? 0.6f : 0.45f;
        }

        internal string More
        {
            get { return _more; }
        }

        internal string Total
        {
            get { return _total; }
        }

        // the face's measured advance and ellipsis; a change lays the columns again.
        internal void SetFont(float advancePerCap, string ellipsis)
        {
            // compared ordinally, and the columns are laid again only when something differs.
            if (advancePerCap != _advance || !string.Equals(ellipsis, _ellipsis, StringComparison.Ordinal))
            {
                _advance = advancePerCap;
                _ellipsis = ellipsis;
                Lay();
            }
        }

        internal void Set(DeskSaleSnapshot snapshot, string total)
        {
            _snapshot = snapshot;
            // a null snapshot yields zero rows, blanks every slot and empties the sold and total
            // text.
            int lines = snapshot == null ? 0 : snapshot.LineCount;
            _rows = System.Math.Min(lines, Rows);
            for (int row = 0; row < Rows; row++)
            {
                if (row < _rows)
                {
                    DeskSaleLine line = snapshot.GetLine(row);
                    _rawNames[row] = NameText(line.Name);
                    // an invariant number, so 3 always reads "×3".
                    _counts[row] = "×" + line.Count.ToString(CultureInfo.InvariantCulture);
                    _credited[row] = line.EarnsCredits;
                    _values[row] = ValueText(line);
                }
                else
                {
                    _rawNames[row] = _names[row] = _counts[row] = _values[row] = string.Empty;
                    // blank rows count as credited, so their levels and count column take the
                    // credited values.
                    _credited[row] = true;
                }
            }

            _sold = snapshot == null ? string.Empty : SoldText(snapshot.ItemCount);
            // eleven lines show eight rows and "+3 MORE".
            _more = lines > Rows ? MoreText(lines - Rows) : string.Empty;
            // the total is ignored without a snapshot.
            _total = snapshot == null ? string.Empty : (total ?? string.Empty);

            // a fresh receipt starts its fade over.
            _shownAt = _hiddenAt = float.NaN;
            Lay();
        }

        // singular when there is exactly one.
        private static string SoldText(int items)
        {
            // 1 gives "1 ITEM SOLD", 0 gives "0 ITEMS SOLD".
            return items.ToString(CultureInfo.InvariantCulture) + (items == 1 ? " ITEM SOLD" : " ITEMS SOLD");
        }

        // the face prints all-caps, so the name is fitted in what it draws.
        private static string NameText(string name)
        {
            string text = name ?? string.Empty;
            // line breaks become spaces before trimming, so a name stays on one row.
            text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.ToUpperInvariant();
        }

        private static string ValueText(DeskSaleLine line)
        {
            // a credited value of 250 reads "$250".
            return line.EarnsCredits ? "$" + line.Value.ToString(CultureInfo.InvariantCulture) : NotCreditedText;
        }

        private static string MoreText(int hidden)
        {
            return "+" + hidden.ToString(CultureInfo.InvariantCulture) + " MORE";
        }

        internal static float RowY(int row)
        {
            // rows are 32.5 apart from 346.84; MoreY is RowY(8), the slot after the eighth row.
            return 346.84134f + row * 32.500507f;
        }

        internal static float UpperRuleY
        {
            get { return 310.27826f; }
        }

        internal static float MoreY
        {
            get { return RowY(Rows); }
        }

        // the lower rule runs under the last occupied row, the MORE line included.
        internal float LowerRuleY
        {
            // three rows without MORE put it at RowY(2) + 20.31; eight rows with MORE at RowY(8) +
            // 20.31; no rows and no MORE use RowY(-1), one pitch above row 0.
            get { return RowY((_rows + (_more.Length == 0 ? 0 : 1)) - 1) + 20.312817f; }
        }

        internal float TotalY
        {
            get { return LowerRuleY + 44.688198f; }
        }

        internal float TotalValueY
        {
            get { return LowerRuleY + 46.71948f; }
        }

        internal float Width(int chars, float cap, float spacing)
        {
            // chars glyphs at advance × cap each plus spacing between them; 5 chars at the default
            // 0.86 with NameCap give 58.96 + 4.34 ≈ 63.3. Zero or fewer chars give 0.
            return chars <= 0 ? 0f : chars * _advance * cap + (chars - 1) * spacing;
        }

        // a non-credit row's count sits left of the NOT CREDITED text.
        internal float CountRight(int row)
        {
            // credited counts end at a fixed 2069.31; otherwise they end a column gap left of NOT
            // CREDITED, which at the default advance is about 166.8 wide, so near 1987.1.
            return _credited[row] ? 2069.3057f : ValueRight - Width(VisorDeskReceiptModel.NotCreditedText.Length, SmallCap, ValueSpacing) - ColumnGap;
        }

        internal float CountLeft(int row)
        {
            // counts are right-aligned with no letter spacing.
            return CountRight(row) - Width(_counts[row].Length, SmallCap, 0f);
        }

        internal float NameRight(int row)
        {
            string name = _names[row];
            float right = NameLeft + Width(name.Length, NameCap, NameSpacing);

            // a truncated name's ellipsis reaches a little further than one cell.
            if (_ellipsis.Length == 1 && name.Length > 0 && name[name.Length - 1] == _ellipsis[0])
            {
                right += Overhang;
            }

            return right;
        }

        internal float BoxLeft { get { return _boxLeft; } }

        internal float BoxTop { get { return _boxTop; } }

        internal float BoxRight { get { return _boxRight; } }

        internal float BoxBottom { get { return _boxBottom; } }

        // the trailing ellipsis' extra reach past its cell.
        private float Overhang { get { return 5.7586837f; } }

        // truncate the name rows to what the count column leaves them, then measure.
        private void Lay()
        {
            // only occupied rows; room runs from NameLeft to a column gap short of the count.
            for (int row = 0; row < _rows; row++)
            {
                _names[row] = Cut(_rawNames[row], CountLeft(row) - ColumnGap - NameLeft);
            }

            MeasureBox();
        }

        // the longest prefix that leaves room for the face's own ellipsis.
        private string Cut(string name, float room)
        {
            if (name.Length <= NameGlyphs(room))
            {
                return name;
            }

            // a one-glyph ellipsis costs its overhang on top of its cell.
            float ink = _ellipsis.Length == 1 ? Overhang : 0f;
            // at the default advance a room of 100 holds 7 glyphs; a 10-glyph name is cut with
            // room 94.24, which still holds 7, leaving 6 letters plus the ellipsis.
            int keep = NameGlyphs(room - ink) - _ellipsis.Length;
            // spaces before the ellipsis are trimmed; a room too small for one letter gives an
            // empty name.
            return keep >= 1 ? name.Substring(0, keep).TrimEnd() + _ellipsis : string.Empty;
        }

        // how many all-caps glyphs fit the span.
        private int NameGlyphs(float room)
        {
            // n glyphs take n·(advance·cap) + (n-1)·spacing, which fits room exactly when n ≤
            // (room + spacing) / (advance·cap + spacing).
            return (int) System.Math.Floor((room + NameSpacing) / (_advance * NameCap + NameSpacing));
        }

        private void MeasureBox()
        {
            if (_snapshot == null)
            {
                _boxLeft = _boxTop = _boxRight = _boxBottom = 0f;
                return;
            }

            // extreme starting values so the first Extend sets each edge.
            _boxLeft = _boxTop = float.MaxValue;
            _boxRight = _boxBottom = float.MinValue;
            float left = NameLeft;
            float right = ValueRight;
            // the rules are padded by this much above and below their line.
            float above = 0.8395f;
            // the PAYCHECK caption and the sold count share one baseline at the top.
            LeftText(PaycheckText, SmallCap, CaptionSpacing, 291.99673f);
            RightText(right, _sold, SmallCap, ValueSpacing, 291.99673f);
            Extend(left, right, UpperRuleY, above, above);
            for (int row = 0; row < _rows; row++)
            {
                float y = RowY(row);
                if (_names[row].Length > 0)
                {
                    // a name cut down to nothing adds no ink.
                    Extend(left, NameRight(row), y, NameCap, 0f);
                }

                RightText(CountRight(row), _counts[row], SmallCap, 0f, y);
                if (_credited[row])
                {
                    // credited values use the larger 16.25 cap with no spacing; NOT CREDITED uses
                    // the small spaced cap.
                    RightText(right, _values[row], 16.250254f, 0f, y);
                }
                else
                {
                    RightText(right, _values[row], SmallCap, ValueSpacing, y);
                }
            }

            // adds nothing when there is no MORE line.
            LeftText(_more, SmallCap, ValueSpacing, VisorDeskReceiptModel.MoreY);
            Extend(left, right, LowerRuleY, above, above);
            LeftText(TotalText, SmallCap, CaptionSpacing, TotalY);
            RightText(right, _total, 25.391022f, 2.1691973f, TotalValueY);
        }

        private void LeftText(string text, float cap, float spacing, float y)
        {
            // empty text is skipped so blank strings never widen the box.
            if (text.Length > 0)
            {
                Extend(NameLeft, NameLeft + Width(text.Length, cap, spacing), y, cap, 0f);
            }
        }

        private void RightText(float right, string text, float cap, float spacing, float y)
        {
            if (text.Length > 0)
            {
                Extend(right - Width(text.Length, cap, spacing), right, y, cap, 0f);
            }
        }

        private void Extend(float x0, float x1, float y, float above, float below)
        {
            // both ends are bent and the outer of the two is taken; y is a baseline, with ink from
            // above it to below it on a y-down axis.
            float a = VisorGlassBend.Y(x0, y);
            float b = VisorGlassBend.Y(x1, y);
            _boxLeft = System.Math.Min(_boxLeft, x0);
            _boxRight = System.Math.Max(_boxRight, x1);
            _boxTop = System.Math.Min(_boxTop, System.Math.Min(a, b) - above);
            _boxBottom = System.Math.Max(_boxBottom, System.Math.Max(a, b) + below);
        }

        private const float FadeInSeconds = 0.15f;

        // fade in over 0.15s, fade out over 0.2s. SetVisible writes the new state and reports
        // whether it is or was visible; Show starts the fade-in clock, Hide the fade-out,
        // Alpha is the current opacity.
        internal bool SetVisible(bool visible)
        {
            // true unless it was and stays hidden: true to false reports true, false to false
            // reports false.
            bool changed = visible || _visible;
            _visible = visible;
            return changed;
        }

        internal float Show(float now)
        {
            // without a receipt no clock starts and the fade takes 0.
            if (_snapshot == null)
            {
                return 0f;
            }

            // the clock restarts when never started or while fading out, so showing again
            // mid-fade-out starts from 0.
            if (float.IsNaN(_shownAt) || !float.IsNaN(_hiddenAt))
            {
                _shownAt = now;
                _hiddenAt = float.NaN;
            }

            return FadeInSeconds;
        }

        internal float Hide(float now)
        {
            // never shown means nothing to fade.
            if (float.IsNaN(_shownAt))
            {
                return 0f;
            }

            // a repeated Hide keeps the first fade-out start.
            if (float.IsNaN(_hiddenAt))
            {
                _hiddenAt = now;
            }

            return FadeOutSeconds;
        }

        internal float Alpha(float now)
        {
            if (!_visible || float.IsNaN(_shownAt))
            {
                return 0f;
            }

            // shown at 1.0 and read at 1.075 gives 0.5; hidden at 2.0 and read at 2.1 halves that
            // again.
            float alpha = Clamp01((now - _shownAt) / FadeInSeconds);
            if (!float.IsNaN(_hiddenAt))
            {
                alpha *= 1f - Clamp01((now - _hiddenAt) / FadeOutSeconds);
            }

            return alpha;
        }

        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
