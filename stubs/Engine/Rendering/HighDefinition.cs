// Stand-in for Unity's UnityEngine.Rendering.HighDefinition (HDRP) parts the project uses: custom passes and
// their volumes, HDCamera, frame settings, the camera's HD data, HDUtils and Bloom. Each frame's render step
// (key 100 of EngineLoop.RenderSteps, after the canvases) raises beginCameraRendering for every active camera,
// then runs the passes of every enabled volume that targets it (all cameras when it targets none): Setup once
// per pass, Execute every frame, with a fresh command buffer and a colour buffer of the camera's size.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum CustomPassInjectionPoint { BeforePostProcess = 3 }

    public enum FrameSettingsField { CustomPass = 6, CustomPostProcess = 39 }

    public abstract class CustomPass
    {
        public enum TargetBuffer { Camera = 0, None = 2 }

        internal bool IsSetUp;

        public string name { get; set; } = "Custom Pass";
        public bool enabled { get; set; } = true;
        public TargetBuffer targetColorBuffer { get; set; }
        public TargetBuffer targetDepthBuffer { get; set; }
        public ClearFlag clearFlags { get; set; }

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }

        public abstract void Execute(CustomPassContext ctx);

        internal void Run(in CustomPassContext ctx)
        {
            if (!IsSetUp)
            {
                IsSetUp = true;
                Setup(ctx.renderContext, ctx.cmd);
            }
            // Execute runs without binding targetColorBuffer or targetDepthBuffer and without
            // applying clearFlags, which HDRP does before each Execute.
            Execute(ctx);
        }
    }

    public readonly struct CustomPassContext
    {
        public readonly ScriptableRenderContext renderContext;
        public readonly CommandBuffer cmd;
        public readonly HDCamera hdCamera;
        public readonly RTHandle cameraColorBuffer;

        internal CustomPassContext(CommandBuffer cmd, HDCamera hdCamera, RTHandle cameraColorBuffer)
        {
            renderContext = default;
            this.cmd = cmd;
            this.hdCamera = hdCamera;
            this.cameraColorBuffer = cameraColorBuffer;
        }
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforePostProcess;
        public List<CustomPass> customPasses = new List<CustomPass>();
        public Camera targetCamera;
        public float priority;

        static CustomPassVolume() => EngineLoop.RenderSteps[100] = RenderFrame;

        static void RenderFrame()
        {
            // injectionPoint and isGlobal are never read, so every enabled volume runs at this one
            // step; HDRP runs each volume at its injection point and applies a non-global one only
            // while the camera is inside its colliders.
            CustomPassVolume[] volumes = FindObjectsOfType<CustomPassVolume>().Where(v => v.isActiveAndEnabled)
                .OrderByDescending(v => v.priority).ToArray();
            foreach (Camera camera in FindObjectsOfType<Camera>())
            {
                if (!camera.isActiveAndEnabled) continue;
                RenderPipelineManager.BeginCamera(default, camera);
                HDCamera hd = HDCamera.GetOrCreate(camera);
                if (!hd.frameSettings.IsEnabled(FrameSettingsField.CustomPass)) continue;
                var ctx = new CustomPassContext(new CommandBuffer { name = "Custom Pass" }, hd, hd.ColorBuffer());
                foreach (CustomPassVolume volume in volumes)
                {
                    if (volume.targetCamera != null && volume.targetCamera != camera) continue;
                    foreach (CustomPass pass in volume.customPasses.ToArray())
                    {
                        if (pass == null || !pass.enabled) continue;
                        try { pass.Run(ctx); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                }
            }
        }
    }

    public sealed class HDCamera
    {
        static readonly Dictionary<Camera, HDCamera> s_cameras = new Dictionary<Camera, HDCamera>();
        RTHandle _color;

        HDCamera(Camera camera) { this.camera = camera; }

        internal static HDCamera GetOrCreate(Camera camera)
        {
            if (!s_cameras.TryGetValue(camera, out HDCamera hd)) s_cameras[camera] = hd = new HDCamera(camera);
            return hd;
        }

        public Camera camera { get; }
        public int actualWidth => camera.PixelWidth;
        public int actualHeight => camera.PixelHeight;

        /// <summary>The default frame settings, overridden by the camera's custom ones where its mask says so.</summary>
        public FrameSettings frameSettings
        {
            get
            {
                // Only CustomPass and CustomPostProcess are on by default, and these are fixed in
                // code; HDRP takes its default frame settings from the project's pipeline asset.
                FrameSettings effective = FrameSettings.Default;
                HDAdditionalCameraData data = camera.GetComponent<HDAdditionalCameraData>();
                if (data == null || !data.customRenderingSettings) return effective;
                foreach (FrameSettingsField f in Enum.GetValues(typeof(FrameSettingsField)))
                    if (data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f])
                        effective.SetEnabled(f, data.renderingPathCustomFrameSettings.IsEnabled(f));
                return effective;
            }
        }

        /// <summary>The camera's colour buffer, reallocated when the camera's size changes.</summary>
        internal RTHandle ColorBuffer()
        {
            if (_color?.rt == null || _color.rt.width != actualWidth || _color.rt.height != actualHeight)
            {
                RTHandles.Release(_color);
                _color = RTHandles.Alloc(actualWidth, actualHeight, colorFormat: GraphicsFormat.R16G16B16A16_SFloat, name: "CameraColor");
            }
            return _color;
        }
    }

    public struct FrameSettings
    {
        BitArray128 _bits;

        internal static FrameSettings Default
        {
            get
            {
                var settings = new FrameSettings();
                settings.SetEnabled(FrameSettingsField.CustomPass, true);
                settings.SetEnabled(FrameSettingsField.CustomPostProcess, true);
                return settings;
            }
        }

        public bool IsEnabled(FrameSettingsField field) => _bits[(uint)field];
        internal void SetEnabled(FrameSettingsField field, bool value) => _bits[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings { get; set; }
        public FrameSettings renderingPathCustomFrameSettings = FrameSettings.Default;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public static class HDUtils
    {
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, RTHandle colorBuffer,
            MaterialPropertyBlock properties = null, int shaderPassId = 0)
        {
            commandBuffer.SetRenderTarget(colorBuffer, 0, CubemapFace.Unknown, -1);
            commandBuffer.DrawProcedural(Matrix4x4.identity, material, shaderPassId, MeshTopology.Triangles, 3, 1, properties);
        }

        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, float mipLevel = 0f, bool bilinear = false)
        {
            cmd.SetRenderTarget(destination, 0, CubemapFace.Unknown, -1);
            // source, mipLevel and bilinear are ignored and no material is passed, so only a draw
            // into destination is recorded; HDRP copies source into destination with its blit
            // material.
            cmd.DrawProcedural(Matrix4x4.identity, null, 0, MeshTopology.Triangles, 3, 1, null);
        }
    }

    public sealed class Bloom : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public MinFloatParameter dirtIntensity = new MinFloatParameter(0f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white);
    }
}
