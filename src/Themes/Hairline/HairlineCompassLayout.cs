using System;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The compass reading's arithmetic, without Unity.
/// </summary>
internal static class HairlineCompassLayout
{
    internal const float ArtNorthU = 0.2258f;

    /// <summary>
    /// The strip's shift, normalized to about -0.5..0.5.
    /// </summary>
    internal static float ReadingShiftTurns(float compassOffset)
    {
        // A non-finite offset has no shift.
        if (float.IsNaN(compassOffset) || float.IsInfinity(compassOffset)) return 0f;
        // Wraps into [-0.5, 0.5). An offset of 0 gives -0.2742, and 0.5 gives -0.7742, which wraps
        // to 0.2258.
        float shift = ArtNorthU - (compassOffset + 0.5f);
        return shift - (float)Math.Floor(shift + 0.5f);
    }
}
