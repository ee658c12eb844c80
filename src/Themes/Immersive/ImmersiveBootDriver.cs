/*
 * Wraps each call into the boot-line presenter in a try/catch, so an exception from the presenter
 * does not escape into the game's event callbacks. Faults during binding, theme changes and
 * ticking end the line at once with the reason "fault". A fault during activation queues the end
 * for the next tick instead. Each warning goes through one latch, so only the first exception
 * reaches the warn callback.
 */
using System;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    // Routes the game's events to the Immersive boot line with a fail-safe:
    // a fault ends the take, and only the first fault is logged.
    internal sealed class ImmersiveBootDriver
    {
        private readonly ImmersiveBootLinePresenter _presenter;
        private readonly Action<string> _warn;
        /// <summary>
        /// Set by the first Warn and never cleared, so the driver reports at most one failure in
        /// its whole life.
        /// </summary>
        private bool _faultLogged;

        internal ImmersiveBootDriver(ImmersiveBootLinePresenter presenter, Action<string> warn)
        {
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
            // May be null; Warn invokes it with ?. and so stays silent.
            _warn = warn;
        }

        // Binds the stock boot strip; a fault counts as a rebind.
        internal bool Bind(Transform systemsOnline)
        {
            try
            {
                return _presenter.Bind(systemsOnline);
            }
            catch (Exception error)
            {
                Fail(error);
                // Returning true makes ImmersiveBootHud.Bind drop its old relay and attach a new
                // one to the given strip, just as after a real rebind.
                return true;
            }
        }

        // The stock boot strip became active: the take begins.
        internal void Activated(float now)
        {
            try
            {
                _presenter.Activated(now);
            }
            catch (Exception error)
            {
                Warn(error);
                // Unlike Fail, this does not call End directly; it asks the presenter to end with
                // "fault" on its next tick.
                EndAtNextTick("fault");
            }
        }

        // The stock boot strip was disabled.
        internal void Deactivated()
        {
            try
            {
                _presenter.Deactivated();
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        /// <summary>
        /// Ends the line with the reason "loading shown"; a failing End is only warned, never
        /// retried.
        /// </summary>
        internal void LoadingShown()
        {
            End("loading shown");
        }

        // The chosen theme changed.
        internal void ThemeChanged()
        {
            try
            {
                _presenter.ThemeChanged();
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        internal void Step(float now)
        {
            // No tick runs while the presenter reports it is not drawn.
            if (!_presenter.Drawn)
            {
                return;
            }

            try
            {
                _presenter.Tick(now);
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Internal so ImmersiveBootHud can report its own faults here. The End error goes through
        /// the same latch, so a fault and a failing End still produce one message at most.
        /// </summary>
        internal void Fail(Exception error)
        {
            Warn(error);
            try
            {
                _presenter.End("fault");
            }
            catch (Exception endError)
            {
                Warn(endError);
            }
        }

        private void End(string reason)
        {
            try
            {
                _presenter.End(reason);
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        private void EndAtNextTick(string reason)
        {
            try
            {
                _presenter.EndAtNextTick(reason);
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        private void Warn(Exception error)
        {
            if (_faultLogged)
            {
                return;
            }

            _faultLogged = true;
            // The message names only the exception type and message, not its stack trace.
            _warn?.Invoke("[SYVADEX] Immersive boot line failed ("
                + error.GetType().Name + ": " + error.Message + "); further failures are not logged.");
        }
    }
}
