namespace SYVADEX.Themes.Shared
{
    /// <summary>
    /// The tier zone's rule kinds from PlayerMenuParts.TierLineOf. None is the zero value.
    /// </summary>
    internal enum PlayerMenuLine
    {
        None,
        TierTop,
        TierRail
    }
}
