namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// A hotbar end cap: its side (-1 left, 1 right), foot point, tick top and the cells' scale.
    /// </summary>
    internal struct VisorFrameCap
    {
        internal float Side;
        internal float X, Y, TickTop;
        internal float Scale;
    }
}
