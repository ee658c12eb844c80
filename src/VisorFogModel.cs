/*
 * Pure math for a visor fog effect, in two kinds of function that a caller keeps state for and
 * calls in turn. Step functions take the previous value and deltaTime and return the next one:
 * haze intensity, fog time, frost exposure, frost, breath envelope and phase, and the steam bloom
 * timer. Per-pixel functions turn those values, glass coordinates, noise and the user strength
 * into arrival and clearing fronts, cover, density, blur weights and edge lighting. The layers are
 * merged with Join. VisorFrostMelt tracks whether frost is falling, and VisorFogFlipLog decides
 * when an on/off change is worth logging.
 */
using System;

namespace SYVADEX;

/// <summary>
/// Shapes where fog sits on the glass as it arrives and clears, using fronts that sweep through a
/// per-pixel order in 0..1.
/// </summary>
internal static class VisorFogFrontModel
{
    internal const float FrontDepth = 0.5f;

    internal const float FrontEdge = 0.3f;

    internal const float FrontEdgeOpacity = 0.35f;

    internal const float FrontRagged = 0.12f;

    internal const float ClearDepth = 0.35f;

    internal const float SoftRimGain = 1.4f;

    internal const float RimOrderShare = 0.65f;

    internal const float GlassEdgeReach = 0.4f;

    internal const float GlassEdgeSideGap = 0.1f;

    internal const float GlassEdgeBottomGap = 0.06f;

    internal const float GlassEdgeTopGap = 0.03f;

    internal const float BloomRiseSeconds = 0.3f;

    internal const float BloomDrySeconds = 2.5f;

    internal const float BloomSeconds = 2.8f;

    internal const float BloomReach = 1f;

    internal const float BloomOpacity = 0.9f;

    internal const float BloomRearmIntensity = 0.3f;

    internal const float BreathReach = 1f;

    internal const float BreathRectCentreU = 0.5f;

    internal const float BreathRectCentreV = 0.18f;

    internal const float BreathRectWidth = 0.6f;

    internal const float BreathRectHeight = 0.3f;

    internal const float EdgePeakCover = 0.2f;

    internal const float EdgeEndCover = 0.55f;

    internal const float EdgeBendPerSlope = 0.0004f;

    internal const float EdgeBendMax = 0.005f;

    internal const float EdgeHighlight = 0.15f;

    internal const float EdgeHighlightScene = 0.6f;

    internal const float EdgeRimFadeStart = 0.5f;

    internal const float EdgeRimFadeEnd = 0.85f;

    internal static float StepPeak(float peak, float haze)
    {
        haze = VisorFogModel.Clamp01(haze);
        if (!(haze > 0.001f))
        {
            return 0f;
        }

        return Math.Max(VisorFogModel.Clamp01(peak), haze);
    }

    internal static float ClearProgress(float peak, float haze)
    {
        peak = VisorFogModel.Clamp01(peak);
        if (!(peak > 0.001f))
        {
            return 0f;
        }

        return VisorFogModel.Clamp01(1f - VisorFogModel.Clamp01(haze) / peak);
    }

    internal static float ArriveFront(float peak)
    {
        return VisorFogModel.Clamp01(peak) * (1f + 0.5f);
    }

    internal static float ClearFront(float clearProgress)
    {
        return VisorFogModel.Clamp01(clearProgress) * (1f + 0.35f);
    }

    internal static float RaggedOrder(float order, float noise)
    {
        return (VisorFogModel.Clamp01(order) + 0.12f * VisorFogModel.Clamp01(noise)) / (1f + 0.12f);
    }

    internal static float Arrived(float arriveFront, float raggedOrder)
    {
        float a = arriveFront - raggedOrder;
        return VisorFogModel.SmoothStep(0f, 0.3f, a) * Lerp(0.35f, 1f, VisorFogModel.SmoothStep(0f, 0.5f, a));
    }

    internal static float Cleared(float clearFront, float raggedOrder)
    {
        return VisorFogModel.SmoothStep(0f, 0.35f, clearFront - raggedOrder);
    }

    internal static float Amount(float arriveFront, float clearFront, float arriveOrder, float clearOrder, float noise)
    {
        noise = VisorFogModel.Clamp01(noise);
        return Arrived(arriveFront, RaggedOrder(arriveOrder, noise)) * (1f - Cleared(clearFront, RaggedOrder(clearOrder, 1f - noise)));
    }

