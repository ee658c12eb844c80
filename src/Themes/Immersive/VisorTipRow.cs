namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// One laid row of the tip column, counted up from the bottom row: its label and the label's
    /// measured width, and its key picture when it has one.
    /// </summary>
    internal struct VisorTipRow
    {
        internal int FromBottom;
        internal VisorTipText Label;
        internal float LabelWidth;
        internal bool HasPicture;
        internal VisorTipPicture Picture;
    }
}
