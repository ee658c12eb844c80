using BepInEx.Configuration;

namespace SYVADEX
{
    /// <summary>
    /// Player options for the helmet visor itself and its cracks. Both read as shown until bound.
    /// </summary>
    internal static class VisorSettings
    {
        internal const string ConfigSection = "Visor FX";

        internal static ConfigEntry<bool> ShowVisor { get; private set; }

        internal static ConfigEntry<bool> VisorCracks { get; private set; }

        /// <summary>Show Visor is off: the visor and every visor effect are hidden.</summary>
        internal static bool HidesVisor => ShowVisor != null && !ShowVisor.Value;

        /// <summary>Visor Cracks is off: neither the game's nor the drawn cracks show.</summary>
        internal static bool HidesCracks => VisorCracks != null && !VisorCracks.Value;

        /// <summary>
        /// Binds only once; later calls and a null config are ignored.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            if (ShowVisor != null || config == null) return;
            ShowVisor = config.Bind(ConfigSection, "Show Visor", true,
                "Show the helmet visor around your view. While off, every visor effect is off too.");
            VisorCracks = config.Bind(ConfigSection, "Visor Cracks", true,
                "Cracks spread over the visor as you take damage and heal away. Hidden with Show Visor.");
        }
    }
}
