using UnityEngine;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>
/// One accepted hit: what waits, plays and dims, advanced on the helmet's
/// own clock.
///
/// The dip is one hit for the whole HUD, so every surface takes the same
/// brightness at once.
/// </summary>
internal sealed class HudHitDip
{
    /// <summary>
    /// Starts Idle, so a fresh dip is settled.
    /// </summary>
    private Phase _phase;
    private float _wokeAt;

    /// <summary>The strength the running dip fills, 0 while settled.</summary>
    internal float Strength { get; private set; }

    /// <summary>The cue this hit played.</summary>
    internal HudSound Sound { get; private set; }

    /// <summary>Whether there is anything to advance.</summary>
    internal bool Running => _phase != Phase.Idle;

    /// <summary>Whether the hit is held back for the panels to show first.</summary>
    internal bool Waking => _phase == Phase.Waking;

    /// <summary>
    /// Whether the HUD is dimmed right now, as opposed to merely running or
    /// waking. Read from the playback, so it cannot disagree with what is
    /// heard.
    /// </summary>
    internal bool On { get; private set; }

    /// <summary>The factor this dip asks for, 1 on either side of it.</summary>
    internal float Factor
    {
        get
        {
            if (!On)
            {
                return 1f;
            }

            return 1f - HudHitFlicker.Depth(Strength);
        }
    }

    /// <summary>The brightness this dip asks for, 1 on either side of it.</summary>
    internal float Brightness
    {
        get
        {
            if (!On)
            {
                return 1f;
            }

            return HudHitFlicker.LowestFor(Strength);
        }
    }

    /// <summary>
    /// Whether a hit jolts: the jolt is on, immersion is on, and there was
    /// damage.
    /// </summary>
    internal static bool Jolts(bool hitJolt, bool immersion, int damage)
    {
        return hitJolt && immersion && damage > 0;
    }

    /// <summary>
    /// Whether a hit reaches here at all: an accepted one always does, and on
    /// the helmet's route any does.
    /// </summary>
    internal static bool Takes(bool accepted, bool frameRoute)
    {
        return accepted || frameRoute;
    }

    /// <summary>The sound's selector: a draw in [0, 1) split into three.</summary>
    internal static int Pick(float draw01)
    {
        // A negative or NaN draw gives 0, a draw of 1 gives 3 and is capped to 2, and 0.5 gives 1.
        int pick = draw01 > 0f ? (int)(draw01 * 3f) : 0;
        return pick >= 3 ? 2 : pick;
    }

    /// <summary>Plays the hit over its dip for the route this helmet draws on.</summary>
    /// <remarks>
    /// A hit while another waits only raises the waiting strength. A draw of
    /// exactly 1 is capped by <see cref="Pick"/> to the last sound.
    /// </remarks>
    internal HudHitStart Hit(
        IHudSoundOut output,
        float now,
        float strength01,
        bool accepted,
        bool frameRoute,
        bool hudShown,
        bool showing,
        float draw01)
    {
        if (!Takes(accepted, frameRoute))
        {
            return HudHitStart.Refused;
        }

        if (!hudShown)
        {
            return HudHitStart.Hidden;
        }

        float clamped = HudHitFlicker.Clamp01(strength01);
        // A hit during the wait only raises the strength. The sound already picked and the wait's
        // start stay.
        if (_phase == Phase.Waking)
        {
            if (clamped > Strength)
            {
                Strength = clamped;
            }

            return HudHitStart.Waking;
        }

        // A weaker hit during playback keeps the stronger strength, but the sound is picked anew
        // and restarted.
        Strength = _phase == Phase.Playing && Strength > clamped ? Strength : clamped;
        Sound = HudSounds.Hit(Pick(draw01));
        if (showing)
        {
            return Start(output);
        }

        // Not showing yet: stop what plays and wait for the panels.
        output.Stop(HudVoice.Hit);
        // Stopping the hit voice first keeps an earlier cue from playing on through the wait.
        _phase = Phase.Waking;
        _wokeAt = now;
        On = false;
        return HudHitStart.Waking;
    }

    /// <summary>Advances the wake wait and the running dip.</summary>
    internal void Step(IHudSoundOut output, float now, bool showing)
    {
        if (_phase == Phase.Waking)
        {
            // The wait ends at 0.6 s or as soon as the panels show, whichever comes first.
            if (now - _wokeAt >= HudHitFlicker.MaxWakeSeconds || showing)
            {
                Start(output);
            }

            return;
        }

        if (_phase != Phase.Playing)
        {
            return;
        }

        // The dip follows what is heard, not a timer, so a sound played
        // faster or slower keeps the dip in step with it.
        bool sounding = output.TryHeard(HudVoice.Hit, out int samples, out int length);
        // A position before the start or at the end counts as not dimmed.
        On = sounding && samples >= 0 && samples < length;

        // The dip goes idle once the sound is unheard or finished. On is already false for that
        // step.
        if (!sounding || samples >= length)
        {
            _phase = Phase.Idle;
        }
    }

    /// <summary>Cuts a running hit on the route that raised it. A no-op while idle.</summary>
    internal void Clear(IHudSoundOut output)
    {
        output.Stop(HudVoice.Hit);
        _phase = Phase.Idle;
        On = false;
        // Strength back to 0 so the next hit is not raised by this one.
        Strength = 0f;
    }

    private HudHitStart Start(IHudSoundOut output)
    {
        // Off until the sound is heard, so the dip does not land before it.
        On = false;
        // A failed play leaves the dip idle with On false, so nothing dims without a sound.
        if (!output.Play(HudVoice.Hit, Sound, loop: false))
        {
            _phase = Phase.Idle;
            return HudHitStart.Missing;
        }

        _phase = Phase.Playing;
        return HudHitStart.Started;
    }

    private enum Phase
    {
        Idle,
        Waking,
        Playing
    }
}

/// <summary>
/// A mutable struct: it must be kept in a field and called in place, since a copy keeps its own
/// window.
/// </summary>
internal struct HelmetHitGap
{
    internal const float Seconds = 0.8f;

    private bool _any;
    private float _time;
    private float _strength;

    /// <summary>
    /// Whether a hit at <paramref name="now"/> with this strength gets through:
    /// within <see cref="Seconds"/> of the last accepted one, only a stronger
    /// hit does. A rejected hit starts no window of its own.
    /// </summary>
    internal bool Accepts(float now, float strength)
    {
        // Within the window a hit must be strictly stronger, so equal or NaN strengths are
        // rejected. A 0.5 hit at 0 s rejects 0.4 at 0.5 s, while 0.6 at 0.5 s is accepted and
        // restarts the window until 1.3 s.
        if (_any && now - _time < Seconds && !(strength > _strength))
        {
            return false;
        }

        _any = true;
        _time = now;
        _strength = strength;
        return true;
    }

    /// <summary>Seconds left in the window of the last accepted hit.</summary>
    internal float Left(float now)
    {
        // Negative once the window has passed. Before any accepted hit it counts from time 0.
        return Seconds - (now - _time);
    }
}
