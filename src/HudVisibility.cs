/*
 * Types for HUD visibility: idle modes, the input snapshot for the manual hide key, the steps that
 * input can produce, and the ship transit phases.
 */
using UnityEngine.InputSystem;

namespace SYVADEX;

internal enum HudIdleMode
{
    Follow,
    Never,
    Fade,
    Hide,
    Minimal
}

/// <summary>
/// A per-tick snapshot. The key, its press and the modifier are read together with every condition
/// that can block a toggle, such as chat, terminal or menus.
/// </summary>
internal struct HudManualHideInput
{
    internal Key Key;
    internal bool KeyPressed;
    internal bool ModifierHeld;
    internal bool HudPresent;
    internal bool HudReplaced;
    internal bool RoundPresent;
    internal bool PlayerPresent;
    internal bool PlayerDead;
    internal bool TypingChat;
    internal bool InTerminal;
    internal bool QuickMenuOpen;
    internal bool InSpecialMenu;
    internal bool TextFieldSelected;
    /// <summary>
    /// Records whether the previous tick was busy, so one tick's result can depend on the one
    /// before.
    /// </summary>
    internal bool BusyLastTick;
}

/// <summary>
/// Results of one manual-hide evaluation: none, keep the current hold, turn it on, turn it off, or
/// release it.
/// </summary>
internal enum HudManualHideStep
{
    None,
    Keep,
    TurnOn,
    TurnOff,
    Release
}

internal enum HudShipTransitPhase
{
    None,
    Landing,
    Takeoff
}
