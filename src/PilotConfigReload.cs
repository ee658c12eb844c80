/*
 * Polls the config file's last-write time on a host coroutine. When the time changes, it reloads
 * the file, republishes a changed HUD Theme request and resyncs the immersive frame. Static fields
 * hold the one running coroutine and its host, so StartIfPilot and Stop must pair up. Stop clears
 * them first, so polling can be started again.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX
{
    // Pilot-run config reload: picks up HUD theme changes made in the config file while the game
    // runs, so theme pilots need no restarts. Only runs launched with ZENRIRIX_PILOT=1 reload anything.
    internal static class PilotConfigReload
    {
        internal const string EnvironmentVariable = "ZENRIRIX_PILOT";
        internal const float PollSeconds = 0.5f;

        private static MonoBehaviour _host;
        private static Coroutine _routine;

        internal static bool IsPilotRun()
        {
            return Environment.GetEnvironmentVariable(EnvironmentVariable) == "1";
        }

        // Starts polling the config file's write time every PollSeconds on the host; returns whether
        // polling started. Outside pilot runs, or when already running, nothing starts.
        internal static bool StartIfPilot(MonoBehaviour host, ConfigFile config, ManualLogSource log)
        {
            // A non-null _routine means a watcher is already running, so a second call returns
            // false instead of starting another.
            if (!IsPilotRun() || host == null || config == null || _routine != null)
            {
                return false;
            }

            _host = host;
            _routine = host.StartCoroutine(Watch(config, log));
            return true;
        }

        internal static void Stop()
        {
            var host = _host;
            var routine = _routine;
            _host = null;
            _routine = null;
            if (host != null && routine != null)
            {
                host.StopCoroutine(routine);
            }
        }

        private static IEnumerator Watch(ConfigFile config, ManualLogSource log)
        {
            // One realtime wait object is reused across iterations, so polling keeps its pace when
            // the game's time scale is changed or zero.
            var wait = new WaitForSecondsRealtime(PollSeconds);
            bool warned;
            // If the first read fails, the baseline is DateTime.MinValue and warned starts true.
            // The first readable stamp then triggers a reload, and later poll failures stay
            // silent.
            var seen = ReadStamp(config, log, DateTime.MinValue, out warned);
            while (true)
            {
                yield return wait;
                seen = Poll(config, log, seen, ref warned);
            }
        }

        private static DateTime ReadStamp(ConfigFile config, ManualLogSource log, DateTime fallback, out bool warned)
        {
            warned = false;
            try
            {
                return File.GetLastWriteTimeUtc(config.ConfigFilePath);
            }
            catch (Exception error)
            {
                warned = true;
                log?.LogWarning($"[pilot] config watcher could not read the config file time: {error.Message}");
                return fallback;
            }
        }

        private static DateTime Poll(ConfigFile config, ManualLogSource log, DateTime seen, ref bool warned)
        {
            try
            {
                var stamp = File.GetLastWriteTimeUtc(config.ConfigFilePath);
                if (stamp == seen)
                {
                    return seen;
                }

                config.Reload();
                var requested = UiTheme.HudThemeSetting?.Value ?? UiThemeState.RequestedHudTheme;
                // The normalized value is compared but the raw requested value is published. An
                // edit that normalizes to the current request publishes nothing.
                if (HudThemes.Normalize(requested) != UiThemeState.RequestedHudTheme)
                {
                    UiThemeState.PublishHudTheme(requested);
                    UiTheme.LogHudThemeChange(requested);
                    HudThemeFallbackNotice.ObserveInstalled();
                }

                // Theme-frame visibility follows the reloaded settings even with no HUD theme change
                // in the edit.
                ImmersiveFrame.Sync();
                // Re-reading the stamp after the reload and sync means a write made during those
                // steps counts as seen and does not trigger another reload.
                seen = File.GetLastWriteTimeUtc(config.ConfigFilePath);
                log?.LogInfo($"[pilot] config reloaded (HUD Theme requested {UiThemeState.RequestedHudTheme}, " +
                             $"drawn {UiThemeState.CurrentHudTheme})");
            }
            catch (Exception error)
            {
                // On failure, seen is returned unchanged, so the next poll retries the whole
                // reload. Only the first failure in a watch is logged.
                if (!warned)
                {
                    warned = true;
                    log?.LogWarning($"[pilot] config watcher failed (further failures are not logged): {error.Message}");
                }
            }

            return seen;
        }
    }
}
