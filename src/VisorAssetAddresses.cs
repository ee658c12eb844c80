/*
 * Names the fixed set of visor bundle addresses as ordinal path strings and sorts them by
 * extension. A ".shader" or ".wav" suffix picks the shader or audio path in the loader and in the
 * catalog's messages; any other address is loaded as a texture. BloodMaps fixes the six blood
 * decal maps in index order. All is the full set the catalog accepts, and an address outside it is
 * reported as unknown and never requested from the bundle.
 */
using System;

namespace SYVADEX;

/// <summary>
/// The bundle's closed address set, all under the `assets/visor/` prefix. A bundle
/// missing an address degrades the stage that needs it.
/// </summary>
internal static class VisorAssetAddresses
{
    /// <summary>
    /// These fog textures carry neither the .shader nor the .wav suffix, so they reach the bundle
    /// through a typed Texture2D load, and the catalog's messages use the generic "stage stays off"
    /// wording for them.
    /// </summary>
    internal const string FogNoiseHi = "assets/visor/fog/noise-hi.png";
    internal const string FogNoiseMid = "assets/visor/fog/noise-mid.png";
    internal const string FogNoiseLo = "assets/visor/fog/noise-lo.png";
    internal const string FogFrostCrystals = "assets/visor/fog/frost-crystals.png";
    internal const string FogOrderRim = "assets/visor/fog/order-rim.png";
    internal const string FogOrderSide = "assets/visor/fog/order-side.png";
    internal const string FogOrderClear = "assets/visor/fog/order-clear.png";
    internal const string FogOrderBreath = "assets/visor/fog/order-breath.png";
    internal const string FogCondensationNormal = "assets/visor/fog/condensation-normal.png";

    internal const string BloodImpact1 = "assets/visor/blood/impact-1.png";
    internal const string BloodImpact2 = "assets/visor/blood/impact-2.png";
    internal const string BloodImpactHeavy = "assets/visor/blood/impact-heavy.png";
    internal const string BloodSprayFine = "assets/visor/blood/spray-fine.png";
    internal const string BloodSprayMixed = "assets/visor/blood/spray-mixed.png";
    internal const string BloodSprayHeavy = "assets/visor/blood/spray-heavy.png";

    internal const string HelmetRimMask = "assets/visor/helmet/rim-mask.png";
    internal const string HelmetWear = "assets/visor/helmet/wear.png";

    internal const string CrackWeb = "assets/visor/crack/web.png";
    internal const string CrackPlates = "assets/visor/crack/plates.png";
    internal const string RainBeads = "assets/visor/rain/beads.png";

    /// <summary>
    /// The .shader suffix sends these through the shader branch. That branch throws a named
    /// unavailability when the asset is not a Shader or the GPU does not support it, so the address
    /// stays unloaded for the round.
    /// </summary>
    internal const string BlitShader = "assets/visor/shaders/visor-blit.shader";
    internal const string DownsampleShader = "assets/visor/shaders/visor-downsample.shader";
    internal const string FogCompositeShader = "assets/visor/shaders/visor-fog-composite.shader";
    internal const string RainHeightShader = "assets/visor/shaders/visor-rain-height.shader";
    internal const string BlurShader = "assets/visor/shaders/visor-blur.shader";
    internal const string LevelsShader = "assets/visor/shaders/visor-levels.shader";
    internal const string RainCompositeShader = "assets/visor/shaders/visor-rain-composite.shader";
    internal const string BloodPaintShader = "assets/visor/shaders/visor-blood-paint.shader";
    internal const string BloodCompositeShader = "assets/visor/shaders/visor-blood-composite.shader";
    internal const string CrackCompositeShader = "assets/visor/shaders/visor-crack-composite.shader";
    internal const string GlassShader = "assets/visor/shaders/visor-glass.shader";
    internal const string GlassFieldShader = "assets/visor/shaders/visor-glass-field.shader";

    /// <summary>
    /// The .wav suffix sends these through the audio branch, which throws when the loaded asset is
    /// not an AudioClip.
    /// </summary>
    internal const string CrackLightAudio = "assets/visor/audio/crack-light.wav";
    internal const string CrackHardAudio = "assets/visor/audio/crack-hard.wav";

    /// <summary>True when the address names a .shader asset.</summary>
    internal static bool IsShader(string address) => address != null && address.EndsWith(".shader", StringComparison.Ordinal);

    /// <summary>True when the address names a .wav asset.</summary>
    internal static bool IsAudio(string address) => address != null && address.EndsWith(".wav", StringComparison.Ordinal);

    /// <summary>
    /// Position is the map index: VisorBloodMaps.Impact1 is 0 through SprayHeavy at 5, and its
    /// start tables follow the same order, so reordering here pairs an address with another map's
    /// starts.
    /// </summary>
    internal static readonly string[] BloodMaps =
    {
        BloodImpact1, BloodImpact2, BloodImpactHeavy,
        BloodSprayFine, BloodSprayMixed, BloodSprayHeavy
    };

    /// <summary>
    /// Seeds the catalog's ordinal KnownAddresses set, so order does not matter here, but a
    /// constant left out becomes unknown. The 34 entries also give MissingCount when no bundle was
    /// supplied.
    /// </summary>
    internal static readonly string[] All =
    {
        FogNoiseHi, FogNoiseMid, FogNoiseLo, FogFrostCrystals, FogOrderRim, FogOrderSide, FogOrderClear,
        FogOrderBreath, FogCondensationNormal,
        BloodImpact1, BloodImpact2, BloodImpactHeavy, BloodSprayFine, BloodSprayMixed, BloodSprayHeavy,
        HelmetRimMask, CrackWeb, CrackPlates, RainBeads, HelmetWear,
        BlitShader, DownsampleShader, FogCompositeShader, RainHeightShader, BlurShader, LevelsShader,
        RainCompositeShader, BloodPaintShader, BloodCompositeShader, CrackCompositeShader,
        GlassShader, GlassFieldShader,
        CrackLightAudio, CrackHardAudio
    };
}
