/*
 * Holds the visor row's layout state: the usable slot count, clamped to 0 through MaxSlots, drives
 * VisorFrameLayout to rebuild the cells, scale and both caps, and the selection, hands-full flag
 * and hands-readout width sit beside them. Version rises on every change to cells, selection or
 * hands width, but SetHandsFull leaves it alone. The anchors, the hands-full baseline and Bounds
 * all read the cells and caps, so they hold only once SetSlotCount has built a non-zero Count.
 * SetSlot reports a new selection only after SetHandsFull has been called at least once.
 */
namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The row's layout: the visor's cells at the usable slot count, the selected slot, and
/// whether hands full currently holds.
/// </summary>
internal sealed class VisorFrameHotbarModel
{
    internal const int MaxSlots = 8;
    internal const string HandsFullText = "HANDS FULL";
    internal const float HandsFullCap = 21f;
    internal const float HandsFullGap = 16f;
    internal const float UtilityGap = 26f;

    internal float Scale { get; private set; } = 1f;
    internal int Count { get; private set; }
    internal int Selected { get; private set; } = -1;
    internal bool HandsFull { get; private set; }

    /// <summary>The hands-full readout's width.</summary>
    internal float HandsWidth { get; private set; }
    internal int Version { get; private set; }
    internal VisorFrameCap LeftCap { get; private set; }
    internal VisorFrameCap RightCap { get; private set; }

    internal VisorFrameCell Cell(int index) => _cells[index];

    internal bool SetSlotCount(int unlocked)
    {
        // Out-of-range counts are pinned, so 11 becomes 8 and -3 becomes 0. Because _requested
        // starts at -1, the first call always builds, even for zero slots.
        unlocked = unlocked < 0 ? 0 : unlocked > MaxSlots ? MaxSlots : unlocked;
        if (unlocked == _requested)
        {
            return false;
        }
        _requested = unlocked;
        // Count and Scale come from BuildCells rather than from the clamped request, and the caps
        // are built from them.
        Count = VisorFrameLayout.BuildCells(unlocked, _cells, out var scale);
        Scale = scale;
        VisorFrameLayout.BuildCaps(_cells, Count, scale, out var left, out var right);
        LeftCap = left;
        RightCap = right;
        // A selection past the new Count is cleared so Cell(Selected) stays in range.
        if (Selected >= Count)
        {
            Selected = -1;
        }
        Version++;
        return true;
    }

    /// <summary>Returns the newly selected slot once the hands-full state has been seen;
    /// -1 otherwise.</summary>
    internal int SetSlot(int index, bool selected)
    {
        if ((uint)index >= (uint)Count)
        {
            return -1;
        }
        if (!selected)
        {
            if (Selected == index)
            {
                Selected = -1;
                Version++;
            }
            return -1;
        }
        if (Selected == index)
        {
            return -1;
        }
        Selected = index;
        Version++;
        // The selection is stored either way. The index is returned only once _replayed is set,
        // which happens on the first SetHandsFull call; until then this returns -1.
        return _replayed ? index : -1;
    }

    private bool _replayed;

    internal bool SetHandsFull(bool full)
    {
        HandsFull = full;
        // The return value is true only when the edge step comes out positive. HandsFull itself
        // follows the argument on every call.
        var newly = _handsEdge.Step(full) > 0;
        _replayed = true;
        return newly;
    }

    internal void SetHandsWidth(float width)
    {
        if (width == HandsWidth)
        {
            return;
        }
        HandsWidth = width;
        Version++;
    }

    /// <summary>A cell's top edge, 87 design steps above its bottom.</summary>
    internal void CellTop(int index, out float left, out float right)
    {
        // The lift grows with the row scale, so at Scale 1.25 a cell's top sits 108.75 above its
        // bottom.
        var lift = 87f * Scale;
        left = _cells[index].BottomLeftY - lift;
        right = _cells[index].BottomRightY - lift;
    }

    /// <summary>Where the utility label's baseline begins: just left of the left cap's
    /// tail, HandsFullGap above the chin, at the utility lean.</summary>
    internal bool UtilityAnchor(out float x, out float y, out float shear)
    {
        if (Count == 0)
        {
            shear = y = x = 0f;
            return false;
        }
        VisorFrameLayout.TailPoint(LeftCap, 1f, out var tailX, out _, out _);
        // At Scale 1 the anchor is 26 left of the cap tail and 16 above the chin at that x.
        // ThrowableAnchor mirrors it to the right with the lean negated.
        x = tailX - UtilityGap * Scale;
        y = VisorFrameRim.ChinY(x) - HandsFullGap * Scale;
        shear = UtilityLean;
        return true;
    }

    /// <summary>The throwable's mirror: just right of the right cap's tail, leaning the
    /// other way.</summary>
    internal bool ThrowableAnchor(out float x, out float y, out float shear)
    {
        if (Count == 0)
        {
            shear = y = x = 0f;
            return false;
        }
        VisorFrameLayout.TailPoint(RightCap, 1f, out var tailX, out _, out _);
        x = tailX + UtilityGap * Scale;
        y = VisorFrameRim.ChinY(x) - HandsFullGap * Scale;
        shear = -UtilityLean;
        return true;
    }

    internal const float UtilityLean = -0.19664837f;

    /// <summary>The hands-full readout's baseline, HandsFullGap above the highest cell top.</summary>
    internal float HandsFullBaseline()
    {
        // The smallest Y over every cell corner is the highest top. With no cells the result is
        // 1440 less the gap.
        var line = 1440f;
        for (var cell = 0; cell < Count; cell++)
        {
            CellTop(cell, out var heelLeft, out var heelRight);
            line = heelLeft < line ? heelLeft : line;
            line = heelRight < line ? heelRight : line;
        }
        return line - HandsFullGap * Scale;
    }

    internal void Bounds(VisorFrameHotbarBars bars, float margin,
        out float left, out float top, out float right, out float bottom)
    {
        if (Count == 0)
        {
            left = top = right = bottom = 0f;
            return;
        }
        VisorFrameLayout.TailPoint(LeftCap, 1f, out var leftX, out var leftY, out _);
        VisorFrameLayout.TailPoint(RightCap, 1f, out var rightX, out var rightY, out _);
        var halfHands = HandsWidth / 2;
        // The hands readout is centred on x 1280, so it spans HandsWidth/2 either side.
        left = Min(leftX, 1280 - halfHands);
        right = Max(rightX, 1280 + halfHands);
        top = HandsFullBaseline() - HandsFullCap;
        // When bars are given and Extent finds any laid slot, the box widens to take in every
        // gauge.
        if (bars != null && bars.Extent(this, out var barLeft, out var barTop, out var barRight))
        {
            left = Min(left, barLeft);
            top = Min(top, barTop);
            right = Max(right, barRight);
        }
        left -= margin;
        right += margin;
        top -= margin;
        // The bottom is the lowest of the cap points, the cap tails and every cell's bottom
        // corners, and it gets its own margin after the loop.
        bottom = Max(Max(LeftCap.Y, RightCap.Y), Max(leftY, rightY));
        for (var cell = 0; cell < Count; cell++)
        {
            bottom = Max(bottom, Max(_cells[cell].BottomLeftY, _cells[cell].BottomRightY));
        }

        bottom += margin;
    }

    private static float Min(float a, float b) => a < b ? a : b;
    private static float Max(float a, float b) => a > b ? a : b;

    private readonly VisorFrameCell[] _cells = new VisorFrameCell[MaxSlots];
    private int _requested = -1;
    private HudCueEdge _handsEdge;
}
