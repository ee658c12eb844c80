namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The compass strip's marks: minor and major ticks, the cardinal ticks and their letters.
/// </summary>
internal enum VisorFrameMarkKind
{
    Minor,
    Major,
    Cardinal,
    Letter
}
