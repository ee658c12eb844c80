/*
 * Takes over a set of transforms found under a root by slot index, and attaches the shared Hide
 * renderer to each one it accepts. Claim runs once in the constructor and again on every Refresh
 * until Dispose. For each slot it looks the node up again: an unchanged node only has its
 * attachment refreshed, while a changed one has the old attachment disposed and reported to the
 * released callback before the new node is claimed. The node and claim arrays are parallel,
 * indexed by slot, and grow but never shrink.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    internal sealed class VisorStockLeaves : HudSurfaceAttachment
    {
        /// <summary>
        /// Shared by every instance; its predicate always returns true.
        /// </summary>
        private static readonly HudHideOnlyRenderer Hide = new HudHideOnlyRenderer(() => true);

        private readonly Transform _root;
        private readonly Func<Transform, int> _count;
        private readonly Func<Transform, int, Transform> _find;
        private readonly Action<Transform> _released;
        private readonly bool _canvasNodes;
        private bool _disposed;
        /// <summary>
        /// Slot i of _nodes is the transform whose attachment sits in slot i of _claims; an empty
        /// slot holds null in both.
        /// </summary>
        private Transform[] _nodes = Array.Empty<Transform>();
        private HudSurfaceAttachment[] _claims = Array.Empty<HudSurfaceAttachment>();

        /// <summary>
        /// The slot count is the number of paths, and slot i is root.Find(paths[i]). A null paths
        /// array throws before root is checked.
        /// </summary>
        internal VisorStockLeaves(
            Transform root,
            string[] paths)
            : this(root, (paths ?? throw new ArgumentNullException(nameof(paths))).Length,
                (node, i) => node.Find(paths[i]))
        {
        }

        /// <summary>
        /// The count is fixed, there is no release callback, and nodes carrying a Canvas are never
        /// claimed.
        /// </summary>
        internal VisorStockLeaves(
            Transform root,
            int count,
            Func<Transform, int, Transform> find)
            : this(root, _ => count, find, null, false)
        {
        }

        /// <summary>
        /// count is called again on every Claim, so the number of live slots can change between
        /// refreshes; released may be null.
        /// </summary>
        internal VisorStockLeaves(
            Transform root,
            Func<Transform, int> count,
            Func<Transform, int, Transform> find,
            Action<Transform> released,
            bool canvasNodes)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _count = count ?? throw new ArgumentNullException(nameof(count));
            _find = find ?? throw new ArgumentNullException(nameof(find));
            _released = released;
            _canvasNodes = canvasNodes;
            Claim();
        }

        public override void Refresh()
        {
            if (!_disposed) Claim();
        }

        public override void Dispose()
        {
            // Dispose runs only once; later calls and later Refresh calls do nothing.
            if (_disposed) return;
            _disposed = true;
            for (int i = 0; i < _claims.Length; i++)
            {
                HudSurfaceAttachment claim = _claims[i];
                Transform node = _nodes[i];
                // The slot is cleared before the attachment is disposed, and released receives the
                // node that slot held.
                _claims[i] = null;
                _nodes[i] = null;
                if (claim == null) continue;
                claim.Dispose();
                _released?.Invoke(node);
            }
        }

        private void Claim()
        {
            if (_root == null) return;
            int count = _count(_root);
            // The arrays only grow. When count drops, for example from 4 to 2, slots 2 and 3
            // resolve to null below, so their attachments are disposed and released and the slots
            // stay empty.
            if (count > _nodes.Length)
            {
                Array.Resize(ref _nodes, count);
                Array.Resize(ref _claims, count);
            }
            for (int i = 0; i < _nodes.Length; i++)
            {
                Transform node = i < count ? _find(_root, i) : null;
                // A node the filter rejects is handled as an empty slot, so any earlier claim on
                // it is released.
                if (!Claims(node)) node = null;
                // ReferenceEquals compares identity only, bypassing Unity's overloaded equality;
                // two nulls also match, which leaves an empty slot untouched.
                if (ReferenceEquals(node, _nodes[i]))
                {
                    _claims[i]?.Refresh();
                    continue;
                }

                HudSurfaceAttachment oldClaim = _claims[i];
                _claims[i] = null;
                if (oldClaim != null)
                {
                    oldClaim.Dispose();
                    // Released is called with the previous node, before the slot is overwritten.
                    _released?.Invoke(_nodes[i]);
                }
                _nodes[i] = node;
                if (node != null)
                    _claims[i] = Hide.Attach(node);
            }
        }

        /// <summary>
        /// The root itself is never claimed, and Canvas nodes are claimed only when the constructor
        /// allowed them; the null test uses Unity's equality, so a destroyed transform counts as
        /// null.
        /// </summary>
        private bool Claims(Transform node)
            => node != null && node != _root && (_canvasNodes
                || node.GetComponent<Canvas>() == null);
    }
}
