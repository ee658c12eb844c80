/*
 * Holds the shader property IDs and the value packing for the rain passes. Pack turns frame and
 * simulation values into the composite uniform struct, and Bind and the vector helpers turn that
 * struct into Vector4s on a property block. The Set*Constants methods write fixed values onto a
 * material once, when it is created. SetHeight, SetBlur and SetLevels set the inputs for each
 * draw.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SYVADEX
{
    internal static class VisorRainUniforms
    {
        /// <summary>
        /// IDs are computed once, so setting a property does no string lookup.
        /// </summary>
        internal static class Ids
        {
            internal static readonly int Source = Shader.PropertyToID("_VisorSource");
            internal static readonly int Aspect = Shader.PropertyToID("_VisorAspect");
            internal static readonly int Drops = Shader.PropertyToID("_VisorRainDrops");
            internal static readonly int Trails = Shader.PropertyToID("_VisorRainTrails");
            internal static readonly int TrailKeep = Shader.PropertyToID("_VisorTrailKeep");
            internal static readonly int SourceB = Shader.PropertyToID("_VisorSourceB");
            internal static readonly int SourceBWeight = Shader.PropertyToID("_VisorSourceBWeight");
            internal static readonly int BlurStep = Shader.PropertyToID("_VisorBlurStep");
            internal static readonly int BlurSigma = Shader.PropertyToID("_VisorBlurSigma");
            internal static readonly int Levels = Shader.PropertyToID("_VisorLevels");
            internal static readonly int LevelsEdge = Shader.PropertyToID("_VisorLevelsEdge");
            internal static readonly int RainHeight = Shader.PropertyToID("_VisorRainHeight");
            internal static readonly int RimMask = Shader.PropertyToID("_VisorRimMask");
            internal static readonly int RainTile = Shader.PropertyToID("_VisorRainTile");
            internal static readonly int SourceTexel = Shader.PropertyToID("_VisorSourceTexel");
            internal static readonly int RainTexel = Shader.PropertyToID("_VisorRainTexel");
            internal static readonly int Helmet = Shader.PropertyToID("_VisorRainHelmet");
            internal static readonly int Wet = Shader.PropertyToID("_VisorRainWet");
            internal static readonly int Lens = Shader.PropertyToID("_VisorRainLens");
            internal static readonly int Bead = Shader.PropertyToID("_VisorRainBead");
            internal static readonly int Ring = Shader.PropertyToID("_VisorRainRing");
            internal static readonly int Glint = Shader.PropertyToID("_VisorRainGlint");
        }

        internal static void Pack(
            ref VisorRainLookModel.Uniforms frame,
            int stageWidth,
            int stageHeight,
            float aspect,
            int levelledWidth,
            int levelledHeight,
            float helmetOffsetU,
            float helmetOffsetV,
            float helmetScale,
            float wetness,
            float dryness)
        {
            frame.Aspect = aspect;
            frame.StageHeight = stageHeight;
            // Math.Max(1, …) keeps a zero size from dividing by zero: a width of 0 gives a texel
            // of 1.
            frame.HeightTexelU = 1f / Math.Max(1, levelledWidth);
            frame.HeightTexelV = 1f / Math.Max(1, levelledHeight);
            frame.HelmetOffsetU = helmetOffsetU;
            frame.HelmetOffsetV = helmetOffsetV;
            frame.HelmetScale = helmetScale;
            frame.Wetness = wetness;
            frame.Dryness = dryness;
            // Whether the bead layer draws and the tile LOD are derived here; TileLod uses the
            // clamped helmet scale, while the raw scale is stored.
            frame.LayerOn = VisorRainLookModel.BeadLayerOn(wetness, dryness);
            frame.TileLod = VisorRainLookModel.TileLod(
                stageHeight,
                VisorHelmetSpaceModel.ClampScale(helmetScale));
            frame.FrameTexelU = 1f / Math.Max(1, stageWidth);
            frame.FrameTexelV = 1f / Math.Max(1, stageHeight);
        }

        /// <summary>
        /// Writes the packed struct onto a block, computing the helmet, wet and lens vectors from
        /// it.
        /// </summary>
        internal static void Bind(MaterialPropertyBlock block, in VisorRainLookModel.Uniforms frame)
        {
            block.SetVector(Ids.SourceTexel, TexelVector(frame.FrameTexelU, frame.FrameTexelV));
            block.SetVector(Ids.RainTexel, TexelVector(frame.HeightTexelU, frame.HeightTexelV));
            block.SetFloat(Ids.Aspect, frame.Aspect);
            block.SetVector(Ids.Helmet, HelmetVector(in frame));
            block.SetVector(Ids.Wet, WetVector(in frame));
            block.SetVector(Ids.Lens, LensVector(frame.StageHeight));
        }

        /// <summary>
        /// xy hold the texel size and zw its reciprocal, the size in pixels. For example, 1/640
        /// gives zw 640. The Max guards in Pack keep the texel from being zero.
        /// </summary>
        internal static Vector4 TexelVector(float texelU, float texelV)
            => new Vector4(texelU, texelV, 1f / texelU, 1f / texelV);

        /// <summary>
        /// Offsets and scale are clamped here, at bind time, not when Pack stores them.
        /// </summary>
        internal static Vector4 HelmetVector(in VisorRainLookModel.Uniforms frame)
            => new Vector4(
                VisorHelmetSpaceModel.ClampOffset(frame.HelmetOffsetU),
                VisorHelmetSpaceModel.ClampOffset(frame.HelmetOffsetV),
                VisorHelmetSpaceModel.ClampScale(frame.HelmetScale),
                0f);

        /// <summary>
        /// LayerOn becomes 1 or 0 because it goes into a float vector.
        /// </summary>
        internal static Vector4 WetVector(in VisorRainLookModel.Uniforms frame)
            => new Vector4(frame.Wetness, frame.Dryness, frame.LayerOn ? 1f : 0f, frame.TileLod);

        /// <summary>
        /// Per-frame inputs for the drop and trail draws: both buffers, the aspect and the trail
        /// fade factor.
        /// </summary>
        internal static void SetHeight(
            MaterialPropertyBlock block,
            ComputeBuffer drops,
            ComputeBuffer trails,
            float aspect,
            float trailKeep)
        {
            block.SetBuffer(Ids.Drops, drops);
            block.SetBuffer(Ids.Trails, trails);
            block.SetFloat(Ids.Aspect, aspect);
            block.SetFloat(Ids.TrailKeep, trailKeep);
        }

        internal static void SetBlurConstants(Material material)
            => material.SetFloat(Ids.BlurSigma, 1f);

        /// <summary>
        /// Sets a second source and its blend weight along with the sampling step in u and v.
        /// </summary>
        internal static void SetBlur(
            MaterialPropertyBlock block,
            Texture source,
            Texture sourceB,
            float sourceBWeight,
            float stepU,
            float stepV)
        {
            block.SetTexture(Ids.Source, source);
            block.SetTexture(Ids.SourceB, sourceB);
            block.SetFloat(Ids.SourceBWeight, sourceBWeight);
            block.SetVector(Ids.BlurStep, new Vector4(stepU, stepV, 0f, 0f));
        }

        internal static void SetLevelsConstants(Material material)
            => material.SetVector(Ids.Levels, LevelsVector());

        internal static void SetLevels(MaterialPropertyBlock block, Texture source, int levelledWidth, int levelledHeight)
        {
            block.SetTexture(Ids.Source, source);
            block.SetVector(Ids.LevelsEdge, LevelsEdgeVector(levelledWidth, levelledHeight));
        }

        internal static void SetCompositeConstants(Material material)
        {
            material.SetVector(Ids.Bead, BeadVector());
            material.SetVector(Ids.Ring, RingVector());
            material.SetVector(Ids.Glint, GlintVector());
        }

        internal static Vector4 LevelsVector() => new Vector4(0.1f, 1f, 0.023529412f, 0.8627451f);

        /// <summary>
        /// Uses the same zero guard as Pack and gives the texel size of the levelled map.
        /// </summary>
        internal static Vector4 LevelsEdgeVector(int levelledWidth, int levelledHeight)
            => new Vector4(1f / Math.Max(1, levelledWidth), 1f / Math.Max(1, levelledHeight), 0f, 0f);

        /// <summary>
        /// The y component scales with stage height against 520: a height of 1040 gives 3 × 1040 /
        /// 520 = 6.
        /// </summary>
        internal static Vector4 LensVector(float stageHeight)
            => new Vector4(0.2f, 3f * stageHeight / 520f, 0.18f, 0.6f);

        /// <summary>
        /// Fixed look constants written onto the composite material once, through
        /// SetCompositeConstants.
        /// </summary>
        internal static Vector4 BeadVector() => new Vector4(0.55f, 14f, 0.03f, 0.985f);

        internal static Vector4 RingVector()
            => new Vector4(0.62f, 0.97f, 0.35f, 0.85f);

        internal static Vector4 GlintVector() => new Vector4(48f, 0.12f, 3f, 2.5f);
    }
}
