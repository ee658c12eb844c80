namespace SYVADEX.Themes.Shared
{
    /// <summary>
    /// The selectable card kinds of the player menu, named by their prefixes in PlayerMenuParts.CardOf.
    /// None is the zero value.
    /// </summary>
    internal enum PlayerMenuCard
    {
        None,
        SkillNode,
        UpgradeRow,
        Cosmetic,
        Ownable,
        ThemeRow
    }
}
