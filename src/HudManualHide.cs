using System.Reflection.Emit;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
///   Manual HUD hide: one key toggles every HUD surface off until it is pressed
///   again. The gate yields while the player is busy or dead.
/// </summary>
internal static class HudManualHide
{
    /// <summary>
    ///   Whether this iteration's key press may toggle the hide. The key must be
    ///   bound and pressed with no modifier held, the scene must be live with a
    ///   living player, and the player must not be busy now or in the last tick.
    /// </summary>
    internal static bool Allows(in HudManualHideInput input)
    {
        // BusyLastTick also rejects a press on the first tick after the player stops being busy.
        return input.Key != Key.None
            && input.KeyPressed
            && !input.ModifierHeld
            && input.HudPresent
            && input.RoundPresent
            && input.PlayerPresent
            && !input.PlayerDead
            && !Busy(in input)
            && !input.BusyLastTick;
    }

    /// <summary>
    ///   Chat, terminal, quick menu, a special menu, or a selected text field.
    /// </summary>
    internal static bool Busy(in HudManualHideInput input)
    {
        return input.TypingChat
            || input.InTerminal
            || input.QuickMenuOpen
            || input.InSpecialMenu
            || input.TextFieldSelected;
    }

    /// <summary>
    ///   The hold's transition for this iteration.
    /// </summary>
    internal static HudManualHideStep Step(bool on, in HudManualHideInput input)
    {
        // Losing the scene or the player ends the hold before the key is considered, so a press
        // cannot keep the HUD hidden then.
        if (on && (!input.HudPresent || input.HudReplaced || !input.RoundPresent || input.PlayerDead))
        {
            return HudManualHideStep.Release;
        }

        // Clearing the binding while hidden turns the hide off, so the HUD cannot stay hidden with
        // no key to restore it.
        if (on && input.Key == Key.None)
        {
            return HudManualHideStep.TurnOff;
        }

        if (Allows(in input))
        {
            return on ? HudManualHideStep.TurnOff : HudManualHideStep.TurnOn;
        }

        return on ? HudManualHideStep.Keep : HudManualHideStep.None;
    }

    /// <summary>
    ///   A kill releases the hold only when it is the local player's own death.
    /// </summary>
    internal static bool KillReleases(bool on, bool killedIsLocal, bool killedIsDead)
    {
        return on && killedIsLocal && killedIsDead;
    }

    /// <summary>
    ///   The reason the gameplay UI is hidden, the manual hide first.
    /// </summary>
    internal static GameplayUiHideReason GateReason(bool manualHide, bool shipTransit, bool insanityDropout = false)
    {
        // The manual hide outranks the insanity dropout, and the dropout outranks ship transit.
        if (manualHide)
        {
            return GameplayUiHideReason.ManualHide;
        }

        if (insanityDropout)
        {
            return GameplayUiHideReason.InsanityDropout;
        }

        return shipTransit ? GameplayUiHideReason.ShipTransit : GameplayUiHideReason.None;
    }
}
