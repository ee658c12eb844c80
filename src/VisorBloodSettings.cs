/*
 * Binds one on/off BepInEx config entry for visor blood and exposes its current value.
 */
using BepInEx.Configuration;

namespace SYVADEX
{
    /// <summary>
    /// Player option for the visor blood effect, on by default.
    /// </summary>
    internal static class VisorBloodSettings
    {
        internal const string ConfigSection = "Visor FX";

        internal static ConfigEntry<bool> VisorBlood { get; private set; }

        internal static bool Enabled
        {
            // Reads false until BindConfig has run successfully.
            get { return VisorBlood != null && VisorBlood.Value; }
        }

        internal static void BindConfig(ConfigFile config)
        {
            // Binds only once; a null config or any later call leaves the entry as it is.
            if (VisorBlood != null || config == null) return;
            VisorBlood = config.Bind(ConfigSection, "Visor Blood", true,
                "Blood splashes on the visor when you are cut, bitten, struck or shot, and " +
                "fades over a few seconds. Hidden with Show Visor.");
        }
    }
}
