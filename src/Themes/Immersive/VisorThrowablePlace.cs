namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Where the throwable row is laid: its origin and shear, the icon's ink ends, centre and box,
    /// the text's x, and the count's and key's baselines.
    /// </summary>
    internal struct VisorThrowablePlace
    {
        internal float OriginX, OriginY, Shear;
        internal float InkLeft, InkRight;
        internal float IconX, IconY, IconBox;
        internal float TextX, CountBaseline, KeyBaseline;
    }
}
