/*
 * Two generic hide helpers that act only through caller-supplied callbacks, so they work with any
 * reference type and any liveness test. EnabledHideSet records each target's enabled state the
 * first time Apply(true) reaches it. It writes that state back on Release, or when SetTargets
 * drops the target. VisorRenderSet toggles a force-off flag instead: after an Apply(true) it stays
 * engaged, so every later Apply writes to all current targets until Reset. Both skip null entries,
 * and skip targets whose alive callback returns false.
 */
using System;
using System.Collections.Generic;

namespace SYVADEX
{
    /// <summary>
    /// Hides selected objects by disabling them and restoring exactly the prior state. A second hide
    /// never overwrites the first snapshot; release writes only back for targets that still exist.
    /// </summary>
    internal sealed class EnabledHideSet<T> where T : class
    {
        private readonly Func<T, bool> _isAlive;
        private readonly Func<T, bool> _getEnabled;
        private readonly Action<T, bool> _setEnabled;
        /// <summary>
        /// Original enabled state per hidden target; a non-empty snapshot means something is
        /// currently hidden.
        /// </summary>
        private readonly Dictionary<T, bool> _snapshot = new Dictionary<T, bool>();
        private readonly List<T> _targets = new List<T>();
        private readonly HashSet<T> _wanted = new HashSet<T>();
        /// <summary>
        /// Reused buffer, needed because the snapshot cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<T> _stale = new List<T>();

        internal EnabledHideSet(Func<T, bool> isAlive, Func<T, bool> getEnabled, Action<T, bool> setEnabled)
        {
            _isAlive = isAlive ?? throw new ArgumentNullException(nameof(isAlive));
            _getEnabled = getEnabled ?? throw new ArgumentNullException(nameof(getEnabled));
            _setEnabled = setEnabled ?? throw new ArgumentNullException(nameof(setEnabled));
        }

        internal bool Active { get { return _snapshot.Count > 0; } }

        internal void SetTargets(IReadOnlyList<T> targets)
        {
            _targets.Clear();
            _wanted.Clear();
            if (targets != null)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    T element = targets[i];
                    if (element == null) continue;
                    _targets.Add(element);
                    _wanted.Add(element);
                }
            }
            // Targets that are kept retain their first snapshot. Dropped ones are restored if
            // still alive, then forgotten.
            if (_snapshot.Count == 0) return;
            _stale.Clear();
            foreach (KeyValuePair<T, bool> entry in _snapshot)
                if (!_wanted.Contains(entry.Key)) _stale.Add(entry.Key);
            for (int i = 0; i < _stale.Count; i++)
            {
                T element = _stale[i];
                if (_isAlive(element)) _setEnabled(element, _snapshot[element]);
                _snapshot.Remove(element);
            }
            _stale.Clear();
        }

        internal void Apply(bool hide)
        {
            if (!hide)
            {
                Release();
                return;
            }
            for (int i = 0; i < _targets.Count; i++)
            {
                T element = _targets[i];
                // Dead targets are neither changed nor snapshotted.
                if (!_isAlive(element)) continue;
                bool enabled = _getEnabled(element);
                // The first snapshot wins. Example: an enabled target is recorded as true and then
                // disabled; a second Apply reads false but keeps true, so Release still re-enables
                // it.
                if (!_snapshot.ContainsKey(element)) _snapshot[element] = enabled;
                if (enabled) _setEnabled(element, false);
            }
        }

        internal void Release()
        {
            if (_snapshot.Count == 0) return;
            foreach (KeyValuePair<T, bool> entry in _snapshot)
                if (_isAlive(entry.Key)) _setEnabled(entry.Key, entry.Value);
            _snapshot.Clear();
        }
    }

    /// <summary>
    /// Forces a target set off while engaged and clears the force-off again when the targets
    /// change or the set is reset.
    /// </summary>
    internal sealed class VisorRenderSet<T> where T : class
    {
        private readonly Func<T, bool> _isAlive;
        private readonly Func<T, bool> _getForceOff;
        private readonly Action<T, bool> _setForceOff;
        /// <summary>
        /// The two sets are swapped in SetTargets, reusing both instead of allocating new ones.
        /// </summary>
        private HashSet<T> _targets = new HashSet<T>();
        private HashSet<T> _wanted = new HashSet<T>();
        internal bool Engaged { get; private set; }

        internal VisorRenderSet(Func<T, bool> isAlive, Func<T, bool> getForceOff, Action<T, bool> setForceOff)
        {
            _isAlive = isAlive ?? throw new ArgumentNullException(nameof(isAlive));
            _getForceOff = getForceOff ?? throw new ArgumentNullException(nameof(getForceOff));
            _setForceOff = setForceOff ?? throw new ArgumentNullException(nameof(setForceOff));
        }

        internal void SetTargets(IReadOnlyList<T> targets)
        {
            _wanted.Clear();
            if (targets != null)
                for (int i = 0; i < targets.Count; i++)
                    if (targets[i] != null) _wanted.Add(targets[i]);
            // Only while engaged are leaving targets cleared; newly added targets are not forced
            // off until the next Apply.
            if (Engaged)
                foreach (T element in _targets)
                    if (!_wanted.Contains(element)) SetForceOff(element, false);
            HashSet<T> swap = _targets;
            _targets = _wanted;
            _wanted = swap;
            _wanted.Clear();
        }

        internal void Apply(bool hide)
        {
            // Apply(false) while engaged clears the flag on all targets but stays engaged; only
            // Reset disengages.
            if (hide) Engaged = true;
            if (!Engaged) return;
            foreach (T element in _targets) SetForceOff(element, hide);
        }

        internal void Reset()
        {
            if (!Engaged) return;
            foreach (T element in _targets) SetForceOff(element, false);
            Engaged = false;
        }

        private void SetForceOff(T part, bool hidden)
        {
            if (!_isAlive(part)) return;
            // The setter is called only when the flag actually differs.
            if (_getForceOff(part) != hidden) _setForceOff(part, hidden);
        }
    }
}
