using System;
using BepInEx.Configuration;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;
using SYVADEX.Themes.Immersive;

namespace SYVADEX
{
    /// <summary>
    /// Configurable UI theme: a color preset for the HUD and mod menus and a
    /// HUD theme choice, both bound under the [Theme] section of the config.
    /// Presets can be previewed, committed or reverted at runtime.
    /// </summary>
    public static class UiTheme
    {
        /// <summary>Config section holding the theme settings.</summary>
        internal const string ConfigSection = "Theme";

        /// <summary>
        /// Color preset name: "Vanilla" keeps the game's colors; the others map
        /// onto the core presets. Case-insensitive.
        /// </summary>
        public static ConfigEntry<string> ColorTheme { get; private set; }

        /// <summary>Which HUD theme the player wants.</summary>
        internal static ConfigEntry<HudTheme> HudThemeSetting { get; private set; }

        private const string VanillaColorTheme = "Vanilla";

        private static ConfigFile _config;
        /// <summary>
        /// _previewPreset has meaning only while this flag is true.
        /// </summary>
        private static bool _hasPreview;
        private static HudColorPreset _previewPreset;
        /// <summary>
        /// Set while this class writes ColorTheme itself, so OnConfigSettingChanged ignores that
        /// write.
        /// </summary>
        private static bool _writingConfig;
        private static HudTheme _hudThemeSeen;
        /// <summary>
        /// The last preset sent to listeners. OnCoreThemeChanged compares against it to avoid
        /// repainting twice with the same value.
        /// </summary>
        private static HudColorPreset _raisedPreset;

        /// <summary>
        /// Optional resolver a theme may set; it returns true for a slot index
        /// that must not be recoloured.
        /// </summary>
        public static Func<int, bool> ProtectedSlotResolver;

        /// <summary>
        /// Secondary source of a protected-slot resolver, read when
        /// <see cref="ProtectedSlotResolver"/> is unset.
        /// </summary>
        public static Func<Func<int, bool>> LegacyProtectedSlotResolverSource;

        /// <summary>
        /// The resolver in effect: <see cref="ProtectedSlotResolver"/> first, then
        /// <see cref="LegacyProtectedSlotResolverSource"/>, then the core's source.
        /// Returns null when nobody claimed it.
        /// </summary>
        internal static Func<int, bool> EffectiveProtectedSlotResolver
        {
            get
            {
                // Resolution order: the public resolver first, then the legacy source, then the
                // core's source.
                Func<int, bool> resolver = ProtectedSlotResolver;
                if (resolver != null)
                {
                    return resolver;
                }

                try
                {
                    resolver = LegacyProtectedSlotResolverSource?.Invoke();
                    if (resolver != null)
                    {
                        return resolver;
                    }

                    return UiPresentationSeams.ProtectedSlotResolverSource?.Invoke();
                }
                catch
                {
                    // A resolver source that throws declines protection rather
                    // than breaking the HUD recolour.
                    return null;
                }
            }
        }

        /// <summary>
        /// Fired after the theme setting changes or a preview, commit, revert or
        /// refresh, so listeners can re-resolve <see cref="Palette"/> and repaint
        /// their chrome.
        /// </summary>
        public static event Action<HudColorPreset> ThemeChanged;

        /// <summary>True when any HUD theme other than Vanilla is active.</summary>
        public static bool GlobalUiOverhaulEnabled => UiThemeState.CurrentHudTheme != HudTheme.Vanilla;

        /// <summary>
        /// The pending preview preset when there is one, otherwise the configured
        /// preset. <see cref="HasPreview"/> tells whether a preview is pending.
        /// </summary>
        public static HudColorPreset RequestedPreset
        {
            get
            {
                // Before BindConfig, ColorTheme is null and this reads as VanillaUi.
                return _hasPreview ? _previewPreset : ReadConfiguredPreset();
            }
        }

        /// <summary>
        /// The preset actually applied right now: the requested preset while the
        /// core says presets apply, otherwise Vanilla.
        /// </summary>
        public static HudColorPreset CurrentPreset
        {
            get
            {
                return UiThemeState.PresetApplies
                    ? RequestedPreset
                    : HudColorPreset.VanillaUi;
            }
        }

