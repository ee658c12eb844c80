namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The player menu's inks. None and Stock leave the stock colour; Hidden and Clear draw nothing.
/// </summary>
internal enum VisorMenuInkKind
{
    None,
    Stock,
    Hidden,
    Clear,
    Frame,
    Accent,
    Warning,
    Plate,
    PlateWash
}
