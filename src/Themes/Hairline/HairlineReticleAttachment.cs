/*
 * Binds to the root's CombatReticleHud and pushes the Hairline ink, accent and stroke through
 * IReticleThemeHost on bind and on each Refresh, releasing the theme chrome on restore. The stroke
 * is 1.5 times LocalPer1080Px, so a 2160-high canvas at matching scale gives 3 local units.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline;

/// <summary>The combat reticle in the Hairline motif: the HUD ink and the warning
/// accent, with a stroke of 1.5 canvas-1080p pixels.</summary>
internal sealed class HairlineReticleAttachment : HudAttachmentBase {
    private CombatReticleHud? _hud;
    private RectTransform? _root;

    internal void Bind(Transform? root) {
        var hud = root != null ? root.GetComponent<CombatReticleHud>() : null;
        if (hud == null) throw new ArgumentException("The root carries no combat reticle.", nameof(root));
        _hud = hud;
        // A root that is not a RectTransform leaves _root null, and LocalPer1080Px then gives 1,
        // for a stroke of 1.5.
        _root = root as RectTransform;
        OnRestore(ReleaseChrome);
        ApplyChrome();
    }

    public override void Refresh() {
        if (IsDisposed) return;
        ApplyChrome();
    }

    protected override void OnDisposed() {
        _hud = null;
        _root = null;
    }

    private void ApplyChrome() {
        if (_hud == null) return;
        // Recomputed on every apply, so the stroke follows changes in canvas height or scale.
        var stroke = HairlineChrome.LocalPer1080Px(_root) * 1.5f;
        ((IReticleThemeHost)_hud).ApplyThemeChrome(ReticleChrome.Themed(HairlineStyle.Ink, HairlineStyle.Accent, stroke));
    }

    private void ReleaseChrome() {
        if (_hud != null) ((IReticleThemeHost)_hud).ReleaseThemeChrome();
    }
}
