/*
 * Pure rectangle geometry for the round-end screens: an immutable Y-up rect with union, padding
 * and containment, plus static helpers that turn measured text and symbol bounds into panel,
 * row-box, rule and cell rectangles. Each Px constant is multiplied by the caller's unit argument.
 * FitTextSize searches for a font size through a measuring callback, starting from a proportional
 * guess and then bisecting.
 */
using System;

namespace SYVADEX.Themes.Hairline;

// This class decides geometry over plain rectangles so the arithmetic can be
// checked with no Unity objects.
#region Types

// X grows right, Y grows up.
internal readonly struct HairlineRoundEndRect
{
    internal HairlineRoundEndRect(float xMin, float yMin, float xMax, float yMax)
    {
        XMin = xMin;
        YMin = yMin;
        XMax = xMax;
        YMax = yMax;
    }

    internal float XMin { get; }

    internal float YMin { get; }

    internal float XMax { get; }

    internal float YMax { get; }

    internal float Width => XMax - XMin;

    internal float Height => YMax - YMin;

    internal float CenterX => (XMin + XMax) * 0.5f;

    internal float CenterY => (YMin + YMax) * 0.5f;

    // Identity for Encapsulate and Union.
    internal static HairlineRoundEndRect Empty => new(
        float.PositiveInfinity,
        float.PositiveInfinity,
        float.NegativeInfinity,
        float.NegativeInfinity);

    /// <summary>
    /// Also true for Empty and for NaN edges, because those comparisons fail. A zero-height span
    /// from HorizontalSpan counts as empty as well.
    /// </summary>
    internal bool IsEmpty => !(XMax > XMin) || !(YMax > YMin);

    /// <summary>
    /// The result has zero height, so IsEmpty is true for it and Union skips it.
    /// </summary>
    internal static HairlineRoundEndRect HorizontalSpan(float xMin, float xMax, float y) =>
        new(xMin, y, xMax, y);

    // NaN points are ignored.
    internal HairlineRoundEndRect Encapsulate(float x, float y)
    {
        if (float.IsNaN(x) || float.IsNaN(y))
            return this;

        // Starting from Empty, the first point collapses the rect onto that point, since the
        // infinities lose every Min and Max. It stays IsEmpty until points differ on both axes.
        return new HairlineRoundEndRect(
            Math.Min(XMin, x), Math.Min(YMin, y),
            Math.Max(XMax, x), Math.Max(YMax, y));
    }

    internal HairlineRoundEndRect Union(HairlineRoundEndRect other)
    {
        // Empty or degenerate operands are skipped rather than merged, so their infinite or
        // zero-size edges never leak into the result.
        if (other.IsEmpty)
            return this;
        if (IsEmpty)
            return other;

        return new HairlineRoundEndRect(
            Math.Min(XMin, other.XMin), Math.Min(YMin, other.YMin),
            Math.Max(XMax, other.XMax), Math.Max(YMax, other.YMax));
    }

    /// <summary>
    /// Edges are inclusive, so a point on the border counts as inside.
    /// </summary>
    internal bool Contains(float x, float y) => x >= XMin && x <= XMax && y >= YMin && y <= YMax;

    internal HairlineRoundEndRect Pad(float by) => Pad(by, by);

    /// <summary>
    /// Each side moves out by the given amount; a negative amount shrinks the rect.
    /// </summary>
    internal HairlineRoundEndRect Pad(float x, float y) =>
        new(XMin - x, YMin - y, XMax + x, YMax + y);
}
#endregion

