namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Unknown is the zero value and is ClassifyMinimapChild's fallback.
/// </summary>
internal enum HairlineMinimapPart
{
    Unknown,
    StockChrome,
    Radar,
    TacticalMarkers,
    NavigationMarkers,
    BootLine
}
