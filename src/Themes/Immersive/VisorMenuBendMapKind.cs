namespace SYVADEX.Themes.Immersive;

/// <summary>
/// What reading the bend map found: a good map, none yet (empty), a bad one, or no glass to bend on.
/// </summary>
internal enum VisorMenuBendMapKind
{
    Good,
    Empty,
    Invalid,
    Unavailable
}
