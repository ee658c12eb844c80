namespace SYVADEX.Themes.Immersive;

/// <summary>
/// What a Cover call did to the owner's light slot.
/// </summary>
internal enum VisorHudLightCover
{
    Unchanged,
    Moved,
    Reused,
    Created
}
