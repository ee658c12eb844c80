namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// One compass mark: its kind and heading, x on the strip, the strip's baseline and slope
    /// there, and the fade of the strip's tapered ends (1 inside them).
    /// </summary>
    internal struct VisorFrameMark
    {
        internal VisorFrameMarkKind Kind;
        internal int Heading;
        internal float X, BaseY, Slope, Fade;
    }
}
