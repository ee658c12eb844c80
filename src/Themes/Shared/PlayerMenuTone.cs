namespace SYVADEX.Themes.Shared
{
    /// <summary>
    /// The tone a stock menu colour plays, from PlayerMenuPalette.Tone. None, the zero value, is
    /// the tone of an element with no colour to read.
    /// </summary>
    internal enum PlayerMenuTone
    {
        None,
        Body,
        White,
        Dim,
        Highlight,
        Accent,
        Danger,
        TitleRule
    }
}
