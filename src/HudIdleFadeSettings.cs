using System;
using BepInEx.Configuration;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Configuration surface for idle HUD element fading. Off, the HUD is left to the game; on,
/// elements set to Follow fade after a quiet spell with nothing new to show, and the rest do
/// as set.
/// </summary>
internal static class HudIdleFadeSettings
{
    internal const string ConfigSection = "Idle Fade";

    private static ConfigFile _config;

    /// <summary>Binds this module. Called once while the plugin binds its options.</summary>
    internal static void BindConfig(ConfigFile config)
    {
        // Binds once; a later call or a null file is ignored.
        if (_config != null || config == null) return;
        _config = config;

        // Off by default, so the HUD is left to the game until the player opts in.
        Enabled = _config.Bind(
            ConfigSection,
            "Enabled",
            false,
            "Master switch for the idle fade. Off: no HUD element fades or hides when idle, whatever its own setting says. On: elements set to Follow fade after a quiet spell with nothing new to show, and the others do as set.");
        DelaySeconds = Bind(
            "Delay Seconds",
            4f,
            "Seconds without HUD activity before idle elements fade.",
            allowedMin: 0.5f,
            allowedMax: 30f);
        RestingOpacity = Bind(
            "Resting Opacity",
            0.30f,
            "Opacity an idle element set to Fade rests at.",
            allowedMin: 0f,
            allowedMax: 1f);
        // A value of 0 makes the idle fade snap in a single frame.
        FadeSeconds = Bind(
            "Fade Seconds",
            0.5f,
            "Seconds an idle fade takes in either direction.",
            allowedMin: 0f,
            allowedMax: 3f);
        // Read by HudTransitionFade rather than by the idle fade itself.
        Transition = Bind(
            "Transition Seconds",
            0.35f,
            "Seconds the HUD takes to fade out and back for the terminal, a competing mod's menu or the round-end report.",
            allowedMin: 0f,
            allowedMax: 2f);
        Hotbar = BindMode("Hotbar", "the hotbar");
        Vitals = BindMode("Vitals", "the vitals", verb: "idle");
        Compass = BindMode("Compass", "the compass");

        // The clock keeps no setting of its own: it follows Enabled.
        Chat = _config.Bind(
            ConfigSection,
            "Chat",
            HudIdleMode.Follow,
            "How the chat idles when Enabled is on: Follow obeys Enabled, Never keeps the game's fade, Fade rests at Chat Idle Opacity, Hide fades out, Minimal shows only the message text and hides the chat 8 s after the last message unless you are typing.");
        ControlTips = BindMode(
            "Control Tips",
            "the control tips",
            verb: "idle",
            note: " An escape prompt keeps them up.");

        // Every entry is watched, so a change to any of them refreshes the transition time and
        // reaches the listeners.
        Subscribe(Enabled);
        Subscribe(DelaySeconds);
        Subscribe(RestingOpacity);
        Subscribe(FadeSeconds);
        Subscribe(Transition);
        Subscribe(Hotbar);
        Subscribe(Vitals);
        Subscribe(Compass);
        Subscribe(Chat);
        Subscribe(ControlTips);

        // The binds above raise no change events, so the transition time is pushed once here.
        HudTransitionFade.Seconds = TransitionSeconds;
    }

    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<float> DelaySeconds { get; private set; }
    internal static ConfigEntry<float> RestingOpacity { get; private set; }
    internal static ConfigEntry<float> FadeSeconds { get; private set; }
    internal static ConfigEntry<float> Transition { get; private set; }

    internal static ConfigEntry<HudIdleMode> Hotbar { get; private set; }
    internal static ConfigEntry<HudIdleMode> Vitals { get; private set; }
    internal static ConfigEntry<HudIdleMode> Compass { get; private set; }
    internal static ConfigEntry<HudIdleMode> Chat { get; private set; }
    internal static ConfigEntry<HudIdleMode> ControlTips { get; private set; }

    /// <summary>How long an asked-for disappearance takes; 0 is the prefabs' own snap.</summary>
    internal static float TransitionSeconds => Transition?.Value ?? 0f;

    /// <summary>
    /// Raised whenever one of this section's entries changes.
    /// </summary>
    internal static event Action SettingsChanged;

    /// <summary>
    /// Whether the fade is enabled and an element set this way fades, hides or runs minimal.
    /// </summary>
    internal static bool IdleDrives(HudIdleMode raw) =>
        Enabled != null && Enabled.Value &&
        (raw == HudIdleMode.Follow || raw == HudIdleMode.Fade || raw == HudIdleMode.Hide || raw == HudIdleMode.Minimal);

    private static ConfigEntry<float> Bind(
        string key,
        float value,
        string description,
        float allowedMin,
        float allowedMax) =>
        _config.Bind(ConfigSection, key, value,
            new ConfigDescription(description, new AcceptableValueRange<float>(allowedMin, allowedMax)));

    private static ConfigEntry<HudIdleMode> BindMode(string key, string element, string verb = "idles", string note = "") =>
        _config.Bind(ConfigSection, key, HudIdleMode.Follow,
            $"How {element} {verb} when Enabled is on: Follow obeys Enabled, Never keeps the game's fade, Fade rests at Resting Opacity, Hide fades out.{note}");

    private static void Subscribe<T>(ConfigEntry<T> entry)
    {
        if (entry != null) entry.SettingChanged += OnSettingChanged;
    }

    private static void OnSettingChanged(object sender, EventArgs args)
    {
        // Refreshed before listeners run, so they see the new transition time.
        HudTransitionFade.Seconds = TransitionSeconds;
        SettingsChanged?.Invoke();
    }
}
