namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A bend life's state.
/// </summary>
internal enum VisorMenuBendState
{
    Off,
    Bent,
    Faulted
}
