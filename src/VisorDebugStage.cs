/*
 * Shows one debug image in place of the camera's colour image: while the debug view setting is
 * anything other than Final and the host has a blit material, Render draws one full-screen pass
 * into the destination. That pass shows either the camera source, tinted, or the frame's
 * rain-height or rim-mask texture. IsActive reads the setting on each call, stores it in _view and
 * logs changes. Render picks its source from that stored value, so IsActive must be read before
 * Render for the current view to be drawn. Dispose drops the property block and puts the stored
 * view back to Final.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX;

/// <summary>Replaces the camera's colour image with one source image.</summary>
internal sealed class VisorDebugStage : IVisorStage
{
    /// <summary>
    /// These values reach the shader as the float _VisorMode: 1 is used for the tinted camera copy,
    /// 2 for the rain-height and rim-mask views.
    /// </summary>
    private const float ModeTintedCopy = 1f;
    private const float ModeChannelView = 2f;

    /// <summary>
    /// Property IDs are looked up once per type, not on every draw.
    /// </summary>
    private static readonly int SourceId = Shader.PropertyToID("_VisorSource");
    private static readonly int SourceScaleId = Shader.PropertyToID("_VisorSourceScale");
    private static readonly int TintId = Shader.PropertyToID("_VisorTint");
    private static readonly int ModeId = Shader.PropertyToID("_VisorMode");

    private static readonly Vector4 FrameTint = new Vector4(0.35f, 1f, 1f, 1f);
    private static readonly Vector4 RainHeightTint = new Vector4(0.2f, 0.6f, 1f, 1f);
    private static readonly Vector4 RimMaskTint = new Vector4(1f, 0f, 1f, 1f);
    /// <summary>
    /// The frame-info textures are sampled at a scale of (1, 1, 1, 1); the camera source takes its
    /// scale from VisorPostFxPass.UvScale instead.
    /// </summary>
    private static readonly Vector4 UnitScale = new Vector4(1f, 1f, 1f, 1f);

    private MaterialPropertyBlock _block;
    private VisorDebugView _view;

    public string Name => "Debug";

    public bool IsActive
    {
        get
        {
            VisorDebugView view = VisorPostFxSettings.DebugView;
            // Logs only when the setting differs from the stored view, so a steady setting writes
            // nothing each frame.
            if (view != _view)
            {
                _view = view;
                VisorPostFxHost.Info($"debug view {view}");
            }

            // Returns false for Final, or when there is no blit material, so the camera image is
            // left as it is.
            return view != VisorDebugView.Final && VisorPostFxHost.BlitMaterial != null;
        }
    }

    public void Prepare(CommandBuffer cmd, in VisorFrameInfo frame) { }

    public void Render(
        CustomPassContext ctx,
        RTHandle source,
        RTHandle destination,
        in VisorFrameInfo frame)
    {
        Material material = VisorPostFxHost.BlitMaterial;
        if (material == null || destination == null)
        {
            return;
        }

        // Made on the first Render and reused each frame after that; Dispose clears it, so the
        // next Render builds a new block.
        _block ??= new MaterialPropertyBlock();
        // Switches on the view stored by IsActive, not on the live setting.
        switch (_view)
        {
            case VisorDebugView.RainHeight:
                _block.SetTexture(SourceId, frame.RainHeight);
                _block.SetVector(SourceScaleId, UnitScale);
                _block.SetVector(TintId, RainHeightTint);
                _block.SetFloat(ModeId, ModeChannelView);
                break;
            case VisorDebugView.RimMask:
                _block.SetTexture(SourceId, frame.RimMask);
                _block.SetVector(SourceScaleId, UnitScale);
                _block.SetVector(TintId, RimMaskTint);
                _block.SetFloat(ModeId, ModeChannelView);
                break;
            // Any view other than the two above shows the camera source itself.
            default:
                _block.SetTexture(SourceId, source);
                _block.SetVector(SourceScaleId, VisorPostFxPass.UvScale(source));
                _block.SetVector(TintId, FrameTint);
                _block.SetFloat(ModeId, ModeTintedCopy);
                break;
        }

        HDUtils.DrawFullScreen(ctx.cmd, material, destination, _block, VisorPostFxHost.BlitPass);
    }

    public void Reset() { }

    public void Dispose()
    {
        _block = null;
        // With the view back at Final, the next IsActive read logs the view again if the setting
        // is not Final.
        _view = VisorDebugView.Final;
    }
}
