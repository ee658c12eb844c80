using System;

namespace SYVADEX;

/// <summary>
/// One optics pair per decal: <see cref="SigmaR"/>/<see cref="SigmaG"/>/<see cref="SigmaB"/>
/// are the per-channel absorption, and the body fields the per-channel body colour.
/// </summary>
internal struct VisorBloodOptics
{
    internal float SigmaR;
    internal float SigmaG;
    internal float SigmaB;

    internal float BodyR;
    internal float BodyG;
    internal float BodyB;

    /// <summary>Builds one optics value from the per-channel fractions.</summary>
    internal VisorBloodOptics(float sigmaR, float sigmaG, float sigmaB,
        float bodyR, float bodyG, float bodyB)
    {
        SigmaR = sigmaR;
        SigmaG = sigmaG;
        SigmaB = sigmaB;
        BodyR = bodyR;
        BodyG = bodyG;
        BodyB = bodyB;
    }
}

/// <summary>
/// The blood stage's two optics modes as a pure mapping from stored colour to
/// absorption and body colour: fixed human optics, or creature optics derived
/// from a tinted entry's drawn colour.
/// </summary>
internal static class VisorBloodColourModel
{
    /// <summary>
    /// Keeps about 69% of each channel's gap to the brightest channel. Example: (1, 0.2, 0.1) is
    /// drawn as (1, 0.448, 0.379).
    /// </summary>
    internal const float DrawnSaturation = 0.6904762f;
    /// <summary>
    /// The floor caps one channel's absorption at -ln(0.02 × 0.86) ≈ 4.06. The 0.86 ceiling keeps
    /// even a full share at -ln 0.86 ≈ 0.151, so no channel's absorption is zero.
    /// </summary>
    internal const float NormalisedFloor = 0.02f;
    internal const float NormalisedCeiling = 0.86f;
    internal const float CreatureSaturation = 1.5f;
    internal const float BodyShareOfHuman = 0.8f;
    private const float Guard = 0.000001f; // division guard only, never a visible difference

    /// <summary>The human optics, where no entry overrides the mode.</summary>
    internal static VisorBloodOptics Human => new VisorBloodOptics(0.55f, 2.6f, 2.9f, 0.3f, 0.012f, 0.01f);

    /// <summary>True when an entry overrides the mode with its own colour.</summary>
    internal static bool IsTinted(float alpha)
    {
        // A NaN or non-positive alpha reads as untinted and gets human optics.
        return alpha > 0f;
    }

    /// <summary>
    /// Creature optics for one stored entry; false, with the human optics, when
    /// the entry carries no tint.
    /// </summary>
    internal static bool TryCreature(float r, float g, float b, float a, out VisorBloodOptics optics)
    {
        if (!IsTinted(a))
        {
            optics = Human;
            return false;
        }
        Drawn(r, g, b, out float drawnR, out float drawnG, out float drawnB);
        optics = Optics(drawnR, drawnG, drawnB);
        return true;
    }

    /// <summary>The colour drawn for one stored entry: sanitised channels pulled toward their maximum by <see cref="DrawnSaturation"/>.</summary>
    internal static void Drawn(float r, float g, float b,
        out float drawnR, out float drawnG, out float drawnB)
    {
        r = Sanitise(r);
        g = Sanitise(g);
        b = Sanitise(b);
        float grey = Math.Max(r, Math.Max(g, b));
        drawnR = grey - (grey - r) * DrawnSaturation;
        drawnG = grey - (grey - g) * DrawnSaturation;
        drawnB = grey - (grey - b) * DrawnSaturation;
    }

    /// <summary>
    /// Creature optics for a drawn colour: absorption from each channel's
    /// normalised share of the brightest channel, scaled to a fixed total, and a
    /// saturated body colour scaled to a share of the human body's peak.
    /// </summary>
    internal static VisorBloodOptics Optics(float drawnR, float drawnG, float drawnB)
    {
        // For pure black, every share is 0 and hits the floor. That gives equal absorption of
        // about 2.017 per channel and a zero body, since the fluorescent channels are all zero.
        float greatest = Math.Max(Math.Max(drawnR, Math.Max(drawnG, drawnB)), Guard);
        float nr = -(float)Math.Log(Normalised(drawnR / greatest));
        float nb = -(float)Math.Log(Normalised(drawnB / greatest));
        float ng = -(float)Math.Log(Normalised(drawnG / greatest));
        // The sum is at least 3 × 0.151, so the division is always finite. Absorption totals 6.05,
        // matching the human sum 0.55 + 2.6 + 2.9.
        float scale = 6.05f / (nr + ng + nb);
        float luma = 0.2126f * drawnR + 0.7152f * drawnG + 0.0722f * drawnB;
        float fluorescentR = Math.Max(0f, luma + (drawnR - luma) * CreatureSaturation);
        float fluorescentG = Math.Max(0f, luma + (drawnG - luma) * CreatureSaturation);
        float fluorescentB = Math.Max(0f, luma + (drawnB - luma) * CreatureSaturation);
        // Evaluates to the human body's peak 0.3 × 0.8 = 0.24. The brightest fluorescent channel
        // is scaled to exactly that.
        float bodyScale = Math.Max(0.3f, Math.Max(0.012f, 0.01f)) * BodyShareOfHuman
            / Math.Max(Math.Max(fluorescentR, Math.Max(fluorescentG, fluorescentB)), Guard);
        return new VisorBloodOptics(
            nr * scale, ng * scale, nb * scale,
            fluorescentR * bodyScale, fluorescentG * bodyScale, fluorescentB * bodyScale);
    }

    private static float Normalised(float share)
    {
        // Clamps share to [0.02, 1], then scales by 0.86. Example: 0.5 becomes 0.43.
        return (share < NormalisedFloor ? NormalisedFloor : (share > 1f ? 1f : share)) * NormalisedCeiling;
    }

    /// <summary>NaN and non-positive channels are zero; the rest are capped at 1.</summary>
    private static float Sanitise(float channel)
    {
        // NaN is checked explicitly because it fails every comparison and would otherwise be kept
        // by the cap below.
        if (float.IsNaN(channel) || channel <= 0f)
        {
            return 0f;
        }
        return channel < 1f ? channel : 1f;
    }
}
