using System;

namespace SYVADEX
{
    // Whether a setting applies right now, given the loaded plugins and the visor stack's state.
    internal static class NativeSettingsAvailability
    {
        internal const string BetterArmoryGuid = "com.zenririx.betterarmory";
        internal static Func<string, bool> PluginLoaded;
        // Whether a weapon provider answers its registry; the plugin's presence also counts.
        internal static Func<bool> WeaponProviderRegistered;
        // Whether the visor effect stack cannot run.
        internal static Func<bool> VisorStackCannotRun;
        internal const string VisorStackReason = "Visor effects";
        /// <summary>
        /// Held once so every StagesAllowed call gets the same delegate rather than a new one.
        /// </summary>
        static readonly Func<string, bool> IsPluginLoadedProbe = IsPluginLoaded;

        internal static bool IsPluginLoaded(string guid)
        {
            Func<string, bool> probe = PluginLoaded;
            // With no probe installed, every plugin reports as not loaded.
            return probe != null && probe(guid);
        }

        internal static bool WeaponProvider()
        {
            Func<bool> registry = WeaponProviderRegistered;
            return (registry != null && registry()) || IsPluginLoaded(BetterArmoryGuid);
        }

        internal static bool VisorStagesAllowed()
        {
            return VisorPostFxCoexistence.StagesAllowed(IsPluginLoadedProbe);
        }

        internal static string ImmersiveOffReason()
        {
            string emphasis = HelmetSettings.ImmersionOffReason(
                HelmetSettings.ImmersionEntry == null || HelmetSettings.ImmersionEntry.Value,
                !VisorSettings.HidesVisor,
                LcvrSession.InVr,
                IsPluginLoaded("ImmersiveVisor"));
            // The settings' own reasons take precedence over the visor stack being down.
            if (emphasis != null)
            {
                return emphasis;
            }

            // Behind the settings' own causes: the visor stack being down.
            if (!VisorStackDown())
            {
                return null;
            }

            return VisorStackReason;
        }

        internal static bool VisorStackDown()
        {
            Func<bool> probe = VisorStackCannotRun;
            return probe != null && probe();
        }

        /// <summary>
        /// After this, every probe reports false and no stack reason is given.
        /// </summary>
        internal static void Clear()
        {
            PluginLoaded = null;
            WeaponProviderRegistered = null;
            VisorStackCannotRun = null;
        }
    }
}
