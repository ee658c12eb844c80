/*
 * Inputs, phases and the HUD-side contract for the HUD dropout effect. HudDropoutInput carries the
 * gating flags, the theme and a share value, and IHudDropoutHud is the surface the effect drives
 * through holds, a gate and silencing.
 */
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

internal struct HudDropoutInput
{
    internal bool Enabled;
    internal bool HasLocal;
    internal bool Alive;
    internal bool Controlled;
    internal bool RoundLive;
    internal bool OtherTermHides;
    internal bool FrameRoute;
    internal HudTheme Theme;
    internal float Share;
}

/// <summary>
/// Dropout phases: idle, a lead-in, and gone.
/// </summary>
internal enum HudDropoutPhase
{
    Idle,
    LeadIn,
    Gone
}

internal interface IHudDropoutHud
{
    void TurnHoldOn(HudManualHideHold hold);
    void ReassertHold(HudManualHideHold hold);
    /// <summary>
    /// The publish flag is passed separately from the active state.
    /// </summary>
    void SetGate(bool active, bool publish);
    void Silence();
}