    internal static bool SteamLeads(float steamIntensity, bool foggyHaze)
    {
        return VisorFogModel.Clamp01(steamIntensity) > (foggyHaze ? GlassEdgeReach : 0f);
    }

    internal static bool LatchSteamSource(bool current, float peak, float steamIntensity, bool foggyHaze)
    {
        if (!(peak > 0.001f))
        {
            return SteamLeads(steamIntensity, foggyHaze);
        }

        return current;
    }

    internal static bool ValveOnRight(float rightDot)
    {
        return rightDot > 0f;
    }

    internal static bool LatchMirror(bool current, float peak, bool valveOnRight)
    {
        if (!(peak > 0.001f))
        {
            return valveOnRight;
        }

        return current;
    }

    internal static float SideU(float u, bool mirrored)
    {
        u = VisorFogModel.Clamp01(u);
        if (!mirrored)
        {
            return u;
        }

        return 1f - u;
    }

    internal static float RimNear(float softRim)
    {
        return VisorFogModel.Clamp01(softRim * SoftRimGain);
    }

    internal static float RimNear(float softRim, float u, float v, float aspect)
    {
        return Math.Max(RimNear(softRim), GlassEdgeNear(u, v, aspect));
    }

    internal static float GlassEdgeNear(float u, float v, float aspect)
    {
        if (float.IsNaN(u))
        {
            u = 0f;
        }

        if (float.IsNaN(v))
        {
            v = 0f;
        }

        if (!VisorFogModel.IsPositiveFinite(aspect))
        {
            aspect = 1f;
        }

        float a = Math.Min(u, 1f - u) * aspect + GlassEdgeSideGap;
        float b = v + GlassEdgeBottomGap;
        float c = 1f - v + GlassEdgeTopGap;
        float d = 1f - VisorFogModel.Clamp01(Math.Min(a, Math.Min(b, c)) / GlassEdgeReach);
        return d * d;
    }

    internal static float RimShare(bool hasRim)
    {
        if (!hasRim)
        {
            return 0f;
        }

        return RimOrderShare;
    }

    internal static float ArriveOrder(float rimNear, float map, float rimShare)
    {
        float a = VisorFogModel.Clamp01(rimShare);
        return VisorFogModel.Clamp01((1f - VisorFogModel.Clamp01(rimNear)) * a + VisorFogModel.Clamp01(map) * (1f - a));
    }

    internal static float ClearOrder(float rimNear, float map, float rimShare)
    {
        float a = VisorFogModel.Clamp01(rimShare);
        return VisorFogModel.Clamp01(VisorFogModel.Clamp01(rimNear) * a + VisorFogModel.Clamp01(map) * (1f - a));
    }

    internal static bool BloomPlaying(float bloomSeconds)
    {
        return bloomSeconds >= 0f && bloomSeconds < BloomSeconds;
    }

    internal static bool StepBloom(ref bool armed, ref float bloomSeconds, float steamIntensity, float deltaTime)
    {
        if (!BloomPlaying(bloomSeconds))
        {
            bloomSeconds = -1f;
        }

        if (!VisorFogModel.IsPositiveFinite(deltaTime))
        {
            return false;
        }

        steamIntensity = VisorFogModel.Clamp01(steamIntensity);
        if (armed && steamIntensity >= 0.6f)
        {
            armed = false;
            bloomSeconds = 0f;
            return true;
        }

        if (bloomSeconds >= 0f)
        {
            bloomSeconds += deltaTime;
            if (!BloomPlaying(bloomSeconds))
            {
                bloomSeconds = -1f;
            }
        }
        else if (!armed && steamIntensity <= 0.3f)
        {
            armed = true;
        }

        return false;
    }

    internal static float BloomFront(float bloomSeconds)
    {
        if (!BloomPlaying(bloomSeconds))
        {
            return 0f;
        }

        return 1f * VisorFogModel.SmoothStep(0f, 0.3f, bloomSeconds) * (1f - VisorFogModel.SmoothStep(0.3f, BloomSeconds, bloomSeconds));
    }

    internal static float BreathFront(float breathPhase01)
    {
        float a = VisorFogModel.Clamp01(breathPhase01);
        return 1f * VisorFogModel.SmoothStep(0f, 0.08f, a) * (1f - VisorFogModel.SmoothStep(0.08f, 0.6f, a));
    }

