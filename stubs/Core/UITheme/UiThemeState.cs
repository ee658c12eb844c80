// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme.UiThemeState and UiThemeCommands: the colour
// preset and HUD theme the UI mod publishes, what is drawn from them, and the command handler slots the core
// hands preset commands to.
using System;
using ZENRIRIXCore;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public static class UiThemeState
    {
        static HudColorPreset s_preset = HudColorPreset.VanillaUi;

        /// <summary>Raised with the published preset when it moves, and when the drawn theme changes what applies.</summary>
        public static event Action<HudColorPreset> ThemeChanged;

        /// <summary>Raised with the drawn HUD theme when it changes.</summary>
        public static event Action<HudTheme> SkinChanged;

        public static HudTheme RequestedHudTheme { get; private set; } = HudTheme.Vanilla;

        /// <summary>The theme drawn: the requested one while its package can draw, otherwise Vanilla.</summary>
        public static HudTheme CurrentHudTheme => HudThemePackages.Active?.Theme ?? HudTheme.Vanilla;

        /// <summary>Colour presets apply only while Vanilla is drawn; the other themes bring their own colours.</summary>
        public static bool PresetApplies => CurrentHudTheme == HudTheme.Vanilla;

        /// <summary>The palette in effect: the published preset's while presets apply, otherwise Vanilla's.</summary>
        public static UiPalette Palette => UiPalette.For(ThemeForPreset(PresetApplies ? s_preset : HudColorPreset.VanillaUi));

        public static UiColorTheme ThemeForPreset(HudColorPreset preset) => HudColorPresets.Normalize(preset) switch
        {
            HudColorPreset.ClassicGreen => UiColorTheme.Green,
            HudColorPreset.BlueAnalysis => UiColorTheme.Blue,
            HudColorPreset.SignalGreen => UiColorTheme.Signal,
            HudColorPreset.MintHud => UiColorTheme.Mint,
            _ => UiColorTheme.Vanilla,
        };

        public static void Publish(HudColorPreset preset)
        {
            preset = HudColorPresets.Normalize(preset);
            if (preset == s_preset) return;
            s_preset = preset;
            CoreEvents.Raise(ThemeChanged, preset, "UiThemeState.ThemeChanged");
        }

        public static void PublishHudTheme(HudTheme theme)
        {
            theme = HudThemes.Normalize(theme);
            if (theme == RequestedHudTheme) return;
            RequestedHudTheme = theme;
            HudThemePackages.RaiseChanged();
        }

        internal static void RaiseSkinChanged(HudTheme drawn)
        {
            CoreEvents.Raise(SkinChanged, drawn, "UiThemeState.SkinChanged");
            CoreEvents.Raise(ThemeChanged, s_preset, "UiThemeState.ThemeChanged");
        }
    }

    /// <summary>Where the core sends colour-preset commands from other mods: the UI mod fills these slots.</summary>
    public static class UiThemeCommands
    {
        public static Func<bool> HasPreviewProbe;
        public static Func<bool> GlobalUiOverhaulEnabledProbe;
        public static Action<HudColorPreset> PreviewPresetHandler;
        public static Action CommitPreviewHandler;
        public static Action RevertPreviewHandler;
        public static Action<HudColorPreset> CommitPresetHandler;
        public static Action RefreshHandler;
    }
}