internal static class HairlineRoundEndLayout
{
    /// <summary>
    /// The Px values are in layout units, scaled by unit at each use. The TextFit values are
    /// unitless: a minimum share, a relative tolerance and an iteration count.
    /// </summary>
    internal const float ReportContentPadPx = 14f;
    internal const float NameBoxLeftPadPx = 11f;
    internal const float RowBoxGapPx = 16f;
    internal const float StateBoxLeftPadPx = 10f;
    internal const float StateBoxRightPadPx = 11f;
    internal const float RowBoxTopPadPx = 9f;
    internal const float RowBoxBottomPadPx = 11f;
    internal const float NotesRuleStartPx = -5f;
    internal const float NotesRuleEndPx = 312f;
    internal const float FooterCellPadPx = 10f;
    internal const float CellEdgeTolerancePx = 3f;
    internal const float BackdropAreaShare = 0.8f;
    internal const float FinesDividerInsetPx = 60f;
    internal const float FiredPanelReachLeftPx = 1320f;
    internal const float FiredPanelReachRightPx = 20f;
    internal const float FiredPanelAboveHeadlinePx = 100f;
    internal const float FiredPanelBelowReasonPx = 60f;
    internal const float StatsPadPx = 24f;
    internal const float FirstLineCenterEm = 0.6f;
    internal const float TextFitMinShare = 0.5f;
    internal const float TextFitTolerance = 0.005f;
    internal const int TextFitSteps = 6;

    // The backing narrowed to its horizontal overlap with the sheet; without
    // an overlap the backing stays as it is.
    internal static HairlineRoundEndRect ReportPlate(
        HairlineRoundEndRect backing,
        HairlineRoundEndRect sheet)
    {
        if (backing.IsEmpty || sheet.IsEmpty)
            return backing;

        // For example, a backing spanning 0 to 400 and a sheet spanning 50 to 300 give 50 to 300,
        // keeping the backing's own Y range.
        var left = Math.Max(backing.XMin, sheet.XMin);
        var right = Math.Min(backing.XMax, sheet.XMax);
        return right > left ? new HairlineRoundEndRect(left, backing.YMin, right, backing.YMax) : backing;
    }

    // Degrades to the plate when the content is unmeasurable.
    internal static HairlineRoundEndRect ReportPanel(
        HairlineRoundEndRect plate,
        HairlineRoundEndRect content,
        float unit)
    {
        // The content grows by 14 units on every side, and the union never shrinks the plate.
        if (!content.IsEmpty)
            return plate.Union(content.Pad(ReportContentPadPx * unit));

        return plate;
    }

    internal static bool IsOnCanvas(HairlineRoundEndRect rect, HairlineRoundEndRect canvas)
    {
        // An empty canvas accepts every rect. Otherwise the rect's center must lie inside, edges
        // included.
        return canvas.IsEmpty || canvas.Contains(rect.CenterX, rect.CenterY);
    }

    internal static HairlineRoundEndRect StateBox(HairlineRoundEndRect symbol, float unit)
    {
        // Asymmetric padding: 10 left, 11 right, 11 below and 9 above, times unit. For example,
        // unit 2 and a symbol of 100 to 120 by 50 to 70 give 80 to 142 by 28 to 88.
        return new HairlineRoundEndRect(
            symbol.XMin - StateBoxLeftPadPx * unit,
            symbol.YMin - RowBoxBottomPadPx * unit,
            symbol.XMax + StateBoxRightPadPx * unit,
            symbol.YMax + RowBoxTopPadPx * unit);
    }

    // The row plate spans from the player's name to the state box, leaving a
    // gap before it.
    internal static HairlineRoundEndRect NameBox(
        HairlineRoundEndRect name,
        HairlineRoundEndRect symbol,
        float unit)
    {
        var state = StateBox(symbol, unit);
        // Takes its vertical extent from the state box, so both boxes line up and the name's own Y
        // is ignored. For example, a state box starting at X 80 with unit 2 ends the name box at
        // 48.
        return new HairlineRoundEndRect(
            name.XMin - NameBoxLeftPadPx * unit,
            state.YMin,
            state.XMin - RowBoxGapPx * unit,
            state.YMax);
    }

    internal static bool DrawsRowBox(HairlineRoundEndRect name, HairlineRoundEndRect plate, bool named)
    {
        // A named row always gets a box. An unnamed one gets a box only when the name's center is
        // on the plate.
        return named || plate.Contains(name.CenterX, name.CenterY);
    }

