// Stand-in for Unity's UnityEngine.UIVertex and UnityEngine.UI.VertexHelper: a graphic's mesh built for real as
// vertex and index lists, which the graphic then hands to its CanvasRenderer.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;

        public static UIVertex simpleVert => new UIVertex
        {
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();

        public int currentVertCount => Vertices.Count;

        public void Clear()
        {
            Vertices.Clear();
            Indices.Clear();
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = Vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => Vertices[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            Vertices.Add(v);
        }

        public void AddVert(UIVertex v) => Vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            Indices.Add(idx0);
            Indices.Add(idx1);
            Indices.Add(idx2);
        }

        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int start = Vertices.Count;
            Vertices.AddRange(verts);
            // Indices are shifted by the prior vertex count, so they can count from 0 within
            // verts; Unity's VertexHelper appends them unshifted.
            foreach (int i in indices) Indices.Add(start + i);
        }

        /// <summary>Writes the mesh as a triangle list: three vertices per triangle.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in Indices) stream.Add(Vertices[i]);
        }
    }
}
