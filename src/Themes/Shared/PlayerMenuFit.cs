namespace SYVADEX.Themes.Shared
{
    /// <summary>
    /// How a menu text is brought back into its box. The order rises with severity, which
    /// PlayerMenuFitRule.Worse relies on. None is Keep: no fit applied, the zero value.
    /// </summary>
    internal enum PlayerMenuFit
    {
        Keep,
        DropSpacing,
        AutoSize,
        None = Keep
    }
}
