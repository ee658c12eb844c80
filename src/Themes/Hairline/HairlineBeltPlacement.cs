using System;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Moves a belt node into a dock and hands it back to the place it stood before.
/// </summary>
internal sealed class HairlineBeltPlacement<TNode> where TNode : class
{
    private readonly IHairlineDockNodes<TNode> _nodes;
    private readonly TNode _belt;
    private readonly Action? _handBackLayout;
    private TNode? _stockParent;
    /// <summary>
    /// This is meaningful only while Dock is non-null.
    /// </summary>
    private int _stockIndex;

    internal HairlineBeltPlacement(IHairlineDockNodes<TNode> nodes, TNode belt, Action? handBackLayout)
    {
        _nodes = nodes;
        _belt = belt;
        _handBackLayout = handBackLayout;
    }

    internal TNode? Dock { get; private set; }

    internal bool MoveInto(TNode? dock)
    {
        // A null dock, or the dock the belt is already in, changes nothing and returns false.
        if (dock == null || ReferenceEquals(dock, Dock)) return false;

        // Only the move out of the stock place records it; dock-to-dock moves keep it.
        if (Dock == null)
        {
            _stockParent = _nodes.ParentOf(_belt);
            _stockIndex = _nodes.SiblingIndexOf(_belt);
        }

        _nodes.SetParent(_belt, dock);
        Dock = dock;
        return true;
    }

    internal bool Return()
    {
        if (Dock == null) return false;

        // Cleared before the layout callback runs. If the callback throws, finally still puts the
        // belt back.
        Dock = null;
        TNode? stockParent = _stockParent;
        _stockParent = null;
        try
        {
            _handBackLayout?.Invoke();
        }
        finally
        {
            // Nothing is reparented if the stock parent or the belt has been destroyed.
            if (stockParent != null && _nodes.Alive(stockParent) && _nodes.Alive(_belt))
            {
                _nodes.SetParent(_belt, stockParent);
                int lastIndex = _nodes.ChildCountOf(stockParent) - 1;
                // The stored index is clamped to the parent's current children. For example, an
                // index of 5 under a parent that now has 3 children gives 2.
                _nodes.SetSiblingIndex(_belt, Math.Min(_stockIndex, lastIndex));
            }
        }

        return true;
    }
}
