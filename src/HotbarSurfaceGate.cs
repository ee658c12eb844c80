using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Who draws each half of the hotbar strip, read from the HUD surface ownership registry.
    /// </summary>
    internal static class HotbarSurfaceGate
    {
        /// <summary>
        /// Read fresh on every access, so an ownership change takes effect on the next read.
        /// </summary>
        internal static bool HotbarOwned
        {
            get { return HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Hotbar); }
        }

        internal static bool UtilitySlotOwned
        {
            get { return HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.UtilitySlot); }
        }
    }
}
