/*
 * Sends a control-tips root to one of two looks, with PromptPresentationPolicy choosing between
 * them: a combat reticle root is bound to a new HairlineReticleAttachment, and a prompt host gets
 * the Hairline prefab through HudControlTipsPrefabRenderer. After a successful prompt attach, the
 * static PromptCursor points at the Cursor child of the host's last child, so it is shared by
 * every renderer instance.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline;

/// <summary>The Hairline control tips: the prompt host gets the Hairline prefab and the
/// combat reticle gets the Hairline chrome. Other roots are declined.
/// <see cref="PromptCursor"/> is the Cursor rect of the newest prompt instance.</summary>
internal sealed class HairlineControlTipsRenderer : HudSurfaceRenderer {
    private readonly HudControlTipsPrefabRenderer _prompt;
    private readonly Func<Transform?> _promptHost;

    internal HairlineControlTipsRenderer(IThemePrefabAssets assets) {
        if (assets == null) throw new ArgumentNullException(nameof(assets));
        // Evaluated at each call, so the host reflects the prefab parent at that time.
        _promptHost = () => ZenririxPromptOverlay.PrefabHost(assets.PrefabParent(HudSurface.ControlTips));
        _prompt = new(assets.PrefabSource(HudTheme.Hairline, "ControlTips"), _promptHost);
    }

    internal static RectTransform? PromptCursor { get; private set; }

    public override HudSurfaceAttachment? Attach(Transform root) {
        switch (PromptPresentationPolicy.RootView(
            root != null && root.GetComponent<CombatReticleHud>() != null,
            ZenririxPromptOverlay.IsPromptHost(root))) {
            case ControlTipsRootView.Reticle:
                return BindReticle(root);

            case ControlTipsRootView.Prompt: {
                var attachment = ((HudSurfaceRenderer)_prompt).Attach(root);
                if (attachment != null)
                    PromptCursor = NewestCursor(_promptHost());
                return attachment;
            }

            default:
                return null;
        }
    }

    private static RectTransform? NewestCursor(Transform? host) {
        var count = host != null ? host.childCount : 0;
        if (count <= 0) return null;
        // The newest instance is taken to be the last child. The result is null when it has no
        // Cursor child or that child is not a RectTransform.
        return host!.GetChild(count - 1).Find("Cursor") as RectTransform;
    }

    private static HudSurfaceAttachment BindReticle(Transform? root) {
        var attachment = new HairlineReticleAttachment();
        // A Bind failure disposes the half-bound attachment before rethrowing.
        try {
            attachment.Bind(root);
            return attachment;
        } catch {
            attachment.Dispose();
            throw;
        }
    }
}
