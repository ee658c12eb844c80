using BepInEx.Configuration;

namespace SYVADEX
{
    /// <summary>
    /// Player option for rain on the visor, on by default.
    /// </summary>
    internal static class VisorRainSettings
    {
        internal const string ConfigSection = "Visor FX";

        internal static ConfigEntry<bool> VisorRain { get; private set; }

        /// <summary>False until bound.</summary>
        internal static bool Enabled => VisorRain != null && VisorRain.Value;

        /// <summary>
        /// Binds only once; later calls and a null config are ignored.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            if (VisorRain != null || config == null) return;
            VisorRain = config.Bind(ConfigSection, "Visor Rain", true,
                "Rain lands on the visor outdoors in rainy and stormy weather, beads up, runs " +
                "and dries. Hidden with Show Visor.");
        }
    }
}
