using System;

namespace SYVADEX
{
    /// <summary>
    /// The look of rain on the glass: the per-frame uniforms of the composite and the rules they
    /// derive.
    /// </summary>
    internal static class VisorRainLookModel
    {
        /// <summary>The stage height the rain tile is drawn for at mip 0.</summary>
        internal const float TileReferenceHeight = 1080f;

        /// <summary>What VisorRainUniforms.Pack fills and Bind sends.</summary>
        internal struct Uniforms
        {
            internal float Aspect;
            internal float StageHeight;
            internal float HeightTexelU;
            internal float HeightTexelV;
            internal float HelmetOffsetU;
            internal float HelmetOffsetV;
            internal float HelmetScale;
            internal float Wetness;
            internal float Dryness;
            internal bool LayerOn;
            internal float TileLod;
            internal float FrameTexelU;
            internal float FrameTexelV;
        }

        /// <summary>The bead layer shows while the glass is wet and not yet fully dry.</summary>
        internal static bool BeadLayerOn(float wetness, float dryness) => wetness > 0f && dryness < 1f;

        /// <summary>
        /// The tile's mip: 0 when the helmet spans the reference height or more, one level per
        /// halving below it.
        /// </summary>
        internal static float TileLod(int stageHeight, float helmetScale)
        {
            float drawn = Math.Max(1, stageHeight) * (helmetScale > 0f ? helmetScale : 1f);
            return Math.Max(0f, MathF.Log2(TileReferenceHeight / drawn));
        }
    }
}
