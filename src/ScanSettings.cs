/*
 * Declares four on/off scan options in the Scan config section and exposes each as a flag that
 * reads false until BindConfig has bound it. BindConfig must run with the mod's config file before
 * any flag can turn on.
 */
using BepInEx.Configuration;

namespace SYVADEX;

// The theme's scan behaviours: BepInEx entries on the mod's own config file.
internal static class ScanSettings
{
    internal const string ConfigSection = "Scan";

    internal static ConfigEntry<bool> SweepReveal { get; private set; }
    internal static ConfigEntry<bool> ShowDistance { get; private set; }

    /// <summary>
    /// The null check lets callers read these flags before binding, or when binding was skipped,
    /// and each then reads off instead of throwing.
    /// </summary>
    internal static bool SweepRevealEnabled =>
        SweepReveal != null && SweepReveal.Value;

    internal static bool ShowDistanceEnabled =>
        ShowDistance != null && ShowDistance.Value;

    internal static ConfigEntry<bool> ThreatTags { get; private set; }
    internal static ConfigEntry<bool> PinOnHold { get; private set; }

    internal static bool ThreatTagsEnabled =>
        ThreatTags != null && ThreatTags.Value;

    internal static bool PinOnHoldEnabled =>
        PinOnHold != null && PinOnHold.Value;

    internal static void BindConfig(ConfigFile config)
    {
        // SweepReveal doubles as the already-bound marker, so a second call binds nothing; a null
        // config leaves every entry null and every flag off.
        if (SweepReveal != null || config == null)
        {
            return;
        }
        // Every entry defaults to on, and BepInEx keeps a value already saved in the file over the
        // default.
        SweepReveal = config.Bind(
            ConfigSection,
            "Sweep Reveal",
            true,
            "Hairline theme only. A scan sweeps a ring out from the crosshair and "
            + "reveals tags nearest first while the total counts up against the quota. "
            + "Off shows every tag at once with the game's total and no quota bar.");
        ShowDistance = config.Bind(
            ConfigSection,
            "Show Distance",
            true,
            "Hairline theme only. Each scan tag shows its distance in meters. Off shows "
            + "the game's scan text only.");
        ThreatTags = config.Bind(
            ConfigSection,
            "Threat Tags",
            true,
            "Hairline theme only. Scan tags on creatures get red corner brackets and a "
            + "pulse, and read UNKNOWN ENTITY until the creature is in the bestiary.");
        PinOnHold = config.Bind(
            ConfigSection,
            "Pin On Hold",
            true,
            "Hairline theme only. Holding the scan key pins the most valuable visible "
            + "item for 20 s, with an arrow on the screen edge while it is off screen.");
    }
}
