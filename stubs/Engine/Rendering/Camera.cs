// Stand-in for Unity's UnityEngine.Camera, Light, Graphics, SystemInfo and ComputeBuffer: a camera keeps its
// lens and projects world points to the viewport for real; nothing is drawn, and the device supports every
// format and readback.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        float? _aspect;

        /// <summary>The pixel size a camera without a target texture renders at.</summary>
        internal const int ScreenWidth = 1920, ScreenHeight = 1080;

        public float fieldOfView { get; set; } = 60f;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        internal int PixelWidth => targetTexture != null ? targetTexture.width : ScreenWidth;
        internal int PixelHeight => targetTexture != null ? targetTexture.height : ScreenHeight;

        public float aspect
        {
            get => _aspect ?? (PixelHeight > 0 ? (float)PixelWidth / PixelHeight : 1f);
            set => _aspect = value;
        }

        /// <summary>Viewport coordinates: (0,0) bottom left to (1,1) top right; z is the depth along the view.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = local.z == 0f ? 1e-6f : local.z;
            return new Vector3(0.5f + 0.5f * local.x / (depth * tan * aspect), 0.5f + 0.5f * local.y / (depth * tan), local.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class Graphics
    {
        /// <summary>Copies a texture into a render texture; nothing is drawn.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => format != GraphicsFormat.None;
    }

    public enum ComputeBufferType { Structured = 1 }

    public sealed class ComputeBuffer
    {
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            this.count = count;
            this.stride = stride;
        }

        public int count { get; private set; }
        public int stride { get; }

        public void Release() => count = 0;
    }
}
