/*
 * Immutable value types describe a measured ammo readout: each text's visibility, horizontal
 * extent, baseline and size, boxes for a ruler and two ticks, and a row of dashes given by a
 * count, width, gap and span. Dash positions are not stored. Dash derives each dash box from a
 * fixed left edge of -167, stepping by width plus gap. FillWidth turns a fill fraction spread over
 * DashSpan into the covered width of one dash.
 */
using System;

namespace SYVADEX.Themes.Hairline;

// One measured text: whether it was shown, its horizontal extent, baseline
// and size.
internal readonly struct HairlineAmmoText
{
    internal readonly bool Shown;
    internal readonly float Left;
    internal readonly float Right;
    internal readonly float Baseline;
    internal readonly float Size;

    internal HairlineAmmoText(bool shown, float left, float right, float baseline, float size)
    {
        Shown = shown;
        Left = left;
        Right = right;
        Baseline = baseline;
        Size = size;
    }
}

/// <summary>
/// Edges in one shared space. Width and Height are plain differences, so they go negative if Right
/// lies left of Left or Top below Bottom.
/// </summary>
internal readonly struct HairlineAmmoBox
{
    internal readonly float Left;
    internal readonly float Right;
    internal readonly float Bottom;
    internal readonly float Top;

    internal HairlineAmmoBox(float left, float right, float bottom, float top)
    {
        Left = left;
        Right = right;
        Bottom = bottom;
        Top = top;
    }

    internal float Width => Right - Left;

    internal float Height => Top - Bottom;
}

internal readonly struct HairlineAmmoParts
{
    internal readonly HairlineAmmoText Label;
    internal readonly HairlineAmmoText Number;
    internal readonly HairlineAmmoText SizeText;
    internal readonly HairlineAmmoText Reserve;
    internal readonly HairlineAmmoText Prompt;
    internal readonly HairlineAmmoBox Ruler;
    internal readonly HairlineAmmoBox LeftTick;
    internal readonly HairlineAmmoBox RightTick;
    internal readonly int DashCount;
    internal readonly bool UnlitDashes;
    internal readonly float DashSpan;
    internal readonly float DashWidth;
    internal readonly float DashGap;

    internal HairlineAmmoParts(
        HairlineAmmoText label,
        HairlineAmmoText number,
        HairlineAmmoText sizeText,
        HairlineAmmoText reserve,
        HairlineAmmoText prompt,
        HairlineAmmoBox ruler,
        HairlineAmmoBox leftTick,
        HairlineAmmoBox rightTick,
        int dashCount,
        bool unlitDashes,
        float dashSpan,
        float dashWidth,
        float dashGap)
    {
        Label = label;
        Number = number;
        SizeText = sizeText;
        Reserve = reserve;
        Prompt = prompt;
        Ruler = ruler;
        LeftTick = leftTick;
        RightTick = rightTick;
        DashCount = dashCount;
        UnlitDashes = unlitDashes;
        DashSpan = dashSpan;
        DashWidth = dashWidth;
        DashGap = dashGap;
    }

    // The dash at the given index, laid out left to right from the first
    // dash's fixed position.
    internal HairlineAmmoBox Dash(int index)
    {
        // Each dash starts one pitch (width plus gap) after the previous one. For example, width 4
        // and gap 2 put dash 3 at -167 + 3 * 6 = -149 to -145. Every dash shares the fixed
        // vertical band 6 to 11.
        var left = -167f + index * (DashWidth + DashGap);
        return new HairlineAmmoBox(left, left + DashWidth, 6f, 11f);
    }

    // How much of the given dash the fill covers, clamped to the dash width.
    internal float FillWidth(int index, float fill)
    {
        // The fill reaches fill * DashSpan from the first dash, and this dash's offset is
        // subtracted. For example, fill 0.5, span 60, width 4 and gap 2 give 30 - 24 = 6 for index
        // 4, clamped to the full 4. Index 5 gives 30 - 30 = 0, which is empty.
        var width = fill * DashSpan - index * (DashWidth + DashGap);
        return width <= 0f ? 0f : Math.Min(width, DashWidth);
    }
}
