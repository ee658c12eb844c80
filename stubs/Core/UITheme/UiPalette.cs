// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme colour presets and palettes: HudColorPreset
// (what the UI mod's "Color Theme" setting names), HudColorPresets, UiColorTheme and the UiPalette of colours
// each theme paints its roles with.
using System;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    /// <summary>The colour presets; VanillaUi keeps the game's colours and tints nothing.</summary>
    public enum HudColorPreset
    {
        VanillaUi,
        ClassicGreen,
        BlueAnalysis,
        SignalGreen,
        MintHud,
    }

    public static class HudColorPresets
    {
        /// <summary>An undefined value reads as VanillaUi.</summary>
        public static HudColorPreset Normalize(HudColorPreset preset) =>
            Enum.IsDefined(typeof(HudColorPreset), preset) ? preset : HudColorPreset.VanillaUi;
    }

    public enum UiColorTheme
    {
        Vanilla,
        Green,
        Blue,
        Signal,
        Mint,
    }

    /// <summary>The colours of one theme, by role, derived from its accent and secondary hue.</summary>
    public readonly struct UiPalette
    {
        public readonly Color Accent, Dim, Faint, Panel, Backplate, Border, White, Muted, Warning, Danger, Secondary, Ink;

        UiPalette(Color accent, Color secondary)
        {
            Accent = accent;
            Secondary = secondary;
            Dim = WithAlpha(accent * 0.75f, 0.85f);
            Faint = WithAlpha(accent, 0.25f);
            Border = WithAlpha(accent, 0.5f);
            Ink = Color.Lerp(accent, Color.white, 0.2f);
            White = Color.Lerp(Color.white, accent, 0.1f);
            Muted = new Color(0.6f, 0.6f, 0.6f, 0.9f);
            Panel = new Color(accent.r * 0.08f, accent.g * 0.08f, accent.b * 0.08f, 0.85f);
            Backplate = new Color(0f, 0f, 0f, 0.6f);
            Warning = new Color(1f, 0.78f, 0.2f);
            Danger = new Color(1f, 0.25f, 0.2f);
        }

        public string AccentHex => Hex(Accent);
        public string DimHex => Hex(Dim);
        public string WhiteHex => Hex(White);

        public static UiPalette For(UiColorTheme theme) => theme switch
        {
            UiColorTheme.Green => new UiPalette(new Color(0.3f, 1f, 0.4f), new Color(0.7f, 1f, 0.3f)),
            UiColorTheme.Blue => new UiPalette(new Color(0.35f, 0.7f, 1f), new Color(0.6f, 0.9f, 1f)),
            UiColorTheme.Signal => new UiPalette(new Color(0.75f, 1f, 0.15f), new Color(1f, 0.9f, 0.3f)),
            UiColorTheme.Mint => new UiPalette(new Color(0.45f, 1f, 0.8f), new Color(0.7f, 1f, 0.9f)),
            _ => new UiPalette(new Color(1f, 0.45f, 0.12f), new Color(1f, 0.7f, 0.3f)),
        };

        public static Color WithAlpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

        /// <summary>"#RRGGBB" for rich-text colour tags.</summary>
        static string Hex(Color c)
        {
            Color32 b = c;
            return $"#{b.r:X2}{b.g:X2}{b.b:X2}";
        }
    }
}
