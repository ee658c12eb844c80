namespace SYVADEX.Themes.Hairline;

/// <summary>
/// What HairlineMinimapDialGraphic draws: the filled disc, the ring with its ticks, or the range rings.
/// </summary>
internal enum HairlineDialShape
{
    Disc,
    Dial,
    RangeRings
}
