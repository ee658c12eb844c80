namespace SYVADEX;

/// <summary>The outcome of one health event the stage must act on.</summary>
internal readonly struct VisorCrackHit
{
    /// <summary>The committed level before the event.</summary>
    internal readonly int Previous;

    /// <summary>The committed level after it (unchanged when the level did not rise).</summary>
    internal readonly int Level;

    /// <summary>False when the event's cause leaves the visor untouched.</summary>
    internal readonly bool Counted;

    /// <summary>The sample to play for the rise.</summary>
    internal readonly VisorCrackSound Sound;

    internal VisorCrackHit(int previous, int level, bool counted, VisorCrackSound sound)
    {
        Previous = previous;
        Level = level;
        Counted = counted;
        Sound = sound;
    }

    /// <summary>True when the crack level actually rose.</summary>
    internal bool Rose => Level > Previous;
}

/// <summary>
/// The look one frame draws: the front (the fractional level the crack has reached), the flash
/// strength, the shard scale (1 at rest), and the tips' visibility (1 while growing, fading after).
/// </summary>
internal readonly struct VisorCrackLook
{
    internal readonly float Front;

    internal readonly float Flash;

    internal readonly float Shard;

    internal readonly float Tip;

    internal VisorCrackLook(float front, float flash, float shard, float tip)
    {
        Front = front;
        Flash = flash;
        Shard = shard;
        Tip = tip;
    }

    /// <summary>The look with no cracks.</summary>
    internal static readonly VisorCrackLook Rest = new VisorCrackLook(0f, 0f, 1f, 0f);
}

/// <summary>
/// The crack state: the committed level follows health, and a front grows toward it one level
/// segment at a time at fixed speeds, or recedes at one level per second after a heal. The model
/// also gives the flash, shard and tip values the composite draws. No Unity types; time is passed in.
/// </summary>
internal sealed class VisorCrackModel
{
    /// <summary>Health thresholds, the vanilla rule verbatim.</summary>
    internal const int Level1Health = 75;

    internal const int Level2Health = 45;

    internal const int Level3Health = 19;

    /// <summary>The highest crack level.</summary>
    internal const int MaxLevel = 3;

    /// <summary>Seconds the front takes to cross the first level, the second, and every segment
    /// after.</summary>
    internal const float GrowLevel1Seconds = 0.45f;

    internal const float GrowLevel2Seconds = 0.6f;

    internal const float GrowBreakSeconds = 0.42f;

    /// <summary>The flash after a rise: a quadratic fade over 0.3 s, full strength for a rise to
    /// level 3 and <see cref="FlashSmall"/> otherwise.</summary>
    internal const float FlashSeconds = 0.3f;

    internal const float FlashSmall = 0.22f;

    /// <summary>The shard burst once a level-3 front passes the break point: the scale rises by
    /// <see cref="ShardOvershoot"/> and fades quadratically over 0.4 s.</summary>
    internal const float ShardSeconds = 0.4f;

    internal const float ShardOvershoot = 0.9f;

    /// <summary>Seconds the crack tips take to fade once growth stops.</summary>
    internal const float TipFadeSeconds = 0.12f;

    /// <summary>The front position where a level-3 rise breaks the visor.</summary>
    internal const float BreakFront = 2f;

    /// <summary>Seconds per level the front takes to recede after a heal.</summary>
    internal const float RecedeSeconds = 1f;

    /// <summary>The crack sound's volume.</summary>
    internal const float SfxVolume = 0.8f;

    /// <summary>
    /// False until the first Retarget after a Repair. While false, FrontAt returns 0, Sample
    /// returns Rest and ShownLevel returns Level.
    /// </summary>
    private bool _hasRise;

    /// <summary>The front and time the current rise or recede started from.</summary>
    private float _anchorFront;

    private float _anchorTime;

    /// <summary>
    /// The start time and target level of the last rise drive the flash's fade and strength.
    /// </summary>
    private float _riseTime;

    private int _riseLevel;

    /// <summary>
    /// The time the front reaches Level. From then on FrontAt returns Level exactly.
    /// </summary>
    private float _stopTime;

    /// <summary>
    /// The time the crack tips start to fade.
    /// </summary>
    private float _growStopTime;

    private bool _hasBreak;

    private float _breakTime;

    /// <summary>The committed crack level (0 none, 1-3 crack lines rendered).</summary>
    internal int Level { get; private set; }

