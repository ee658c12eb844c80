/*
 * Pure layout geometry for the native settings page, working on LayoutBox values in which a larger
 * Y is higher up, so tops are YMax and content grows toward negative Y. Small helpers place a
 * cloned entry among siblings, size slider visuals, line up footer buttons, carve out the content
 * and help areas, and order rows into sections. TryPlanHudEntry runs TryPlanBoxEntry, then
 * ClusterBelow, then checks every remaining graphic for a clash. PlanPage first tries whole cards,
 * then split categories, then a scrolling layout; each path ends in Layout, which emits frames,
 * rows and scroll stops. The class holds no mutable state; callers own and receive every list.
 */
using System;
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Pure geometry of the native client settings page.
    /// </summary>
    internal static class NativeSettingsLayout
    {
        /// <summary>
        /// Default drawn heights that the one-argument SliderVisual converts into stretched size
        /// deltas against the control's height.
        /// </summary>
        internal const float SliderTrackHeight = 10f;
        internal const float SliderHandleWidth = 10f;
        internal const float SliderHandleHeight = 20f;
        internal const float EntryWidth = 209.6f;
        internal const float EntryHeight = 30f;
        /// <summary>
        /// Vertical offset between the lowest graphic already in the frame and the anchor
        /// TryPlanBoxEntry passes for the new entry.
        /// </summary>
        internal const float EntryPadding = 4f;
        /// <summary>
        /// SelectHudEntryBox compares this to title text after trimming, ignoring case.
        /// </summary>
        internal const string HudEntryBoxTitle = "DISPLAY";
        /// <summary>
        /// Horizontal inset of the planned entry from the frame's left edge.
        /// </summary>
        internal const float EntryFrameInset = 6f;
        /// <summary>
        /// Margin kept around each shifted graphic; TryPlanHudEntry subtracts Tolerance from it so
        /// exact touching does not count as a clash.
        /// </summary>
        internal const float ShiftClearance = 4f;

        /// <summary>
        /// Bounds for the gap left under the entry in the grown frame; the maximum is also taken
        /// off the frame width to cap the entry width.
        /// </summary>
        private const float MinBoxBottomPadding = 6f;
        private const float MaxBoxBottomPadding = 12f;
        /// <summary>
        /// Slack for float comparisons throughout, so rounding never opens a new column or rejects
        /// a fit.
        /// </summary>
        private const float Tolerance = 0.01f;
        /// <summary>
        /// A split never leaves a card piece or a remainder with fewer rows than this.
        /// </summary>
        private const int MinFragmentRows = 2;

        /// <summary>
        /// For a rect stretched to its parent, the size delta is drawn height minus parent height;
        /// for example a 20-unit handle in a 30-unit control gives -10, and StretchedHeight(30,
        /// -10) returns 20 again.
        /// </summary>
        internal static float StretchedSizeDeltaY(float drawnHeight, float parentHeight)
        {
            return drawnHeight - parentHeight;
        }

        internal static float StretchedHeight(float parentHeight, float sizeDeltaY)
        {
            return parentHeight + sizeDeltaY;
        }

        // Clone after template or frame; before keybinds and confirm.
        internal static int EntrySiblingIndex(
            int entry, int template, int frame, int keybinds, int confirm)
        {
            // Indices are sibling positions, with -1 for an absent anchor. The entry goes just
            // after the later of template and frame, capped so it stays before the earlier of
            // keybinds and confirm. For example, with entry 10, template 3, no frame, keybinds 7
            // and confirm 8, above is 4, below is 7, and the result is 4. With no upper anchor the
            // lower bound is used as is, and with no anchor at all the result is -1.
            int above = Math.Max(IndexAfter(template, entry), IndexAfter(frame, entry));
            int below = Math.Min(IndexBefore(keybinds, entry), IndexBefore(confirm, entry));
            int resolved = above >= 0 ? Math.Min(above, below) : below;
            if (resolved != int.MaxValue) return resolved;
            return -1;
        }

        private static int IndexAfter(int anchor, int entry)
        {
            // When the entry sits before the anchor, taking it out moves the anchor down one slot,
            // so the slot after the anchor is the anchor's own index; for example, with entry 1
            // and anchor 3 the result is 3, not 4.
            return anchor >= 0 ? (entry >= anchor ? anchor + 1 : anchor) : -1;
        }

        private static int IndexBefore(int anchor, int entry)
        {
            // Same shift rule as IndexAfter. An absent anchor yields int.MaxValue, so Math.Min in
            // EntrySiblingIndex ignores it.
            return anchor >= 0 ? (entry >= anchor ? anchor : anchor - 1) : int.MaxValue;
        }

        // Stretched fill/handle at their default drawn heights.
        internal static LayoutBox SliderVisual(LayoutBox control)
        {
            // Converts the default handle and track heights into size deltas for this control, so
            // the overload below rebuilds exactly those heights.
            return SliderVisual(control,
                StretchedSizeDeltaY(SliderHandleHeight, control.Height),
                StretchedSizeDeltaY(SliderTrackHeight, control.Height));
        }

        // Taller of handle and fill, with 5 units of horizontal overhang.
        internal static LayoutBox SliderVisual(
            LayoutBox control,
            float handleSizeDeltaY,
            float fillSizeDeltaY)
        {
            // Half the taller of the two rebuilt heights, centred on the control. For a 30-unit
            // control with deltas -10 and -20, the heights are 20 and 10, so half is 10 and the
            // box spans CenterY ± 10 and is 5 wider on each side.
            float half = Math.Max(StretchedHeight(control.Height, handleSizeDeltaY),
                                  StretchedHeight(control.Height, fillSizeDeltaY)) * 0.5f;
            const float overhang = 5f;
            return new LayoutBox(control.XMin - overhang, control.CenterY - half,
                                 control.XMax + overhang, control.CenterY + half);
        }

        internal static void FooterButtonPositions(
            float backX,
            float backWidth,
            float confirmWidth,
            float gap,
            out float confirmX,
            out float resetX)
        {
            // Each X is treated as a left edge in a left-to-right row; for example, back at 100
            // with width 80 and a gap of 10 puts confirm at 190, and with a confirm width of 60
            // reset lands at 260.
            confirmX = backX + backWidth + gap;
            resetX = confirmX + confirmWidth + gap;
        }

        // Content fills below title and above the control/help baseline.
        internal static LayoutBox ContentArea(
            LayoutBox page,
            LayoutBox title,
            LayoutBox back,
            LayoutBox confirm,
            LayoutBox reset,
            float inset,
            float titleGap,
            float helpGap,
            float helpHeight,
            out LayoutBox help)
        {
            // The content top is the lower of the inset page top and a gap under the title.
            float usableTop = Math.Min(page.YMax - inset, title.YMin - titleGap);
            // The highest top edge among back, confirm and reset, so the help band clears all
            // three buttons.
            float controlsBottom = Math.Max(back.YMax, Math.Max(confirm.YMax, reset.YMax));
            // The help band starts helpGap above the buttons but never below the inset page
            // bottom.
            float helpTop = Math.Max(page.YMin + inset, controlsBottom + helpGap);
            help = new LayoutBox(
                page.XMin + inset,
                helpTop,
                page.XMax - inset,
                helpTop + helpHeight);
            // Content begins helpGap above the help band's top.
            float contentBottom = help.YMax + helpGap;
            // The top is held at least 1 unit above the bottom, so a crowded page still yields a
            // box with positive height rather than an inverted one.
            return new LayoutBox(
                page.XMin + inset,
                contentBottom,
                page.XMax - inset,
                Math.Max(usableTop, contentBottom + 1f));
        }

        // Rebind mixes sibling panels; keep the subtree under the stock settings panel.
        internal static T ResolveSettingsRoot<T>(
            T manager, T settingsPanelField,
            T keybindsPanel, T confirmPanel, Func<T, T> parentOf)
            where T : class
        {
            // Candidates are tried in order: the field, the keybinds panel's parent, then the
            // confirm panel's parent. A null candidate, or one that is the manager object itself
            // by reference, is skipped. Null comes back when all three fail.
            if (IsSettingsRoot(settingsPanelField, manager)) return settingsPanelField;

            // parentOf is only called with a non-null panel.
            T keybindsRoot = keybindsPanel == null ? null : parentOf(keybindsPanel);
            if (IsSettingsRoot(keybindsRoot, manager)) return keybindsRoot;

            T confirmRoot = confirmPanel == null ? null : parentOf(confirmPanel);
            return IsSettingsRoot(confirmRoot, manager) ? confirmRoot : null;
        }

        private static bool IsSettingsRoot<T>(T candidate, T manager) where T : class
        {
            // Reference identity, not Equals, decides whether a candidate is the manager.
            return candidate != null && !ReferenceEquals(candidate, manager);
        }

        // Authored order first; unknown names last (alpha).
        internal static List<List<int>> GroupBySection(
            IReadOnlyList<string> rowSections,
            IReadOnlyList<string> rowIds)
        {
            // Rows are grouped by section name ignoring case, matched against each group's first
            // row, so groups keep first-seen order until the final sort. rowIds must be at least
            // as long as rowSections.
            var groups = new List<List<int>>();
            for (int i = 0; i < rowSections.Count; i++)
            {
                List<int> group = null;
                foreach (List<int> candidate in groups)
                {
                    if (string.Equals(rowSections[candidate[0]], rowSections[i],
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        group = candidate;
                        break;
                    }
                }
                if (group == null)
                {
                    group = new List<int>();
                    groups.Add(group);
                }
                group.Add(i);
            }
            // A group's sections all match ignoring case, so the section of row a serves as the
            // ranking key for the whole group.
            foreach (List<int> group in groups)
                group.Sort((a, b) => CompareRows(rowSections[a], rowIds, a, b));
            // Groups are ordered by the section of their first row, because that is the only name
            // a group carries.
            groups.Sort((a, b) => CompareSections(rowSections[a[0]], rowSections[b[0]]));
            return groups;
        }

        private static int CompareSections(string a, string b)
        {
            // A negative rank means the section is not in the authored order.
            int rankA = NativeSettingsPageOrder.SectionRank(a);
            int rankB = NativeSettingsPageOrder.SectionRank(b);
            // Any ranked section comes before an unranked one; for example, ranks 0 and -1 return
            // -1, so the ranked section a sorts first.
            if (rankA >= 0 || rankB >= 0)
            {
                if (rankA < 0) return 1;
                if (rankB < 0) return -1;
                return rankA.CompareTo(rankB);
            }
            // Neither section is ranked, so names are compared after trimming; a null name is
            // passed through as null.
            return NativeSettingsPageOrder.CompareNames(a?.Trim(), b?.Trim());
        }

        // Ranked rows first, then by owner name, then by input order.
        private static int CompareRows(string section, IReadOnlyList<string> rowIds, int a, int b)
        {
            // Rows get the same ranked-first rule as sections. Equal ranks, and otherwise equal
            // owners, fall back to input index, so the sort result does not depend on the sort's
            // own stability.
            int rankA = NativeSettingsPageOrder.RowRank(section, rowIds[a]);
            int rankB = NativeSettingsPageOrder.RowRank(section, rowIds[b]);
            if (rankA >= 0 || rankB >= 0)
            {
                if (rankA < 0) return 1;
                if (rankB < 0) return -1;
                return rankA != rankB ? rankA.CompareTo(rankB) : a.CompareTo(b);
            }
            int owner = NativeSettingsPageOrder.CompareNames(
                NativeSettingsPageOrder.Owner(rowIds[a]),
                NativeSettingsPageOrder.Owner(rowIds[b]));
            return owner != 0 ? owner : a.CompareTo(b);
        }

        internal static LayoutBox Union(IReadOnlyList<LayoutBox> boxes)
        {
            // Expects at least one box; an empty list fails when boxes[0] is read.
            LayoutBox result = boxes[0];
            for (int i = 1; i < boxes.Count; i++) result = result.Union(boxes[i]);
            return result;
        }

        // Smallest box containing the HudEntryBoxTitle title; -1 when there is none.
        internal static int SelectHudEntryBox(
            IReadOnlyList<(string Text, LayoutBox Box)> titles,
            IReadOnlyList<LayoutBox> frames)
        {
            // Titles are visited in order. The first DISPLAY title that lies inside any frame
            // decides the result, and a matching title with no enclosing frame is passed over for
            // the next one.
            for (int t = 0; t < titles.Count; t++)
            {
                (string text, LayoutBox title) = titles[t];
                if (text == null || !string.Equals(text.Trim(),
                        HudEntryBoxTitle, StringComparison.OrdinalIgnoreCase)) continue;
                int best = -1;
                float area = float.PositiveInfinity;
                for (int i = 0; i < frames.Count; i++)
                {
                    LayoutBox box = frames[i];
                    float boxArea = box.Width * box.Height;
                    // The strict comparison keeps the earlier frame when two enclosing frames have
                    // equal area.
                    if (box.Contains(title) && boxArea < area)
                    {
                        best = i;
                        area = boxArea;
                    }
                }
                if (best >= 0) return best;
            }
            return -1;
        }

        /// <summary>Places the entry in the frame, grows the frame downward and shifts the
        /// cluster below it; fails on the first graphic that blocks.</summary>
        internal static bool TryPlanHudEntry(
            LayoutBox frame, IReadOnlyList<LayoutBox> graphics,
            float templateWidth, float entryHeight, List<int> shifted,
            out NativeSettingsEntryPlan plan, out int blocker)
        {
            // The outputs and the caller's shifted list are reset first, so every false return
            // leaves no plan and no shifted indices.
            plan = default;
            blocker = -1;
            shifted.Clear();
            // Fails without naming a blocker when the entry size is not positive or the frame
            // holds no graphic to anchor on.
            if (!TryPlanBoxEntry(frame, graphics, templateWidth, entryHeight,
                    out LayoutBox entry, out LayoutBox grown))
                return false;
            // How far the frame's bottom edge moves down; it is never negative, because the grown
            // bottom is a minimum that includes the old bottom.
            float growth = frame.YMin - grown.YMin;
            // Below the frame, nearest neighbor first; close bottom gaps before lifting clusters.
            ClusterBelow(frame, graphics, growth, shifted);
            // Graphics inside the original frame, within tolerance, are the frame's own contents
            // and never count as blockers.
            LayoutBox sharedWall = frame.Inflate(Tolerance);
            // Shifted graphics are padded by slightly less than ShiftClearance when testing for
            // clashes.
            const float clearance = ShiftClearance - Tolerance;
            for (int i = 0; i < graphics.Count; i++)
            {
                // Graphics that move with the cluster are not tested as fixed obstacles.
                if (shifted.Contains(i)) continue;
                LayoutBox g = graphics[i];
                // Any graphic that encloses the whole frame is skipped.
                if (g.Contains(frame)) continue; // Backdrop/chrome enclosing the frame.

                // Immovable graphic: clashes with the entry, with the grown frame, or with a shifted graphic.
                bool blocks = !sharedWall.Contains(g)
                              && (entry.Overlaps(g)
                                  || (!frame.Overlaps(g) && grown.Overlaps(g)));
                // A fixed graphic also blocks when it falls within the clearance of a shifted
                // graphic at its new position, lowered by growth.
                for (int s = 0; s < shifted.Count && !blocks; s++)
                {
                    LayoutBox m = graphics[shifted[s]];
                    m = m.Offset(0f, -growth);
                    m = m.Inflate(clearance);
                    blocks = m.Overlaps(g);
                }
                if (blocks)
                {
                    // The first blocking graphic's index is reported, and shifted is emptied so no
                    // partial move list escapes.
                    blocker = i;
                    shifted.Clear();
                    return false;
                }
            }
            plan = new NativeSettingsEntryPlan(entry, grown, growth);
            return true;
        }

        private static bool TryPlanBoxEntry(
            LayoutBox frame, IReadOnlyList<LayoutBox> graphics,
            float templateWidth, float entryHeight,
            out LayoutBox entry, out LayoutBox grown)
        {
            entry = default;
            grown = frame;
            // Caps the entry width so at least MaxBoxBottomPadding of the frame width remains; for
            // example, a template width of 209.6 in a 200-wide frame gives 188.
            float width = Math.Min(templateWidth, frame.Width - MaxBoxBottomPadding);
            // The negated comparisons also reject NaN sizes.
            if (!(width > 0f) || !(entryHeight > 0f)) return false;

            // The lowest bottom edge among graphics inside the frame, within tolerance, becomes
            // the floor the entry hangs under.
            LayoutBox near = frame.Inflate(Tolerance);
            float floor = float.PositiveInfinity;
            for (int i = 0; i < graphics.Count; i++)
            {
                if (near.Contains(graphics[i])) floor = Math.Min(floor, graphics[i].YMin);
            }
            if (float.IsPositiveInfinity(floor)) return false;

            // The gap from floor to frame bottom, clamped to 6..12; a floor 30 above the frame
            // bottom gives 12, and a floor 3 above gives 6.
            float bottomPadding = Math.Max(MinBoxBottomPadding,
                                           Math.Min(MaxBoxBottomPadding, floor - frame.YMin));
            entry = LayoutBox.FromTopLeft(frame.XMin + EntryFrameInset,
                                          floor - EntryPadding,
                                          width, entryHeight);
            // The frame only grows downward, and only if the entry plus its padding reaches below
            // the old bottom; an entry bottom of 96 with padding 12 on a frame bottom of 100 gives
            // 84, so growth is 16.
            grown = new LayoutBox(frame.XMin, Math.Min(frame.YMin, entry.YMin - bottomPadding),
                                  frame.XMax, frame.YMax);
            return true;
        }

        private static void ClusterBelow(
            LayoutBox frame, IReadOnlyList<LayoutBox> graphics, float growth, List<int> cluster)
        {
            // A non-positive or NaN growth leaves the cluster empty, so nothing moves.
            cluster.Clear();
            if (!(growth > 0f)) return;
            for (int i = 0; i < graphics.Count; i++)
            {
                LayoutBox g = graphics[i];
                // Candidates lie wholly below the frame's bottom edge and overlap it horizontally.
                if (g.YMax <= frame.YMin + Tolerance && g.XMin < frame.XMax && frame.XMin < g.XMax)
                    cluster.Add(i);
            }
            // Nearest-below first so we can close small gaps before lifting the whole cluster.
            for (int i = 1; i < cluster.Count; i++)
            {
                // This insertion sort orders candidates by descending top edge, nearest first, and
                // keeps input order among equal tops.
                int key = cluster[i];
                int j = i - 1;
                while (j >= 0 && graphics[cluster[j]].YMax < graphics[key].YMax)
                {
                    cluster[j + 1] = cluster[j];
                    j--;
                }
                cluster[j + 1] = key;
            }
            // Each row lifts to its contact; rows under the lift stay clear without moving.
            float contact = frame.YMin;
            int takeCount = 0;
            while (takeCount < cluster.Count
                && graphics[cluster[takeCount]].YMax >= contact - growth)
            {
                contact = Math.Min(contact, graphics[cluster[takeCount]].YMin);
                takeCount++;
            }
            // Only the taken prefix stays; graphics past the first gap wider than growth remain in
            // place.
            cluster.RemoveRange(takeCount, cluster.Count - takeCount);
        }

        internal static NativeSettingsPagePlan PlanPage(
            IReadOnlyList<IReadOnlyList<NativeSettingsRowInput>> sections,
            NativeSettingsPageMetrics metrics)
        {
            // The first attempt packs cards without a scrollbar at the lowest column height that
            // fits the column count.
            float width = metrics.ContentWidth;
            int columnCount = metrics.ColumnsFor(width);
            List<PlannedCard> cards = BuildCards(sections, width, columnCount, metrics);
            float fit = SmallestFittingHeight(cards, columnCount, metrics);
            // If that height fits in the viewport, the page needs no scrolling and every column is
            // cut at that height.
            if (fit <= metrics.ViewportHeight)
            {
                return Layout(sections, cards,
                              Assign(cards, fit, metrics.CardGap),
                              width, columnCount, false, metrics);
            }

            // One long category cannot fit by columns until its rows are split into framed pieces.
            List<PlannedCard> setsOnly = SectionCards(sections,
                InnerWidth(width, columnCount, metrics),
                metrics, out float[] pitches);
            // This cheap check sums whole-category heights without gaps against the total column
            // capacity before the costlier split search runs.
            if (TotalHeight(setsOnly) <= columnCount * metrics.ViewportHeight + Tolerance
                && TrySplitHeight(setsOnly, pitches, columnCount, metrics, out float splitHeight))
            {
                // Capacity allows for each category plus roughly one extra piece per column.
                List<PlannedCard> pieces = new List<PlannedCard>(
                    setsOnly.Count + columnCount);
                List<int> starts = new List<int>(columnCount);
                // Packing is repeated at the chosen height, this time collecting the pieces and
                // the column starts; the split count and tallest column are not needed here.
                PackSplit(setsOnly, pitches, splitHeight, metrics,
                          pieces, starts, out int splits, out float tallest);
                return Layout(sections, pieces, starts, width, columnCount, false, metrics);
            }

            // The last resort narrows the content for the scrollbar, recounts columns, and cuts
            // columns at the viewport height; Layout wraps the extra columns onto further pages
            // with scroll stops.
            width -= metrics.ScrollbarWidth + metrics.ScrollbarGap;
            columnCount = metrics.ColumnsFor(width);
            cards = BuildCards(sections, width, columnCount, metrics);
            return Layout(sections, cards,
                          Assign(cards, metrics.ViewportHeight, metrics.CardGap),
                          width, columnCount, true, metrics);
        }

        internal static float SnapScrollOffset(IReadOnlyList<float> stops, float offset)
        {
            // Returns the nearest stop, keeping the earlier one on a tie; with stops 0, 400 and
            // 800, an offset of 590 snaps to 400.
            if (stops == null || stops.Count == 0) return offset;
            float snap = stops[0];
            for (int i = 1; i < stops.Count; i++)
            {
                if (Math.Abs(stops[i] - offset) < Math.Abs(snap - offset)) snap = stops[i];
            }
            return snap;
        }

        internal static float StepScrollOffset(
            IReadOnlyList<float> stops, float offset, int direction)
        {
            if (stops == null || stops.Count == 0) return offset;
            // Stops are expected in ascending order, as Layout produces them. Forward moves to the
            // first stop past offset plus tolerance, or stays on the last stop. With stops 0, 400
            // and 800 and an offset of 400, forward gives 800.
            if (direction > 0)
            {
                foreach (float stop in stops)
                {
                    if (stop > offset + Tolerance) return stop;
                }
                return stops[stops.Count - 1];
            }
            // Backward moves to the last stop below offset minus tolerance, or to 0 when none
            // exists; direction 0 snaps instead.
            if (direction < 0)
            {
                for (int i = stops.Count - 1; i >= 0; i--)
                {
                    if (stops[i] < offset - Tolerance) return stops[i];
                }
                return 0f;
            }
            return SnapScrollOffset(stops, offset);
        }

        // Pack in order while a card would clip; split only the card that would clip.
        // A two-row minimum keeps a single row from being left on its own.
        private static List<PlannedCard> BuildCards(
            IReadOnlyList<IReadOnlyList<NativeSettingsRowInput>> sections,
            float width, int columnCount, NativeSettingsPageMetrics metrics)
        {
            // Row wrapping is measured at the inner width of one column, so each card's height
            // matches how Layout will place its rows.
            float inner = InnerWidth(width, columnCount, metrics);
            var cards = new List<PlannedCard>();
            for (int s = 0; s < sections.Count; s++)
            {
                IReadOnlyList<NativeSettingsRowInput> rows = sections[s];
                int cursor = 0;
                while (cursor < rows.Count)
                {
                    int first = cursor;
                    // Each card starts with the header space above its first row; the bottom
                    // padding is added when the card is emitted.
                    float height = metrics.RowsBelowFrameTop;
                    for (; cursor < rows.Count; cursor++)
                    {
                        float pitch = RowPitch(rows[cursor], inner, metrics, out _);
                        // A card always takes its first row, even one taller than the viewport, so
                        // the loop always makes progress.
                        if (cursor > first && height + pitch
                            + metrics.FrameBottomPadding > metrics.ViewportHeight) break;
                        height += pitch;
                    }
                    int remaining = rows.Count - cursor;
                    // With MinFragmentRows at 2, this catches a single leftover row. If the card
                    // can give one back and still keep two, it does: 5 rows cut after 4 become 3 +
                    // 2. Otherwise the card absorbs the leftover and may exceed the viewport: a
                    // card of 2 plus 1 leftover becomes 3.
                    if (remaining > 0 && remaining < MinFragmentRows)
                    {
                        int move = MinFragmentRows - remaining;
                        if (cursor - first - move >= MinFragmentRows) cursor -= move;
                        else cursor = rows.Count;
                        // The height is recomputed because the row count may have changed in
                        // either direction.
                        height = metrics.RowsBelowFrameTop;
                        for (int r = first; r < cursor; r++)
                            height += RowPitch(rows[r], inner, metrics, out _);
                    }
                    // An empty section produces no card, since the loop never runs.
                    cards.Add(new PlannedCard(s, first, cursor - first,
                                              height + metrics.FrameBottomPadding));
                }
            }
            return cards;
        }

        // The lowest candidate height that lets packing fit all cards into the column
        // count; infinity when none does.
        private static float SmallestFittingHeight(
            List<PlannedCard> cards, int columnCount, NativeSettingsPageMetrics metrics)
        {
            // No cards fit at height zero, so PlanPage takes the non-scrolling path.
            if (cards.Count == 0) return 0f;
            float tallest = 0f;
            foreach (PlannedCard card in cards) tallest = Math.Max(tallest, card.Height);
            var candidates = new List<float>();
            // Assign always closes a column at the sum of a contiguous run of cards plus gaps, so
            // these sums are the only heights worth testing; sums below the tallest card cannot
            // hold it.
            for (int first = 0; first < cards.Count; first++)
            {
                float total = cards[first].Height;
                for (int next = first; next < cards.Count; next++)
                {
                    if (next > first) total += metrics.CardGap + cards[next].Height;
                    if (total >= tallest) candidates.Add(total);
                }
            }
            // Ascending order makes the first passing candidate the smallest.
            candidates.Sort();
            foreach (float candidate in candidates)
            {
                if (Assign(cards, candidate, metrics.CardGap).Count <= columnCount)
                    return candidate;
            }
            return float.PositiveInfinity;
        }

        // Cards pack by declaration order; a new column starts when the next card
        // would exceed the height.
        private static List<int> Assign(
            List<PlannedCard> cards, float height, float cardGap)
        {
            var starts = new List<int>();
            float used = 0f;
            for (int c = 0; c < cards.Count; c++)
            {
                // The first card always opens a column. Later cards join while the running total,
                // with gap, stays within height plus tolerance. With heights of 100 each, a gap of
                // 10 and a height of 210, the starts are [0, 2], because 210 joins and 320 does
                // not.
                float joined = starts.Count == 0 ? float.PositiveInfinity :
                    used + cardGap + cards[c].Height;
                if (joined > height + Tolerance)
                {
                    // A card taller than height still gets a column to itself; the result counts
                    // columns through the number of starts.
                    starts.Add(c);
                    used = cards[c].Height;
                }
                else used = joined;
            }
            return starts;
        }

        private static float TotalHeight(List<PlannedCard> cards)
        {
            // Sums card heights without gaps; PlanPage uses it only as a lower bound.
            float total = 0f;
            foreach (PlannedCard card in cards) total += card.Height;
            return total;
        }

        // One card per non-empty category, kept whole.
        private static List<PlannedCard> SectionCards(
            IReadOnlyList<IReadOnlyList<NativeSettingsRowInput>> sections,
            float innerWidth, NativeSettingsPageMetrics metrics, out float[] pitches)
        {
            // The pitch array is flat across all sections in order. Empty sections add no rows and
            // no card, so card order and the flat index stay aligned for PackSplit and
            // SplitCandidates.
            int rows = 0;
            for (int s = 0; s < sections.Count; s++) rows += sections[s].Count;
            var cards = new List<PlannedCard>(sections.Count);
            pitches = new float[rows];
            int index = 0;
            for (int s = 0; s < sections.Count; s++)
            {
                IReadOnlyList<NativeSettingsRowInput> section = sections[s];
                if (section.Count == 0) continue;
                float height = metrics.RowsBelowFrameTop;
                for (int r = 0; r < section.Count; r++)
                {
                    float pitch = RowPitch(section[r], innerWidth, metrics, out _);
                    pitches[index++] = pitch;
                    height += pitch;
                }
                cards.Add(new PlannedCard(s, 0, section.Count,
                                          height + metrics.FrameBottomPadding));
            }
            return cards;
        }

        // The candidate height packing into at most the allotted columns with the
        // fewest splits, then the shortest tallest column.
        private static bool TrySplitHeight(
            List<PlannedCard> cards, float[] pitches, int columnCount,
            NativeSettingsPageMetrics metrics, out float height)
        {
            // Ascending order plus strict comparisons make the lowest height win among candidates
            // with equal splits and equal tallest column.
            List<float> candidates = SplitCandidates(cards, pitches, metrics);
            candidates.Sort();
            height = 0f;
            int best = int.MaxValue;
            float bestTallest = float.PositiveInfinity;
            for (int i = 0; i < candidates.Count; i++)
            {
                float candidate = candidates[i];
                // Duplicate heights would give identical packings, so they are skipped.
                if (i > 0 && candidate == candidates[i - 1]) continue;
                int columns = PackSplit(cards, pitches, candidate, metrics, null, null,
                                        out int splits, out float tallest);
                // Candidates are rejected if they need more columns than allowed or if any column
                // still exceeds the viewport, for example when an unsplittable remainder was
                // forced into a column.
                if (columns > columnCount || tallest > metrics.ViewportHeight) continue;
                if (splits < best || (splits == best && tallest < bestTallest))
                {
                    height = candidate;
                    best = splits;
                    bestTallest = tallest;
                }
            }
            // height stays 0 when nothing qualifies.
            return best != int.MaxValue;
        }

        // Every fragment size the packer could choose: the far end of each contiguous
        // run of rows within one viewport.
        private static List<float> SplitCandidates(
            List<PlannedCard> cards, float[] pitches,
            NativeSettingsPageMetrics metrics)
        {
            var heights = new List<float>();
            // from is the flat pitch index of card c's first row, and run walks each row of that
            // card as a possible column start.
            float viewport = metrics.ViewportHeight + Tolerance;
            int from = 0;
            for (int c = 0; c < cards.Count; c++)
            {
                int last = from + cards[c].RowCount;
                for (int run = from; run < last; run++)
                {
                    float total = 0f;
                    int end = run;
                    int to = last;
                    // Each candidate is a column that begins at row run, runs to the end of card
                    // c, then takes whole later cards, each after a CardGap and with its own
                    // header and padding, and ends after some row of card k. Growth stops once the
                    // total passes the viewport.
                    for (int k = c; k < cards.Count && total <= viewport; k++)
                    {
                        float before = total;
                        float height = metrics.RowsBelowFrameTop;
                        while (end < to)
                        {
                            height += pitches[end];
                            float piece = height + metrics.FrameBottomPadding;
                            total = (k == c) ? piece : before + metrics.CardGap + piece;
                            if (total > viewport) break;
                            heights.Add(total);
                            end++;
                        }
                        // Widening to to brings the next card's rows into reach; end carries on
                        // from where it stopped.
                        if (k + 1 < cards.Count) to += cards[k + 1].RowCount;
                    }
                }
                from = last;
            }
            return heights;
        }

        /// <summary>Packs fragments no taller than <paramref name="height"/>; emits them
        /// when collector lists are given, reports splits and the tallest column's height,
        /// and returns the column count.</summary>
        private static int PackSplit(
            List<PlannedCard> cards, float[] pitches, float height,
            NativeSettingsPageMetrics metrics,
            List<PlannedCard> pieces, List<int> starts,
            out int splits, out float tallest)
        {
            // first means the current column is empty, and index is the flat pitch offset of the
            // current card.
            int columns = 0;
            float used = 0f;
            bool first = true;
            splits = 0;
            tallest = 0f;
            int index = 0;
            foreach (PlannedCard card in cards)
            {
                int cursor = 0;
                while (cursor < card.RowCount)
                {
                    int remaining = card.RowCount - cursor;
                    // Starting at the card's top reuses its stored height; a continuation is
                    // re-measured from the flat pitches.
                    float whole = (cursor == 0) ? card.Height :
                        PieceHeight(pitches, index + cursor, remaining, metrics);
                    bool fits = first ? whole <= height + Tolerance :
                        used + metrics.CardGap + whole <= height + Tolerance;
                    int count = remaining;
                    float pieceHeight = whole;
                    // When the remainder does not fit, the largest legal fragment is taken.
                    // Failing that, a non-empty column is closed and the same remainder is
                    // retried. In an empty column the whole remainder is placed anyway, which can
                    // push tallest past the viewport.
                    if (!fits)
                    {
                        int split = LargestFragment(pitches, index + cursor, remaining,
                                                    first, used, height, metrics,
                                                    out float splitHeight);
                        if (split > 0)
                        {
                            count = split;
                            pieceHeight = splitHeight;
                        }
                        else if (!first)
                        {
                            first = true;
                            used = 0f;
                            continue;
                        }
                    }
                    if (first)
                    {
                        columns++;
                        // Starts record the index of the first piece in each column, so pieces
                        // must be non-null whenever starts is.
                        if (starts != null) starts.Add(pieces.Count);
                        used = pieceHeight;
                    }
                    else used = used + metrics.CardGap + pieceHeight;
                    if (pieces != null)
                        pieces.Add(new PlannedCard(card.Section, card.FirstRow + cursor,
                                                   count, pieceHeight));
                    tallest = Math.Max(tallest, used);
                    first = false;
                    cursor += count;
                    // After a split, the continuation always opens a fresh column.
                    if (count < remaining)
                    {
                        splits++;
                        first = true;
                        used = 0f;
                    }
                }
                // Advances the flat pitch offset past this card so the next card reads its own
                // rows.
                index += card.RowCount;
            }
            return columns;
        }

        /// <summary>The largest fragment of at least two rows that fits and leaves at
        /// least two rows behind; zero when none does.</summary>
        private static int LargestFragment(
            float[] pitches, int first, int remaining, bool empty, float used,
            float height, NativeSettingsPageMetrics metrics, out float pieceHeight)
        {
            int best = 0;
            pieceHeight = 0f;
            float total = metrics.RowsBelowFrameTop;
            // count stops at remaining minus two, so at least two rows stay behind, and only
            // counts of two or more are kept; a remainder under four rows therefore returns 0. For
            // example, remaining 5 allows at most 3.
            for (int count = 1; count <= remaining - MinFragmentRows; count++)
            {
                total += pitches[first + count - 1];
                float piece = total + metrics.FrameBottomPadding;
                // The piece sits either alone in an empty column or after the used height and a
                // gap, and the scan stops at the first count that overflows.
                if ((empty ? piece : used + metrics.CardGap + piece) > height + Tolerance)
                    break;
                if (count >= MinFragmentRows)
                {
                    best = count;
                    pieceHeight = piece;
                }
            }
            return best;
        }

        private static float PieceHeight(float[] pitches, int first, int count,
                                         NativeSettingsPageMetrics metrics)
        {
            // Same header-plus-rows-plus-padding measure that BuildCards and SectionCards use for
            // a whole card.
            float total = metrics.RowsBelowFrameTop;
            for (int i = first; i < first + count; i++) total += pitches[i];
            return total + metrics.FrameBottomPadding;
        }

        // Columns beyond the column count start a new page below; each page adds a scroll stop.
        private static NativeSettingsPagePlan Layout(
            IReadOnlyList<IReadOnlyList<NativeSettingsRowInput>> sections,
            List<PlannedCard> cards, List<int> starts,
            float width, int columnCount, bool scrolls, NativeSettingsPageMetrics metrics)
        {
            var columns = new List<NativeSettingsColumnPlan>(cards.Count);
            var rows = new List<NativeSettingsRowPlan>();
            // Offset 0 is always the first stop; page stops are the positive distances down to
            // each page top.
            var stops = new List<float> { 0f };
            float columnWidth = ColumnWidth(width, columnCount, metrics);
            float inner = InnerWidth(width, columnCount, metrics);
            float top = 0f;
            float bottom = 0f;
            float lowest = 0f;
            for (int c = 0; c < starts.Count; c++)
            {
                // Column indices past the column count wrap onto a new page below the previous
                // one.
                int column = c % columnCount;
                if (c > 0 && column == 0)
                {
                    // The new page starts PageGap below the lowest frame bottom so far.
                    top = bottom - metrics.PageGap;
                    bottom = top;
                    stops.Add(-top);
                }
                float cellLeft = column * (columnWidth + metrics.ColumnGap);
                float anchor = top;
                int end = (c + 1 < starts.Count) ? starts[c + 1] : cards.Count;
                for (int k = starts[c]; k < end; k++)
                {
                    PlannedCard card = cards[k];
                    IReadOnlyList<NativeSettingsRowInput> categoryRows = sections[card.Section];
                    float innerLeft = cellLeft + metrics.FrameInset;
                    float innerRight = cellLeft + columnWidth - metrics.FrameInset;
                    // The first row's top sits RowsBelowFrameTop below the card's top edge,
                    // leaving room for the header.
                    float rowTop = anchor - metrics.RowsBelowFrameTop;
                    for (int r = card.FirstRow; r < card.FirstRow + card.RowCount; r++)
                    {
                        float pitch = RowPitch(categoryRows[r], inner, metrics, out int lines);
                        float rowLeft = innerLeft + categoryRows[r].Depth * metrics.IndentPerDepth;
                        // columns.Count is the index of the column plan this card adds just below,
                        // so each row refers to its own card.
                        rows.Add(PlanRow(card.Section, r, columns.Count, categoryRows[r].Kind,
                                         lines, rowLeft, innerRight, rowTop, metrics));
                        rowTop -= pitch;
                    }
                    // Despite its name, frameTop is the card's bottom edge, anchor minus the card
                    // height.
                    float frameTop = anchor - card.Height;
                    float headerY = anchor - metrics.HeaderBelowFrameTop;
                    // A piece that does not start at row 0 is flagged as a continuation. The
                    // header box is centred HeaderBelowFrameTop below the card top.
                    columns.Add(new NativeSettingsColumnPlan(
                        card.Section,
                        card.FirstRow > 0,
                        new LayoutBox(cellLeft, frameTop, cellLeft + columnWidth, anchor),
                        new LayoutBox(innerLeft,
                                      headerY - metrics.HeaderHeight * 0.5f,
                                      innerRight,
                                      headerY + metrics.HeaderHeight * 0.5f)));
                    lowest = Math.Min(lowest, frameTop);
                    if (frameTop < bottom) bottom = frameTop;
                    anchor = frameTop - metrics.CardGap;
                }
            }

            // Extent is the total content depth as a positive number.
            float extent = -lowest;
            if (scrolls)
            {
                // Reaching the max offset lands on content bottom, not a viewport smaller.
                float lastStop = stops[stops.Count - 1];
                // When scrolling, the extent reaches at least one full viewport below the last
                // page stop, and a final stop puts the viewport bottom on the content bottom. With
                // stops 0 and 500, a viewport of 400 and a lowest edge of -1100, the extent is
                // 1100 and stop 700 is added.
                extent = Math.Max(extent, lastStop + metrics.ViewportHeight);
                if (extent - metrics.ViewportHeight > lastStop + Tolerance)
                    stops.Add(extent - metrics.ViewportHeight);
            }
            return new NativeSettingsPagePlan(
                columns, rows, width, extent, metrics.ViewportHeight, columnCount, stops);
        }

        internal static string ColumnHeader(string section, bool isContinuation)
        {
            // Continuation pieces get a suffix after the upper-cased section name.
            string header = section.ToUpperInvariant();
            return isContinuation ? header + " (CONT.)" : header;
        }

        private static float ColumnWidth(
            float width, int columnCount, NativeSettingsPageMetrics metrics)
        {
            // Equal columns after the gaps between them; for example, 1000 wide with a gap of 20
            // and 3 columns gives (1000 - 40) / 3 = 320.
            return (width - metrics.ColumnGap * (columnCount - 1)) / columnCount;
        }

        private static float InnerWidth(
            float width, int columnCount, NativeSettingsPageMetrics metrics)
        {
            // The width inside a frame, with FrameInset taken off both sides.
            return ColumnWidth(width, columnCount, metrics) - 2f * metrics.FrameInset;
        }

        // Prose wraps to two lines at a nested row's own width; indent is part of the test.
        private static float RowPitch(NativeSettingsRowInput input, float innerWidth,
                                      NativeSettingsPageMetrics metrics, out int lines)
        {
            // Indentation narrows the row, so the same label can wrap when nested but not at depth
            // 0.
            float rowWidth = innerWidth - input.Depth * metrics.IndentPerDepth;
            // Labels take at most two lines; any label wider than the available line width counts
            // as two.
            lines = input.LabelWidth > LabelLineWidth(input.Kind, rowWidth, metrics) ? 2 : 1;
            // Each extra line adds one LabelHeight to the kind's base pitch; for example, a
            // wrapped toggle takes TogglePitch plus LabelHeight.
            return Pitch(input.Kind, metrics) + (lines - 1) * metrics.LabelHeight;
        }

        private static float Pitch(HudSettingsControlKind kind,
                                   NativeSettingsPageMetrics metrics)
        {
            switch (kind)
            {
                case HudSettingsControlKind.Toggle: return metrics.TogglePitch;
                case HudSettingsControlKind.Slider: return metrics.SliderPitch;
                // Every kind other than toggle and slider is measured as a dropdown.
                default: return metrics.DropdownPitch;
            }
        }

        private static float LabelLineWidth(HudSettingsControlKind kind, float innerWidth,
                                            NativeSettingsPageMetrics metrics)
        {
            switch (kind)
            {
                case HudSettingsControlKind.Toggle:
                    // Toggle and slider labels share their line with the box or the value text
                    // plus a gap; dropdown labels get the full line because the control sits below
                    // them.
                    return innerWidth - metrics.ToggleBoxSize - metrics.LabelGap;
                case HudSettingsControlKind.Slider:
                    return innerWidth - metrics.ValueWidth - metrics.LabelGap;
                default: return innerWidth;
            }
        }

        private static NativeSettingsRowPlan PlanRow(
            int section, int row, int column, HudSettingsControlKind kind, int lines,
            float left, float right, float top, NativeSettingsPageMetrics metrics)
        {
            float available = right - left;
            // wrapped is zero for one line and one LabelHeight for two.
            float wrapped = (lines - 1) * metrics.LabelHeight;
            switch (kind)
            {
                case HudSettingsControlKind.Toggle:
                {
                    float box = metrics.ToggleBoxSize;
                    float block = box + wrapped;
                    // boxTop is the centre line of the block, so the right-aligned toggle box is
                    // vertically centred beside a label of one or two lines.
                    float boxTop = top - block * 0.5f;
                    var toggle = new LayoutBox(right - box, boxTop - box * 0.5f,
                                                right, boxTop + box * 0.5f);
                    var label = new LayoutBox(left, top - block, toggle.XMin - metrics.LabelGap, top);
                    return new NativeSettingsRowPlan(
                        section, row, column, kind, label, lines, toggle,
                        default(LayoutBox));
                }
                case HudSettingsControlKind.Slider:
                {
                    float block = metrics.LabelHeight + wrapped;
                    // The value text is right-aligned and centred on the label block, the slider
                    // sits LabelGap below the block, inset 5 from the left, and its width is
                    // capped at the available width minus 10.
                    float rowCenter = top - block * 0.5f;
                    var value = new LayoutBox(right - metrics.ValueWidth,
                                              rowCenter - metrics.LabelHeight * 0.5f,
                                              right, rowCenter + metrics.LabelHeight * 0.5f);
                    var label = new LayoutBox(left, top - block, value.XMin - metrics.LabelGap, top);
                    float labelBottom = top - block - metrics.LabelGap;
                    float sliderLeft = left + 5f;
                    float sliderWidth = Math.Min(metrics.SliderWidth,
                                      available - 10f);
                    var slider = new LayoutBox(sliderLeft, labelBottom - metrics.SliderHeight,
                                           sliderLeft + sliderWidth, labelBottom);
                    return new NativeSettingsRowPlan(section, row, column, kind, label, lines,
                                                     slider, value);
                }
                default:
                {
                    float block = metrics.LabelHeight + wrapped;
                    var label = new LayoutBox(left, top - block, right, top);
                    float controlTop = top - block - metrics.DropdownLabelGap;
                    // Half the capped dropdown width, so the control is centred under the label.
                    float dropdownWidth = Math.Min(metrics.DropdownWidth, available) * 0.5f;
                    float dropdownCenterX = (left + right) * 0.5f;
                    var dropdown = new LayoutBox(
                        dropdownCenterX - dropdownWidth,
                        controlTop - metrics.DropdownHeight,
                        dropdownCenterX + dropdownWidth,
                        controlTop);
                    return new NativeSettingsRowPlan(section, row, column, kind, label,
                                                     lines, dropdown, default(LayoutBox));
                }
            }
        }

        /// <summary>
        /// One card, or one fragment of a category: the section index, the first row within that
        /// section, the row count, and the height including header space and bottom padding.
        /// </summary>
        private readonly struct PlannedCard
        {
            internal readonly int Section;
            internal readonly int FirstRow;
            internal readonly int RowCount;
            internal readonly float Height;

            internal PlannedCard(int section, int firstRow, int rowCount, float height)
            {
                Section = section;
                FirstRow = firstRow;
                RowCount = rowCount;
                Height = height;
            }
        }
    }
}
