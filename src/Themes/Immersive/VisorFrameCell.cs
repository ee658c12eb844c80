namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// One hotbar cell along the chin: its centre, left and right x, the y of its two bottom
    /// corners and the slope between them.
    /// </summary>
    internal struct VisorFrameCell
    {
        internal float CentreX, Left, Right;
        internal float BottomLeftY, BottomRightY;
        internal float Slope;
    }
}
