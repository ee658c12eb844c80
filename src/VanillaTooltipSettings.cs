using System;

namespace SYVADEX;

/// <summary>
/// The control-tips style setting, stored in the <c>Elements</c> section.
/// </summary>
internal static class VanillaTooltipSettings
{
    internal const string ConfigSection = "Elements";

    internal static BepInEx.Configuration.ConfigEntry<VanillaTooltipType> Type { get; private set; }

    /// <summary>The style the hook acts on. Unknown values fall back to Vanilla.</summary>
    internal static VanillaTooltipType Current
    {
        get
        {
            // Before binding, the enum's default value goes through the same check.
            VanillaTooltipType type = Type != null ? Type.Value : default;
            if (type != VanillaTooltipType.Straightened && type != VanillaTooltipType.Minimal)
                return VanillaTooltipType.Vanilla;
            return type;
        }
    }

    internal static void BindConfig(BepInEx.Configuration.ConfigFile config)
    {
        // Binding happens once. Later calls and a null config are ignored.
        if (Type != null || config == null) return;
        Type = config.Bind(
            ConfigSection,
            "Control Tip Style",
            VanillaTooltipType.Vanilla,
            "Vanilla theme only. Vanilla keeps the game's tilted control tips; " +
            "Straightened removes the tilt; Minimal shows them flat and smaller " +
            "in the top-right column.");
    }
}
