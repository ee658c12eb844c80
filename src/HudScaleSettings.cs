using BepInEx.Configuration;

namespace SYVADEX
{
    /// <summary>
    /// The HUD scale setting and its bounds.
    /// </summary>
    internal static class HudScaleSettings
    {
        internal const string ConfigSection = "Theme";
        internal const string ScaleKey = "HUD Scale";

        /// <summary>
        /// The HUD box's scale floor and ceiling.
        /// </summary>
        internal const float MinScale = 0.7f;
        /// <summary>
        /// A ceiling of 1 means the HUD only ever shrinks. SetScale clamps to the same bounds.
        /// </summary>
        internal const float MaxScale = 1f;

        /// <summary>
        /// Null until <see cref="BindConfig"/> has run.
        /// </summary>
        internal static ConfigEntry<float> Scale { get; private set; }

        internal static void BindConfig(ConfigFile config)
        {
            // Binds only once. A second call, or a null config, leaves the first binding in place.
            if (Scale is not null || config is null) { return; }
            Scale = config.Bind(
                ConfigSection,
                ScaleKey,
                1f,
                new ConfigDescription(
                    "Shrinks the HUD toward the screen centre; 1 is the game's size. The reticle keeps its size.",
                    new AcceptableValueRange<float>(MinScale, MaxScale)));
        }
    }
}
