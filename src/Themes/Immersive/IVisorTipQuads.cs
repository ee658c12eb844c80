namespace SYVADEX.Themes.Immersive
{
    /// <summary> A source of textured tip quads for the sheet graphic. </summary>
    internal interface IVisorTipQuads
    {
        int QuadCount { get; }
    }
}
