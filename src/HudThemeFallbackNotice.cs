/*
 * Logs a warning when the requested HUD theme is unavailable and Vanilla is drawn instead. One
 * notice instance is kept as a static singleton. It re-checks on HUD-theme package changes, on HUD
 * Theme setting changes and through ObserveInstalled, and Install runs one check at once. The
 * teardown registered at order 300 unsubscribes both handlers and clears the singleton, so a later
 * Install can run again.
 */
using System;
using BepInEx.Logging;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;

namespace SYVADEX
{
    internal sealed class HudThemeFallbackNotice
    {
        private readonly Action<string> _log;
        private HudTheme _reported;

        private static HudThemeFallbackNotice _installed;

        internal HudThemeFallbackNotice(Action<string> log)
        {
            _log = log;
        }

        internal void Observe()
        {
            // A selected-but-unavailable theme resolved to Vanilla; report it once per fallback
            // theme, and clear the report when the selection becomes available again.
            var requested = UiThemeState.RequestedHudTheme;
            // Example: requesting a theme whose packages are not ready yields that theme as the
            // fallback. A Vanilla request or an available theme both yield Vanilla, which resets
            // _reported.
            var fallback = requested != HudTheme.Vanilla && !HudThemePackages.IsAvailable(requested)
                ? requested
                : HudTheme.Vanilla;
            if (fallback == _reported)
            {
                return;
            }

            _reported = fallback;
            // In VR the fallback is still recorded, so the warning for that theme is skipped, not
            // delayed until VR ends.
            if (fallback != HudTheme.Vanilla && !LcvrSession.InVr)
            {
                _log?.Invoke(Line(fallback));
            }
        }

        internal static string Line(HudTheme theme)
        {
            return $"HUD Theme {theme} unavailable (theme bundle prefabs incomplete); using Vanilla";
        }

        internal static void Install(ManualLogSource log)
        {
            // Repeated calls are ignored while a notice is installed, so neither handler is
            // subscribed twice.
            if (_installed != null)
            {
                return;
            }

            var notice = new HudThemeFallbackNotice(message => log?.LogWarning(message));
            _installed = notice;
            HudThemePackages.Changed += notice.Observe;
            if (UiTheme.HudThemeSetting != null)
            {
                UiTheme.HudThemeSetting.SettingChanged += notice.OnHudThemeSettingChanged;
            }

            ModuleTickRegistry.RegisterTeardown(
                "com.zenririx.ui", 300, nameof(HudThemeFallbackNotice), Uninstall);
            notice.Observe();
        }

        // Readiness can change without a setting change; re-checks the installed notice then.
        internal static void ObserveInstalled()
        {
            _installed?.Observe();
        }

        private static void Uninstall()
        {
            var notice = _installed;
            if (notice == null)
            {
                return;
            }

            _installed = null;
            // Removal uses the same instance's method groups, which compare equal to the delegates
            // added in Install.
            HudThemePackages.Changed -= notice.Observe;
            if (UiTheme.HudThemeSetting != null)
            {
                UiTheme.HudThemeSetting.SettingChanged -= notice.OnHudThemeSettingChanged;
            }
        }

        private void OnHudThemeSettingChanged(object sender, EventArgs args)
        {
            Observe();
        }
    }
}
