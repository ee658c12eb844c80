using TMPro;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// Treatment-2 executor of the fired/round-end screen.
    internal sealed class VisorFrameFiredAttachment : VisorFrameAttachment
    {
        private readonly VisorQuotaLayoutView _view;   // the BACK ribbon executor, shared shape and text
        private readonly RectTransform _root;          // the object the stock animator drives
        private readonly CanvasGroup[] _ancestors;
        private readonly System.Action _onChanged;     // kept so unsubscribing removes the same delegate
        private IHudRoundEndSource _source;
        private readonly VisorFiredModel _model = new VisorFiredModel();

        private VisorFrameFiredAttachment(RectTransform root) : base("FiredScreen")
        {
            _view = new VisorQuotaLayoutView(this, _model.Layout);
            _root = root;
            _ancestors = root.GetComponentsInParent<CanvasGroup>(true);
            // Read runs on every Changed event and also directly from BindSource.
            _onChanged = Read;            // cache one delegate: a fresh method-group conversion per bind would not unsubscribe
        }

        internal static VisorFrameFiredAttachment For(Transform root, HUDManager hud)
        {
            // Attaches only to the HUD's fired animator object itself, not to its children.
            if (root == null || hud == null || hud.playersFiredAnimator == null
                || hud.playersFiredAnimator.transform != root) return null;
            RectTransform rect = root as RectTransform;
            // Both stock panels must be present, since ClaimStock hands over exactly these two.
            if (rect == null || root.Find(StockPanels[0]) == null || root.Find(StockPanels[1]) == null) return null;
            return new VisorFrameFiredAttachment(rect);
        }
        public override void BindSource(IHudSurfaceSource source)
        {
            // The old source is dropped first, so a rebind never leaves a second subscription.
            Unsubscribe();
            _source = source as IHudRoundEndSource;
            if (_source != null) _source.Changed += _onChanged;
            // Reads at once, so the current state shows without waiting for a Changed event.
            Read();
            // The alpha model catches the stock's current state only once the glass exists.
            if (Built) { _model.Catch(StockShown(), Time.unscaledTime); Show(); }
        }
        public override void UseLight(VisorHudLight light) { _view.UseLight(light); }
        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
        { return new VisorStockLeaves(stockRoot, StockPanels); }
        protected override void ReleaseOtherStock() { Unsubscribe(); }   // the stock animator keeps running on the glass
        protected override void Build(RectTransform root)
        {
            VisorFrameGlassBend.FreeOfRootGate(Group);   // the glass survives the stock's gate-off
            _model.SetAdvance(_view.Build(root, Font()));
            root.gameObject.AddComponent<Driver>().Owner = this;   // late: past the stock animator's own final write
            _model.Catch(StockShown(), Time.unscaledTime);
            Show();
        }

        private void Tick()
        {
            VisorHudLight.Follow();
            bool shown = StockShown();
            if (!_model.Wakes(shown)) return;   // steady state away from the stock's own motion: the group holds at 0
            if (shown) Refresh();               // body caught at the first visible tick, then once per live leg move (e.g. vortex swap)
            _model.Step(shown, Time.unscaledTime);
            Show();
        }

        private void Show()
        {
            _view.Draw();
            float current = _model.Alpha;
            // Zero stays exactly zero and is not scaled.
            SetGroupAlpha(current > 0f ? current * VisorFrameGlassBend.GateAlpha : 0f);
        }

        /// Keyed to the stock panel like the quota banner: shown while the stock is visible
        /// and has height.
        private bool StockShown()
        {
            // A zero-height stock rect counts as hidden even while its alpha is visible.
            return VisorQuotaBannerModel.Shows(VisorQuotaStock.Alpha(_root, _ancestors))
                && _root.rect.height > 0f;
        }
        private void Read()
        {
            // No source, or no state, gives null title and body.
            HudRoundEndState state = _source?.Current;
            _model.SetFired(state?.FiredTitle, state?.FiredBody);
        }
        private void Unsubscribe()
        {
            if (_source != null) _source.Changed -= _onChanged;
            _source = null;
        }

        private static readonly string[] StockPanels = { "MaskImage", "Stats" };

        private sealed class Driver : MonoBehaviour
        {
            internal VisorFrameFiredAttachment Owner;
            private void LateUpdate() { Owner?.Tick(); }   // wakes the group off stock writes
        }
    }
}