    internal static bool StacksBelow(HairlineRoundEndRect upperBox, HairlineRoundEndRect lowerBox)
    {
        // True when the lower box's top is at or below the upper box's bottom, so the boxes do not
        // overlap vertically.
        return lowerBox.YMax <= upperBox.YMin;
    }

    // A rule halfway between two row boxes, measured from the notes' left edge.
    internal static HairlineRoundEndRect NotesRule(
        HairlineRoundEndRect notes,
        HairlineRoundEndRect upperBox,
        HairlineRoundEndRect lowerBox,
        float unit)
    {
        // Y is the midpoint of the gap: an upper bottom of 100 and a lower top of 80 put the rule
        // at 90. X runs from 5 units left of the notes' left edge to 312 units right of it.
        return HairlineRoundEndRect.HorizontalSpan(
            notes.XMin + NotesRuleStartPx * unit,
            notes.XMin + NotesRuleEndPx * unit,
            (upperBox.YMin + lowerBox.YMax) * 0.5f);
    }

    internal static HairlineRoundEndRect FooterCell(
        HairlineRoundEndRect value,
        float unit)
    {
        return value.Pad(FooterCellPadPx * unit);
    }

    internal static HairlineRoundEndRect FooterCell(
        HairlineRoundEndRect upper,
        HairlineRoundEndRect lower,
        float unit)
    {
        // Pads the union of both lines by 10 units; an empty line is skipped by Union.
        return upper.Union(lower).Pad(FooterCellPadPx * unit);
    }

    internal static bool InFooterBand(HairlineRoundEndRect rect, float bandTop)
    {
        // Compares only the center, and strictly, so a center exactly at bandTop is outside the
        // band.
        return rect.CenterY < bandTop;
    }

    internal static bool IsBackdrop(HairlineRoundEndRect holder, HairlineRoundEndRect other)
    {
        // True when other covers less than 80% of holder's area and other's center lies in holder.
        // For example, a 100x100 holder against a 90x90 other gives 8100, which is not below 8000,
        // so the result is false.
        return other.Width * other.Height < holder.Width * holder.Height * BackdropAreaShare &&
            holder.Contains(other.CenterX, other.CenterY);
    }

    internal static bool TouchesEdge(
        HairlineRoundEndRect cell,
        HairlineRoundEndRect part,
        float unit)
    {
        var tolerance = CellEdgeTolerancePx * unit;
        // One side within 3 units of the cell's matching side is enough, and a part that
        // overshoots that side also counts.
        return part.XMin <= cell.XMin + tolerance ||
            part.XMax >= cell.XMax - tolerance ||
            part.YMin <= cell.YMin + tolerance ||
            part.YMax >= cell.YMax - tolerance;
    }

    internal static HairlineRoundEndRect XpPanel(
        HairlineRoundEndRect headerBar,
        HairlineRoundEndRect body)
    {
        return headerBar.Union(body);
    }

    // A rule inset from each panel side at the given height.
    internal static HairlineRoundEndRect FinesDivider(
        HairlineRoundEndRect panel,
        float dividerCenterY,
        float unit)
    {
        // Inset 60 units from each panel side, at the given Y.
        return HairlineRoundEndRect.HorizontalSpan(
            panel.XMin + FinesDividerInsetPx * unit,
            panel.XMax - FinesDividerInsetPx * unit,
            dividerCenterY);
    }

    // The fired panel reaches left from the headline's right edge and spans
    // from below the reason to above the headline.
    internal static HairlineRoundEndRect FiredPanel(
        HairlineRoundEndRect headline,
        HairlineRoundEndRect reason,
        float unit)
    {
        // For example, with headline XMax 1500 and CenterY 900, reason CenterY 700 and unit 1, the
        // panel spans X 180 to 1520 and Y 640 to 1000.
        return new HairlineRoundEndRect(
            headline.XMax - FiredPanelReachLeftPx * unit,
            reason.CenterY - FiredPanelBelowReasonPx * unit,
            headline.XMax + FiredPanelReachRightPx * unit,
            headline.CenterY + FiredPanelAboveHeadlinePx * unit);
    }

