namespace SYVADEX.Themes.Immersive
{
    /// <summary> The tip sheet's glyph cells. The values index VisorTipSheet's rects, whose first (0) is the white texel. </summary>
    internal enum VisorTipCell
    {
        Keycap = 1,
        MouseL,
        MouseR,
        MouseM,
        Ring,
        Stick,
        DpadUp,
        DpadDown,
        DpadLeft,
        DpadRight,
        Trig,
        Pill
    }
}
