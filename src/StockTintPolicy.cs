using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Whether the scan meter's stock colors may be re-inked.
/// </summary>
internal static class StockScanTintGate
{
    /// <summary>
    /// False while a third party owns the scan surface outright.
    /// </summary>
    internal static bool MayTint =>
        !(HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Scan).Kind == HudSurfaceOwnerKind.Mod);

    /// <summary>
    /// Whether tinting is allowed and the scan fade is not owned elsewhere.
    /// </summary>
    internal static bool MayFade => MayTint && !HudKnownOwnerRegistration.IsStockPartForeign(StockPart.ScanFade);
}

/// <summary>
/// Which presets tint the game's stock colors.
/// </summary>
internal static class StockTintPolicy
{
    /// <summary>
    /// Every preset but none tints.
    /// </summary>
    internal static bool Tints(HudColorPreset effectivePreset) => effectivePreset != HudColorPreset.VanillaUi;
}
