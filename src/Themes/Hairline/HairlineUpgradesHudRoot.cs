namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The upgrade HUD roots the theme paints. None is the zero value and is ClassifyRoot's fallback.
/// </summary>
internal enum HairlineUpgradesHudRoot
{
    None,
    Minimap,
    AmmoRow,
    TokenStrip,
    PerkStatus
}
