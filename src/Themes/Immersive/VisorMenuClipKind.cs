namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A bend clip: none (everything passes), a rectangle, or empty (nothing passes).
/// </summary>
internal enum VisorMenuClipKind
{
    None,
    Rect,
    Empty
}
