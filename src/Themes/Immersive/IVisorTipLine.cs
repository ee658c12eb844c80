namespace SYVADEX.Themes.Immersive
{
    /// <summary> A sloped line tips are laid on: its slope, and the text and sprite heights at x. </summary>
    internal interface IVisorTipLine
    {
        float Slope { get; }
        float TextY(float x, float design);
        float SpriteY(float x, float design);
    }
}
