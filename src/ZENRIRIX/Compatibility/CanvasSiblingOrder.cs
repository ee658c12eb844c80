using UnityEngine;

namespace ZENRIRIX.Compatibility
{
    /// <summary>
    /// Minimal-move sibling ordering for UI root nodes: a node is moved only when it is not
    /// already in the wanted slot.
    /// </summary>
    internal static class CanvasSiblingOrder
    {
        // Leave the node exactly one sibling slot before the anchor. A node that is already there
        // is not moved.
        internal static void PlaceBelow(Transform node, Transform anchor)
        {
            var anchorIndex = anchor.GetSiblingIndex();
            var nodeIndex = node.GetSiblingIndex();
            if (nodeIndex != anchorIndex - 1)
            {
                // SetSiblingIndex takes the node out first, so an earlier node lands at
                // anchorIndex - 1 and a later one at anchorIndex. Example: anchor 5, node 2 -> 4;
                // node 8 -> 5, and the anchor shifts to 6.
                node.SetSiblingIndex(nodeIndex < anchorIndex ? anchorIndex - 1 : anchorIndex);
            }
        }

        // Leave the node directly after the anchor.
        internal static void PlaceAbove(Transform node, Transform anchor)
        {
            var anchorIndex = anchor.GetSiblingIndex();
            var nodeIndex = node.GetSiblingIndex();
            if (nodeIndex != anchorIndex + 1)
            {
                // The same shift applies here. Anchor 5, node 2 -> 5 with the anchor moving to 4;
                // node 8 -> 6.
                node.SetSiblingIndex(nodeIndex < anchorIndex ? anchorIndex : anchorIndex + 1);
            }
        }

        // A node that is already last among its siblings is left where it is rather than moved
        // needlessly.
        internal static void PlaceLast(Transform node)
        {
            var parent = node.parent;
            if (parent != null && node.GetSiblingIndex() != parent.childCount - 1)
            {
                node.SetAsLastSibling();
            }
        }
    }
}
