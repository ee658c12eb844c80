namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The radar's marker kinds, from the minimap marker names; any other marker is a Dot.
/// </summary>
internal enum VisorRadarMark
{
    Dot,
    Self,
    Teammate,
    Ship,
    EntranceMain,
    EntranceFire,
    Camera,
    Objective,
    Enemy
}
