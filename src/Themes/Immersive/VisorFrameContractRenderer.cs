using System.Collections.Generic;
using UnityEngine;
using GameHudSurfaceAttachment = ZENRIRIXCompany.Experience.UITheme.HudSurfaceAttachment;
using GameHudMotionCue = ZENRIRIXCompany.Experience.UITheme.HudMotionCue;
using GameHudSurface = ZENRIRIXCompany.Experience.UITheme.HudSurface;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Renderer for the ContractCard surface. Each Attach opens a new attachment and tracks it, and any live
/// one counts as live.
/// </summary>
[ImmersiveSurface(GameHudSurface.ContractCard)]
internal sealed class VisorFrameContractRenderer : VisorFrameRenderer
{
    private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);
    internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

    public override GameHudSurfaceAttachment Attach(Transform root)
    {
        return VisorFrameAttachment.Open(new VisorFrameContractAttachment(), root, _attachments);
    }
}
