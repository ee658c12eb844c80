/*
 * Binds the helmet's BepInEx settings once and reads them back through properties. Before binding,
 * each property returns its default; afterwards it replaces NaN with the default and clamps the
 * value to its range. Immersion combines its own row with the visor setting, VR and whether the
 * ImmersiveVisor plugin is loaded, and it logs each time the result flips. HideOnlyReleaseEdge is
 * a per-slot edge detector: each Released call compares the slot's current attachment with whether
 * the previous call saw a hide-only one.
 */
using System;
using HarmonyLib;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>Player-tunable helmet physics, bound by UiPlugin under the game's CFG section "Helmet".</summary>
internal static class HelmetSettings
{
    internal const string ConfigSection = "Helmet";
    internal const string ImmersionRowId = "zenririx.ui.helmet-immersion";
    internal const string GlassDepthRowId = "zenririx.ui.glass-depth";

    /// <summary>
    /// Normal is both the default strength and the upper limit of the volume-like settings.
    /// </summary>
    private const float Normal = 1f;
    private const float StrengthMax = 2f;
    private const float SoundVolumeDefault = 0.5f;
    private const float GlareThresholdMin = 0.3f;
    private const float GlareThresholdMax = 4f;

    internal static BepInEx.Configuration.ConfigEntry<bool> ImmersionEntry { get; private set; }

    /// <summary>
    /// Whether the helmet around your view is present at all: the curved glass and its kick, the helmet's sway,
    /// the hit jolt, the HUD's fright flicker, your breath and its fog on the glass and the muffle. Off leaves rain,
    /// blood, cracks and fog on flat glass and every helmet sound silent.
    /// </summary>
    internal static bool Immersion
    {
        get
        {
            // Immersive Visor renders the same glass itself. Two helmets in front of the lens show as a doubled
            // visor, so that seam is skipped while it is installed; asked once per run.
            if (!_immersiveVisorAsked)
            {
                _immersiveVisorAsked = true;
                _immersiveVisor = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ImmersiveVisor");
            }

            // A null ImmersionEntry, before BindConfig runs, counts as on.
            var reason = ImmersionOffReason(
                ImmersionEntry == null || ImmersionEntry.Value,
                !VisorSettings.HidesVisor,
                LcvrSession.InVr,
                _immersiveVisor);
            // Stored as an int so the starting -1 differs from both states, which makes the first
            // read always log.
            var onNow = reason == null ? 1 : 0;
            if (onNow != _immersionLogged)
            {
                _immersionLogged = onNow;
                UiPlugin.Log?.LogInfo(reason == null
                    ? "[VisorPostFx] helmet immersion on"
                    : $"[VisorPostFx] helmet immersion off ({reason})");
            }

            return reason == null;
        }
    }

    private static int _immersionLogged = -1;
    /// <summary>
    /// Only the first read checks Chainloader; later reads reuse the stored answer.
    /// </summary>
    private static bool _immersiveVisorAsked;
    private static bool _immersiveVisor;

    /// <summary>
    /// Why Immersion reads off, as its log line names it — or null while it reads on.
    /// </summary>
    internal static string ImmersionOffReason(bool row, bool showVisor, bool inVr, bool immersiveVisor)
    {
        // Terms are checked in order and the first one that is off names the reason; with the row
        // off and in VR, the reason is "row".
        if (!row) return "row";
        if (!showVisor) return "Show visor";
        if (inVr) return "VR";
        return immersiveVisor ? "ImmersiveVisor" : null;
    }

    /// <summary>How deep the visor glass is: the darkening, the tint and the edge bend. 0 leaves it flat.</summary>
    internal static float GlassDepth => Read(GlassDepthEntry, Normal, 0f, MaxDepth);

    internal const float MaxDepth = 2f;

    internal static BepInEx.Configuration.ConfigEntry<float> GlassDepthEntry { get; private set; }

