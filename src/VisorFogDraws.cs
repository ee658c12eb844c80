/*
 * Records the fog stage's GPU draws into a CommandBuffer. A downsample chain builds half, quarter
 * and two eighth-size copies of the source, plus a glow branch. When a rim mask exists, two spread
 * passes and a blur turn that mask into a soft, low-resolution rim. The slot constants index the
 * render-target array, TargetNames and the property-block array; the blocks array also has one
 * slot for each SoftRim draw and one for the composite. TargetSize, SingleChannel and
 * SoftRimFormat describe how the caller must allocate each target. DrawLevels fills the targets,
 * and then BindComposite hands them to the composite draw.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using static UnityEngine.Experimental.Rendering.FormatUsage;
using static UnityEngine.Experimental.Rendering.GraphicsFormat;

namespace SYVADEX;

/// <summary>The fog stage's buffer chain and draws: a downsample pyramid, the SoftRim spreads,
/// and the composite's bindings.</summary>
internal static class VisorFogDraws
{
    /// <summary>
    /// CompositePass and SpreadPass are passes of the composite material; DownsamplePass is pass 0
    /// of the separate downsample material, so the shared value 0 refers to two different
    /// materials.
    /// </summary>
    internal const int CompositePass = 0;
    internal const int SpreadPass = 1;
    internal const int DownsamplePass = 0;

    /// <summary>
    /// Slot indices 0 to 7 for the targets and TargetNames; TargetCount is the length of those
    /// arrays.
    /// </summary>
    internal const int Half = 0;
    internal const int Quarter = 1;
    internal const int EighthA = 2;
    internal const int EighthB = 3;
    internal const int GlowQuarter = 4;
    internal const int Glow = 5;
    internal const int SoftRim = 6;
    internal const int SoftRimCoarse = 7;
    internal const int TargetCount = 8;

    /// <summary>
    /// The three SoftRim draws use blocks 6, 7 and 8 (SoftRimSlot + SoftRimDraws - 1 = 8), and the
    /// composite uses block 9, so the blocks array needs DrawsPerFrame = 10 entries.
    /// </summary>
    internal const int SoftRimSlot = 6;
    internal const int SoftRimDraws = 3;
    internal const int CompositeSlot = 9;
    internal const int DrawsPerFrame = 10;

    /// <summary>Downsample spreads in texels.</summary>
    private const float HalfSpread = 1f;
    private const float QuarterSpread = 1.5f;
    private const float EighthSpread = 2f;
    private const float AmbientSpread = EighthSpread;
    private const float GlowQuarterSpread = 1f;
    private const float GlowSpread = 2f;
    /// <summary>
    /// This is passed as the threshold to every downsample except the glow-quarter step, which
    /// passes 0.45.
    /// </summary>
    private const float PlainBlur = -1f;

    /// <summary>
    /// Height limits, in rows, for the SoftRim and SoftRimCoarse targets.
    /// </summary>
    internal const int SoftRimRows = 64;
    internal const int SoftRimCoarseRows = 32;
    internal const float SoftRimNearFull = 0.0234375f;
    internal const float SoftRimNearEnd = 0.0390625f;
    internal const float SoftRimFarStep = 0.03125f;
    internal const float SoftRimFarMiddle = 0.063f;
    internal const float SoftRimFarRate = 10.5f;
    internal const float SoftRimFarFull = 0.3f;
    internal const float SoftRimFarEnd = 0.44f;
    /// <summary>
    /// The final blur's spread is this value times the coarse height; with 32 coarse rows that is
    /// 0.03125 × 32 = 1 texel.
    /// </summary>
    private const float SoftRimBlur = SoftRimFarStep;
    internal const float NoLogistic = 0f;

    /// <summary>Pyramid level sizes: ceil(width / 2^n); the SoftRim targets are sized by rows.</summary>
    internal static void TargetSize(int slot, int width, int height, out int targetWidth, out int targetHeight)
    {
        switch (slot)
        {
            case Half:
                targetWidth = CeilDiv(width, 2);
                targetHeight = CeilDiv(height, 2);
                break;
            case Quarter:
            case GlowQuarter:
                targetWidth = CeilDiv(width, 4);
                targetHeight = CeilDiv(height, 4);
                break;
            case EighthA:
            case EighthB:
            case Glow:
                targetWidth = CeilDiv(width, 8);
                targetHeight = CeilDiv(height, 8);
                break;
            case SoftRimSlot:
                RowsSize(SoftRimRows, width, height, out targetWidth, out targetHeight);
                break;
            case SoftRimCoarse:
                RowsSize(SoftRimCoarseRows, width, height, out targetWidth, out targetHeight);
                break;
            default:
                // TargetCount and any other value outside 0 to 7 are rejected here.
                throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    /// <summary>
    /// Only the two SoftRim slots are single-channel, which matches the red-only format from
    /// SoftRimFormat.
    /// </summary>
    internal static bool SingleChannel(int slot)
    {
        return slot == SoftRimSlot || slot == SoftRimCoarse;
    }

    /// <summary>Eight-bit red where it is a renderable target, half-float red otherwise.</summary>
    internal static GraphicsFormat SoftRimFormat()
    {
        return SystemInfo.IsFormatSupported(R8_UNorm, Render) ? R8_UNorm : R16_SFloat;
    }

    internal static void DrawLevels(
        CommandBuffer cmd,
        Material downsample,
        Material composite,
        MaterialPropertyBlock[] blocks,
        Texture source,
        RenderTexture[] targets,
        Texture rimMask,
        float aspect,
        bool hasRim)
    {
        // Each level reads the one before it, so the order is fixed. Quarter feeds both EighthA
        // and GlowQuarter, so the glow branch starts from the quarter-size level.
        Downsample(cmd, downsample, blocks[Half], source, targets[Half], HalfSpread, PlainBlur);
        Downsample(cmd, downsample, blocks[Quarter], targets[Half], targets[Quarter], QuarterSpread, PlainBlur);
        Downsample(cmd, downsample, blocks[EighthA], targets[Quarter], targets[EighthA], EighthSpread, PlainBlur);
        Downsample(cmd, downsample, blocks[EighthB], targets[EighthA], targets[EighthB], AmbientSpread, PlainBlur);
        Downsample(cmd, downsample, blocks[GlowQuarter], targets[Quarter], targets[GlowQuarter], GlowQuarterSpread, 0.45f);
        Downsample(cmd, downsample, blocks[Glow], targets[GlowQuarter], targets[Glow], GlowSpread, PlainBlur);
        // Without a rim, neither SoftRim target is drawn, and BindComposite binds a black texture
        // in their place.
        if (!hasRim)
        {
            return;
        }

        // Near spread reads the mask into SoftRim, far spread reads SoftRim into the coarse
        // target, and the blur writes the coarse result back into SoftRim using block 8. SoftRim
        // therefore ends up holding the blurred far result that the composite samples.
        SpreadNear(cmd, composite, blocks[SoftRimSlot], rimMask, targets[SoftRimSlot], aspect);
        SpreadFar(cmd, composite, blocks[SoftRimCoarse], targets[SoftRimSlot], targets[SoftRimCoarse], aspect);
        RenderTexture coarse = targets[SoftRimCoarse];
        Downsample(
            cmd, downsample, blocks[SoftRimSlot + SoftRimDraws - 1], coarse, targets[SoftRimSlot],
            SoftRimBlur * coarse.height, PlainBlur);
    }

    /// <summary>Binds the textures the composite shader reads, then the uniforms.</summary>
    internal static void BindComposite(
        MaterialPropertyBlock block,
        Texture source,
        RenderTexture[] targets,
        Texture rimMask,
        Texture rainHeight,
        bool hasRim,
        in VisorFogUniforms uniforms)
    {
        block.SetTexture(VisorFogUniforms.Ids.Source, source);
        block.SetTexture(VisorFogUniforms.Ids.Half, targets[Half]);
        block.SetTexture(VisorFogUniforms.Ids.Quarter, targets[Quarter]);
        // The composite reads the ambient term from EighthB; EighthA and GlowQuarter are only
        // steps along the way.
        block.SetTexture(VisorFogUniforms.Ids.Ambient, targets[EighthB]);
        block.SetTexture(VisorFogUniforms.Ids.Glow, targets[Glow]);
        block.SetTexture(VisorFogUniforms.Ids.RimMask, rimMask);
        // The cast gives both branches of the conditional the common type Texture.
        block.SetTexture(
            VisorFogUniforms.Ids.SoftRim,
            hasRim ? (Texture)targets[SoftRimSlot] : Texture2D.blackTexture);
        block.SetTexture(VisorFogUniforms.Ids.RainHeight, rainHeight);
        uniforms.Bind(block);
    }

    internal static void DrawFullScreen(
        CommandBuffer cmd,
        Material material,
        RenderTexture target,
        MaterialPropertyBlock block,
        int pass)
    {
        // Mip 0, with depth slice -1 so that every slice of the target is bound.
        cmd.SetRenderTarget(target, 0, CubemapFace.Unknown, -1);
        // Draws 3 vertices as one instance with no mesh; the shader must place the full-screen
        // triangle itself.
        cmd.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 3, 1, block);
    }

    private static void Downsample(
        CommandBuffer cmd,
        Material material,
        MaterialPropertyBlock block,
        Texture source,
        RenderTexture target,
        float spread,
        float threshold)
    {
        int width = source.width;
        int height = source.height;
        block.SetTexture(VisorFogUniforms.Ids.Source, source);
        // For example, a 960x540 source gives (1/960, 1/540, 960, 540).
        block.SetVector(
            VisorFogUniforms.Ids.SourceTexel,
            new Vector4(1f / width, 1f / height, (float)width, (float)height));
        block.SetFloat(VisorFogUniforms.Ids.Spread, spread);
        block.SetFloat(VisorFogUniforms.Ids.Threshold, threshold);
        DrawFullScreen(cmd, material, target, block, DownsamplePass);
    }

    internal static void SpreadNear(
        CommandBuffer cmd,
        Material composite,
        MaterialPropertyBlock block,
        Texture rimMask,
        RenderTexture softRim,
        float aspect)
    {
        // The step is one rim-mask row in UV. Middle and rate are 0, unlike the far spread.
        Spread(
            cmd, composite, block, rimMask, softRim, aspect, 1f / rimMask.height,
            SoftRimNearFull, SoftRimNearEnd, 0f, 0f);
    }

    internal static void SpreadFar(
        CommandBuffer cmd,
        Material composite,
        MaterialPropertyBlock block,
        Texture softRim,
        RenderTexture coarse,
        float aspect)
    {
        Spread(
            cmd, composite, block, softRim, coarse, aspect, SoftRimFarStep,
            SoftRimFarFull, SoftRimFarEnd, SoftRimFarMiddle, SoftRimFarRate);
    }

    private static void Spread(
        CommandBuffer cmd,
        Material material,
        MaterialPropertyBlock block,
        Texture source,
        RenderTexture target,
        float aspect,
        float step,
        float full,
        float end,
        float middle,
        float rate)
    {
        block.SetTexture(VisorFogUniforms.Ids.Source, source);
        // Dividing x by the aspect makes a horizontal step match a vertical one on screen. w is
        // the tap count: far gives ceil(0.44 / 0.03125) = 15, and near on a 1080-row mask gives
        // ceil(0.0390625 × 1080) = 43.
        block.SetVector(
            VisorFogUniforms.Ids.SpreadStep,
            new Vector4(step / aspect, step, step, (float)Math.Ceiling(end / step)));
        block.SetVector(
            VisorFogUniforms.Ids.SpreadFalloff,
            new Vector4(full, end, middle, rate));
        DrawFullScreen(cmd, material, target, block, SpreadPass);
    }

    private static void RowsSize(int rows, int width, int height, out int targetWidth, out int targetHeight)
    {
        // The height is limited by the row count and by the eighth-size height, and the width
        // keeps the aspect but is limited by the eighth-size width. For example, at 400x200 with
        // 64 rows: the height is min(64, 25) = 25 and the width is min(50, 50) = 50.
        targetHeight = Math.Min(rows, CeilDiv(height, 8));
        targetWidth = Math.Min(CeilDiv(width * targetHeight, height), CeilDiv(width, 8));
    }

    private static int CeilDiv(int value, int divisor)
    {
        // The result is at least 1, so that a tiny or zero size still gives a target of at least
        // one texel.
        return Math.Max(1, (value + divisor - 1) / divisor);
    }

    /// <summary>
    /// The order must match the slot constants 0 to 7, because the arrays are indexed by slot.
    /// </summary>
    internal static readonly string[] TargetNames =
    {
        "_VisorFogHalf",
        "_VisorFogQuarter",
        "_VisorFogEighthA",
        "_VisorFogEighthB",
        "_VisorFogGlowQuarter",
        "_VisorFogGlow",
        "_VisorFogSoftRim",
        "_VisorFogSoftRimCoarse",
    };
}
