/*
 * Supplies HUD styling values: two size constants, colour properties that read the shared UiTheme
 * on every access, and an alpha helper. It also decides whether the centre mark should be drawn.
 * Because nothing is cached, a change to the theme shows up the next time a colour is read.
 */
using System;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class SyvaDexStyle
    {
        internal const float ControlTextSize = 24f;
        internal const float FrameInset = 4f;
        internal static Color Accent { get { return UiTheme.Accent; } }
        internal static Color Dim { get { return UiTheme.Dim; } }
        internal static Color Faint { get { return UiTheme.Faint; } }
        internal static Color Panel { get { return UiTheme.Panel; } }
        internal static Color White { get { return UiTheme.White; } }
        internal static Color Muted { get { return UiTheme.Muted; } }
        internal static Color Warning { get { return UiTheme.Warning; } }
        internal static Color Danger { get { return UiTheme.Danger; } }
        /// <summary>
        /// Returns the same theme colour as Accent.
        /// </summary>
        internal static Color CurrentAccentColor { get { return UiTheme.Accent; } }

        /// <summary>
        /// Color is a struct, so only this copy is changed and the caller's colour stays as it was;
        /// for example, WithAlpha(White, 0.5f) gives the theme white at half opacity.
        /// </summary>
        internal static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }

    internal static class CentreMark
    {
        internal const float Alpha = 0.78f;

        /// <summary>
        /// True only when the crosshair setting is on, no weapon or cursor icon is showing, and the
        /// gate is open. The gate is checked last, so it is consulted only after the cheaper checks
        /// pass, and it is passed on by read-only reference rather than copied.
        /// </summary>
        internal static bool Requested<TSource>(in TSource gate, bool weaponShown, bool cursorIconShowing)
            where TSource : struct, IReticleGateSource
        {
            return ReticleSettings.ShowCrosshair && !weaponShown && !cursorIconShowing && ReticleGate.Open(in gate);
        }
    }
}
