namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The frame's ruled lines.
/// </summary>
internal static class VisorLine
{
    /// <summary>
    /// The brow: the straight track the vitals texts ride (VisorVitalsTexts.TrackY), moved down by
    /// shift. A straight line has the same slope at every x and under any shift.
    /// </summary>
    internal static Straight Brow(float shift) => new Straight(VisorVitalsTexts.Lean);

    internal readonly struct Straight
    {
        private readonly float _slope;

        internal Straight(float slope) { _slope = slope; }

        internal float Slope(float x) => _slope;
    }
}
