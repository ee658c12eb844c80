namespace SYVADEX.Themes.Immersive;

/// <summary>
/// How a line on the visor's glass bends with the rim: above the eye line it
/// follows the brow, below it the chin, more so the further it is from the eye.
/// </summary>
internal static class VisorGlassBend
{
    /// <summary>The visor's own axis, in Canvas design units.</summary>
    internal const float EyeY = 720f;

    /// <summary>One sample step, in Canvas design units.</summary>
    internal const float Step = 40f;

    const float CentreX = 1280f;

    /// <summary>
    /// The height a line at <paramref name="y"/>, at horizontal
    /// <paramref name="x"/>, takes once it follows the rim.
    /// </summary>
    internal static float Y(float x, float y)
    {
        // Above the eye line the brow's offset is blended in. At y = EyeY the bend is zero, and at
        // y = BrowY(CentreX) the result is BrowY(x). At CentreX the line never moves. This needs
        // the rim's brow and chin at the centre to lie off the eye line.
        if (y < EyeY)
        {
            float start = VisorFrameRim.BrowY(CentreX);
            return y + (EyeY - y) / (EyeY - start) * (VisorFrameRim.BrowY(x) - start);
        }
        float end = VisorFrameRim.ChinY(CentreX);
        return y + (y - EyeY) / (end - EyeY) * (VisorFrameRim.ChinY(x) - end);
    }

    /// <summary>
    /// How steep the bent line is, to first order: how much its height
    /// changes across the width.
    /// </summary>
    internal static float Slope(float x, float y)
    {
        // A central difference over ±Step, so 80 units apart.
        return (Y(x + Step, y) - Y(x - Step, y)) / (2f * Step);
    }

    /// <summary>
    /// How much the bent line is bowed: whether its height bends up or down
    /// from the straight line joining the samples either side.
    /// </summary>
    internal static float Curve(float x, float y)
    {
        // For a height a·x² + b·x + c this returns a, since the second difference is 2a·Step².
        return (Y(x + Step, y) - 2f * Y(x, y) + Y(x - Step, y)) / (2f * Step * Step);
    }
}