    internal static float BreathWeight(float envelope)
    {
        return VisorFogModel.Clamp01(envelope) * 0.8f;
    }

    internal static float BloomLayer(float bloomFront, float sideOrder, float noise, float strength)
    {
        return VisorFogModel.Clamp01(VisorFogModel.Strength(strength) * BloomOpacity * Arrived(bloomFront, RaggedOrder(sideOrder, noise)));
    }

    internal static float BreathLayer(float u, float v, float aspect, float breathOrder, float breathFront, float weight, float strength)
    {
        BreathRect(aspect, out float a, out float a2, out float b, out float b2);
        float a3 = (u - a) / b;
        float a4 = (v - a2) / b2;
        if (!(a3 >= 0f) || !(a3 <= 1f) || !(a4 >= 0f) || !(a4 <= 1f))
        {
            return 0f;
        }

        return VisorFogModel.Clamp01(VisorFogModel.Strength(strength) * VisorFogModel.Clamp01(weight) * Arrived(breathFront, breathOrder));
    }

    internal static void BreathRect(float aspect, out float u0, out float v0, out float width, out float height)
    {
        width = 0.6f / (VisorFogModel.IsPositiveFinite(aspect) ? aspect : 1f);
        height = 0.3f;
        u0 = 0.5f - width / 2f;
        v0 = BreathRectCentreV - height / 2f;
    }

    internal static float WetEdge(float cover, float strength)
    {
        return VisorFogModel.SmoothStep(0f, EdgePeakCover, cover) * (1f - VisorFogModel.SmoothStep(EdgePeakCover, EdgeEndCover, cover)) * Math.Min(1f, VisorFogModel.Strength(strength));
    }

    internal static float EdgeBendLength(float slope)
    {
        if (!(slope > 0f))
        {
            return 0f;
        }

        return Math.Min(slope * EdgeBendPerSlope, EdgeBendMax);
    }

    internal static void EdgeBend(float gradientX, float gradientY, float band, float rimFade, out float bendX, out float bendY)
    {
        bendX = 0f;
        bendY = 0f;
        if (!VisorFogModel.IsFinite(gradientX) || !VisorFogModel.IsFinite(gradientY))
        {
            return;
        }

        float a = (float)Math.Sqrt((double)(gradientX * gradientX + gradientY * gradientY));
        if (!VisorFogModel.IsPositiveFinite(a))
        {
            return;
        }

        float b = EdgeBendLength(a) * VisorFogModel.Clamp01(band) * VisorFogModel.Clamp01(rimFade) / a;
        bendX = gradientX * b;
        bendY = gradientY * b;
    }

    internal static float EdgeLight(float band, float rimFade, float scene, float glow)
    {
        return VisorFogModel.Clamp01(band) * EdgeHighlight * (0.6f * ((scene > 0f) ? scene : 0f) + ((glow > 0f) ? glow : 0f)) * VisorFogModel.Clamp01(rimFade);
    }

    internal static float EdgeRimFade(float rimNear)
    {
        return 1f - VisorFogModel.SmoothStep(0.5f, EdgeRimFadeEnd, rimNear);
    }

    private static float Lerp(float a, float b, float t)
    {
        return a * (1f - t) + b * t;
    }
}
/// <summary>
/// Core visor fog rules: steam falloff, weather checks, stepping of haze, frost, breath and
/// exposure, and turning amounts into opacity and blur.
/// </summary>
internal static class VisorFogModel
{
    internal const int FoggyEffectIndex = 3;

    internal const int FoggyWeather = 3;

    internal const float SteamRange = 10f;

    internal const float FoggyIntensity = 0.4f;

    internal const float FogInSeconds = 2.5f;

    internal const float FogOutSeconds = 12f;

    internal const float ShipClearMultiplier = 2f;

    internal const float SprintClearMultiplier = 0.6f;

    internal const float NoiseHiTiling = 1.75f;

    internal const float NoiseMidTiling = 1f;

    internal const float NoiseLoTiling = 0.5f;

    internal const float NoiseHiWeight = 0.25f;

    internal const float NoiseMidWeight = 0.35f;

    internal const float NoiseLoWeight = 0.4f;

    internal const float NoiseDepth = 0.25f;

    internal const float NoiseContrast = 2f;

    internal const float ThicknessPeriodSeconds = 9f;

    internal const float ThicknessDepth = 0.12f;

