using System;

namespace SYVADEX
{
    /// <summary>
    /// What one observation of an episode changed, for the tick's log line and the loudspeaker's
    /// stop.
    /// </summary>
    internal enum HelmetBreathChange
    {
        None,
        /// <summary>Stamina ran empty a second time within the window: the episode began this call.</summary>
        Started,
        /// <summary>The fade completed: the episode ended this call.</summary>
        Finished,
    }

    /// <summary>
    /// One exhale or inhale crossing to be played: the clip kind, its start on the dsp clock
    /// (<see cref="StartAt"/>) and the episode level at scheduling (<see cref="Level"/>).
    /// </summary>
    internal struct HelmetBreathCue
    {
        public HelmetBreathEvent Kind;
        public double StartAt;
        public float Level;
    }

    /// <summary>
    /// The breath episode as data and pure functions. Stamina emptying twice within
    /// <see cref="WindowSeconds"/> starts an episode; a further empty pushes the fade out. The fade
    /// starts once stamina has refilled past the restart threshold or the last fade time is reached,
    /// and runs over <see cref="FadeSeconds"/>. The cycle's period goes from
    /// <see cref="SlowPeriodSeconds"/> to <see cref="FastPeriodSeconds"/> with the level; the exhale
    /// plays at the wrap of the phase and the inhale at <see cref="InhaleAt"/>.
    /// </summary>
    internal static class HelmetBreathModel
    {
        /// <summary>Two empty moments must fall inside this many seconds to start the breath.</summary>
        internal const float WindowSeconds = 30f;

        /// <summary>Time from the latest empty to the start of the fade.</summary>
        internal const float RecoverySeconds = 8f;

        /// <summary>The fade-out at the episode's end.</summary>
        internal const float FadeSeconds = 3f;

        /// <summary>Hard cap on an episode's length.</summary>
        internal const float MaxSeconds = 12f;

        /// <summary>Cycle period at full level.</summary>
        internal const float FastPeriodSeconds = 1.6f;

        /// <summary>Cycle period at zero level.</summary>
        internal const float SlowPeriodSeconds = 3.2f;

        /// <summary>Phase at which the inhale is cued.</summary>
        internal const float InhaleAt = 0.55f;

        /// <summary>Phase a new episode starts at, just before the wrap that cues the first exhale.</summary>
        internal const float OpenPhase01 = 0.999f;

        /// <summary>Exhale clip onset within the loaded file.</summary>
        internal const float ExhaleOnsetSeconds = 0.006f;

        /// <summary>Exhale audible length behind the onset.</summary>
        internal const float ExhaleAudibleSeconds = 0.845f;

        /// <summary>Inhale clip onset within the loaded file.</summary>
        internal const float InhaleOnsetSeconds = 0.002f;

        /// <summary>Inhale audible length behind the onset.</summary>
        internal const float InhaleAudibleSeconds = 0.517f;

        /// <summary>Scheduling lead after a crossing, seconds.</summary>
        internal const float LeadSeconds = 0.1f;

        /// <summary>The shortest lead from the observation time any cue is scheduled with.</summary>
        internal const float MinLeadSeconds = 0.03f;

        /// <summary>Step clamp on the rhythm clock: a stalled frame must not skip a cycle.</summary>
        internal const float MaxStepSeconds = 0.25f;

        /// <summary>Exponent of the breath volume curve over the level.</summary>
        internal const float VolumeExponent = 0.7f;

        /// <summary>Breath volume at full level.</summary>
        internal const float VolumeGain = 0.45f;

        /// <summary>Reach of the breath puff.</summary>
        internal const float PuffReach = 1f;

        /// <summary>Strength of the breath puff.</summary>
        internal const float PuffStrength = 1f;

        /// <summary>Horizontal centre of the puff rectangle in UV.</summary>
        internal const float PuffRectCentreU = 0.5f;

        /// <summary>Vertical centre of the puff rectangle in UV.</summary>
        internal const float PuffRectCentreV = 0.18f;

        /// <summary>Width of the puff rectangle at aspect 1, in UV.</summary>
        internal const float PuffRectWidth = 0.75f;

        /// <summary>Height of the puff rectangle in UV.</summary>
        internal const float PuffRectHeight = 0.34f;

        /// <summary>The latest elapsed time a fade may start at, so the episode ends by <see cref="MaxSeconds"/>.</summary>
        private const float LastFadeAt = 9f;

