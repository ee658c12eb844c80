using System;

namespace SYVADEX.Themes.Immersive;

/// <summary>Per-slot gauges, one bar per usable slot. Charge reads as ten ticks, ammo as
/// one block per round, and a prompt as its word, key and count.</summary>
internal sealed class VisorFrameHotbarBars
{
    /// <summary>
    /// MarkHeight below is 13 of these, about 13.2; Grow raises the mark's top this far above
    /// MarkY.
    /// </summary>
    internal const float DesignDown = 1.0152284f;
    internal const int Ticks = 10;
    internal const float TickPitch = 8.676789f;
    internal const float TickWidth = 2.31f;
    internal const float TickHeight = 10.15f;
    internal const float AmmoSpan = 62.906727f;
    internal const float AmmoGap = 5.4229937f;
    internal const float AuthoredBlock = 28.741867f;
    internal const float OpenStroke = 1.735358f;
    internal const float NumberGap = 7.5921907f;
    internal const float NumberCap = 12.7f;

    /// <summary>
    /// Two glyphs at 0.86 of the cap: 2 × 0.86 × 12.7 = 21.844, equal to TwoDigits; ThreeDigits is
    /// the three-glyph 32.766.
    /// </summary>
    internal static readonly float OxygenLabelWidth =
        "O2".Length * 0.86f * NumberCap;
    internal const float MarkHeight = DesignDown * 13;
    internal const float Lift = 10f;               /* design px above the utility baseline */
    internal const float ClearGlass = 2f;
    internal const float PullSpacing = 1.626898f;
    internal const float SpareInset = 8f;
    internal const float SpareDrop = 7f;
    internal const float SpareHeldLevel = 0.45f;
    internal const float KeyAbove = 19.28934f;
    internal const float KeyBelow = 7.106599f;
    internal const float KeyEdgeDown = 3.5532994f;
    internal const float KeyEdgeAcross = 3.7961f;
    internal const float TwoDigits = 21.844f;
    internal const float ThreeDigits = 32.766f;
    internal const float RowClear = 16f;
    internal const float RowRaise = 30f;
    internal const float RowChinFloor = 4f;        /* design px left in the chin below a bar */
    private const float LeanSlack = 1f;

    /// <summary>
    /// Every per-slot array is this long, so slot indices run 0 to MaxSlots - 1 whatever the
    /// unlocked count.
    /// </summary>
    private const int Slots = VisorFrameHotbarModel.MaxSlots;
    private const float MarkHalf = 8.93f;
    private const float TickBelow = 2.2f;
    /// <summary>
    /// Rim sample indices 17 to 46 inclusive; the chin checks read these points between a run's
    /// ends.
    /// </summary>
    private const int FirstSample = 17;
    private const int LastSample = 46;

    private readonly VisorHotbarGaugeKind[] _kinds = new VisorHotbarGaugeKind[Slots];
    private readonly int[] _numbers = new int[Slots];
    private readonly int[] _capacities = new int[Slots];
    private readonly float[] _widths = new float[Slots];
    private readonly int[] _spares = new int[Slots];
    private readonly string[] _pullTexts = new string[Slots];
    private readonly float[] _wordWidths = new float[Slots];
    private readonly float[] _keyWidths = new float[Slots];
    private readonly float[] _keyMins = new float[Slots];
    private readonly float[] _countWidths = new float[Slots];

    private bool _markDrawn;
    /// <summary>
    /// -1 never equals a row count, so the first PlaceBesideUtility always measures the lift.
    /// </summary>
    private int _liftCount = -1;
    private float _liftScale, _liftInkLeft, _liftLabel, _lift;
    internal static readonly bool EmptyNumberWarns = true;

    private readonly float _litLevel, _unlitLevel, _numberLevel;
    private readonly int _low;

    internal VisorFrameHotbarBars() : this(1f, 0.28f, 0.85f, 20) { }
    internal VisorFrameHotbarBars(float litLevel, float unlitLevel,
        float numberLevel, int low)
    {
        _litLevel = litLevel;
        _unlitLevel = unlitLevel;
        _numberLevel = numberLevel;
        _low = low;
        // Spares start at -1 so no slot shows a spare until SetSpare gives zero or more.
        for (var slot = 0; slot < Slots; slot++)
        {
            _spares[slot] = -1;
        }
    }

