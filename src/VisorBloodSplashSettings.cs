/*
 * Declares the on-by-default Visor Blood Splash toggle under "Visor FX". BindConfig binds it once,
 * and Enabled reads false until then.
 */
using BepInEx.Configuration;

namespace SYVADEX
{
    internal static class VisorBloodSplashSettings
    {
        internal const string ConfigSection = "Visor FX";

        internal static ConfigEntry<bool> VisorBloodSplash { get; private set; }

        /// <summary>
        /// Null-safe, so OnGore can read it before BindConfig has run.
        /// </summary>
        internal static bool Enabled => VisorBloodSplash != null && VisorBloodSplash.Value;

        internal static void BindConfig(ConfigFile config)
        {
            // Only the first non-null config binds. Later calls keep the existing entry.
            if (VisorBloodSplash != null || config == null)
            {
                return;
            }

            VisorBloodSplash = config.Bind(
                ConfigSection,
                "Visor Blood Splash",
                true,
                "Blood from gore near you splashes the visor: a creature or player hit or killed near you when it sprays your way, and any body gibbed within 5 m whichever way you face." +
                " Needs BloodVFX installed and works only while Visor Blood is on.");
        }
    }
}
