using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>
/// The shape of the HUD flicker: when a burst starts, how its dips run,
/// and how deep each surface takes it.
///
/// Holds no game references. Timing is measured as phase through a gap that
/// shortens with insanity, with a jittered threshold per cycle, so
/// consecutive bursts do not fall on a clock face.
/// </summary>
internal sealed class HudFlickerModel
{
    /// <summary>The surfaces the flicker drives.</summary>
    internal const int SurfaceCount = 12;

    /// <summary>Insanity at which the bursts start. Below it the panes stay whole.</summary>
    internal const float OnsetInsanity = 0.4f;

    /// <summary>Gap between bursts at the onset, in seconds.</summary>
    internal const float GapSlowSeconds = 8f;

    /// <summary>Gap between bursts at full insanity.</summary>
    internal const float GapFastSeconds = 2f;

    /// <summary>Shortest the gap jitters to, as a share of the nominal gap.</summary>
    internal const float GapJitterMin = 0.75f;

    /// <summary>Longest it jitters to.</summary>
    internal const float GapJitterMax = 1.25f;

    /// <summary>Weight at which the fear loop comes in.</summary>
    internal const float FearVisibleWeight = 0.2f;

    /// <summary>How long the fear loop takes to fade out.</summary>
    internal const float FearFadeSeconds = 0.6f;

    /// <summary>The most dips one burst carries.</summary>
    internal const int MaxDips = 5;

    /// <summary>Fewest dips at the onset.</summary>
    internal const float DipsMinAtOnset = 1f;

    /// <summary>Fewest dips at full fear.</summary>
    internal const float DipsMinAtFull = 2f;

    /// <summary>Most dips at the onset.</summary>
    internal const float DipsMaxAtOnset = 1f;

    /// <summary>Most dips at full fear.</summary>
    internal const float DipsMaxAtFull = 5f;

    /// <summary>Shortest dip at the onset.</summary>
    internal const float DipSecondsMinAtOnset = 0.05f;

    /// <summary>Shortest dip at full fear.</summary>
    internal const float DipSecondsMinAtFull = 0.04f;

    /// <summary>Longest dip at the onset.</summary>
    internal const float DipSecondsMaxAtOnset = 0.08f;

    /// <summary>Longest dip at full fear.</summary>
    internal const float DipSecondsMaxAtFull = 0.12f;

    /// <summary>The shortest gap between two dips.</summary>
    internal const float DipGapMinSeconds = 0.04f;

    /// <summary>The longest gap between two dips.</summary>
    internal const float DipGapMaxSeconds = 0.12f;

    /// <summary>Shallowest dip depth at the onset.</summary>
    internal const float DepthMinAtOnset = 0.2f;

    /// <summary>Shallowest dip depth at full fear.</summary>
    internal const float DepthMinAtFull = 0.45f;

    /// <summary>Deepest dip depth at the onset.</summary>
    internal const float DepthMaxAtOnset = 0.3f;

    /// <summary>Deepest dip depth at full fear.</summary>
    internal const float DepthMaxAtFull = 0.8f;

    /// <summary>
    /// How far, in seconds, the most-delayed surface trails the first, so a
    /// burst reads as cascading across the set.
    /// </summary>
    internal const float SurfaceDelayMax = 0.06f;

    /// <summary>
    /// Each surface's share of the depth is drawn between these two, so every
    /// one does not carry the same fraction of the burst.
    /// </summary>
    internal const float ShareMin = 0.7f;

    /// <summary>Upper end of the share.</summary>
    internal const float ShareMax = 1f;

    /// <summary>
    /// How far a flutter dims a lit pane at full light strength. It is
    /// constant, not fear-scaled.
    /// </summary>
    internal const float FlutterDim = 0.2f;

    /// <summary>Shortest gap between flutters.</summary>
    internal const float FlutterGapMin = 10f;

    /// <summary>Longest gap between flutters.</summary>
    internal const float FlutterGapMax = 20f;

