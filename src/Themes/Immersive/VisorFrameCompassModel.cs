/*
 * Pure static geometry and state rules for the visor clock and compass: mark building, heading
 * conversion, the alpha split between strip and clock, font sizing from cap metrics, and the
 * bounding boxes used for overlays and pulses. Everything works from arguments and
 * VisorFrameLayout or VisorFrameRim queries and keeps no state, so the attachment can call it at
 * any time.
 */
using System;

namespace SYVADEX.Themes.Immersive;

internal static class VisorFrameCompassModel
{
    /// <summary>
    /// Side length of the square sun icon; the clock bounds use half of it (16) around the icon
    /// centre.
    /// </summary>
    internal const float SunBox = 32f;
    /// <summary>
    /// Cap height as a fraction of font size, used when the font's own metrics are unusable.
    /// </summary>
    internal const float CapRatio = 0.7f;

    internal static int Marks(bool compassShown, float headingDegrees, float clockStartX,
        VisorFrameMark[] buffer)
    {
        return compassShown
            ? VisorFrameLayout.BuildMarks(headingDegrees, clockStartX, buffer)
            : 0;
    }

    internal static float HeadingOf(float uv)
    {
        return uv * 360f;
    }

    internal static bool Landed(bool doorsEnabled, bool shipLeaving, bool inShipPhase)
    {
        return doorsEnabled && !shipLeaving && !inShipPhase;
    }

    internal static bool StripShown(bool landed, bool hidesCompass)
    {
        return landed && !hidesCompass;
    }

    internal static float StripAlpha(bool stripShown, float compassAlpha)
    {
        return stripShown ? compassAlpha : 0f;
    }

    internal static float ClockAlpha(bool clockVisible, float clockAlpha)
    {
        return clockVisible ? clockAlpha : 0f;
    }

    internal static float GroupAlpha(bool clockVisible, float clockAlpha, float stripAlpha)
    {
        // The group shows at the larger of the two alphas so that neither part's share exceeds 1.
        return Math.Max(stripAlpha, ClockAlpha(clockVisible, clockAlpha));
    }

    internal static float Share(float alpha, float groupAlpha)
    {
        // Zero group alpha gives 0 rather than dividing by zero.
        return groupAlpha > 0f ? alpha / groupAlpha : 0f;
    }

    // NaN or a zero metric degrades to the default ratio rather than sizing to nothing.
    internal static float FontSizeForCap(float cap, float capLine, float pointSize, float faceScale)
    {
        // For example, a cap of 14 with capLine 0.7, point size 1 and face scale 1 gives ratio 0.7
        // and a font size of 20.
        var ratio = capLine > 0f && pointSize > 0f && faceScale > 0f
            ? capLine / pointSize * faceScale
            : CapRatio;
        return cap / ratio;
    }

    internal static void Bounds(float margin, out float left, out float top, out float right,
        out float bottom)
    {
        // Seeds the vertical extremes at the left end, then folds in each rim sample and the right
        // end.
        var highest = VisorFrameLayout.CompassBaseY(653f);
        var lowest = highest;
        for (var i = 0; i < 64; i++)
            Extend(VisorFrameRim.SampleX(i), ref highest, ref lowest);
        Extend(1907f, ref highest, ref lowest);

        var dog = 15f + Math.Max(23f, 27.5f);
        var diagonal = 45.845f + Math.Max(1.155f, 0.5f);

        left = 653f - margin;
        right = 1907f + margin;
        top = highest - 2.1f - margin;
        // The band below the lowest baseline point is the largest of 37, 42.5 and 47, so it is 47,
        // the lower rail's offset plus half its 2.31 width; the top allows 2.1, half the main
        // rail's width.
        bottom = lowest + Math.Max(Math.Max(37f, dog), diagonal) + margin;
    }

    // Absent parts contribute nothing, not the identity rectangle at the origin.
    internal static bool DrawnBounds(bool stripShows, bool clockShows, in VisorFrameClock clock,
        float margin, out float left, out float top, out float right, out float bottom)
    {
        left = top = right = bottom = 0f;
        if (stripShows) Bounds(margin, out left, out top, out right, out bottom);
        if (clockShows)
        {
            ClockBounds(in clock, margin, out var aLeft, out var aTop, out var aRight, out var aBottom);
            left = stripShows ? Math.Min(left, aLeft) : aLeft;
            top = stripShows ? Math.Min(top, aTop) : aTop;
            right = stripShows ? Math.Max(right, aRight) : aRight;
            bottom = stripShows ? Math.Max(bottom, aBottom) : aBottom;
        }

        return stripShows || clockShows;
    }

    internal static void ClockBounds(in VisorFrameClock clock, float margin,
        out float left, out float top, out float right, out float bottom)
    {
        // Half the rise of the slope across the span from the icon's left edge to the right edge;
        // slope 0.1, Right 1000 and SunX 800 give 0.1 × 216 / 2 = 10.8.
        var drift = Math.Abs(clock.Slope) * (clock.Right - clock.SunX + SunBox / 2f)
            / 2f;
        left = clock.SunX - SunBox / 2f - margin;
        right = clock.Right + margin;
        // The text's own baseline or the icon's, whichever stands higher after the drift.
        top = Math.Min(clock.TextTop, clock.SunY - SunBox / 2f) - drift
            - margin;
        bottom = Math.Max(
            clock.TextTop + 23f,
            clock.SunY + SunBox / 2f) + drift + margin;
    }

    private static void Extend(float x, ref float highest, ref float lowest)
    {
        // Samples outside the 653 to 1907 rail span do not affect the extremes.
        if (x < 653f || x > 1907f) return;
        var y = VisorFrameLayout.CompassBaseY(x);
        highest = Math.Min(highest, y);
        lowest = Math.Max(lowest, y);
    }
}
