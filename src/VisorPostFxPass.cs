/*
 * Runs a chain of visor post-process stages over the camera color buffer inside an HDRP custom
 * pass, but only for the camera the host reports as its target. On that camera, each frame it
 * updates the glass state, renders a rim mask and a rim field from it, and builds one frame-info
 * value. It then lets every active stage prepare, copies the camera color into an offscreen frame,
 * and steps the stages through the buffers that VisorStageChain picks. The offscreen frames are
 * reallocated when size or format changes and are freed by ReleaseResources. Any exception raised
 * by this work goes to VisorPostFxHost.Fault rather than out of the render callback.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX
{
    // The visor FX custom pass: on the target camera it renders the rim mask and runs the
    // active stage chain; every other camera passes through untouched.
    internal sealed class VisorPostFxPass : CustomPass
    {
        private const string FrameName = "_VisorFrame";
        private const string FrameBName = "_VisorFrameB";
        /// <summary>
        /// Used when a handle does not scale, so stages sample the whole texture in UV space.
        /// </summary>
        private static readonly Vector4 UnitScale = new Vector4(1f, 1f, 1f, 1f);

        /// <summary>
        /// Holds the camera instance ids already logged, with id 0 for no camera; the two sets are
        /// separate, so a camera first seen as pass-through is logged again on its first execute.
        /// </summary>
        private readonly HashSet<int> _executeProbed = new HashSet<int>();
        private readonly HashSet<int> _passThroughProbed = new HashSet<int>();

        // The offscreen helmet rim mask shared by the stages.
        private readonly VisorRimMaskPass _rim = new VisorRimMaskPass();
        /// <summary>
        /// -1 never matches a real actual size, so the first probe always logs.
        /// </summary>
        private int _rtProbeWidth = -1;
        private int _rtProbeHeight = -1;
        /// <summary>
        /// Set after the first frame-settings log and never reset, so that log appears once per
        /// pass instance.
        /// </summary>
        private bool _effectiveProbed;

        // The ping-pong copies of the camera frame the stage chain reads and writes.
        private RTHandle _frame;
        private RTHandle _frameB;

        internal VisorRimSource RimSource => _rim.Source;

        /// <summary>
        /// A scaled RTHandle can be larger than the viewport it serves, and rtHandleScale gives the
        /// used fraction; for example, a 1920-wide pool serving a 960-wide camera yields an x scale
        /// of 0.5. Null or unscaled handles get UnitScale.
        /// </summary>
        internal static Vector4 UvScale(RTHandle handle)
        {
            return handle != null && handle.useScaling
                ? handle.rtHandleProperties.rtHandleScale
                : UnitScale;
        }

        public override void Execute(CustomPassContext ctx)
        {
            // HDRP draws custom passes for every camera; only the host's target camera does work.
            HDCamera hdCamera = ctx.hdCamera;
            Camera camera = hdCamera != null ? hdCamera.camera : null;
            // A missing command buffer or color buffer is also treated as pass-through and logged
            // under that kind.
            if (ctx.cmd == null || ctx.cameraColorBuffer == null || !VisorPostFxHost.IsTargetCamera(camera))
            {
                ProbeCamera(_passThroughProbed, "pass-through", camera);
                return;
            }
            ProbeCamera(_executeProbed, "execute", camera);
            ProbeRenderTarget(ctx, camera);
            ProbeEffectiveFrameSettings(hdCamera);

            // Execute reads the count the host stamped in its tick.
            int count = VisorPostFxHost.ActiveCount;
            // With no active stages the frame is left as rendered, and no rim render or buffer
            // allocation happens.
            if (count == 0)
            {
                return;
            }

            try
            {
                int width = hdCamera.actualWidth;
                int height = hdCamera.actualHeight;

                // Glass state is updated first because RenderField below reads
                // VisorGlassState.Depth.
                VisorGlassState.Update(VisorPostFxHost.LocalPlayer, camera, Time.deltaTime);

                // The shared rim mask is rendered once per frame and sampled by the stages.
                Texture rimMask = _rim.Render(ctx.cmd, VisorPostFxHost.LocalPlayer, width, height);

                // Measure the per-frame facts once and hand every active stage the same values.
                VisorFrameInfo frame = VisorPostFxHost.BuildFrameInfo(camera, width, height, rimMask, _rim);
                Texture rimField = _rim.RenderField(ctx.cmd, rimMask,
                    VisorGlassState.Depth, frame.Aspect);
                VisorGlassState.Apply(ctx.cmd, rimField, rimMask, frame.Aspect,
                    VisorHelmetSpaceModel.ClampScale(frame.HelmetScale));
                // Every stage prepares with the same frame value before any stage renders.
                for (int s = 0; s < count; s++)
                {
                    VisorPostFxHost.ActiveStage(s).Prepare(ctx.cmd, in frame);
                }

                GraphicsFormat format = ctx.cameraColorBuffer.rt.graphicsFormat;
                EnsureFrame(ref _frame, width, height, format, FrameName);
                // The second buffer is only allocated when the chain asks for it; otherwise
                // _frameB keeps whatever it held before.
                if (VisorStageChain.NeedsSecondFrame(count))
                {
                    EnsureFrame(ref _frameB, width, height, format, FrameBName);
                }

                // The first stage reads this copy of the camera frame.
                HDUtils.BlitCameraTexture(ctx.cmd, ctx.cameraColorBuffer, _frame);
                // Step chooses the source and destination for stage s out of count, and Resolve
                // turns them into handles; any buffer other than Frame or FrameB resolves to the
                // camera color buffer.
                for (int s = 0; s < count; s++)
                {
                    VisorChainBuffer src, dst;
                    VisorStageChain.Step(s, count, out src, out dst);
                    VisorPostFxHost.ActiveStage(s).Render(ctx, Resolve(src, in ctx),
                        Resolve(dst, in ctx), in frame);
                }
            }
            catch (Exception e)
            {
                // An exception skips the remaining stages for this frame.
                VisorPostFxHost.Fault(e);
            }
        }

        /// <summary>
        /// Drops only the rim pass's helmet; the frame buffers stay allocated.
        /// </summary>
        internal void ForgetSession()
        {
            _rim.ForgetHelmet();
        }

        /// <summary>
        /// Release nulls each handle, so a repeated call skips the frames.
        /// </summary>
        internal void ReleaseResources()
        {
            Release(ref _frame);
            Release(ref _frameB);
            _rim.Release();
        }

        private RTHandle Resolve(VisorChainBuffer buffer, in CustomPassContext ctx)
        {
            switch (buffer)
            {
                case VisorChainBuffer.Frame:
                    return _frame;
                case VisorChainBuffer.FrameB:
                    return _frameB;
                default:
                    return ctx.cameraColorBuffer;
            }
        }

        /// <summary>
        /// Keeps the handle when its width, height and format all match. Otherwise it frees the
        /// handle and allocates an exact-size 2D handle with bilinear filtering and clamp wrapping,
        /// with no depth and no MSAA. A handle whose rt is null is also reallocated.
        /// </summary>
        private static void EnsureFrame(ref RTHandle handle, int width, int height, GraphicsFormat format, string name)
        {
            RenderTexture rt = handle != null ? handle.rt : null;
            if (rt != null && rt.width == width && rt.height == height && rt.graphicsFormat == format)
            {
                return;
            }
            Release(ref handle);
            handle = RTHandles.Alloc(width, height, 1, DepthBits.None, format,
                FilterMode.Bilinear, TextureWrapMode.Clamp, TextureDimension.Tex2D, false,
                false, true, false, 1, 0f, MSAASamples.None, false, false,
                RenderTextureMemoryless.None, VRTextureUsage.None, name);
        }

        private static void Release(ref RTHandle handle)
        {
            if (handle == null)
            {
                return;
            }
            RTHandles.Release(handle);
            handle = null;
        }

        private static void ProbeCamera(HashSet<int> probed, string kind, Camera camera)
        {
            // A null camera is recorded as id 0 and is logged as none only once.
            int id = camera != null ? camera.GetInstanceID() : 0;
            if (probed.Add(id))
            {
                VisorPostFxHost.Info($"{kind} camera={(camera != null ? camera.name : "none")} id={id}");
            }
        }

        // Logs the camera's render targets once per distinct actual size.
        private void ProbeRenderTarget(in CustomPassContext ctx, Camera camera)
        {
            HDCamera hd = ctx.hdCamera;
            int hdWidth = hd.actualWidth;
            int hdHeight = hd.actualHeight;
            // Only a change of actual size triggers a new log; a target or format change at the
            // same size is not logged.
            if (hdWidth == _rtProbeWidth && hdHeight == _rtProbeHeight)
            {
                return;
            }
            _rtProbeWidth = hdWidth;
            _rtProbeHeight = hdHeight;
            RenderTexture targetTexture = camera.targetTexture;
            RTHandle color = ctx.cameraColorBuffer;
            RenderTexture colorRt = color.rt;
            string targetText = targetTexture != null
                ? $"{targetTexture.name} {targetTexture.width}x{targetTexture.height} {targetTexture.graphicsFormat}"
                : "none";
            string colorText = colorRt != null
                ? $"{colorRt.width}x{colorRt.height} {colorRt.graphicsFormat} {colorRt.dimension} slices={colorRt.volumeDepth}"
                : "none";
            VisorPostFxHost.Info($"rt camera={camera.name} target={targetText} allowHDR={camera.allowHDR} actual={hd.actualWidth}x{hd.actualHeight} "
                + $"color={colorText} useScaling={color.useScaling} rtHandleScale={color.rtHandleProperties.rtHandleScale:F4}");
        }

        private void ProbeEffectiveFrameSettings(HDCamera hdCamera)
        {
            if (_effectiveProbed)
            {
                return;
            }
            _effectiveProbed = true;
            FrameSettings frame = hdCamera.frameSettings;
            VisorPostFxHost.Info($"effective CustomPass={frame.IsEnabled(FrameSettingsField.CustomPass)} "
                + $"CustomPostProcess={frame.IsEnabled(FrameSettingsField.CustomPostProcess)}");
        }
    }
}
