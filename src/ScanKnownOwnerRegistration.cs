using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Registers the known scan mods as owners of the aligned-elements surface.
/// </summary>
internal static class ScanKnownOwnerRegistration
{
    /// <summary>
    /// Kept as constants so registration and any comparison use identical strings.
    /// </summary>
    internal const string BetterItemScanGuid = "SampleDevOne.BetterItemScan";
    internal const string ScanTweaksGuid = "SampleDevTwo.ScanTweaks";

    internal static void RegisterKnownOwners()
    {
        HudSurfaceOwnership.RegisterKnownOwner(
            HudSurface.Scan, BetterItemScanGuid, null);
        HudSurfaceOwnership.RegisterKnownOwner(
            HudSurface.Scan, ScanTweaksGuid, null);
    }
}