    /// <summary>Which slots hold anything, and how full; unchanged values report no change.</summary>
    internal bool Set(int slot, VisorHotbarGauge gauge)
    {
        // The unsigned cast also rejects negative slots.
        if ((uint)slot >= Slots)
        {
            return false;
        }
        var kind = gauge.Kind;
        var stocked = kind == VisorHotbarGaugeKind.Ammo || kind == VisorHotbarGaugeKind.Pull;
        // Charge is stored as a whole percent, ammo and prompts as rounds; any other kind stores 0
        // for both number and capacity.
        var number = kind == VisorHotbarGaugeKind.Charge ? Percent(gauge.Charge)
            : stocked ? gauge.Rounds : 0;
        var capacity = stocked ? gauge.Capacity : 0;
        // Only kind, number and capacity decide a change; prompt widths set since then are kept.
        if (kind == _kinds[slot] && number == _numbers[slot] && capacity == _capacities[slot])
        {
            return false;
        }
        _kinds[slot] = kind;
        _numbers[slot] = number;
        _capacities[slot] = capacity;
        if (kind == VisorHotbarGaugeKind.Pull)
        {
            // Rebuilt only when the count changes: number and capacity joined by a slash.
            _pullTexts[slot] = VisorHealthNumber.Text(number)
                + "/" + VisorHealthNumber.Text(capacity);
        }
        else
        {
            _pullTexts[slot] = null;
            // Leaving the prompt kind zeroes its widths, so a later prompt lays out at zero width
            // until SetPromptWidths runs again.
            _wordWidths[slot] = _keyWidths[slot] = _keyMins[slot] = _countWidths[slot] = 0f;
        }
        return true;
    }

    /// <summary>Spare rounds for a slot; -1 for none.</summary>
    internal bool SetSpare(int slot, int spare)
    {
        if ((uint)slot >= Slots || spare == _spares[slot])
        {
            return false;
        }
        _spares[slot] = spare;
        return true;
    }

    internal void SetNumberWidth(int slot, float width)
    {
        _widths[slot] = width;
    }

    internal void SetPromptWidths(int slot, float word, float key, float keyMin, float count)
    {
        _wordWidths[slot] = word;
        _keyWidths[slot] = key;
        _keyMins[slot] = keyMin;
        _countWidths[slot] = count;
    }

    internal VisorHotbarGaugeKind Kind(int slot) => _kinds[slot];
    internal int Number(int slot) => _numbers[slot];
    internal string Text(int slot) => VisorHealthNumber.Text(_numbers[slot]);
    internal string PullText(int slot) => _pullTexts[slot];
    internal int Spare(int slot) => _spares[slot];
    /// <summary>
    /// Ammo with a capacity of ten or more draws as ticks like charge; smaller capacities draw one
    /// block per round.
    /// </summary>
    internal bool Ticked(int slot) =>
        _kinds[slot] == VisorHotbarGaugeKind.Charge
        || (_kinds[slot] == VisorHotbarGaugeKind.Ammo && _capacities[slot] > Ticks - 1);

    /// <summary>
    /// Ticked ammo lights by share: 15 of 30 rounds lights 5 ticks.
    /// </summary>
    internal int Lit(int slot) => _kinds[slot] == VisorHotbarGaugeKind.Charge
        ? LitTicks(_numbers[slot])
        : Ticked(slot) ? LitShare(_numbers[slot], _capacities[slot]) : 0;

    internal int Rounds(int slot) =>
        _kinds[slot] == VisorHotbarGaugeKind.Ammo ? _numbers[slot] : 0;

    internal int Capacity(int slot) => _capacities[slot];

    internal bool ChargeLow(int slot) =>
        _kinds[slot] == VisorHotbarGaugeKind.Charge && _numbers[slot] < _low;

    /// <summary>
    /// An empty magazine warns only while EmptyNumberWarns holds; a low charge always does.
    /// </summary>
    internal bool NumberWarns(int slot) =>
        ChargeLow(slot) || (EmptyNumberWarns
            && _numbers[slot] == 0 && _kinds[slot] == VisorHotbarGaugeKind.Ammo);

    internal bool TickWarns(int slot, int tick) => tick < Lit(slot) && ChargeLow(slot);

    /// <summary>
    /// Slots past the row's unlocked count stay hidden even if they still hold a gauge.
    /// </summary>
    internal bool Shows(VisorFrameHotbarModel row, int slot) =>
        (uint)slot < (uint)row.Count && _kinds[slot] != VisorHotbarGaugeKind.None;

    internal bool SpareShows(VisorFrameHotbarModel row, int slot) =>
        (uint)slot < (uint)row.Count && _spares[slot] >= 0;

    internal bool SpareWarns(int slot) => _spares[slot] == 0;

