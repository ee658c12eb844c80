namespace SYVADEX.Themes.Immersive;

using System;

/// The marker overlay's state, free of the camera and the screen: fed the facts, asked what is
/// drawn. A slot's name shows once the scan ring reaches it and fades out when it leaves view.
internal sealed class VisorScanModel {
    /// How many steps a label can be lifted by, and the places that gives on its two sides.
    const int Steps = 64;
    /// <summary>
    /// A place packs a lift step and a side: place &gt;&gt; 1 is the step, an even place sits right
    /// (+1) and an odd one left (-1). Place 5 is step 2 on the left.
    /// </summary>
    const int Places = Steps * 2;
    /// <summary>
    /// All 64 step bits set: a side with no free step.
    /// </summary>
    const ulong Every = ulong.MaxValue;

    /// The slack added around a leader's extent.
    const float LeaderReach = 0.8f;

    /// Where a slot's name is in its life.
    const int Hidden = 0;

    /// <summary>
    /// Waiting has been seen but waits for the scan ring; Leaving fades out and can turn back to
    /// Showing.
    /// </summary>
    const int Waiting = 1;
    const int Showing = 2;
    const int Leaving = 3;

    /// The ink kept together for this frame, ruling out candidate label positions.
    const int MaxInk = 32;
    const int MaxRim = 80;

    readonly float[] _ink = new float[MaxInk * 4]; // x0,y0,x1,y1
    readonly float[] _browX = new float[MaxRim];
    readonly float[] _browY = new float[MaxRim];
    readonly float[] _chinX = new float[MaxRim];
    readonly float[] _chinY = new float[MaxRim];
    /// <summary>
    /// Eight floats per placed label, written by Keep in placing order: the label's box, then its
    /// leader's box, which counts as empty when its left is past its right.
    /// </summary>
    float[] _placed;
    /// <summary>
    /// Per slot and place, the time that place was last found clear; NaN when it is blocked or not
    /// yet looked at.
    /// </summary>
    float[] _clearSince;

    Slot[]? _slots;
    int _inkCount;

    /// The overlay's usable edge, once given.
    bool _edge;
    float _edgeLeft, _edgeTop, _edgeRight, _edgeBottom;

    /// The visible outline of the mask: brows on top, chin below.
    int _rimCount;

    /// Where the scan ring starts, in the overlay's space.
    float _centreX, _centreY;

    bool _placedOnce;
    float _placedAt;

    bool _pinged;
    float _pingAt;

    /// The scale of the overlay's space in each direction when measuring to the ring.
    float _gainX = 1f, _gainY = 1f;

    float _aspect = 16f / 9f;

    struct Slot
    {
        /// Which node this slot is following.
        internal int Node;

        /// Hidden, Waiting, Showing or Leaving.
        internal int State;

        /// <summary>
        /// Bumped whenever the node, kind, line count or widths change.
        /// </summary>
        internal int Layout;
        internal int Place;

        internal bool Fed, InView, Front, Search;
        internal bool TwoLines, Unplaced, Seated, Bad, Away;

        internal ScanLabelClass Kind;

        internal float X, Y;
        internal float NameWidth, SecondWidth;
        internal float Time, From, Alpha, BadSince;
        internal int DrawnSide;
        internal float Lift, LabelAlpha;
    }

    internal VisorScanModel(int slots) => Resize(slots);

    internal int Count => _slots!.Length;

    internal void Resize(int slots)
    {
        // Array.Resize keeps the existing slots' state; _placed and _clearSince start over.
        Array.Resize(ref _slots, slots);
        _placed = new float[slots * 8];
        _clearSince = new float[slots * Places];
        // The new _clearSince is all zeros, which Held would read as clear since time zero;
        // clearing Away makes Held fill it with NaN before reading it.
        for (var i = 0; i < _slots.Length; i++) _slots[i].Away = false;
    }

