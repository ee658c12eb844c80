namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A contract line's mark: none, a check box by state, a branch, or a plain dot.
/// </summary>
internal enum VisorContractMark
{
    None,
    Current,
    Upcoming,
    Done,
    Failed,
    Branch,
    Dot
}
