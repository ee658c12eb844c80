using UnityEngine;
using UnityEngine.Rendering;

namespace SYVADEX
{
    /// <summary>
    /// Command-buffer pieces of the rain renderer: the drop splat, the trail
    /// decay and stamps, the blur passes, the levels remap and the composite,
    /// drawn onto four targets.
    /// </summary>
    internal static class VisorRainDraws
    {
        /// <summary>Triangle list, two triangles per instance, no vertex buffer.</summary>
        internal const int VerticesPerInstance = 6;

        /// <summary>
        /// Each index is used only when the material lacks the named pass. Blur, levels and
        /// composite have their own materials, so each falls back to 0. The height material carries
        /// drops, trail and decay at 0, 1 and 2.
        /// </summary>
        internal const string DropsPassName = "VisorRainDrops";
        internal const int DropsPassIndex = 0;
        internal const string TrailPassName = "VisorRainTrail";
        internal const int TrailPassIndex = 1;
        internal const string DecayPassName = "VisorRainDecay";
        internal const int DecayPassIndex = 2;
        internal const string BlurPassName = "VisorBlur";
        internal const int BlurPassIndex = 0;
        internal const string LevelsPassName = "VisorLevels";
        internal const int LevelsPassIndex = 0;
        internal const string CompositePassName = "VisorRainComposite";
        internal const int CompositePassIndex = 0;

        /// <summary>Indexes into TargetNames.</summary>
        internal const int Height = 0;
        internal const int Trail = 1;
        internal const int Temp = 2;
        internal const int Levelled = 3;
        internal const int TargetCount = 4;

        /// <summary>Weight of the first blur source.</summary>
        private const float TrailWeight = 1f;
        /// <summary>Blur step without a second source.</summary>
        private const float NoSecondSource = 0f;
        /// <summary>DrawMaps always adds three draws: two blurs and the levels pass.</summary>
        private const int FixedDraws = 3;

        /// <summary>
        /// The order must match Height, Trail, Temp and Levelled, because each constant is its
        /// name's index here. TargetCount is this array's length.
        /// </summary>
        internal static readonly string[] TargetNames =
        {
            "_VisorRainHeight", "_VisorRainTrail", "_VisorRainTemp",
            "_VisorRainLevelled",
        };

        /// <summary>
        /// Resolves a pass by name, falling back to its known index when the
        /// material does not have it.
        /// </summary>
        internal static int FindPass(Material material, string name, int contractIndex)
        {
            // FindPass gives a negative value for a missing name, and that selects the fallback
            // index.
            int found = material.FindPass(name);
            return found < 0 ? contractIndex : found;
        }

        /// <summary>
        /// Half resolution on each axis, at least one texel.
        /// </summary>
        internal static void TargetSize(int width, int height, out int targetWidth, out int targetHeight)
        {
            // Integer division rounds down. 1920 x 1080 gives 960 x 540, and 1 x 1 gives 0 x 0
            // until the clamp lifts it to 1 x 1.
            targetWidth = System.Math.Max(1, width / 2);
            targetHeight = System.Math.Max(1, height / 2);
        }

        /// <summary>
        /// Drops, trail, the two blurs and the levels pass. Returns the draw count.
        /// </summary>
        internal static int DrawMaps(
            CommandBuffer cmd, Material heightMaterial, Material blurMaterial, Material levelsMaterial,
            in Passes passes,
            MaterialPropertyBlock heightBlock, MaterialPropertyBlock blurBlock, MaterialPropertyBlock levelsBlock,
            RenderTexture[] targets, int dropCount, int stampCount, bool clearTrail)
        {
            // Order matters: the blur reads the drops and trail just drawn, and levels reads the
            // height map the blur wrote back. The count runs from 3 to 6, since drops add 0 or 1
            // and the trail adds 0 to 2.
            int done = DrawDrops(cmd, heightMaterial, passes.Drops, heightBlock, targets[Height], dropCount)
                + DrawTrail(cmd, heightMaterial, passes.Decay, passes.Trail,
                    heightBlock, targets[Trail], stampCount, clearTrail);
            Blur(cmd, blurMaterial, passes.Blur, blurBlock, targets[Height], targets[Trail], targets[Temp]);
            Levels(cmd, levelsMaterial, passes.Levels, levelsBlock, targets[Height], targets[Levelled]);
            return done + FixedDraws;
        }

        /// <summary>
        /// Clears the height target, then splats the fresh drops.
        /// No drops issues no draw.
        /// </summary>
        internal static int DrawDrops(CommandBuffer cmd, Material heightMaterial, int dropsPass,
            MaterialPropertyBlock heightBlock, RenderTexture height, int dropCount)
        {
            // The clear runs even with no drops, so an empty frame leaves an empty height map
            // rather than the last frame's.
            Clear(cmd, height);
            if (dropCount <= 0)
            {
                return 0;
            }
            // Each instance expands to six vertices from the vertex index, so 200 drops give 1200
            // vertices. dropCount must stay at or below int.MaxValue / 6 for this product to fit
            // in an int.
            cmd.DrawProcedural(Matrix4x4.identity, heightMaterial, dropsPass,
                MeshTopology.Triangles, dropCount * VerticesPerInstance, 1, heightBlock);
            return 1;
        }

