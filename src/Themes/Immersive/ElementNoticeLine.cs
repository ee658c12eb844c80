using System;

namespace SYVADEX.Themes.Immersive;

/// <summary>Where the pickup and notice lines stand: measured widths centred on the compass
/// point, on a baseline a fixed height above the chin contour, with a lean fitted to the
/// line's two ends.</summary>
internal static class VisorFrameNoticeModel
{
    private const float DesignPx = 0.922f;

    // Baselines stand this far above the chin contour.
    internal const float PickupAboveChin = 186f;

    internal const float PickupValueCap = 20.31f;
    internal const float PickupValueLevel = 1.0f;
    internal const float PickupNameCap = 16.25f;
    internal const float PickupNameLevel = 0.92f;
    internal const float PickupGap = 16.34f;
    internal const float PickupNameSpacing = 1.626898f;

    // The pickup line's fade and rise.
    internal const float PickupFadeIn = 0.12f;
    internal const float PickupFadeOutAt = 3.0f;
    internal const float PickupFadeOut = 0.4f;
    internal const float PickupRiseStart = 8.13f;
    internal const float PickupRiseSeconds = 0.2f;
    internal const float WarningAboveChin = 227f;
    internal const float WarningCap = 16.25f;
    internal const float WarningSpacing = 1.626898f;
    internal const float WarningLead = 11.93f;
    internal const float WarningTriangleToText = 24.55f;
    internal const float WarningTail = 1.5f;
    internal const float WarningTriangleLift = -0.26f;
    internal const float WarningFadeIn = 0.15f;
    internal const float WarningFadeOut = 0.4f;
    private const string CollectedSuffix = " collected!";

    /// <summary>The chin contour less the margin.</summary>
    internal static float Baseline(float x, float above)
    {
        // Height is subtracted, so y grows downward here: a larger y is lower on screen.
        return VisorFrameRim.ChinY(x) - above;
    }

    /// <summary>One writing line's lean: the middle on the baseline, the slope the chord between
    /// the two ends, and the bend the ends' offset from the middle. A line with no width takes
    /// the chin's own slope and no bend.</summary>
    internal static void Fit(float left, float right, float above,
        out float midX, out float midY, out float slope, out float bend)
    {
        // Example: left 1180, right 1380, ends at y 500 and 520, middle 505: slope 20/200 = 0.1,
        // bend (510-505)/100² = 0.0005.
        midX = (left + right) / 2f;
        midY = Baseline(midX, above);

        float half = (right - left) / 2f;
        // Zero, negative or NaN widths all take this path.
        if (!(half > 0f))
        {
            slope = VisorFrameRim.ChinSlope(midX);
            bend = 0f;
            return;
        }

        float outer = Baseline(left, above);
        float rim = Baseline(right, above);
        float chord = (rim - outer) / (2f * half);
        slope = chord;
        bend = ((outer + rim) / 2f - midY) / (half * half);
    }

    /// <summary>The value and the name centre together on the compass point, with the gap
    /// between them only when both show.</summary>
    internal static void PickupPlace(float valueWidth, float nameWidth,
        out float valueLeft, out float nameLeft)
    {
        // Negative and NaN widths count as absent.
        if (!(valueWidth > 0f))
        {
            valueWidth = 0f;
        }

        if (!(nameWidth > 0f))
        {
            nameWidth = 0f;
        }

        // Example: value 40, name 100 → total 156.34, valueLeft 1201.83, nameLeft 1258.17.
        float gap = valueWidth > 0f && nameWidth > 0f ? PickupGap : 0f;
        valueLeft = 1280f - (valueWidth + gap + nameWidth) / 2f;
        nameLeft = valueLeft + valueWidth + gap;
    }

    /// <summary>The grab's reading, by pickup age: a short fade up from nothing, a hold, and a
    /// fade-down from 3 s after showing.</summary>
    internal static float PickupAlpha(float age)
    {
        // Zero, negative or NaN age reads as unseen.
        if (!(age > 0f))
        {
            return 0f;
        }

        if (age < PickupFadeIn)
        {
            return age / PickupFadeIn;
        }

        // Holds at 1 until 3.0 s, then falls to 0 at 3.4 s.
        return 1f - Clamp01((age - PickupFadeOutAt) / PickupFadeOut);
    }

    /// <summary>The grab's soft rise, by pickup age, eased to settle; 0 from 0.2 s on.</summary>
    internal static float PickupRise(float age)
    {
        // Cubic ease-out: at 0.1 s t = 0.5, so the rise is 8.13 × 0.125 ≈ 1.02. A negative age
        // gives the full 8.13.
        float t = 1f - Clamp01(age / PickupRiseSeconds);
        return PickupRiseStart * t * t * t;
    }

    internal static bool PickupDone(float age)
    {
        return age >= PickupFadeOutAt + PickupFadeOut;
    }

