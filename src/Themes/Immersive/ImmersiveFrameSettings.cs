using BepInEx.Configuration;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    ///  The visor frame's own settings: how strongly the frame's glass light reads everything the frame draws,
    ///  saved to the config file handed to `BindConfig`.
    /// </summary>
    internal static class ImmersiveFrameSettings
    {
        /// <summary> The Light entry's declared name. </summary>
        internal const string LightKey = "Immersive Light";

        /// <summary> The default light strength. </summary>
        internal const float DefaultLight = 1f;
        static ConfigEntry<float> _light;

        /// <summary>
        ///  The light entry itself, null until bound.
        /// </summary>
        internal static ConfigEntry<float> LightEntry { get { return _light; } }

        /// <summary> Whether the saved HUD Theme is the Immersive one, read at each access; false while the setting does not exist. </summary>
        internal static bool SettingIsImmersive
        {
            // With no HUD Theme setting, this is false and Sync stands the frame down.
            get { return UiTheme.HudThemeSetting != null && HandlerWanted(UiTheme.HudThemeSetting.Value); }
        }

        /// <summary> The resolved light strength this draw reads: the Light option, clamped; the default while unbound. </summary>
        internal static float Light
        {
            get
            {
                if (_light == null)
                {
                    return DefaultLight;
                }

                // The config range is 0 to 2. The value is clamped again at every read.
                return VisorHudLightModel.ClampStrength(_light.Value);
            }
        }

        /// <summary> The light's edit stamp: bumps on every resolved-value change, so readers skip their work on the frames nothing changed. </summary>
        internal static int LightVersion { get; private set; }

        /// <summary> True when the saved HUD Theme is the Immersive one. </summary>
        internal static bool HandlerWanted(HudTheme saved) { return saved == HudTheme.Immersive; }

        /// <summary> Binds the light entry to the given config file, once. </summary>
        internal static void BindConfig(ConfigFile config)
        {
            // A null config leaves the entry unbound, so Light keeps returning the default.
            if (_light != null || config == null)
            {
                return;
            }

            _light = config.Bind(
                "Theme",
                LightKey,
                DefaultLight,
                new ConfigDescription(
                    "With HUD Theme Immersive: how strongly the visor's glass lights everything the frame draws on it: " +
                    "scan lines, shimmer, slow breathing, the rolling band and the brief flutters, and the value pulse. Above 0 the HUD " +
                    "also flickers as your sanity drops; 0 draws it plain without that flicker (Insanity HUD Dropout is a key of its own); 2 doubles the light.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The seed is the bound value, so a saved value that differs from the default does not
            // bump LightVersion at startup.
            _lightSeen = Light;
            _light.SettingChanged += (sender, args) => { ObserveLight(); };
        }

        /// <summary> Config subscription: one bump per resolved-value change (`Light`). </summary>
        static void ObserveLight()
        {
            float resolved = Light;
            // A change that resolves to the same value, such as rewriting the same number, leaves
            // LightVersion alone.
            if (resolved == _lightSeen)
            {
                return;
            }

            _lightSeen = resolved;
            LightVersion++;
        }

        static float _lightSeen = DefaultLight;
    }
}
