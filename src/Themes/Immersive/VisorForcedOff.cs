/*
 * Switches parts off and records only the ones it switched, so Restore turns back on exactly those
 * and leaves parts that were already off as they were. The caller supplies three callbacks:
 * whether a part is alive, whether it is off, and how to set it off or on. Dead parts are dropped
 * from the record at each Hide and skipped at Restore.
 */
using System;
using System.Collections.Generic;

namespace SYVADEX.Themes.Immersive
{
    // holds parts off and remembers which were switched off here, so only those are restored.
    // generic over the part type so the liveness check stays on the caller's side.
    internal sealed class VisorForcedOff<T> where T : class
    {
        private readonly Func<T, bool> _alive;
        private readonly Func<T, bool> _isOff;
        private readonly Action<T, bool> _setOff;
        private readonly List<T> _held = new List<T>(8);

        internal VisorForcedOff(Func<T, bool> alive, Func<T, bool> isOff, Action<T, bool> setOff)
        {
            // all three callbacks are required.
            _alive = alive ?? throw new ArgumentNullException("alive");
            _isOff = isOff ?? throw new ArgumentNullException("isOff");
            _setOff = setOff ?? throw new ArgumentNullException("setOff");
        }

        internal int Count
        {
            get { return _held.Count; }
        }

        internal IReadOnlyList<T> Held
        {
            get { return _held; }
        }

        internal void Hide(IReadOnlyList<T> parts)
        {
            // backwards so RemoveAt does not skip the entry after a removed one.
            for (int index = _held.Count - 1; index >= 0; index--)
            {
                if (!_alive(_held[index]))
                {
                    _held.RemoveAt(index);
                }
            }

            for (int index = 0; index < parts.Count; index++)
            {
                T part = parts[index];
                // null, dead and already-off parts are left unrecorded.
                if (part != null && _alive(part) && !_isOff(part))
                {
                    _setOff(part, true);
                    _held.Add(part);
                }
            }
        }

        internal void Restore()
        {
            for (int index = 0; index < _held.Count; index++)
            {
                if (_alive(_held[index]))
                {
                    _setOff(_held[index], false);
                }
            }

            // the record is emptied, dead entries included, so the next Hide starts fresh.
            _held.Clear();
        }
    }
}
