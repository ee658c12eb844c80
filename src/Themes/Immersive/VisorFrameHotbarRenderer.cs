/*
 * Renders the visor hotbar surface. Each Attach opens a new VisorFrameHotbarAttachment bound to
 * this renderer under the given root, tracked in the shared list that HasLiveAttachment checks.
 */
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// <summary>Owns the hotbar's wall and control rungs for the active visor window.</summary>
[ImmersiveSurface(HudSurface.Hotbar)]
internal sealed class VisorFrameHotbarRenderer : VisorFrameRenderer
{
    private readonly System.Collections.Generic.List<VisorFrameAttachment> _attachments =
        new System.Collections.Generic.List<VisorFrameAttachment>(1);

    internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

    public override HudSurfaceAttachment Attach(Transform root) =>
        VisorFrameAttachment.Open(new VisorFrameHotbarAttachment(this), root, _attachments);
}
