/*
 * Binds two config entries in one section, the planet-information switch and the weight unit, and
 * relays changes of the switch to SettingsChanged subscribers. BindConfig acts once; later calls,
 * or calls without a config, do nothing.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // The player's say over the moon info card and the unit of the HUD weight readout.
    internal static class PlayerHudSettings
    {
        internal const string ConfigSection = "Elements";
        internal const string ShowPlanetInformationKey = "Show Planet Information";
        internal const string WeightUnitKey = "Weight Unit";

        internal static event Action SettingsChanged;

        internal static ConfigEntry<bool> ShowPlanetInformation { get; private set; }

        internal static ConfigEntry<WeightUnit> WeightUnitEntry { get; private set; }

        // Changes to the planet information setting reach listeners through one hook.
        internal static void BindConfig(ConfigFile config)
        {
            // The entries are created once, so binding again never adds a second SettingChanged
            // handler.
            if (ShowPlanetInformation != null || config == null)
            {
                return;
            }

            ShowPlanetInformation = config.Bind(
                ConfigSection, ShowPlanetInformationKey, true,
                "Show the game's moon info card when landing. Applies while the Hairline HUD theme draws the vitals.");

            WeightUnitEntry = config.Bind(
                ConfigSection, WeightUnitKey, WeightUnit.Auto,
                "Auto keeps the game's weight text (another mod's unit still shows). Pounds or Kilograms force that unit on the HUD weight readout.");

            // Only the planet information entry raises SettingsChanged; a weight unit change does
            // not.
            ShowPlanetInformation.SettingChanged += OnConfigSettingChanged;
        }

        private static void OnConfigSettingChanged(object sender, EventArgs args)
        {
            Action changed = SettingsChanged;
            if (changed == null)
            {
                return;
            }

            // Each listener is called on its own inside try/catch, so one that throws is logged
            // and the rest still run.
            foreach (Delegate subscriber in changed.GetInvocationList())
            {
                try
                {
                    ((Action)subscriber)();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SYVADEX] Show Planet Information listener failed: " + ex.Message);
                }
            }
        }
    }
}