        /// <summary>
        /// One frame of stamina observation: a fresh exhaustion while not spent counts as an empty, and
        /// stamina at the restart threshold clears the spent state. Two empties within
        /// <see cref="WindowSeconds"/> start an episode. While playing, an empty moves the fade start
        /// out; at the fade start the fade begins if stamina has refilled or the last fade time is
        /// reached, otherwise the fade start follows the elapsed time. The end of the fade finishes
        /// the episode.
        /// </summary>
        internal static HelmetBreathChange Exert(ref HelmetBreathState state, bool exhausted, float sprintMeter, float deltaTime)
        {
            // A negative, zero or non-finite frame time adds nothing to the clocks.
            float dt = VisorFogModel.IsPositiveFinite(deltaTime) ? deltaTime : 0f;
            // sprintMeter at or above 0.3 counts as refilled.
            bool refilled = sprintMeter >= 0.3f;
            state.Clock += dt;
            if (refilled) state.Spent = false;
            // An empty counts only on the frame exhaustion switches on, and only once until
            // stamina refills past 0.3.
            bool emptied = exhausted && !state.WasExhausted && !state.Spent;
            state.WasExhausted = exhausted;
            if (emptied) state.Spent = true;
            if (state.Playing)
            {
                state.Elapsed += dt;
                if (emptied)
                {
                    state.Fading = false;
                    // Example: an empty at Elapsed 2 sets FadeAt to min(2 + 8 − 3, 9) = 7; from
                    // Elapsed 4 on it is capped at 9.
                    state.FadeAt = Math.Min(state.Elapsed + RecoverySeconds - FadeSeconds, LastFadeAt);
                }
                if (!state.Fading && state.Elapsed >= state.FadeAt)
                {
                    // Without a refill, FadeAt trails the elapsed time until it reaches 9, which
                    // forces the fade. So the fade starts by 9 s and the episode ends by 12 s,
                    // which is MaxSeconds.
                    if (refilled || state.FadeAt >= LastFadeAt) state.Fading = true;
                    else state.FadeAt = Math.Min(state.Elapsed, LastFadeAt);
                }
                if (state.Fading && state.Elapsed >= state.FadeAt + FadeSeconds)
                {
                    Stop(ref state);
                    return HelmetBreathChange.Finished;
                }
                return HelmetBreathChange.None;
            }
            if (!emptied) return HelmetBreathChange.None;
            // The window is inclusive; a second empty arriving later becomes the new first empty.
            if (state.Waiting && state.Clock - state.FirstEmptyAt <= WindowSeconds)
            {
                state.Waiting = false;
                Begin(ref state);
                return HelmetBreathChange.Started;
            }
            state.Waiting = true;
            state.FirstEmptyAt = state.Clock;
            return HelmetBreathChange.None;
        }

        /// <summary>Starts an episode: playing, not fading, the fade due after the recovery time, the phase at the open phase.</summary>
        internal static void Begin(ref HelmetBreathState state)
        {
            state.Playing = true;
            state.Elapsed = 0f;
            // A FadeAt of 5 means that, with stamina refilled and no further empties, the fade
            // runs from 5 s to 8 s.
            state.FadeAt = RecoverySeconds - FadeSeconds;
            state.Fading = false;
            // At level 1 (1.6 s period) the first step wraps after about 0.0016 s, so an episode
            // opens with an exhale.
            state.Phase01 = OpenPhase01;
        }

        /// <summary>Stops an episode in place and resets its phase.</summary>
        internal static void Stop(ref HelmetBreathState state)
        {
            state.Playing = false;
            state.Fading = false;
            state.Phase01 = 0f;
        }

        /// <summary>The episode level: 0 when idle, 1 while playing, running down to 0 over <see cref="FadeSeconds"/> while fading.</summary>
        internal static float Level(in HelmetBreathState state)
        {
            if (!state.Playing) return 0f;
            if (!state.Fading) return 1f;
            // Example: FadeAt 5 and Elapsed 6.5 give 0.5, and the level is 0.5.
            float end = (state.Elapsed - state.FadeAt) / FadeSeconds;
            return VisorFogModel.Clamp01(1f - end);
        }

        /// <summary>The cycle's period at <paramref name="level"/>: <see cref="SlowPeriodSeconds"/> at 0, <see cref="FastPeriodSeconds"/> at 1.</summary>
        internal static float Period(float level) { return SlowPeriodSeconds + (FastPeriodSeconds - SlowPeriodSeconds) * VisorFogModel.Clamp01(level); }

