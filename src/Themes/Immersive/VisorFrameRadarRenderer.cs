/*
 * Claims the minimap viewport surface for the immersive theme, but only for a live root named
 * "ZENRIRIX_CommandNetMinimap" while the frame plane exists. Each attachment takes the stock claim
 * on that root and binds itself to the live radar scope. The renderer counts attachments not yet
 * disposed, and HasLiveAttachment reports whether any is open.
 */
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Immersive claims the stock command net minimap through the stock claim
    /// and binds it to the live visor radar scope.
    /// </summary>
    [ImmersiveSurface(HudSurface.MinimapViewport)]
    internal sealed class VisorFrameRadarRenderer : VisorFrameRenderer
    {
        private int _live;

        internal override bool HasLiveAttachment => _live > 0;

        public override HudSurfaceAttachment Attach(Transform root)
        {
            if (!root || !ImmersiveFrame.Plane || root.name != "ZENRIRIX_CommandNetMinimap") return null;
            return new Attachment(this, root);
        }

        internal sealed class Attachment : HudSurfaceAttachment
        {
            private readonly VisorFrameRadarRenderer _owner;
            private readonly HudPrefabAttachment _stock;
            private bool _disposed;

            internal Attachment(VisorFrameRadarRenderer owner, Transform root)
            {
                _owner = owner;
                owner._live++;
                // The stock claim's result is kept only if it is a HudPrefabAttachment; otherwise
                // _stock is null and HoldStock, HandBack and Refresh do nothing.
                _stock = VisorFrameAttachment.StockClaim.Attach(root) as HudPrefabAttachment;
                VisorRadarScope.Live.Bind(this, root);
            }

            internal void HoldStock() => _stock?.HoldStock();
            internal void HandBack() => _stock?.Dispose();
            public override void Refresh() => _stock?.Refresh();

            public override void Dispose()
            {
                // The guard makes Dispose run once, so the live count drops once and the stock
                // attachment is released once.
                if (_disposed) return;
                _disposed = true;
                _owner._live--;
                VisorRadarScope.Live.Unbind(this);
                _stock?.Dispose();
            }
        }
    }
}
