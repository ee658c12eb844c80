using System;
using BepInEx.Configuration;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// The Control Tips setting: Vanilla keeps the tips, Never hides them and Always keeps them
/// from fading.
/// </summary>
internal static class ControlTipsVisibility
{
    internal const string ConfigSection = "Elements";
    internal const string Description = "Vanilla keeps the game's control tips; Never hides them, an escape prompt aside; Always keeps them from fading, as does an escape prompt.";

    internal static ConfigEntry<ControlTipsMode> Mode { get; private set; }
    internal static event Action SettingsChanged;

    /// <summary>Unknowns read as Vanilla at the point of effect.</summary>
    internal static ControlTipsMode Current
        {
            // Values outside the three known modes, as read from the config file, fall back to
            // Vanilla.
            get { var mode = (ControlTipsMode)(Mode?.Value ?? ControlTipsMode.Vanilla);
            return mode == ControlTipsMode.Never || mode == ControlTipsMode.Always
                ? mode
                : ControlTipsMode.Vanilla; }
        }

    /// <summary>Never yields to a critical prompt, so an escape hint is never hidden.</summary>
    internal static bool HidesTips
        => Current == ControlTipsMode.Never && !HudCriticalPrompt.Active;

    /// <summary>Always pins idle fade and Hide off; escape tips pin the whole block until cleared.</summary>
    internal static bool Pinned
        => Current == ControlTipsMode.Always || HudCriticalPrompt.Active;

    internal static void BindConfig(ConfigFile config)
    {
        // Binds only once; later calls are no-ops even with a different ConfigFile.
        if (Mode != null || config == null) return;
        Mode = config.Bind(
            ConfigSection,
            "Control Tips",
            ControlTipsMode.Vanilla,
            Description);
        // Setting changes are forwarded so ControlTipsNeverHold resyncs without polling.
        Mode.SettingChanged += OnSettingChanged;
    }

    private static void OnSettingChanged(object sender, EventArgs args) => SettingsChanged?.Invoke();
}
