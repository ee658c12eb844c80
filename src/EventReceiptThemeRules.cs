using ZENRIRIXOwnerKind = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind;

namespace SYVADEX
{
    /// <summary>
    /// Decides whether the receipt binds its theme slot.
    /// </summary>
    internal static class EventReceiptThemeRules
    {
        /// <summary>
        /// Binds only when an experience theme owns the surface and a renderer for it exists.
        /// </summary>
        internal static bool BindsSlot(ZENRIRIXOwnerKind owner, bool themed)
        {
            return owner == ZENRIRIXOwnerKind.ExperienceTheme && themed;
        }
    }
}