    internal const float CondensationTiling = 3.6f;

    internal const float ScatterStrength = 0.004f;

    internal const float MaxOpacity = 0.92f;

    internal const float FrostedDensity = 0.12f;

    internal const float FrostedDensityFull = 0.6f;

    internal const float WideBlurFull = 0.95f;

    internal const float CentreThickness = 0.8f;

    internal const float RimBlur = 0.3f;

    internal const float StrengthDefault = 1f;

    internal const float StrengthMin = 0f;

    internal const float StrengthMax = 2f;

    internal const float FrostMax = 0.45f;

    internal const float FrostDelaySeconds = 6f;

    internal const float FrostBuildSeconds = 20f;

    internal const float FrostDecaySeconds = 12f;

    internal const float FrostRainDecaySeconds = 4f;

    internal const float DenseSteamIntensity = 0.6f;

    internal const float ExposureFallPerSecond = 2f;

    internal const float FrostOpacity = 0.92f;

    internal const float FrostMeltThreshold = 0.01f;

    internal const float FrostMeltSeconds = 0.4f;

    internal const float StillThresholdSqr = 0.01f;

    internal const float BreathRisePerSecond = 1f;

    internal const float BreathFallPerSecond = 2f;

    internal const float BreathPeriodSeconds = 3.2f;

    internal const float BreathWindedPeriodSeconds = 1.6f;

    internal const float WindedSprintMeter = 0.3f;

    internal const float BreathExhaleEnd = 0.08f;

    internal const float BreathClearAt = 0.6f;

    internal const float BreathStrength = 0.8f;

    internal const float RimShadowStart = 0.55f;

    internal const float RimShadowFull = 1f;

    internal const float RimShadowFloor = 0.2f;

    internal const float RimShadowGain = 0.25f;

    internal const float FogGrey = 0.5f;

    internal const float GreyMix = 0.35f;

    internal const float NightCap = 1.2f;

    internal const float GlowThreshold = 0.45f;

    internal const float GlowGain = 1.5f;

    internal const float ActiveEpsilon = 0.001f;

    internal static float SteamIntensity(float distance)
    {
        if (float.IsNaN(distance) || distance >= SteamRange)
        {
            return 0f;
        }

        if (distance <= 0f)
        {
            return 1f;
        }

        float a = 1f - distance / SteamRange;
        return a * a * (3f - 2f * a);
    }

    internal static bool IsFoggyWeather(bool foggyEffectEnabled, int currentLevelWeather)
    {
        return foggyEffectEnabled || currentLevelWeather == 3;
    }

    internal static bool FoggyHaze(bool rowOn, bool foggyWeather, bool insideLighting)
    {
        return rowOn & foggyWeather && !insideLighting;
    }

    internal static bool RainingOutdoors(bool rainyEffectEnabled, bool stormyEffectEnabled, int currentLevelWeather, bool insideLighting)
    {
        return !insideLighting && VisorRainModel.IsRainWeather(rainyEffectEnabled, VisorRainModel.IsStormWeather(stormyEffectEnabled, currentLevelWeather), currentLevelWeather);
    }

    internal static float TargetIntensity(bool rowOn, bool playerAlive, bool playerControlled, float steamIntensity, bool foggyHaze)
    {
        if (!(rowOn & playerAlive & playerControlled))
        {
            return 0f;
        }

        return Math.Max(Clamp01(steamIntensity), (foggyHaze ? 0.4f : 0f));
    }

    internal static float StepIntensity(float current, float target, float deltaTime, bool inShip, bool sprinting)
    {
        current = Clamp01(current);
        target = Clamp01(target);
        if (!IsPositiveFinite(deltaTime))
        {
            return current;
        }

        if (current < target)
        {
            return Math.Min(target, current + deltaTime / 2.5f);
        }

        float a = 0.083333336f * (inShip ? 2f : 1f) * (sprinting ? 0.6f : 1f);
        return Math.Max(target, current - a * deltaTime);
    }

    internal static double StepFogTime(double fogTime, float deltaTime)
    {
        if (double.IsNaN(fogTime) || double.IsInfinity(fogTime) || fogTime < 0.0)
        {
            return 0.0;
        }

        if (!IsPositiveFinite(deltaTime))
        {
            return fogTime;
        }

        return fogTime + (double)deltaTime;
    }

