using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SYVADEX
{
    /// <summary>
    /// The per-object claim ledger behind the stock HUD seam. It keeps one group for the hotbar
    /// slot column and one for the utility row. Each group tracks many objects at once, so both
    /// rows can be owned at the same time.
    ///
    /// The patch delegates do the actual StockHUD work. This type contains none, which keeps it
    /// testable without StockHUD, Harmony, or UnityEngine's native object layer.
    /// </summary>
    internal sealed class HotbarStockClaims<T> where T : class
    {
        private readonly Action<T> _suppress;
        private readonly Action<T> _release;
        private readonly Action<object[], Action> _handBack;

        private readonly ClaimGroup _main; // hotbar slot column
        private readonly ClaimGroup _utility; // utility row

        /// <summary>
        /// suppress and release are required. handBack defaults to StockHudHandback.HandBack, which
        /// receives the held objects and the group's restore callback.
        /// </summary>
        public HotbarStockClaims(Action<T> suppress, Action<T> release, Action<object[], Action> handBack = null)
        {
            if (suppress == null) throw new ArgumentNullException("suppress");
            if (release == null) throw new ArgumentNullException("release");
            _suppress = suppress;
            _release = release;
            _handBack = handBack ?? StockHudHandback.HandBack;
            _main = new ClaimGroup(release);
            _utility = new ClaimGroup(release);
        }

        public int MainClaimCount
        {
            get { return _main.Held.Count; }
        }

        public int UtilityClaimCount
        {
            get { return _utility.Held.Count; }
        }

        /// <summary>
        /// Reconcile both groups against one enumeration: an owned group claims what is present,
        /// an unowned group hands everything back.
        /// </summary>
        public void Sync(bool hotbarOwned, bool utilityOwned, IHotbarStockObjects<T> objects)
        {
            if (hotbarOwned)
            {
                Claim(_main, objects, true);
            }
            else
            {
                HandBack(_main);
            }
            if (utilityOwned)
            {
                Claim(_utility, objects, false);
            }
            else
            {
                HandBack(_utility);
            }
        }

        public void ReleaseAll()
        {
            HandBack(_main);
            HandBack(_utility);
        }

        private void Claim(ClaimGroup group, IHotbarStockObjects<T> objects, bool main)
        {
            // Each pass gets a fresh stamp, so any held object still carrying an older stamp after
            // the loop was not present this pass. Only inequality with the previous pass matters,
            // so wrapping past int.MaxValue does no harm.
            int stamp = ++group.Stamp;

            // Claim every element present this frame.
            int n = main ? objects.MainCount : objects.UtilityCount;
            for (int i = 0; i < n; i++)
            {
                T obj = main ? objects.GetMain(i) : objects.GetUtility(i);
                // Null entries are never suppressed or held.
                if (obj == null) continue;

                int seen;
                if (group.Stamps.TryGetValue(obj, out seen))
                {
                    // Already claimed, so already suppressed: only refresh its stamp.
                    if (seen != stamp) group.Stamps[obj] = stamp;
                    continue;
                }
                // Suppress runs before the object is recorded. If it throws, the object is never
                // held and so is never released.
                _suppress(obj);
                group.Held.Add(obj);
                group.Stamps.Add(obj, stamp);
            }

            // Release everything this frame did not vouch for.
            List<T> held = group.Held;
            // Walking backwards lets the swap-remove below take the last element, which has
            // already been checked. Held therefore loses its order.
            for (int i = held.Count - 1; i >= 0; i--)
            {
                T obj = held[i];
                // Every held object has a stamp entry, so this indexer cannot throw.
                if (group.Stamps[obj] == stamp) continue;
                group.Stamps.Remove(obj);
                held[i] = held[held.Count - 1];
                held.RemoveAt(held.Count - 1);
                _release(obj);
            }
        }

        private void HandBack(ClaimGroup group)
        {
            List<T> held = group.Held;
            int count = held.Count;
            if (count == 0) return;

            // The array is reused across hand-backs of the same size.
            if (group.HandedBack.Length != count) group.HandedBack = new object[count];
            for (int i = 0; i < count; i++) group.HandedBack[i] = held[i];

            // The ledger is emptied before the hand-back runs, so the group reads as unclaimed
            // while it runs.
            held.Clear();
            group.Stamps.Clear();
            // Pending lets Restore run only once: whichever of the hand-back callback or the
            // finally calls it first releases, and the second call sees zero.
            group.Pending = count;

            // The restore runs whether or not the hand-back throws.
            try
            {
                _handBack(group.HandedBack, group.Restore);
            }
            finally
            {
                group.Restore();
                // A handed-back object does not stay claimed, so it must not stay rooted here.
                Array.Clear(group.HandedBack, 0, count);
            }
        }

        /// <summary>
        /// One row's claims. Held and Stamps always list the same objects. HandedBack and Pending
        /// carry a hand-back until Restore releases it.
        /// </summary>
        private sealed class ClaimGroup
        {
            internal readonly System.Action Restore;
            internal readonly List<T> Held = new List<T>();
            /// <summary>
            /// Reference identity keeps an overridden Equals or GetHashCode on T from merging two
            /// objects or moving one's entry.
            /// </summary>
            internal readonly Dictionary<T, int> Stamps = new Dictionary<T, int>(ReferenceComparer.Instance);
            internal object[] HandedBack = Array.Empty<object>();
            internal int Stamp;
            internal int Pending;
            private readonly Action<T> _release;

            internal ClaimGroup(Action<T> release)
            {
                _release = release;
                // Restore is built once, so each hand-back passes the same delegate instead of
                // allocating a new one.
                Restore = ReleasePending;
            }

            private void ReleasePending()
            {
                int count = Pending;
                Pending = 0;
                for (int i = 0; i < count; i++)
                    _release((T)HandedBack[i]);
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<T>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
