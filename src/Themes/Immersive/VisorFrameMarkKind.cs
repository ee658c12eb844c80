namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The compass strip's marks: minor ticks, major ticks every 15°, and the cardinal ticks every
/// 45°, which carry the heading letters (N, NE, ...): Letter is the same kind as Cardinal.
/// </summary>
internal enum VisorFrameMarkKind
{
    Minor,
    Major,
    Cardinal,
    Letter = Cardinal
}
