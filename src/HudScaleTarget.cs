using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// One transform whose local scale is held at its authored scale times a factor on X
    /// and Y. The authored scale is read when the transform is first taken, so restoring
    /// is exact from any factor. If something else rewrites the scale, the target lets go
    /// and yields that transform until it is reclaimed, replaced or the factor changes.
    /// </summary>
    internal sealed class HudScaleTarget
    {
        private Transform _instance;
        private Vector3 _authored;
        private Vector3 _written;
        private float _scale = 1f;
        private Transform _yielded;
        private float _yieldedScale = 1f;

        internal bool Holds { get { return _instance is not null; } }

        internal float Scale { get { return Holds ? _scale : 1f; } }

        internal Transform Instance { get { return _instance; } }

        /// <summary>
        /// Whether the held transform, at this factor, no longer carries the scale this
        /// target wrote.
        /// </summary>
        internal bool TakenOverAt(float scale)
        {
            // A destroyed held transform does not count as a takeover. Only the same factor is
            // compared, because a factor change rewrites the scale itself.
            return Holds
                && _instance != null
                && _scale == scale
                && !Same(_instance.localScale, _written);
        }

        /// <returns>How many scale writes this pass issued.</returns>
        internal int Apply(Transform transform, float scale)
        {
            // Holds tests the reference, but the Unity check catches a destroyed transform.
            // Dropping it lets Holds turn false and nothing is written to it.
            if (Holds && _instance == null) { _instance = null; }

            // A write of ours no longer on the transform: let go, and yield it while the
            // factor is unchanged.
            if (Holds && !Same(_instance.localScale, _written))
            {
                Transform held = _instance;
                float was = _scale;
                Forget();
                // The transform is yielded only while the factor is unchanged. A new factor takes
                // it again.
                if (scale == was) { _yielded = held; _yieldedScale = was; }
            }

            // A yield ends when the yielded transform is destroyed, the factor changes or a different
            // one is reported.
            if (_yielded is not null && (_yielded == null || scale != _yieldedScale
                || (transform != null && !ReferenceEquals(transform, _yielded))))
            {
                _yielded = null;
            }

            int writes = 0;
            // Moving to another transform restores the old one first, and so does returning to 1.
            if (Holds && (scale == 1f
                || (transform != null && !ReferenceEquals(transform, _instance))))
            {
                writes += Restore();
            }

            if (scale == 1f || transform == null || ReferenceEquals(transform, _yielded)) { return writes; }

            if (!Holds)
            {
                _instance = transform;
                _authored = transform.localScale;
            }

            _scale = scale;
            // Z keeps its authored value. Example: authored (1,1,1) at 0.8 writes (0.8,0.8,1).
            _written = new Vector3(_authored.x * scale, _authored.y * scale, _authored.z);

            // Write only on a change.
            if (Same(transform.localScale, _written)) { return writes; }

            transform.localScale = _written;
            return writes + 1;
        }

        internal int Restore()
        {
            Transform instance = _instance;
            Forget();
            _yielded = null;
            // If the transform no longer carries this target's write, the other writer's value is
            // left in place. Nothing is written when the written and authored scales match.
            if (instance == null || !Same(instance.localScale, _written)
                || Same(_written, _authored)) { return 0; }

            instance.localScale = _authored;
            return 1;
        }

        internal void Reclaim()
        {
            _yielded = null;
        }

        private void Forget()
        {
            _instance = null;
            _scale = 1f;
        }

        private static bool Same(Vector3 a, Vector3 b)
        {
            // Exact comparison works because only exact written values are compared back.
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }
    }
}
