/*
 * Binds three Off/Auto/On coverage entries plus compass visibility and chat idle opacity in the
 * BepInEx config, and turns the coverage strings into surface modes for the ownership code. Until
 * BindConfig runs, every entry property is null, so SurfaceMode answers Auto and HidesCompass
 * answers false. A change to any of the five bound entries re-resolves surface ownership and then
 * raises SettingsChanged.
 */
using System;
using BepInEx.Configuration;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>Display coverage (Off / Auto / On) for the in-game UI elements.</summary>
    internal static class UiCoverageSettings
    {
        internal const string ConfigSection = "Elements";

        private static ConfigFile _config;

        /// <summary>How the restyled chat log behaves.</summary>
        internal static ConfigEntry<string> ChatCoverage { get; private set; }

        /// <summary>How the restyled compass strip behaves.</summary>
        internal static ConfigEntry<string> CompassCoverage { get; private set; }

        /// <summary>How theme-owned status notices behave.</summary>
        internal static ConfigEntry<string> StatusTextCoverage { get; private set; }

        /// <summary>How the compass strip is shown.</summary>
        internal static ConfigEntry<string> CompassVisibility { get; private set; }

        /// <summary>Whether the compass strip is held hidden across every theme.</summary>
        internal static bool HidesCompass =>
            string.Equals(CompassVisibility?.Value, "Hidden", StringComparison.OrdinalIgnoreCase);

        /// <summary>How readable the restyled chat log reads while idle.</summary>
        internal static ConfigEntry<float> ChatIdleOpacity { get; private set; }

        /// <summary>Raised when a coverage setting changes.</summary>
        internal static event Action SettingsChanged;

        /// <summary>
        /// Binds every coverage setting once. The chat idle opacity sits apart
        /// under [Idle Fade].
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            // A second call, or a null config, returns before anything is bound, so the entries
            // and their SettingChanged handlers are created only once, against the first non-null
            // config.
            if (_config != null || config == null) return;
            _config = config;

            ChatCoverage = BindMode("Chat Coverage",
                "Restyles the game's chat log, input and typing indicator and "
                + "controls how they fade. Auto steps aside when another HUD mod handles the chat; "
                + "On and Off ignore other HUD mods. The Vanilla theme leaves the chat as the game "
                + "draws it in every mode.");
            CompassCoverage = BindMode("Compass Coverage",
                "Restyles the game's compass strip and controls when it shows. Auto steps aside when "
                + "another HUD mod handles the compass; On and Off ignore other HUD mods. The Vanilla "
                + "theme leaves the compass as the game draws it in every mode.");
            StatusTextCoverage = BindMode("Status Text Coverage",
                "Restyles the notification queue, the hands-full notice and the clock frame. Quota text "
                + "follows the color preset instead. Auto steps aside when another HUD mod handles them; "
                + "On and Off ignore other HUD mods. The Vanilla theme leaves them as the game draws them "
                + "in every mode.");
            // Bound directly rather than through BindMode because its values are Vanilla, Always
            // and Hidden, not Auto, On and Off; HidesCompass tests only for Hidden, ignoring case.
            CompassVisibility = _config.Bind("Elements", "Compass Visibility", "Vanilla",
                new ConfigDescription("How the compass strip behaves. Vanilla keeps the game's fade (it shows on a scan, then fades back); "
                    + "Always keeps it readable while Compass Coverage is active; Hidden removes it in every theme.",
                    new AcceptableValueList<string>("Vanilla", "Always", "Hidden")));
            // Sits under [Idle Fade] rather than Elements; its acceptable range holds the value
            // within 0 to 1, and the default of 0 hides the chat at rest.
            ChatIdleOpacity = _config.Bind("Idle Fade", "Chat Idle Opacity", 0f,
                new ConfigDescription("Opacity the chat rests at once it goes quiet, in place of the game's faint 0.13. " +
                    "0 hides it at rest; typing and new messages still bring it back to full. Used by [Idle Fade] Chat = Fade in " +
                    "every theme, and by the restyled chat while Chat Coverage is active.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // All five entries share one change path, so editing visibility or idle opacity
            // re-resolves ownership just as a coverage edit does.
            Subscribe(ChatCoverage);
            Subscribe(CompassCoverage);
            Subscribe(StatusTextCoverage);
            Subscribe(CompassVisibility);
            Subscribe(ChatIdleOpacity);
        }

        /// <summary>
        /// Notifications and Clock share the Status Text Coverage entry; any other surface, or an
        /// entry not yet bound, gives Auto.
        /// </summary>
        internal static HudSurfaceMode SurfaceMode(HudSurface surface)
        {
            switch (surface)
            {
                case HudSurface.Chat:
                    return ParseMode(ChatCoverage?.Value);
                case HudSurface.Compass:
                    return ParseMode(CompassCoverage?.Value);
                case HudSurface.Notifications:
                case HudSurface.Clock:
                    return ParseMode(StatusTextCoverage?.Value);
                default:
                    return HudSurfaceMode.Auto;
            }
        }

        /// <summary>
        /// Comparison ignores case: "on" gives Forced, "OFF" gives Suppressed, and anything else,
        /// including null or an unexpected string, falls back to Auto.
        /// </summary>
        private static HudSurfaceMode ParseMode(string value)
        {
            if (string.Equals(value, "On", StringComparison.OrdinalIgnoreCase)) return HudSurfaceMode.Forced;
            if (string.Equals(value, "Off", StringComparison.OrdinalIgnoreCase)) return HudSurfaceMode.Suppressed;
            return HudSurfaceMode.Auto;
        }

        /// <summary>
        /// Every coverage entry defaults to Auto and accepts only Auto, On and Off.
        /// </summary>
        private static ConfigEntry<string> BindMode(string key, string description) =>
            _config.Bind("Elements", key, "Auto",
                new ConfigDescription(description,
                    new AcceptableValueList<string>("Auto", "On", "Off")));

        private static void Subscribe<T>(ConfigEntry<T> entry)
        {
            if (entry != null) entry.SettingChanged += (_, __) => OnEntryChanged();
        }

        /// <summary>
        /// Ownership is resolved before SettingsChanged is raised, so a handler that reads
        /// ownership, such as StatusTextCoverage's Evaluate, sees the state produced by the new
        /// setting.
        /// </summary>
        private static void OnEntryChanged()
        {
            HudSurfaceOwnership.Resolve();
            SettingsChanged?.Invoke();
        }
    }
}
