using System;
using System.Globalization;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Layout and timing of the visor's bottom-left vitals texts: the weight, its
/// warning triangle and the CRITICAL INJURY caption.
/// </summary>
internal static class VisorVitalsTexts
{
    // Rendered-left lean, px/px. Every baseline rides this track.
    internal const float Lean = 0.12454f;
    // Ink-only TMP_Text.preferredWidth.
    internal const float TriangleInkHalfWidth = 8.93f;
    // Halo-included preferred width, measured on the display so the cover can
    // bound the dropout shadow instead of being declared from the panel size.
    internal const float TriangleHaloHalfWidth = 21.54f;
    // Halo-included vertical bound the same way; a 2560x1440 pixel is 1 under px.
    internal const float TriangleHaloTop = -26.19f;
    private const float EdgeReach = 2.2f;
    private const float EdgeFeather = 1f;
    internal const float EdgeClearPx = 1.05f;
    internal const float WeightRight = 544.36f;
    internal const float WeightCap = 14.22f;
    internal const float WeightGap = 0.54f;
    internal const float WeightTriangleLead = 13.02f;
    /// <summary>
    /// Step: below 65 is ink, 65 to 99 is warning, and 100 or more adds the triangle.
    /// </summary>
    internal const int WarningFrom = 65;
    internal const int TriangleFrom = 100;
    internal const float WeightRest = 0.85f;
    internal const float WeightPeak = 1f;
    internal const float WeightPulseSeconds = 0.4f;

    // A moon land reassigns in Update and would otherwise allocate every frame.
    private static string _stockText;
    /// <summary>
    /// Holds the uppercase form of the last stock string, so only a changed weight string
    /// allocates.
    /// </summary>
    private static string _upperText = string.Empty;
    internal static string WeightText(string stock)
    {
        // Empty or null input returns empty without touching the cache.
        if (string.IsNullOrEmpty(stock)) return string.Empty;
        if (string.Equals(stock, _stockText, StringComparison.Ordinal)) return _upperText;
        _stockText = stock;
        _upperText = stock.ToUpper(CultureInfo.InvariantCulture);
        return _upperText;
    }

    internal static float WeightLevel(float sinceChange)
    {
        // !(>= 0) also rejects NaN. From 0.4 s on the level rests at 0.85. At 0.2 s, t = 0.5 gives
        // 0.85 + 0.15*0.25 = 0.8875.
        if (!(sinceChange >= 0f) || sinceChange >= WeightPulseSeconds) return WeightRest;
        float t = 1f - sinceChange / WeightPulseSeconds;
        return WeightRest + (WeightPeak - WeightRest) * t * t;
    }

    internal static float WeightTriangleX(float textWidth)
    {
        // The triangle sits left of the text's left edge. For example, width 50 gives 544.36 - 50
        // - 13.02 = 481.34.
        return WeightRight - textWidth - WeightTriangleLead;
    }

    /// <summary>
    /// With the default shift the track is 0.12454x + 27.8, so IconY at 575.8 is about 99.51.
    /// </summary>
    internal static float TrackY(float x) { return TrackY(x, -22f); }
    internal static float TrackY(float x, float topLineShift) { return Lean * x + 49.8f + topLineShift; }
    internal static float WeightBaselineAt(float x) { return TrackY(x) + 34.554f; }

    internal static VisorWeightStep Step(int pounds)
    {
        if (pounds < TriangleFrom) return pounds >= WarningFrom ? VisorWeightStep.Warning : VisorWeightStep.Ink;
        return VisorWeightStep.WarningTriangle;
    }

    internal const float IconBox = 25.5f;
    internal const float IconX = 575.8f;
    internal static float IconY { get { return TrackY(IconX); } }
    internal const float IconLevel = 0.8f;

