// Stand-in for Unity's UnityEngine.Rendering core: CommandBuffer, RTHandle(s), AsyncGPUReadback, CoreUtils,
// RenderPipelineManager and the render-state enums. Nothing is drawn: render targets keep their sizes and
// formats, a command buffer records the names of the commands it is given, and a GPU readback hands back
// blank pixels of the right size after the frame's render steps.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    public enum ClearFlag { None = 0, Color = 1 }
    public enum CompareFunction { Equal = 3, Always = 8 }
    public enum CullMode { Off = 0 }
    public enum DepthBits { None = 0 }
    public enum MSAASamples { None = 1 }
    public enum StencilOp { Zero = 1, Replace = 2 }
    public enum TextureDimension { Tex2D = 2 }
    public enum VertexAttribute { Position = 0, Color = 3, TexCoord1 = 5 }

    /// <summary>Where a command draws: a render texture (or nothing, for the camera target).</summary>
    public struct RenderTargetIdentifier
    {
        internal readonly Texture Texture;
        RenderTargetIdentifier(Texture texture) { Texture = texture; }
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
    }

    public class CommandBuffer
    {
        /// <summary>The names of the commands given since the last Clear, in order.</summary>
        internal readonly List<string> Recorded = new List<string>();

        public string name { get; set; }

        public void Clear() => Recorded.Clear();

        void Record(string command, object target = null) =>
            Recorded.Add(target is Object o && !ReferenceEquals(o, null) ? command + " " + o.name : command);

        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) => Record("SetRenderTarget", rt.Texture);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Record("ClearRenderTarget");
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties) =>
            Record("DrawProcedural", material);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => Record("DrawRenderer", renderer);
        public void SetBufferData(ComputeBuffer buffer, Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => Record("SetBufferData");
        /// <summary>
        /// The global is written as soon as the command is recorded; Unity sets it only when the
        /// command buffer is executed.
        /// </summary>
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { Shader.Globals[nameID] = value.Texture; Record("SetGlobalTexture"); }
        public void SetGlobalVector(int nameID, Vector4 value) { Shader.Globals[nameID] = value; Record("SetGlobalVector"); }

        public void RequestAsyncReadback(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            Record("RequestAsyncReadback", src);
            AsyncGPUReadback.Request(src, mipIndex, dstFormat, callback);
        }
    }

    public struct RTHandleProperties
    {
        public Vector4 rtHandleScale;
    }

    public class RTHandle
    {
        internal RTHandle(RenderTexture rt) { this.rt = rt; }

        public RenderTexture rt { get; internal set; }
        public string name => rt != null ? rt.name : "";
        public bool useScaling => false;
        public RTHandleProperties rtHandleProperties => new RTHandleProperties { rtHandleScale = Vector4.one };

        public static implicit operator RenderTexture(RTHandle handle) => handle?.rt;
        public static implicit operator Texture(RTHandle handle) => handle?.rt;
        public static implicit operator RenderTargetIdentifier(RTHandle handle) => handle?.rt;
    }

    public static class RTHandles
    {
        /// <summary>
        /// Only the size, colour format, name, filter mode and wrap mode reach the texture, and
        /// every other argument is ignored; Unity also applies depth bits, slices, mipmaps, MSAA
        /// and random write.
        /// </summary>
        public static RTHandle Alloc(int width, int height, int slices = 1, DepthBits depthBufferBits = DepthBits.None,
            GraphicsFormat colorFormat = GraphicsFormat.R8G8B8A8_SRGB, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, TextureDimension dimension = TextureDimension.Tex2D,
            bool enableRandomWrite = false, bool useMipMap = false, bool autoGenerateMips = true, bool isShadowMap = false,
            int anisoLevel = 1, float mipMapBias = 0f, MSAASamples msaaSamples = MSAASamples.None, bool bindTextureMS = false,
            bool useDynamicScale = false, RenderTextureMemoryless memoryless = RenderTextureMemoryless.None,
            VRTextureUsage vrUsage = VRTextureUsage.None, string name = "") =>
            new RTHandle(new RenderTexture(width, height, colorFormat, name) { filterMode = filterMode, wrapMode = wrapMode });

        public static void Release(RTHandle rth)
        {
            if (rth?.rt == null) return;
            rth.rt.Release();
            Object.DestroyImmediate(rth.rt);
            rth.rt = null;
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] _data;

        internal AsyncGPUReadbackRequest(int width, int height, TextureFormat format)
        {
            this.width = width;
            this.height = height;
            _data = new byte[width * height * Texture.BytesPerPixel(format)];
        }

        public int width { get; }
        public int height { get; }
        /// <summary>
        /// Always true, even before the callback has been delivered; in Unity a request reports
        /// done only once the readback has completed.
        /// </summary>
        public bool done => true;
        public bool hasError => _data == null;

        /// <summary>The read pixels: blank, as nothing is ever drawn.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(_data);
    }

    public static class AsyncGPUReadback
    {
        static readonly List<(AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback)> s_pending =
            new List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();

        /// <summary>Readbacks complete after the frame's render steps (key 110, after the custom passes).</summary>
        static AsyncGPUReadback() => EngineLoop.RenderSteps[110] = Deliver;

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(Math.Max(1, src.width >> mipIndex), Math.Max(1, src.height >> mipIndex), dstFormat);
            if (callback != null) s_pending.Add((request, callback));
            return request;
        }

        static void Deliver()
        {
            var due = s_pending.ToArray();
            s_pending.Clear();
            foreach (var (request, callback) in due)
            {
                try { callback(request); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public struct BitArray128
    {
        ulong _low, _high;

        public bool this[uint index]
        {
            get => ((index < 64 ? _low >> (int)index : _high >> (int)(index - 64)) & 1UL) != 0;
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64) _low = value ? _low | bit : _low & ~bit;
                else _high = value ? _high | bit : _high & ~bit;
            }
        }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null)
            {
                Debug.LogError("Cannot create required material because shader is null");
                return null;
            }
            return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static void Destroy(Object obj)
        {
            // Always defers to the end of the frame; HDRP's CoreUtils.Destroy destroys immediately
            // in the editor when not playing or when paused.
            if (obj != null) Object.Destroy(obj);
        }

        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer, ClearFlag clearFlag, Color clearColor)
        {
            cmd.SetRenderTarget(buffer, 0, CubemapFace.Unknown, -1);
            if (clearFlag != ClearFlag.None) cmd.ClearRenderTarget(false, true, clearColor);
        }
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        static Action<ScriptableRenderContext, Camera> s_beginCameraRendering;

        /// <summary>Raised for each active camera in the frame's render step, before its custom passes.</summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering
        {
            add
            {
                // Subscribing forces CustomPassVolume's static constructor, which registers the
                // render step that raises this event, so handlers fire even when no volume exists;
                // in Unity the pipeline raises it itself.
                RuntimeHelpers.RunClassConstructor(typeof(CustomPassVolume).TypeHandle);
                s_beginCameraRendering += value;
            }
            remove => s_beginCameraRendering -= value;
        }

        internal static void BeginCamera(ScriptableRenderContext context, Camera camera) => s_beginCameraRendering?.Invoke(context, camera);
    }
}