    /// <summary>Shortest flutter.</summary>
    internal const float FlutterMinSeconds = 0.03f;

    /// <summary>Longest flutter.</summary>
    internal const float FlutterMaxSeconds = 0.07f;

    /// <summary>
    /// Each kind of draw has its own salt, so draws for the same burst index do not repeat.
    /// Per-surface salts add the surface index 1 to 11: SaltDelay + 11 = 139 stays below SaltShare
    /// (192), and SaltFearDelay + 11 = 331 stays below SaltFearShare (384).
    /// </summary>
    private const int SaltGap = 1;
    private const int SaltCount = 2;
    private const int SaltPick = 3;
    private const int SaltDip = 16;
    private const int SaltDelay = 128;
    private const int SaltShare = 192;
    private const int SaltFlutterGap = 256;
    private const int SaltFlutterSurface = 257;
    private const int SaltFlutterLength = 258;
    private const int SaltFearDelay = 320;
    private const int SaltFearShare = 384;

    // The route a step ran on: the helmet's own frame, or stock's opacity.
    private const int RouteFrame = 1;
    private const int RouteStock = 2;

    private readonly IHudSoundOut _sound;
    /// <summary>
    /// One multiplier per surface, where 1 is whole and 1 − dip is dimmed.
    /// </summary>
    private readonly float[] _multiplier = new float[SurfaceCount];
    private readonly float[] _delay = new float[SurfaceCount];
    private readonly float[] _share = new float[SurfaceCount];
    // The dips of a burst that has no sound behind it: when each starts and
    // ends after the burst's start, and how deep it goes.
    private readonly float[] _dipStart = new float[MaxDips];
    private readonly float[] _dipEnd = new float[MaxDips];
    private readonly float[] _dipDepth = new float[MaxDips];
    /// <summary>
    /// The fear-loop delay is counted in samples of the loop, unlike _delay, which is in seconds.
    /// </summary>
    private readonly int[] _fearDelay = new int[SurfaceCount];
    private readonly float[] _fearShare = new float[SurfaceCount];

    private uint _seed;
    private int _bursts;
    private float _threshold;
    private float _phase;
    private float _lastNow;
    private bool _on;
    private bool _burstActive;
    private float _burstStart;
    private float _burstEnd;
    private int _dipCount;

    // The dip table of the burst sound that is playing, if any.
    private HudSoundDipTable _burstTable;
    // Where that sound has been heard to, or -1 before it is.
    private int _burstAt;

    private bool _dirty;
    private int _changed;

    /// <summary>
    /// Negative infinity means no flutter is scheduled. The next lit step reaches Flutter, which
    /// then only schedules one.
    /// </summary>
    private float _flutterNext = float.NegativeInfinity;
    private int _flutters;
    private bool _flutterActive;
    private float _flutterEnd;
    private int _flutterSurface;
    private float _flutterDip;
    private bool _leadIn;
    private bool _leadInBurst;
    private bool _afraid;
    private bool _fearLoop;
    /// <summary>
    /// -1 while the fear loop is not heard; otherwise its play position in samples.
    /// </summary>
    private int _fearAt = -1;
    private float _fearGain;
    private float _fadeStart;
    private int _fears;
    private bool _fearWrapped;
    // What the last step ran on and whether its round was live, so a route
    // switch or a round ending resets the pass.
    private int _route;
    private HudTheme _theme;
    private bool _roundLive;

    /// <summary>
    /// With the silent output every Play fails. The fear loop never starts and gap-timed bursts are
    /// never sounded, so only lead-in bursts, hits and flutters dip.
    /// </summary>
    internal HudFlickerModel(uint seed) : this(seed, Silent.Instance)
    {
    }

    internal HudFlickerModel(uint seed, IHudSoundOut sound)
    {
        _sound = sound;
        // Reset also stops both voices on the sound output, so that output must already be set.
        Reset(seed);
    }

