namespace SYVADEX.Themes.Immersive;

using System;

/// One slot's eased position between off and lit.
internal struct VisorSlotFade
{
    /// How long a fade takes, in seconds.
    internal const float Duration = 0.18f;
    float _from;
    float _to;
    float _start;

    /// The level at this moment, eased out.
    internal float Weight(float now)
    {
        // The ease is 1 − (1 − t)²: halfway through, the weight has gone three quarters of the
        // way. A NaN t gives the target.
        var t = (now - _start) / Duration;
        if (!(t < 1)) return _to;
        if (t <= 0) return _from;
        var rest = 1f - t;
        var weight = _from + (_to - _from) * (1f - rest * rest);
        return weight < 0 ? 0f : weight > 1 ? 1f : weight;
    }

    /// Starts easing toward lit or off, from wherever it is now.
    internal void Set(bool lit, float now)
    {
        var to = lit ? 1f : 0f;
        // Only a new target restarts the fade, from the current weight, so a reversal mid-fade
        // carries on without a jump.
        if (to != _to) { _from = Weight(now); _to = to; _start = now; }
    }

    /// <summary>
    /// With from and to equal, Weight holds still whatever _start is.
    /// </summary>
    internal void Snap(bool lit) => _from = _to = lit ? 1f : 0f;

    internal readonly bool Shows(float weight) => _to > 0 || weight > 0;

    internal static float Level(float off, float on, float weight) =>
        weight >= 1 ? on : weight > 0 ? off + (on - off) * weight : off;

    internal static float CellLevel(float weight) => Level(0.72f, 1f, weight);

    internal static float LineWidth(float weight) => Level(2.4f, 3.6f, weight);

    internal static byte FillAlpha(float weight) => (byte)Math.Round(Level(0f, 31f, weight));

    internal static float IconLevel(float weight) => Level(0.78f, 0.95f, weight);
}

/// One `VisorSlotFade` per action slot.
internal sealed class VisorSlotFades
{
    const int Slots = 8;

    readonly VisorSlotFade[] _fades = new VisorSlotFade[Slots];
    readonly float[] _lit = new float[Slots];
    readonly bool[] _changed = new bool[Slots];
    readonly bool[] _pocketLit = new bool[Slots];
    /// <summary>
    /// -1 matches no count, so the first Step, and the one after Snap, sets every slot without a
    /// fade.
    /// </summary>
    int _count = -1;

    internal float Lit(int slot) => _lit[slot];

    internal bool Changed(int slot) => _changed[slot];

    /// A held pocket's slot always shows.
    internal bool Shows(int slot) => _pocketLit[slot] || _fades[slot].Shows(_lit[slot]);

    /// A held pocket's bar is fully lit.
    internal float BarLit(int slot) => _pocketLit[slot] ? 1f : _lit[slot];

    internal bool SetPocketLit(int slot, bool on)
    {
        // Out-of-range slots are ignored; true only when the state changed.
        if ((uint)slot >= (uint)Slots || _pocketLit[slot] == on) return false;
        _pocketLit[slot] = on;
        return true;
    }

    internal void Snap() => _count = -1;

    /// Eases toward the new selection, returning whether anything is still off its resting level.
    internal bool Step(int count, int selected, float now)
    {
        var clamped = count < 0 ? 0 : count > Slots ? Slots : count;
        var changedCount = clamped != _count;
        _count = clamped;
        var moving = false;
        for (var slot = 0; slot < Slots; slot++)
        {
            var lit = slot < clamped && slot == selected;
            // A new slot count, or a slot past it, jumps straight to its level; a selection
            // outside the slots lights none.
            if (changedCount || slot >= clamped) _fades[slot].Snap(lit);
            else _fades[slot].Set(lit, now);
            var weight = _fades[slot].Weight(now);
            _changed[slot] = weight != _lit[slot];
            _lit[slot] = weight;
            // Slots past the count never count as moving.
            moving |= (_changed[slot] || weight != (lit ? 1f : 0f)) && slot < clamped;
        }
        return moving;
    }
}