    /// <summary>The spare number's level: full when empty, otherwise moving with held
    /// toward the rest level of 0.45.</summary>
    internal float SpareLevel(int slot, float held, float lit) =>
        VisorSlotFade.Level(0f,
            _spares[slot] == 0
                ? 1f
                : VisorSlotFade.Level(0.72f, SpareHeldLevel, held),
            lit);

    /// <summary>The number sits just in from its cell's right end. False when the slot
    /// shows no spare.</summary>
    internal bool PlaceSpare(VisorFrameHotbarModel row, int slot,
        out float right, out float baseline, out float slope)
    {
        if (!SpareShows(row, slot))
        {
            slope = baseline = right = default;
            return false;
        }
        var cell = row.Cell(slot);
        row.CellTop(slot, out _, out var heel);
        slope = cell.Slope;
        right = cell.Right - SpareInset;
        // Starts at the cell top's right end, follows its slope 8 px inward, then drops SpareDrop
        // plus the cap, 19.7 px, to the baseline.
        baseline = heel + slope * (right - cell.Right) + SpareDrop + NumberCap;
        return true;
    }

    internal bool Place(VisorFrameHotbarModel row, int slot, out VisorHotbarBarPlace place)
    {
        place = default;
        if (!Shows(row, slot))
        {
            return false;
        }
        // Drop is the same for every slot, so all gauges share one line along the chin.
        var drop = Drop(row);
        if (_kinds[slot] == VisorHotbarGaugeKind.Pull)
        {
            PlacePrompt(row, slot, drop, ref place);
            return true;
        }
        var scale = row.Scale;
        Lay(slot, row.Cell(slot).CentreX, scale, ref place);
        var ticks = Ticked(slot);
        // Blocks check the chin only at their midpoint; ticks check it at each of the eight inner
        // tick positions.
        var gauge = ticks ? Ticks : 3;
        // 78.0911 is 9 × TickPitch, first tick centre to last; blocks use their drawn width.
        var span = ticks ? 78.0911f * scale : place.InkRight - place.OriginX;
        var y1 = VisorFrameRim.ChinY(place.OriginX) - drop;
        // Chord slope from the first to the last point on the chin.
        var shear = (VisorFrameRim.ChinY(place.OriginX + span) - drop - y1) / span;
        var below = 0f;
        var high = 0f;
        // below and high track how far the chin bows under and over the chord; both start at 0,
        // the ends' own value.
        for (var block = 1; block < gauge - 1; block++)
        {
            var x = span * block / (gauge - 1);
            var mid = VisorFrameRim.ChinY(place.OriginX + x) - drop - (y1 + shear * x);
            below = Math.Max(below, mid);
            high = Math.Min(high, mid);
        }
        place.Shear = shear;
        // Centres the chord between the chin's deepest and highest bow, splitting the error both
        // ways.
        place.OriginY = y1 + (below + high) / 2;
        var line2 = place.OriginY + shear * (place.InkRight - place.OriginX);
        // The figure's baseline is read from the chin under the figure's own centre.
        place.Baseline = VisorFrameRim.ChinY((place.NumberX + place.Right) / 2) - drop;
        // Smaller y is higher: the top is the highest of the three line points less the taller of
        // tick and cap.
        place.Top = Math.Min(Math.Min(place.OriginY, line2), place.Baseline)
            - Math.Max(TickHeight, NumberCap);
        Mark(slot, ref place);
        return true;
    }

    /// <summary>The gauge laid over the utility label, centred on its ink and running
    /// along the utility anchor's slope.</summary>
    internal bool PlaceOverUtility(VisorFrameHotbarModel row, int slot,
        float inkLeft, float inkTop, float inkRight,
        out VisorHotbarBarPlace place)
    {
        place = default;
        if ((uint)slot >= Slots
            || _kinds[slot] == VisorHotbarGaugeKind.None
            || _kinds[slot] == VisorHotbarGaugeKind.Pull
            || !row.UtilityAnchor(out var x1, out var y1, out var shear))
        {
            return false;
        }
        var s = row.Scale;
        // Drawn at design size, scale 1, but centred on the label's scaled ink.
        Lay(slot, x1 + s * (inkLeft + inkRight) / 2, 1f, ref place);
        // Lift design px above the label's ink top, then carried along the anchor's lean.
        var line = y1 + s * inkTop - Lift;
        place.OriginY = line + shear * (place.OriginX - x1);
        var line2 = line + shear * (place.InkRight - x1);
        place.Shear = shear;
        place.Baseline = line + shear * ((place.NumberX + place.Right) / 2 - x1);
        place.Top = Math.Min(Math.Min(place.OriginY, line2), place.Baseline)
            - Math.Max(TickHeight, NumberCap);
        Mark(slot, ref place);
        return true;
    }

