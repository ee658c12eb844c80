using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>
/// The hit's dip and the sound that carries it.
///
/// A hit dims the HUD toward a lowest point that depends on its strength,
/// for as long as its sound is heard. A refused hit changes nothing heard
/// and nothing seen, so the caller says whether this one was accepted.
/// </summary>
internal static class HudHitFlicker
{
    /// <summary>
    /// The idle-fade visibility every panel must reach before a waiting hit
    /// starts.
    /// </summary>
    internal const float WakeShare = 0.7f;

    /// <summary>
    /// How long a hit waits for the panels to show before it starts anyway.
    /// </summary>
    internal const float MaxWakeSeconds = 0.6f;

    /// <summary>Opacity dip depth of the lightest hit.</summary>
    internal const float LightDepth = 0.4f;

    /// <summary>Opacity dip depth of the heaviest hit.</summary>
    internal const float HeavyDepth = 0.85f;

    /// <summary>Strength at or below which a hit takes the light floor.</summary>
    internal const float LightStrength = 0.02f;

    /// <summary>Strength at which a hit takes the middle floor.</summary>
    internal const float MidStrength = 0.4f;

    /// <summary>Strength from which a hit takes the heavy floor.</summary>
    internal const float HeavyStrength = 1f;

    /// <summary>The lowest brightness of a light hit.</summary>
    internal const float LightLowest = 0.2f;

    /// <summary>The lowest brightness at the middle strength.</summary>
    internal const float MidLowest = 0.1f;

    /// <summary>The lowest brightness of a heavy hit.</summary>
    internal const float HeavyLowest = 0.05f;

    /// <summary>
    /// One dip for the whole HUD, shared by every trigger.
    /// </summary>
    private static readonly HudHitDip Dip = new();
    /// <summary>
    /// The last opacity dip written, 1 meaning whole, so repeats are not rewritten.
    /// </summary>
    private static float _appliedDip = 1f;

    private static float _modelBrightness = 1f;

    /// <summary>
    /// The hit's brightness for the helmet route, 1 while nothing dims or
    /// while the stock route carries the dip.
    /// </summary>
    internal static float ModelBrightness => _modelBrightness;

    /// <summary>The hit sound that is playing or waiting.</summary>
    internal static HudSound Sound => Dip.Sound;

    /// <summary>The strength of the running hit, 0 while settled.</summary>
    internal static float Strength => Dip.Strength;

    /// <summary>
    /// Plays the hit's sound over its dip for the route this helmet draws
    /// on, and says what happened to it.
    /// </summary>
    internal static HudHitStart Trigger(float strength01, bool accepted)
    {
        var hud = HUDManager.Instance;
        bool shown = hud != null && GameplayUiVisibility.IsVisible;
        bool route = HudFlicker.Drives;
        // Faded panels are pinged awake only for a hit that is taken while the HUD shows, so the
        // dip has panels to land on.
        if (shown && HudHitDip.Takes(accepted, route))
        {
            HudIdleFade.Ping(hud.Inventory);
            HudIdleFade.Ping(hud.PlayerInfo);
            HudIdleFade.Ping(hud.Clock);
            HudIdleFade.Ping(hud.Compass);
            HudIdleFade.Ping(hud.Tooltips);
        }

        // Refused and hidden hits still go through Hit, which reports them. Random.value can
        // return 1, and Pick caps that.
        return Dip.Hit(
            HudThemeAudio.Out,
            Time.unscaledTime,
            strength01,
            accepted,
            route,
            shown,
            shown && Showing(hud),
            Random.value);
    }

    /// <summary>
    /// Advances the dip and writes the model's brightness and the opacity
    /// factor. Off its own settled state this is a field compare.
    /// </summary>
    internal static void Step()
    {
        // While settled this is the only work done each frame.
        if (Settled(Dip.Running, _appliedDip, _modelBrightness))
        {
            return;
        }

        var timer = VisorFrameCost.Begin();
        Advance();
        VisorFrameCost.End(8, timer);
    }