    internal int Bursts => _bursts;

    /// <summary>The factor the stock route puts the HUD's opacity flicker at.</summary>
    internal float StockFactor { get; private set; } = 1f;

    /// <summary>The surfaces whose multiplier changed on the latest step, as bits.</summary>
    internal int Changed => _changed;

    /// <summary>
    /// One bit per surface. Twelve surfaces use bits 0 to 11 of the int.
    /// </summary>
    internal static int Bit(HudFlickerSurface surface) => 1 << (int)surface;

    internal float Multiplier(HudFlickerSurface surface)
    {
        int index = (int)surface;
        // The uint cast turns a negative index into a large one, so out-of-range surfaces on
        // either side answer whole (1).
        return (uint)index < SurfaceCount ? _multiplier[index] : 1f;
    }

    internal float BurstDelay(HudFlickerSurface surface) => _delay[(int)surface];

    internal float BurstShare(HudFlickerSurface surface) => _share[(int)surface];

    internal int FearDelay(HudFlickerSurface surface) => _fearDelay[(int)surface];

    internal float FearShare(HudFlickerSurface surface) => _fearShare[(int)surface];

    /// <summary>
    /// 0 below <see cref="OnsetInsanity"/>, 1 at full, linear between, so the
    /// bursts build from nothing rather than starting at full depth.
    /// </summary>
    internal static float Rise(float insanity01)
    {
        float t = (insanity01 - OnsetInsanity) / FearFadeSeconds;
        return t > 0f ? (t < 1f ? t : 1f) : 0f;
    }

    /// <summary>Where the stock fear weight stands on the same scale as <see cref="Rise"/>.</summary>
    internal static float FearRise(float weight)
    {
        float t = (weight - FearVisibleWeight) / DepthMaxAtFull;
        return t > 0f ? (t < 1f ? t : 1f) : 0f;
    }

    /// <summary>
    /// The burst's dip count: a draw between two bounds that grow with fear,
    /// so a burst at the onset is one dip and at full fear is up to five.
    /// </summary>
    internal static int DipCount(uint seed, int burst, float r)
    {
        // Adding 0.5 before truncating rounds to the nearest count. At r = 0.5, min = round(1.5) =
        // 2 and max = round(3) = 3, so the count is 2 or 3.
        int min = (int)(Lerp(DipsMinAtOnset, DipsMinAtFull, r) + 0.5f);
        int max = (int)(Lerp(DipsMaxAtOnset, DipsMaxAtFull, r) + 0.5f);
        int count = min + (int)(Draw(seed, burst, SaltCount) * (max - min + 1));
        // Draw is below 1, so the count should not pass max. The cap holds it there if the product
        // rounds up.
        return count > max ? max : count;
    }

    internal int Reset(uint seed)
    {
        _sound.Stop(HudVoice.Fear);
        _sound.Stop(HudVoice.Burst);
        int changed = 0;
        for (int index = 0; index < SurfaceCount; index++)
        {
            // Only surfaces that were not already whole are reported.
            if (_multiplier[index] != 1f)
            {
                changed |= 1 << index;
            }

            _multiplier[index] = 1f;
        }

        _seed = seed;
        _bursts = 0;
        // The first threshold uses index 0. Each later one is drawn from the burst count after the
        // increment, so every cycle gets its own threshold.
        _threshold = Jitter(0);
        _phase = 0f;
        _on = false;
        _burstActive = false;
        _burstTable = null;
        _dirty = false;
        _flutterNext = float.NegativeInfinity;
        _flutters = 0;
        _flutterActive = false;
        _leadIn = false;
        _leadInBurst = false;
        _afraid = false;
        _fearLoop = false;
        _fears = 0;
        _fearAt = -1;
        StockFactor = 1f;
        // Changed also reports what the reset restored.
        return _changed = changed;
    }

