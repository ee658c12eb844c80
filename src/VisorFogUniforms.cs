/*
 * Collects the visor fog shader inputs for one draw into seven Vector4 uniforms and binds them to
 * a MaterialPropertyBlock, while a static method writes fixed tuning vectors and textures onto the
 * material itself. Pack derives every per-draw vector from raw inputs through the VisorFogModel,
 * VisorFogFrontModel and VisorHelmetSpaceModel helpers. SetFrostMelt and SetBreath then overwrite
 * parts of that result, so they must run after Pack and before Bind. Bind only copies the current
 * vectors, and Ids caches the shader property IDs that both paths use.
 */
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// Pack and the setters change only the instance they are called on, because this is a mutable
/// struct. A caller must call them on the stored variable rather than on a copy, or Bind sends
/// stale values.
/// </summary>
internal struct VisorFogUniforms
{
    // x haze, y frost front, z strength, w aspect
    internal Vector4 Frame;
    // x arriving front, y clear front, z 1 steam, w 1 mirror
    internal Vector4 Front;
    // offset u,v, scale, thickness phase
    internal Vector4 Helmet;
    // x rim share, y 0.8 with rim else 1, z rim shadow darkness, w 1 rim present
    internal Vector4 Rim;
    // x blotch front, y 1 mirror, z frost melt, w free
    internal Vector4 Bloom;
    // x breath front, y breath weight, z-w free
    internal Vector4 Breath;
    // screen-space breath-fog rectangle
    internal Vector4 BreathRect;

    /// <summary>
    /// These are scalar copies of the values packed into Helmet.xyz and Rim.x, taken after
    /// clamping, so code reading them sees exactly what the shader receives.
    /// </summary>
    internal float HelmetOffsetU;
    internal float HelmetOffsetV;
    internal float HelmetScale;
    internal float RimShare;

    internal void Pack(
        float haze, float frost, float strength, float arriveFront, float clearFront,
        bool steamSource, bool mirror, float bloomSeconds, bool bloomMirror,
        float breathPhase01, float breathEnvelope, double fogTime, float aspect,
        float helmetOffsetU, float helmetOffsetV, float helmetScale, bool hasRim)
    {
        // Frost is not sent raw: only its VisorFogModel.FrostFront value reaches Frame.y, while
        // haze, strength and aspect pass through unchanged.
        Frame = new(haze, VisorFogModel.FrostFront(frost), strength, aspect);
        Front = new(arriveFront, clearFront, steamSource ? 1f : 0f, mirror ? 1f : 0f);

        // The offsets and scale are stored in the fields first, so Helmet is built from the same
        // processed values that callers can read back.
        HelmetOffsetU = VisorHelmetSpaceModel.ClampOffset(helmetOffsetU);
        HelmetOffsetV = VisorHelmetSpaceModel.ClampOffset(helmetOffsetV);
        HelmetScale = VisorHelmetSpaceModel.ClampScale(helmetScale);
        Helmet = new(HelmetOffsetU, HelmetOffsetV, HelmetScale,
            VisorFogModel.ThicknessPhase(fogTime));

        RimShare = VisorFogFrontModel.RimShare(hasRim);
        // Without a rim, the y slot is 1 and z and w are 0, so the shadow darkness is computed
        // only when hasRim is set. With a rim, y drops to 0.8.
        Rim = new(RimShare, hasRim ? 0.8f : 1f,
            hasRim ? VisorFogModel.RimShadowDarkness(haze, strength) : 0f,
            hasRim ? 1f : 0f);
        // Bloom.z is always written as 0 here, which discards any earlier SetFrostMelt value, so
        // the melt has to be set again after every Pack.
        Bloom = new(VisorFogFrontModel.BloomFront(bloomSeconds),
            bloomMirror ? 1f : 0f, 0f, 0f);
        Breath = new(VisorFogFrontModel.BreathFront(breathPhase01),
            VisorFogFrontModel.BreathWeight(breathEnvelope), 0f, 0f);
        // The breath rectangle is derived here from aspect alone; a later SetBreath replaces it
        // with caller-given coordinates.
        VisorFogFrontModel.BreathRect(aspect, out float left, out float bottom,
            out float width, out float height);
        BreathRect = new(left, bottom, width, height);
    }