    /// <summary>A charge gauge laid left of the utility label, its word before it and its
    /// figure after, raised off the chin where the chin would reach into it.</summary>
    internal bool PlaceBesideUtility(VisorFrameHotbarModel row, int slot,
        float inkLeft, float labelWidth, out VisorHotbarBarPlace place)
    {
        place = default;
        if ((uint)slot >= Slots || _kinds[slot] != VisorHotbarGaugeKind.Charge
            || !row.UtilityAnchor(out var x1, out var baseline, out var shear))
        {
            return false;
        }
        // Leaves room for a three-digit figure and RowClear before the label's ink, so any figure
        // clears it.
        place.InkRight = x1 + row.Scale * inkLeft - RowClear
            - ThreeDigits - NumberGap;
        // At scale 1 the tick ink spans 78.0911 + 2.31 = 80.4011.
        var left = place.InkRight - InkSpan(true, 1f);
        place.OriginX = left + TickWidth / 2;
        place.NumberX = place.InkRight + NumberGap;
        place.Left = left - NumberGap - labelWidth;
        place.Shear = shear;
        // Cached on these four inputs alone; figure width and mark state are not part of the key.
        if (row.Count != _liftCount || row.Scale != _liftScale
            || inkLeft != _liftInkLeft || labelWidth != _liftLabel)
        {
            /* The lift is measured with three digits and the mark in place, so it holds
             * whatever the figure or mark later shows. */
            var lay = place;
            lay.Right = lay.NumberX + ThreeDigits;
            StandBeside(ref lay, x1, baseline - RowRaise);
            lay.Marked = true;
            MarkBefore(ref lay);
            _lift = ChinLift(in lay, labelWidth);
            _liftCount = row.Count;
            _liftScale = row.Scale;
            _liftInkLeft = inkLeft;
            _liftLabel = labelWidth;
        }
        place.Right = place.NumberX + _widths[slot];
        // The real placement uses the shown figure's width; the lift stays the cached one.
        StandBeside(ref place, x1, baseline - RowRaise - _lift);
        Mark(slot, ref place);
        return true;
    }

    /// <summary>Lays the piece along one straight line through x at lineY.</summary>
    private static void StandBeside(ref VisorHotbarBarPlace place, float x, float lineY)
    {
        place.OriginY = lineY + place.Shear * (place.OriginX - x);
        var line2 = lineY + place.Shear * (place.InkRight - x);
        place.Baseline = lineY + place.Shear * ((place.NumberX + place.Right) / 2 - x);
        place.Top = Math.Min(Math.Min(place.OriginY, line2), place.Baseline)
            - Math.Max(TickHeight, NumberCap);
    }

    /// <summary>How far a laid piece must rise to keep RowChinFloor between its ink and
    /// the chin; zero when it already does.</summary>
    private static float ChinLift(in VisorHotbarBarPlace place, float labelWidth)
    {
        // Each straight part is checked at its ends; the chin may bow between them, so inner rim
        // samples are checked too.
        var left = place.MarkX - MarkHalf;
        var right = place.Right;
        var gap = Math.Min(ChinGap(in place, labelWidth, left),
            ChinGap(in place, labelWidth, place.MarkX + MarkHalf));
        gap = Math.Min(gap, Math.Min(
            ChinGap(in place, labelWidth, place.Left),
            ChinGap(in place, labelWidth, place.Left + labelWidth)));
        gap = Math.Min(gap, Math.Min(
            ChinGap(in place, labelWidth, place.OriginX - TickWidth / 2),
            ChinGap(in place, labelWidth, place.InkRight)));
        gap = Math.Min(gap, Math.Min(ChinGap(in place, labelWidth, place.NumberX),
            ChinGap(in place, labelWidth, right)));
        for (var x = FirstSample; x <= LastSample; x++)
        {
            var sample = VisorFrameRim.SampleX(x);
            if (sample > left && sample < right)
            {
                gap = Math.Min(gap, ChinGap(in place, labelWidth, sample));
            }
        }
        // Example: tightest gap 1.5 gives a rise of 4 - 1.5 = 2.5; a gap of 4 or more gives 0.
        return Math.Max(0f, RowChinFloor - gap);
    }

    /// <summary>
    /// Positive when the chin lies below the ink at x, since y grows downward.
    /// </summary>
    private static float ChinGap(in VisorHotbarBarPlace place, float labelWidth, float x) =>
        VisorFrameRim.ChinY(x) - RowLowest(in place, labelWidth, x, x);

