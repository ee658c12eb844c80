using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    // The renderer tracks every attachment it hands out, so the frame can ask whether any of them
    // is still alive.
    [ImmersiveSurface(HudSurface.Loading)]
    internal sealed class VisorFrameLoadingRenderer : VisorFrameRenderer
    {
        private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);

        internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

        /// <summary>
        /// Open records the new loading attachment in _attachments, which is how HasLiveAttachment
        /// can see it.
        /// </summary>
        public override HudSurfaceAttachment Attach(Transform root)
        {
            return VisorFrameAttachment.Open(new VisorFrameLoadingAttachment(), root, _attachments);
        }
    }
}
