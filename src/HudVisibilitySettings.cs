using System;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace SYVADEX
{
    /// <summary>
    /// The HUD-hide settings: hiding at stations, during landing, takeoff and the report,
    /// and the manual hide hotkey.
    /// </summary>
    internal static class HudVisibilitySettings
    {
        internal const string ConfigSection = "Hide HUD";

        /// <summary>Bound once by <see cref="BindConfig"/>; null until then.</summary>
        internal static ConfigEntry<bool> HideHudAtStations { get; private set; }

        /// <summary>Bound once by <see cref="BindConfig"/>; null until then and read as off.</summary>
        internal static ConfigEntry<bool> HideHudDuringTransitAndReport { get; private set; }

        /// <summary>
        /// Bound once by <see cref="BindConfig"/>; null until then. The live key value is
        /// mirrored into <see cref="HideHudKey"/>.
        /// </summary>
        internal static ConfigEntry<Key> HideHudHotkey { get; private set; }

        /// <summary>
        /// The manual HUD-hide key, cached from <see cref="HideHudHotkey"/>. <see cref="Key.None"/>
        /// before binding and after <see cref="UnbindHotkey"/>.
        /// </summary>
        internal static Key HideHudKey { get; private set; }

        /// <summary>Whether the landing / takeoff / report hide is on. Null-safe: false before binding.</summary>
        internal static bool HidesHudDuringTransitAndReport
        {
            // Returns false until BindConfig has run.
            get { return HideHudDuringTransitAndReport != null && HideHudDuringTransitAndReport.Value; }
        }

        /// <summary>Binds the hide settings once.</summary>
        internal static void BindConfig(ConfigFile config)
        {
            // HideHudAtStations marks the whole group as bound. A second call, or a null config,
            // binds nothing.
            if (HideHudAtStations is not null || config is null) { return; }

            HideHudAtStations = config.Bind(
                ConfigSection,
                "At Stations",
                true,
                "Hide the HUD while you use the ship terminal, CCTV station, ship turret, facility mainframe or the upgrades menu.");
            HideHudDuringTransitAndReport = config.Bind(
                ConfigSection,
                "During Landing, Takeoff And Report",
                true,
                "Hide the HUD while the ship lands (until the clock appears, or the ship has landed where there is no clock), while it takes off (until the results screen) and while Contracted's performance report shows. The moon's info card still shows.");
            HideHudHotkey = config.Bind(
                ConfigSection,
                "Hotkey",
                Key.F10,
                "The key that hides the HUD for screenshots; press it again to bring the HUD back. Any key name works; None turns it off. Ignored with Alt, Ctrl or Shift held, while typing, in the terminal and in menus.");

            // Seeds the cache before subscribing, so the key is live from the start.
            HideHudKey = HideHudHotkey.Value;
            HideHudHotkey.SettingChanged += OnHotkeyChanged;
        }

        /// <summary>Detaches the handler and clears the cached key.</summary>
        internal static void UnbindHotkey()
        {
            if (HideHudHotkey != null) { HideHudHotkey.SettingChanged -= OnHotkeyChanged; }
            // After unbinding, the key reads as None and the hotkey does nothing.
            HideHudKey = Key.None;
        }

        private static void OnHotkeyChanged(object sender, EventArgs args)
        {
            // Mirrors every change, so the cached key is read without touching the config entry.
            HideHudKey = HideHudHotkey.Value;
        }
    }
}