    /// <summary>
    /// Advances <see cref="Multiplier"/>. <paramref name="now"/> is unscaled
    /// time; <paramref name="light"/> is the current lighting strength.
    /// </summary>
    internal void Step(float now, float insanity01, float light, float hitBrightness, int showing,
        bool leadIn = false, float fear = 0f)
    {
        // Changed holds only this step's bits, never an accumulation.
        _changed = 0;
        float strength = VisorHudLightModel.ClampStrength(light);

        // Flutters only run under light; without it any pending one is dropped.
        if (strength > 0f)
        {
            if (_flutterActive && now >= _flutterEnd)
            {
                _flutterActive = false;
            }

            if (now >= _flutterNext)
            {
                Flutter(now, strength, showing);
            }
        }
        else if (_flutterActive || _flutterNext != float.NegativeInfinity)
        {
            _flutterActive = false;
            _flutterNext = float.NegativeInfinity;
        }

        // A lit pane at the hit's brightness, as a dip below one.
        // hitBrightness of 1 means no hit, where no dip applies at all.
        float hitDip = hitBrightness < 1f
            ? 1f - VisorHudLightPlan.SurfaceAlpha(hitBrightness, strength)
            : 0f;

        // On the falling edge of lead-in, its forced burst is cut and the gap starts fresh.
        if (_leadIn && !leadIn)
        {
            EndLeadIn();
        }

        _leadIn = leadIn;

        // Bursts need both light and insanity at or past the onset.
        bool fearing = strength > 0f && insanity01 >= OnsetInsanity;
        float r = fearing ? Rise(insanity01) : 0f;
        // The loop arms with stock's weight, not insanity.
        Fear(now, strength > 0f && fear >= FearVisibleWeight);

        bool running = leadIn || fearing;
        // Nothing to do only when no surface was left dimmed last step (_dirty). Otherwise one
        // more pass runs to put those surfaces back to 1.
        if (!running && hitDip == 0f && !_flutterActive && !_dirty && !_fearLoop)
        {
            _on = false;
            EndBurst();
            return;
        }

        if (running)
        {
            // A lead-in runs at full rise regardless of insanity.
            Advance(now, leadIn ? 1f : r, leadIn);
        }
        else
        {
            _on = false;
            EndBurst();
            // Phase resets so the next insane spell waits a whole gap from 0.
            _phase = 0f;
        }

        // The fear loop's depth follows whichever is higher: stock's fear weight or the insanity
        // rise.
        float depthR = FearRise(fear);
        if (r > depthR)
        {
            depthR = r;
        }

        // Each surface takes the deepest of the hit, the burst, the fear
        // loop and a flutter.
        HudSoundDipTable fearLoop = HudSoundDips.FearLoop;
        bool any = false;
        // Surface 0 is never dimmed by the model: it stays at the 1 Reset gives it.
        for (int index = 1; index < SurfaceCount; index++)
        {
            float share = BurstDip(index, now, r);
            float dip = hitDip > share ? hitDip : share;
            if (_fearAt >= 0)
            {
                int at = _fearAt - _fearDelay[index];
                // A surface delayed past the loop's current position reads from the end of the
                // previous cycle once the loop has wrapped. For example, position 10 with a delay
                // of 40 reads Samples − 30.
                int level = at < 0 && _fearWrapped ? at + fearLoop.Samples : at;
                float fearDip = Depth(fearLoop.LevelAt(level), depthR) * _fearShare[index] * _fearGain;
                if (fearDip > dip)
                {
                    dip = fearDip;
                }
            }

            if (_flutterActive && index == _flutterSurface && _flutterDip > dip)
            {
                dip = _flutterDip;
            }

            float value = 1f - dip;
            // Only a changed value sets a bit, so HudFlicker rewrites only those surfaces.
            if (value != _multiplier[index])
            {
                _multiplier[index] = value;
                _changed |= 1 << index;
            }

            any |= dip > 0f;
        }

        // Any dip this step keeps the next step from taking the early exit, so a dimmed surface is
        // restored.
        _dirty = any;
    }

