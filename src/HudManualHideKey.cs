using System;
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

internal static class HudManualHideKey
{
    private static GameObject _selected;
    private static bool _selectedIsTextField;

    /// <summary>
    ///   Whether a Key was pressed this frame. True only on the frame of
    ///   the press.
    /// </summary>
    internal static bool Pressed(Key key)
    {
        if (key == Key.None)
        {
            return false;
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard is null)
        {
            return false;
        }

        // The keyboard indexer reads the key list at key minus one and throws outside it. Checking
        // first makes an out-of-range key read as not pressed.
        int index = (int)key - 1;
        if (index < 0 || index >= keyboard.allKeys.Count)
        {
            return false;
        }

        KeyControl control = keyboard[key];
        // Holding the key does not toggle again on later frames.
        return control is not null && control.wasPressedThisFrame;
    }

    /// <summary>
    ///   Read every manual-hide gate input for this frame. That is the configured
    ///   key, the Alt/Ctrl/Shift modifiers, the scene and player state, and the
    ///   busy state: chat, terminal, quick menu, a special menu, and a selected
    ///   text field. `busyLastTick` is carried over from the previous tick.
    /// </summary>
    internal static HudManualHideInput Read(Key key, bool busyLastTick)
    {
        bool pressed = Pressed(key);
        PlayerControllerB player = LocalPlayer();
        QuickMenuManager qm = player == null ? null : player.quickMenuManager;
        return new HudManualHideInput
        {
            Key = key,
            KeyPressed = pressed,
            ModifierHeld = pressed && ModifierHeld(),
            HudPresent = HUDManager.Instance != null,
            RoundPresent = StartOfRound.Instance != null,
            PlayerPresent = player != null,
            PlayerDead = player != null && player.isPlayerDead,
            TypingChat = player != null && player.isTypingChat,
            InTerminal = player != null && player.inTerminalMenu,
            QuickMenuOpen = qm != null && qm.isMenuOpen,
            InSpecialMenu = player != null && player.inSpecialMenu,
            TextFieldSelected = TextFieldSelected(),
            BusyLastTick = busyLastTick,
        };
    }

    /// <summary>
    ///   The local player controller, or null while there is no network manager.
    /// </summary>
    internal static PlayerControllerB LocalPlayer()
    {
        GameNetworkManager gameNetwork = GameNetworkManager.Instance;
        return gameNetwork == null ? null : gameNetwork.localPlayerController;
    }

    /// <summary>
    ///   Whether Alt, Ctrl or Shift is held on either side.
    /// </summary>
    private static bool ModifierHeld()
    {
        Keyboard keyboard = Keyboard.current;
        return keyboard is not null
            && (keyboard.leftAltKey.isPressed
                || keyboard.rightAltKey.isPressed
                || keyboard.leftCtrlKey.isPressed
                || keyboard.rightCtrlKey.isPressed
                || keyboard.leftShiftKey.isPressed
                || keyboard.rightShiftKey.isPressed);
    }

    /// <summary>
    ///   Whether a text-entry field holds focus. That means a TMP_InputField or
    ///   a UGUI InputField on the EventSystem's selected object or its direct
    ///   parent. The answer is cached per selection.
    /// </summary>
    private static bool TextFieldSelected()
    {
        EventSystem eventSystem = EventSystem.current;
        GameObject current = eventSystem == null ? null : eventSystem.currentSelectedGameObject;
        if (current == null)
        {
            // Forgetting the selection means reselecting the same object computes the answer
            // again.
            _selected = null;
            return false;
        }

        // The cache is keyed by object identity. A field component added to the same selection is
        // not seen until the selection changes.
        if (!ReferenceEquals(current, _selected))
        {
            _selected = current;
            Transform parent = current.transform.parent;
            // && binds tighter than ||, so the parent is checked only when the selection itself is
            // no field. Grandparents are never checked.
            _selectedIsTextField = IsTextField(current) || parent != null && IsTextField(parent.gameObject);
        }

        return _selectedIsTextField;
    }

    private static bool IsTextField(GameObject node)
    {
        return node.GetComponent<TMP_InputField>() != null || node.GetComponent<InputField>() != null;
    }
}
