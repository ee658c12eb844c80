/*
 * Defines the immutable data for laying out a settings page. NativeSettingsPageMetrics fixes the
 * spacing constants, keeps the sizes the caller supplies, and derives row pitches and a column
 * count from a width. NativeSettingsRowInput describes one row waiting to be placed, and the
 * column, row and page plan types carry the resulting boxes. The page plan works out for itself
 * whether the page scrolls, by comparing content height with viewport height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal readonly struct NativeSettingsPageMetrics
    {
        /// <summary>
        /// Scale factor that the constructor applies only to the caller's dropdown width; every
        /// other metric is a fixed number.
        /// </summary>
        internal const float TextScale = 0.75f;
        internal readonly float ContentWidth;
        internal readonly float ViewportHeight;
        internal readonly float DropdownWidth;
        internal readonly float MinColumnWidth;
        internal readonly float ColumnGap;
        internal readonly float CardGap;
        internal readonly float PageGap;
        internal readonly float FrameInset;
        internal readonly float FrameBottomPadding;
        internal readonly float HeaderBelowFrameTop;
        internal readonly float HeaderHeight;
        internal readonly float RowsBelowFrameTop;
        internal readonly float LabelHeight;
        internal readonly float LabelGap;
        internal readonly float RowGap;
        internal readonly float DropdownLabelGap;
        internal readonly float DropdownHeight;
        internal readonly float ToggleBoxSize;
        internal readonly float SliderWidth;
        internal readonly float SliderHeight;
        internal readonly float ValueWidth;
        internal readonly float ScrollbarWidth;
        internal readonly float ScrollbarGap;
        internal readonly float IndentPerDepth;

        internal NativeSettingsPageMetrics(float contentWidth, float viewportHeight, float dropdownWidth)
        {
            ContentWidth = contentWidth;
            ViewportHeight = viewportHeight;
            // Only the dropdown width is scaled, so 200 becomes 150, while content width and
            // viewport height are stored exactly as passed.
            DropdownWidth = dropdownWidth * TextScale;
            MinColumnWidth = 150f;
            ColumnGap = 5f;
            CardGap = 2f;
            PageGap = 12f;
            FrameInset = 4f;
            FrameBottomPadding = 0.5f;
            HeaderBelowFrameTop = 10f;
            HeaderHeight = 12.75f;
            RowsBelowFrameTop = 18f;
            LabelHeight = 11.25f;
            LabelGap = 4f;
            RowGap = 0.5f;
            DropdownLabelGap = 0f;
            DropdownHeight = 20f;
            ToggleBoxSize = 20f;
            SliderWidth = 120f;
            SliderHeight = 20f;
            ValueWidth = 30f;
            ScrollbarWidth = 8.669f;
            ScrollbarGap = 3f;
            IndentPerDepth = 9f;
        }

        /// <summary>
        /// Vertical step of a toggle row, which puts the box and the label side by side and so
        /// takes the taller of the two plus the row gap; with these defaults that is max(20, 11.25)
        /// + 0.5 = 20.5.
        /// </summary>
        internal float TogglePitch => Math.Max(ToggleBoxSize, LabelHeight) + RowGap;

        /// <summary>
        /// A slider row stacks the label above the slider, so the heights add up: 11.25 + 4 + 20 +
        /// 0.5 = 35.75 with these defaults.
        /// </summary>
        internal float SliderPitch => LabelHeight + LabelGap + SliderHeight + RowGap;

        /// <summary>
        /// A dropdown row also stacks the label above the control, here with no gap between them:
        /// 11.25 + 0 + 20 + 0.5 = 31.75.
        /// </summary>
        internal float DropdownPitch => LabelHeight + DropdownLabelGap + DropdownHeight + RowGap;

        /// <summary>
        /// Adding one ColumnGap to the width lets n columns fit in n*150 + (n-1)*5. A width of 460
        /// gives 465 / 155 = 3 columns, and 459 gives 2. The result is never below 1, even for a
        /// zero or negative width.
        /// </summary>
        internal int ColumnsFor(float width)
        {
            return Math.Max(1, (int)Math.Floor((double)((width + ColumnGap) / (MinColumnWidth + ColumnGap))));
        }
    }

    internal readonly struct NativeSettingsRowInput
    {
        internal readonly HudSettingsControlKind Kind;
        internal readonly float LabelWidth;
        internal readonly int Depth;

        /// <summary>
        /// Depth defaults to zero, and negative depths are clamped to zero.
        /// </summary>
        internal NativeSettingsRowInput(HudSettingsControlKind kind, float labelWidth, int depth = 0)
        {
            Kind = kind;
            LabelWidth = labelWidth;
            Depth = Math.Max(0, depth);
        }
    }

    /// <summary>
    /// Frame and header boxes for one column belonging to a section.
    /// </summary>
    internal readonly struct NativeSettingsColumnPlan
    {
        internal readonly int Section;
        internal readonly bool IsContinuation;
        internal readonly LayoutBox Frame;
        internal readonly LayoutBox Header;

        internal NativeSettingsColumnPlan(int section, bool isContinuation, LayoutBox frame, LayoutBox header)
        {
            Section = section;
            IsContinuation = isContinuation;
            Frame = frame;
            Header = header;
        }
    }

    /// <summary>
    /// One placed row, identified by its section, row index and column, with separate boxes for its
    /// label, control and value.
    /// </summary>
    internal readonly struct NativeSettingsRowPlan
    {
        internal readonly int Section;
        internal readonly int Row;
        internal readonly int Column;
        internal readonly HudSettingsControlKind Kind;
        internal readonly LayoutBox Label;
        internal readonly int LabelLines;
        internal readonly LayoutBox Control;
        internal readonly LayoutBox Value;

        internal NativeSettingsRowPlan(
            int section,
            int row,
            int column,
            HudSettingsControlKind kind,
            LayoutBox label,
            int labelLines,
            LayoutBox control,
            LayoutBox value)
        {
            Section = section;
            Row = row;
            Column = column;
            Kind = kind;
            Label = label;
            LabelLines = labelLines;
            Control = control;
            Value = value;
        }

        /// <summary>
        /// Only slider rows report a value box; rows of other kinds still carry a Value field, but
        /// HasValue is false for them.
        /// </summary>
        internal bool HasValue => Kind == HudSettingsControlKind.Slider;
    }

    /// <summary>
    /// Finished layout of a whole page: its column and row plans, overall content size, column
    /// count and scroll stops, all exposed read-only.
    /// </summary>
    internal sealed class NativeSettingsPagePlan
    {
        internal NativeSettingsPagePlan(
            IReadOnlyList<NativeSettingsColumnPlan> columns,
            IReadOnlyList<NativeSettingsRowPlan> rows,
            float contentWidth,
            float contentHeight,
            float viewportHeight,
            int columnCount,
            IReadOnlyList<float> scrollStops)
        {
            Columns = columns;
            Rows = rows;
            ContentWidth = contentWidth;
            ContentHeight = contentHeight;
            // Scrolls is true only when the content is strictly taller than the viewport, so equal
            // heights do not scroll; the viewport height itself is not kept.
            Scrolls = contentHeight > viewportHeight;
            ColumnCount = columnCount;
            ScrollStops = scrollStops;
        }

        internal IReadOnlyList<NativeSettingsColumnPlan> Columns { get; }

        internal IReadOnlyList<NativeSettingsRowPlan> Rows { get; }

        internal float ContentWidth { get; }

        internal float ContentHeight { get; }

        internal bool Scrolls { get; }

        internal int ColumnCount { get; }

        internal IReadOnlyList<float> ScrollStops { get; }
    }
}