    internal static HairlineRoundEndRect StatsPanel(
        HairlineRoundEndRect header,
        HairlineRoundEndRect body,
        float unit)
    {
        // Pads the union by 24 units; an empty header or body is skipped by Union.
        return header.Union(body).Pad(StatsPadPx * unit);
    }

    internal static bool IsFootprint(float stockWidth, float stockHeight)
    {
        // Rejects zero, negative, NaN (whose comparisons fail) and infinite sizes.
        return stockWidth > 0f && stockHeight > 0f &&
            !float.IsInfinity(stockWidth) && !float.IsInfinity(stockHeight);
    }

    internal static bool FitsStock(
        float width,
        float height,
        float stockWidth,
        float stockHeight)
    {
        // Allows a 0.5% overshoot, so a stock width of 200 accepts measured widths up to 201.
        return width <= stockWidth * (1f + TextFitTolerance) &&
            height <= stockHeight * (1f + TextFitTolerance);
    }

    // One measured step: the scale that would fit both dimensions, floored at
    // half the base. A degenerate or unmeasured axis holds the base.
    internal static float TextFitGuess(
        float size,
        float width,
        float height,
        float stockWidth,
        float stockHeight)
    {
        if (!IsFootprint(stockWidth, stockHeight))
            return size;

        var scale = 1f;
        // A zero or negative measured axis leaves that axis out of the scale. For example, size 40
        // measured at 300x50 against a 200x60 stock gives min(1, 0.667, 1.2) = 0.667 and a guess
        // of 26.7.
        if (width > 0f)
            scale = Math.Min(scale, stockWidth / width);
        if (height > 0f)
            scale = Math.Min(scale, stockHeight / height);
        if (float.IsNaN(scale))
            return size;

        // A scale below 0.5 is raised to 0.5, so the guess is never under half the base size.
        return size * Math.Max(TextFitMinShare, scale);
    }

    // The largest size whose measured text still fits the stock footprint,
    // bisected over six measurements and no smaller than half the base size.
    internal static float FitTextSize(
        float size,
        float stockWidth,
        float stockHeight,
        TextMeasure measure)
    {
        // Without a measure, with a non-positive, NaN or infinite size, or with an unusable
        // footprint, the size comes back unchanged.
        if (measure == null ||
            !(size > 0f) ||
            float.IsInfinity(size) ||
            !IsFootprint(stockWidth, stockHeight))
            return size;

        measure(size, out var width, out var height);
        // Text that already fits keeps its base size, so the search only ever shrinks.
        if (FitsStock(width, height, stockWidth, stockHeight))
            return size;

        // lower is treated as fitting (the half-size floor is assumed, not measured) and upper as
        // not fitting. Each of the six steps moves one bound to the measured guess, then bisects.
        var lower = size * TextFitMinShare;
        var upper = size;
        var guess = TextFitGuess(size, width, height, stockWidth, stockHeight);
        for (var step = 0; step < TextFitSteps; step++)
        {
            measure(guess, out width, out height);
            if (FitsStock(width, height, stockWidth, stockHeight))
                lower = guess;
            else
                upper = guess;

            guess = (lower + upper) * 0.5f;
        }

        // The largest guess seen to fit, or half the base size when none did. The measure callback
        // runs at most seven times.
        return lower;
    }

    /// <summary>
    /// Reports the measured width and height of the text at a font size. It is called at the base
    /// size first, then at each guess.
    /// </summary>
    internal delegate void TextMeasure(float size, out float width, out float height);

    private static float NonNegative(float value)
    {
        // Returns the value only when it is positive and finite; zero, negatives, NaN and
        // infinities become 0.
        return value > 0f && !float.IsInfinity(value) ? value : 0f;
    }
}
