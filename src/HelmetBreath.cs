using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// Live state for <see cref="HelmetBreathModel"/>: the episode driven per frame, the hand-off of
    /// timed breath cues to the loudspeaker, the puff front for the visor, and the clearing of an
    /// episode when it ends, goes underwater or is reset.
    /// </summary>
    internal static class HelmetBreath
    {
        /// <summary>
        /// Default is idle: not playing, not waiting for a second empty.
        /// </summary>
        private static HelmetBreathState _state;
        private static double _epiStart;
        /// <summary>
        /// The Now() reading of the previous Tick; the step dt is measured from it.
        /// </summary>
        private static double _lastClock;
        private static bool _exhaleLogged;

        // The pending cue the loudspeaker takes once.
        private static HelmetBreathCue _cue;
        private static bool _hasCue;

        // Monotonic clock built on the dsp clock: between dsp updates it advances by real time, at most
        // one dsp buffer, and it is rebased when the dsp clock goes backwards.
        private static double _lastDsp;
        private static double _lastDspReal;
        private static double _clock;
        /// <summary>
        /// Zero means not measured yet; Now() re-reads it after a rebase.
        /// </summary>
        private static double _bufferSeconds;

        // Scheduled starts of the current exhale and inhale on that clock; NaN when none.
        private static double _exhaleAt = double.NaN;
        /// <summary>
        /// NaN survives the shift in Rebase unchanged, so shifting an unset instant is harmless.
        /// </summary>
        private static double _inhaleAt = double.NaN;

        // --- Accessors the loudspeaker reads ---------------------------------

        /// <summary>True while a breath episode plays.</summary>
        internal static bool Active { get { return _state.Playing; } }

        /// <summary>The episode's current level, 0 when idle.</summary>
        internal static float Level { get { return HelmetBreathModel.Level(in _state); } }

        /// <summary>The current breath cycle phase in [0, 1).</summary>
        internal static float Phase01 { get { return _state.Phase01; } }

        /// <summary>
        /// The clock the episode timeline runs on: the audio dsp clock, made monotonic and advanced by
        /// real time within one dsp buffer.
        /// </summary>
        internal static double Now()
        {
            double dsp = AudioSettings.dspTime;
            double real = Time.realtimeSinceStartupAsDouble;
            // The dsp clock went backwards: every stored instant is rebased by the shift.
            if (dsp < _lastDsp) Rebase(dsp, real);
            // _lastDspReal is the real time of the latest dsp change and the base for
            // interpolating between updates.
            if (dsp != _lastDsp) { _lastDsp = dsp; _lastDspReal = real; }
            if (!(_bufferSeconds > 0d))
            {
                AudioSettings.GetDSPBufferSize(out int frames, out int _);
                int rate = AudioSettings.outputSampleRate;
                // Example: 1024 frames at 48000 Hz is about 0.0213 s; 0.02 s stands in when either
                // value is unknown.
                _bufferSeconds = frames > 0 && rate > 0 ? frames / (double)rate : 0.02;
            }
            // Between dsp updates the clock advances by real time, capped at one buffer.
            double now = dsp + System.Math.Min(real - _lastDspReal, _bufferSeconds);
            // The cap stops the clock running more than one buffer ahead of a stalled dsp clock;
            // Max keeps it from stepping back when the next dsp update lands below the
            // interpolated value.
            _clock = System.Math.Max(_clock, now);
            return _clock;
        }

        /// <summary>
        /// Moves the timeline and every stored instant by the dsp shift, drops the buffer estimate and
        /// the pending cue.
        /// </summary>
        private static void Rebase(double dsp, double real)
        {
            // Negative, since the dsp clock went backwards.
            double shift = dsp - _clock;
            _clock = dsp;
            _lastDsp = dsp;
            _lastDspReal = real;
            _bufferSeconds = 0d;
            _epiStart += shift;
            _lastClock += shift;
            _exhaleAt += shift;
            _inhaleAt += shift;
            // The pending cue's start is on the old dsp timeline, so it is dropped rather than
            // played at a wrong time.
            _hasCue = false;
        }

        /// <summary>Seconds since the current episode began, on <paramref name="now"/>'s clock.</summary>
        internal static float EpisodeSeconds(double now) { return (float)(now - _epiStart); }

        /// <summary>
        /// The breath puff's front on <paramref name="now"/>'s clock, 0 without a running episode or exhale.
        /// </summary>
        internal static float PuffFront(double now)
        {
            if (!_state.Playing || double.IsNaN(_exhaleAt)) return 0f;
            // Measured from the audible onsets of the scheduled clips.
            float sinceExhale = (float)(now - (_exhaleAt + HelmetBreathModel.ExhaleOnsetSeconds));
            // -1 marks no inhale; PuffFront ignores a non-positive inhale time.
            float sinceInhale = double.IsNaN(_inhaleAt) ? -1f : (float)(now - (_inhaleAt + HelmetBreathModel.InhaleOnsetSeconds));
            return HelmetBreathModel.PuffFront(sinceExhale, sinceInhale);
        }

        /// <summary>
        /// Hands the loudspeaker the pending breath cue (its kind, start and level), once.
        /// </summary>
        internal static bool TakeCue(out HelmetBreathCue cue)
        {
            cue = _cue;
            bool had = _hasCue;
            _hasCue = false;
            return had;
        }

        /// <summary>
        /// Per-tick drive: stamina feeds the episode's start and end; underwater stops a running episode.
        /// Otherwise the cycle is stepped and a crossing is scheduled at its fractional moment within the
        /// step plus the lead.
        /// </summary>
        internal static void Tick(PlayerControllerB local, bool underwater, float deltaTime)
        {
            double now = Now();
            // Exert runs even underwater, so stamina empties there still count toward the start
            // window.
            HelmetBreathChange exertion = HelmetBreathModel.Exert(ref _state, local.isExhausted, local.sprintMeter, deltaTime);
            if (underwater)
            {
                if (_state.Playing)
                {
                    // An episode that started in this very call is stopped without a stop line,
                    // because it never got a start line.
                    if (exertion != HelmetBreathChange.Started) LogStop("underwater");
                    HelmetBreathModel.Stop(ref _state);
                }
                ClearBreath();
                return;
            }
            if (exertion == HelmetBreathChange.Started)
            {
                // Exert has already begun the episode; this only restarts the timeline.
                BeginBreath(now);
                VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
                    "helmet breath start: stamina emptied twice {0:F1} s apart (at {1:F1} s and {2:F1} s since the helmet reset)",
                    _state.Clock - _state.FirstEmptyAt, _state.FirstEmptyAt, _state.Clock));
            }
            else if (exertion == HelmetBreathChange.Finished)
            {
                LogStop("finished");
                ClearBreath();
            }

            // Debug trigger: starts one episode on request.
            if (VisorPostFxSettings.TakeDebugBreath() && !_state.Playing)
            {
                HelmetBreathModel.Begin(ref _state);
                BeginBreath(now);
                VisorPostFxHost.Info("helmet breath start: pilot trigger");
            }

            // Measured on the breath clock and clamped to [0, 0.25] s, so a 0.6 s stall steps only
            // 0.25 s. At the fastest 1.6 s period that is about 0.16 of a cycle, so no step
            // crosses both the inhale and the wrap.
            float dt = (float)System.Math.Min(System.Math.Max(now - _lastClock, 0d), HelmetBreathModel.MaxStepSeconds);
            _lastClock = now;
            float previous = _state.Phase01;
            HelmetBreathEvent crossed = HelmetBreathModel.Step(ref _state, dt);
            if (crossed != HelmetBreathEvent.None)
            {
                // Example: a 0.02 s step with the crossing halfway through places it at now −
                // 0.01.
                Schedule(crossed, now - dt + dt * HelmetBreathModel.CrossingFraction(previous, _state.Phase01, crossed), now);
            }
            LogExhaleStart(now);
        }

        /// <summary>Clears the episode; logged only when an episode was running.</summary>
        internal static void Reset(string reason)
        {
            if (_state.Playing) LogStop(reason);
            // The default state also clears the pending first empty, so the count toward a new
            // episode restarts.
            _state = default;
            ClearBreath();
        }

        /// <summary>Starts a new episode's timeline at <paramref name="now"/>.</summary>
        private static void BeginBreath(double now) { ClearBreath(); _epiStart = now; _lastClock = now; }

        /// <summary>Clears the scheduled instants, the exhale log stamp and the pending cue.</summary>
        private static void ClearBreath()
        {
            _exhaleAt = double.NaN;
            _inhaleAt = double.NaN;
            _exhaleLogged = false;
            _hasCue = false;
        }

        /// <summary>
        /// Stores a cue for a crossing: its start is the crossing plus the lead, but never sooner than
        /// the minimum lead from now. An exhale clears the previous inhale.
        /// </summary>
        private static void Schedule(HelmetBreathEvent kind, double crossedAt, double now)
        {
            // Example: a crossing at now − 0.01 is due at now + 0.09; a crossing more than 0.07 s
            // old is due at now + 0.03.
            double due = System.Math.Max(crossedAt + HelmetBreathModel.LeadSeconds, now + HelmetBreathModel.MinLeadSeconds);
            if (kind == HelmetBreathEvent.Exhale)
            {
                _exhaleAt = due;
                // An exhale opens a new cycle, so the old inhale no longer weakens the puff.
                _inhaleAt = double.NaN;
                _exhaleLogged = false;
            }
            else
            {
                _inhaleAt = due;
            }
            // The level is taken at scheduling time, not at playback.
            _cue = new HelmetBreathCue { Kind = kind, StartAt = due, Level = Level };
            _hasCue = true;
        }

        /// <summary>One pilot line per exhale, once <paramref name="now"/> has passed its audible onset.</summary>
        private static void LogExhaleStart(double now)
        {
            if (!VisorPostFxHost.PilotLines || _exhaleLogged || double.IsNaN(_exhaleAt)) return;
            double start = _exhaleAt + HelmetBreathModel.ExhaleOnsetSeconds;
            if (now < start) return;
            _exhaleLogged = true;
            VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
                "helmet breath exhale start t={0:F3}", start - _epiStart));
        }

        /// <summary>The stop line shared by every reason.</summary>
        private static void LogStop(string reason)
        {
            VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
                "helmet breath stop ({0}) after {1:F1} s", reason, _state.Elapsed));
        }
    }
}