    /// <summary>Where the word's cap sits, read at its own mid so its slope holds.</summary>
    internal static float LabelBaseline(in VisorHotbarBarPlace place, float labelWidth) =>
        place.OriginY + place.Shear
            * (place.Left + labelWidth / 2 - place.OriginX);

    /// <summary>The row's whole print: ticks, figure, word and the mark.</summary>
    internal static void RowBox(in VisorHotbarBarPlace place, float labelWidth,
        out float left, out float top, out float right, out float bottom)
    {
        left = top = float.MaxValue;
        right = float.MinValue;
        Grow(in place, ref left, ref top, ref right);
        top = Math.Min(top, LabelBaseline(in place, labelWidth) - NumberCap);
        bottom = RowLowest(in place, labelWidth, left, right);
    }

    /// <summary>The lowest ink over one horizontal run, read at each part's own slope.</summary>
    private static float RowLowest(in VisorHotbarBarPlace place, float labelWidth,
        float from, float to)
    {
        var lowest = float.MinValue;
        // Added below each text baseline as the glyphs' reach under it.
        var overshoot = VisorFrameEdge.TextWidth(NumberCap);
        // The word reads level; only its baseline comes from the sheared line.
        Reach(ref lowest, place.Left, place.Left + labelWidth, place.Left,
            LabelBaseline(in place, labelWidth) + overshoot, 0f, from, to);
        Reach(ref lowest, place.OriginX - TickWidth / 2, place.InkRight,
            place.OriginX, place.OriginY + TickBelow, place.Shear, from, to);
        Reach(ref lowest, place.NumberX, place.Right,
            place.NumberX, place.Baseline + overshoot, 0f, from, to);
        if (place.Marked)
        {
            Reach(ref lowest, place.MarkX - MarkHalf,
                place.MarkX + MarkHalf, place.MarkX,
                place.MarkY + TickBelow, place.Shear, from, to);
        }
        return lowest;
    }

    /// <summary>Whether the renderer drew the low-charge mark this frame.</summary>
    internal void SetMarkDrawn(bool drawn) => _markDrawn = drawn;

    private void Mark(int slot, ref VisorHotbarBarPlace place)
    {
        // A mark counts toward bounds and chin checks only once the renderer reports drawing it.
        place.Marked = _markDrawn && ChargeLow(slot);
        if (place.Marked)
        {
            MarkBefore(ref place);
        }
    }

    private static void MarkBefore(ref VisorHotbarBarPlace place)
    {
        // The mark's centre sits one gap plus its half-width left of the piece's left edge.
        place.MarkX = place.Left - NumberGap - MarkHalf;
        place.MarkY = place.OriginY + place.Shear * (place.MarkX - place.OriginX);
    }

    /// <summary>Every slot that holds anything, laid together.</summary>
    internal bool Extent(VisorFrameHotbarModel row, out float left, out float top,
        out float right)
    {
        // With nothing placed, right stays below left and the result is false.
        left = top = float.MaxValue;
        right = float.MinValue;
        for (var slot = 0; slot < Slots; slot++)
        {
            if (Place(row, slot, out var place))
            {
                Grow(in place, ref left, ref top, ref right);
            }
        }
        return right >= left;
    }

    internal static void Grow(in VisorHotbarBarPlace place,
        ref float left, ref float top, ref float right)
    {
        left = Math.Min(left, place.Left);
        top = Math.Min(top, place.Top);
        right = Math.Max(right, place.Right);
        if (place.Marked)
        {
            left = Math.Min(left, place.MarkX - MarkHalf);
            top = Math.Min(top, place.MarkY - MarkHeight);
        }
    }

    /// <summary>How far the hands-full readout must move once a bar's ink reaches it;
    /// zero when none does.</summary>
    internal float HandsShift(VisorFrameHotbarModel row)
    {
        // The readout is centred on x = 1280; a step is needed once any bar's lowest ink comes
        // within 2 px above its top ink.
        var half = row.HandsWidth / 2;
        var left = 1280f - half;
        var right = 1280f + half;
        var top = HandsTopInk(row);
        for (var slot = 0; slot < row.Count; slot++)
        {
            if (Place(row, slot, out var place)
                && LowestInk(slot, in place, left, right) + 2f > top)
            {
                // The step does not depend on which slot reached the readout.
                return HandsStep(row);
            }
        }
        return 0f;
    }

