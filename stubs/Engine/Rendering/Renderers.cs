// Stand-in for Unity's UnityEngine.Mesh, MeshFilter, Renderer (MeshRenderer, SkinnedMeshRenderer,
// LineRenderer) and Bounds: meshes hold their vertex data, renderers their switches, materials and bounds.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
        public Vector2[] uv2 { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        /// <summary>
        /// isReadable is true for every mesh in this stub, while Unity reports false for a mesh
        /// imported without read/write access.
        /// </summary>
        public bool isReadable { get; internal set; } = true;
        public int vertexCount => vertices.Length;
        /// <summary>
        /// Always one submesh in this stub, whatever the triangles hold, while Unity meshes can
        /// have several.
        /// </summary>
        public int subMeshCount => 1;

        public bool HasVertexAttribute(VertexAttribute attr) => attr switch
        {
            VertexAttribute.Position => vertices.Length > 0,
            VertexAttribute.Color => colors32.Length > 0,
            VertexAttribute.TexCoord1 => uv2.Length > 0,
            _ => false,
        };
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The world-space box the renderer covers; a point at the object unless set.</summary>
        public Bounds bounds
        {
            get => _bounds ?? new Bounds(transform.position, Vector3.zero);
            set => _bounds = value;
        }

        Bounds? _bounds;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }
}
