// Stand-in for Unity's UnityEngine.UI.RectMask2D and Mask. An enabled RectMask2D clips the maskable graphics below
// it to its rect in canvas space (less its padding), intersected with the enabled RectMask2Ds above it, and culls
// those wholly outside; clipping is redone at each canvas render step and when a mask is switched.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : EventSystems.UIBehaviour
    {
        static readonly HashSet<RectMask2D> s_Enabled = new HashSet<RectMask2D>();

        /// <summary>Left, bottom, right and top insets, in the mask's own units.</summary>
        public Vector4 padding { get; set; }

        public RectTransform rectTransform => (RectTransform)transform;

        public override void OnEnable()
        {
            base.OnEnable();
            s_Enabled.Add(this);
            PerformClipping();
        }

        public override void OnDisable()
        {
            s_Enabled.Remove(this);
            base.OnDisable();
            Reclip();
        }

        public virtual void PerformClipping()
        {
            if (isActiveAndEnabled) Reclip();
        }

        void Reclip()
        {
            foreach (MaskableGraphic g in GetComponentsInChildren<MaskableGraphic>())
                if (g.isActiveAndEnabled) g.RecalculateClipping();
        }

        internal static void ClipAll()
        {
            var masks = new List<RectMask2D>(s_Enabled);
            foreach (RectMask2D mask in masks)
                if (mask != null) mask.PerformClipping();
        }

        /// <summary>Intersects the enabled masks from <paramref name="from"/> up; returns how many there were.</summary>
        internal static int ClipFor(Transform from, Canvas canvas, out Rect clip)
        {
            clip = default;
            int count = 0;
            for (Transform t = from; t != null; t = t.parent)
            {
                RectMask2D mask = t.GetComponent<RectMask2D>();
                if (mask == null || !mask.isActiveAndEnabled) continue;
                Rect r = CanvasRect(mask.rectTransform, canvas);
                Vector4 p = mask.padding;
                r = Rect.MinMaxRect(r.xMin + p.x, r.yMin + p.y, r.xMax - p.z, r.yMax - p.w);
                clip = count++ == 0 ? r : Rect.MinMaxRect(Mathf.Max(clip.xMin, r.xMin), Mathf.Max(clip.yMin, r.yMin),
                    Mathf.Min(clip.xMax, r.xMax), Mathf.Min(clip.yMax, r.yMax));
            }
            return count;
        }

        /// <summary>A rect's corners in the root canvas's space (world space when there is no canvas).</summary>
        internal static Rect CanvasRect(RectTransform rect, Canvas canvas)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Transform root = canvas != null ? canvas.rootCanvas.transform : null;
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            foreach (Vector3 world in corners)
            {
                Vector3 p = root != null ? root.InverseTransformPoint(world) : world;
                xMin = Mathf.Min(xMin, p.x); yMin = Mathf.Min(yMin, p.y);
                xMax = Mathf.Max(xMax, p.x); yMax = Mathf.Max(yMax, p.y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : EventSystems.UIBehaviour { }
}
