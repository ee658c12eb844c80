namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The moon card on the glass: its layer alpha follows the stock card layer.
/// </summary>
internal interface IVisorMoonCardView
{
    void SetLayerAlpha(float alpha);
}
