namespace SYVADEX.Themes.Immersive;

/// <summary>
/// How one kind of radar contact is stroked: its size, stroke width, level, and whether it
/// prints in the warning ink.
/// </summary>
internal readonly struct VisorRadarMarkStyle {
    internal readonly float Size, Stroke, Level;
    internal readonly bool Warning;
    internal VisorRadarMarkStyle(float size, float stroke, float level, bool warning) {
        Size = size; Stroke = stroke; Level = level; Warning = warning;
    }
}
