using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

/// <summary>The ammo row's hairline surface renderer.</summary>
internal sealed class HairlineAmmoRowRenderer : HudSurfaceRenderer
{
    public override HudSurfaceAttachment Attach(Transform root)
    {
        // The root must be a RectTransform and also classify as the ammo row by name.
        if (!(root is RectTransform rect) ||
            HairlineUpgradesHudLook.ClassifyRoot(root.name) != HairlineUpgradesHudRoot.AmmoRow)
            throw new ArgumentException(
                "The ammo row root must be the RectTransform ZENRIRIXUpgrades_AmmoCounterHost.", nameof(root));
        return HairlineAmmoRowAttachment.Attach(rect);
    }
}
