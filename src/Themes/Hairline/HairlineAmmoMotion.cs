/*
 * Remembers the previous ammo sample and turns changes between samples into timed effects: a 0.2 s
 * fade of the low-ammo accent, a 0.15 s flash of the number on each shot, and a 0.15 s fade of
 * each dash emptied by that shot. Feed takes every new state with a timestamp; the query methods
 * take timestamps on the same clock. A change of kind or weapon restarts state without animation,
 * and kind None clears everything.
 */
namespace SYVADEX.Themes.Hairline;

using System;

internal sealed class HairlineAmmoMotion
{
    private bool _hasPrevious;
    private HairlineAmmoKind _kind;
    private int _weapon;
    private int _magazine;
    private int _size;

    private float _lowFrom;
    private float _lowTo;
    private float _lowStart;
    private bool _lowFading;

    private float _flashStart;
    private bool _flashing;

    private float _lastSpent;
    private bool _spending;

    /// <summary>
    /// Time each dash index was emptied, one slot per possible dash; negative infinity means never,
    /// which Fading turns into alpha 0.
    /// </summary>
    private readonly float[] _spentAt = new float[HairlineAmmoLook.MaxDashes];

    internal HairlineAmmoMotion() => Reset();

    internal void Reset()
    {
        _hasPrevious = false;
        _kind = HairlineAmmoKind.None;
        _weapon = 0;
        _magazine = 0;
        _size = 0;
        _lowFrom = 0f;
        _lowTo = 0f;
        _lowFading = false;
        _flashing = false;
        ClearSpent();
    }

    internal void Feed(HairlineAmmoKind kind, int weapon, int magazine, int size, float now)
    {
        if (kind == HairlineAmmoKind.None)
        {
            Reset();
            return;
        }

        // Low is tracked as 0 or 1 and faded between them.
        float low = HairlineAmmoLook.IsLow(kind, magazine, size) ? 1f : 0f;
        // A first sample or a switch of kind or weapon snaps to the new low state, so switching
        // guns never animates.
        if (!_hasPrevious || kind != _kind || weapon != _weapon)
        {
            _lowFrom = low;
            _lowTo = low;
            _lowFading = false;
            _flashing = false;
            ClearSpent();
        }
        else
        {
            if (low != _lowTo)
            {
                // A new fade starts from the current blended value, so a reversal mid-fade does
                // not jump: from 0 to 1, then back after 0.1 s, starts from 0.5.
                _lowFrom = LowAmount(now);
                _lowTo = low;
                _lowStart = now;
                _lowFading = true;
            }

            if (HairlineAmmoLook.IsShot(_hasPrevious, _kind, _weapon, _magazine, kind, weapon, magazine))
            {
                _flashStart = now;
                _flashing = true;
                // Dashes between the new and old lit counts start their spent fade now: going from
                // 10 lit to 8 stamps indexes 8 and 9.
                int before = HairlineAmmoLook.LitDashes(_kind, _magazine, _size);
                int after = HairlineAmmoLook.LitDashes(kind, magazine, size);
                for (int index = after; index < before; index++)
                    _spentAt[index] = now;

                if (after < before)
                {
                    _lastSpent = now;
                    _spending = true;
                }
            }
            else if (magazine > _magazine || size != _size)
            {
                ClearSpent();
            }
        }

        _hasPrevious = true;
        _kind = kind;
        _weapon = weapon;
        _magazine = magazine;
        _size = size;
    }

    internal float LowAmount(float now)
    {
        if (!_lowFading)
            return _lowTo;

        // Linear over LowFadeSeconds, held at the start value before the start and at the target
        // after it: 0.1 s in from 0 to 1 gives 0.5.
        float t = (now - _lowStart) / HairlineAmmoLook.LowFadeSeconds;
        return t >= 1f ? _lowTo : _lowFrom + (_lowTo - _lowFrom) * Math.Max(0f, t);
    }

    internal float FlashAmount(float now)
    {
        if (!_flashing)
            return 0f;

        return Fading(now - _flashStart);
    }

    /// <summary>
    /// The number shows whichever is stronger, the low accent or the shot flash.
    /// </summary>
    internal float NumberAccent(float now) => Math.Max(LowAmount(now), FlashAmount(now));

    internal float LitAccent(float now) => LowAmount(now);

    internal float SpentAlpha(int index, float now)
    {
        if (index < 0 || index >= _spentAt.Length)
            return 0f;

        return Fading(now - _spentAt[index]);
    }

    /// <summary>
    /// Lets the caller stop sampling once every low fade, flash and spent fade has run out.
    /// </summary>
    internal bool IsAnimating(float now)
    {
        if (_lowFading && now - _lowStart < HairlineAmmoLook.LowFadeSeconds)
            return true;

        if (_flashing && now - _flashStart < HairlineAmmoLook.FlashSeconds)
            return true;

        return _spending && now - _lastSpent < HairlineAmmoLook.FlashSeconds;
    }

    /// <summary>
    /// 1 at elapsed 0 falling linearly to 0 at FlashSeconds; negative or later elapsed gives 0.
    /// Elapsed 0.075 s gives 0.5.
    /// </summary>
    private static float Fading(float elapsed)
    {
        float t = elapsed / HairlineAmmoLook.FlashSeconds;
        return t >= 0f && t < 1f ? 1f - t : 0f;
    }

    private void ClearSpent()
    {
        for (int index = 0; index < _spentAt.Length; index++)
            _spentAt[index] = float.NegativeInfinity;

        _spending = false;
    }
}
