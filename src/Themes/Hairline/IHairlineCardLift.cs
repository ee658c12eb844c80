namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The contract card's CanvasGroup changes: re-applied on refresh and given back on release.
/// </summary>
internal interface IHairlineCardLift
{
    void Reapply();

    void Release();
}
