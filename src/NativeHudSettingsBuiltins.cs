/*
 * Builds every row of the built-in HUD settings pages and hands them to a NativeSettingsRegistry,
 * grouped under the page names Theme, Elements, Idle Fade, Hide HUD, Visor and damage, and Scan.
 * Nearly every row wraps a BepInEx ConfigEntry in three parts: a default taken from the entry's
 * DefaultValue, a lambda that reads the live value, and a lambda that writes the chosen value
 * straight back to the entry. Dependent rows pass a parent row's id when registered, and some rows
 * carry a visibility predicate. Theme-specific rows set VisibleForThemes, and StepsAside rebuilds
 * a row's description each time it is read. The only shared state is the static PresetOrder table
 * and the id constants.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// The built-in HUD settings pages: theme and color preset, HUD scale and opacity, HUD elements, idle fades, hiding the HUD at stations and behind the hotkey, the visor and damage feedback, and scan tags.
/// </summary>
internal static class NativeHudSettingsBuiltins
{
    /// <summary>
    /// These ids are used both as a row's own id and as the parent id that later rows pass to
    /// Register: FadeHudWhenIdleId for the idle rows, DangerFeedbackId for the low-health
    /// threshold. Keeping them in constants means a parent and its dependents cannot be spelled
    /// differently.
    /// </summary>
    private const string FadeHudWhenIdleId = "zenririx.ui.fade-hud-when-idle";
    private const string DangerFeedbackId = "zenririx.ui.danger-feedback";
    private const string ImmersiveLightId = "zenririx.ui.immersive-light";
    private const string InsanityHudDropoutId = "zenririx.ui.insanity-hud-dropout";

    /// <summary>
    /// Maps a color-preset dropdown position to a preset. It must stay the same length and order as
    /// presetNames in RegisterTheme, because PresetAt indexes this array with the dropdown value.
    /// For example, position 2 ("Blue") maps to BlueAnalysis.
    /// </summary>
    private static readonly HudColorPreset[] PresetOrder =
    {
        HudColorPreset.VanillaUi, HudColorPreset.ClassicGreen, HudColorPreset.BlueAnalysis, HudColorPreset.SignalGreen, HudColorPreset.MintHud
    };

    /// <summary>
    /// Single entry point. It calls the six page builders in a fixed order, and each builder adds
    /// its rows in the order they are written.
    /// </summary>
    internal static void Register(NativeSettingsRegistry registry)
    {
        RegisterTheme(registry);
        RegisterElements(registry);
        RegisterIdleFade(registry);
        RegisterHideHud(registry);
        RegisterVisorAndDamage(registry);
        RegisterScan(registry);
    }

    private static void RegisterTheme(NativeSettingsRegistry registry)
    {
        // SYVADEX's HUD themes: Vanilla keeps the game's UI, Hairline is the minimal HUD, Immersive off-loads it onto the visor.
        registry.RegisterThemeRow("Theme", themes => ThemeRow(themes, registry));
        // These five labels line up one-to-one with PresetOrder. OptionIndex matches the config's
        // string default against them, ignoring case, and falls back to 0 ("Vanilla") when nothing
        // matches.
        string[] presetNames = { "Vanilla", "Green", "Blue", "Signal", "Mint" };
        // This is a lambda, so it is evaluated each time it is called. It asks HudThemePackages
        // which theme is active for the registry's StagedTheme(), so it follows the current theme
        // choice rather than a value fixed at startup.
        Func<bool> vanillaActive = () => HudThemePackages.ActiveFor(registry.StagedTheme()) == HudTheme.Vanilla;
        // The preset row does not read a ConfigEntry directly. It reads UiTheme.RequestedPreset
        // through PresetIndex and commits through UiTheme.CommitPreset. A preset missing from
        // PresetOrder shows as position 0.
        registry.Register("Theme",
            StepsAside(new HudSettingsDropdown("zenririx.ui.color-preset", "Color preset",
                "Vanilla keeps the game's colors. Green, Blue, Signal and Mint recolor the HUD, chat and mod menus by role.",
                presetNames, OptionIndex(presetNames, (string)UiTheme.ColorTheme.DefaultValue), () => PresetIndex(UiTheme.RequestedPreset),
                value => UiTheme.CommitPreset(PresetAt(value)))
            {
                VisibleForThemes = new[] { HudTheme.Vanilla }
            }, ModStepAsideHelp.Preset), null, vanillaActive, vanillaActive);
        // The range 0.7 to 1 in steps of 0.05 gives seven positions. The default is the config
        // entry's default, unboxed from object to float.
        registry.Register("Theme", new HudSettingsSlider("zenririx.ui.hud-scale", "HUD scale",
            "Shrinks the HUD toward the screen centre. The reticle keeps its size.", 0.7f, 1f, 0.05f,
            (float)HudScaleSettings.Scale.DefaultValue,
            () => HudScaleSettings.Scale.Value,
            value => HudScaleSettings.Scale.Value = value));
        registry.Register("Theme", new HudSettingsSlider("zenririx.ui.hud-opacity", "HUD opacity",
            "Dims the hotbar, vitals, weight, clock, compass, chat and control tips. Pop-ups, scan markers and the reticle are not dimmed.",
            0.2f, 1f, 0.05f,
            (float)HudOpacitySettings.Opacity.DefaultValue,
            () => HudOpacitySettings.Opacity.Value,
            value => HudOpacitySettings.Opacity.Value = value));
        var light = Themes.Immersive.ImmersiveFrameSettings.LightEntry;
        // The cast assumes the light entry was declared with an AcceptableValueRange<float>. If it
        // had another kind of acceptable-values object the cast would throw, and with none the
        // MinValue read would throw, so the slider's bounds always come from the config
        // declaration.
        AcceptableValueRange<float> lightRange = (AcceptableValueRange<float>)light.Description.AcceptableValues;
        // The trailing lambda is true only while NativeSettingsAvailability.ImmersiveOffReason()
        // returns null.
        registry.Register("Theme", new HudSettingsSlider(ImmersiveLightId, "Immersive light",
            "With the Immersive theme: strength of the scan lines, shimmer, breathing and rolling band. 0 turns them and the light's sanity flicker off.",
            lightRange.MinValue, lightRange.MaxValue, 0.05f,
            (float)light.DefaultValue,
            () => light.Value,
            value => light.Value = value)
        {
            VisibleForThemes = new[] { HudTheme.Immersive }
        }, null, () => NativeSettingsAvailability.ImmersiveOffReason() == null);
    }

    private static void RegisterElements(NativeSettingsRegistry registry)
    {
        registry.Register("Elements", CompassRow());
        string[] clockOutside = { "Vanilla", "Always" };
        // Enum-backed dropdowns all follow one pattern. DefaultValue is unboxed to the enum and
        // then to int, reads cast the enum to int, and writes cast the index back to the enum.
        // Each option array must therefore list its labels in the enum's numeric order: here
        // "Vanilla" is the ClockOutsideMode value 0 and "Always" is 1.
        registry.Register("Elements", StepsAside(new HudSettingsDropdown("zenririx.ui.clock-outside", "Clock outside",
            "Vanilla keeps the game's clock visibility; Always also shows the clock in the ship while the day clock runs.",
            clockOutside, (int)(ClockOutsideMode)ClockVisibilitySettings.Outside.DefaultValue,
            () => (int)ClockVisibilitySettings.Outside.Value,
            value => ClockVisibilitySettings.Outside.Value = (ClockOutsideMode)value), ModStepAsideHelp.Clock));
        registry.Register("Elements", StepsAside(new HudSettingsToggle("zenririx.ui.clock-inside-facility", "Show clock in facility",
            "Show the clock inside the facility while the day clock runs. On by default.",
            (bool)ClockVisibilitySettings.InsideFacility.DefaultValue,
            () => ClockVisibilitySettings.InsideFacility.Value,
            value => ClockVisibilitySettings.InsideFacility.Value = value), ModStepAsideHelp.Clock));
        string[] clockFormat = { "12-hour", "24-hour" };
        // Reads go through ClockFormatSettings.Current while writes go to Format.Value. The
        // dropdown therefore shows whatever Current reports, which need not be the raw entry.
        registry.Register("Elements", StepsAside(new HudSettingsDropdown("zenririx.ui.clock-format", "Clock format",
            "12-hour keeps the game's clock text; 24-hour shows it as 07:42 with no AM or PM.",
            clockFormat, (int)(ClockFormat)ClockFormatSettings.Format.DefaultValue,
            () => (int)ClockFormatSettings.Current,
            value => ClockFormatSettings.Format.Value = (ClockFormat)value), ModStepAsideHelp.Clock));
        string[] modes = { "Vanilla", "Never", "Always" };
        registry.Register("Elements", new HudSettingsDropdown("zenririx.ui.control-tips", "Control tips",
            "Vanilla keeps the game's control tips; Never hides them, an escape prompt aside; Always keeps them from fading, as does an escape prompt.",
            modes, (int)(ControlTipsMode)ControlTipsVisibility.Mode.DefaultValue,
            () => (int)ControlTipsVisibility.Current,
            value => ControlTipsVisibility.Mode.Value = (ControlTipsMode)value));
        string[] tooltipNames = { "Vanilla", "Straightened", "Minimal" };
        // The tilted, straightened and minimal tooltip styles appear only under the Vanilla theme.
        // The extra arguments after the row are three nulls and true.
        registry.Register("Elements", new HudSettingsDropdown("zenririx.ui.tooltip-type", "Control tip style",
            "Vanilla keeps the game's tilted control tips; Straightened removes the tilt; Minimal shows them flat and smaller.",
            tooltipNames, (int)(VanillaTooltipType)VanillaTooltipSettings.Type.DefaultValue,
            () => (int)VanillaTooltipSettings.Current,
            value => VanillaTooltipSettings.Type.Value = (VanillaTooltipType)value)
        {
            VisibleForThemes = new[] { HudTheme.Vanilla }
        }, null, null, null, true);
        // The planet card toggle is limited to the Hairline theme through HairlineOnly.
        registry.Register("Elements", HairlineOnly(Toggle("zenririx.ui.planet-information", "Planet information",
            "Shows the moon's name, weather and conditions card while the ship lands.",
            PlayerHudSettings.ShowPlanetInformation)));
        string[] weightUnits = { "Auto", "Pounds", "Kilograms" };
        registry.Register("Elements", new HudSettingsDropdown("zenririx.ui.weight-unit", "Weight unit",
            "Auto keeps the game's weight text, so another mod's unit still shows. Pounds or Kilograms force that unit.",
            weightUnits, (int)(WeightUnit)PlayerHudSettings.WeightUnitEntry.DefaultValue,
            () => (int)PlayerHudSettings.WeightUnitEntry.Value,
            value => PlayerHudSettings.WeightUnitEntry.Value = (WeightUnit)value));
        registry.Register("Elements", StepsAside(new HudSettingsToggle("zenririx.ui.pickup-scan-feedback", "Animate pickups and scans",
            "Briefly pulse the weight counter and the new-scrap box when you pick up scrap, and fade scan markers in.",
            (bool)HudFeedbackSettings.PickupAndScanFeedback.DefaultValue,
            () => HudFeedbackSettings.PickupAndScanFeedback.Value,
            value => HudFeedbackSettings.PickupAndScanFeedback.Value = value), ModStepAsideHelp.Feedback));
        registry.Register("Elements", Toggle("zenririx.ui.crosshair", "Show crosshair",
            "Show a small crosshair at the centre of the screen in every theme. A held weapon's crosshair or the interaction icon replaces it. Off by default.",
            ReticleSettings.ShowCrosshairEntry));
        string[] cursorIconModes = { "Hide", "Fade", "Show" };
        // NativeSettingsAvailability.WeaponProvider is passed as a method group, so it is
        // evaluated when the registry calls it, not when the row is registered.
        registry.Register("Elements", new HudSettingsDropdown("zenririx.ui.reticle-style", "Vanilla cursor icon",
            "While a weapon mod's crosshair is on a target: Hide turns off the game's interaction icon, Fade fades it, Show keeps it. The mod's own setting wins.",
            cursorIconModes, (int)(VanillaCursorIconMode)ReticleSettings.CursorIconEntry.DefaultValue,
            () => (int)ReticleSettings.CursorIconEntry.Value,
            value => ReticleSettings.CursorIconEntry.Value = (VanillaCursorIconMode)value),
            null, NativeSettingsAvailability.WeaponProvider);
    }

    private static void RegisterIdleFade(NativeSettingsRegistry registry)
    {
        // Master switch for the Idle Fade page. Every row registered after it on this page passes
        // FadeHudWhenIdleId, except the chat idle opacity slider.
        registry.Register("Idle Fade", new HudSettingsToggle(FadeHudWhenIdleId, "Fade HUD when idle",
            "Fade the HUD after a quiet spell with nothing new to show. While off, nothing fades and the rows below wait.",
            (bool)HudIdleFadeSettings.Enabled.DefaultValue,
            () => HudIdleFadeSettings.Enabled.Value,
            value => HudIdleFadeSettings.Enabled.Value = value));
        // The Slider helper takes min and max from the entry's AcceptableValueRange<float>, so the
        // delay and resting-opacity bounds live only in the config declarations.
        registry.Register("Idle Fade", Slider("zenririx.ui.idle-delay", "Idle delay",
            "Seconds without HUD activity before idle elements fade.", HudIdleFadeSettings.DelaySeconds), FadeHudWhenIdleId);
        registry.Register("Idle Fade", Slider("zenririx.ui.resting-opacity", "Resting opacity",
            "Opacity faded HUD elements rest at while idle.", HudIdleFadeSettings.RestingOpacity), FadeHudWhenIdleId);
        // The first four mode rows pass withMinimal false, so they list four options. Only the
        // chat row below adds a fifth, "Minimal".
        registry.Register("Idle Fade", IdleModeRow("zenririx.ui.vitals-idle", "Vitals",
            "Follow HUD fades with the HUD; Vanilla keeps the game's fade; Fade when idle rests at Resting opacity; Hide when idle hides them.",
            HudIdleFadeSettings.Vitals, withMinimal: false), FadeHudWhenIdleId);
        registry.Register("Idle Fade", IdleModeRow("zenririx.ui.hide-hotbar-when-idle", "Hotbar",
            "Follow HUD fades with the HUD; Vanilla keeps the game's fade; Fade when idle rests at Resting opacity; Hide when idle hides it.",
            HudIdleFadeSettings.Hotbar, withMinimal: false), FadeHudWhenIdleId);
        registry.Register("Idle Fade", IdleModeRow("zenririx.ui.compass-idle", "Compass",
            "Follow HUD fades with the HUD; Vanilla keeps the game's fade; Fade when idle rests at Resting opacity; Hide when idle hides it.",
            HudIdleFadeSettings.Compass, withMinimal: false), FadeHudWhenIdleId);
        registry.Register("Idle Fade", IdleModeRow("zenririx.ui.control-tips-idle", "Control tips",
            "Follow HUD fades with the HUD; Vanilla keeps the game's fade; Fade when idle rests at Resting opacity; Hide when idle hides them. Not while escaping.",
            HudIdleFadeSettings.ControlTips, withMinimal: false), FadeHudWhenIdleId);
        registry.Register("Idle Fade", StepsAside(IdleModeRow("zenririx.ui.chat-idle", "Chat",
            "Follow HUD fades with the HUD; Vanilla keeps the game's fade; Fade when idle rests at Chat idle opacity; Hide when idle hides it; Minimal: text only.",
            HudIdleFadeSettings.Chat, withMinimal: true), ModStepAsideHelp.ChatMinimal), FadeHudWhenIdleId);
        // Unlike the rows above, this slider has no FadeHudWhenIdleId parent. That matches its
        // description: the rest opacity also applies with the Hairline theme, not only with Fade
        // when idle.
        registry.Register("Idle Fade", StepsAside(Slider("zenririx.ui.chat-idle-opacity", "Chat idle opacity",
            "Opacity the chat rests at once it goes quiet, with Fade when idle or the Hairline theme; 0 hides it until the next message.", UiCoverageSettings.ChatIdleOpacity), ModStepAsideHelp.ChatIdleOpacity));
    }

    private static void RegisterHideHud(NativeSettingsRegistry registry)
    {
        registry.Register("Hide HUD", new HudSettingsToggle("zenririx.ui.hide-hud-at-stations", "At stations",
            "Hide the HUD while you use the ship terminal, CCTV station, ship turret, facility mainframe or the upgrades menu.",
            (bool)HudVisibilitySettings.HideHudAtStations.DefaultValue,
            () => HudVisibilitySettings.HideHudAtStations.Value,
            value => HudVisibilitySettings.HideHudAtStations.Value = value));
        registry.Register("Hide HUD", new HudSettingsToggle("zenririx.ui.hide-hud-transit-and-report", "During landing, takeoff and report",
            "Hide the HUD while the ship lands and takes off and while the end-of-round report shows; the moon's info card still shows.",
            (bool)HudVisibilitySettings.HideHudDuringTransitAndReport.DefaultValue,
            () => HudVisibilitySettings.HideHudDuringTransitAndReport.Value,
            value => HudVisibilitySettings.HideHudDuringTransitAndReport.Value = value));
        // HudHideKeyChoices turns the hotkey entry into the four pieces the dropdown needs: the
        // option names, the default index, a read delegate and a commit delegate.
        HudHideKeyChoices choices = new HudHideKeyChoices(HudVisibilitySettings.HideHudHotkey);
        registry.Register("Hide HUD", new HudSettingsDropdown("zenririx.ui.hide-hud-key", "Hide HUD key",
            "Hides the HUD for screenshots; press again to bring it back. Visor effects and other mods' own screens stay.",
            choices.Names, choices.DefaultIndex, choices.Read, choices.Commit));
    }

    private static void RegisterVisorAndDamage(NativeSettingsRegistry registry)
    {
        registry.Register("Visor and damage", new HudSettingsToggle("zenririx.ui.show-visor", "Show visor",
            "Show the helmet visor around your view. While off, every visor effect is off too.",
            (bool)VisorSettings.ShowVisor.DefaultValue,
            () => VisorSettings.ShowVisor.Value,
            value => VisorSettings.ShowVisor.Value = value));
        // One predicate is shared by the three visor-effect rows below. The danger and dropout
        // rows do not receive it.
        Func<bool> visorOn = NativeSettingsAvailability.VisorStagesAllowed;
        registry.Register("Visor and damage", Toggle("zenririx.ui.helmet-immersion", "Helmet immersion",
            "Curved glass, glare, helmet sway, hit jolt and the helmet's sounds. While off, rain, blood, cracks and fog sit on flat glass.",
            HelmetSettings.ImmersionEntry), "zenririx.ui.show-visor", visorOn);
        // This forms a dependency chain: glass depth hangs off helmet immersion, which in turn
        // hangs off show-visor. All three links also carry visorOn.
        registry.Register("Visor and damage", Slider("zenririx.ui.glass-depth", "Glass depth",
            "Depth of the curved visor glass: 0 is flat, and the helmet only trails your turns slightly as in the base game; 1 is the tuned look, 2 is bold.",
            HelmetSettings.GlassDepthEntry), "zenririx.ui.helmet-immersion", visorOn);
        // The last argument reads VisorFogSettings.VisorFog.Value on every call. It ties this row
        // to the config-file Visor Fog switch named in the description, which has no row of its
        // own.
        registry.Register("Visor and damage", Slider("zenririx.ui.visor-fog-strength", "Fog strength",
            "Scales visor steam, fog, breath and frost: 1 is the tuned look, 0 off, 2 double. Fog is off until [Visor FX] Visor Fog = true in the config file.",
            VisorFogSettings.FogStrength), "zenririx.ui.show-visor", visorOn, null, false, () => VisorFogSettings.VisorFog.Value);
        registry.Register("Visor and damage", Toggle(DangerFeedbackId, "Show danger effects",
            "Show the hit flash, hit-direction arc, low-health vignette and heartbeat; the config file's [Damage Feedback] section switches the last three.",
            DangerHudSettings.EnabledEntry));
        var threshold = DangerHudSettings.LowHealthThresholdEntry;
        AcceptableValueRange<int> thresholdRange = (AcceptableValueRange<int>)threshold.Description.AcceptableValues;
        // The int entry's range widens to float for the slider, and the step is 1. Written values
        // go through Math.Round with its default to-even rule, so 24.5 stores 24 and 25.5 stores
        // 26.
        registry.Register("Visor and damage", new HudSettingsSlider("zenririx.ui.low-health-threshold", "Low-health threshold",
            "Health below which the low-health vignette and the heartbeat begin.",
            thresholdRange.MinValue, thresholdRange.MaxValue, 1f,
            (int)threshold.DefaultValue,
            () => threshold.Value,
            value => threshold.Value = (int)Math.Round(value)), DangerFeedbackId);
        // This toggle registers with no parent or predicate, so it is independent of the visor and
        // danger rows above.
        registry.Register("Visor and damage", Toggle(InsanityHudDropoutId, "Insanity HUD dropout",
            "Flicker the HUD as insanity sets in, then hide it for a few seconds; longer when insanity returns or peaks. In every theme.",
            HudDropoutSettings.Enabled));
    }

    private static void RegisterScan(NativeSettingsRegistry registry)
    {
        // All four scan rows are wrapped in HairlineOnly, so the Scan page holds rows only for the
        // Hairline theme.
        registry.Register("Scan", HairlineOnly(Toggle("zenririx.ui.scan-sweep-reveal", "Reveal tags in a sweep",
            "Reveal scan tags nearest first behind a ring from the crosshair, with a counting total and a quota bar; off shows every tag at once.",
            ScanSettings.SweepReveal)));
        registry.Register("Scan", HairlineOnly(Toggle("zenririx.ui.scan-show-distance", "Show distance",
            "Show each scan tag's distance in meters; off shows the game's scan text only.",
            ScanSettings.ShowDistance)));
        registry.Register("Scan", HairlineOnly(Toggle("zenririx.ui.scan-threat-tags", "Mark creature tags",
            "Mark creature tags with red brackets and a pulse, reading UNKNOWN ENTITY until the creature is in the bestiary; off shows a plain tag.",
            ScanSettings.ThreatTags)));
        registry.Register("Scan", HairlineOnly(Toggle("zenririx.ui.scan-pin-on-hold", "Hold scan to pin scrap",
            "Hold the scan key to pin the most valuable visible item for 20 seconds, with an arrow on the screen edge while it is off screen.",
            ScanSettings.PinOnHold)));
    }

    // Folds which-mod-wins into the description each time it is read, so it refreshes when an owner turns on.
    private static T StepsAside<T>(T row, Func<string, string> help) where T : HudSettingsControl
    {
        // The description is captured once, here. Every later read of DescriptionSource passes
        // that same base text to help, so the wording about which mod wins is rebuilt on each read
        // while the base text stays fixed. It returns the same row so it can wrap a constructor
        // inline.
        string description = row.Description;
        row.DescriptionSource = () => help(description);
        return row;
    }

    private static HudSettingsToggle Toggle(string id, string label, string description, ConfigEntry<bool> entry)
    {
        // DefaultValue is unboxed to bool. The read and write lambdas capture the entry itself, so
        // the row always shows and sets its live Value.
        return new HudSettingsToggle(id, label, description, (bool)entry.DefaultValue, () => entry.Value, value => entry.Value = value);
    }

    private static HudSettingsSlider Slider(string id, string label, string description, ConfigEntry<float> entry)
    {
        // The same cast precondition as the Immersive light slider applies: the entry must declare
        // an AcceptableValueRange<float>. The step passed here is 0f, while the hand-built sliders
        // pass 0.05 or 1.
        AcceptableValueRange<float> range = (AcceptableValueRange<float>)entry.Description.AcceptableValues;
        return new HudSettingsSlider(id, label, description, range.MinValue, range.MaxValue, 0f,
            (float)entry.DefaultValue, () => entry.Value, value => entry.Value = value);
    }

    private static HudSettingsToggle HairlineOnly(HudSettingsToggle row)
    {
        // Replaces any VisibleForThemes the row already had with Hairline alone, then returns the
        // row for inline use.
        row.VisibleForThemes = new[] { HudTheme.Hairline };
        return row;
    }

    private static int OptionIndex(string[] options, string value)
    {
        // Array.FindIndex returns -1 on no match, and Math.Max turns that into 0. With options
        // Vanilla, Always, Hidden: "always" gives 1, while "Unknown" or null gives 0.
        return Math.Max(0, Array.FindIndex(options, option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase)));
    }

    private static int PresetIndex(HudColorPreset preset)
    {
        // Array.IndexOf gives -1 for a preset outside PresetOrder, and Math.Max turns that into 0,
        // which is VanillaUi.
        return Math.Max(0, Array.IndexOf(PresetOrder, preset));
    }

    private static HudColorPreset PresetAt(int index)
    {
        // There is no bounds check, so index must be in 0..4, the positions the preset dropdown
        // offers.
        return PresetOrder[index];
    }

    private static HudSettingsDropdown ThemeRow(IReadOnlyList<HudTheme> themes, NativeSettingsRegistry registry)
    {
        // The option list is built from whichever themes the registry passes in, so its length and
        // order follow that list rather than the HudTheme enum. Labels come from
        // HudThemePackages.DisplayName.
        string[] names = new string[themes.Count];
        for (int i = 0; i < names.Length; i++) names[i] = HudThemePackages.DisplayName(themes[i]);
        // If the configured default theme is not in the list, the fallback is position 0.
        int fallback = Math.Max(0, NativeSettingsRegistry.IndexOfTheme(themes, (HudTheme)UiTheme.HudThemeSetting.DefaultValue));
        return StepsAside(new HudSettingsDropdown("zenririx.ui.hud-theme", "Theme",
            "Vanilla keeps the game's HUD; Hairline is a new HUD design; Immersive puts chat, health, stamina, clock, compass, hotbar and tips on your visor.",
            names, fallback, () =>
            {
                // A stored theme that is not in the passed list, for example one whose package is
                // unavailable, shows as the fallback rather than as an invalid index. The commit
                // writes themes[value], so the stored value is always one of the offered themes.
                int index = NativeSettingsRegistry.IndexOfTheme(themes, UiTheme.HudThemeSetting.Value);
                return index < 0 ? fallback : index;
            }, value => UiTheme.HudThemeSetting.Value = themes[value]), text => ModStepAsideHelp.Theme(text, registry));
    }

    private static HudSettingsDropdown IdleModeRow(string id, string label, string description,
        ConfigEntry<HudIdleMode> entry, bool withMinimal)
    {
        // This builds 4 options, or 5 when withMinimal is true, so last is 3 or 4. Writes cast the
        // dropdown position straight to HudIdleMode, which means the enum's values must follow
        // this option order.
        var options = new List<string> { "Follow HUD", "Vanilla", "Fade when idle", "Hide when idle" };
        if (withMinimal) options.Add("Minimal");
        int last = options.Count - 1;
        // For rows without a Minimal option, a stored Minimal maps to 1 ("Vanilla"), and any other
        // value above last clamps to last. For example, with four options, a stored 4 that is not
        // Minimal shows as 3, "Hide when idle".
        Func<int, int> index = mode => Math.Min(mode == (int)HudIdleMode.Minimal && !withMinimal ? 1 : mode, last);
        return new HudSettingsDropdown(id, label, description, options.ToArray(),
            index((int)(HudIdleMode)entry.DefaultValue), () => index((int)entry.Value),
            value => entry.Value = (HudIdleMode)value);
    }

    private static HudSettingsDropdown CompassRow()
    {
        // Compass visibility is stored as a string. Reads go through OptionIndex, so a different
        // case or an unknown value shows as "Vanilla", and writes store modes[value], so the saved
        // text is always one of these three spellings.
        string[] modes = { "Vanilla", "Always", "Hidden" };
        return new HudSettingsDropdown("zenririx.ui.compass", "Compass",
            "Vanilla keeps the game's compass, shown on a scan then fading; Always keeps the game's compass from fading under Hairline; Hidden removes it.",
            modes, OptionIndex(modes, (string)UiCoverageSettings.CompassVisibility.DefaultValue),
            () => OptionIndex(modes, UiCoverageSettings.CompassVisibility.Value),
            value => UiCoverageSettings.CompassVisibility.Value = modes[value]);
    }
}
