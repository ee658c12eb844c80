/*
 * Decides whether the reticle may show and holds its config switches. ReticleGate.Open passes only
 * when the UI is visible, the player is owned, controlled, local and alive, and no menu, chat
 * input, terminal or special menu is active. ReticleGateInput is one ready-made set of those
 * flags. ReticleSettings binds three BepInEx entries and, until BindConfig runs, reports the same
 * defaults those entries declare.
 */
namespace SYVADEX;

internal readonly struct ReticleGateInput : IReticleGateSource
{
    public bool UiVisible { get; }
    public bool Owner { get; }
    public bool Controlled { get; }
    public bool Local { get; }
    public bool Dead { get; }
    public bool MenuOpen { get; }
    public bool TypingChat { get; }
    public bool InTerminalMenu { get; }
    public bool InSpecialMenu { get; }

    internal ReticleGateInput(bool uiVisible, bool owner, bool controlled, bool local, bool dead,
        bool menuOpen, bool typingChat, bool inTerminalMenu, bool inSpecialMenu)
    {
        UiVisible = uiVisible;
        Owner = owner;
        Controlled = controlled;
        Local = local;
        Dead = dead;
        MenuOpen = menuOpen;
        TypingChat = typingChat;
        InTerminalMenu = inTerminalMenu;
        InSpecialMenu = inSpecialMenu;
    }
}

internal static class ReticleGate
{
    /// <summary>
    /// The struct constraint lets callers pass any flag source by reference without boxing it.
    /// </summary>
    internal static bool Open<TSource>(in TSource source) where TSource : struct, IReticleGateSource =>
        source.UiVisible && source.Owner && source.Controlled && source.Local && !source.Dead
        && !source.MenuOpen && !source.TypingChat && !source.InTerminalMenu && !source.InSpecialMenu;
}

internal static class ReticleSettings
{
    /// <summary>
    /// All three entries are stored under this section name.
    /// </summary>
    internal const string ConfigSection = "Elements";

    private static global::BepInEx.Configuration.ConfigEntry<bool> _interactionReticleEnabled;
    private static global::BepInEx.Configuration.ConfigEntry<bool> _showCrosshair;
    private static global::BepInEx.Configuration.ConfigEntry<VanillaCursorIconMode> _cursorIconMode;

    /// <summary>
    /// Before binding, the null entries read as true, false and Hide.
    /// </summary>
    internal static bool InteractionReticleEnabled => _interactionReticleEnabled?.Value ?? true;
    internal static bool ShowCrosshair => _showCrosshair?.Value ?? false;
    internal static VanillaCursorIconMode CursorIconMode =>
        _cursorIconMode?.Value ?? VanillaCursorIconMode.Hide;

    /// <summary>
    /// These return the raw entries, which stay null until BindConfig has run.
    /// </summary>
    internal static global::BepInEx.Configuration.ConfigEntry<bool> ShowCrosshairEntry => _showCrosshair;
    internal static global::BepInEx.Configuration.ConfigEntry<VanillaCursorIconMode> CursorIconEntry => _cursorIconMode;

    /// <summary>
    /// The getters reflect the user's config only after this runs. Calling it again replaces the
    /// three fields with whatever the given file returns.
    /// </summary>
    internal static void BindConfig(global::BepInEx.Configuration.ConfigFile config)
    {
        _interactionReticleEnabled = config.Bind(
            ConfigSection,
            "Interaction Reticle",
            defaultValue: true,
            "Show SYVADEX's center cue while holding a weapon that draws a crosshair and targeting a " +
            "pickup or interactable. Requires a weapon provider such as Better Armory; without one the " +
            "vanilla interaction icon is left untouched.");
        _showCrosshair = config.Bind(
            ConfigSection,
            "Show Crosshair",
            defaultValue: false,
            "Show a small crosshair at the centre of the screen whenever the HUD shows, in every theme. " +
            "A held weapon's crosshair replaces it, and the interaction icon replaces it while you look " +
            "at something you can use. It does not fade when the HUD is idle.");
        _cursorIconMode = config.Bind(
            ConfigSection,
            "Vanilla Cursor Icon",
            defaultValue: VanillaCursorIconMode.Hide,
            "How the game's center interaction icon coexists with SYVADEX's reticle: Hide turns it off, " +
            "Fade fades it out, Show keeps it.");
    }
}
