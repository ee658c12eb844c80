// Stand-in for Unity's UnityEngine.UI.Graphic and MaskableGraphic: colour, material, raycast target and the dirty
// flags; at the canvas render step a dirty graphic builds its mesh (OnPopulateMesh, then the IMeshModifier
// components on its object) into its CanvasRenderer. A maskable graphic takes its rect clip and cull from the
// enabled RectMask2Ds above it.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public class Graphic : UIBehaviour, ICanvasElement
    {
        static readonly VertexHelper s_VertexHelper = new VertexHelper();
        static Material s_DefaultUI;
        public static Texture2D s_WhiteTexture = Texture2D.whiteTexture;

        Color _color = Color.white;
        Material _material;
        bool _raycastTarget = true;
        internal bool VerticesDirty, MaterialDirty;
        protected bool useLegacyMeshGeneration { get; set; } = true;

        /// <summary>Unity's default UI material: the "UI/Default" shader.</summary>
        public static Material defaultGraphicMaterial =>
            s_DefaultUI ??= new Material(Shader.Find("UI/Default") ?? Shader.Create("UI/Default")) { name = "Default UI Material" };

        public virtual Color color
        {
            get => _color;
            set
            {
                if (_color == value) return;
                _color = value;
                SetVerticesDirty();
            }
        }

        public virtual Material material
        {
            get => _material != null ? _material : defaultGraphicMaterial;
            set
            {
                if (_material == value) return;
                _material = value;
                SetMaterialDirty();
            }
        }

        public virtual Texture mainTexture => s_WhiteTexture;

        public virtual bool raycastTarget
        {
            get => _raycastTarget;
            set => _raycastTarget = value;
        }

        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        /// <summary>The nearest enabled Canvas on this object or above it.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        internal void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            VerticesDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            MaterialDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        public override void OnEnable()
        {
            base.OnEnable();
            GraphicRegistry.Graphics.Add(this);
            SetAllDirty();
        }

        public override void OnDisable()
        {
            GraphicRegistry.Graphics.Remove(this);
            CanvasUpdateRegistry.Unregister(this);
            if (GetComponent<CanvasRenderer>() != null) canvasRenderer.Clear();
            base.OnDisable();
        }

        public override void OnDestroy()
        {
            GraphicRegistry.Graphics.Remove(this);
            base.OnDestroy();
        }

        public override void OnRectTransformDimensionsChange()
        {
            if (gameObject.activeInHierarchy) SetVerticesDirty();
        }

        public override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            SetAllDirty();
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender || canvasRenderer.cull) return;
            if (VerticesDirty)
            {
                VerticesDirty = false;
                UpdateGeometry();
            }
            // The material flag is cleared without anything reaching the renderer, and mainTexture
            // is never read; Unity's Graphic passes its material and texture to the CanvasRenderer
            // at this step.
            MaterialDirty = false;
        }

        /// <summary>A graphic un-culled while dirty goes back into the rebuild queue.</summary>
        public virtual void OnCullingChanged()
        {
            if (!canvasRenderer.cull && (VerticesDirty || MaterialDirty)) CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        void ICanvasElement.LayoutComplete() { }
        void ICanvasElement.GraphicUpdateComplete() { }
        bool ICanvasElement.IsDestroyed() => this == null;

        /// <summary>Builds the mesh: OnPopulateMesh, then every enabled IMeshModifier on this object, into the renderer.</summary>
        void UpdateGeometry()
        {
            VertexHelper vh = s_VertexHelper;
            vh.Clear();
            if (rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f) OnPopulateMesh(vh);
            foreach (IMeshModifier modifier in GetComponents<IMeshModifier>())
                if (!(modifier is Behaviour b) || b.isActiveAndEnabled) modifier.ModifyMesh(vh);
            canvasRenderer.SetMesh(vh.Vertices, vh.Indices);
        }

        /// <summary>The default mesh: one quad over the rect in the graphic's colour.</summary>
        public virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class MaskableGraphic : Graphic
    {
        bool _maskable = true, _clipped;

        public bool maskable
        {
            get => _maskable;
            set
            {
                if (_maskable == value) return;
                _maskable = value;
                RecalculateClipping();
            }
        }

        public override void OnEnable()
        {
            base.OnEnable();
            RecalculateClipping();
        }

        public override void OnDisable()
        {
            base.OnDisable();
            RecalculateClipping();
        }

        public override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            RecalculateClipping();
        }

        /// <summary>
        /// Takes the clip of the enabled RectMask2Ds above (their canvas rects intersected) and culls against it; a
        /// graphic that leaves its masks is unclipped and unculled.
        /// </summary>
        public virtual void RecalculateClipping()
        {
            // Only RectMask2D clips here; Unity's MaskableGraphic also masks through the stencil
            // buffer under Mask components.
            if (_maskable && isActiveAndEnabled && RectMask2D.ClipFor(transform.parent, canvas, out Rect clip) > 0)
            {
                _clipped = true;
                canvasRenderer.EnableRectClipping(clip);
                Cull(clip, true);
            }
            else if (_clipped)
            {
                _clipped = false;
                canvasRenderer.DisableRectClipping();
                SetCull(false);
            }
        }

        public virtual void Cull(Rect clipRect, bool validRect) =>
            SetCull(!validRect || !Overlaps(clipRect, RectMask2D.CanvasRect(rectTransform, canvas)));

        void SetCull(bool cull)
        {
            if (canvasRenderer.cull == cull) return;
            canvasRenderer.cull = cull;
            OnCullingChanged();
        }

        static bool Overlaps(Rect a, Rect b) => b.xMax > a.xMin && b.xMin < a.xMax && b.yMax > a.yMin && b.yMin < a.yMax;
    }

    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    /// <summary>The queues of elements waiting for a layout or graphic rebuild, run at the canvas render step.</summary>
    public class CanvasUpdateRegistry
    {
        static CanvasUpdateRegistry s_Instance;
        static bool s_Layout, s_Graphics;
        readonly List<ICanvasElement> _layout = new List<ICanvasElement>();
        readonly List<ICanvasElement> _graphics = new List<ICanvasElement>();

        public static CanvasUpdateRegistry instance => s_Instance ??= new CanvasUpdateRegistry();

        CanvasUpdateRegistry() => Canvas.HookRenderStep();

        public static bool IsRebuildingLayout() => s_Layout;
        public static bool IsRebuildingGraphics() => s_Graphics;

        public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element) => Add(instance._layout, element);

        internal static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element) => Add(instance._graphics, element);

        internal static void Unregister(ICanvasElement element)
        {
            instance._layout.Remove(element);
            instance._graphics.Remove(element);
        }

        static bool Add(List<ICanvasElement> queue, ICanvasElement element)
        {
            // An element queued while its queue is being run is kept and runs at the next render
            // step; Unity refuses a graphic registered during its graphic rebuild loop and logs an
            // error.
            if (element == null || queue.Contains(element)) return false;
            queue.Add(element);
            return true;
        }

        /// <summary>Runs first whenever the canvases are about to render (Canvas raises it before willRenderCanvases).</summary>
        internal void PerformUpdate()
        {
            s_Layout = true;
            // The layout queue runs in the order elements were added; Unity sorts it so that
            // parents rebuild before their children.
            ICanvasElement[] layout = Take(_layout);
            try
            {
                for (CanvasUpdate step = CanvasUpdate.Prelayout; step <= CanvasUpdate.PostLayout; step++)
                    foreach (ICanvasElement element in layout)
                        if (!element.IsDestroyed()) Run(element, step);
                foreach (ICanvasElement element in layout) element.LayoutComplete();
            }
            finally { s_Layout = false; }

            RectMask2D.ClipAll();

            s_Graphics = true;
            ICanvasElement[] graphics = Take(_graphics);
            try
            {
                for (CanvasUpdate step = CanvasUpdate.PreRender; step <= CanvasUpdate.LatePreRender; step++)
                    foreach (ICanvasElement element in graphics)
                        if (!element.IsDestroyed() && (!(element is Graphic g) || g.IsActive())) Run(element, step);
                foreach (ICanvasElement element in graphics) element.GraphicUpdateComplete();
            }
            finally { s_Graphics = false; }

            foreach (Graphic g in GraphicRegistry.Graphics)
                if (g.GetComponent<CanvasRenderer>() is CanvasRenderer r) r.Rendered();
        }

        static ICanvasElement[] Take(List<ICanvasElement> queue)
        {
            ICanvasElement[] taken = queue.ToArray();
            queue.Clear();
            return taken;
        }

        static void Run(ICanvasElement element, CanvasUpdate step)
        {
            try { element.Rebuild(step); }
            catch (System.Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>The enabled graphics, listed per canvas on request.</summary>
    public class GraphicRegistry
    {
        internal static readonly HashSet<Graphic> Graphics = new HashSet<Graphic>();

        public static IList<Graphic> GetGraphicsForCanvas(Canvas canvas) => For(canvas, false);
        public static IList<Graphic> GetRaycastableGraphicsForCanvas(Canvas canvas) => For(canvas, true);

        static IList<Graphic> For(Canvas canvas, bool raycastable)
        {
            var found = new List<Graphic>();
            if (canvas == null) return found;
            foreach (Graphic g in canvas.GetComponentsInChildren<Graphic>())
                if (Graphics.Contains(g) && g.canvas == canvas && (!raycastable || g.raycastTarget)) found.Add(g);
            return found;
        }
    }
}
