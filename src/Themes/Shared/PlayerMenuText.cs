namespace SYVADEX.Themes.Shared
{
    /// <summary>
    /// A menu text's role from PlayerMenuParts.ClassifyText. Label, the zero value, is the fallback.
    /// </summary>
    internal enum PlayerMenuText
    {
        Label,
        Paragraph,
        Hint,
        Action,
        Metric,
        Title,
        Tab
    }
}
