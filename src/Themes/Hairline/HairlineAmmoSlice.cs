namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The two slices of the ammo row, left to right: the throwable widget, then the ammo counter.
/// </summary>
internal enum HairlineAmmoSlice
{
    Throwable,
    Ammo
}