    /// <summary>
    /// Each strength is clamped into 0..2 on read, so a stored 3 reads as 2.
    /// </summary>
    internal static float Glare => Read(_glare, Normal, 0f, StrengthMax);
    internal static float SoundVolume => Read(_soundVolume, SoundVolumeDefault, 0f, Normal);
    /// <summary>
    /// Before binding, the hit jolt counts as on.
    /// </summary>
    internal static bool HitJolt => _hitJolt == null || _hitJolt.Value;
    internal static float RimSheen => Read(_rimSheen, Normal, 0f, StrengthMax);
    internal static float RimBend => Read(_rimBend, Normal, 0f, StrengthMax);
    internal static float GlassWear => Read(_glassWear, Normal, 0f, StrengthMax);
    internal static float HelmetSway => Read(_helmetSway, Normal, 0f, StrengthMax);
    /// <summary>
    /// Example: a stored 0.1 reads as 0.3, and a stored 5 reads as 4.
    /// </summary>
    internal static float GlareThreshold => Read(_glareThreshold, Normal, GlareThresholdMin, GlareThresholdMax);
    /// <summary>
    /// Breath and knock are shares of Helmet Sound, limited to 0..1.
    /// </summary>
    internal static float BreathVolume => Read(_breathVolume, Normal, 0f, Normal);
    internal static float KnockVolume => Read(_knockVolume, Normal, 0f, Normal);

    /// <summary>How much the helmet dulls the sound outside it — voice chat included. 0 leaves it clear.</summary>
    internal static float Muffle => Read(_muffle, 0f, 0f, Normal);

    private static BepInEx.Configuration.ConfigEntry<float> _glare;
    private static BepInEx.Configuration.ConfigEntry<float> _soundVolume;
    private static BepInEx.Configuration.ConfigEntry<bool> _hitJolt;
    private static BepInEx.Configuration.ConfigEntry<float> _rimSheen;
    private static BepInEx.Configuration.ConfigEntry<float> _rimBend;
    private static BepInEx.Configuration.ConfigEntry<float> _glassWear;
    private static BepInEx.Configuration.ConfigEntry<float> _helmetSway;
    private static BepInEx.Configuration.ConfigEntry<float> _glareThreshold;
    private static BepInEx.Configuration.ConfigEntry<float> _breathVolume;
    private static BepInEx.Configuration.ConfigEntry<float> _knockVolume;
    private static BepInEx.Configuration.ConfigEntry<float> _muffle;