    /// <summary>
    /// One rendered frame, already sorted into a route's inputs: a frame that
    /// cannot show it settles whatever was last written and is not stepped,
    /// so hiding mid-pass cannot leave a surface dimmed.
    /// </summary>
    internal void Step(float now, in HudFlickerInput input)
    {
        int route = input.FrameRoute ? RouteFrame : RouteStock;
        // Reset only on a change, not per step.
        bool switched = route != _route || input.Theme != _theme || (_roundLive && !input.RoundLive);
        _route = route;
        _theme = input.Theme;
        _roundLive = input.RoundLive;
        bool off = !input.Alive || !input.HudShown;
        int ended = 0;
        // Quiet skips a reset that would change nothing, so a hidden HUD does not reseed or stop
        // sounds every frame.
        if ((off || switched) && !Quiet)
        {
            // The new seed is derived from the current one, so after a reset the draws continue
            // from a different point.
            ended = Reset(Mix(_seed + 0x9E3779B9u));
        }

        if (off)
        {
            // While off, Changed carries only the reset's bits; it is 0 when the model was already
            // quiet.
            _changed = ended;
            return;
        }

        // Outside a live round the fear weight counts as 0, which lets the fear loop fade out.
        float fear = input.RoundLive ? input.FearWeight : 0f;
        if (input.FrameRoute)
        {
            Step(now, input.Insanity, input.Light, input.HitBrightness, input.Showing, input.LeadIn, fear);
        }
        else
        {
            StepStock(now, fear, input.Immersion);
        }
        // The inner step clears _changed first, so the reset's bits are merged back afterwards.
        _changed |= ended;
    }

    // Whether a Reset would change nothing.
    private bool Quiet => !_burstActive && !_dirty && !_on && !_afraid && !_fearLoop && !_flutterActive
        && _flutterNext == float.NegativeInfinity && !_leadIn && StockFactor == 1f;

    private void StepStock(float now, float fear, bool on)
    {
        _changed = 0;
        Fear(now, on && fear >= FearVisibleWeight);
        // The stock route dims through the opacity factor from the fear loop alone. No bursts,
        // flutters or hits are applied here.
        StockFactor = _fearAt >= 0
            ? 1f - Depth(HudSoundDips.FearLoop.LevelAt(_fearAt), FearRise(fear)) * _fearGain
            : 1f;
    }

    private void Fear(float now, bool afraid)
    {
        // On the rising edge, a loop that is still fading is brought back to full gain in place
        // rather than restarted.
        if (afraid && !_afraid)
        {
            if (_fearLoop)
            {
                _fearGain = 1f;
                _sound.SetGain(HudVoice.Fear, 1f);
            }
            else
            {
                StartFear();
            }
        }
        else if (!afraid && _fearLoop)
        {
            // The first step after fear drops marks the fade's start. 0.3 s later the gain is 1 −
            // 0.3/0.6 = 0.5.
            if (_afraid)
            {
                _fadeStart = now;
            }

            float gain = 1f - (now - _fadeStart) / FearFadeSeconds;
            if (gain <= 0f)
            {
                _sound.Stop(HudVoice.Fear);
                _fearLoop = false;
            }
            else if (gain != _fearGain)
            {
                _fearGain = gain;
                _sound.SetGain(HudVoice.Fear, gain);
            }
        }

        _afraid = afraid;

        int was = _fearAt;
        // A loop that is playing but not heard this step counts as unheard (-1) for the dips.
        _fearAt = _fearLoop && _sound.TryHeard(HudVoice.Fear, out int at, out _) ? at : -1;
        // The loop running forward past its end is one cycle, not a rewind.
        if (_fearAt >= 0 && _fearAt < was)
        {
            _fearWrapped = true;
        }
    }