    /// <summary>The step that takes the readout clear of the lowest line under it; no
    /// step where it is already clear.</summary>
    internal static float HandsStep(VisorFrameHotbarModel row)
    {
        var half = row.HandsWidth / 2;
        var lowest = LowestLine(row, 1280f - half, 1280f + half);
        return Math.Max(0f, lowest + KeyEdgeDown + 1f + 2f - HandsTopInk(row));
    }

    /// <summary>Where the readout's glyph ink tops.</summary>
    internal static float HandsTopInk(VisorFrameHotbarModel row) =>
        row.HandsFullBaseline() - VisorFrameHotbarModel.HandsFullCap - VisorFrameEdge.TextWidth(
            VisorFrameHotbarModel.HandsFullCap);

    internal float LowestInk(int slot, in VisorHotbarBarPlace place, float from, float to)
    {
        var lowest = float.MinValue;
        var overshoot = VisorFrameEdge.TextWidth(NumberCap);
        // Ticks and blocks are read from Left, which takes in the first tick's half-width.
        if (_kinds[slot] != VisorHotbarGaugeKind.Pull)
        {
            Reach(ref lowest, place.Left, place.InkRight, place.OriginX,
                place.OriginY + TickBelow, place.Shear, from, to);
            if (place.Marked)
            {
                Reach(ref lowest, place.MarkX - MarkHalf,
                    place.MarkX + MarkHalf, place.MarkX,
                    place.MarkY + TickBelow, place.Shear, from, to);
            }
            Reach(ref lowest, place.NumberX, place.Right, place.NumberX,
                place.Baseline + overshoot, 0f, from, to);
            return lowest;
        }
        // The word is present only when the prompt fits whole.
        if (place.Fit == VisorPullFit.Whole)
        {
            Reach(ref lowest, place.Left, place.OriginX - NumberGap,
                place.OriginX, place.OriginY + overshoot, place.Shear, from, to);
        }
        Reach(ref lowest, place.NumberX, place.Right, place.OriginX,
            place.OriginY + overshoot, place.Shear, from, to);
        // The key box reaches KeyEdgeAcross past each side and KeyEdgeDown under the key.
        if (place.InkRight > place.OriginX)
        {
            Reach(ref lowest, place.OriginX - KeyEdgeAcross,
                place.InkRight + KeyEdgeAcross, place.OriginX,
                place.OriginY + KeyBelow + KeyEdgeDown, place.Shear, from, to);
        }
        return lowest;
    }

    /// <summary>The most room any prompt may take, from the tightest pair of neighbouring
    /// cells, so every prompt in the row is fitted to the same room.</summary>
    internal static float PromptRoom(VisorFrameHotbarModel row)
    {
        var room = float.MaxValue;
        // Half the widest gauge footprint; at scale 1 it is (80.4011 + 7.5922 + 21.844) / 2 ≈
        // 54.92.
        var half = (InkSpan(true, row.Scale) + NumberGap + TwoDigits) / 2f;
        for (var slot = 0; slot + 1 < row.Count; slot++)
        {
            var divider = row.Cell(slot).CentreX;
            var next = row.Cell(slot + 1).CentreX;
            // Both limits keep a prompt clear of the next cell's gauge: one by 4.2 px, one by the
            // figure's overshoot and 2 px.
            room = Math.Min(room, next - half - 2.2f - 2f - divider);
            room = Math.Min(room, next - (divider + half + VisorFrameEdge.TextWidth(NumberCap))
                - 2f);
        }
        // The room is a half-width, since prompts centre on their cells, so it is doubled; fewer
        // than two cells set no limit.
        return room == float.MaxValue ? float.MaxValue : 2f * room;
    }

    /// <summary>Whole when word, key and count fit; NoWord when the word must go; Cut when
    /// the key must also shrink to the room left.</summary>
    internal static VisorPullFit Fit(float room, float word, float key, float count,
        out float keyWidth)
    {
        var gap = NumberGap;
        var zero = VisorFrameEdge.TextWidth(NumberCap);
        var keySpan = key > 0 ? key + gap : 0f;
        keyWidth = key;
        // One overshoot width pads each end.
        if (zero + word + gap + keySpan + count + zero <= room)
        {
            return VisorPullFit.Whole;
        }
        // With a key, the key box's edge replaces the leading pad.
        var across = key > 0 ? KeyEdgeAcross : zero;
        // Without a key nothing can shrink, so NoWord is returned even when the count alone does
        // not fit.
        if (key <= 0 || across + keySpan + count + zero <= room)
        {
            return VisorPullFit.NoWord;
        }
        // Whatever room is left goes to the key; PlacePrompt raises it back to the key's minimum.
        keyWidth = room - (across + gap + count + zero);
        return VisorPullFit.Cut;
    }