    /// <summary>The held reading, by age on the line and time since release: fade up once, hold
    /// while held, and from release fade to nothing over the pickup's fade-out.</summary>
    internal static float HeldAlpha(float age, float sinceRelease)
    {
        if (!(age > 0f))
        {
            return 0f;
        }

        // A release during the fade-in never lifts the level: at age 0.06 the level is 0.5, and
        // the release fade can only lower it.
        float level = Clamp01(age / PickupFadeIn);
        // Zero or less means not yet released.
        if (!(sinceRelease > 0f))
        {
            return level;
        }

        return Math.Min(level, 1f - Clamp01(sinceRelease / PickupFadeOut));
    }

    /// <summary>"10" → "+10": the stock value's digits behind a plus.</summary>
    internal static string ValueText(string stockValue)
    {
        if (string.IsNullOrEmpty(stockValue))
        {
            return "";
        }

        // Two passes, counting first, so the array is sized exactly. Every non-digit is dropped,
        // so "1,250" becomes "+1250".
        int digits = 0;
        for (int i = 0; i < stockValue.Length; i++)
        {
            if (stockValue[i] >= '0' && stockValue[i] <= '9')
            {
                digits++;
            }
        }

        if (digits == 0)
        {
            return "";
        }

        var composed = new char[digits + 1];
        composed[0] = '+';
        int at = 1;
        for (int i = 0; i < stockValue.Length; i++)
        {
            if (stockValue[i] >= '0' && stockValue[i] <= '9')
            {
                composed[at++] = stockValue[i];
            }
        }

        return new string(composed);
    }

    /// <summary>The stock header without its " collected!" suffix, uppercased.</summary>
    internal static string NameText(string stockHeader)
    {
        if (string.IsNullOrEmpty(stockHeader))
        {
            return "";
        }

        // Ordinal and case-sensitive; only one trailing suffix is removed.
        string text = stockHeader.EndsWith(CollectedSuffix, StringComparison.Ordinal)
            ? stockHeader.Substring(0, stockHeader.Length - CollectedSuffix.Length)
            : stockHeader;
        // Invariant culture, so the uppercasing doesn't vary with the player's locale.
        return text.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Where the warning's triangle stands, with the triangle, text and tail centred
    /// together on the compass point.</summary>
    internal static float WarningOrigin(float textWidth)
    {
        // The triangle and its lead, the text, the tail.
        return 1280f
            - (36.48f + textWidth + WarningTail) / 2f + WarningLead;
    }

    internal static float WarningTextLeft(float textWidth, bool triangle)
    {
        return triangle
            ? WarningOrigin(textWidth) + WarningTriangleToText
            : 1280f - textWidth / 2f;
    }

    internal static float WarningTriangleY(float originX)
    {
        // A larger y is lower, so the negative lift sets the triangle 0.26 below the baseline.
        return Baseline(originX, WarningAboveChin) - WarningTriangleLift;
    }

    internal static float WarningTriangleSlope(float originX)
    {
        return VisorFrameRim.ChinSlope(originX);
    }

    internal static float WarningFadeInAlpha(float age)
    {
        // A negative age clamps to 0.
        return Clamp01(age / WarningFadeIn);
    }

    internal static float WarningFadeOutAlpha(float sinceHide)
    {
        return 1f - Clamp01(sinceHide / WarningFadeOut);
    }

    private static float Clamp01(float value)
    {
        return value < 0f ? 0f : value > 1f ? 1f : value;
    }
}

/// <summary>A fitted line's geometry: where each x lands, for glyph and thickness alike.</summary>
internal readonly struct VisorLineFit
{
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Slope;
    internal readonly float Bend;
    internal readonly float Half;

    private VisorLineFit(float x, float y, float slope, float bend, float half)
    {
        X = x;
        Y = y;
        Slope = slope;
        Bend = bend;
        Half = half;
    }

    internal static VisorLineFit Of(float left, float width, float above)
    {
        VisorFrameNoticeModel.Fit(left, left + width, above,
            out float x, out float y, out float slope, out float bend);
        // Half is 0 for a zero, negative or NaN width.
        return new VisorLineFit(x, y, slope, bend, width > 0f ? width / 2f : 0f);
    }

    internal float YAt(float dx)
    {
        return Y - VisorLabelLean.Offset(dx, -Slope, -Bend);
    }

    /// <summary>The lower of the line's two ends.</summary>
    internal float Lowest
    {
        // Max, because a larger y is lower.
        get { return Math.Max(YAt(-Half), YAt(Half)); }
    }

    /// <summary>The higher of the line's middle and its two ends.</summary>
    internal float Highest
    {
        // The middle counts too, since a bent line can peak between its ends.
        get { return Math.Min(Y, Math.Min(YAt(-Half), YAt(Half))); }
    }
}

/// <summary>The pickup line's state: a timed pickup, or the held item's line, which stays while
/// held, gives way to a showing notice, and fades from release.</summary>
internal sealed class VisorPickupLine
{
    /// <summary>
    /// None, a timed pickup, or the held item's line. The held fields survive a pickup so the line
    /// can return afterwards.
    /// </summary>
    private Entry _entry;
    private float _start;
    private float _fadeFrom;
    private bool _held;
    private bool _releasing;
    private float _releasedAt;
    private bool _noticeShowing;
    private string _heldValue = string.Empty;
    private string _heldName = string.Empty;

