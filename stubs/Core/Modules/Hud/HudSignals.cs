// Stand-in for the core mod's HUD signals in ZENRIRIXCore.Modules.Hud: shared flags that one mod publishes and
// others read or follow (Changed fires only when a value moves). Set on TerminalUseSignal and TurretFocusSignal
// is the side the core's own terminal and turret modules publish through; the Host plays them.
using System;
using UnityEngine;

namespace ZENRIRIXCore.Modules.Hud
{
    /// <summary>Whether the HUD hides at stations (terminal, turret focus), as the UI mod's setting says.</summary>
    public static class StationHudHideSignal
    {
        public static bool HideAtStations { get; private set; }
        public static event Action<bool> Changed;

        public static void Set(bool hide)
        {
            if (HideAtStations == hide) return;
            HideAtStations = hide;
            CoreEvents.Raise(Changed, hide, nameof(StationHudHideSignal));
        }

        public static void Reset() => Set(false);
    }

    /// <summary>Whether the HUD hides during landing, takeoff and the report, as the UI mod's setting says.</summary>
    public static class TransitAndReportHudHideSignal
    {
        public static bool HideDuringTransitAndReport { get; private set; }
        public static event Action<bool> Changed;

        public static void Set(bool hide)
        {
            if (HideDuringTransitAndReport == hide) return;
            HideDuringTransitAndReport = hide;
            CoreEvents.Raise(Changed, hide, nameof(TransitAndReportHudHideSignal));
        }

        public static void Reset() => Set(false);
    }

    /// <summary>Whether the local player is using the ship's terminal.</summary>
    public static class TerminalUseSignal
    {
        public static bool IsTerminalInUse { get; private set; }
        public static event Action<bool> Changed;

        public static void Set(bool inUse)
        {
            if (IsTerminalInUse == inUse) return;
            IsTerminalInUse = inUse;
            CoreEvents.Raise(Changed, inUse, nameof(TerminalUseSignal));
        }

        public static void Reset() => Set(false);
    }

    /// <summary>Whether the local player is focused on a turret.</summary>
    public static class TurretFocusSignal
    {
        public static bool IsFocused { get; private set; }
        public static event Action<bool> Changed;

        public static void Set(bool focused)
        {
            if (IsFocused == focused) return;
            IsFocused = focused;
            CoreEvents.Raise(Changed, focused, nameof(TurretFocusSignal));
        }

        public static void Reset() => Set(false);
    }

    /// <summary>
    /// Whether the gameplay UI shows, twice: with the pause menu respected, and regardless of it. A live
    /// probe installed by the publisher answers reads; without one the last published value does.
    /// </summary>
    public static class GameplayUiVisibilitySignal
    {
        static bool s_visible = true, s_visibleUnderPauseMenu = true;
        static Func<bool> s_probe, s_underPauseMenuProbe;

        public static event Action<bool> Changed;
        public static event Action<bool> UnderPauseMenuChanged;

        public static bool IsVisible => Read(s_probe, s_visible);
        public static bool IsVisibleUnderPauseMenu => Read(s_underPauseMenuProbe, s_visibleUnderPauseMenu);

        public static void InstallLiveProbe(Func<bool> probe) => s_probe = probe;
        public static void InstallUnderPauseMenuLiveProbe(Func<bool> probe) => s_underPauseMenuProbe = probe;

        public static void Set(bool visible)
        {
            if (s_visible == visible) return;
            s_visible = visible;
            CoreEvents.Raise(Changed, visible, nameof(GameplayUiVisibilitySignal));
        }

        public static void SetUnderPauseMenu(bool visible)
        {
            if (s_visibleUnderPauseMenu == visible) return;
            s_visibleUnderPauseMenu = visible;
            CoreEvents.Raise(UnderPauseMenuChanged, visible, nameof(GameplayUiVisibilitySignal));
        }

        /// <summary>Drops the probes and publishes visible again.</summary>
        public static void Reset()
        {
            s_probe = null;
            s_underPauseMenuProbe = null;
            Set(true);
            SetUnderPauseMenu(true);
        }

        // A probe that throws answers with the last published value.
        static bool Read(Func<bool> probe, bool published)
        {
            if (probe == null) return published;
            try { return probe(); }
            catch (Exception) { return published; }
        }
    }

    /// <summary>The gameplay HUD's motion: its current offset and a pulse when its layout changes.</summary>
    public static class GameplayHudMotionSignal
    {
        public static Vector2 Offset { get; private set; }
        public static event Action LayoutChanged;

        public static void PublishOffset(Vector2 offset) => Offset = offset;

        public static void PublishLayoutChanged() => CoreEvents.Raise(LayoutChanged, nameof(GameplayHudMotionSignal));

        public static void Reset() => Offset = Vector2.zero;
    }
}
