namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A block drawn with the frame's ink; null when the root goes.
/// </summary>
internal interface IVisorInkUser
{
    void UseInk(VisorInk ink);
}