    // Mirrors "SpecialHUDGraphics/CriticalInjury/TipLeft1".
    internal const string CaptionText = "CRITICAL INJURY";
    internal const float CaptionX = 169.09f;
    internal const float CaptionCap = 14.22f;
    internal const float CaptionGap = 1.626898f;
    internal const float CaptionTriangleLead = 14.1f;
    internal static float CaptionBaselineAt(float x) { return TrackY(x) + 51.819f; }
    internal static float CaptionTriangleX { get { return CaptionX - CaptionTriangleLead; } }
    internal const float CaptionSeconds = 2f;
    // CRITICAL INJURY holds full red for a second, then fades for the last one.
    internal const float CaptionFullSeconds = 1f;
    internal const float FlickerHalfSeconds = 0.2f;
    internal const float FlickerHigh = 1f;
    internal const float FlickerLow = 0.45f;

    internal static bool CaptionShown(float sinceTrigger)
    {
        return sinceTrigger >= 0f && sinceTrigger < CaptionSeconds;
    }

    internal static float CaptionLevel(float sinceTrigger)
    {
        if (!CaptionShown(sinceTrigger)) return 0f;
        // The flicker alternates every 0.2 s, full on even halves and 0.45 on odd ones. At 1.5 s,
        // half 7 is odd and the fade is 0.5, giving 0.225.
        float flicker = ((int)(sinceTrigger / FlickerHalfSeconds) & 1) == 0
            ? FlickerHigh : FlickerLow;
        float fade = sinceTrigger < CaptionFullSeconds
            ? 1f : (CaptionSeconds - sinceTrigger) / CaptionFullSeconds;
        return flicker * fade;
    }

    /// <summary>
    /// CoverLeft is 169.09 - 14.1 - 21.54 = 133.45. The box spans from the caption triangle's halo
    /// to the weight baseline plus EdgeReach.
    /// </summary>
    internal static float CoverLeft { get { return CaptionTriangleX - TriangleHaloHalfWidth; } }
    internal static float CoverTop { get { return CaptionBaselineAt(CaptionTriangleX) + TriangleHaloTop; } }
    /// <summary>
    /// Used by VisorCaptionRun.Health: health at or above this stops the caption.
    /// </summary>
    internal const int CriticalBelow = 20;

    internal static float CoverRight { get { return 591.75f; } }
    internal static float CoverBottom { get { return WeightBaselineAt(WeightRight) + EdgeReach; } }
}

internal struct VisorWeightPulse
{
    internal bool Running { get; private set; }
    private float _start;

    internal bool Start(bool primed, bool feedbackOn, bool drawn, float now)
    {
        // A pulse needs priming, feedback and a drawn text. Starting again while running restarts
        // the clock.
        if (!primed || !feedbackOn || !drawn) return false;
        _start = now;
        Running = true;
        return true;
    }

    internal float Advance(float now)
    {
        if (!Running) return VisorVitalsTexts.WeightRest;
        float since = now - _start;
        // The call at or past 0.4 s returns the rest level and stops the pulse.
        Running = since < VisorVitalsTexts.WeightPulseSeconds;
        return VisorVitalsTexts.WeightLevel(since);
    }
}

/// <summary>
/// CRITICAL INJURY clock: set on the 20 crossing; health at or above 20 or a
/// heal clears it.
/// </summary>
internal struct VisorCaptionRun
{
    internal bool Running { get; private set; }
    private float _start;

    internal void Trigger(float now)
    {
        // A trigger while running restarts the 2 s clock.
        _start = now;
        Running = true;
    }

    internal void Heal() { Running = false; }

    internal void Health(int hp)
    {
        if (hp >= VisorVitalsTexts.CriticalBelow) Running = false;
    }

    internal float Advance(float now)
    {
        if (!Running) return 0f;
        float since = now - _start;
        // Stops once 2 s have passed; that call returns 0.
        Running = VisorVitalsTexts.CaptionShown(since);
        return VisorVitalsTexts.CaptionLevel(since);
    }
}
