using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX {
    //Pure rules for the Insanity HUD Dropout: when to open the flicker and how the whole
    //frame comes apart and comes back. The driver supplies the round facts and one game
    //clock.
    internal sealed class HudDropoutModel {
        //Insanity shares that open the flicker. A level the insanity falls back below
        //and climbs past again is a fresh dip and plays again.
        internal const float OnsetInsanity = 0.4f;
        /// <summary>
        /// Each rearm level sits below its trigger. Onset fires at 0.4 after a dip under 0.35, and
        /// max fires at 0.99 after a dip under 0.9. Example: 0.3 → 0.45 plays; 0.45 → 0.38 → 0.45
        /// does not; falling to 0.34 and back to 0.41 plays again.
        /// </summary>
        internal const float OnsetRearm = 0.35f;
        internal const float MaxInsanity = 0.99f;
        internal const float MaxRearm = 0.9f;

        //The lead-in flicker, then the dark stretch: the first dropout of a round is
        //short, every later one longer.
        internal const float LeadInSeconds = 1.5f;
        /// <summary>
        /// A first dropout is dark for 3–4 s and a later one for 7–8 s. The 1.5 s lead-in comes on
        /// top of either.
        /// </summary>
        internal const float GoneMinSeconds = 3f;
        internal const float GoneMaxSeconds = 4f;
        internal const float LongerMinSeconds = 7f;
        internal const float LongerMaxSeconds = 8f;

        //The lead-in's bulb: lit stretches shrinking from OnLongestSeconds to
        //OnShortestSeconds, broken by short faults that either dip or cut out.
        internal const float FaultMinSeconds = 0.03f;
        internal const float FaultMaxSeconds = 0.15f;
        internal const float OnLongestSeconds = 0.25f;
        internal const float OnShortestSeconds = 0.04f;
        internal const float OnJitterMin = 0.6f;
        internal const float OnJitterMax = 1.4f;
        internal const float OnLevelMin = 0.9f;
        internal const float DipLevelMin = 0.25f;
        internal const float DipLevelMax = 0.6f;
        internal const float CutShare = 0.5f;
        internal const int MaxSegments = 64;

        private const int SaltGone = 1;
        private const int SaltLastCut = 2;
        private const int SaltLength = 3;
        private const int SaltLevel = 4;
        private const int SaltKind = 5;

        private int _segments;
        private int _segment;
        private uint _seed;
        private int _dropouts;
        private bool _onsetArmed;
        private bool _maxArmed;
        private bool _longerNext;
        private float _start;
        private float _goneEnd;
        private bool _route;
        private HudTheme _theme;
        private readonly float[] _segmentEnd = new float[MaxSegments];
        private readonly float[] _segmentLevel = new float[MaxSegments];

        //Opacity for the stock HUD: the bulb's level during the lead-in, otherwise 1.
        internal float StockFactor { get; private set; } = 1f;

        internal HudDropoutModel(uint seed) {
            Reset(seed);
        }

        internal HudDropoutPhase Phase { get; private set; }
        internal bool Longer { get; private set; }

        internal bool Gone { get { return Phase == HudDropoutPhase.Gone; } }

        //The lead-in while the flicker route draws the frame.
        internal bool LeadInFrame { get { return Phase == HudDropoutPhase.LeadIn && _route; } }
        internal float GoneSeconds { get; private set; }
        internal int Dropouts { get { return _dropouts; } }
        internal int Segments { get { return _segments; } }
        internal float SegmentEnd(int index) { return _segmentEnd[index]; }
        internal float SegmentLevel(int index) { return _segmentLevel[index]; }

        internal static bool RoundLive(bool inShipPhase, bool shipIsLeaving, bool dayStarted) {
            return !inShipPhase && !shipIsLeaving && dayStarted;
        }

        internal void Step(float now, in HudDropoutInput input) {
            // Outside a live round, any open dropout ends and both triggers disarm. A share
            // already above a trigger when the round goes live must dip first. Clearing
            // _longerNext makes the next round's first dropout short.
            if (!input.RoundLive) {
                if (Phase != HudDropoutPhase.Idle) {
                    End();
                }
                _onsetArmed = false;
                _maxArmed = false;
                _longerNext = false;
                return;
            }
            bool eligible = input.Enabled && input.HasLocal && input.Alive && input.Controlled && !input.OtherTermHides;
            if (Phase != HudDropoutPhase.Idle) {
                // A route or theme that differs from the one at Begin ends the dropout instead of
                // carrying it across.
                if (!eligible || input.FrameRoute != _route || input.Theme != _theme) {
                    End();
                } else {
                    Advance(now);
                }
            }
            float share = input.Share;
            if (share < OnsetRearm) {
                _onsetArmed = true;
            }
            if (share < MaxRearm) {
                _maxArmed = true;
            }
            bool onset = _onsetArmed && share >= OnsetInsanity;
            bool max = _maxArmed && share >= MaxInsanity;
            if (!onset && !max) {
                return;
            }
            // Ineligible while idle, the arming is left alone, so the dropout starts as soon as
            // the player is eligible if the share is still above the trigger.
            if (Phase == HudDropoutPhase.Idle && !eligible) {
                return;
            }
            // A trigger crossed during an open dropout is spent without starting another.
            if (onset) {
                _onsetArmed = false;
            }
            if (max) {
                _maxArmed = false;
            }
            // Advance may have ended the previous dropout this very frame, so a new one can start
            // at once.
            if (Phase == HudDropoutPhase.Idle) {
                Begin(now, in input);
            }
        }

        internal void End() {
            StockFactor = 1f;
            Phase = HudDropoutPhase.Idle;
        }

        internal void Reset(uint seed) {
            End();
            _seed = seed;
            _dropouts = 0;
            _onsetArmed = false;
            _maxArmed = false;
            _longerNext = false;
        }

        private void Begin(float now, in HudDropoutInput input) {
            // Each dropout in the sequence gets its own seed from the base; the first uses _seed
            // unchanged.
            uint seed = _seed + (uint)_dropouts * 0x9E3779B9u;
            _dropouts++;
            Longer = _longerNext;
            _longerNext = true;
            float draw = HudFlickerModel.Draw(seed, 0, SaltGone);
            // Example: a draw of 0.5 gives 3.5 s for a first dropout and 7.5 s for a later one, so
            // _goneEnd lands 5 s or 9 s after the start.
            GoneSeconds = Longer
                ? Lerp(LongerMinSeconds, LongerMaxSeconds, draw)
                : Lerp(GoneMinSeconds, GoneMaxSeconds, draw);
            _route = input.FrameRoute;
            _theme = input.Theme;
            _start = now;
            _goneEnd = now + LeadInSeconds + GoneSeconds;
            FillBulb(seed);
            Phase = HudDropoutPhase.LeadIn;
            // Runs at once so that the first frame already carries the bulb level.
            Advance(now);
        }

        private void Advance(float now) {
            if (Phase == HudDropoutPhase.LeadIn) {
                float elapsed = now - _start;
                if (elapsed < LeadInSeconds) {
                    // On the flicker route the frame is drawn elsewhere, so the stock HUD stays at
                    // full opacity.
                    StockFactor = _route ? 1f : Bulb(elapsed);
                    return;
                }
                StockFactor = 1f;
                // No return here: a frame that arrives past _goneEnd closes the dropout without
                // any frame spent in Gone.
                Phase = HudDropoutPhase.Gone;
            }
            if (now >= _goneEnd) {
                End();
            }
        }

        private float Bulb(float seconds) {
            // The cursor only moves forward, so times must not go backwards within a dropout;
            // FillBulb rewinds it. Times past the last segment keep that segment's level.
            while (_segment < _segments - 1 && seconds >= _segmentEnd[_segment]) {
                _segment++;
            }
            return _segmentLevel[_segment];
        }

        //Even segments are lit, odd ones are faults; the last stretch before the dark
        //stays nearly black.
        private void FillBulb(uint seed) {
            // For draws from 0 to 1, lastCut falls between 1.35 and 1.47 s, leaving one fault's
            // length of dark before the Gone phase.
            float lastCut = LeadInSeconds - Lerp(FaultMinSeconds, FaultMaxSeconds, HudFlickerModel.Draw(seed, 0, SaltLastCut));
            float elapsed = 0f;
            int index = 0;
            // One slot is kept back for the closing segment written after the loop.
            while (index < MaxSegments - 1) {
                float length;
                float level;
                if ((index & 1) == 0) {
                    // Lit stretches shrink from 0.25 s toward 0.04 s and are scaled by a 0.6–1.4
                    // jitter. Halfway through, at 0.75 s, the base length is 0.145 s.
                    length = Lerp(OnLongestSeconds, OnShortestSeconds, elapsed / LeadInSeconds)
                        * Lerp(OnJitterMin, OnJitterMax, HudFlickerModel.Draw(seed, index, SaltLength));
                    level = Lerp(OnLevelMin, 1f, HudFlickerModel.Draw(seed, index, SaltLevel));
                } else {
                    length = Lerp(FaultMinSeconds, FaultMaxSeconds, HudFlickerModel.Draw(seed, index, SaltLength));
                    // The first fault is always a dip to 0.25–0.6. Later faults cut to 0.02 when
                    // the kind draw is under CutShare.
                    level = index > 1 && HudFlickerModel.Draw(seed, index, SaltKind) < CutShare
                        ? 0.02f
                        : Lerp(DipLevelMin, DipLevelMax, HudFlickerModel.Draw(seed, index, SaltLevel));
                }
                elapsed += length;
                bool last = elapsed >= lastCut;
                // The piece that crosses lastCut is clipped to end there.
                _segmentEnd[index] = last ? lastCut : elapsed;
                _segmentLevel[index] = level;
                index++;
                if (last) {
                    break;
                }
            }
            // The closing segment runs nearly black at 0.02 from lastCut to the end of the
            // lead-in.
            _segmentEnd[index] = LeadInSeconds;
            _segmentLevel[index] = 0.02f;
            _segments = index + 1;
            _segment = 0;
        }

        private static float Lerp(float a, float b, float t) {
            return a + (b - a) * t;
        }
    }

    internal enum HudDropoutPhase {
        Idle,
        LeadIn,
        Gone
    }

    //What the driver reads from the game each frame; Share is an insanity share, not a
    //percentage.
    internal struct HudDropoutInput {
        internal bool Enabled;

        //A local player and a HUD exist.
        internal bool HasLocal;
        internal bool Alive;
        internal bool Controlled;

        //The ship has landed and the day is running.
        internal bool RoundLive;

        //Something else already hides the HUD.
        internal bool OtherTermHides;

        //Whether the flicker route draws the frame.
        internal bool FrameRoute;

        //The active HUD theme.
        internal HudTheme Theme;

        //The local player's insanity share from InsanityMeterReader.
        internal float Share;
    }
}
