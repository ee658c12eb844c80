namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A block the visor turn-on dims: it applies its last requested alpha again.
/// </summary>
internal interface IVisorTurnOnMember
{
    void ReapplyAlpha();
}