    /// <summary>The vanilla rule: level 3 at 19 health or below, 2 at 45 or below, 1 at 75 or below,
    /// else none.</summary>
    internal static int LevelForHealth(int health)
    {
        if (health <= Level3Health)
        {
            return 3;
        }
        if (health <= Level2Health)
        {
            return 2;
        }
        return health <= Level1Health ? 1 : 0;
    }

    /// <summary>Suffocation, drowning and abandonment leave the visor untouched; every other cause
    /// counts.</summary>
    internal static bool CracksOnCause(CauseOfDeath cause)
    {
        if (cause == CauseOfDeath.Suffocation)
        {
            return false;
        }
        return !(cause == CauseOfDeath.Drowning || cause == CauseOfDeath.Abandoned);
    }

    /// <summary>The sample a rise plays: none with no rise, hard for a rise to level 3 or by two or
    /// more levels, light otherwise.</summary>
    internal static VisorCrackSound SoundFor(int from, int to)
    {
        if (to <= from)
        {
            return VisorCrackSound.None;
        }
        // For example, 0→1 and 1→2 play Light, while 0→2 and 2→3 play Hard.
        return to >= 3 || to - from >= 2 ? VisorCrackSound.Hard : VisorCrackSound.Light;
    }

    /// <summary>Applies one health event. Ignored causes and events that do not raise the level commit
    /// nothing; a rise retargets the front from where it is now, and a rise to level 3 schedules the
    /// shard burst for when the front reaches the break point.</summary>
    internal VisorCrackHit OnHit(int healthAfter, CauseOfDeath cause, float now)
    {
        int previous = Level;
        if (!CracksOnCause(cause))
        {
            return new VisorCrackHit(previous, previous, counted: false, VisorCrackSound.None);
        }
        int next = LevelForHealth(healthAfter);
        if (next <= previous)
        {
            return new VisorCrackHit(previous, previous, counted: true, VisorCrackSound.None);
        }
        // A non-finite time falls back to the last anchor time, or to 0 before any rise, so NaN
        // never reaches the anchors.
        float stamp = IsFinite(now) ? now : _hasRise ? _anchorTime : 0f;
        float front = FrontAt(stamp);
        // Retargeting from the current front lets a rise that comes mid-growth or mid-recede carry
        // on from where the crack is, without a jump.
        Retarget(next, front, stamp);
        if (next <= front)
        {
            // The front already reached the new level: nothing is left to develop, so no flash or sound.
            return new VisorCrackHit(previous, next, counted: true, VisorCrackSound.None);
        }
        _riseTime = stamp;
        _riseLevel = next;
        _growStopTime = _stopTime;
        // The break is scheduled only if the front has not yet passed it. From a front of 0 it
        // comes 0.45 + 0.6 = 1.05 s after the hit.
        if (next >= 3 && front <= BreakFront)
        {
            _hasBreak = true;
            _breakTime = stamp + RunSeconds(front, BreakFront);
        }
        return new VisorCrackHit(previous, next, counted: true,
            SoundFor(System.Math.Max(previous, (int)System.Math.Floor(front)), next));
    }

    /// <summary>Applies a health change that is not a hit. Only a lower level is committed: the front
    /// recedes toward it, and a shard burst that has not started yet is cancelled. Returns the level
    /// before the change.</summary>
    internal int OnHealth(int health, float now)
    {
        int previous = Level;
        int target = LevelForHealth(health);
        if (target >= previous)
        {
            return previous;
        }
        float stamp = IsFinite(now) ? now : _anchorTime;
        float front = FrontAt(stamp);
        Retarget(target, front, stamp);
        // If the front is above the new target it now recedes, so the tips start fading now, or
        // keep an earlier fade time. Otherwise growth toward the lower target continues and the
        // tips stay until the new stop time.
        _growStopTime = front > target ? System.Math.Min(_growStopTime, stamp) : _stopTime;
        // A burst that has not started yet is cancelled. One already under way plays out.
        if (_hasBreak && _breakTime > stamp)
        {
            _hasBreak = false;
        }
        return previous;
    }

