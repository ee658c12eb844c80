namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The edge a menu rule runs along.
/// </summary>
internal enum VisorMenuRuleEdge
{
    None,
    Top,
    Bottom,
    Left,
    Right
}
