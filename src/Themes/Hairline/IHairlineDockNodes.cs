namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The node tree operations HairlineBeltPlacement needs, so it runs without Unity.
/// </summary>
internal interface IHairlineDockNodes<TNode> where TNode : class
{
    TNode ParentOf(TNode node);

    int SiblingIndexOf(TNode node);

    int ChildCountOf(TNode node);

    /// <summary>False once the node has been destroyed.</summary>
    bool Alive(TNode node);

    void SetParent(TNode node, TNode parent);

    void SetSiblingIndex(TNode node, int index);
}