    internal void SetFrostMelt(float melt)
    {
        // Only the z slot changes, so the blotch front and mirror flag from Pack survive. The melt
        // passes through VisorFogModel.Clamp01 first.
        Bloom.z = VisorFogModel.Clamp01(melt);
    }

    internal void SetBreath(float front, float weight,
        float u0, float v0, float width, float height)
    {
        // This replaces both breath vectors that Pack computed. The front goes through Clamp01,
        // but the weight has no upper bound: a value IsFinite rejects becomes 0 and Mathf.Max
        // lifts negatives to 0, so -2 gives 0 and 1.5 stays 1.5. The rectangle is stored as given,
        // unchecked.
        Breath = new(VisorFogModel.Clamp01(front),
            Mathf.Max(0f, VisorFogModel.IsFinite(weight) ? weight : 0f), 0f, 0f);
        BreathRect = new(u0, v0, width, height);
    }

    /// <summary>
    /// Bind is readonly, so binding never alters the packed state. It writes only the seven
    /// per-draw vectors; the tuning vectors and textures come from the material, not from this
    /// block.
    /// </summary>
    internal readonly void Bind(MaterialPropertyBlock block)
    {
        block.SetVector(Ids.FogFrame, Frame);
        block.SetVector(Ids.Front, Front);
        block.SetVector(Ids.Helmet, Helmet);
        block.SetVector(Ids.Rim, Rim);
        block.SetVector(Ids.Bloom, Bloom);
        block.SetVector(Ids.Breath, Breath);
        block.SetVector(Ids.BreathRect, BreathRect);
    }

    /// <summary>
    /// None of these values depend on per-draw input, so they go on the material, while per-draw
    /// values travel through the property block in Bind. The nine textures are assigned as passed,
    /// with no null check here.
    /// </summary>
    internal static void SetMaterialConstants(Material material,
        Texture noiseHi, Texture noiseMid, Texture noiseLo,
        Texture frostCrystals, Texture orderRim, Texture orderSide,
        Texture orderClear, Texture orderBreath, Texture condensation)
    {
        material.SetVector(Ids.Tiling, new(1.75f, 1f, 0.5f, 0f));
        material.SetVector(Ids.Weights, new(0.25f, 0.35f, 0.4f, 3.6f));
        material.SetVector(Ids.Shape, new(0.92f, 0.35f, 0.75f, 4f));
        material.SetVector(Ids.FrontShape, new(0.5f, 0.3f, 0.35f, 0.12f));
        material.SetVector(Ids.Noise, new(0.25f, 2f, 0.12f, 0.6f));
        material.SetVector(Ids.FrostParams, new(0.92f, 0f, 0f, 0f));
        material.SetVector(Ids.Colour, new(0.5f, 0.35f, 1.2f, 1.5f));
        material.SetVector(Ids.Layer, new(0.12f, 0.9f, 0.004f, 0.95f));
        material.SetVector(Ids.RimShape, new(1.4f, 0.55f, 1f, 0.3f));
        material.SetVector(Ids.GlassEdge, new(0.4f, 0.1f, 0.06f, 0.03f));
        material.SetVector(Ids.Edge, new(0.2f, 0.55f, 0.0004f, 0.15f));
        material.SetVector(Ids.EdgeFade, new(0.6f, 0.5f, 0.85f, 0.005f));

        material.SetTexture(Ids.NoiseHi, noiseHi);
        material.SetTexture(Ids.NoiseMid, noiseMid);
        material.SetTexture(Ids.NoiseLo, noiseLo);
        material.SetTexture(Ids.Frost, frostCrystals);
        material.SetTexture(Ids.OrderRim, orderRim);
        material.SetTexture(Ids.OrderSide, orderSide);
        material.SetTexture(Ids.OrderClear, orderClear);
        material.SetTexture(Ids.OrderBreath, orderBreath);
        material.SetTexture(Ids.Condensation, condensation);
    }