        /// <summary>True when a preview preset is pending commit or revert.</summary>
        public static bool HasPreview => _hasPreview;

        /// <summary>Resolved theme the core publishes for <see cref="CurrentPreset"/>.</summary>
        public static UiColorTheme CurrentTheme
        {
            get
            {
                return UiThemeState.ThemeForPreset(CurrentPreset);
            }
        }

        /// <summary>Palette for the current theme, resolved on every access.</summary>
        public static UiPalette Palette
        {
            get
            {
                return UiPalette.For(CurrentTheme);
            }
        }

        /// <summary>True when the active C# theme is Green. Prefer styling off <see cref="Palette"/> over this.</summary>
        public static bool GreenMode
        {
            get
            {
                return CurrentTheme == UiColorTheme.Green;
            }
        }

        /// <summary>True when the active C# theme is Blue. Prefer styling off <see cref="Palette"/> over this.</summary>
        public static bool BlueMode
        {
            get
            {
                return CurrentTheme == UiColorTheme.Blue;
            }
        }

        /// <summary>Current accent color for ZENRIRIX UI chrome and drop-in modules.</summary>
        public static Color Accent => Palette.Accent;

        /// <summary>Current dim secondary text color.</summary>
        public static Color Dim => Palette.Dim;

        /// <summary>Current faint decorative color (dividers, grid, scanlines).</summary>
        public static Color Faint => Palette.Faint;

        /// <summary>Current panel fill color.</summary>
        public static Color Panel => Palette.Panel;

        /// <summary>Current backplate behind HUD and panels.</summary>
        public static Color Backplate => Palette.Backplate;

        /// <summary>Current panel border hairline.</summary>
        public static Color Border => Palette.Border;

        /// <summary>Current title color.</summary>
        public static Color White => Palette.White;

        /// <summary>Current muted text and metadata color.</summary>
        public static Color Muted => Palette.Muted;

        /// <summary>Semantic warning color.</summary>
        public static Color Warning => Palette.Warning;

        /// <summary>Semantic danger color.</summary>
        public static Color Danger => Palette.Danger;

        /// <summary>Current secondary full-strength theme color.</summary>
        public static Color Secondary => Palette.Secondary;

        /// <summary>Current ink color.</summary>
        public static Color Ink => Palette.Ink;

        /// <summary>Accent as a rich-text hex string (for TextMeshPro markup).</summary>
        public static string AccentHex => Palette.AccentHex;

        /// <summary>Dim as a rich-text hex string.</summary>
        public static string DimHex => Palette.DimHex;

        /// <summary>White as a rich-text hex string.</summary>
        public static string WhiteHex => Palette.WhiteHex;

