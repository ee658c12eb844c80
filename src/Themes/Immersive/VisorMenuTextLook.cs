namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// How one player menu text is drawn: its ink and the ink of its marked part, its spacing
    /// (NaN when none was decided), whether it is upper-cased, and the size its fitting may not
    /// go under.
    /// </summary>
    internal struct VisorMenuTextLook
    {
        internal VisorMenuInk Ink;
        internal VisorMenuInk MarkedInk;
        internal float Spacing;
        internal bool UpperCase;
        internal float FitFloor;
    }
}