    internal static float ThicknessPhase(double fogTime)
    {
        if (double.IsNaN(fogTime) || double.IsInfinity(fogTime))
        {
            return 0f;
        }

        double num = fogTime / 9.0;
        float num2 = (float)(num - Math.Floor(num));
        if (!(num2 >= 1f) && !(num2 < 0f))
        {
            return num2;
        }

        return 0f;
    }

    internal static float Thickness(float phase01, float noise)
    {
        if (!IsFinite(phase01))
        {
            phase01 = 0f;
        }

        double num = 6.2831853071795862 * ((double)phase01 + (double)Clamp01(noise));
        return 1f - 0.12f * (float)(0.5 - 0.5 * Math.Cos(num));
    }

    internal static float NoiseFactor(float noise)
    {
        if (float.IsNaN(noise))
        {
            noise = 0.5f;
        }

        return 1f - 0.25f * (1f - Clamp01((noise - 0.5f) * 2f + 0.5f));
    }

    internal static float Strength(float configured)
    {
        if (float.IsNaN(configured))
        {
            return 1f;
        }

        if (!(configured < 0f))
        {
            if (!(configured > 2f))
            {
                return configured;
            }

            return 2f;
        }

        return 0f;
    }

    internal static float LiveCover(float amount, float strength)
    {
        return Clamp01(Strength(strength) * Clamp01(amount));
    }

    internal static float Opacity(float amount, float noise, float strength)
    {
        return LiveCover(0.92f * Clamp01(amount) * NoiseFactor(noise), strength);
    }

    internal static float Join(float live, float bloom, float breath)
    {
        return 1f - (1f - Clamp01(live)) * (1f - Clamp01(bloom)) * (1f - Clamp01(breath));
    }

    internal static float Cover(float amount, float bloom, float breath, float strength)
    {
        return Join(LiveCover(amount, strength), bloom, breath);
    }

    internal static float Density(float amount, float thickness, float rimThickness, float noise, float bloom, float breath, float strength)
    {
        return Join(Opacity(amount * thickness * rimThickness, noise, strength), bloom, breath);
    }

    internal static float BlurWeight(float blurCover)
    {
        return SmoothStep(0.12f, 0.6f, blurCover);
    }

    internal static float WideBlurWeight(float blurCover)
    {
        return SmoothStep(0.6f, 0.95f, blurCover);
    }

    internal static float RimThickness(float rimNear, float centreThickness)
    {
        float num = Clamp01(centreThickness);
        return num + (1f - num) * Clamp01(rimNear);
    }

    internal static float BlurCover(float cover, float rimNear)
    {
        return Clamp01(Clamp01(cover) * (1f + 0.3f * Clamp01(rimNear)));
    }

    internal static float Scatter(float cover, float strength)
    {
        return 0.004f * Clamp01(cover) * Math.Min(1f, Strength(strength));
    }

    internal static float RimShadow(float rimNear)
    {
        return SmoothStep(0.55f, 1f, rimNear);
    }

    internal static bool FrostExposed(bool foggyHaze, float steamIntensity)
    {
        return foggyHaze || steamIntensity >= 0.6f;
    }

    internal static float StepExposure(float exposureSeconds, bool exposed, float deltaTime)
    {
        if (!(exposureSeconds > 0f) || float.IsInfinity(exposureSeconds))
        {
            exposureSeconds = 0f;
        }

        if (!IsPositiveFinite(deltaTime))
        {
            return exposureSeconds;
        }

        if (!exposed)
        {
            return Math.Max(0f, exposureSeconds - 2f * deltaTime);
        }

        return exposureSeconds + deltaTime;
    }

    internal static float StepFrost(float frost, float exposureSeconds, bool exposed, bool rainingOutdoors, float deltaTime)
    {
        frost = ((!(frost > 0f)) ? 0f : Math.Min(frost, 0.45f));
        if (!IsPositiveFinite(deltaTime))
        {
            return frost;
        }

        if (exposed && exposureSeconds >= 6f)
        {
            return Math.Min(0.45f, frost + 0.022499999f * deltaTime);
        }

        return Math.Max(0f, frost - 0.45f / (rainingOutdoors ? 4f : 12f) * deltaTime);
    }

    internal static float FrostFront(float frost)
    {
        return Clamp01(frost / 0.45f);
    }

    internal static bool BreathActive(bool still, bool indoors)
    {
        return still & indoors;
    }

