/*
 * Turns a checklist (up to three rows while a title stands, plus a side row, a fault and a belt
 * line) into six fitted text lines, each with a mark and a vertical offset, and reports as flags
 * which lines, the title or the timer changed. Set caches its whole input and returns None when a
 * call repeats it. SetAdvance should come before Set, because a changed advance makes the next Set
 * refit every line. Phase goes to Printing through Intro, to Rest through Settle or Bind, and At
 * turns the time since the intro into a frame saying how much is printed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    // <summary>
    // The card's state.  Each line carries its own ink and resting vertical origin, so a line can appear
    // and hide without moving the ones around it.  @ref Set says which parts changed; the builder updates
    // and lays out only those.
    // </summary>
    internal sealed class VisorContractCardModel
    {
        // The slope every line of the card rides.
        internal const Single Slope = -0.117051624f;

        // The sub-lines after the three rows.
        internal const Int32 SideLine = 3, FaultLine = 4, BeltLine = 5, Lines = 6;
        /// <summary>
        /// StepText puts this between the count and the context; WithoutSeparator strips exactly
        /// this length when there is no count.
        /// </summary>
        private const String Separator = " · ";

        /// <summary>
        /// The last input Set took, kept so that a repeated call can return None; _hasInput stays
        /// false until the first call, which forces a full refit.
        /// </summary>
        private Boolean _hasInput;
        private Single _inputAdvance;
        private Boolean _inputEllipsis;
        private Int32 _inputDone, _inputTotal, _inputRows, _inputOthers;
        private Boolean _inputHasSide;
        private HudCheckState _inputSideState;
        private String _inputTitle, _inputGoal, _inputContext, _inputTimer, _inputFault, _inputSide, _inputBelt;
        /// <summary>
        /// One entry per line (0 to 2 for rows, then side, fault and belt): the fitted text, the
        /// mark, and the offset from the baseline; a line with no mark rests at offset zero.
        /// </summary>
        private readonly String[] _text = new String[Lines];
        private readonly VisorContractMark[] _mark = new VisorContractMark[Lines];
        private readonly Single[] _below = new Single[Lines];
        /// <summary>
        /// The timer is stored empty whenever the title is, so it never shows on an untitled card.
        /// </summary>
        private String _title = String.Empty, _timer = String.Empty;
        // The panel font's advance per unit of cap, until SetAdvance measures it.
        private Single _advance = 0.86f;
        /// <summary>
        /// The three rows' text and state as last given, compared by SameRows; slots past the row
        /// count hold null and Upcoming.
        /// </summary>
        private readonly String[] _inputRowText = new String[3];
        private readonly HudCheckState[] _inputRowState = new HudCheckState[3];

        internal VisorContractCardModel()
        {
            // Every line starts as an empty string, never null, so the Length reads in HasContent,
            // TotalChars and CharsOf need no null check.
            for (Int32 line = 0; line < Lines; line++)
            {
                _text[line] = String.Empty;
            }
        }

        internal VisorContractPhase Phase { get; private set; }
        internal String Title => _title;
        internal String Timer => _timer;
        internal String Text(Int32 line) => _text[line];
        internal VisorContractMark Mark(Int32 line) => _mark[line];

        internal static VisorContractFields LineField(Int32 line)
        {
            return (VisorContractFields)(4 << line);
        }

        /// <summary>
        /// The same caps are passed to CutLine when each line is fitted, so a line's width limit
        /// matches the size it is drawn at.
        /// </summary>
        internal static Single CapOf(int line) => line < SideLine ? 14.8f : line == SideLine ? 13.616f : 13.711f;
        /// <summary>
        /// Fault and belt lines get no box, since PutPlain gives them a dot instead of a checked
        /// mark.
        /// </summary>
        internal static Single BoxOf(int line) => line < SideLine ? 11.84f : line == SideLine ? 10.89f : 0f;

        // A line's ink by its mark.
        internal static Single TextLevel(VisorContractMark mark)
        {
            switch (mark)
            {
                case VisorContractMark.Current: return 0.92f;
                case VisorContractMark.Upcoming: return 0.64f;
                case VisorContractMark.Done: return 0.45f;
                case VisorContractMark.Failed: return 0.95f;
                default: return 0.64f;
            }
        }

        // A checked line's box ink by its mark; none without a mark.
        internal static Single BoxLevel(VisorContractMark mark)
        {
            switch (mark)
            {
                case VisorContractMark.Current: return 1f;
                case VisorContractMark.Upcoming: return 0.55f;
                case VisorContractMark.Done: return 0.8f;
                case VisorContractMark.Failed: return 1f;
                default: return 0f;
            }
        }

        // The colour the glyphs print in: the warning colour for a failure, the frame's otherwise.
        internal static Color32 InkOf(VisorContractMark mark)
        {
            return mark == VisorContractMark.Failed ? ImmersiveStyle.Warning : ImmersiveStyle.Frame;
        }

        internal void Intro()
        {
            Phase = VisorContractPhase.Printing;
        }

        internal void Bind()
        {
            // Binding without an intro skips printing: the card rests if a title, a side mark, a
            // fault or a belt is held, and is empty otherwise.
            Phase = HasContent ? VisorContractPhase.Rest : VisorContractPhase.Empty;
        }

        internal void Settle()
        {
            // Only a printing card settles; an empty card stays empty.
            if (Phase == VisorContractPhase.Printing)
            {
                Phase = VisorContractPhase.Rest;
            }
        }

        private Boolean HasContent => _title.Length > 0 || _mark[SideLine] != VisorContractMark.None || _text[FaultLine].Length > 0 || _text[BeltLine].Length > 0;

        internal void SetAdvance(Single advancePerCap)
        {
            // Set compares this against the advance it last fitted with, so the next Set refits
            // every line after a change.
            _advance = advancePerCap;
        }

        // Takes the card's input and returns the fields that changed; nothing when the input is as it was.
        internal VisorContractFields Set(String title, IReadOnlyList<HudCheckRow> rows, String goal, String goalContext, Int32 marksDone, Int32 marksTotal, String timer, Boolean hasSide, HudCheckRow side, String fault, String belt, Boolean fontHasEllipsis)
        {
            // A null title or timer becomes empty, and the side text counts only when hasSide is
            // set.
            title = title ?? String.Empty;
            timer = timer ?? String.Empty;
            String sideText = hasSide ? side.Text ?? String.Empty : String.Empty;

            Boolean titled = title.Length > 0;
            // Rows show only under a title, and at most three of them: five rows with a title give
            // 3, and any rows without a title give 0.
            Int32 marks = titled && rows != null ? Math.Min(rows.Count, 3) : 0;
            // Counts the side, fault and belt lines that are present; the count decides whether
            // the card is lit and how much room the rows keep.
            Int32 others = (sideText.Length > 0 ? 1 : 0) + (String.IsNullOrEmpty(fault) ? 0 : 1) + (String.IsNullOrEmpty(belt) ? 0 : 1);
            Boolean lit = titled || others > 0;

            if (!lit)
            {
                // An empty field is not printed, whatever it was when it came.
                Phase = VisorContractPhase.Empty;
            }
            else if (Phase == VisorContractPhase.Empty)
            {
                // Fields that come without an intro only rest.
                Phase = VisorContractPhase.Rest;
            }
            // Three dots stand in when the font has no one-glyph ellipsis, and CutLimit reserves
            // room to match.
            String ellipsis = fontHasEllipsis ? "…" : "...";

            // A new advance or ellipsis changes every cut length, so it counts as a change for
            // each group below.
            Boolean changedFont = _hasInput == false || _advance != _inputAdvance || fontHasEllipsis != _inputEllipsis;
            Boolean changedRows = changedFont
                || marks != _inputRows
                || others != _inputOthers
                || marksDone != _inputDone
                || marksTotal != _inputTotal
                || !Same(goal, _inputGoal)
                || !Same(goalContext, _inputContext)
                || !SameRows(rows, marks);
            Boolean changedSide = changedFont || !Same(sideText, _inputSide) || (hasSide && side.State != _inputSideState);
            Boolean changedFault = changedFont || !Same(fault, _inputFault);
            Boolean changedBelt = changedFont || !Same(belt, _inputBelt);
            // Title, timer and hasSide are checked here as well, since none of the groups above
            // covers them.
            if (changedRows == false && changedSide == false && changedFault == false && changedBelt == false && Same(title, _inputTitle) && Same(timer, _inputTimer) && hasSide == _inputHasSide)
            {
                return VisorContractFields.None;
            }

            // The cache is written before the lines, so the next identical call returns None.
            _hasInput = true;
            _inputAdvance = _advance;
            _inputEllipsis = fontHasEllipsis;
            _inputDone = marksDone;
            _inputTotal = marksTotal;
            _inputRows = marks;
            _inputOthers = others;
            _inputHasSide = hasSide;
            _inputSideState = hasSide ? side.State : HudCheckState.Upcoming;
            _inputTitle = title; _inputGoal = goal; _inputContext = goalContext;
            _inputTimer = timer; _inputFault = fault; _inputSide = sideText; _inputBelt = belt;
            for (Int32 i = 0; i < 3; i++)
            {
                _inputRowText[i] = i < marks ? rows[i].Text : null;
                _inputRowState[i] = i < marks ? rows[i].State : HudCheckState.Upcoming;
            }

            VisorContractFields changed = VisorContractFields.None;

            String setTimer = titled ? timer : String.Empty;
            // Title and timer are flagged by comparing with what is stored, not with the cached
            // input.
            if (!Same(_title, title)) changed |= VisorContractFields.Title;
            if (!Same(_timer, setTimer)) changed |= VisorContractFields.Timer;
            _title = title; _timer = setTimer;

            // When the card goes unlit, the rows, side, fault and belt are all rewritten empty,
            // even if their own inputs did not change.
            if (changedRows || !lit)
            {
                // With no Upcoming row, currentRow is -1 and no row prints the goal.
                Int32 currentRow = lit ? CurrentRow(rows, marks) : -1;
                // Rows share four slots with the other lines: with a fault and a belt present the
                // room is 2, so one of three rows gives way; with neither present all three stay.
                KeepRows(rows, marks, currentRow, 4 - others);

                String count;
                // A count shows only for two or more marks, and done is clamped: 5 done of 3
                // prints 3/3, and -1 of 3 prints 0/3.
                if (marksTotal < 2)
                {
                    count = String.Empty;
                }
                else
                {
                    Int32 done = Mathf.Clamp(marksDone, 0, marksTotal);
                    count = done + "/" + marksTotal;
                }

                Int32 printed = 0;
                for (Int32 row = 0; row < marks; row++)
                {
                    // The current row prints the goal with its count and context; the others their own text.
                    if (!_keep[row])
                    {
                        continue;
                    }

                    HudCheckRow entry = rows[row];
                    String text = row == currentRow && !String.IsNullOrEmpty(goal)
                        ? StepText(goal, goalContext, count, ellipsis)
                        : CutLine(entry.Text, ellipsis, 14.8f);
                    changed |= Put(printed, text, MarkOf(entry.State, row == currentRow));
                    printed++;
                }

                while (printed < 3)
                {
                    changed |= Put(printed, String.Empty, VisorContractMark.None);
                    printed++;
                }
            }

            if (changedSide || !lit)
            {
                // The side line keeps the mark of its own state but is never drawn as current.
                changed |= Put(SideLine, lit && sideText.Length > 0 ? CutLine(sideText, ellipsis, 13.616f) : String.Empty, lit && sideText.Length > 0 ? MarkOf(side.State, false) : VisorContractMark.None);
            }

            if (changedFault || !lit)
            {
                changed |= PutPlain(FaultLine, lit ? CutLine(fault, ellipsis, 13.711f) : String.Empty);
            }

            if (changedBelt || !lit)
            {
                // Only the belt has its rich-text tags lifted before it is fitted.
                changed |= PutPlain(BeltLine, lit ? CutLine(VisorContractText.StripTags(belt), ellipsis, 13.711f) : String.Empty);
            }

            // Offsets are recomputed on every changed call, because a line that appears or hides
            // shifts the lines after it.
            return changed | PlaceLines(titled);
        }

        internal static Single LineY(Single x)
        {
            // The sloped baseline passes through (2073.644, 92.767): at x = 2089.644 it gives
            // 92.767 - 16 × 0.117 ≈ 90.894.
            return 92.767f + Slope * (x - 2073.644f);
        }

        internal Single Width(Int32 chars, Single cap, Single spacing)
        {
            // Each glyph is _advance × cap wide, with spacing between glyphs: 10 glyphs at cap
            // 14.8 with the default advance 0.86 and no spacing give 127.28.
            return chars <= 0 ? 0f : chars * _advance * cap + (chars - 1) * spacing;
        }

        internal static void TitleAnchor(out Single x, out Single y)
        {
            x = 2089.644f;
            y = LineY(x) + 31.485f;
        }

        internal static void TimerAnchor(out Single x, out Single y)
        {
            x = 2594.252f;
            y = LineY(x) + 38.594f;
        }

        internal void LineAnchor(Int32 line, out Single x, out Single y)
        {
            x = 2089.644f;
            // Every line shares the title's x, so the offset from PlaceLines is all that sets one
            // line apart from another.
            y = LineY(x) + _below[line];
        }

        internal void BoxOrigin(Int32 line, out Single x, out Single y)
        {
            // The box is centred on the spine at x 2074.2441; SpineBreak treats y as the box's
            // bottom edge, so the box spans y - BoxOf to y.
            x = 2074.2441f - BoxOf(line) / 2f;
            y = LineY(x) + _below[line];
        }

        // The branch mark: a short stroke off the spine along the slope.
        internal void Branch(Int32 line, out Single x0, out Single y0, out Single x1, out Single y1)
        {
            x0 = 2074.2441f;
            // The stroke starts 0.38 cap above the line's offset, and its end drops by 6.4 × Slope
            // ≈ -0.749, so the stroke follows the slope.
            y0 = LineY(2073.644f) + _below[line] - CapOf(line) * 0.38f;
            x1 = x0 + 6.4f;
            y1 = y0 - 0.7491304f;
        }

        internal static Single SpineTop { get { return LineY(2074.2441f) + 9f; } }

        // Where the spine opens around a line's mark: a box's edges with a gap, or a branch's own height.
        internal void SpineBreak(Int32 line, out Single above, out Single below)
        {
            if (_mark[line] == VisorContractMark.Branch)
            {
                Branch(line, out _, out Single y, out _, out _);
                // A branch opens a 2-unit gap that ends at its stroke's y.
                above = y - 2f; below = y;
                return;
            }

            BoxOrigin(line, out _, out Single y0);
            // A box breaks the spine from 2 above its top edge to 2 below its bottom edge: for a
            // row box of 11.84 at y0, that is y0 - 13.84 to y0 + 2.
            above = y0 - BoxOf(line) - 2f;
            below = y0 + 2f;
        }

        // Stacks the marked lines one under the other; unmarked lines rest at zero.
        private VisorContractFields PlaceLines(Boolean titled)
        {
            VisorContractFields changed = VisorContractFields.None;
            // The first marked line sits 59 down on a titled card and 58.907 down otherwise.
            Single gap = titled ? 59f : 58.907f;
            for (Int32 line = 0; line < Lines; line++)
            {
                Single below = _mark[line] != VisorContractMark.None ? gap : 0f;
                if (_below[line] != below)
                {
                    _below[line] = below;
                    changed |= VisorContractCardModel.LineField(line);
                }

                if (_mark[line] != VisorContractMark.None)
                {
                    // Each marked line pushes the next one down by its own step: a titled card
                    // with two rows and a fault places them at 59, 80 and 101. Unmarked lines take
                    // 0 and add no step.
                    gap += line < SideLine ? 21f : line == SideLine ? 19.95f : 20.32f;
                }
            }

            return changed;
        }

        internal VisorContractFrame At(Single t)
        {
            VisorContractFrame frame = default;
            // An empty card yields the default frame, in which nothing is drawn.
            if (Phase == VisorContractPhase.Empty)
            {
                return frame;
            }

            Int32 total = TotalChars();
            // Past 1.7, or when the card is resting, the full frame is returned; the lines finish
            // printing at 1.65, so the last glyph holds briefly before the frame is settled.
            if (Phase == VisorContractPhase.Rest || t >= 1.7f)
            {
                frame.LineShare = 1f;
                frame.EndTick = true;
                frame.Timer = true;
                frame.Settled = true;
                frame.TitleChars = _title.Length;
                frame.Printed = total;
                return frame;
            }

            // The line draws over the first 0.45, the title prints from 0.05 over half a second, the timer
            // shows at 0.9 and the lines print from 1.05 over 0.6.
            frame.LineShare = Mathf.Clamp01(t / 0.45f);
            frame.EndTick = t >= 0.45f;

            // A 10-glyph title at t = 0.3 shows round(10 × 0.5) = 5 glyphs.
            frame.TitleChars = Mathf.RoundToInt(_title.Length * Mathf.Clamp01((t - 0.05f) / 0.5f));
            frame.TitleCaret = _title.Length > 0 && t >= 0.05f && t < 0.6f;
            if (frame.TitleCaret)
            {
                VisorContractCardModel.TitleAnchor(out Single titleX, out _);
                // The caret follows the printed title glyphs at the title's cap 18.282 and spacing
                // 2.711, and sits 5.423 past the last glyph.
                frame.TitleCaretX = titleX + Width(frame.TitleChars, 18.282f, 2.711f) + 5.423f;
                frame.TitleCaretY = LineY(frame.TitleCaretX) + 31.485f;
            }

            frame.Timer = t >= 0.9f;

            // All lines print as one stream: 40 glyphs at t = 1.35 show 20, which CharsOf then
            // splits across the lines.
            frame.Printed = Mathf.RoundToInt(total * Mathf.Clamp01((t - 1.05f) / 0.6f));
            // The caret appears once line printing starts, and PlaceLineCaret may withdraw it.
            frame.LineCaret = total > 0 && t >= 1.05f;
            if (frame.LineCaret)
            {
                PlaceLineCaret(ref frame);
            }

            return frame;
        }

        // A line's own share of the printed; and whether its mark stands yet.
        internal Int32 CharsOf(Int32 line, Int32 printed)
        {
            for (Int32 i = 0; i < line; i++)
            {
                printed -= _text[i].Length;
            }

            return printed <= 0 ? 0 : Math.Min(printed, _text[line].Length);
        }

        internal Boolean MarkShown(Int32 line, in VisorContractFrame frame)
        {
            VisorContractMark mark = _mark[line];
            if (mark == VisorContractMark.None)
            {
                return false;
            }

            // A mark shows once its line starts printing. After settling, every mark except a
            // branch shows anyway, while a branch still waits for its own glyphs.
            return CharsOf(line, frame.Printed) > 0 || (frame.Settled && mark != VisorContractMark.Branch);
        }

        private Int32 TotalChars()
        {
            Int32 total = 0;
            for (Int32 line = 0; line < Lines; line++)
            {
                total += _text[line].Length;
            }

            return total;
        }

        // The caret sits after the last printed glyph, on the line still printing.
        private void PlaceLineCaret(ref VisorContractFrame frame)
        {
            Int32 printed = frame.Printed;
            for (Int32 line = 0; line < Lines; line++)
            {
                Int32 count = _text[line].Length;
                // Empty lines are skipped, so the caret never lands on one.
                if (count <= 0)
                {
                    continue;
                }

                Int32 shown = Math.Min(printed, count);
                printed -= shown;
                if (shown == count && printed > 0)
                {
                    continue;
                }

                // The width uses no spacing, as line glyphs are measured, and the caret sits 4.338
                // past the last glyph, with y taken from the slope at that x.
                Single x = 2089.644f + Width(shown, CapOf(line), 0f);
                frame.LineCaretX = x + 4.338f;
                frame.LineCaretY = LineY(x) + _below[line];
                return;
            }

            // This is reached only when no line has text, and the caret is withdrawn.
            frame.LineCaret = false;
        }

        private static Boolean Same(String a, String b)
        {
            // The comparison is ordinal, and two nulls count as the same, so a missing fault given
            // again is not a change.
            return String.Equals(a, b, StringComparison.Ordinal);
        }

        private Boolean SameRows(IReadOnlyList<HudCheckRow> rows, Int32 count)
        {
            // Only the first count rows are compared; a change in how many rows are shown is
            // caught separately through marks.
            for (Int32 row = 0; row < count; row++)
            {
                if (Same(rows[row].Text, _inputRowText[row]) == false || rows[row].State != _inputRowState[row])
                {
                    return false;
                }
            }

            return true;
        }

        // The first Upcoming row, or -1 when no row is left to do.
        private static Int32 CurrentRow(IReadOnlyList<HudCheckRow> rows, Int32 count)
        {
            for (Int32 i = 0; i < count; i++)
            {
                if (rows[i].State == HudCheckState.Upcoming)
                {
                    return i;
                }
            }
            return -1;
        }

        // The rows the lines make room for: done rows go first from the top, then upcoming ones from the
        // bottom, then failures; the current row stays.
        private readonly Boolean[] _keep = new Boolean[3];

        private void KeepRows(IReadOnlyList<HudCheckRow> rows, Int32 count, Int32 current, Int32 room)
        {
            // All shown rows start kept, and when count fits within room nothing is dropped.
            Int32 kept = count;
            for (Int32 row = 0; row < _keep.Length; row++)
            {
                _keep[row] = row < count;
            }

            // Example: rows Done, Upcoming (current), Upcoming with room 1. The first pass drops
            // row 0 and the second drops row 2 from the bottom. The current row is the first
            // Upcoming, so no pass can drop it.
            for (Int32 row = 0; row < count && kept > room; row++)
            {
                Drop(row, rows[row].State == HudCheckState.Done && row != current, ref kept);
            }

            for (Int32 row = count - 1; row >= 0 && kept > room; row--)
            {
                Drop(row, rows[row].State == HudCheckState.Upcoming && row != current, ref kept);
            }

            for (Int32 row = 0; row < count && kept > room; row++)
            {
                Drop(row, rows[row].State == HudCheckState.Failed, ref kept);
            }
        }

        private void Drop(Int32 row, Boolean drops, ref Int32 kept)
        {
            // A row that is already dropped is not counted twice.
            if (!drops || !_keep[row])
            {
                return;
            }

            _keep[row] = false;
            kept--;
        }

        // The mark a row is drawn with.
        private static VisorContractMark MarkOf(HudCheckState state, Boolean current)
        {
            // Failed and Done outrank being current, so only an Upcoming row can show as current.
            return state == HudCheckState.Failed ? VisorContractMark.Failed
                : state == HudCheckState.Done ? VisorContractMark.Done
                : current ? VisorContractMark.Current
                : VisorContractMark.Upcoming;
        }

        // How many glyphs one line holds, and how many once a one-glyph ellipsis keeps its own room.
        private Int32 FitLimit(Single cap) => (Int32)Math.Floor(504.6079f / (_advance * cap));

        private Int32 CutLimit(String ellipsis, Single cap)
        {
            // A one-glyph ellipsis gets 0.42 cap of reserved width, while three dots get none
            // beyond their glyph count, which callers subtract. At cap 14.8 and advance 0.86 one
            // glyph is 12.728 wide, so 504.6079 holds 39 glyphs both with and without the reserve.
            Single end = ellipsis.Length == 1 ? 0.42f * cap : 0f;
            return (Int32)Math.Floor((504.6079f - end) / (_advance * cap));
        }

        // The goal with its count and context after it; the goal is cut first, and without room for it the
        // tail stands alone.
        private String StepText(String words, String context, String count, String ellipsis)
        {
            // A tail such as " 2/3 · context" is never cut; only the goal's words are.
            String tail = (count.Length > 0 ? " " + count : String.Empty)
                + (String.IsNullOrEmpty(context) ? String.Empty : Separator + context);
            String intact = String.Concat(words, tail);
            Int32 limit = FitLimit(14.8f);
            // A tail that fills the line by itself is printed without its lead-in: the space
            // before the count, or the separator when there is no count.
            if (tail.Length >= limit)
            {
                return WithoutSeparator(tail, count);
            }

            if (intact.Length <= limit)
            {
                return intact;
            }

            // Example with limit 39, a 50-glyph goal, tail " 2/3" and "…": cut = 39 - 4 - 1 = 34,
            // giving 34 trimmed glyphs, then the ellipsis, then the tail. With no tail, the
            // ellipsis-aware CutLimit is used instead.
            Int32 cut = tail.Length == 0 ? CutLimit(ellipsis, 14.8f) : limit - tail.Length;
            cut -= ellipsis.Length;
            // When no glyph of the goal fits, the tail stands alone.
            return cut < 1
                ? WithoutSeparator(tail, count)
                : words.Substring(0, cut).TrimEnd() + ellipsis + tail;
        }

        private static String WithoutSeparator(String tail, String count)
        {
            // Drops one character (the space) when the tail opens with a count, and the whole
            // separator otherwise.
            return tail.Length == 0 ? String.Empty : tail.Substring(count.Length > 0 ? 1 : Separator.Length);
        }

        private String CutLine(String text, String ellipsis, Single cap)
        {
            if (String.IsNullOrEmpty(text))
            {
                return String.Empty;
            }

            if (text.Length <= FitLimit(cap))
            {
                return text;
            }

            // Text up to and including the first ": " is kept whole, and only what follows it is
            // cut.
            Int32 colon = text.IndexOf(": ", StringComparison.Ordinal);
            Int32 head = colon < 0 ? 0 : colon + 2;
            // Example with cut limit 39 and "…": a head of 6 leaves room for 39 - 6 - 1 = 32 body
            // glyphs before the ellipsis.
            Int32 room = CutLimit(ellipsis, cap) - head - ellipsis.Length;
            // When there is no room, a line with a head keeps only its head and no ellipsis, and a
            // line without one becomes the ellipsis alone.
            return room < 1 ? head <= 0 ? ellipsis : text.Substring(0, head).TrimEnd() : text.Substring(0, head) + text.Substring(head, room).TrimEnd() + ellipsis;
        }

        /// <summary>
        /// Fault and belt lines take a dot when they have text, which gives them a slot in
        /// PlaceLines.
        /// </summary>
        private VisorContractFields PutPlain(Int32 line, String text)
            => Put(line, text, text.Length > 0 ? VisorContractMark.Dot : VisorContractMark.None);

        // Sets a line's text and mark, and returns its field when either changed.
        private VisorContractFields Put(Int32 line, String text, VisorContractMark mark)
        {
            // An unchanged line returns None, so callers can OR the result in freely.
            if (Same(_text[line], text) && _mark[line] == mark)
            {
                return VisorContractFields.None;
            }

            _text[line] = text;
            _mark[line] = mark;
            return VisorContractCardModel.LineField(line);
        }
    }
}
