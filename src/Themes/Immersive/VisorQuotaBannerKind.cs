namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Which quota banner shows: none, the days left, a new quota, or the quota met.
/// </summary>
internal enum VisorQuotaBannerKind
{
    None,
    Days,
    NewQuota,
    Met
}
