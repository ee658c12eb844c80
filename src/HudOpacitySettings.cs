using BepInEx.Configuration;

namespace SYVADEX
{
    /// <summary>
    /// The HUD opacity setting.
    /// </summary>
    internal static class HudOpacitySettings
    {
        internal const string Key = "HUD Opacity";

        internal static ConfigEntry<float> Opacity { get; private set; }

        /// <summary>Binds the opacity entry in the theme's config section.</summary>
        internal static void BindConfig(ConfigFile config)
        {
            // The range matches HudOpacity.Min. Clamp enforces the same bounds on values that
            // arrive by other paths.
            Opacity = config.Bind("Theme", Key, 1f,
                new ConfigDescription("Opacity of the always-on HUD (hotbar, vitals, weight, clock, compass, chat and control tips), from 0.2 to 1. Pop-ups, scan markers and the reticle stay at full strength.",
                    new AcceptableValueRange<float>(HudOpacity.Min, 1f)));
        }
    }
}
