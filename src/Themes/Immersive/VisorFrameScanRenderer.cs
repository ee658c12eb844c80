/*
 * Renderer for the visor frame's scan surface. Each Attach opens a new scan attachment into this
 * renderer's own list, and HasLiveAttachment reports whether any attachment in that list is live.
 */
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    [ImmersiveSurface(HudSurface.Scan)]
    internal sealed class VisorFrameScanRenderer : VisorFrameRenderer
    {
        private readonly List<VisorFrameAttachment> _attachments
            = new List<VisorFrameAttachment>(1);

        internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

        public override HudSurfaceAttachment Attach(Transform root)
            => VisorFrameAttachment.Open(new VisorFrameScanAttachment(), root, _attachments);
    }
}
