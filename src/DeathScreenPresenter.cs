/*
 * Runs one themed death screen at a time: Died binds the death-screen slot to the stock game-over
 * root, checks the theme produced a view that claimed the stock text, and starts playback. Tick
 * advances it, settles the captured items once the view says settlement is due, and stops on any
 * lost precondition. Stop halts and always empties the capture buffer.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;

namespace SYVADEX
{
    internal sealed class DeathScreenPresenter
    {
        private readonly DeathScreenCapture _capture;
        private readonly Action<string> _warn;
        /// <summary>
        /// Held as one delegate instance so Uninstall removes exactly what Install added.
        /// </summary>
        private readonly Action _themeChanged;

        private readonly HudSurfaceSlot _slot =
            new HudSurfaceSlot(HudSurface.DeathScreen);

        private IHudDeathScreenView _view;
        private HudDeathLog _log;
        private Transform _layer;
        private UnityEngine.Object _host;

        private float _start;
        private int _generation;

        internal DeathScreenPresenter(DeathScreenCapture capture, Action<string> warn)
        {
            _capture = capture ?? throw new ArgumentNullException(nameof(capture));
            _warn = warn;
            _themeChanged = ThemeChanged;
        }

        internal bool Playing => _view != null;

        internal Transform BoundRoot => _slot.Root;

        internal void Install()
        {
            HudThemePackages.Changed += _themeChanged;
        }

        internal void Uninstall()
        {
            HudThemePackages.Changed -= _themeChanged;
        }

        internal void Died(
            HudDeathLog log,
            float now,
            Transform stockRoot,
            Transform layer,
            UnityEngine.Object host)
        {
            // Halt, not Stop, ends a previous play, so the capture that Confirm just committed
            // survives.
            if (Playing) Halt();

            if (!HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.DeathScreen))
            {
                Stop();
                return;
            }

            _slot.Bind(stockRoot);

            var view = _slot.Attachment as IHudDeathScreenView;
            // The first failing check supplies the reason; any reason stops, clears the capture
            // and leaves the stock screen.
            var refuse = view == null ? "the theme drew no death screen"
                : !view.StockClaimed ? "vanilla's death text was not claimed"
                : layer == null ? "the death layer is gone"
                : host == null ? "the HUD host is gone"
                : log == null ? "no suit log"
                : null;
            if (refuse != null)
            {
                Stop();
                _warn?.Invoke("Death screen not started: " + refuse
                    + "; vanilla's death screen shows.");
                return;
            }

            _view = view;
            _log = log;
            _layer = layer;
            _host = host;
            _start = now;
            // Any Clear after this changes Generation and so blocks settlement for this play.
            _generation = _capture.Generation;
            view.Play(log, _generation);
        }

        internal void Tick(
            float now,
            bool localDead,
            UnityEngine.Object host,
            Func<object, bool> stillHeld)
        {
            var view = _view;
            if (view == null) return;

            try
            {
                // Stops once 4.25 seconds pass since Died, or earlier if the player is alive,
                // ownership, layer, slot root or view is lost, or the host is missing or differs
                // from the one given to Died.
                var elapsed = now - _start;
                if (!localDead
                    || !HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.DeathScreen)
                    || _layer == null
                    || _slot.Root == null
                    || !view.InstanceAlive
                    || host == null
                    || !ReferenceEquals(host, _host)
                    || elapsed >= 4.25f)
                {
                    Stop();
                    return;
                }

                if (_generation == _capture.Generation
                    && view.SettlementDue(elapsed))
                {
                    _capture.Settle(stillHeld, _log);
                }

                // Ends once the view has stopped advancing and the stock text is not showing.
                if (!view.Advance(elapsed) && !view.StockTextShowing)
                {
                    Stop();
                }
            }
            catch (Exception e)
            {
                Stop();
                _warn?.Invoke(
                    "Death screen stopped after an error; vanilla's death screen shows: "
                    + e.Message);
            }
        }

        // The buffer is emptied on every stop, so a torn stop cannot strand
        // staged references.
        internal void Stop()
        {
            try
            {
                Halt();
            }
            finally
            {
                _capture.Clear();
            }
        }

        private void ThemeChanged()
        {
            if (Playing) Stop();
        }

        /// <summary>
        /// Clears play state and unbinds the slot without touching the capture buffer.
        /// </summary>
        private void Halt()
        {
            _view = null;
            _log = null;
            _layer = null;
            _host = null;
            _slot.Unbind();
        }
    }
}
