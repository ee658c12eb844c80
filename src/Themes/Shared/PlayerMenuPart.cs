namespace SYVADEX.Themes.Shared
{
    /// <summary>
    /// A menu object's colour rule from PlayerMenuParts.Classify. None, the zero value, leaves the
    /// object stock; Skip is the theme's own chrome.
    /// </summary>
    internal enum PlayerMenuPart
    {
        None,
        Skip,
        Overlay,
        Plate,
        Texture,
        StockBorder,
        PipOutline,
        MarkerOutline,
        FocusRing,
        Header,
        Footer,
        Section,
        Backing,
        Preview,
        Action,
        Marker,
        Track,
        Meter,
        ScrollTrack,
        ScrollHandle,
        HintGlyph,
        RowOutline,
        Rule,
        Underline,
        Glyph,
        Fill,
        Tab,
        Card,
        Pip,
        Metric,
        CloneArt
    }
}
