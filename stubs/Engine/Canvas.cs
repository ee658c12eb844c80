// Stand-in for Unity's UnityEngine.Canvas and RenderMode. A root canvas (no enabled canvas above it) that is not in
// world space is fitted to the Screen: its rect is the screen size over its scale factor. The canvas render step
// (EngineLoop.RenderSteps key 0) fits the roots, sends OnRectTransformDimensionsChange to components whose rect
// changed, then raises willRenderCanvases: first the CanvasUpdateRegistry's update (layout, clipping, graphic
// rebuilds), as Unity's registry is its first subscriber, then the handlers src added.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        static readonly List<Canvas> s_Canvases = new List<Canvas>();
        static readonly Dictionary<RectTransform, Rect> s_Rects = new Dictionary<RectTransform, Rect>();
        float _scaleFactor = 1f;

        static Canvas()
        {
            EngineLoop.RenderSteps.Add(0, Render);
        }

        /// <summary>Touching Canvas puts its render step into the frame loop (through the static constructor).</summary>
        internal static void HookRenderStep() { }

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get => isRootCanvas ? _scaleFactor : rootCanvas.scaleFactor;
            set
            {
                _scaleFactor = value;
                FitToScreen();
            }
        }

        internal bool isRootCanvas => Above() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas c = Above(); c != null; c = c.Above()) root = c;
                return root;
            }
        }

        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        Canvas Above()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.isActiveAndEnabled) return c;
            }
            return null;
        }

        void OnEnable()
        {
            s_Canvases.Add(this);
            FitToScreen();
        }

        void OnDisable() => s_Canvases.Remove(this);

        void OnTransformParentChanged() => FitToScreen();

        /// <summary>A root screen-space canvas covers the screen: centred on it, scaled by the scale factor.</summary>
        internal void FitToScreen()
        {
            if (renderMode == RenderMode.WorldSpace || !isActiveAndEnabled || !isRootCanvas) return;
            var rt = (RectTransform)transform;
            float s = _scaleFactor;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.localScale = new Vector3(s, s, s);
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        public static void ForceUpdateCanvases() => SendWillRenderCanvases();

        static void Render()
        {
            foreach (Canvas c in s_Canvases.ToArray()) c.FitToScreen();
            SendDimensionChanges();
            SendWillRenderCanvases();
        }

        static void SendWillRenderCanvases()
        {
            CanvasUpdateRegistry.instance.PerformUpdate();
            if (willRenderCanvases == null) return;
            foreach (WillRenderCanvases handler in willRenderCanvases.GetInvocationList().Cast<WillRenderCanvases>())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Sends OnRectTransformDimensionsChange to the components of each active object whose rect changed.</summary>
        static void SendDimensionChanges()
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!(go.transform is RectTransform rt) || !go.activeInHierarchy) continue;
                Behaviour[] listeners = go.Components.OfType<Behaviour>()
                    .Where(b => Component.FindMessage(b.GetType(), "OnRectTransformDimensionsChange") != null).ToArray();
                if (listeners.Length == 0) continue;
                Rect rect = rt.rect;
                bool known = s_Rects.TryGetValue(rt, out Rect last);
                s_Rects[rt] = rect;
                if (!known || last.size == rect.size && last.position == rect.position) continue;
                foreach (Behaviour b in listeners)
                    if (b.isActiveAndEnabled) b.SendMessageToSelf("OnRectTransformDimensionsChange");
            }
            foreach (RectTransform gone in s_Rects.Keys.Where(k => k.Destroyed).ToArray()) s_Rects.Remove(gone);
        }
    }
}
