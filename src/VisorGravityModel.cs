using System;

namespace SYVADEX;

/// <summary>
/// Pure math for the rim's sheen direction: the gravity vector projected onto the screen
/// plane. No Unity types.
/// </summary>
internal static class VisorGravityModel
{
    /// <summary>
    /// Below this screen-plane length the direction blends back to straight down.
    /// </summary>
    internal const float BlendBelow = 0.3f;

    private const float MinLength = 1e-5f;
    private const float MinBlendedLength = 1e-4f;

    /// <summary>
    /// Falls back to straight down (0, -1) for lengths at or below 1e-5 or NaN. Under 0.3 the
    /// direction blends toward down, e.g. length 0.15 goes halfway.
    /// </summary>
    internal static void Project(float downDotRight, float downDotUp, out float x, out float y)
    {
        x = 0f;
        y = -1f;
        float length = MathF.Sqrt(downDotRight * downDotRight + downDotUp * downDotUp);
        if (!(length > MinLength))
            return;
        float dirX = downDotRight / length;
        float dirY = downDotUp / length;
        if (length < BlendBelow)
        {
            float t = length / BlendBelow;
            dirX = Lerp(0f, dirX, t);
            dirY = Lerp(-1f, dirY, t);
            float n = MathF.Sqrt(dirX * dirX + dirY * dirY);
            // If the blend cancels out, as straight up at half blend does, the result stays
            // straight down.
            if (!(n > MinBlendedLength))
                return;
            dirX /= n;
            dirY /= n;
        }
        x = dirX;
        y = dirY;
    }

    private static float Lerp(float from, float to, float t)
    {
        return from + (to - from) * t;
    }
}
