/*
 * Accepts only a RectTransform whose name HairlineUpgradesHudLook classifies as the perk-status
 * root, throws ArgumentException otherwise, and hands a valid root to
 * HairlinePerkStatusAttachment.Attach.
 */
using System;

using UnityEngine;

using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline
{
    internal sealed class HairlinePerkStatusRenderer : HudSurfaceRenderer
    {
        public override HudSurfaceAttachment Attach(Transform root)
        {
            RectTransform rectTransform = root as RectTransform;
            // rectTransform is null exactly when the type test fails, so the attachment never
            // receives null.
            if (!(root is RectTransform) ||
                HairlineUpgradesHudLook.ClassifyRoot(root.name) != HairlineUpgradesHudRoot.PerkStatus)
            {
                throw new ArgumentException(
                    "The perk status root must be the RectTransform ZENRIRIXPerkStatus.", nameof(root));
            }

            return HairlinePerkStatusAttachment.Attach(rectTransform);
        }
    }
}