        /// <summary>
        /// Returns 0 to 2. A clear is not counted, while the decay draw and the stamp draw each
        /// count one.
        /// </summary>
        internal static int DrawTrail(CommandBuffer cmd, Material heightMaterial,
            int decayPass, int trailPass, MaterialPropertyBlock heightBlock,
            RenderTexture trail, int stampCount, bool clear)
        {
            int done = 0;
            if (clear)
            {
                Clear(cmd, trail);
            }
            else
            {
                // Without a clear, the old trail goes through the decay pass instead of being
                // wiped.
                VisorFogDraws.DrawFullScreen(cmd, heightMaterial, trail, heightBlock, decayPass);
                done++;
            }
            // The trail is cleared or decayed first; the fresh stamps go on top.
            if (stampCount > 0)
            {
                cmd.DrawProcedural(Matrix4x4.identity, heightMaterial, trailPass,
                    MeshTopology.Triangles, stampCount * VerticesPerInstance, 1, heightBlock);
                done++;
            }
            return done;
        }

        /// <summary>
        /// Blur in two full-screen draws: height and trail into temp along the
        /// horizontal axis, then temp back into height along the vertical axis.
        /// </summary>
        internal static void Blur(CommandBuffer cmd, Material blurMaterial, int blurPass,
            MaterialPropertyBlock blurBlock,
            RenderTexture height, RenderTexture trail, RenderTexture temp)
        {
            // First draw: height and trail into temp.
            VisorRainUniforms.SetBlur(blurBlock, height, trail, 1f,
                1f / height.width, NoSecondSource);
            // The step is one texel across. A 960-wide height map gives 1/960, about 0.00104 in
            // UV.
            VisorFogDraws.DrawFullScreen(cmd, blurMaterial, temp, blurBlock, blurPass);

            // Second draw: only temp bound, the second source is black.
            VisorRainUniforms.SetBlur(blurBlock, temp, Texture2D.blackTexture,
                0f, 0f, 1f / height.height);
            // The result lands back in height, which is why temp holds the middle step: a draw
            // cannot read the target it writes.
            VisorFogDraws.DrawFullScreen(cmd, blurMaterial, height, blurBlock, blurPass);
        }

        /// <summary>
        /// Levels remap of the height map into the levelled target.
        /// </summary>
        internal static void Levels(CommandBuffer cmd, Material levelsMaterial, int levelsPass,
            MaterialPropertyBlock levelsBlock,
            RenderTexture height, RenderTexture levelled)
        {
            // The uniforms get the levelled target's size, not the height map's.
            VisorRainUniforms.SetLevels(levelsBlock, height, levelled.width, levelled.height);
            VisorFogDraws.DrawFullScreen(cmd, levelsMaterial, levelled, levelsBlock, levelsPass);
        }

        /// <summary>
        /// Binds the composite's textures and the frame's uniforms to the block.
        /// </summary>
        internal static void BindComposite(MaterialPropertyBlock block, Texture source,
            Texture levelled, Texture rimMask, Texture tile, in VisorRainLookModel.Uniforms frame)
        {
            block.SetTexture(VisorRainUniforms.Ids.Source, source);
            block.SetTexture(VisorRainUniforms.Ids.RainHeight, levelled);
            block.SetTexture(VisorRainUniforms.Ids.RimMask, rimMask);
            block.SetTexture(VisorRainUniforms.Ids.RainTile, tile);
            VisorRainUniforms.Bind(block, in frame);
        }

        /// <summary>
        /// The composite drawn into destination.
        /// </summary>
        internal static void DrawComposite(CommandBuffer cmd, Material compositeMaterial, int compositePass,
            MaterialPropertyBlock block, RenderTexture destination, Texture source,
            Texture levelled, Texture rimMask, Texture tile, in VisorRainLookModel.Uniforms frame)
        {
            BindComposite(block, source, levelled, rimMask, tile, in frame);
            VisorFogDraws.DrawFullScreen(cmd, compositeMaterial, destination, block, compositePass);
        }

        private static void Clear(CommandBuffer cmd, RenderTexture target)
        {
            // This binds mip 0 and every slice (-1). Only color is cleared, to transparent black,
            // and depth is left alone.
            cmd.SetRenderTarget(target, 0, CubemapFace.Unknown, -1);
            cmd.ClearRenderTarget(false, true, Color.clear);
        }

        /// <summary>
        /// Resolved pass indices, handed to DrawMaps by readonly reference.
        /// </summary>
        internal struct Passes
        {
            internal int Drops;
            internal int Trail;
            internal int Decay;
            internal int Blur;
            internal int Levels;
            internal int Composite;

            internal static Passes Find(Material height, Material blur, Material levels, Material composite)
            {
                return new Passes
                {
                    Drops = FindPass(height, DropsPassName, DropsPassIndex),
                    Trail = FindPass(height, TrailPassName, TrailPassIndex),
                    Decay = FindPass(height, DecayPassName, DecayPassIndex),
                    Blur = FindPass(blur, BlurPassName, BlurPassIndex),
                    Levels = FindPass(levels, LevelsPassName, LevelsPassIndex),
                    Composite = FindPass(composite, CompositePassName, CompositePassIndex),
                };
            }
        }
    }
}
