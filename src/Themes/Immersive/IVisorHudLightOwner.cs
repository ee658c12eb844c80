namespace SYVADEX.Themes.Immersive;

/// <summary>
/// An owner of light cover whose painted alpha the cover follows.
/// </summary>
internal interface IVisorHudLightOwner
{
    float LightAlpha { get; }
}
