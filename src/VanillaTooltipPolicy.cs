/*
 * Holds layout constants for the vanilla tooltip and the rules that pick its effective type and
 * minimal top position.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// The final zero-normal state vanilla-tooltip policy owns. Label mutation belongs to
    /// VanillaTooltipLabelStyle; attachment/augmentation to HudTooltip; composition to HudRoot.
    /// </summary>
    internal static class VanillaTooltipPolicy
    {
        internal const float RightInset = 24f;
        internal const float RestingTop = 224f;
        internal const float LineWidth = 460f;
        internal const float LineHeight = 26f;
        internal const float LineSpacing = 27f;
        internal const float FontSize = 24f;

        /// <summary>
        /// The chosen type applies only under the Vanilla theme with no surface owner; any other
        /// combination falls back to Vanilla.
        /// </summary>
        internal static VanillaTooltipType Effective(
            VanillaTooltipType chosen, HudTheme theme, HudSurfaceOwner owner)
        {
            return theme == HudTheme.Vanilla
                && owner.Kind == HudSurfaceOwnerKind.None
                ? chosen
                : VanillaTooltipType.Vanilla;
        }

        /// <summary>
        /// Returns the largest of the three values. Example: 200 and 250 give 250, while 100 and
        /// 150 give 224.
        /// </summary>
        internal static float MinimalTop(float reservedTop, float stackBottom)
        {
            return Math.Max(RestingTop, Math.Max(reservedTop, stackBottom));
        }
    }
}
