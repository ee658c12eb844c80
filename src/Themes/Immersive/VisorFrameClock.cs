namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// The clock's place at the strip's right end: the text's right and left, the sun icon's
    /// centre, where the compass marks stop (StartX), the slope and the text's top.
    /// </summary>
    internal struct VisorFrameClock
    {
        internal float Right, TextLeft, TextTop;
        internal float SunX, SunY;
        internal float StartX;
        internal float Slope;
    }
}
