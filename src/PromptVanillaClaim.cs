using System;

namespace SYVADEX
{
    /// <summary>
    /// The one sequence and leak validation for a singleton's vanilla-stock region. A sibling is
    /// intended and valid; a foreign write while claimed is re-asserted from the current owner.
    /// </summary>
    internal sealed class PromptVanillaClaim<T> where T : class
    {
        private readonly Action<T> _claim;
        private readonly Action<T> _reassert;
        private readonly Action<T> _release;
        private T _target;

        internal PromptVanillaClaim(Action<T> claim, Action<T> reassert, Action<T> release)
        {
            _claim = claim ?? throw new ArgumentNullException(nameof(claim));
            _reassert = reassert ?? throw new ArgumentNullException(nameof(reassert));
            _release = release ?? throw new ArgumentNullException(nameof(release));
        }

        internal T Target => _target;

        /// <summary>
        /// Deactivating or switching target releases the old one first. The same target is
        /// reasserted on every Sync, and a new one is claimed once. With the class constraint, !=
        /// compares references.
        /// </summary>
        internal void Sync(bool active, T target)
        {
            if (_target != null && (!active || target != _target)) Release();
            if (!active || target == null) return;
            if (_target != null)
            {
                _reassert(target);
                return;
            }
            _target = target;
            _claim(target);
        }

        internal void Release()
        {
            T target = _target;
            if (target == null) return;
            // Cleared before the callback, so a re-entrant Release finds nothing to release.
            _target = null;
            _release(target);
        }
    }
}
