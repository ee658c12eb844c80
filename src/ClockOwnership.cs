using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Ownership of the clock surface, and the known third-party clock owners it yields to.
/// </summary>
internal static class ClockOwnership
{
    /// <summary>
    /// Plugin identifiers registered as known owners of the Clock surface.
    /// </summary>
    internal const string BetterClockGuid = "ClockModAuthor.BetterClock";

    internal const string GeneralImprovementsGuid = "ImprovementsModAuthor.GeneralImprovements";

    /// <summary>
    /// Reads ownership live on the same Clock surface that the clock format's third-party check
    /// uses.
    /// </summary>
    internal static bool Owned => HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Clock);

    /// <summary>
    /// General Improvements counts as owning the clock when it is installed and either its always
    /// show clock or its 24-hour clock option is on.
    /// </summary>
    internal static bool GeneralImprovementsActive(bool installed, bool alwaysShowClock, bool twentyFourHourClock)
        => installed && (alwaysShowClock || twentyFourHourClock);

    /// <summary>
    /// Registers the known clock owners with the shared ownership catalogue.
    /// </summary>
    internal static void RegisterKnownOwners(System.Func<bool> generalImprovementsActive)
    {
        // General Improvements counts as an owner only as decided by the caller's predicate.
        HudSurfaceOwnership.RegisterKnownOwner(
            HudSurface.Clock, GeneralImprovementsGuid, generalImprovementsActive);
        // Better Clock is registered for the same surface without a predicate.
        HudSurfaceOwnership.RegisterKnownOwner(
            HudSurface.Clock, BetterClockGuid, null);
    }
}
