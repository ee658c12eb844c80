// Stand-in for Unity's UnityEngine.UI.LayoutElement, AspectRatioFitter and CanvasScaler. The fitter fits its rect
// to the parent at its ratio (FitInParent) at each canvas render step; the scaler gives its canvas its scale factor.
namespace UnityEngine.UI
{
    public class LayoutElement : EventSystems.UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : EventSystems.UIBehaviour
    {
        /// <summary>
        /// Unity's fitter also has WidthControlsHeight, HeightControlsWidth and EnvelopeParent;
        /// here only FitInParent acts.
        /// </summary>
        public enum AspectMode { None, FitInParent = 3 }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;

        public override void OnEnable()
        {
            base.OnEnable();
            Canvas.willRenderCanvases += Fit;
        }

        public override void OnDisable()
        {
            Canvas.willRenderCanvases -= Fit;
            base.OnDisable();
        }

        void Fit()
        {
            if (aspectMode != AspectMode.FitInParent || !(transform.parent is RectTransform parent) || aspectRatio <= 0f) return;
            var rt = (RectTransform)transform;
            Vector2 size = parent.rect.size;
            Vector2 fitted = size.y * aspectRatio <= size.x ? new Vector2(size.y * aspectRatio, size.y) : new Vector2(size.x, size.x / aspectRatio);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = fitted - size;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        float _scaleFactor = 1f;

        /// <summary>
        /// Never read: the canvas always gets scaleFactor, while Unity's scaler derives the factor
        /// from this mode.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }

        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = Mathf.Max(0.01f, value);
                Apply();
            }
        }

        /// <summary>
        /// Disabling keeps the scale here; Unity's scaler resets it to 1.
        /// </summary>
        public override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        void Apply()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (isActiveAndEnabled && canvas != null && canvas.isRootCanvas) canvas.scaleFactor = _scaleFactor;
        }
    }
}
