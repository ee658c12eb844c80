/*
 * Per-frame inputs and shared types for HUD flicker. The input struct carries visibility, fear,
 * insanity, light and hit values, HudFlickerSurface names each surface that can flicker, and
 * HudHitStart reports how a hit flicker start resolved.
 */
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

internal struct HudFlickerInput
{
    public bool Alive;
    public bool HudShown;
    public bool FrameRoute;
    public HudTheme Theme;
    public bool RoundLive;
    public float FearWeight;
    public bool Immersion;
    public float Insanity;
    public float Light;
    public float HitBrightness;
    public int Showing;
    public bool LeadIn;
}

internal enum HudFlickerSurface
{
    None,
    Vitals,
    Perk,
    Clock,
    ContractCard,
    MoonCard,
    Hotbar,
    Chat,
    ControlTips,
    Notices,
    Pickup,
    Radar
}

/// <summary>
/// Results of trying to start a hit flicker: refused, hidden, waking, started or missing.
/// </summary>
internal enum HudHitStart
{
    Refused,
    Hidden,
    Waking,
    Started,
    Missing
}

/// <summary>
/// A surface that can flicker reports which surface it is and whether it is showing, and can be
/// asked to apply its flicker state again.
/// </summary>
internal interface IHudFlickerMember
{
    HudFlickerSurface FlickerSurface { get; }
    bool FlickerShows { get; }
    void ReapplyFlicker();
}
