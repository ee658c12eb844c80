using System;

namespace SYVADEX;

// Shared retention budget for the translucent visor art the blur feeds on.
// The bright screen area these sources add is measured, and a gain scales them
// down once their mean passes the budget.
internal static class VisorGlareBudget
{
    // Mean retention above which the sources are attenuated.
    internal const float Budget = 0.012f;
    /// <summary>
    /// A full 0-to-1 change in scale takes this long.
    /// </summary>
    internal const float EaseSeconds = 0.5f;
    // Scale used while no measurement is available.
    internal const float FallbackScale = 0.5f;
    // Frames between readbacks.
    internal const int ReadbackInterval = 6;
    // A readback still in flight after this many frames is treated as dead.
    internal const int ReadbackTimeoutFrames = 120;
    internal const int MaxReadbackFailures = 3;
    // Quarter bands name the scale the log line reports.
    internal const int Bands = 4;
    // A margin past a band's edge the scale must cross before a new line is logged.
    internal const float LogMargin = 0.05f;
    /// <summary>
    /// Minimum time between log lines after the first.
    /// </summary>
    internal const float LogQuietSeconds = 2f;

    // Scale for a retention keeping raw unit gain while the settled image is mean.
    // At, or under, the budget there is nothing to attenuate.
    internal static float Scale(float mean)
    {
        // This also returns 1 for NaN, since the comparison is false.
        if (!(mean > Budget))
        {
            return 1f;
        }

        // A mean of 0.024 gives 0.5, bringing the retained mean back to the budget.
        return Budget / mean;
    }

    // First-order ramp towards the target, at most a full step per EaseSeconds.
    internal static float Ease(float current, float target, float deltaTime)
    {
        // A deltaTime of 0.1 allows a step of 0.2. A zero or negative deltaTime leaves the value
        // unchanged.
        float maxStep = deltaTime > 0f ? deltaTime / EaseSeconds : 0f;
        if (current < target)
        {
            return Math.Min(target, current + maxStep);
        }

        return Math.Max(target, current - maxStep);
    }

    // The scale in quarters, so attenuation can be watched moving in 0.25 steps.
    internal static int Band(float scale)
    {
        if (scale >= 1f)
        {
            return Bands;
        }

        // NaN and non-positive scales fall into band 0.
        if (!(scale > 0f))
        {
            return 0;
        }

        return (int)(scale * Bands);
    }

    // A log is due for the first line, and afterwards once the scale has settled
    // on its target, the quiet time has passed, and the scale lies past the
    // margin outside the last logged band.
    internal static bool LogDue(float scale, float target, int loggedBand,
        float secondsSinceLog)
    {
        if (loggedBand < 0)
        {
            return true;
        }

        // The exact comparison holds once settled, because Ease returns the target itself on its
        // final step.
        if (scale != target || !(secondsSinceLog >= LogQuietSeconds))
        {
            return false;
        }

        float lower = loggedBand / (float)Bands;
        float upper = loggedBand >= Bands ? float.PositiveInfinity
            : (loggedBand + 1) / (float)Bands;
        // With band 2 (0.5 to 0.75) logged, a new line needs a scale of 0.45 or less, or 0.8 or
        // more.
        return scale <= lower - LogMargin || scale >= upper + LogMargin;
    }
}
