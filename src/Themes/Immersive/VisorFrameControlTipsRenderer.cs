/*
 * Chooses the control tips attachment for a root: the policy maps whether the root carries a
 * combat reticle and whether it hosts the prompt overlay to a reticle view, a prompt view or
 * nothing. Both kinds of attachment are opened into one list, which also answers whether any is
 * live, and they share one reach envelope.
 */
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using SYVADEX.Themes.Shared;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    [ImmersiveSurface(HudSurface.ControlTips)]
    internal sealed class VisorFrameControlTipsRenderer : VisorFrameRenderer
    {
        internal override bool HasLiveAttachment
        { get { return VisorFrameAttachment.AnyLive(_attachments); } }

        public override HudSurfaceAttachment Attach(Transform root)
        {
            // A null root counts as having no reticle.
            switch (PromptPresentationPolicy.RootView(root != null
                && root.GetComponent<CombatReticleHud>() != null,
                ZenririxPromptOverlay.IsPromptHost(root)))
            {
                case ControlTipsRootView.Reticle:
                    return VisorFrameAttachment.Open(
                        new VisorFrameReticleAttachment(_reach), root, _attachments);
                case ControlTipsRootView.Prompt:
                    return OpenPrompt(root);
                default:
                    return null;
            }
        }

        private HudSurfaceAttachment OpenPrompt(Transform root)
        {
            var attachment = new VisorFrameControlTipsAttachment(_hairline, _reach);
            // An attachment that did not bind is disposed rather than kept.
            var handle = VisorFrameAttachment.Open(attachment, root, _attachments);
            // A null handle or a bound attachment is returned as it is.
            if (handle == null || attachment.Bound) { return handle; }
            handle.Dispose();
            return null;
        }

        private readonly List<VisorFrameAttachment> _attachments
            = new List<VisorFrameAttachment>(2);
        // One reach envelope shared by the reticle and the prompt.
        private readonly VisorCrosshairReach _reach = new VisorCrosshairReach();
        private readonly HairlineControlTipsRenderer _hairline
            = new HairlineControlTipsRenderer(ThemeBundlePrefabAssets.Instance);
    }
}
