/*
 * Records the Unity command-buffer draws that build a visor glass effect's helper textures and
 * fills the property block its composite pass reads. DrawField shrinks a rim mask through a chain
 * of field targets and then runs a field pass into the Field target. DrawBright thresholds a
 * source image into a quarter-size target and branches it into a row-only streak chain and a
 * veil-then-wide chain. GlareSize and FieldSize give the size each slot's render target must have,
 * so callers allocate the targets arrays, indexed by the slot constants, before recording.
 * BindComposite turns settings such as depth, glare, wetness, wear and daylight into clamped
 * shader vectors. Every draw goes through Downsample and Draw, which rewrite the source, texel,
 * spread and threshold values on one shared MaterialPropertyBlock before each draw.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SYVADEX
{
    internal static class VisorGlassDraws
    {
        internal const int CompositePass = 0, FieldPass = 0;
        /// <summary>
        /// Glare slots index the targets array given to DrawBright and GlareSize, and
        /// GlareTargetNames; the streak and veil chains both branch from Fine.
        /// </summary>
        internal const int Quarter = 0, Fine = 1;
        internal const int StreakSmear = 2, Streak = 3;
        internal const int VeilBlur = 4, Veil = 5;
        internal const int WideBlur = 6, WideCoarse = 7, Wide = 8;
        internal const int GlareTargetCount = 9;
        /// <summary>
        /// Field slots index the targets array given to DrawField and FieldSize, and
        /// FieldTargetNames; Field is written by the field pass, the others by Downsample.
        /// </summary>
        internal const int FieldCapture = 0, FieldNarrow = 1, FieldCoarse = 2, Field = 3, FieldLip = 4;
        internal const int FieldTargetCount = 5;

        /// <summary>
        /// Row counts fix target heights in pixels, and RowsSize derives each width from the input
        /// aspect.
        /// </summary>
        private const int FineRows = 135;
        /// <summary>
        /// The stretches divide the width: for a 1920x1080 input, Fine is 240 wide, StreakSmear 96
        /// and Streak 40, all 135 rows tall.
        /// </summary>
        private const float StreakSmearStretch = 2.5f;
        private const float StreakStretch = 6f;
        private const int VeilRows = 68;
        private const int WideBlurRows = 34;
        private const int WideRows = 17;

        private const int NarrowRows = 72;

        private const int CoarseRows = 16;
        internal const float LipHeights = 0.15f, ReachHeights = 0.4f;
        private const int LipTaps = 7, ReachTaps = 8;
        private const float ToFrameFloor = 0.02f;

        private const float FieldEdgeSlope = 2.0371833f;
        private const float FoldShare = 0.85f;
        internal const float WarpHeights = 0.02f, NormalSlopePerDepth = 0.35f;
        internal const float LipSlopePerDepth = 0.6f;
        internal const float BendPerDepth = 0.8f;
        private const float WarpFoldHeights = 0.041724276f;
        internal const float LipRefractHeights = 0.06f, DispersionShare = 0.06f;
        private const float LipFoldHeights = 0.059043802f;
        internal const float LipDarkShare = 0.25f, TintDarken = 0.3f;
        internal const float BevelHeights = 0.005f, BevelGain = 9f;
        private const float BevelMinPixels = 1.5f;
        private const float BevelLightCeiling = 0.1f, BevelFacingFloor = 0.5f, BevelFacingPower = 2f, BevelTilt = 1f;
        internal const float BevelDarkShare = 0.4f;
        private const float BevelDarkHeights = 0.005f;
        private const float EdgeWindowTexels = 16f;
        private const int EdgeTaps = 8;
        private const float EdgeMarginTexels = 3f;
        private const float ScenePullHeights = 0.25f;
        private const float SceneTapHeights = 0.12f;
        internal const float SheenGain = 0.6f, SheenDaylightShare = 0.5f, SheenHalfWidthHeights = 0.16f;
        private const float SheenSlideHeights = 0.5f, SheenRestHeights = 0.1f;
        internal const float SheenCapLevels = 2f;
        private const float WearVeilGain = 6f, WearSheenGain = 1f, GrimeReachShare = 0.5f;
        internal const float VeilGain = 0.9f, StreakGain = 0.6f, WetGlareGain = 0.8f;
        internal const float GlareThresholdBase = 0.3f;
        private const float GlareCeiling = 1f, StreakSpacingHeights = 0.04f, ReachGlareGain = 0.5f;
        private const float StreakBowPerDepth = 1.2f;
        private const float VeilShare = 0.6f, WideShare = 0.4f;
        private const float VeilFloor = 0.0001f;

        private const float WetHeightGain = 4f;

        /// <summary>
        /// Minimum spreads for Downsample; a pass uses half its reduction ratio instead when that
        /// is larger.
        /// </summary>
        private const float QuarterSpread = 2f, FineSpread = 1f, StreakSpread = 1f;
        private const float VeilSpread = 1.5f, WideSpread = 2f, SoftSpread = 1.5f;
        private const float FieldCaptureSpread = 2f, FieldNarrowSpread = 1f, FieldLipSpread = 2f, FieldCoarseSpread = 2f;
        /// <summary>
        /// Sent as the threshold on every downsample except the first bright one; it is negative,
        /// while Threshold never returns less than zero.
        /// </summary>
        private const float PlainBlur = -1f;

        private static readonly Vector3 TintCool = new Vector3(0.8f, 0.9f, 1f);
        /// <summary>
        /// Unit vector 60 degrees from the x axis (cos 60, sin 60).
        /// </summary>
        private static readonly Vector2 SheenAxis = new Vector2(0.5f, 0.8660254f);
        private static readonly Vector4 WearWeights = new Vector4(1f, 2f, 1f, 0.5f);
        private static readonly Vector4 StreakWeights = new Vector4(0.25f, 0.15f, 0.1f, 0f);

        /// <summary>
        /// Order must match the glare slot constants so that GlareTargetNames[slot] names
        /// targets[slot]; the same holds for FieldTargetNames and the field slots.
        /// </summary>
        internal static readonly string[] GlareTargetNames = new[]
        {
            "_VisorGlareQuarter", "_VisorGlareFine", "_VisorGlareStreakSmear", "_VisorGlareStreak",
            "_VisorGlareVeilBlur", "_VisorGlareVeil",
            "_VisorGlareWideBlur", "_VisorGlareWideCoarse", "_VisorGlareWide",
        };

        internal static readonly string[] FieldTargetNames = new[]
        {
            "_VisorGlassFieldCapture", "_VisorGlassFieldNarrow", "_VisorGlassFieldCoarse",
            "_VisorGlassField", "_VisorGlassFieldLip",
        };

        /// <summary>
        /// Packed as total extent, step per tap and tap count: the lip gives (0.15, about 0.0214,
        /// 7) and the reach gives (0.4, 0.05, 8).
        /// </summary>
        private static readonly Vector4 LipKernel = new Vector4(LipHeights, LipHeights / LipTaps, LipTaps, 0f);
        private static readonly Vector4 ReachKernel = new Vector4(ReachHeights, ReachHeights / ReachTaps, ReachTaps, 0f);

        private static readonly Vector4 Scene = new Vector4(ScenePullHeights, SceneTapHeights, 0.1f, 0f);

        private static readonly Vector4 SheenAxisVector = new Vector4(SheenAxis.x, SheenAxis.y, 0f, 0f);
        /// <summary>
        /// Two levels of an 8-bit channel, 2/255.
        /// </summary>
        private static readonly Vector4 SheenCap = new Vector4(SheenCapLevels / 255f, 0f, 0f, 0f);

        private static readonly Vector4 WearLight = new Vector4(WearVeilGain, WearSheenGain, 0f, 0f);

        /// <summary>
        /// The veil and wide shares sum to 1.
        /// </summary>
        private static readonly Vector4 GlareMix = new Vector4(VeilShare, WideShare, VeilFloor, WetHeightGain);

        /// <summary>
        /// Scales TintCool so its Rec. 709 luminance is 0.7: the luminance of (0.8, 0.9, 1) is
        /// about 0.886, giving roughly (0.632, 0.711, 0.790).
        /// </summary>
        private static readonly Vector3 TintAtDepth1 =
            TintCool * (0.7f / (0.2126f * TintCool.x + 0.7152f * TintCool.y + 0.0722f * TintCool.z));

        private static readonly int SourceId = Shader.PropertyToID("_VisorSource");
        private static readonly int SourceTexelId = Shader.PropertyToID("_VisorSourceTexel");
        private static readonly int SpreadId = Shader.PropertyToID("_VisorSpread");
        private static readonly int ThresholdId = Shader.PropertyToID("_VisorThreshold");
        private static readonly int FieldNarrowId = Shader.PropertyToID("_VisorFieldNarrow");
        private static readonly int FieldCoarseId = Shader.PropertyToID("_VisorFieldCoarse");
        private static readonly int FieldLipId = Shader.PropertyToID("_VisorFieldLip");
        private static readonly int FieldReachId = Shader.PropertyToID("_VisorFieldReach");
        private static readonly int FieldFrameId = Shader.PropertyToID("_VisorFieldFrame");
        private static readonly int SourceScaleId = Shader.PropertyToID("_VisorSourceScale");
        private static readonly int RimMaskId = Shader.PropertyToID("_VisorRimMask");
        private static readonly int RainHeightId = Shader.PropertyToID("_VisorRainHeight");
        private static readonly int WearMapId = Shader.PropertyToID("_VisorGlassWear");
        private static readonly int HelmetId = Shader.PropertyToID("_VisorGlassHelmet");
        private static readonly int LipId = Shader.PropertyToID("_VisorGlassLip");
        private static readonly int BevelId = Shader.PropertyToID("_VisorGlassBevel");
        private static readonly int TintId = Shader.PropertyToID("_VisorGlassTint");
        private static readonly int SceneId = Shader.PropertyToID("_VisorGlassScene");
        private static readonly int SheenId = Shader.PropertyToID("_VisorGlassSheen");
        private static readonly int SheenAxisId = Shader.PropertyToID("_VisorGlassSheenAxis");
        private static readonly int CapId = Shader.PropertyToID("_VisorGlassCap");
        private static readonly int BevelDarkId = Shader.PropertyToID("_VisorGlassBevelDark");
        private static readonly int GlareId = Shader.PropertyToID("_VisorGlare");
        private static readonly int GlareShapeId = Shader.PropertyToID("_VisorGlareShape");
        private static readonly int GlareMixId = Shader.PropertyToID("_VisorGlareMix");
        private static readonly int StreakWeightsId = Shader.PropertyToID("_VisorGlareStreakWeights");
        private static readonly int GlareStreakId = Shader.PropertyToID("_VisorGlareStreak");
        private static readonly int GlareVeilId = Shader.PropertyToID("_VisorGlareVeil");
        private static readonly int GlareWideId = Shader.PropertyToID("_VisorGlareWide");
        private static readonly int WearId = Shader.PropertyToID("_VisorWear");
        private static readonly int WearWeightsId = Shader.PropertyToID("_VisorWearWeights");
        private static readonly int WearLightId = Shader.PropertyToID("_VisorWearLight");

        /// <summary>
        /// Linear in depth and equal to atDepth1 at depth 1, clamped at zero: with atDepth1 0.632,
        /// depth 0.5 gives 0.816 and any depth above about 2.72 gives 0.
        /// </summary>
        private static float Transmission(float atDepth1, float depth) =>
            UnityEngine.Mathf.Max(0f, 1f - depth * (1f - atDepth1));

        /// <summary>
        /// Fills in the size the glare target for slot must have for a width x height input; an
        /// unknown slot throws. Veil shares VeilBlur's size, and Wide shares WideCoarse's.
        /// </summary>
        internal static void GlareSize(int slot, int width, int height, out int targetWidth, out int targetHeight)
        {
            switch (slot)
            {
                case Quarter:
                    targetWidth = CeilDiv(width, 4);
                    targetHeight = CeilDiv(height, 4);
                    break;
                case Fine:
                    RowsSize(FineRows, FineSpread, width, height, out targetWidth, out targetHeight);
                    break;
                case StreakSmear:
                    RowsSize(FineRows, StreakSmearStretch, width, height, out targetWidth, out targetHeight);
                    break;
                case Streak:
                    RowsSize(FineRows, StreakStretch, width, height, out targetWidth, out targetHeight);
                    break;
                case VeilBlur:
                case Veil:
                    RowsSize(VeilRows, 1f, width, height, out targetWidth, out targetHeight);
                    break;
                case WideBlur:
                    RowsSize(WideBlurRows, 1f, width, height, out targetWidth, out targetHeight);
                    break;
                case WideCoarse:
                case Wide:
                    RowsSize(WideRows, 1f, width, height, out targetWidth, out targetHeight);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(slot));
            }
        }

        /// <summary>
        /// Same as GlareSize for the field slots: a 1920x1080 mask gives 480x270 for FieldCapture,
        /// 128x72 for Narrow, Field and Lip, and 29x16 for Coarse.
        /// </summary>
        internal static void FieldSize(int slot, int maskWidth, int maskHeight, out int targetWidth, out int targetHeight)
        {
            switch (slot)
            {
                case FieldCapture:
                    targetWidth = CeilDiv(maskWidth, 4);
                    targetHeight = CeilDiv(maskHeight, 4);
                    break;
                case FieldNarrow:
                case Field:
                case FieldLip:
                    RowsSize(NarrowRows, FieldNarrowSpread, maskWidth, maskHeight, out targetWidth, out targetHeight);
                    break;
                case FieldCoarse:
                    RowsSize(CoarseRows, 1f, maskWidth, maskHeight, out targetWidth, out targetHeight);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(slot));
            }
        }

        /// <summary>
        /// A non-positive setting gives 0 and so keeps every pixel, e.g. setting 2 gives 0.6.
        /// </summary>
        internal static float Threshold(float setting) => GlareThresholdBase * Positive(setting);

        /// <summary>
        /// Negative depth counts as 0. The first component is capped at WarpFoldHeights, which 0.02
        /// times depth passes above depth 2.086; it is then divided by helmetScale, or by 1 when
        /// the scale is not positive. Depth 3 with scale 2 gives about 0.0209.
        /// </summary>
        internal static Vector4 GlassShape(float depth, float helmetScale)
        {
            depth = Positive(depth);
            return new Vector4(
                Mathf.Min(0.02f * depth, WarpFoldHeights) / (helmetScale > 0f ? helmetScale : 1f),
                NormalSlopePerDepth * depth,
                0.8f * depth,
                0.6f * depth);
        }

        /// <summary>
        /// Converts fixed texel counts to fractions of mask height, e.g. 1080 rows give a window of
        /// 16/1080 and a margin of 3/1080; a height of zero or less is treated as 1.
        /// </summary>
        internal static Vector4 EdgeReads(int maskHeight)
        {
            float texel = 1f / Mathf.Max(1, maskHeight);
            return new Vector4(
                EdgeWindowTexels * texel,
                EdgeTaps,
                0f,
                EdgeMarginTexels * texel);
        }

        /// <summary>
        /// targets must hold all five field slots, sized by FieldSize. Capture must be filled
        /// before Narrow, and Narrow before Lip and Coarse, because each downsample reads the
        /// target written before it.
        /// </summary>
        internal static void DrawField(CommandBuffer cmd, Material downsample, int downsamplePass,
            Material field, int fieldPass, Texture rimMask, RenderTexture[] targets, float aspect,
            MaterialPropertyBlock block)
        {
            Downsample(cmd, downsample, downsamplePass, block,
                rimMask, targets[FieldCapture], FieldCaptureSpread, PlainBlur);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[FieldCapture], targets[FieldNarrow], FieldNarrowSpread, PlainBlur);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[FieldNarrow], targets[FieldLip], FieldLipSpread, PlainBlur);
            // Lip and Coarse both read Narrow, so the two are independent of each other.
            Downsample(cmd, downsample, downsamplePass, block,
                targets[FieldNarrow], targets[FieldCoarse], FieldCoarseSpread, PlainBlur);
            block.SetTexture(FieldNarrowId, targets[FieldLip]);
            block.SetTexture(FieldCoarseId, targets[FieldCoarse]);
            block.SetVector(FieldLipId, LipKernel);
            block.SetVector(FieldReachId, ReachKernel);
            // The frame vector carries the caller's aspect and ToFrameFloor.
            block.SetVector(FieldFrameId, new Vector4(aspect, ToFrameFloor, 0f, 0f));
            // The block still holds the source, texel, spread and threshold values written by the
            // last Downsample (source Narrow) when this pass draws.
            Draw(cmd, field, fieldPass, block, targets[Field]);
        }

        /// <summary>
        /// targets must hold all nine glare slots sized by GlareSize; source is read only by the
        /// first pass.
        /// </summary>
        internal static void DrawBright(CommandBuffer cmd, Material downsample, int downsamplePass,
            Texture source, RenderTexture[] targets, float threshold, MaterialPropertyBlock block)
        {
            // Only this pass receives the bright threshold; every later pass gets PlainBlur.
            Downsample(cmd, downsample, downsamplePass, block,
                source, targets[Quarter], QuarterSpread, threshold);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[Quarter], targets[Fine], FineSpread, PlainBlur);
            // Both streak passes shrink only along rows, so the Streak target keeps Fine's 135
            // rows while narrowing to 40 columns at 16:9.
            Downsample(cmd, downsample, downsamplePass, block,
                targets[Fine], targets[StreakSmear], StreakSpread, PlainBlur, alongRows: true);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[StreakSmear], targets[Streak], StreakSpread, PlainBlur, alongRows: true);
            // The veil chain starts again from Fine, not from the streak targets, and the wide
            // chain continues from Veil.
            Downsample(cmd, downsample, downsamplePass, block,
                targets[Fine], targets[VeilBlur], VeilSpread, PlainBlur);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[VeilBlur], targets[Veil], VeilSpread, PlainBlur);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[Veil], targets[WideBlur], WideSpread, PlainBlur);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[WideBlur], targets[WideCoarse], WideSpread, PlainBlur);
            Downsample(cmd, downsample, downsamplePass, block,
                targets[WideCoarse], targets[Wide], SoftSpread, PlainBlur);
        }

        /// <summary>
        /// Sets every composite property except the mask-only ones. Depth, glare, rim sheen and
        /// daylight are clamped to zero or above first, and daylight is also capped at 1, so
        /// negative settings switch their terms off instead of inverting them.
        /// </summary>
        internal static void BindComposite(MaterialPropertyBlock block, Texture source, Vector2 sourceScale,
            Texture rimMask, Texture rainHeight,
            Texture streak, Texture veil, Texture wide, Texture wear, Vector4 helmet,
            float depth, float rimBend, float rimSheen, float glare, float wetness, float glassWear, float daylight)
        {
            // Clamped to at least 1 so the reciprocal texel sizes below never divide by zero.
            float sourceX = Mathf.Max(1, source.width), sourceY = Mathf.Max(1, source.height);
            depth = Positive(depth);
            glare = Positive(glare);
            float lipLight = Positive(rimSheen) * depth;
            float day = Mathf.Min(1f, Positive(daylight));
            // Unity's object test is false for a null or destroyed texture, so wear strength falls
            // to 0 without a wear map.
            float wear_ = wear ? Positive(glassWear) : 0f;
            float failing = helmet.z > 0f ? helmet.z : 1f;
            // Log2 of the larger ratio of wear map size to source size times failing, floored at
            // 0: a 2048x2048 map over 1920x1080 with failing 1 gives max(1.067, 1.896), or about
            // 0.92.
            float grimeMip = wear
                ? Mathf.Max(0f, (float)System.Math.Log(Mathf.Max(wear.width / (sourceX * failing), wear.height / (sourceY * failing)), 2d))
                : 0f;
            block.SetTexture(SourceId, source);
            block.SetVector(SourceScaleId, new Vector4(sourceScale.x, sourceScale.y, 0f, 0f));
            block.SetVector(SourceTexelId, new Vector4(1f / sourceX, 1f / sourceY, sourceX, sourceY));
            block.SetTexture(RimMaskId, rimMask);
            block.SetTexture(RainHeightId, rainHeight);
            block.SetTexture(GlareStreakId, streak);
            block.SetTexture(GlareVeilId, veil);
            block.SetTexture(GlareWideId, wide);
            // Keeps a texture bound to the wear slot when no wear map is given.
            block.SetTexture(WearMapId, wear ? wear : Texture2D.blackTexture);
            block.SetVector(HelmetId, helmet);
            // One and a half source rows in UV height; the max with BevelDarkHeights lets this win
            // only below 300 source rows, where 1.5/300 equals 0.005.
            float lipTexels = 1.5f / sourceY;
            float foldHeights = Mathf.Min(DispersionShare * Positive(rimBend) * depth, LipFoldHeights);
            // The dark share reaches its cap of 1 at depth 4.
            block.SetVector(LipId, new Vector4(foldHeights, LipRefractHeights, Mathf.Min(1f, LipDarkShare * depth), Mathf.Max(BevelDarkHeights, lipTexels)));
            // Full daylight halves the sheen gain (1 - 0.5 * 1).
            block.SetVector(SheenId, new Vector4(SheenGain * lipLight * (1f + -SheenDaylightShare * day), SheenHalfWidthHeights, SheenSlideHeights, SheenRestHeights));
            block.SetVector(SheenAxisId, SheenAxisVector);
            block.SetVector(CapId, SheenCap);
            block.SetVector(BevelId, new Vector4(BevelGain * lipLight, BevelFacingFloor, BevelFacingPower, BevelTilt));
            // The bevel dark share reaches 1 at depth 2.5.
            block.SetVector(BevelDarkId, new Vector4(Mathf.Min(1f, BevelDarkShare * depth), Mathf.Max(BevelDarkHeights, lipTexels), 0f, 0f));
            // Per channel, the tint fades linearly from 1 at depth 0 through TintAtDepth1 at depth
            // 1, so blue lasts longest and red reaches zero first.
            block.SetVector(TintId, new Vector4(
                Transmission(TintAtDepth1.x, depth), Transmission(TintAtDepth1.y, depth), Transmission(TintAtDepth1.z, depth), 0f));
            block.SetVector(SceneId, Scene);
            // The wet term is on only when glare and wetness are both positive.
            block.SetVector(GlareId, new Vector4(VeilGain * glare, StreakGain * glare, glare > 0f && wetness > 0f ? WetGlareGain : 0f, 0f));
            block.SetVector(GlareShapeId, new Vector4(
                1f, StreakSpacingHeights, 0.5f * depth, StreakBowPerDepth * depth));
            block.SetVector(GlareMixId, GlareMix);
            block.SetVector(StreakWeightsId, StreakWeights);
            block.SetVector(WearId, new Vector4(wear_, grimeMip, GrimeReachShare, 0f));
            block.SetVector(WearWeightsId, WearWeights);
            block.SetVector(WearLightId, WearLight);
        }

        /// <summary>
        /// Writes the pass inputs to the shared block and draws source into target. Spread is the
        /// larger of minSpread and half the reduction ratio, measured in rows, or in columns when
        /// alongRows is set.
        /// </summary>
        private static void Downsample(CommandBuffer cmd, Material material, int pass, MaterialPropertyBlock block,
            Texture source, RenderTexture target, float minSpread, float threshold, bool alongRows = false)
        {
            int sourceWidth = source.width;
            int sourceHeight = source.height;
            // e.g. 1080 source rows into a 270-row Quarter give ratio 4 and spread 2; 240 columns
            // into 96 along rows give 2.5 and spread 1.25.
            float ratio = alongRows
                ? (float)sourceWidth / Mathf.Max(1, target.width)
                : (float)sourceHeight / Mathf.Max(1, target.height);
            block.SetTexture(SourceId, source);
            // For row passes the vertical texel entry is zero, while the width and height entries
            // stay.
            block.SetVector(SourceTexelId, new Vector4(1f / sourceWidth, alongRows ? 0f : 1f / sourceHeight, sourceWidth, sourceHeight));
            block.SetFloat(SpreadId, Mathf.Max(minSpread, 0.5f * ratio));
            block.SetFloat(ThresholdId, threshold);
            Draw(cmd, material, pass, block, target);
        }

        /// <summary>
        /// Draws one three-vertex triangle with no vertex buffer, so the pass must build positions
        /// from the vertex index.
        /// </summary>
        private static void Draw(CommandBuffer cmd, Material material, int pass, MaterialPropertyBlock block, RenderTexture target)
        {
            // Binds mip 0 with depth slice -1, which targets every slice.
            cmd.SetRenderTarget(target, 0, CubemapFace.Unknown, -1);
            cmd.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 3, 1, block);
        }

        /// <summary>
        /// Height is exactly rows; width keeps the input aspect divided by stretch, rounded up and
        /// at least 1. 1920x1080 with 68 rows gives 68 * 1920 / 1080 = 120.9, so 121.
        /// </summary>
        private static void RowsSize(int rows, float stretch, int width, int height, out int targetWidth, out int targetHeight)
        {
            targetHeight = rows;
            targetWidth = System.Math.Max(1, (int)System.Math.Ceiling((double)rows * width / ((double)System.Math.Max(1, height) * stretch)));
        }

        /// <summary>
        /// NaN fails the comparison and also becomes 0.
        /// </summary>
        private static float Positive(float value) => value > 0f ? value : 0f;

        /// <summary>
        /// Rounds up and never returns less than 1: 1080 / 4 gives 270, and 0 / 4 gives 1.
        /// </summary>
        private static int CeilDiv(int value, int divisor) => System.Math.Max(1, (value + divisor - 1) / divisor);
    }
}
