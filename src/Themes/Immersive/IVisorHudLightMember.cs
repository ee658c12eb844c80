namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A block the HUD light hands itself to; null when the light goes.
/// </summary>
internal interface IVisorHudLightMember
{
    void UseLight(VisorHudLight light);
}
