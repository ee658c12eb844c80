namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The ink a quota text or rule prints in.
/// </summary>
internal enum VisorQuotaInk
{
    Frame,
    Warning
}
