namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The weight reading's ink by load: plain ink, warning ink, and warning ink with the triangle.
/// </summary>
internal enum VisorWeightStep
{
    Ink,
    Warning,
    WarningTriangle
}