    internal void Feed(int slot, int node, ScanLabelClass kind, bool twoLines)
    {
        ref var s = ref _slots![slot];
        // Node 0 means nothing to follow: the slot is unfed, but its node and state are kept.
        s.Fed = node != 0;
        if (node == 0) return;
        // A new node starts hidden, so its name waits for the ring again.
        if (node != s.Node) { s.Node = node; s.State = Hidden; s.Alpha = 0f; s.Layout++; }
        if (kind != s.Kind || twoLines != s.TwoLines)
        { s.Kind = kind; s.TwoLines = twoLines; s.Layout++; }
    }

    internal void Widths(int slot, float nameWidth, float secondWidth)
    {
        ref var s = ref _slots![slot];
        // Compared exactly: any change of width bumps the layout.
        if (s.NameWidth == nameWidth && s.SecondWidth == secondWidth) return;
        s.NameWidth = nameWidth;
        s.SecondWidth = secondWidth;
        s.Layout++;
    }

    internal void View(float centreX, float centreY, float gainX, float gainY, float aspect)
    {
        _centreX = centreX;
        _centreY = centreY;
        _gainX = gainX;
        _gainY = gainY;
        _aspect = aspect;
    }

    internal void Point(int slot, float u, float v, float z, float x, float y)
    {
        ref var s = ref _slots![slot];
        s.InView = InView(u, v, z);
        s.Front = z > 0;
        // Kept while it's behind, so a name turned away from is still where it was seen.
        if (s.Front && float.IsFinite(x) && float.IsFinite(y))
        { s.X = x; s.Y = y; }
    }

    internal static bool InView(float u, float v, float z) => z > 0 && u >= 0 && u <= 1 && v >= 0 && v <= 1;

    internal void ClearInk() => _inkCount = 0;

    internal void AddInk(float left, float top, float right, float bottom)
    {
        // Ink past MaxInk is dropped and rules out no position.
        if (_inkCount == MaxInk) return;
        var o = _inkCount++ * 4;
        _ink[o] = left;
        _ink[o + 1] = top;
        _ink[o + 2] = right;
        _ink[o + 3] = bottom;
    }

    internal void Edge(float left, float top, float right, float bottom)
    {
        _edge = true;
        _edgeLeft = left;
        _edgeTop = top;
        _edgeRight = right;
        _edgeBottom = bottom;
        // The rim is cleared with the edge, so rim points must be added after each Edge call.
        _rimCount = 0;
    }

    internal void AddRim(float browX, float browY, float chinX, float chinY)
    {
        // Points are read as a polyline in the order added, which RimAt takes as left to right.
        if (_rimCount == MaxRim) return;
        _browX[_rimCount] = browX;
        _browY[_rimCount] = browY;
        _chinX[_rimCount] = chinX;
        _chinY[_rimCount] = chinY;
        _rimCount++;
    }

    internal void Ping(float now)
    {
        _pinged = true;
        _pingAt = now;
    }

    /// Whether anything is still showing or the ring is still running.
    internal bool Active { get; private set; }

    internal float Alpha(int slot) => _slots![slot].Alpha;

    internal float X(int slot) => _slots![slot].X;

    internal float Y(int slot) => _slots![slot].Y;

    internal ScanLabelClass Kind(int slot) => _slots![slot].Kind;

    internal bool TwoLines(int slot) => _slots![slot].TwoLines;

    internal int Side(int slot) => SideOf(_slots![slot].Place);

    internal int Step(int slot) => _slots![slot].Place >> 1;

    internal bool Placed(int slot) => !_slots![slot].Unplaced;

    internal int DrawnSide(int slot) => _slots![slot].DrawnSide;

    internal float Lift(int slot) => _slots![slot].Lift;

    internal float LabelAlpha(int slot) => _slots![slot].LabelAlpha;

    internal bool Front(int slot) => _slots![slot].Front;

    internal bool Seen(int slot) => _slots![slot].InView;

    internal bool Waits(int slot) => _slots![slot].State == Waiting;

    /// How many times this slot's layout has changed — the view compares it against its own.
    internal int Layout(int slot) => _slots![slot].Layout;

