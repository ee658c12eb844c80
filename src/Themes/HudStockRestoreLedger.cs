/*
 * Remembers the stock value of each field it rewrites, keyed by target object, string key and
 * value type. Later runs recompute from that stock, and a final restore hands the field back.
 * Apply registers or refreshes an entry and runs it at once; ReapplyAll reruns every entry in
 * registration order. RestoreAll undoes the entries newest first and empties the ledger. An
 * exception from any delegate is caught and counted in Failures instead of propagating.
 */
using System;
using System.Collections.Generic;

namespace SYVADEX.Themes;

/// <summary>
/// One record per mutated value: restores the stock value exactly when nobody has since written the
/// field, otherwise adopts the newer value. The failure counter lets each caller keep its own
/// fallback semantics.
/// </summary>
internal sealed class HudStockRestoreLedger
{
    /// <summary>
    /// Counts failures over the ledger's whole life; RestoreAll reports only the increase during
    /// its own pass.
    /// </summary>
    internal int Failures { get; private set; }

    /// <summary>
    /// The same target reference and ordinal key with a different T makes a separate entry. For an
    /// existing entry, every call replaces the delegates but keeps the recorded stock. Returns
    /// false when the run threw.
    /// </summary>
    internal bool Apply<T>(
        object target,
        string key,
        Func<T> read,
        Action<T> write,
        Func<T, T> fromStock,
        Func<bool> alive,
        Func<T, T, T, T> adopt = null)
    {
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        var entry = Find<T>(target, key);
        if (entry == null)
        {
            entry = new Entry<T>(target, key);
            _entries.Add(entry);
        }

        entry.Read = read;
        entry.Write = write;
        entry.FromStock = fromStock;
        entry.Alive = alive;
        entry.Adopt = adopt;
        return Run(entry, restore: false);
    }

    internal void ReapplyAll()
    {
        for (var index = 0; index < _entries.Count; index++)
        {
            // Results are ignored here; a failure shows only as an increase in Failures.
            Run(_entries[index], restore: false);
        }
    }

    internal int RestoreAll()
    {
        var before = Failures;
        // Reverse order undoes later entries first. If entry one records stock S and writes A,
        // entry two records A and writes B; unwinding gives A, then S.
        for (var index = _entries.Count - 1; index >= 0; index--)
        {
            Run(_entries[index], restore: true);
        }

        // Entries are cleared even when some restores failed, so a failed entry is never retried.
        _entries.Clear();
        return Failures - before;
    }

    private bool Run(Entry entry, bool restore)
    {
        try
        {
            if (restore)
            {
                entry.Restore();
            }
            else
            {
                entry.Apply();
            }

            return true;
        }
        catch (Exception)
        {
            Failures++;
            return false;
        }
    }

    /// <summary>
    /// Linear search, matching the target by reference.
    /// </summary>
    private Entry<T> Find<T>(object target, string key)
    {
        for (var index = 0; index < _entries.Count; index++)
        {
            if (_entries[index] is Entry<T> entry
                && entry.Target == target
                && string.Equals(entry.Key, key, StringComparison.Ordinal))
            {
                return entry;
            }
        }

        return null;
    }

    private readonly List<Entry> _entries = new();

    private abstract class Entry
    {
        internal abstract void Apply();

        internal abstract void Restore();
    }

    private sealed class Entry<T> : Entry
    {
        internal readonly object Target;
        internal readonly string Key;
        internal Func<T> Read;
        internal Action<T> Write;
        internal Func<T, T> FromStock;
        internal Func<bool> Alive;
        internal Func<T, T, T, T> Adopt;
        private static readonly EqualityComparer<T> Comparer = EqualityComparer<T>.Default;
        private T _stock;
        /// <summary>
        /// Holds the value read back after the last write, not the computed one, so a setter that
        /// clamps or rounds does not look like a foreign write.
        /// </summary>
        private T _written;
        private bool _hasWritten;

        internal Entry(object target, string key)
        {
            Target = target;
            Key = key;
        }

        /// <summary>
        /// A null Alive delegate counts as alive.
        /// </summary>
        private bool IsAlive => Alive == null || Alive();

        internal override void Apply()
        {
            if (!IsAlive)
            {
                return;
            }

            var current = Read();
            // On the first run, whatever the field holds becomes the stock.
            if (!_hasWritten)
            {
                _stock = current;
            }
            else if (!Comparer.Equals(current, _written))
            {
                // The field no longer holds our last value, so something else wrote it. That value
                // becomes the new stock, or Adopt's result from old stock, new value and our last
                // write.
                _stock = Adopt != null ? Adopt(_stock, current, _written) : current;
            }

            // Example: FromStock doubles and stock 1 writes 2. A later run reads 2, equal to
            // _written, keeps stock 1 and writes nothing. If the game then sets 3, stock becomes 3
            // and 6 is written.
            var computed = FromStock(_stock);
            if (!Comparer.Equals(computed, current))
            {
                Write(computed);
                current = Read();
            }

            _written = current;
            _hasWritten = true;
        }

        internal override void Restore()
        {
            if (!_hasWritten || !IsAlive)
            {
                return;
            }

            var current = Read();
            // The field is untouched since our write, so put the stock back, skipping the write
            // when it already matches.
            if (Comparer.Equals(current, _written))
            {
                if (!Comparer.Equals(current, _stock))
                {
                    Write(_stock);
                }

                return;
            }

            // Someone else wrote the field since: restore only a baseline that reproduces their value.
            var restored = Adopt != null ? Adopt(_stock, current, _written) : current;
            // Without Adopt, restored equals current, so the newer value is simply kept.
            if (!Comparer.Equals(restored, current) && Comparer.Equals(FromStock(restored), current))
            {
                Write(restored);
            }
        }
    }
}