    /// <summary>The level shown now: the larger of the committed level and the front rounded up.</summary>
    internal int ShownLevel(float now)
    {
        if (!_hasRise)
        {
            return Level;
        }
        float front = FrontAt(IsFinite(now) ? now : _anchorTime);
        // Rounding up means a partly drawn level counts. A front receding through 2.4 toward 1
        // still shows level 3.
        return System.Math.Max(Level, (int)System.Math.Ceiling(front));
    }

    /// <summary>The look one frame draws.</summary>
    internal VisorCrackLook Sample(float now)
    {
        if (!_hasRise)
        {
            return VisorCrackLook.Rest;
        }
        if (!IsFinite(now))
        {
            now = _anchorTime;
        }
        float front = FrontAt(now);
        // Elapsed time is clamped at 0, so the clock running backwards can never push the flash
        // above full. At 0.15 s, linear is 0.5, giving a flash of 0.25 for level 3 and 0.055
        // otherwise.
        float linear = System.Math.Max(0f, 1f - System.Math.Max(0f, now - _riseTime) / FlashSeconds);
        float flash = linear * linear * (_riseLevel >= 3 ? 1f : FlashSmall);
        float shard = 1f;
        if (_hasBreak && now >= _breakTime)
        {
            float eased = System.Math.Max(0f, 1f - (now - _breakTime) / ShardSeconds);
            // The scale is 1.9 at the break moment and settles back to 1 after 0.4 s.
            shard = 1f + ShardOvershoot * eased * eased;
        }
        // Tips are at full strength until growth stops, then fade linearly; 0.06 s after the stop
        // they are at 0.5.
        float tip = now < _growStopTime
            ? 1f
            : 1f - System.Math.Min(1f, (now - _growStopTime) / TipFadeSeconds);
        return new VisorCrackLook(front, flash, shard, tip);
    }

    /// <summary>Clears all crack state back to no cracks. Returns the level that was committed.</summary>
    internal int Repair()
    {
        int previous = Level;
        Level = 0;
        _hasRise = false;
        _anchorFront = 0f;
        _anchorTime = 0f;
        _riseTime = 0f;
        _riseLevel = 0;
        _stopTime = 0f;
        _growStopTime = 0f;
        _hasBreak = false;
        _breakTime = 0f;
        return previous;
    }

    private float FrontAt(float now)
    {
        if (!_hasRise)
        {
            return 0f;
        }
        if (now >= _stopTime)
        {
            return Level;
        }
        float since = now - _anchorTime;
        // An anchor above Level means the front is receding, linearly at one level per second and
        // never below Level.
        if (_anchorFront > Level)
        {
            return System.Math.Max(Level, _anchorFront - System.Math.Max(0f, since) / RecedeSeconds);
        }
        // Growth walks one segment at a time, each at its own speed. From 0 after 0.7 s, segment 0
        // has used 0.45 s, leaving 0.25 s into segment 1: 1 + 0.25/0.6 ≈ 1.417.
        float segment = _anchorFront;
        while (since > 0f && segment < Level)
        {
            // Every segment from index 2 upward uses GrowBreakSeconds.
            int low = System.Math.Min(2, (int)segment);
            float length = GrowSeconds(low);
            float remaining = (low + 1 - segment) * length;
            if (since < remaining)
            {
                return segment + since / length;
            }
            segment = low + 1;
            since -= remaining;
        }
        return segment;
    }

    private void Retarget(int target, float front, float at)
    {
        Level = target;
        _hasRise = true;
        _anchorFront = front;
        _anchorTime = at;
        // For a recede the duration is the distance times one second per level. For growth it is
        // RunSeconds, for example 0→3 = 0.45 + 0.6 + 0.42 = 1.47 s.
        _stopTime = at + (front > target ? (front - target) * RecedeSeconds : RunSeconds(front, target));
    }

    private static float RunSeconds(float from, float to)
    {
        float seconds = 0f;
        for (int low = System.Math.Max(0, (int)from); low < to; low++)
        {
            // A first segment that has only partly been crossed is charged only for the rest of
            // it. From 0.5 to 2 this gives 0.5×0.45 + 0.6 = 0.825 s. When from ≥ to the result is
            // 0.
            seconds += (low + 1 - System.Math.Max(from, (float)low)) * GrowSeconds(low);
        }
        return seconds;
    }

    private static float GrowSeconds(int segment)
    {
        return segment switch
        {
            0 => GrowLevel1Seconds,
            1 => GrowLevel2Seconds,
            _ => GrowBreakSeconds,
        };
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
