/*
 * Public reticle shapes, the combat reticle provider contract, and the gate, drawer and host
 * interfaces the reticle theme uses.
 */
using GameNetcodeStuff;

namespace SYVADEX;

public enum ReticleShape
{
    None,
    Pistol,
    Rifle,
    Marksman,
    Shotgun,
    Stream,
    Projectile,
    Pickup,
    Interactable,
    DisabledInteractable
}

public enum VanillaCursorIconMode
{
    Hide,
    Fade,
    Show
}

/// <summary>
/// Public contract: for a given player it resolves the weapon shape and radius, and it exposes
/// firing state and the reticle feature toggles.
/// </summary>
public interface ICombatReticleProvider
{
    ReticleShape ResolveWeaponShape(PlayerControllerB player);
    float ResolveWeaponRadius(PlayerControllerB player);
    /// <summary>
    /// Time of the latest committed local shot.
    /// </summary>
    float LatestCommittedLocalShotTime { get; }
    bool ContinuousStreamActive { get; }
    bool FirePulseEnabled { get; }
    bool InteractionReticleEnabled { get; }
    VanillaCursorIconMode VanillaCursorIconMode { get; }
    bool HitMarkerEnabled { get; }
    bool HitSoundEnabled { get; }
}

/// <summary>
/// Each flag is one condition the reticle's visibility gate checks.
/// </summary>
internal interface IReticleGateSource
{
    bool UiVisible { get; }
    bool Owner { get; }
    bool Controlled { get; }
    bool Local { get; }
    bool Dead { get; }
    bool MenuOpen { get; }
    bool TypingChat { get; }
    bool InTerminalMenu { get; }
    bool InSpecialMenu { get; }
}

internal interface IReticleThemeDrawer
{
    /// <summary>
    /// The frame is passed as an in parameter, so it arrives by read-only reference and is not
    /// copied.
    /// </summary>
    void DrawReticle(in ReticleFrame frame);
    void ClearReticle();
}

/// <summary>
/// The host takes theme chrome and releases it, and it receives the drawer that draws the themed
/// reticle.
/// </summary>
internal interface IReticleThemeHost
{
    void ApplyThemeChrome(ReticleChrome chrome);
    void ReleaseThemeChrome();
    void SetThemeDrawer(IReticleThemeDrawer drawer);
}
