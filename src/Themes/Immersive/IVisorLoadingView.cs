namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The loading view on the glass: its layer alpha follows the loading cover.
/// </summary>
internal interface IVisorLoadingView
{
    void SetLayerAlpha(float alpha);
}
