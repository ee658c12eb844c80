/*
 * Holds the damage-feedback settings as BepInEx config entries in one section and exposes each as
 * a plain value getter plus the raw entry. The entries exist only after BindConfig has run. Until
 * then each value getter returns a built-in fallback and each entry getter returns null. Values
 * are read from the entry on every access, so a changed setting shows up on the next read.
 */
using BepInEx.Configuration;

namespace SYVADEX
{
    internal static class DangerHudSettings
    {
        internal const string ConfigSection = "Damage Feedback";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _directionalDamageEnabled;
        private static ConfigEntry<bool> _lowHealthEnabled;
        private static ConfigEntry<bool> _heartbeatEnabled;
        private static ConfigEntry<int> _lowHealthThreshold;

        internal static bool Enabled
        {
            // Before BindConfig the entry is null and the master switch reads as on. Once bound,
            // it reads the file value, whose default is off.
            get { return _enabled?.Value ?? true; }
        }

        internal static bool DirectionalDamageEnabled
        {
            get { return _directionalDamageEnabled?.Value ?? true; }
        }

        internal static bool LowHealthEnabled
        {
            get { return _lowHealthEnabled?.Value ?? true; }
        }

        internal static bool HeartbeatEnabled
        {
            get { return _heartbeatEnabled?.Value ?? true; }
        }

        internal static int LowHealthThreshold
        {
            // Falls back to 35 before binding. Once bound, the AcceptableValueRange attached in
            // BindConfig keeps the value within 1 to 99.
            get { return _lowHealthThreshold?.Value ?? 35; }
        }

        /// <summary>
        /// These raw entry getters return null until BindConfig has run, so callers must check
        /// before touching them.
        /// </summary>
        internal static ConfigEntry<bool> EnabledEntry
        {
            get { return _enabled; }
        }

        internal static ConfigEntry<bool> DirectionalDamageEntry
        {
            get { return _directionalDamageEnabled; }
        }

        internal static ConfigEntry<bool> LowHealthEntry
        {
            get { return _lowHealthEnabled; }
        }

        internal static ConfigEntry<bool> HeartbeatEntry
        {
            get { return _heartbeatEnabled; }
        }

        internal static ConfigEntry<int> LowHealthThresholdEntry
        {
            get { return _lowHealthThreshold; }
        }

        /// <summary>
        /// Binds the damage feedback settings in the configuration file.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            // Bind creates the key in this section or reads the existing one. The third argument
            // is used only when the key is absent from the file.
            _enabled = config.Bind(
                ConfigSection,
                "Enabled",
                false,
                "Master switch for the damage feedback. Off: no low-health vignette, hit flash, hit-direction arc or heartbeat, whatever their own settings say.");
            _directionalDamageEnabled = config.Bind(
                ConfigSection,
                "Hit Direction",
                true,
                "Show a short screen-space arc pointing toward the most likely damage source. Needs Enabled.");
            _lowHealthEnabled = config.Bind(
                ConfigSection,
                "Low Health Vignette",
                true,
                "Show a pulsing red vignette while the local player's health is below the threshold. Needs Enabled.");
            // Bound default is off, while the unbound fallback in HeartbeatEnabled is on.
            _heartbeatEnabled = config.Bind(
                ConfigSection,
                "Heartbeat",
                false,
                "Play the synthesized heartbeat while your health is far below the threshold, whether or not the low-health vignette is on. Needs Enabled.");
            // The ConfigDescription overload is needed here to attach the 1 to 99 range.
            _lowHealthThreshold = config.Bind(
                ConfigSection,
                "Low Health Threshold",
                35,
                new ConfigDescription(
                    "Health value below which the low-health vignette and the heartbeat begin.",
                    new AcceptableValueRange<int>(1, 99)));
        }
    }
}