        /// <summary>
        /// One clock step of the cycle: the phase advances by <c>dt / Period(level)</c>, wrapped into
        /// [0, 1); a non-finite phase restarts at 0.
        /// </summary>
        internal static float StepPhase(float phase01, float level, float deltaTime)
        {
            if (!VisorFogModel.IsFinite(phase01)) return 0f;
            // Example: at level 1, a 0.02 s step adds 0.02 / 1.6 = 0.0125; level 0.5 gives a 2.4 s
            // period.
            if (VisorFogModel.IsPositiveFinite(deltaTime)) phase01 += deltaTime / Period(level);
            float wrapped = phase01 - (float)Math.Floor(phase01);
            // Rounding can leave the wrapped value equal to 1 (a tiny negative minus its floor);
            // that case becomes 0.
            return wrapped >= 1f || wrapped < 0f ? 0f : wrapped;
        }

        /// <summary>The crossing between two phase reads: the exhale at the wrap, the inhale at the up-crossing of <see cref="InhaleAt"/>.</summary>
        internal static HelmetBreathEvent Crossing(float previous01, float phase01)
        {
            // Any drop of the phase counts as the wrap; one call reports at most one crossing, and
            // the exhale takes precedence.
            if (phase01 < previous01) return HelmetBreathEvent.Exhale;
            if (previous01 < InhaleAt && phase01 >= InhaleAt) return HelmetBreathEvent.Inhale;
            return HelmetBreathEvent.None;
        }

        /// <summary>The fraction of the step at which the crossing happened: the phase walked to the crossing over the phase walked in the step; 1 if undefined.</summary>
        internal static float CrossingFraction(float previous01, float phase01, HelmetBreathEvent crossed)
        {
            float walked, passed;
            // Example: from 0.98 to 0.02 the phase walks 0.02 of 0.04, a fraction of 0.5.
            if (crossed == HelmetBreathEvent.Exhale) { walked = 1f - previous01; passed = walked + phase01; }
            else if (crossed == HelmetBreathEvent.Inhale) { walked = InhaleAt - previous01; passed = phase01 - previous01; }
            else return 1f;
            return passed > 0f ? VisorFogModel.Clamp01(walked / passed) : 1f;
        }

        /// <summary>
        /// One per-frame step of the episode's cycle at its current level, returning the crossing the
        /// step carried, if any. Zero level parks the phase at 0.
        /// </summary>
        internal static HelmetBreathEvent Step(ref HelmetBreathState state, float deltaTime)
        {
            float level = Level(in state);
            float previous = state.Phase01;
            // At zero level the phase parks at 0, so a later episode never inherits a mid-cycle
            // phase.
            if (!(level > 0f)) { state.Phase01 = 0f; return HelmetBreathEvent.None; }
            state.Phase01 = StepPhase(previous, level, deltaTime);
            return Crossing(previous, state.Phase01);
        }

        /// <summary>
        /// The exhale puff's front: rising over <see cref="ExhaleAudibleSeconds"/> after the exhale
        /// onset, weakened while an inhale runs.
        /// </summary>
        internal static float PuffFront(float sinceExhale, float sinceInhale)
        {
            if (!(sinceExhale > 0f)) return 0f;
            float remain = 1f - VisorFogModel.Clamp01(sinceExhale / ExhaleAudibleSeconds);
            // Example: halfway through the exhale's audible length remain is 0.5 and decay 0.75;
            // the front reaches 1 at 0.845 s.
            float decay = 1f - remain * remain;
            // An inhale in progress fades the puff out over its audible length.
            float inhale = sinceInhale > 0f ? 1f - VisorFogModel.SmoothStep(0f, InhaleAudibleSeconds, sinceInhale) : 1f;
            return PuffStrength * decay * inhale;
        }

        /// <summary>
        /// The puff's weight at an episode <paramref name="level"/>.
        /// </summary>
        internal static float PuffWeight(float level) { return VisorFogModel.Clamp01(level) * PuffStrength; }

        /// <summary>
        /// The puff rectangle in UV at a screen <paramref name="aspect"/>: its width divided by the
        /// aspect, centred on <see cref="PuffRectCentreU"/>, <see cref="PuffRectCentreV"/>.
        /// </summary>
        internal static void PuffRect(float aspect, out float u0, out float v0, out float width, out float height)
        {
            // A bad aspect counts as 1. Example: aspect 16/9 gives a width of about 0.42.
            width = PuffRectWidth / (VisorFogModel.IsPositiveFinite(aspect) ? aspect : 1f);
            height = PuffRectHeight;
            u0 = PuffRectCentreU - width / 2f;
            v0 = PuffRectCentreV - height / 2f;
        }

        /// <summary>The breath clip volume at a <paramref name="level"/>: <c>level^VolumeExponent · VolumeGain</c>.</summary>
        internal static float Volume(float level) { return (float)Math.Pow(VisorFogModel.Clamp01(level), VolumeExponent) * VolumeGain; }
    }
}