    private void StartFear()
    {
        // If Play fails the loop stays off. It is tried again only on the next rising edge of
        // fear.
        _fearLoop = _sound.Play(HudVoice.Fear, HudSound.FearLoop, loop: true);
        if (!_fearLoop)
        {
            return;
        }

        _fearGain = 1f;
        _fearWrapped = false;

        // One draw per loop, so the surfaces answer it in an order, not together.
        int index = _fears++;
        // Seconds times the loop's sample frequency gives the largest delay in samples.
        float delayScale = SurfaceDelayMax * HudSoundDips.FearLoop.Frequency;
        for (int surface = 1; surface < SurfaceCount; surface++)
        {
            _fearDelay[surface] = (int)(delayScale * Unit(index, SaltFearDelay + surface));
            // Each surface takes 70% to 100% of the loop's depth.
            _fearShare[surface] = Lerp(ShareMin, ShareMax, Unit(index, SaltFearShare + surface));
        }

        // A sounding burst stops when the fear loop starts.
        if (_burstTable != null)
        {
            EndBurst();
        }
    }

    private void Flutter(float now, float strength, int showing)
    {
        // The first call only schedules: a flutter waits out one interval
        // like the rest.
        if (_flutterNext != float.NegativeInfinity)
        {
            int index = _flutters++;
            _flutterSurface = PickSurface(index, showing);
            // Surface 0 is the "none showing" answer. With nothing showing no flutter runs, but
            // the next one is still scheduled.
            _flutterActive = _flutterSurface != 0;
            if (_flutterActive)
            {
                // A flutter dims the pane to brightness 1 − 0.2 × strength before the light
                // mapping, e.g. 0.8 at full strength.
                _flutterDip = 1f - VisorHudLightPlan.SurfaceAlpha(
                    1f - FlutterDim * strength, strength);
                _flutterEnd = now + Lerp(FlutterMinSeconds, FlutterMaxSeconds, Unit(index, SaltFlutterLength));
            }
        }

        // The gap is drawn from the count after any increment, so consecutive gaps differ. Each is
        // 10 to 20 s.
        _flutterNext = now + Lerp(FlutterGapMin, FlutterGapMax, Unit(_flutters, SaltFlutterGap));
    }

    /// <summary>
    /// Picks one of the showing surfaces past the first, or 0 when none shows.
    /// </summary>
    private int PickSurface(int index, int showing)
    {
        int count = 0;
        for (int surface = 1; surface < SurfaceCount; surface++)
        {
            count += (showing >> surface) & 1;
        }

        if (count == 0)
        {
            return 0;
        }

        // The cap guards against the product rounding up to count.
        int pick = (int)(Unit(index, SaltFlutterSurface) * count);
        if (pick >= count)
        {
            pick = count - 1;
        }

        for (int surface = 1; surface < SurfaceCount; surface++)
        {
            // Counts down through the showing surfaces and returns the pick-th set bit, skipping
            // surface 0.
            if ((showing >> surface & 1) != 0 && pick-- == 0)
            {
                return surface;
            }
        }

        return 0;
    }

    private void EndLeadIn()
    {
        // A burst the lead-in forced ends with it, and the next cycle starts
        // from a fresh phase.
        if (_leadInBurst)
        {
            _burstActive = false;
        }

        _leadInBurst = false;
        _on = false;
        _phase = 0f;
        _dirty = true;
    }

