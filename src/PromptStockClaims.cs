/*
 * Suppresses every non-null element of an owned source array and hands the array back through
 * StockHudHandback when ownership ends or the array changes. A change is judged by reference, so
 * the same array with new contents is not released. _sources is cleared only when the restore
 * delegate runs.
 */
using System;

namespace SYVADEX
{
    // Stock surfaces that are suppressed while owned. Releasing hands the
    // claimed array back through StockHudHandback, which runs the restore.
    internal sealed class PromptStockClaims<T> where T : class
    {
        readonly Action<T> _suppress;
        readonly Action<T> _release;
        readonly Action _restore;
        T[] _sources;

        internal PromptStockClaims(Action<T> suppress, Action<T> release)
        {
            _suppress = suppress ?? throw new ArgumentNullException(nameof(suppress));
            _release = release ?? throw new ArgumentNullException(nameof(release));
            // Made once here and reused for each handback.
            _restore = Restore;
        }

        internal void Sync(bool owned, T[] sources)
        {
            if (!owned || !ReferenceEquals(_sources, sources)) Release();
            if (!owned || sources == null) return;
            _sources = sources;
            // Each owned call suppresses every element again, not only new ones.
            for (int i = 0; i < sources.Length; i++)
                if (sources[i] != null) _suppress(sources[i]);
        }

        internal void Release()
        {
            if (_sources == null) return;
            var claimed = _sources;
            StockHudHandback.HandBack(claimed, _restore);
        }

        void Restore()
        {
            T[] claimed = _sources;
            _sources = null;
            for (int i = 0; i < claimed.Length; i++)
                if (claimed[i] != null) _release(claimed[i]);
        }
    }
}