    internal float TickLevel(float lit, int slot, int tick) =>
        VisorSlotFade.Level(0f,
            tick < Lit(slot) ? (ChargeLow(slot) ? 1f : _litLevel) : _unlitLevel, lit);

    /// <summary>
    /// Full rounds show at 1; empty blocks inside capacity show a 0.30 fill unless hollow, where
    /// OpenLevel draws the outline instead.
    /// </summary>
    internal float FilledLevel(float lit, int slot, int block, bool hollow) =>
        VisorSlotFade.Level(0f,
            block < Rounds(slot) ? 1f : !hollow && block < Capacity(slot) ? 0.30f : 0f, lit);

    internal float OpenLevel(float lit, int slot, int block)
    {
        var rounds = Rounds(slot);
        return VisorSlotFade.Level(0f,
            block >= rounds && block < Capacity(slot) ? 0.30f : 0f, lit);
    }

    internal float NumberLevel(float lit, int slot) =>
        VisorSlotFade.Level(0f,
            NumberWarns(slot) ? 1f : _numberLevel, lit);

    internal static bool BarsDrawn(bool live, bool barParts) => live & barParts;

    /// <summary>The charge as a whole percentage; at least one for any charge left.</summary>
    internal static int Percent(float charge)
    {
        // Rounds half to even: 0.125 gives 12, and 0.004 rounds to 0 but is raised to 1. A
        // negative charge comes back unchanged.
        var percent = (int)Math.Round(charge * 100d, MidpointRounding.ToEven);
        return percent < 1 && charge > 0f ? 1 : percent;
    }

    /// <summary>One block's width, sharing out the span less the gaps between blocks.</summary>
    internal static float BlockWidth(int capacity, float scale) =>
        (AmmoSpan - AmmoGap * (capacity - 1)) * scale / capacity;

    /// <summary>Whether a block is wide enough to draw as an outline.</summary>
    internal static bool Hollow(float width) =>
        width >= 5.2060738f;

    /// <summary>Where a block sits and how much wider it is than the authored block.</summary>
    internal static void Block(int block, int capacity, float scale,
        out float shift, out float stretch)
    {
        var width = BlockWidth(capacity, scale);
        shift = block * (width + AmmoGap * scale);
        // Measured against the authored block: one round at scale 1 stretches by 62.906727 -
        // 28.741867 = 34.16486.
        stretch = width - AuthoredBlock;
    }

    /// <summary>The row's line at x.</summary>
    internal static float Line(VisorFrameHotbarModel row, float x) =>
        VisorFrameRim.ChinY(x) - Drop(row);

    /// <summary>
    /// Computed once, at type initialisation, from the rim samples.
    /// </summary>
    private static readonly float ChinTop = HighestChin();

    private static float HighestChin()
    {
        var top = float.MaxValue;
        for (var x = FirstSample; x <= LastSample; x++)
        {
            top = Math.Min(top, VisorFrameRim.ChinY(VisorFrameRim.SampleX(x)));
        }
        return top;
    }

    /// <summary>The whole row's lift over the stock hotbar's own line.</summary>
    private static float Drop(VisorFrameHotbarModel row)
    {
        // Puts the highest chin point Lift px above the hands-full cap top: Line there equals that
        // top less Lift.
        return ChinTop - (row.HandsFullBaseline() - VisorFrameHotbarModel.HandsFullCap - Lift);
    }

    /// <summary>The chin's lowest point over the run, sampled at both ends and at each
    /// sample point inside it.</summary>
    private static float LowestLine(VisorFrameHotbarModel row, float from, float to)
    {
        // Max picks the lowest point, since y grows downward; both ends count even when they fall
        // between sample points.
        var line = Math.Max(VisorFrameRim.ChinY(from), VisorFrameRim.ChinY(to));
        for (var x = FirstSample; x <= LastSample; x++)
        {
            var sample = VisorFrameRim.SampleX(x);
            if (sample > from && sample < to)
            {
                line = Math.Max(line, VisorFrameRim.ChinY(sample));
            }
        }
        return line - Drop(row);
    }

    /// <summary>Keeps a run's lowest overshoot, clipped to the window the caller asks about;
    /// the point farthest down a straight line over an interval sits at one of its ends.</summary>
    private static void Reach(ref float lowest, float left, float right,
        float x0, float y, float slope, float from, float to)
    {
        // Clips the part to the asked window; a part wholly outside leaves lowest unchanged.
        var a = Math.Max(left, from);
        var b = Math.Min(right, to);
        if (a > b)
        {
            return;
        }
        lowest = Math.Max(lowest, Math.Max(y + slope * (a - x0), y + slope * (b - x0)));
    }

