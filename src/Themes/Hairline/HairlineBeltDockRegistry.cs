using System.Collections.Generic;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Pairs cards with the docks they offer and moves the joined belts in and out of them, without Unity.
/// </summary>
internal sealed class HairlineBeltDockRegistry<TNode> where TNode : class
{
    /// <summary>
    /// These are parallel lists, so _cards[i] offers _docks[i]. Each card appears at most once,
    /// matched by reference.
    /// </summary>
    private readonly List<TNode> _cards = new List<TNode>();
    private readonly List<TNode> _docks = new List<TNode>();
    private readonly List<IHairlineBeltDockable<TNode>> _belts = new List<IHairlineBeltDockable<TNode>>();

    internal TNode DockFor(TNode card)
    {
        int index = IndexOf(card);
        return index < 0 ? null : _docks[index];
    }

    internal void Offer(TNode card, TNode dock)
    {
        if (card == null || dock == null) return;
        int index = IndexOf(card);
        if (index >= 0)
        {
            // On a class-constrained generic, == compares references, not Unity's overloaded
            // null-aware equality.
            if (_docks[index] == dock) return; // Already offered here.

            // Belts leave the old dock before any of them docks into the new one.
            Withdraw(card);
        }

        _cards.Add(card);
        _docks.Add(dock);
        for (int i = 0; i < _belts.Count; i++)
            if (ReferenceEquals(_belts[i].Card, card))
                _belts[i].DockInto(dock);
    }

    internal void Withdraw(TNode card)
    {
        int index = IndexOf(card);
        if (index < 0) return; // Never offered, or already withdrawn — idempotent.

        _cards.RemoveAt(index);
        _docks.RemoveAt(index);
        // After the removal: a belt's hand-back must find no dock, or it would pick this
        // card straight back up on its way out.
        for (int i = 0; i < _belts.Count; i++)
            if (ReferenceEquals(_belts[i].Card, card))
                _belts[i].Undock();
    }

    internal void Join(IHairlineBeltDockable<TNode> belt)
    {
        if (belt == null) return;
        // Joining twice adds the belt only once, but it still docks into the card's dock if one is
        // offered.
        if (!_belts.Contains(belt)) _belts.Add(belt);

        TNode dock = DockFor(belt.Card);
        if (dock != null) belt.DockInto(dock);
    }

    internal void Leave(IHairlineBeltDockable<TNode> belt)
    {
        // Leaving does not undock the belt.
        _belts.Remove(belt);
    }

    private int IndexOf(TNode card)
    {
        if (card == null) return -1;
        for (int i = 0; i < _cards.Count; i++)
            if (ReferenceEquals(_cards[i], card)) return i;
        return -1;
    }
}
