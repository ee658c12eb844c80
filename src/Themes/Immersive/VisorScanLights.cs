/*
 * Keeps a wanted box and a lit box for each slot, four floats per slot, and each turn chooses
 * which lit boxes to lay again. Callers mark slots with Want each turn, then Decide picks up to
 * three of them, and Laid, Lit and Box read the result. Decide clears every wanted flag, so a slot
 * must be wanted again before the next Decide. Drop and Forget unset the shown flags but leave the
 * stored boxes as they are.
 */
namespace SYVADEX.Themes.Immersive;

using System;

/// Which slots' lit boxes are laid again, at most three a turn: first those without one, then
/// those whose wanted box pokes furthest out of it. A lit box is the wanted one with a margin,
/// snapped out to a grid.
internal sealed class VisorScanLights
{
    /// <summary>
    /// Four floats per slot (left, top, right, bottom), already padded by 4 pixels on each side.
    /// </summary>
    float[] _want = [];
    float[] _lit = [];
    bool[] _wanted = [];
    bool[] _shown = [];
    readonly int[] _laid = new int[3];

    internal VisorScanLights(int slots) => Resize(slots);

    internal int Count => _shown.Length;

    /// <summary>
    /// Array.Resize keeps the values of slots that survive; any added slots start unwanted and
    /// unshown.
    /// </summary>
    internal void Resize(int slots)
    {
        Array.Resize(ref _want, slots * 4);
        Array.Resize(ref _lit, slots * 4);
        Array.Resize(ref _wanted, slots);
        Array.Resize(ref _shown, slots);
    }

    internal bool Want(int slot, float left, float top, float right, float bottom)
    {
        // The negated size tests also reject NaN, so the slot stays unwanted for this turn.
        if (!float.IsFinite(left) || !float.IsFinite(top) || !float.IsFinite(right)
            || !float.IsFinite(bottom) || !(right - left <= 2560f) || !(bottom - top <= 1440f))
            return false;
        var o = slot * 4;
        _want[o] = left - 4f;
        _want[o + 1] = top - 4f;
        _want[o + 2] = right + 4f;
        _want[o + 3] = bottom + 4f;
        _wanted[slot] = true;
        return true;
    }

    internal bool Drop(int slot)
    {
        _wanted[slot] = false;
        var hadShown = _shown[slot];
        _shown[slot] = false;
        return hadShown;
    }

    internal void Forget()
    {
        Array.Clear(_wanted, 0, _wanted.Length);
        Array.Clear(_shown, 0, _shown.Length);
    }

    internal int Decide()
    {
        var count = 0;
        while (count < _laid.Length)
        {
            var worst = -1;
            var worstOut = 0f;
            for (var slot = 0; slot < _wanted.Length; slot++)
                if (_wanted[slot] && Out(slot) is var o && o > worstOut) { worst = slot; worstOut = o; }
            if (worst < 0) break;
            // After Lay, the lit box sits at least 48 pixels outside the wanted box, so this
            // slot's Out drops to -48 or less and it cannot be picked twice in one Decide.
            Lay(worst);
            _laid[count++] = worst;
        }
        Array.Clear(_wanted, 0, _wanted.Length);
        return count;
    }

    internal int Laid(int index) => _laid[index];

    internal bool Lit(int slot) => _shown[slot];

    internal void Box(int slot, out float left, out float top, out float right, out float bottom)
    {
        var o = slot * 4;
        left = _lit[o];
        top = _lit[o + 1];
        right = _lit[o + 2];
        bottom = _lit[o + 3];
    }

    float Out(int slot)
    {
        // Unshown slots rank above a slot that pokes out by any amount.
        if (!_shown[slot]) return float.MaxValue;
        var o = slot * 4;
        return Math.Max(Math.Max(_lit[o] - _want[o], _lit[o + 1] - _want[o + 1]),
            Math.Max(_want[o + 2] - _lit[o + 2], _want[o + 3] - _lit[o + 3]));
    }

    void Lay(int slot)
    {
        var o = slot * 4;
        // For example, a wanted left of 100 gives floor(52/32)=1, so 32; a wanted right of 200
        // gives ceil(248/32)=8, so 256.
        _lit[o] = MathF.Floor((_want[o] - 48f) / 32f) * 32f;
        _lit[o + 1] = MathF.Floor((_want[o + 1] - 48f) / 32f) * 32f;
        _lit[o + 2] = MathF.Ceiling((_want[o + 2] + 48f) / 32f) * 32f;
        _lit[o + 3] = MathF.Ceiling((_want[o + 3] + 48f) / 32f) * 32f;
        _shown[slot] = true;
    }
}
