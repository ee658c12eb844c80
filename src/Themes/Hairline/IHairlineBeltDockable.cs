namespace SYVADEX.Themes.Hairline;

/// <summary>
/// A belt that HairlineBeltDockRegistry moves into the dock its card offers and back out.
/// </summary>
internal interface IHairlineBeltDockable<TNode> where TNode : class
{
    /// <summary>The card whose dock the belt takes, or null when it has none.</summary>
    TNode Card { get; }

    void DockInto(TNode dock);

    void Undock();
}
