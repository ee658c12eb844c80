/*
 * Reports whether a companion mod's meter is switched on, and supplies the local player's insanity
 * as a 0..1 fill for a vitals panel. Refresh asks the injected pluginLoaded delegate whether that
 * mod is present. On the first detection it binds once, by reflection through findType, to a
 * public static ConfigEntry<bool> property, and from then on it reads that entry's live Value.
 * TryRead works from the player given to SetPlayer and reports nothing until one is set. A failed
 * bind is warned about once, and the meter is then treated as enabled.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX;

/// <summary>Mirrors InsanityDisplay's live "Meter enabled" setting for the Hairline vitals panel.</summary>
internal sealed class InsanityMeterReader : IHudMeterReader
{
    internal const string ConfigHandlerTypeName = "LC_InsanityDisplay.Plugin.ConfigHandler";
    internal const string ModEnabledMember = "ModEnabled";

    private readonly Func<bool> _pluginLoaded;
    private readonly Func<string, Type> _findType;
    private readonly Action<string> _warn;
    /// <summary>
    /// Set before binding, so a failing bind is attempted and warned about only once per reader
    /// instead of on every Refresh.
    /// </summary>
    private bool _bindAttempted;
    private ConfigEntry<bool> _modEnabled;
    private bool _available;
    private PlayerControllerB _player;

    internal InsanityMeterReader(Func<bool> pluginLoaded, Func<string, Type> findType, Action<string> warn)
    {
        _pluginLoaded = pluginLoaded;
        _findType = findType;
        _warn = warn;
    }

    internal static InsanityMeterReader Shared { get; set; }

    public bool Available => _available;

    internal void Refresh()
    {
        bool detected;
        // A throwing probe counts as the mod being absent rather than escaping Refresh.
        try { detected = _pluginLoaded(); }
        catch (Exception) { detected = false; }

        if (!detected)
        {
            _available = false;
            return;
        }

        if (!_bindAttempted) Bind();

        // With no bound entry, for example after a failed bind, availability falls back to true,
        // which matches the wording of the warning in Bind.
        _available = _modEnabled == null || _modEnabled.Value;
    }

    internal void SetPlayer(PlayerControllerB player) => _player = player;

    public bool TryRead(out float fill)
    {
        var player = _player;
        if (player == null) { fill = 0.0f; return false; }
        fill = Share(player);
        return true;
    }

    /// <summary>
    /// Example: insanityLevel 30 with maxInsanityLevel 50 gives 0.6. Values above the max clamp to
    /// 1, and a zero or negative max returns 0 instead of dividing.
    /// </summary>
    internal static float Share(PlayerControllerB player) =>
        player.maxInsanityLevel > 0.0f
            ? Mathf.Clamp01(player.insanityLevel / player.maxInsanityLevel)
            : 0.0f;

    private void Bind()
    {
        _bindAttempted = true;
        string problem;
        try { problem = BindModEnabled(); }
        catch (Exception error)
        {
            problem = "reading " + ConfigHandlerTypeName + "." + ModEnabledMember + " failed ("
                + error.GetType().Name + ": " + error.Message + ")";
        }

        if (problem != null)
            _warn?.Invoke("InsanityDisplay: " + problem + "; the Hairline vitals show its bar as if 'Meter enabled' were on.");
    }

    /// <summary>The owning mod's live configuration entry, or why it cannot be bound.</summary>
    private string BindModEnabled()
    {
        var type = _findType(ConfigHandlerTypeName);
        if (type == null) return ConfigHandlerTypeName + " not found";

        var property = type.GetProperty(ModEnabledMember, BindingFlags.Public | BindingFlags.Static);
        // The property must be exactly ConfigEntry<bool> and have a public getter; any other shape
        // is reported as not found.
        if (property == null
            || property.PropertyType != typeof(ConfigEntry<bool>)
            || property.GetGetMethod() == null)
            return "ConfigHandler." + ModEnabledMember + " not found";

        if (property.GetValue(null) is not ConfigEntry<bool> entry)
            return "ConfigHandler." + ModEnabledMember + " is not bound";

        _modEnabled = entry;
        return null;
    }
}