    internal static float StepBreathEnvelope(float current, bool still, bool indoors, float deltaTime)
    {
        current = Clamp01(current);
        if (!(deltaTime > 0f))
        {
            return current;
        }

        if (!BreathActive(still, indoors))
        {
            return Math.Max(0f, current - 2f * deltaTime);
        }

        return Math.Min(1f, current + 1f * deltaTime);
    }

    internal static bool IsWinded(bool sprinting, float sprintMeter)
    {
        return sprinting || sprintMeter < 0.3f;
    }

    internal static float BreathPeriod(bool winded)
    {
        if (!winded)
        {
            return 3.2f;
        }

        return 1.6f;
    }

    internal static float StepBreathPhase(float phase01, float envelope, float deltaTime, bool winded)
    {
        if (!(envelope > 0f) || !IsFinite(phase01))
        {
            return 0f;
        }

        if (IsPositiveFinite(deltaTime))
        {
            phase01 += deltaTime / BreathPeriod(winded);
        }

        float num = phase01 - (float)Math.Floor((double)phase01);
        if (!(num >= 1f) && !(num < 0f))
        {
            return num;
        }

        return 0f;
    }

    internal static float RimShadowDarkness(float haze, float strength)
    {
        return (0.2f + 0.25f * Clamp01(haze)) * Math.Min(1f, Strength(strength));
    }

    internal static bool AnyFog(float haze, float frost, float breathEnvelope, bool bloomPlaying, float strength)
    {
        if (!(Strength(strength) > 0f))
        {
            return false;
        }

        if (!((haze > 0.001f || frost > 0.001f || breathEnvelope > 0.001f) | bloomPlaying))
        {
            return false;
        }

        return true;
    }

    internal static float SmoothStep(float edge0, float edge1, float x)
    {
        float num = Clamp01((x - edge0) / (edge1 - edge0));
        return num * num * (3f - 2f * num);
    }

    internal static float Clamp01(float value)
    {
        if (!(value > 0f))
        {
            return 0f;
        }

        if (!(value > 1f))
        {
            return value;
        }

        return 1f;
    }

    internal static bool IsFinite(float value)
    {
        if (!float.IsNaN(value))
        {
            return !float.IsInfinity(value);
        }

        return false;
    }

    internal static bool IsPositiveFinite(float value)
    {
        if (!(value > 0f))
        {
            return false;
        }

        return !float.IsInfinity(value);
    }
}
/// <summary>
/// Tracks whether frost is rising or falling, with a dead band of 0.01, and ramps Melt toward 1
/// over 0.4 s while it falls.
/// </summary>
internal struct VisorFrostMelt
{
    internal bool Falling;

    internal float Mark;

    internal float Melt;

    internal void Step(float frost, float deltaTime)
    {
        if (!(frost > 0f))
        {
            Clear();
            return;
        }

        if (Falling)
        {
            Mark = Math.Min(Mark, frost);
            if (frost > Mark + 0.01f)
            {
                Falling = false;
                Mark = frost;
            }
        }
        else
        {
            Mark = Math.Max(Mark, frost);
            if (frost < Mark - 0.01f)
            {
                Falling = true;
                Mark = frost;
            }
        }

        float num = VisorFogModel.Clamp01(Melt);
        if (VisorFogModel.IsPositiveFinite(deltaTime))
        {
            float num2 = deltaTime / 0.4f;
            num = (Falling ? Math.Min(1f, num + num2) : Math.Max(0f, num - num2));
        }

        Melt = num;
    }

    internal void Clear()
    {
        Falling = false;
        Mark = 0f;
        Melt = 0f;
    }
}
/// <summary>
/// Suppresses repeated log lines by remembering the last context logged for the on state and the
/// off state separately.
/// </summary>
internal struct VisorFogFlipLog
{
    private int _onContext;

    private int _offContext;

    private int _skipped;

    internal bool ShouldLog(bool active, bool foggy, bool indoors, bool ship, out int skipped)
    {
        int num = 1 + (foggy ? 1 : 0) + (indoors ? 2 : 0) + (ship ? 4 : 0);
        if ((active ? _onContext : _offContext) == num)
        {
            _skipped++;
            skipped = 0;
            return false;
        }

        if (active)
        {
            _onContext = num;
        }
        else
        {
            _offContext = num;
        }

        skipped = _skipped;
        _skipped = 0;
        return true;
    }
}
