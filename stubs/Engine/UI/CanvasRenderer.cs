// Stand-in for Unity's UnityEngine.CanvasRenderer: holds what a graphic last built (its vertices and triangle
// indices), its alpha, cull and rect clip. Vertices, Indices and ClipRect are not Unity API: they let a host or
// test read the built mesh and clip.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        float _alpha = 1f;
        bool _cull;
        Matrix4x4 _renderedAt;
        UIVertex[] _vertices = new UIVertex[0];
        int[] _indices = new int[0];

        public IReadOnlyList<UIVertex> Vertices => _vertices;
        public IReadOnlyList<int> Indices => _indices;
        public Rect ClipRect { get; private set; }

        public bool cull
        {
            get => _cull;
            set => _cull = value;
        }

        public bool hasRectClipping { get; private set; }

        /// <summary>True while the transform differs from where it was at the last canvas render.</summary>
        public bool hasMoved => !transform.localToWorldMatrix.Equals(_renderedAt);

        internal void Rendered() => _renderedAt = transform.localToWorldMatrix;

        public void EnableRectClipping(Rect rect)
        {
            hasRectClipping = true;
            ClipRect = rect;
        }

        public void DisableRectClipping()
        {
            hasRectClipping = false;
            ClipRect = default;
        }

        public void SetAlpha(float alpha) => _alpha = alpha;

        /// <summary>The renderer's alpha times the alphas of the CanvasGroups above it, up to one that ignores its parents.</summary>
        public float GetInheritedAlpha()
        {
            float alpha = _alpha;
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    alpha *= group.alpha;
                    stop |= group.ignoreParentGroups;
                }
                if (stop) break;
            }
            return alpha;
        }

        internal void SetMesh(List<UIVertex> vertices, List<int> indices)
        {
            _vertices = vertices.ToArray();
            _indices = indices.ToArray();
        }

        internal void Clear()
        {
            _vertices = new UIVertex[0];
            _indices = new int[0];
        }
    }
}