    internal static void BindConfig(BepInEx.Configuration.ConfigFile config)
    {
        // Binding happens once per run. A later call with ImmersionEntry already bound, or a call
        // with a null config, changes nothing, and until binding every getter returns its default.
        if (ImmersionEntry != null || config == null) return;

        ImmersionEntry = config.Bind(
            ConfigSection,
            "Helmet Immersion",
            true,
            "The helmet around your view: the curved glass and its glare, the helmet's sway, the hit jolt, the HUD's "
                + "flicker when you are scared, your breathing and its fog on the glass and the muffle. Off leaves "
                + "rain, blood, cracks and fog on flat glass and every helmet sound silent.");
        GlassDepthEntry = Bind(config, "Glass Depth", Normal, 0f, MaxDepth,
            "How deep the curved visor glass is: it darkens, tints and bends the view along the helmet's brow and chin "
                + "and slides a sheen across it. 0 is flat glass, and the helmet only trails your turns slightly as in "
                + "the base game; 1 is normal and 2 is bold.");
        _glare = Bind(config, "Glare", Normal, 0f, StrengthMax,
            "How strongly bright lights glare across the visor: 0 turns the glare off, 1 is normal and 2 doubles it.");
        _soundVolume = Bind(config, "Helmet Sound", SoundVolumeDefault, 0f, Normal,
            "Volume of all the helmet's own sounds, your breathing and the knocks: 0 mutes them and 1 plays them at "
                + "full volume.");
        _hitJolt = config.Bind(
            ConfigSection,
            "Hit Jolt",
            true,
            "A hit knocks the helmet aside, flickers the HUD and sounds a knock on the helmet. Off removes all three.");
        _rimSheen = Bind(config, "Rim Sheen", Normal, 0f, StrengthMax,
            "How strongly the glass reflects: a soft sheen that slides along the glass's edge as you turn and the thin bright "
                + "line where the glass meets the helmet's brow and chin, lit by the light around you. 0 turns both off, 1 is "
                + "normal and 2 is strong. Needs Glass Depth above 0.");
        _rimBend = Bind(config, "Rim Bend", Normal, 0f, StrengthMax,
            "How much the glass's edge along the helmet's brow and chin magnifies the view behind it, with a faint colour edge: "
                + "0 keeps the view straight, 1 is normal and 2 is strong. Values above 1 only add when Glass Depth is below 1. "
                + "Needs Glass Depth above 0.");
        _glassWear = Bind(config, "Glass Wear", Normal, 0f, StrengthMax,
            "How visible the smudges, scratches, dust and grime on the visor glass are where a bright light catches them: in a glare "
                + "and, faintly, under the sheen. In flat light the glass looks clean. 0 hides them, 1 is normal and 2 doubles them.");
        _helmetSway = Bind(config, "Helmet Sway", Normal, 0f, StrengthMax,
            "How much the helmet moves: it trails your turns and settles, breathes while you stand, bobs with your steps, dips when you "
                + "land and jolts when you get hit. 0 holds it still, 1 is normal and 2 doubles it.");
        _glareThreshold = Bind(config, "Glare Threshold", Normal, GlareThresholdMin, GlareThresholdMax,
            "A multiplier of how bright a light must be before it glares on the visor: 1 is the tuned threshold, lower values let dimmer lights "
                + "glare (down to 0.3) and higher values let only the brightest lights glare (up to 4).");
        _breathVolume = Bind(config, "Breath Volume", Normal, 0f, Normal,
            "Volume of your breathing inside the helmet, as a share of Helmet Sound: 0 mutes it and 1 plays it at the Helmet Sound volume. You "
                + "hear it for a few seconds after running out of stamina twice within 30 seconds; at 0 your breath still shows as a puff of "
                + "fog on the lower glass on each exhale.");
        _knockVolume = Bind(config, "Knock Volume", Normal, 0f, Normal,
            "Volume of the knock when something hits your helmet, as a share of Helmet Sound: 0 mutes it and 1 plays it at the Helmet Sound "
                + "volume. Needs Hit Jolt on.");
        _muffle = Bind(config, "Muffle", 0f, 0f, Normal,
            "How much the helmet dulls the sound outside it, voice chat included: 0 leaves everything clear and 1 makes it sound heard through "
                + "the helmet.");
    }

    /// <summary>
    /// Every float row goes through here, so each one is bound in the Helmet section with its min
    /// and max as an AcceptableValueRange, matching the clamp used by Read.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<float> Bind(
        BepInEx.Configuration.ConfigFile config,
        string key,
        float defaultValue,
        float min,
        float max,
        string description) =>
        config.Bind(ConfigSection, key, defaultValue, new BepInEx.Configuration.ConfigDescription(
            description,
            new BepInEx.Configuration.AcceptableValueRange<float>(min, max)));

    private static float Read(BepInEx.Configuration.ConfigEntry<float> entry, float defaultValue, float min, float max)
    {
        // An unbound entry reads as the default.
        if (entry == null) return defaultValue;
        var value = entry.Value;
        // NaN would pass through Math.Max and Math.Min unchanged, so it is replaced with the
        // default before clamping.
        return float.IsNaN(value) ? defaultValue : Math.Min(Math.Max(value, min), max);
    }
}

/// <summary>
/// Reports the one moment a hide-only attachment lets go of its slot: it hid last time and now neither hides
/// nor holds an attachment that refuses to yield.
/// </summary>
internal sealed class HideOnlyReleaseEdge
{
    /// <summary>
    /// Whether the previous call saw a hide-only attachment.
    /// </summary>
    private bool _held;

    internal bool Released(HudSurfaceSlot slot)
    {
        var attachment = slot.Attachment;
        var hideOnly = HudHideOnlyRenderer.Hides(attachment);
        // Example: a call that sees a hide-only attachment returns false and sets _held; the next
        // call with no attachment returns true; a third call returns false because _held is now
        // false.
        var released = _held
            && !hideOnly
            && (attachment == null || HudHideOnlyRenderer.Yields(attachment));
        // Updated on every call, so each release is reported at most once.
        _held = hideOnly;
        return released;
    }

    /// <summary>
    /// Forgets the previous hide, so the next call cannot report a release.
    /// </summary>
    internal void Reset() => _held = false;
}
