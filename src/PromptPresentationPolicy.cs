/*
 * Static rules keyed on the surface owner's kind: None means the stock column is used,
 * ExperienceTheme means raw control tips are composed, and any other kind gets neither. The class
 * also holds the column's layout constants and the duplicate-free append that PromptComposer uses
 * for every row.
 */
using ZENRIRIXCompany.Experience;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // Decides which surface owns the prompt column and which rows it composes.
    internal static class PromptPresentationPolicy
    {
        internal const float ColumnWidth = 436f;
        internal const float RightMargin = 24f;
        internal const float BaseTop = 224f;

        internal static bool IncludesRawControlTips(HudSurfaceOwner owner)
            => owner.Kind == HudSurfaceOwnerKind.ExperienceTheme;

        internal static bool ComposesRawControlTips(HudSurfaceOwner owner, bool tipsHidden)
            => !tipsHidden && IncludesRawControlTips(owner);

        internal static bool UsesStockColumn(HudSurfaceOwner owner)
            => owner.Kind == HudSurfaceOwnerKind.None;

        /// <summary>
        /// True for anything in the prompt subtree, and for a control-tip target whenever a
        /// non-stock owner holds the surface.
        /// </summary>
        internal static bool BlocksPresetTint(
            bool promptSubtree,
            bool controlTipTarget,
            HudSurfaceOwner owner)
            => promptSubtree || (controlTipTarget && owner.Kind != HudSurfaceOwnerKind.None);

        /// <summary>
        /// Only the stock owner tints the stock hold graphic, and only when StockHudHandback allows
        /// that graphic.
        /// </summary>
        internal static bool ShouldTintStockHold(HudSurfaceOwner owner, object holdGraphic)
            => holdGraphic != null
                && owner.Kind == HudSurfaceOwnerKind.None
                && StockHudHandback.MayTint(holdGraphic);

        /// <summary>
        /// The larger of the two, so a reservation below baseTop never moves the stack past it.
        /// </summary>
        internal static float StackTop(float baseTop, float reservedTop)
            => System.Math.Max(baseTop, reservedTop);

        internal static bool BindsThemeSlot(
            HudSurfaceOwner owner,
            bool viewExists,
            bool themeRenders)
            => viewExists && themeRenders && IncludesRawControlTips(owner);

        // The reticle wins over the prompt host; without either, none.
        internal static ControlTipsRootView RootView(
            bool reticleRoot,
            bool promptHost)
        {
            if (reticleRoot) return ControlTipsRootView.Reticle;
            return promptHost ? ControlTipsRootView.Prompt : ControlTipsRootView.None;
        }

        // Hidden is decided BEFORE the hover rule, never derived from it inside
        // the view: an icon stock has hidden must never read as "available".
        internal static PromptCursorState CursorState(
            bool iconShown,
            bool reticleSuppressesIcon,
            bool hoveringTrigger,
            bool triggerInteractable,
            bool showsDisabledHoverIcon)
        {
            if (!iconShown || reticleSuppressesIcon)
                return PromptCursorState.Hidden;
            // Disabled needs all three: hovering, a non-interactable trigger and a disabled-hover
            // icon; any other shown icon is Active.
            return hoveringTrigger && !triggerInteractable && showsDisabledHoverIcon
                ? PromptCursorState.Disabled
                : PromptCursorState.Active;
        }

        internal static bool AppendDistinct(
            string[] rows,
            ref int count,
            string text,
            bool rawControlTip,
            HudSurfaceOwner owner)
        {
            // Raw tips are refused for owners that exclude them; a full array and null or blank
            // text are refused too.
            if ((rawControlTip && !IncludesRawControlTips(owner))
                || count >= rows.Length || string.IsNullOrWhiteSpace(text)) return false;
            // Ordinal, linear comparison against the rows already placed; on success the text goes
            // at the old count, e.g. count 2 becomes 3 with the text at index 2.
            for (int i = 0; i < count; i++)
                if (string.Equals(rows[i], text, System.StringComparison.Ordinal))
                    return false;
            rows[count++] = text;
            return true;
        }
    }
}