    private void Advance(float now, float r, bool backToBack)
    {
        // The first step of a run starts at phase 0 and sets the clock, so time spent idle is not
        // counted.
        if (!_on)
        {
            _on = true;
            _phase = 0f;
            _lastNow = now;
        }

        // The gap runs from GapSlowSeconds at the onset to GapFastSeconds at
        // full insanity, continuously.
        float dt = now - _lastNow;
        _lastNow = now;
        // A step with no time passed, or with time going back, leaves the phase alone.
        if (dt > 0f)
        {
            // At r = 0.5 the gap is 8 + (2 − 8) × 0.5 = 5 s, so one second adds 0.2 phase. A
            // threshold of 0.75 to 1.25 puts the burst 3.75 to 6.25 s out.
            _phase += dt / (GapSlowSeconds + (GapFastSeconds - GapSlowSeconds) * r);
        }

        if (_burstTable != null)
        {
            HearBurst();
        }
        else if (_burstActive && now - _burstStart >= _burstEnd)
        {
            _burstActive = false;
        }

        // Phase keeps rising while a burst runs, and Schedule zeroes it when the next one starts.
        if (_burstActive || (!backToBack && _phase < _threshold))
        {
            return;
        }

        // A lead-in bursts back to back, not on the gap's clock.
        if (backToBack)
        {
            StartBurst(now, r);
        }
        else
        {
            SoundBurst(r);
        }

        // Marks a burst the lead-in forced, so EndLeadIn can cut it.
        _leadInBurst = backToBack;
    }

    /// <summary>
    /// Drops the burst once its sound is no longer heard or has passed the
    /// end of its dip table.
    /// </summary>
    private void HearBurst()
    {
        // The burst ends once its sound is no longer heard or has passed the end of its table.
        if (!_sound.TryHeard(HudVoice.Burst, out _burstAt, out int length) || _burstAt >= _burstTable.Samples)
        {
            _burstAt = -1;
            _burstTable = null;
            _burstActive = false;
        }
    }

    private void EndBurst()
    {
        if (_burstTable != null)
        {
            _sound.Stop(HudVoice.Burst);
            _burstTable = null;
        }

        _burstActive = false;
    }

    /// <summary>
    /// Plays a burst sound and reads the dips out of it as it plays, so what
    /// the player hears is what the HUD does. One count, drawn once, so the
    /// notches heard and the dips taken cannot disagree.
    /// </summary>
    private void SoundBurst(float r)
    {
        // Scheduling comes first, so the next threshold and phase move on even when the fear loop
        // keeps this burst silent.
        int burst = Schedule();
        // The fear loop plays alone: the burst is scheduled but not sounded.
        if (_fearLoop)
        {
            return;
        }
        // The same drawn count picks both the sound and its dip table.
        int dips = HudSoundDips.PickBurst(DipCount(_seed, burst, r), Unit(burst, SaltPick));
        if (!_sound.Play(HudVoice.Burst, HudSounds.Burst(dips), loop: false))
        {
            return;
        }

        // Delays and shares are redrawn only after Play succeeds. A failed play keeps the previous
        // ones.
        DrawSurfaces(burst);
        _burstTable = HudSoundDips.Burst(dips);
        _burstAt = -1;
        _burstActive = true;
    }

    private void StartBurst(float now, float r)
    {
        int burst = Schedule();
        _dipCount = DipCount(_seed, burst, r);
        float lowSeconds = Lerp(DipSecondsMinAtOnset, DipSecondsMinAtFull, r);
        float highSeconds = Lerp(DipSecondsMaxAtOnset, DipSecondsMaxAtFull, r);
        float lowDepth = Lerp(DepthMinAtOnset, DepthMinAtFull, r);
        float highDepth = Lerp(DepthMaxAtOnset, DepthMaxAtFull, r);

        // The burst ends once the most-delayed surface has finished its last dip.
        float at = 0f;
        for (int index = 0; index < _dipCount; index++)
        {
            // Four salts apart per dip: hold, gap and depth each get their own draw.
            int salt = SaltDip + 4 * index;
            _dipStart[index] = at;
            at += Lerp(lowSeconds, highSeconds, Unit(burst, salt));
            _dipEnd[index] = at;
            _dipDepth[index] = Lerp(lowDepth, highDepth, Unit(burst, salt + 2));
            at += Lerp(DipGapMinSeconds, DipGapMaxSeconds, Unit(burst, salt + 1));
        }

        // DipCount is at least 1, so the last dip exists. At r = 0 that is one dip of 0.05 to 0.08
        // s, and the burst lasts that plus 0.06 s.
        _burstEnd = _dipEnd[_dipCount - 1] + SurfaceDelayMax;
        DrawSurfaces(burst);
        _burstStart = now;
        _burstActive = true;
    }

