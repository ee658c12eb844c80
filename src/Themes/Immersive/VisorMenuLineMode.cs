namespace SYVADEX.Themes.Immersive;

/// <summary>
/// How a menu line graphic draws: an outline, one rule, a bar, corner brackets, or the focus ring.
/// </summary>
internal enum VisorMenuLineMode
{
    Outline,
    Rule,
    Bar,
    Brackets,
    Focus
}
