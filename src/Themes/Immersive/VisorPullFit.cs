namespace SYVADEX.Themes.Immersive;

/// <summary>
/// How a pull bar's word fits its room: whole, cut with the ellipsis, or no word at all.
/// </summary>
internal enum VisorPullFit
{
    Whole,
    Cut,
    NoWord
}
