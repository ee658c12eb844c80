/*
 * Rejects a root that is not a RectTransform with ArgumentException and otherwise returns the belt
 * attachment, never null.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

internal sealed class HairlineEscalationBeltRenderer : HudSurfaceRenderer {
    public override HudSurfaceAttachment? Attach(Transform root) =>
        HairlineEscalationBeltAttachment.Attach(
            root as RectTransform ?? throw new ArgumentException("The escalation belt root must be a RectTransform.", nameof(root)));
}
