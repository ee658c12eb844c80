namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Where one hotbar slot's bar is laid: its origin and shear, left and right ends and ink
/// right, the number's x and baseline, the row's top, how the pull word fits, and the low
/// mark's place when it is marked.
/// </summary>
internal struct VisorHotbarBarPlace
{
    internal float OriginX, OriginY, Shear;
    internal float Left, Right, InkRight;
    internal float NumberX, Baseline, Top;
    internal VisorPullFit Fit;
    internal bool Marked;
    internal float MarkX, MarkY;
}
