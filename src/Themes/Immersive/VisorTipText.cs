namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// One placed tip text: its words, x and baseline y on a sloped line, the line's slope, and
    /// the cap, spacing, level and alignment it prints with.
    /// </summary>
    internal struct VisorTipText
    {
        internal string Text;
        internal float X, Y, Slope;
        internal float Cap, Spacing, Level;
        internal VisorAlign Align;
    }
}
