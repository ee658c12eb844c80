using ZENRIRIXCompany.Experience;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>Reports whether the theme owns the chat and compass surfaces.</summary>
    internal static class UiCoverageArbiter
    {
        /// <summary>Whether the theme owns the surface of the given element.</summary>
        internal static bool IsActive(UiCoverageElement element)
        {
            switch (element)
            {
                case UiCoverageElement.Chat:
                    return HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Chat);
                case UiCoverageElement.Compass:
                    return HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Compass);
                // Elements other than chat and compass never report as covered, whatever their
                // surface ownership.
                default:
                    return false;
            }
        }
    }
}