    private int Schedule()
    {
        int burst = _bursts++;
        // The next cycle's threshold is drawn from the new burst count.
        _threshold = Jitter(_bursts);
        _phase = 0f;
        return burst;
    }

    private void DrawSurfaces(int burst)
    {
        for (int index = 1; index < SurfaceCount; index++)
        {
            _delay[index] = SurfaceDelayMax * Unit(burst, SaltDelay + index);
            _share[index] = Lerp(ShareMin, ShareMax, Unit(burst, SaltShare + index));
        }
    }

    /// <summary>
    /// What a surface takes from the running burst this frame: from the
    /// burst's own dips when it has no sound, from the heard level of its
    /// sound when it has.
    /// </summary>
    private float BurstDip(int surface, float now, float r)
    {
        if (!_burstActive)
        {
            return 0f;
        }

        if (_burstTable == null)
        {
            // The delay shifts each surface's clock back, so a surface sees nothing before its own
            // start.
            return DipDepth(now - _burstStart - _delay[surface]) * _share[surface];
        }

        // Before the sound is first heard, no surface dips.
        if (_burstAt < 0)
        {
            return 0f;
        }

        // The delay in seconds becomes samples at the table's frequency. A surface not yet reached
        // passes a negative position.
        int at = _burstAt - (int)(_delay[surface] * _burstTable.Frequency);
        return Depth(_burstTable.LevelAt(at), r) * _share[surface];
    }

    private float DipDepth(float t)
    {
        for (int index = 0; index < _dipCount; index++)
        {
            if (t >= _dipStart[index] && t < _dipEnd[index])
            {
                return _dipDepth[index];
            }
        }

        return 0f;
    }

    private sealed class Silent : IHudSoundOut
    {
        internal static readonly Silent Instance = new();

        public bool Play(HudVoice voice, HudSound sound, bool loop) => false;

        public bool PlayOneShot(HudVoice voice, HudSound sound) => false;

        public void SetGain(HudVoice voice, float gain)
        {
        }

        public void Stop(HudVoice voice)
        {
        }

        public bool TryHeard(HudVoice voice, out int samples, out int length)
        {
            samples = 0;
            length = 0;
            return false;
        }
    }

    private static float Depth(float level, float r)
    {
        // A negative level means no dip. Otherwise the level runs from the shallowest to the
        // deepest depth at this rise.
        return level < 0f ? 0f : Lerp(Lerp(DepthMinAtOnset, DepthMinAtFull, r), Lerp(DepthMaxAtOnset, DepthMaxAtFull, r), level);
    }

    private float Jitter(int burst)
    {
        return Lerp(GapJitterMin, GapJitterMax, Unit(burst, SaltGap));
    }

    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    private float Unit(int index, int salt)
    {
        return Draw(_seed, index, salt);
    }

    internal static float Draw(uint seed, int index, int salt)
    {
        // A pure function of seed, index and salt, so any burst's values can be drawn again from
        // its number alone.
        uint h = Mix(Mix((seed ^ 0x9E3779B9u) + (uint)index * 0x85EBCA6Bu) + (uint)salt * 0xC2B2AE35u);
        // The top 24 bits scaled by 2^-24 give [0, 1) exactly in a float. The largest value is
        // (2^24 − 1)/2^24.
        return (h >> 8) * (1f / 16777216f);
    }

    private static uint Mix(uint h)
    {
        // Xor-shifts and multiplies by odd constants are each invertible, so distinct inputs never
        // collide.
        h ^= h >> 16;
        h *= 0x7FEB352Du;
        h ^= h >> 15;
        h *= 0x846CA68Bu;
        h ^= h >> 16;
        return h;
    }
}
