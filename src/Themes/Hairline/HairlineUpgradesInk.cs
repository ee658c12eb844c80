namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The inks of the upgrade HUD and player menu, turned into colours by
/// HairlineUpgradesHudChrome.InkColor. Ink is the zero value.
/// </summary>
internal enum HairlineUpgradesInk
{
    Ink,
    InkDim,
    MenuDim,
    Accent,
    Danger,
    Plate,
    Grid
}
