using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>
/// Drives the HUD flicker that comes with insanity.
///
/// Each burst runs across the registered surfaces, each at its own delay,
/// so the whole set does not dip as one. The per-surface delays and shares
/// live in <see cref="HudFlickerModel"/>; what is left here is the part
/// that touches the game.
///
/// A surface only counts as showing while
/// <see cref="IHudFlickerMember.FlickerShows"/> says it is on screen.
///
/// On the helmet's route each pane takes the model's multiplier; otherwise
/// the model's stock factor is written to the HUD's opacity flicker.
/// </summary>
internal static class HudFlicker
{
    /// <summary>
    /// The model is seeded once here; Clear and the model's own resets reseed it later, so a
    /// restart does not replay the last burst sequence.
    /// </summary>
    private static readonly HudFlickerModel Model = new HudFlickerModel(NewSeed(), HudThemeAudio.Out);
    private static readonly List<IHudFlickerMember> Members = new List<IHudFlickerMember>(16);

    // What was last written to the HUD's opacity flicker, so a step that
    // changes nothing writes nothing.
    private static float _appliedFactor = 1f;
    /// <summary>
    /// Starts stale so the first step on the helmet's route collects the showing set before any
    /// flutter picks a surface.
    /// </summary>
    private static bool _showingStale = true;
    private static uint _seeds;

    /// <summary>
    /// Whether this routes through the helmet's frame. One that does answers
    /// <see cref="Multiplier"/>.
    /// </summary>
    internal static bool Drives => ImmersiveFrame.Draws && ImmersiveFrame.Plane != null;

    internal static float Multiplier(HudFlickerSurface surface)
    {
        return Model.Multiplier(surface);
    }

    /// <summary>
    /// Adds a surface to the pass.
    /// </summary>
    internal static void Join(IHudFlickerMember member)
    {
        Members.Add(member);
        _showingStale = true;
    }

    /// <summary>
    /// Removes a surface from the pass.
    /// </summary>
    internal static void Leave(IHudFlickerMember member)
    {
        Members.Remove(member);
        _showingStale = true;
    }

    /// <summary>
    /// Called when a theme's panels arrive, so the next step recomputes which
    /// are on screen.
    /// </summary>
    internal static void PresenceChanged()
    {
        _showingStale = true;
    }

    /// <summary>
    /// Advances the model one rendered frame and reapplies what changed.
    /// </summary>
    internal static void Step()
    {
        // The timer brackets the whole step, including the model and every surface write it
        // triggers.
        var timer = VisorFrameCost.Begin();
        var player = HudManualHideKey.LocalPlayer();
        var round = StartOfRound.Instance;
        var clock = TimeOfDay.Instance;
        var input = new HudFlickerInput
        {
            Alive = player != null && !player.isPlayerDead,
            HudShown = GameplayUiVisibility.IsVisible,
            FrameRoute = Drives,
            Theme = HudThemePackages.Active?.Theme ?? HudTheme.Vanilla,
            RoundLive = round != null && clock != null
                && HudDropoutModel.RoundLive(round.inShipPhase, round.shipIsLeaving, clock.currentDayTimeStarted),
            FearWeight = FearWeight()
        };
        // Only a living player with the HUD shown feeds the route's inputs.
        if (input.Alive && input.HudShown)
        {
            if (input.FrameRoute)
            {
                // The showing set is refreshed only on the helmet's route; on the stock route the
                // stale flag waits until the route returns.
                RefreshShowing();
                input.Insanity = InsanityMeterReader.Share(player);
                input.Light = ImmersiveFrameSettings.Light;
                input.HitBrightness = HudHitFlicker.ModelBrightness;
                input.Showing = _showing;
                input.LeadIn = HudDropout.LeadInFrame;
            }
            else
            {
                // The stock route carries only the immersion switch; insanity, light, hit and
                // showing stay at their defaults.
                input.Immersion = HudFlickerSwitches.StockFear;
            }
        }
        // Step sorts the routes and the end of a round, and only then steps.
        Model.Step(UnityEngine.Time.unscaledTime, in input);
        // Bits of the surfaces whose multiplier moved this step; zero means no surface write at
        // all.
        int reapply = Model.Changed;
        if (reapply != 0)
        {
            Reapply(reapply);
        }

        // Called every step, but ApplyFactor writes only when the factor differs from the last one
        // written.
        ApplyFactor(Model.StockFactor);
        VisorFrameCost.End(8, timer);
    }

    /// <summary>
    /// Restores every pane and the opacity factor to normal. Reseeds, so a
    /// hide and a show does not begin on the last burst.
    /// </summary>
    internal static void Clear()
    {
        // Reset returns the bits of surfaces that were not whole, so only those are rewritten.
        int changed = Model.Reset(NewSeed());
        if (changed != 0)
        {
            Reapply(changed);
        }

        ApplyFactor(Model.StockFactor);
    }

    private static void ApplyFactor(float factor)
    {
        // An exact compare is enough: the model hands back the same stored value until it changes,
        // so a repeat never reaches the HUD.
        if (factor == _appliedFactor)
        {
            return;
        }

        _appliedFactor = factor;
        HudOpacity.SetFlicker(factor, HUDManager.Instance);
    }

    /// <summary>
    /// The stock insanity screen filter's weight, which is what the fear loop
    /// follows; 0 without a HUD or a filter.
    /// </summary>
    private static float FearWeight()
    {
        var hud = HUDManager.Instance;
        var filter = hud != null ? hud.insanityScreenFilter : null;
        return filter != null ? filter.weight : 0f;
    }

    /// <summary>
    /// Collects the surfaces that are on screen. Recomputed only after a join,
    /// a leave or a presence change rather than every frame.
    /// </summary>
    private static void RefreshShowing()
    {
        if (!_showingStale)
        {
            return;
        }

        _showing = 0;
        for (int index = 0; index < Members.Count; index++)
        {
            // A member that is off screen adds no bit, so a flutter never picks its surface.
            if (Members[index].FlickerShows)
            {
                // Members that share a surface share one bit.
                _showing |= HudFlickerModel.Bit(Members[index].FlickerSurface);
            }
        }
        _showingStale = false;
    }

    private static int _showing;
    private static bool _faultLogged;

    /// <summary>
    /// Writes a surface's alpha, isolated per surface: one that throws is
    /// logged once and the rest of the pass still runs.
    /// </summary>
    private static void Reapply(int changed)
    {
        for (int index = 0; index < Members.Count; index++)
        {
            var member = Members[index];
            // Every member whose surface bit is set is rewritten, so two members on one surface
            // both update.
            if ((changed & HudFlickerModel.Bit(member.FlickerSurface)) == 0)
            {
                continue;
            }

            try
            {
                member.ReapplyFlicker();
            }
            catch (Exception ex)
            {
                // Only the first failure in the process is logged; later ones are skipped quietly
                // and the loop moves to the next member.
                if (_faultLogged)
                {
                    continue;
                }

                _faultLogged = true;
                UiPlugin.Log?.LogError(
                    "[SYVADEX] HUD flicker: a surface's alpha write failed, the rest are still written: " + ex);
            }
        }
    }

    /// <summary>
    /// A seed nothing else has used: the tick count plus a counter, so two
    /// seeds drawn within the same tick still differ.
    /// </summary>
    internal static uint NewSeed()
    {
        // uint arithmetic wraps, so this never throws. Two seeds drawn in the same tick differ by
        // one multiple of the constant, e.g. tick + 1×c against tick + 2×c.
        return (uint)Environment.TickCount + (++_seeds) * 0x9E3779B9u;
    }
}
