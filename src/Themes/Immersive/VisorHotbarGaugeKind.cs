namespace SYVADEX.Themes.Immersive;

/// <summary>
/// What a hotbar slot's gauge shows: nothing, a battery charge, an ammo count or a pull.
/// </summary>
internal enum VisorHotbarGaugeKind
{
    None,
    Charge,
    Ammo,
    Pull
}