        /// <summary>Binds the Color Theme and HUD Theme settings from the config file
        /// and registers the theme command handlers. Runs once.</summary>
        internal static void BindConfig(ConfigFile config)
        {
            // Only the first call takes effect; a later call with another ConfigFile is ignored.
            if (_config != null)
            {
                return;
            }
            _config = config;
            ColorTheme = _config.Bind(
                ConfigSection,
                "Color Theme",
                VanillaColorTheme,
                new ConfigDescription(
                    "Color preset for the HUD and mod menus under the Vanilla theme. "
                        + "Vanilla keeps the game's colors; Green, Blue, Signal and Mint "
                        + "recolor the HUD by role. Other themes use their own colors and "
                        + "keep this value for when you switch back.",
                    new AcceptableValueList<string>(ColorThemeNames())));
            // The check is case-insensitive, so a hand-edited "green" is kept as written. Only
            // unknown names are reset to Vanilla and saved.
            if (!IsValidColorTheme(ColorTheme.Value))
            {
                ColorTheme.Value = VanillaColorTheme;
                _config.Save();
            }
            HudThemeSetting = _config.Bind(
                ConfigSection,
                "HUD Theme",
                HudTheme.Vanilla,
                "HUD theme. Vanilla keeps the game's HUD and applies the color preset. "
                    + "Hairline replaces it with a new HUD design and its own colors, which "
                    + "other ZENRIRIX mods' menus follow too. Immersive puts the chat, your "
                    + "health and stamina, the clock, compass, hotbar, control tips and "
                    + "the landing's moon card on your helmet's visor and keeps the game's "
                    + "HUD everywhere else. Each appears once its theme files are "
                    + "installed, and a saved theme that is missing shows Vanilla without "
                    + "changing this value. A theme may also restyle the contract card, "
                    + "the alert belt and the CCTV overlays. Applies immediately; no "
                    + "restart needed.");
            // Seeded so that LogHudThemeChange logs only real changes, not the value loaded at
            // startup.
            _hudThemeSeen = HudThemeSetting.Value;
            ColorTheme.SettingChanged += OnConfigSettingChanged;
            HudThemeSetting.SettingChanged += OnHudThemeSettingChanged;
            // This must be set before the subscription and Publish below. If the core raises
            // ThemeChanged during Publish, OnCoreThemeChanged then sees an unchanged preset and
            // skips the repaint.
            _raisedPreset = CurrentPreset;
            UiThemeState.ThemeChanged += OnCoreThemeChanged;
            UiThemeState.Publish(RequestedPreset);
            UiThemeState.PublishHudTheme(HudThemeSetting.Value);
            ImmersiveFrame.Sync();
            // The command handlers are wired last, after the settings and published state exist.
            UiThemeCommands.HasPreviewProbe = () => HasPreview;
            UiThemeCommands.GlobalUiOverhaulEnabledProbe = () => GlobalUiOverhaulEnabled;
            UiThemeCommands.PreviewPresetHandler = PreviewPreset;
            UiThemeCommands.CommitPreviewHandler = CommitPreview;
            UiThemeCommands.RevertPreviewHandler = RevertPreview;
            UiThemeCommands.CommitPresetHandler = CommitPreset;
            UiThemeCommands.RefreshHandler = Refresh;
        }

        /// <summary>
        /// Preview a preset without writing config. Call <see cref="CommitPreview"/>
        /// to persist the previewed preset or <see cref="RevertPreview"/> to drop it.
        /// While presets do not apply, preview has no effect.
        /// </summary>
        public static void PreviewPreset(HudColorPreset preset)
        {
            // While presets do not apply, nothing is stored, so no stale preview remains for
            // later.
            if (!UiThemeState.PresetApplies)
            {
                return;
            }
            // Normalising first lets two equivalent presets count as the same preview and skip a
            // second repaint.
            preset = NormalizePreset(preset);
            if (_hasPreview && _previewPreset == preset)
            {
                return;
            }
            _hasPreview = true;
            _previewPreset = preset;
            RaiseThemeChanged();
        }

        /// <summary>Write the previewed preset to config and clear preview state.</summary>
        public static void CommitPreview()
        {
            if (!_hasPreview)
            {
                return;
            }
            HudColorPreset committed = _previewPreset;
            // Cleared before the write, so RaiseThemeChanged reads the newly saved config value
            // rather than the preview.
            _hasPreview = false;
            WriteConfiguredPreset(committed);
            RaiseThemeChanged();
        }

        /// <summary>Drop any pending preview and restore the configured preset.</summary>
        public static void RevertPreview()
        {
            if (!_hasPreview)
            {
                return;
            }
            _hasPreview = false;
            RaiseThemeChanged();
        }

        /// <summary>Persist a selected C# theme and repaint listeners.</summary>
        public static void CommitPreset(HudColorPreset preset)
        {
            // Unlike CommitPreview, this always writes and always raises, even without a pending
            // preview.
            _hasPreview = false;
            WriteConfiguredPreset(NormalizePreset(preset));
            RaiseThemeChanged();
        }

        /// <summary>Re-apply the current theme to listeners without changing config.</summary>
        public static void Refresh()
        {
            RaiseThemeChanged();
        }

        private static HudColorPreset ReadConfiguredPreset()
        {
            string configured = ColorTheme != null ? ColorTheme.Value : null;
            return ParseColorTheme(configured);
        }

        private static HudColorPreset NormalizePreset(HudColorPreset preset)
        {
            return HudColorPresets.Normalize(preset);
        }

        private static void WriteConfiguredPreset(HudColorPreset preset)
        {
            if (_config == null || ColorTheme == null)
            {
                return;
            }
            // The finally block resets the flag even if Save throws, so later external edits are
            // still noticed.
            _writingConfig = true;
            try
            {
                ColorTheme.Value = ColorThemeValue(preset);
                _config.Save();
            }
            finally
            {
                _writingConfig = false;
            }
        }

