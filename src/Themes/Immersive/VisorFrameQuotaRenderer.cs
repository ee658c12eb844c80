using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// <summary>The quota banners' strip inside the visor'd ship plane: the
/// fired report where there is one, else the quota banners.</summary>
[ImmersiveSurface(HudSurface.RoundEndQuota)]
internal sealed class VisorFrameQuotaRenderer : VisorFrameRenderer
{
    /// <summary>Live while any of its attachments is.</summary>
    internal override bool HasLiveAttachment
    {
        get
        {
            return VisorFrameAttachment.AnyLive(_attachments);
        }
    }
    /// <summary>The fired report takes the strip ahead of the quota banners;
    /// null when neither attaches.</summary>
    public override HudSurfaceAttachment Attach(Transform root)
    {
        HUDManager hud = HUDManager.Instance;
        // The fired report is tried first, and the quota banners only when it declines the root.
        // Open records the result in _attachments, which HasLiveAttachment scans.
        VisorFrameAttachment strip = VisorFrameFiredAttachment.For(root, hud)
            ?? (VisorFrameAttachment)VisorFrameQuotaAttachment.For(root, hud);
        return strip != null ? VisorFrameAttachment.Open(strip, root, _attachments) : null;
    }
    private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(2);
}
