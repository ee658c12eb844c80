using BepInEx.Configuration;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>The Clock Format setting.</summary>
internal static class ClockFormatSettings
{
    internal const string ConfigSection = "Elements";

    internal static ConfigEntry<ClockFormat> Format { get; private set; }
    /// <summary>
    /// Anything other than TwentyFourHour, including an unbound entry, reads as TwelveHour.
    /// </summary>
    internal static ClockFormat Current => Format?.Value == ClockFormat.TwentyFourHour
        ? ClockFormat.TwentyFourHour : ClockFormat.TwelveHour;

    /// <summary>
    /// The format in force: the user's choice, unless another mod owns the clock surface, in which
    /// case the 24-hour reformat stands down. Checked live, not cached.
    /// </summary>
    internal static ClockFormat Effective => Current == ClockFormat.TwentyFourHour
                                             && HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Clock).Kind
                                             != HudSurfaceOwnerKind.Mod
        ? ClockFormat.TwentyFourHour : ClockFormat.TwelveHour;

    internal static void BindConfig(ConfigFile config)
    {
        // Binds only once. Later calls and a null config are ignored.
        if (Format != null || config == null) return;
        Format = config.Bind(ConfigSection, "Clock Format", ClockFormat.TwelveHour,
            "TwelveHour keeps the game's clock text (7:42 AM). TwentyFourHour shows 07:42 with no AM or PM, in every theme; it yields to a third-party clock owner.");
    }
}