    private static void Advance()
    {
        var hud = HUDManager.Instance;
        var player = HudManualHideKey.LocalPlayer();
        // A missing HUD, a dead or missing player, a hidden HUD or immersion off all cut the hit
        // and restore the factor.
        if (hud == null || player == null || player.isPlayerDead || !GameplayUiVisibility.IsVisible
            || !HelmetSettings.Immersion)
        {
            Clear();
            return;
        }

        // The five panel reads run only while a hit waits.
        Dip.Step(HudThemeAudio.Out, Time.unscaledTime, Dip.Waking && Showing(hud));
        // Only one route carries the dip, so it is never applied both to opacity and to the
        // helmet.
        Route(HudFlicker.Drives, Dip.Factor, Dip.Brightness, out float dip, out _modelBrightness);
        if (dip != _appliedDip)
        {
            _appliedDip = dip;
            HudOpacity.SetDip(dip, hud);
        }
    }

    // Whether every panel the idle fade manages is visible enough to carry
    // the dip.
    private static bool Showing(HUDManager hud)
    {
        return HudIdleFade.Effective(hud.Inventory, 1f) >= WakeShare
            && HudIdleFade.Effective(hud.PlayerInfo, 1f) >= WakeShare
            && HudIdleFade.Effective(hud.Clock, 1f) >= WakeShare
            && HudIdleFade.Effective(hud.Compass, 1f) >= WakeShare
            && HudIdleFade.Effective(hud.Tooltips, 1f) >= WakeShare;
    }

    /// <summary>
    /// Settles the factor to whole and stops the hit sound: a hide or an exit
    /// while a dip runs leaves nothing behind. A no-op once settled.
    /// </summary>
    internal static void Clear()
    {
        Dip.Clear(HudThemeAudio.Out);
        _modelBrightness = 1f;
        // The hit sound is stopped even when the factor is already whole.
        if (_appliedDip == 1f)
        {
            return;
        }

        _appliedDip = 1f;
        HudOpacity.SetDip(1f, HUDManager.Instance);
    }

    // Depth runs from LightDepth to HeavyDepth with the hit's strength.
    internal static float Depth(float strength01)
    {
        // Strength 0.5 gives 0.4 + 0.45 × 0.5 = 0.625, so the factor is 0.375.
        return LightDepth
            + (HeavyDepth - LightDepth) * Clamp01(strength01);
    }

    /// <summary>
    /// The helmet's lowest brightness for one hit: LightLowest up to
    /// LightStrength, then down to MidLowest at MidStrength and to
    /// HeavyLowest at HeavyStrength.
    /// </summary>
    internal static float LowestFor(float strength01)
    {
        // The negated compare also sends NaN to the light floor.
        if (!(strength01 > LightStrength))
        {
            return LightLowest;
        }

        if (strength01 < MidStrength)
        {
            // Strength 0.21 sits halfway to MidStrength and gives 0.2 − 0.1 × 0.5 = 0.15.
            return LightLowest + (MidLowest - LightLowest)
                * ((strength01 - LightStrength) / (MidStrength - LightStrength));
        }

        if (strength01 < HeavyStrength)
        {
            // Strength 0.7 sits halfway to HeavyStrength and gives 0.1 − 0.05 × 0.5 = 0.075.
            return MidLowest + (HeavyLowest - MidLowest) * ((strength01 - MidStrength) / (1f - MidStrength));
        }

        return HeavyLowest;
    }

    internal static float Clamp01(float value)
    {
        return value > 0f ? (value < 1f ? value : 1f) : 0f;
    }

    /// <summary>The opacity factor and the model's brightness for this frame's route.</summary>
    internal static void Route(bool frameDrives, float factor, float brightness,
        out float opacityDip, out float modelBrightness)
    {
        // The helmet's route leaves opacity whole and passes the brightness on. The stock route
        // does the reverse.
        opacityDip = frameDrives ? 1f : factor;
        modelBrightness = frameDrives ? brightness : 1f;
    }

    /// <summary>Whether there is nothing to advance or write.</summary>
    internal static bool Settled(bool running, float appliedDip, float modelBrightness)
        => !running && appliedDip == 1f && modelBrightness == 1f;
}
