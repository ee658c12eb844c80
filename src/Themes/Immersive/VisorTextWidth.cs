namespace SYVADEX.Themes.Immersive
{
    /// <summary> Measures how wide a text prints in a style, in frame units. </summary>
    internal delegate float VisorTextWidth(string text, in VisorText style);
}