    /// <summary>
    /// Property IDs are resolved once through Shader.PropertyToID in static initialisers, so each
    /// SetVector or SetTexture call passes an int instead of a name string.
    /// </summary>
    internal static class Ids
    {
        internal static readonly int Source = Shader.PropertyToID("_VisorSource");
        internal static readonly int SourceTexel = Shader.PropertyToID("_VisorSourceTexel");
        internal static readonly int Spread = Shader.PropertyToID("_VisorSpread");
        internal static readonly int Threshold = Shader.PropertyToID("_VisorThreshold");
        internal static readonly int Half = Shader.PropertyToID("_VisorHalf");
        internal static readonly int Quarter = Shader.PropertyToID("_VisorQuarter");
        internal static readonly int Ambient = Shader.PropertyToID("_VisorAmbient");
        internal static readonly int Glow = Shader.PropertyToID("_VisorGlow");
        internal static readonly int RimMask = Shader.PropertyToID("_VisorRimMask");
        internal static readonly int SoftRim = Shader.PropertyToID("_VisorSoftRim");
        internal static readonly int RainHeight = Shader.PropertyToID("_VisorRainHeight");
        internal static readonly int FogFrame = Shader.PropertyToID("_VisorFogFrame");
        internal static readonly int Front = Shader.PropertyToID("_VisorFogFront");
        internal static readonly int Helmet = Shader.PropertyToID("_VisorFogHelmet");
        internal static readonly int Rim = Shader.PropertyToID("_VisorFogRim");
        internal static readonly int Bloom = Shader.PropertyToID("_VisorFogBloom");
        internal static readonly int Breath = Shader.PropertyToID("_VisorFogBreath");
        internal static readonly int BreathRect = Shader.PropertyToID("_VisorFogBreathRect");
        internal static readonly int SpreadStep = Shader.PropertyToID("_VisorSpreadStep");
        internal static readonly int SpreadFalloff = Shader.PropertyToID("_VisorSpreadFalloff");
        internal static readonly int NoiseHi = Shader.PropertyToID("_VisorNoiseHi");
        internal static readonly int NoiseMid = Shader.PropertyToID("_VisorNoiseMid");
        internal static readonly int NoiseLo = Shader.PropertyToID("_VisorNoiseLo");
        internal static readonly int Frost = Shader.PropertyToID("_VisorFrost");
        internal static readonly int OrderRim = Shader.PropertyToID("_VisorFogOrderRim");
        internal static readonly int OrderSide = Shader.PropertyToID("_VisorFogOrderSide");
        internal static readonly int OrderClear = Shader.PropertyToID("_VisorFogOrderClear");
        internal static readonly int OrderBreath = Shader.PropertyToID("_VisorFogOrderBreath");
        internal static readonly int Condensation = Shader.PropertyToID("_VisorFogCondensation");
        internal static readonly int Tiling = Shader.PropertyToID("_VisorFogTiling");
        internal static readonly int Weights = Shader.PropertyToID("_VisorFogWeights");
        internal static readonly int Shape = Shader.PropertyToID("_VisorFogShape");
        internal static readonly int FrontShape = Shader.PropertyToID("_VisorFogFrontShape");
        internal static readonly int Noise = Shader.PropertyToID("_VisorFogNoise");
        internal static readonly int FrostParams = Shader.PropertyToID("_VisorFogFrostParams");
        internal static readonly int Colour = Shader.PropertyToID("_VisorFogColour");
        internal static readonly int Layer = Shader.PropertyToID("_VisorFogLayer");
        internal static readonly int RimShape = Shader.PropertyToID("_VisorFogRimShape");
        internal static readonly int GlassEdge = Shader.PropertyToID("_VisorFogGlassEdge");
        internal static readonly int Edge = Shader.PropertyToID("_VisorFogEdge");
        internal static readonly int EdgeFade = Shader.PropertyToID("_VisorFogEdgeFade");
    }
}