    /// The ring's radius and strength this moment.
    internal bool RingShown(float now) => _pinged && now >= _pingAt && now - _pingAt < 0.6f;

    /// <summary>
    /// The ring grows from 339 to the half diagonal over 0.6 s; halfway through, its radius is the
    /// midpoint and RingLevel is 0.3.
    /// </summary>
    internal float RingRadius(float now) =>
        339f + (VisorScanTable.HalfDiagonal(_aspect) - 339f) * Progress(now);

    internal float RingLevel(float now) =>
        !RingShown(now) ? 0f : 0.6f * (1f - Progress(now));

    float Progress(float now) => Clamp01((now - _pingAt) / 0.6f);

    /// The marker's box, with its label's while the label shows, as `left, top, right, bottom`;
    /// false when nothing is drawn.
    internal bool InkBox(int slot, out float left, out float top, out float right, out float bottom)
    {
        ref var s = ref _slots![slot];
        // The marker alone is a 56-pixel square around its point; the outs are set even when false
        // is returned.
        const float nib = 28f;
        left = s.X - nib;
        top = s.Y - nib;
        right = s.X + nib;
        bottom = s.Y + nib;
        if (!(s.Alpha > 0) || !s.InView) return false;
        if (s.LabelAlpha > 0)
        {
            VisorScanTable.TextBox(s.DrawnSide, Width(ref s), s.TwoLines,
                s.Lift, out var tl, out var tt, out var tr, out var tb);
            left = Math.Min(left, s.X + tl);
            top = Math.Min(top, s.Y + tt);
            right = Math.Max(right, s.X + tr);
            bottom = Math.Max(bottom, s.Y + tb);
        }
        return true;
    }

    // ------------------------------------------------------------------
    // Which slot shows its name, and when.
    // ------------------------------------------------------------------

    internal void Advance(float now)
    {
        var ring = RingShown(now);
        var reached = ring ? RingRadius(now) : 0f;
        var running = ring;
        for (var slot = 0; slot < _slots!.Length; slot++)
        {
            ref var s = ref _slots[slot];
            var inView = s.Fed && s.InView;
            // A slot behind the camera is hidden at once with alpha 0. Entering Waiting sets
            // Search so Settle places the label afresh.
            if (!s.Front) s.State = Hidden;
            else if (s.State == Hidden && inView) { s.State = Waiting; s.Search = true; }
            switch (s.State)
            {
                case Waiting:
                    // With no ring running, a waiting name shows at once; with one, it shows once
                    // the ring's radius reaches the slot.
                    if (!inView) s.State = Hidden;
                    else if (!ring || RingDistance(ref s) <= reached)
                    { s.State = Showing; s.Time = now; }
                    break;
                case Showing:
                    // From keeps the alpha the fade-in had reached, so the fade-out starts there
                    // rather than at full.
                    if (!inView) { s.From = FadeIn(ref s, now); s.Time = now; s.State = Leaving; }
                    break;
                case Leaving:
                    // Time is set back so the fade-in resumes at the alpha reached: leaving at 0.5
                    // puts Time 0.06 s back, and FadeIn gives 0.5.
                    if (inView) { s.Time = now - FadeOut(ref s, now) * 0.12f; s.State = Showing; }
                    break;
            }
            s.Alpha = s.State switch
            {
                Showing => FadeIn(ref s, now),
                Leaving => FadeOut(ref s, now),
                _ => 0f,
            };
            // The fade-out lasts 0.23 s, the fade-in 0.12 s.
            if (s.State == Leaving && (now - s.Time) / 0.23f >= 1) s.State = Hidden;
            if (s.State != Hidden) running = true;
        }
        Active = running;
    }

    // ------------------------------------------------------------------
    // The labels' places, turn by turn.
    // ------------------------------------------------------------------