    internal string Value { get; private set; } = string.Empty;

    internal string Name { get; private set; } = string.Empty;

    internal bool Active
    {
        get { return _entry != Entry.None; }
    }

    internal bool Shows
    {
        // A held line hides under a showing notice but stays Active.
        get { return _entry == Entry.Pickup || (_entry == Entry.Held && !_noticeShowing); }
    }

    internal void NoticeShowing(bool showing, float now)
    {
        // Every public step settles first, so a finished pickup hands over before the new state is
        // applied.
        Settle(now);
        if (showing == _noticeShowing)
        {
            return;
        }

        _noticeShowing = showing;
        // Only the end of a notice over a held line matters. The line fades in again if still
        // held, or drops if released meanwhile.
        if (showing || _entry != Entry.Held)
        {
            return;
        }

        if (_held)
        {
            Appear(now);
            return;
        }

        _entry = Entry.None;
    }

    internal void Show(string stockValue, string stockHeader, float now)
    {
        Settle(now);
        string value = VisorFrameNoticeModel.ValueText(stockValue);
        string name = VisorFrameNoticeModel.NameText(stockHeader);
        // A pickup with anything to show replaces whatever was there.
        if (value.Length > 0 || name.Length > 0)
        {
            Value = value;
            Name = name;
            _start = now;
            _entry = Entry.Pickup;
            return;
        }

        // An empty pickup leaves a held line alone.
        if (_entry == Entry.Held)
        {
            return;
        }

        Value = string.Empty;
        Name = string.Empty;
        _entry = Entry.None;
        // Otherwise the line clears and falls back to the held item, if any.
        if (_held)
        {
            Appear(now);
        }
    }

    internal void Hold(string value, string words, float now)
    {
        Settle(now);
        _held = true;
        _heldValue = value ?? string.Empty;
        _heldName = words ?? string.Empty;
        // A running pickup keeps the line. The held text is stored so Settle can hand over when
        // the pickup ends.
        if (_entry == Entry.Pickup)
        {
            return;
        }

        if (_entry == Entry.Held)
        {
            // A grab during the release fade picks the fade up from the level it had reached.
            if (_releasing)
            {
                // Back-dates the fade start so HeldAlpha resumes at the current level. At 0.5 that
                // is 0.06 s earlier. Alpha is read before _releasing clears, so the release fade
                // is included.
                _fadeFrom = now - Alpha(now) * VisorFrameNoticeModel.PickupFadeIn;
                _releasing = false;
            }

            Value = _heldValue;
            Name = _heldName;
            return;
        }

        Appear(now);
    }

    internal void Release(float now)
    {
        Settle(now);
        if (!_held)
        {
            return;
        }

        _held = false;
        if (_entry == Entry.Held)
        {
            _releasing = true;
            _releasedAt = now;
        }
    }

    /// <summary>
    /// No fade; a running pickup is left to finish.
    /// </summary>
    internal void ReleaseNow()
    {
        _held = false;
        if (_entry == Entry.Held)
        {
            _entry = Entry.None;
        }
    }

    internal void Clear()
    {
        _entry = Entry.None;
        _held = false;
    }

    internal float Alpha(float now)
    {
        Settle(now);
        if (_entry == Entry.Pickup)
        {
            return VisorFrameNoticeModel.PickupAlpha(now - _start);
        }

        if (_entry != Entry.Held || _noticeShowing)
        {
            return 0f;
        }

        // _fadeFrom, not _start, so a regrab resumes mid-fade while the rise keeps its own clock.
        return VisorFrameNoticeModel.HeldAlpha(now - _fadeFrom, _releasing ? now - _releasedAt : 0f);
    }

    internal float Rise(float now)
    {
        Settle(now);
        // _start is the Appear time for a held line, so the held line also rises in.
        return _entry != Entry.None ? VisorFrameNoticeModel.PickupRise(now - _start) : 0f;
    }

    internal bool Done(float now)
    {
        Settle(now);
        if (_entry == Entry.None)
        {
            return true;
        }

        if (_entry == Entry.Pickup)
        {
            return VisorFrameNoticeModel.PickupDone(now - _start);
        }

        // A held line still held is never done.
        return _releasing && now - _releasedAt >= VisorFrameNoticeModel.PickupFadeOut;
    }

    /// <summary>A pickup that ends while an item is held hands over to the held line at the
    /// moment the pickup finished.</summary>
    private void Settle(float now)
    {
        if (_entry == Entry.Pickup && _held && VisorFrameNoticeModel.PickupDone(now - _start))
        {
            // Appears at the moment the pickup ended, not now, so when settling runs late the held
            // fade-in has already progressed.
            Appear(_start + VisorFrameNoticeModel.PickupFadeOutAt + VisorFrameNoticeModel.PickupFadeOut);
        }
    }

    private void Appear(float at)
    {
        _entry = Entry.Held;
        _start = at;
        _fadeFrom = at;
        _releasing = false;
        Value = _heldValue;
        Name = _heldName;
    }

    private enum Entry
    {
        None = 0,
        Pickup = 1,
        Held = 2,
    }
}
