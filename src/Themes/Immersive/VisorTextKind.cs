namespace SYVADEX.Themes.Immersive;

/// <summary>
/// How a label's text is set: Fixed text is written once and never retyped.
/// </summary>
internal enum VisorTextKind
{
    Fixed
}