        private static void OnConfigSettingChanged(object sender, EventArgs args)
        {
            if (_writingConfig)
            {
                return;
            }
            // An outside edit to the config overrides any pending preview.
            _hasPreview = false;
            RaiseThemeChanged();
        }

        private static void OnHudThemeSettingChanged(object sender, EventArgs args)
        {
            HudTheme theme = HudThemeSetting.Value;
            // Publish the new HUD theme; the immersive backing frame follows.
            UiThemeState.PublishHudTheme(theme);
            LogHudThemeChange(theme);
            ImmersiveFrame.Sync();
        }

        /// <summary>Logs a move to a different HUD theme than the one last
        /// logged, together with the active theme package.</summary>
        internal static void LogHudThemeChange(HudTheme theme)
        {
            if (theme == _hudThemeSeen)
            {
                return;
            }
            HudThemePackage active = HudThemePackages.Active;
            UiPlugin.Log?.LogInfo("[SYVADEX] HUD Theme changed: " + _hudThemeSeen
                + " -> " + theme + " (active theme " + (active != null ? active.Theme : HudTheme.Vanilla) + ")");
            _hudThemeSeen = theme;
        }

        private static void OnCoreThemeChanged(HudColorPreset published)
        {
            HudColorPreset preset = CurrentPreset;
            // The preset is compared, not the published value. A Publish that leaves CurrentPreset
            // unchanged causes no repaint.
            if (preset == _raisedPreset)
            {
                // Listeners already have this exact value.
                return;
            }

            // The preset changed elsewhere: repaint everyone.
            NotifyListeners(preset);
        }

        private static void RaiseThemeChanged()
        {
            // Listeners receive CurrentPreset, which is Vanilla while presets do not apply. The
            // core is still given RequestedPreset, so the chosen preset is not lost.
            HudColorPreset preset = CurrentPreset;
            _raisedPreset = preset;
            UiThemeState.Publish(RequestedPreset);
            NotifyListeners(preset);
        }

        private static void NotifyListeners(HudColorPreset preset)
        {
            // Adopt the value before notifying, so a re-entrant change made
            // inside the loop is not mistaken for the post's own value.
            _raisedPreset = preset;
            Action<HudColorPreset> handler = ThemeChanged;
            if (handler == null)
            {
                return;
            }
            // Each listener runs in its own try block, so one that throws does not stop the rest
            // from repainting.
            foreach (Delegate d in handler.GetInvocationList())
            {
                try
                {
                    ((Action<HudColorPreset>)d)(preset);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[SYVADEX] UI theme listener failed: " + ex.Message);
                }
            }
        }

        private static HudColorPreset ParseColorTheme(string value)
        {
            foreach ((string name, HudColorPreset preset) in ColorThemes)
            {
                if (string.Equals(value, name, StringComparison.OrdinalIgnoreCase))
                {
                    return preset;
                }
            }

            // A null, empty or unknown name falls back to VanillaUi.
            return HudColorPreset.VanillaUi;
        }

        private static string ColorThemeValue(HudColorPreset preset)
        {
            foreach ((string name, HudColorPreset color) in ColorThemes)
            {
                if (color == preset)
                {
                    return name;
                }
            }

            // Any preset missing from the table is saved as "Vanilla".
            return VanillaColorTheme;
        }

        private static bool IsValidColorTheme(string value)
        {
            foreach (var (name, _) in ColorThemes)
            {
                if (string.Equals(value, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static string[] ColorThemeNames()
        {
            string[] names = new string[ColorThemes.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = ColorThemes[i].Name;
            }
            return names;
        }

        /// <summary>
        /// This order is the list of acceptable values shown in the config. Names must stay unique
        /// regardless of case, because lookups ignore case.
        /// </summary>
        private static readonly (string Name, HudColorPreset Preset)[] ColorThemes =
        {
            (VanillaColorTheme, HudColorPreset.VanillaUi),
            ("Green", HudColorPreset.ClassicGreen),
            ("Blue", HudColorPreset.BlueAnalysis),
            ("Signal", HudColorPreset.SignalGreen),
            ("Mint", HudColorPreset.MintHud)
        };
    }
}
