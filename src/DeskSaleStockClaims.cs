/*
 * Holds or returns the stock box's graphics for one renderer. Sync(true) suppresses every target
 * once and marks the claims held. Sync(false) either passes the graphics and a release callback to
 * the handback delegate, or releases directly. Held turns false only inside ReleaseTargets, so a
 * handback that has not yet run its callback keeps the claims held.
 */
using System;

namespace SYVADEX
{
    internal sealed class DeskSaleStockClaims<T> where T : class
    {
        private readonly T[] _targets;
        private readonly object[] _graphics;
        private readonly Action<T> _suppress;
        private readonly Action<T> _release;
        private readonly Action<object[], Action> _handBack;
        private readonly Action _releaseTargets;
        internal bool Held { get; private set; }

        internal DeskSaleStockClaims(T[] targets, object[] graphics,
            Action<T> suppress, Action<T> release, Action<object[], Action> handBack)
        {
            _targets = targets;
            _graphics = graphics;
            _suppress = suppress;
            _release = release;
            _handBack = handBack;
            // Cached once, so each handback reuses one delegate instead of creating a new one.
            _releaseTargets = ReleaseTargets;
        }

        internal void Sync(bool replaceStock, bool applyPreset = true)
        {
            // Repeated calls with the same state do nothing, which lets Refresh call Sync every
            // frame.
            if (replaceStock == Held) return;
            if (replaceStock)
            {
                Held = true;
                for (int i = 0; i < _targets.Length; i++) _suppress(_targets[i]);
                return;
            }
            if (applyPreset) _handBack(_graphics, _releaseTargets);
            else ReleaseTargets();
        }

        private void ReleaseTargets()
        {
            Held = false;
            for (int i = 0; i < _targets.Length; i++) _release(_targets[i]);
        }
    }
}
