/*
 * Accepts only a RectTransform whose name HairlineUpgradesHudLook classifies as the minimap root,
 * throws ArgumentException for anything else, and hands a valid root to
 * HairlineMinimapAttachment.Attach.
 */
using System;

using UnityEngine;

using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline
{
    internal sealed class HairlineMinimapRenderer : HudSurfaceRenderer
    {
        public override HudSurfaceAttachment Attach(Transform root)
        {
            RectTransform rect = root as RectTransform;
            // rect is null exactly when the type test fails, so Attach never receives null.
            if (!(root is RectTransform) ||
                HairlineUpgradesHudLook.ClassifyRoot(root.name) != HairlineUpgradesHudRoot.Minimap)
            {
                throw new ArgumentException(
                    "The minimap root must be the RectTransform ZENRIRIX_CommandNetMinimap.", nameof(root));
            }

            return HairlineMinimapAttachment.Attach(rect);
        }
    }
}
