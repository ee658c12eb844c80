namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A visor block told when the round ends.
/// </summary>
internal interface IVisorRoundEndLife
{
    void EndRound();
}
