namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A piece the visor menu added to the stock menu, removed when the menu goes back to stock.
/// </summary>
internal interface IVisorMenuChrome
{
    void Remove();
}
