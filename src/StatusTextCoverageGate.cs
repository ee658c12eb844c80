using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>The ownership conditions a restyled notice element must hold to be drawn.</summary>
    internal static class StatusTextCoverageGate
    {
        /// <summary>True while the notice-queue surface is owned by ZENRIRIX UI's theme.</summary>
        internal static bool NotificationQueueActive =>
            HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Notifications);

        /// <summary>True while the hands-full line may be drawn: the notice surface is owned, the hotbar is not, and no other mod claims the line.</summary>
        internal static bool HandsFullNoticeActive =>
            HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Notifications)
            && !HotbarSurfaceGate.HotbarOwned
            && !HudKnownOwnerRegistration.IsStockPartForeign(StockPart.HandsFull);

        /// <summary>True while the clock frame may be drawn.</summary>
        internal static bool ClockChromeActive => ClockOwnership.Owned;
    }
}