    /// <summary>
    /// Example: 3 of 30 lights 1; 1 of 30 rounds to 0 but lights 1; 25 of 100 rounds half to even
    /// to 2; anything over the whole caps at 10.
    /// </summary>
    private static int Lights(int value, int whole)
    {
        if (value <= 0 || whole <= 0)
        {
            return 0;
        }
        var share = (int)Math.Round((double)Ticks * value / whole,
            MidpointRounding.ToEven);
        return share < 1 ? 1 : Math.Min(share, Ticks);
    }

    /// <summary>Word, then key, then the count, centred on the cell and laid along the
    /// chin; the word is left out unless the prompt fits whole.</summary>
    private void PlacePrompt(VisorFrameHotbarModel row, int slot, float drop,
        ref VisorHotbarBarPlace place)
    {
        var count = _countWidths[slot];
        place.Fit = Fit(PromptRoom(row), _wordWidths[slot], _keyWidths[slot], count,
            out var key);
        // A cut key never shrinks below its minimum; with no key it stays 0.
        key = _keyWidths[slot] > 0 ? Math.Max(key, _keyMins[slot]) : 0f;
        var word = place.Fit == VisorPullFit.Whole ? _wordWidths[slot] + NumberGap : 0f;
        var span = key > 0 ? key + NumberGap : 0f;
        var width = word + span + count;
        place.Left = row.Cell(slot).CentreX - width / 2;
        place.OriginX = place.Left + word;
        place.InkRight = place.OriginX + key;
        place.NumberX = place.OriginX + span;
        place.Right = place.Left + width;
        var y1 = VisorFrameRim.ChinY(place.Left) - drop;
        // Chord over the whole prompt; an empty prompt lies flat rather than dividing by zero.
        place.Shear = width > 0 ? (VisorFrameRim.ChinY(place.Right) - drop - y1) / width : 0f;
        // The key's middle sits KeyBelow above the chin there, and the line is carried back to the
        // key's left edge.
        var popMid = place.OriginX + key / 2;
        place.OriginY = VisorFrameRim.ChinY(popMid) - drop - KeyBelow
            + place.Shear * (place.OriginX - popMid);
        place.Baseline = place.OriginY + place.Shear * (place.NumberX - place.OriginX);
        var line1 = place.OriginY + place.Shear * (place.Left - place.OriginX);
        var line2 = place.OriginY + place.Shear * (place.Right - place.OriginX);
        place.Top = Math.Min(line1, line2) - NumberCap;
        if (key > 0)
        {
            // The key rises KeyAbove over its line, above the text cap.
            place.Top = Math.Min(place.Top, Math.Min(place.OriginY,
                place.OriginY + place.Shear * key) - KeyAbove);
        }
    }

    /// <summary>Lays the gauge and its number side by side, centred on centreX.</summary>
    private void Lay(int slot, float centreX, float scale, ref VisorHotbarBarPlace place)
    {
        var ticks = Ticked(slot);
        var mass = InkSpan(ticks, scale);
        var widest = _widths[slot];
        place.Left = centreX - (mass + NumberGap + widest) / 2;
        place.InkRight = place.Left + mass;
        place.NumberX = place.InkRight + NumberGap;
        place.Right = place.NumberX + widest;
        // Ticks measure from the first tick's centre, blocks from their left edge.
        place.OriginX = ticks ? place.Left + TickWidth / 2 : place.Left;
    }

    internal static float InkSpan(bool ticks, float scale) =>
        ticks ? 78.0911f * scale + TickWidth : AmmoSpan * scale;

    /// <summary>How far a tick moves as the row scales; zero for the first tick.</summary>
    internal static float TickShift(int tick, float scale) =>
        tick * TickPitch * (scale - 1f);

    /// <summary>How many ticks sit lit; at least one for any charge at all.</summary>
    internal static int LitTicks(int percent) => Lights(percent, 100);

    /// <summary>How many ticks sit lit against the rounds carried, by the same share rule
    /// as the charge's.</summary>
    internal static int LitShare(int rounds, int capacity) => Lights(rounds, capacity);

    /// <summary>
    /// Below 10 one digit, below 100 two, otherwise three; negatives count as one.
    /// </summary>
    internal static int Digits(int number) =>
        number < Ticks ? 1 : number < 100 ? 2 : 3;
}