    internal void Place(float now)
    {
        // Zero on the first call and when time goes back, so Ease moves nothing then.
        var elapsed = _placedOnce && now > _placedAt ? now - _placedAt : 0f;
        _placedOnce = true;
        _placedAt = now;
        var placed = 0; // the words already placed this turn, by Keep
        for (var slot = 0; slot < _slots!.Length; slot++)
        {
            ref var s = ref _slots[slot];
            // Only showing slots are placed.
            if (!s.Front && s.State != Hidden) { s.State = Hidden; s.Alpha = 0f; }
            if (s.State != Showing) continue;
            // Lower slots settle first and become ink for later ones, so they win contested
            // places.
            Settle(ref s, slot, now, placed);
            Ease(ref s, elapsed);
            if (!s.Unplaced) Keep(ref s, placed++);
        }
    }

    static float FadeIn(ref Slot s, float now) => Clamp01((now - s.Time) / 0.12f);

    static float FadeOut(ref Slot s, float now) => s.From * (1f - Clamp01((now - s.Time) / 0.23f));

    float RingDistance(ref Slot s)
    {
        var dx = (s.X - _centreX) * _gainX;
        var dy = (s.Y - _centreY) * _gainY;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    // ------------------------------------------------------------------
    // What is in the way of a word's box, and where a word can go.
    // ------------------------------------------------------------------

    void Settle(ref Slot s, int slot, float now, int placed)
    {
        // A fresh slot takes the nearest free place from step 0 on the right and shows there
        // without easing.
        if (s.Search)
        {
            s.Search = false;
            s.Seated = false;
            Take(ref s, Nearest(ref s, placed, 0));
            s.DrawnSide = SideOf(s.Place);
            s.Lift = s.Place >> 1;
            s.LabelAlpha = s.Unplaced ? 0f : 1f; // placed on the first turn, not eased to
            return;
        }
        if (s.Unplaced)
        {
            // One that never had a place searches near its last place; one that had a place waits
            // for any place clear long enough.
            if (!s.Seated) Take(ref s, Nearest(ref s, placed, s.Place));
            else if (Held(ref s, slot, now, placed, float.MaxValue) is var spot && spot >= 0) Take(ref s, spot);
            return;
        }
        // The current place is checked with no spare room, looser than the tests for moving, so a
        // label does not hop back and forth.
        if (Has(Blocked(ref s, SideOf(s.Place), placed, 0, 0), s.Place >> 1))
        {
            if (!s.Bad) { s.Bad = true; s.BadSince = now; }
            // A blocked label moves only after 0.1 s blocked, so brief overlaps don't make it
            // jump.
            if (now - s.BadSince >= 0.1f) Take(ref s, Nearest(ref s, placed, s.Place));
            return;
        }
        s.Bad = false;
        // Step 0 on the right is home: there is nowhere better to go.
        if (s.Place == 0) { s.Away = false; return; }
        // Otherwise it moves only to a place nearer home than its own. Setting Place directly
        // keeps Away true, so clear times carry on.
        if (Held(ref s, slot, now, placed, Distance(ref s, s.Place, 0)) is var keep && keep >= 0) s.Place = keep;
    }

    /// <summary>
    /// A negative place marks the slot unplaced and keeps its last place; clearing Away restarts
    /// the clear times.
    /// </summary>
    static void Take(ref Slot s, int place)
    {
        s.Bad = false;
        s.Away = false;
        s.Unplaced = place < 0;
        if (place >= 0) { s.Place = place; s.Seated = true; }
    }

    /// <summary>
    /// The free place nearest `from`, or -1 when both sides are blocked at every step; ink gets 4
    /// pixels spare, placed labels none.
    /// </summary>
    int Nearest(ref Slot s, int placed, int from)
    {
        var right = Blocked(ref s, +1, placed, 4, 0);
        var left = Blocked(ref s, -1, placed, 4, 0);
        if ((right & left) == Every) return -1;
        var best = -1;
        var bestDistance = float.MaxValue;
        for (var place = 0; place < Places; place++)
            if (!Has((place & 1) == 0 ? right : left, place >> 1) && Distance(ref s, place, from) is var d && Nearer(place, d, best, bestDistance, from))
            { best = place; bestDistance = d; }
        return best;
    }

    int Held(ref Slot s, int slot, float now, int placed, float within)
    {
        // Ink and placed labels get 8 pixels spare here, more than Nearest, and a place must stay
        // clear 0.35 s, so a label returns only to room that stays open.
        var right = Blocked(ref s, +1, placed, 8, 8);
        var left = Blocked(ref s, -1, placed, 8, 8);
        var clear = slot * Places;
        if (!s.Away)
        {
            s.Away = true;
            for (var i = 0; i < Places; i++) _clearSince[clear + i] = float.NaN;
        }
        var best = -1;
        var bestDistance = float.MaxValue;
        for (var place = 0; place < Places; place++)
        {
            if (Has((place & 1) == 0 ? right : left, place >> 1)) _clearSince[clear + place] = float.NaN;
            else
            {
                if (float.IsNaN(_clearSince[clear + place])) _clearSince[clear + place] = now;
                // Among places nearer home than `within`, the one nearest the current place wins.
                if (Distance(ref s, place, 0) < within && !(now - _clearSince[clear + place] < 0.35f))
                {
                    var danger = Distance(ref s, place, s.Place);
                    if (Nearer(place, danger, best, bestDistance, s.Place))
                    { best = place; bestDistance = danger; }
                }
            }
        }
        return best;
    }

    /// <summary>
    /// On a tie, a place on `from`'s side beats a best on the other side.
    /// </summary>
    static bool Nearer(int place, float distance, int best, float bestDistance, int from) =>
        distance < bestDistance || (distance == bestDistance && best >= 0 && SideOf(place) == SideOf(from) && SideOf(best) != SideOf(from));

    /// Squared, since only the order counts.
    static float Distance(ref Slot s, int a, int b)
    {
        // A side change costs 40 pixels plus the word's width; each step 4 pixels. With width 60,
        // changing sides costs 100² = 10000, as much as 25 steps.
        var across = SideOf(a) == SideOf(b) ? 0f : 40f + Width(ref s);
        var up = 4f * ((a >> 1) - (b >> 1));
        return across * across + up * up;
    }

    /// Every step where the word's box and its leader cross some blocker's ink, or a word
    /// already placed this turn.
    ulong Blocked(ref Slot s, int side, int placed, float inkSpare, float labelSpare)
    {
        // Boxes are measured at lift 0; the mask marks the lifts that collide, step k lifting 4k
        // pixels.
        VisorScanTable.TextBox(side, Width(ref s), s.TwoLines, 0, out var dx0, out var dy0, out var dx1, out var dy1);
        float x0 = s.X + dx0, y0 = s.Y + dy0, x1 = s.X + dx1, y1 = s.Y + dy1;
        VisorScanTable.Leader(side, s.TwoLines, 0, out var lx0, out var ly0, out var lx1, out var ly1);
        var wx0 = s.X + Math.Min(lx0, lx1) - LeaderReach;
        var wx1 = s.X + Math.Max(lx0, lx1) + LeaderReach;
        var wy0 = s.Y + ly0;
        var wy1 = s.Y + ly1;
        const float nibStep = 8f;
        var clear = nibStep + inkSpare;
        ulong steps = _edge ? EdgeSteps(x0, y0, x1, y1, clear) : 0;
        for (var i = 0; i < _inkCount; i++)
        {
            var o = i * 4;
            var ox0 = _ink[o];
            var oy0 = _ink[o + 1];
            var ox1 = _ink[o + 2];
            var oy1 = _ink[o + 3];
            steps |= TextSteps(x0, y0, x1, y1, ox0, oy0, ox1, oy1, clear)
                   | LeaderSteps(wx0, wx1, wy0, wy1, ox0, oy0, ox1, oy1, clear);
        }
        var placedClear = 4f + labelSpare;
        for (var j = 0; j < placed; j++)
        {
            var o = j * 8;
            var ox0 = _placed[o];
            var oy0 = _placed[o + 1];
            var ox1 = _placed[o + 2];
            var oy1 = _placed[o + 3];
            steps |= TextSteps(x0, y0, x1, y1, ox0, oy0, ox1, oy1, placedClear)
                   | LeaderSteps(wx0, wx1, wy0, wy1, ox0, oy0, ox1, oy1, labelSpare);
            // An empty leader extent is skipped.
            if (_placed[o + 4] <= _placed[o + 6])
                steps |= TextSteps(x0, y0, x1, y1, _placed[o + 4], _placed[o + 5], _placed[o + 6], _placed[o + 7], placedClear);
        }
        return steps;
    }

    /// The steps where a box crosses a blocker's and clears it vertically.
    static ulong TextSteps(float left, float top, float right, float bottom,
        float boxLeft, float boxTop, float boxRight, float boxBottom, float clear)
    {
        // Lifted k steps, the box overlaps when 4k lies strictly between top − boxBottom − clear
        // and bottom − boxTop + clear. Top 100, bottom 120, blocker 90 to 110, clear 8: steps 0 to
        // 9.
        if (!(left < boxRight + clear && right > boxLeft - clear)) return 0;
        return Range(StepAbove(top - boxBottom - clear) + 1, StepBelow(bottom - boxTop + clear) - 1);
    }

    /// The steps where the word's leader crosses a blocker's ink.
    static ulong LeaderSteps(float left, float right, float from, float end,
                             float boxLeft, float boxTop, float boxRight, float boxBottom, float clear)
    {
        if (!(left < boxRight + clear && right > boxLeft - clear)) return 0;
        var reach = clear + LeaderReach;
        var first = from < boxBottom + reach ? 1 : StepAbove(end - boxBottom - reach) + 1;
        var last = from > boxTop - reach ? Steps - 1 : StepBelow(end - boxTop + reach) - 1;
        // Step 0 is never marked: an unlifted label has no leader.
        return Range(Math.Max(first, 1), last);
    }

    /// The edge as step marks: every step when the box pokes out at the sides, otherwise the
    /// steps that put it above the top or the brows, or below the bottom or the chin.
    ulong EdgeSteps(float left, float top, float right, float bottom, float clear)
    {
        // Lifting never moves a box sideways, so poking out at a side rules out every step.
        if (left < _edgeLeft + clear || right > _edgeRight - clear) return Every;
        var topBand = _edgeTop;
        var bottomBand = _edgeBottom;
        if (_rimCount > 0)
        {
            // Higher y is lower here: the lowest brow and the highest chin over the span bind.
            topBand = Math.Max(topBand, RimExtent(_browX, _browY, left, right, brow: true));
            bottomBand = Math.Min(bottomBand, RimExtent(_chinX, _chinY, left, right, brow: false));
        }
        return Range(StepAbove(top - topBand - clear) + 1, Steps - 1)
            | Range(0, StepBelow(bottom - bottomBand + clear) - 1);
    }

    /// How far the outline reaches over the box's span: its height at the box's two edges and
    /// at every vertex between them.
    float RimExtent(float[] xs, float[] ys, float left, float right, bool brow)
    {
        var atLeft = RimAt(xs, ys, left);
        var atRight = RimAt(xs, ys, right);
        var result = brow ? Math.Max(atLeft, atRight) : Math.Min(atLeft, atRight);
        for (var i = 0; i < _rimCount; i++)
            if (xs[i] > left && xs[i] < right)
                result = brow ? Math.Max(result, ys[i]) : Math.Min(result, ys[i]);
        return result;
    }

    /// The outline's height at a given screen x, by its polyline.
    float RimAt(float[] xs, float[] ys, float x)
    {
        // Outside the polyline its end heights hold; a zero-width segment gives its right point.
        if (x <= xs[0]) return ys[0];
        for (var i = 1; i < _rimCount; i++)
            if (x <= xs[i])
            {
                var span = xs[i] - xs[i - 1];
                return span > 0 ? ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / span : ys[i];
            }
        return ys[_rimCount - 1];
    }

    /// <summary>
    /// Stores the label at its target place, not its eased lift, as ink for slots placed later this
    /// turn.
    /// </summary>
    void Keep(ref Slot s, int index)
    {
        var o = index * 8;
        var side = SideOf(s.Place);
        var lift = s.Place >> 1;
        VisorScanTable.LabelBox(side, Width(ref s), s.TwoLines, lift, out var lx, out var ty, out var rx, out var by);
        _placed[o] = s.X + lx;
        _placed[o + 1] = s.Y + ty;
        _placed[o + 2] = s.X + rx;
        _placed[o + 3] = s.Y + by;
        if (lift > 0) // a lifted label's leader is ink too
        {
            VisorScanTable.Leader(side, s.TwoLines, lift, out var lx0, out var ly0, out var lx1, out var ly1);
            _placed[o + 4] = s.X + Math.Min(lx0, lx1) - LeaderReach;
            _placed[o + 5] = s.Y + Math.Min(ly0, ly1) - LeaderReach;
            _placed[o + 6] = s.X + Math.Max(lx0, lx1) + LeaderReach;
            _placed[o + 7] = s.Y + Math.Max(ly0, ly1) + LeaderReach;
        }
        else
        {
            _placed[o + 4] = 1; // an empty extent: an unlifted label has no leader to keep
            _placed[o + 6] = 0;
        }
    }

    /// The label's side and lift, eased: a label changing sides fades out first and moves once
    /// hidden; on its side, the lift follows at a steady pace. The ease's length is the time
    /// since the last placing turn.
    static void Ease(ref Slot s, float elapsed)
    {
        var side = SideOf(s.Place);
        var lift = s.Place >> 1;
        var wanted = s.Unplaced || s.DrawnSide != side ? 0f : 1f; // changing sides fades out first
        // Alpha moves at most elapsed / 0.12, so a full fade takes 0.12 s.
        s.LabelAlpha = Toward(s.LabelAlpha, wanted, elapsed / 0.12f);
        // Once hidden, side and lift jump to the target.
        if (s.LabelAlpha == 0) { s.DrawnSide = side; s.Lift = lift; return; }
        // The lift moves 240 pixels, 60 steps, a second; at 60 frames a second, one step a frame.
        if (s.DrawnSide == side)
            s.Lift = Toward(s.Lift, lift, elapsed * 240f / 4f);
    }

    static float Toward(float value, float target, float most) =>
        value < target ? Math.Min(target, value + most) : Math.Max(target, value - most);

    /// The widest line the word has.
    static float Width(ref Slot s) => s.TwoLines ? Math.Max(s.NameWidth, s.SecondWidth) : s.NameWidth;

    static int SideOf(int place) => (place & 1) != 0 ? -1 : 1;

    /// Whether a step is set in a packed word of steps.
    static bool Has(ulong steps, int step) => ((steps >> step) & 1) != 0;

    static ulong Range(int first, int last)
    {
        if (first < 0) first = 0;
        if (last > Steps - 1) last = Steps - 1;
        if (first > last) return 0;
        // The full range is built apart because C# masks a ulong shift count to six bits, so 1UL
        // << 64 would be 1. Range(2, 4) gives 0b11100.
        return (ulong)(((last - first + 1 == Steps ? ulong.MaxValue : (1UL << (last - first + 1)) - 1)) << first);
    }

    /// The step of a height in pixels, rounded down or up; -1 at or below -1 step or for a
    /// non-finite input, and past the last step above it.
    static int StepAbove(float px) =>
        px / 4f is var step && step > -1 ? (step > Steps ? Steps : (int)MathF.Floor(step)) : -1;

    /// <summary>
    /// Past the last step it gives Steps + 1, so its caller's -1 still reaches step 63.
    /// </summary>
    static int StepBelow(float px) =>
        px / 4f is var step && step > -1 ? (step > Steps ? Steps + 1 : (int)MathF.Ceiling(step)) : -1;

    static float Clamp01(float value) => value < 0 ? 0f : value > 1 ? 1f : value;
}
