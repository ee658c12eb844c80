/*
 * Turns hit requests into blood paint on the visor. Requests wait in a small ring queue, and each
 * landed hit places a few paint maps that spread over time and seed runs. Runs slide down the
 * glass until they stop, leave it, or reach the chin edge and creep sideways. Step drives one
 * frame in a fixed order: age clock, drain the queue, share out the stamp budget, advance maps,
 * start runs, move runs in sub-steps with merging, then write stamps and compact the pools.
 * Callers read the stamps through StampCount and GetStamp, and pair ClearPending with
 * AcknowledgeClear to learn when the canvas must be wiped.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using ZENRIRIXCore;

namespace SYVADEX;

// The blood pass's sim: pools of paint maps and running streaks, stamped each
// frame into one bounded batch.
internal sealed class VisorBloodSimModel
{
    /// <summary>
    /// Stamp budget per frame; Step reserves one slot for each started run and each growing map
    /// before handing out the rest.
    /// </summary>
    internal const int MaxStamps = 12;
    /// <summary>
    /// Queue capacity; Enqueue drops the oldest request once this is reached.
    /// </summary>
    internal const int MaxQueued = 8;
    internal const int MaxMaps = 16;
    internal const int MaxRuns = 32;
    /// <summary>
    /// Requests older than this when drained are discarded instead of landed.
    /// </summary>
    internal const float MaxRequestAgeSeconds = 0.5f;
    /// <summary>
    /// A gap between probes longer than this counts as a pause.
    /// </summary>
    internal const float MaxTickGapSeconds = 1f;
    /// <summary>
    /// Longest frame Step simulates; longer deltas are clamped, so at most six sub-steps run.
    /// </summary>
    internal const float MaxFrameSeconds = 0.1f;
    internal const float RunSpeed = 0.26f;
    internal const float RunSpeedPower = 0.7f;
    internal const float RunResponse = 2.2f;
    internal const float RunLoss = 2.4f;
    internal const float RunStop = 0.07f;
    internal const float HalfAtNoMass = 0.003f;
    internal const float HalfAtFullMass = 0.0046f;
    internal const float BeadAtNoMass = 0.0062f;
    internal const float BeadAtFullMass = 0.0125f;
    internal const float Wobble = 0.01f;
    internal const float WobbleRamp = 12f;
    internal const float GripBase = 0.3f;
    internal const float GripSpan = 0.7f;
    internal const float GripSeedOffset = 31f;
    internal const float GripLaneScale = 1.7f;
    internal const float HalfLaneGain = 0.3f;
    internal const float HalfSeedOffset = 7f;
    internal const float HalfLaneScale = 2.3f;
    internal const float TrailThickness = 0.3f;
    internal const float TrailThicknessPerMass = 0.3f;
    internal const float ChinContact = 0.4f;
    internal const float ContactFlatPerMass = 1.6f;
    internal const float StopBeadShare = 0.9f;
    /// <summary>
    /// Runs falling below this Y have left the glass and die without writing a new stamp.
    /// </summary>
    internal const float OffGlassY = -0.03f;
    internal const float EdgeSpeed = 0.1f;
    internal const float EdgeSpeedGain = 3f;
    internal const float EdgeProbe = 0.01f;
    internal const float EdgeLossGain = 2.5f;
    internal const float EdgeLossPerSecond = 0.05f;
    internal const float EdgeStopShare = 0.6f;
    internal const float EdgeHalf = 0.005f;
    internal const float EdgeThickness = 0.8f;
    internal const float EdgeFlat = 1.5f;
    internal const float EdgeRestHalf = 0.0046f;
    internal const float EdgeRestFlat = 1.8f;
    internal const float MergeReach = 1.2f;
    internal const float MergedMassCap = 1.4f;
    internal const float FirstRunMass = 1.15f;
    internal const float OtherRunMassMin = 0.15f;
    internal const float OtherRunMassMax = 0.8f;
    internal const float RunMassCap = 1.3f;
    internal const float FirstRunDelayShare = 0.3f;
    internal const float SeedRange = 100f;

    /// <summary>
    /// Run motion and merging are evaluated in sub-steps no longer than this, whatever the frame
    /// length.
    /// </summary>
    private const float SubStepSeconds = 1f / 60f;
    private const float LaneScale = 14f;
    private const float TwoPi = 6.2831855f;

    private readonly System.Random _random;
    /// <summary>
    /// _queueHead and _queueCount describe a ring over _queue: live entries run from the head for
    /// count slots, wrapping modulo MaxQueued.
    /// </summary>
    private int _queueHead;
    private int _queueCount;
    private int _mapCount;
    private int _runCount;
    private int _stampCount;
    /// <summary>
    /// Leftover time below one age step, carried into the next frame by AdvanceAge.
    /// </summary>
    private float _ageCarry;
    private readonly VisorBloodRequest[] _queue = new VisorBloodRequest[MaxQueued];
    private readonly MapSlot[] _maps = new MapSlot[MaxMaps];
    private readonly VisorBloodRun[] _runs = new VisorBloodRun[MaxRuns];
    private readonly RunFrame[] _runFrames = new RunFrame[MaxRuns];
    private readonly VisorBloodStamp[] _stamps = new VisorBloodStamp[MaxStamps];
    /// <summary>
    /// Scratch buffer reused for each landed hit's map requests; Land places only the first entries
    /// the model reports.
    /// </summary>
    private readonly VisorBloodMapRequest[] _event = new VisorBloodMapRequest[3];
    /// <summary>
    /// Starting at the cap means a fresh model does not count as recently stamped, so HasContent
    /// starts false.
    /// </summary>
    private float _sinceStamp = 10.922222f;
    /// <summary>
    /// Starts true so the stage clears its canvases before the first paint.
    /// </summary>
    private bool _clearPending = true;
    private VisorBloodOptics _creature = VisorBloodColourModel.Human;

    internal VisorBloodSimModel(int seed)
    {
        _random = new System.Random(seed);
    }

    // Whether a tick across the gap means the stage was paused.
    internal static bool IsStaleGap(float lastTick, float now)
    {
        // A negative lastTick means no earlier tick, so the first probe is never stale; ticks at
        // 3.0 and 4.5 give a 1.5 s gap and return true.
        return lastTick >= 0f && now - lastTick > MaxTickGapSeconds;
    }

    /// <summary>
    /// Stays true for a while after the last stamp, because _sinceStamp only reaches its cap after
    /// that much stamp-free time, so the stage stays active briefly after the pools empty.
    /// </summary>
    internal bool HasContent =>
        _queueCount > 0 || _mapCount > 0 || _runCount > 0 || _sinceStamp < 10.922222f;

    internal bool ClearPending => _clearPending;

    internal int QueuedCount => _queueCount;

    internal int MapCount => _mapCount;

    internal int RunCount => _runCount;

    internal int StampCount => _stampCount;

    /// <summary>
    /// Clamped frame delta of the latest Step; AgeStep is that time rounded down to whole multiples
    /// of 0.015625 s.
    /// </summary>
    internal float StepSeconds { get; private set; }

    internal float StepPower { get; private set; }

    internal float AgeStep { get; private set; }

    internal VisorBloodOptics Creature => _creature;

    internal VisorBloodStamp GetStamp(int index)
    {
        return _stamps[index];
    }

    internal VisorBloodRun GetRun(int index)
    {
        return _runs[index];
    }

    /// <summary>
    /// Linear in mass between the no-mass and full-mass radii, saturating at mass 1: mass 0.5 gives
    /// 0.0062 + 0.0063 * 0.5 = 0.00935.
    /// </summary>
    internal static float BeadRadius(float mass)
    {
        return BeadAtNoMass + (BeadAtFullMass - BeadAtNoMass) * Math.Min(1f, mass);
    }

    /// <summary>
    /// Smooth one-dimensional value noise along y: hashes at neighbouring cells of y * LaneScale
    /// are blended with a smoothstep weight, giving a value in about -1..1 that repeats exactly for
    /// the same seed and y.
    /// </summary>
    internal static float LaneNoise(float seed, float y)
    {
        var scaled = (double)y * LaneScale;
        var cell = Math.Floor(scaled);
        var t = scaled - cell;
        // Smoothstep 3t^2 - 2t^3 makes the blend flat at cell edges; t = 0.5 stays 0.5.
        t = t * t * (3.0 - 2.0 * t);
        return (float)(LaneHash(seed, cell) * (1.0 - t) + LaneHash(seed, cell + 1.0) * t);
    }

    internal bool Enqueue(in VisorBloodRequest request)
    {
        // A NaN viewport position cannot be landed, so the request is refused.
        if (float.IsNaN(request.U) || float.IsNaN(request.V))
        {
            return false;
        }

        // Gore requests need a real Near value; own hits need positive Strength, and a NaN
        // strength fails the !(x > 0) test as well.
        if (request.Gore ? float.IsNaN(request.Near) : !(request.Strength > 0f))
        {
            return false;
        }

        // Full ring: advance the head to drop the oldest request so the newest always fits.
        // Example: head 3, count 8 becomes head 4, count 7, and the write below lands at (4 + 7) %
        // 8 = 3.
        if (_queueCount == MaxQueued)
        {
            _queueHead = (_queueHead + 1) % MaxQueued;
            _queueCount--;
        }

        _queue[(_queueHead + _queueCount) % MaxQueued] = request;
        _queueCount++;
        return true;
    }

    internal bool AddMap(int map, float x, float y, float size, float rotation,
        float strength, float spreadSeconds, float delaySeconds, float mix)
    {
        // A full pool refuses the map, and PlaceMap then adds none of its runs.
        if (_mapCount == MaxMaps)
        {
            return false;
        }
        // A delay is stored as negative age, so the map waits until Age passes zero; a negative
        // delay is treated as zero.
        _maps[_mapCount++] = new MapSlot
        {
            Map = map, X = x, Y = y, Size = size, Rotation = rotation,
            Strength = strength, Spread = spreadSeconds, Mix = mix,
            Age = -Mathf.Max(0f, delaySeconds), Alive = true
        };
        return true;
    }

    internal bool AddRun(float x, float y, float mass, float delaySeconds, float mix, float seed)
    {
        if (_runCount == MaxRuns)
        {
            return false;
        }
        // A run begins at its start point with zero speed, unstarted and off the chin; PlaceMap
        // ignores a refusal, so runs beyond MaxRuns are simply not created.
        _runs[_runCount++] = new VisorBloodRun
        {
            StartX = x, StartY = y, X = x, Y = y, Mass = mass,
            Delay = delaySeconds, Mix = mix, Seed = seed, Alive = true
        };
        return true;
    }

    // One frame of the pass. The helmet offset and scale, with the rig's
    // offset and roll, place the queued hits as they land.
    internal void Step(float deltaTime, float now, float aspect,
        float helmetOffsetU, float helmetOffsetV, float helmetScale,
        float rigOffsetX = 0f, float rigOffsetY = 0f, float rigRoll = 0f)
    {
        // Non-positive deltas freeze the sim for this frame; long frames are clamped to
        // MaxFrameSeconds.
        var dt = deltaTime > 0f ? Mathf.Min(deltaTime, MaxFrameSeconds) : 0f;
        // Zero, negative, infinite or NaN aspect falls back to 1, so Land never divides by zero.
        var aspectSafe = aspect > 0f && !float.IsInfinity(aspect) ? aspect : 1f;
        // Captured before the pools change, so the busy-to-empty transition at the end can request
        // a canvas clear.
        var busy = HasContent;
        StepSeconds = dt;
        StepPower = VisorBloodModel.StepPower(dt);
        AdvanceAge(dt);
        _stampCount = 0;

        // New hits land before the budget is counted; their maps have Age at most zero and their
        // runs are unstarted, so they take no reserved slot.
        Drain(now, aspectSafe, helmetOffsetU, helmetOffsetV, helmetScale,
            rigOffsetX, rigOffsetY, rigRoll);

        // Started runs and growing maps hold their slots first; new maps, then
        // new runs, take what is left of the stamp budget.
        var slots = MaxStamps;
        // This loop also resets every run's per-frame record, which the later loops fill in and
        // read.
        for (var i = 0; i < _runCount; i++)
        {
            _runFrames[i] = default;
            if (_runs[i].Started)
            {
                slots--;
            }
        }
        for (var i = 0; i < _mapCount; i++)
        {
            if (_maps[i].Age > 0f)
            {
                slots--;
            }
        }

        // Growing maps advance; maps still inside their delay only count down; a map whose delay
        // ends this frame needs a free slot, and without one the lightest moving run is ended
        // instead.
        for (var i = 0; i < _mapCount; i++)
        {
            ref var map = ref _maps[i];
            if (map.Age > 0f)
            {
                Advance(ref map, dt);
            }
            else if (map.Age + dt <= 0f)
            {
                map.Age += dt;
            }
            else if (slots > 0)
            {
                slots--;
                Advance(ref map, dt);
            }
            else
            {
                // This map's age is left unchanged, so it retries next frame; the ended run still
                // writes its rest stamp in the slot it already held.
                EndLightestMovingRun();
            }
        }

        // Only maps that MapHeld kept alive and that have begun are stamped; the rest are dropped
        // by Compact.
        for (var i = 0; i < _mapCount; i++)
        {
            ref var map = ref _maps[i];
            if (map.Alive && map.Age > 0f)
            {
                _stamps[_stampCount++] = VisorBloodStamp.ForMap(map.X, map.Y, map.Size, map.Rotation,
                    map.Map, map.Strength, VisorBloodModel.Front(map.Age, map.Spread), map.Mix);
            }
        }

        for (var i = 0; i < _runCount; i++)
        {
            ref var run = ref _runs[i];
            ref var frame = ref _runFrames[i];
            // A run ended to free a slot dies here with a zero-length rest stamp: no trail, bead
            // at 90% size, flatness 1.
            if (frame.Ended)
            {
                run.Alive = false;
                SetStamp(ref frame, run.X, run.Y, run.X, run.Y, true, 0f, 0f, BeadRadius(run.Mass) * 0.9f, 1f);
            }
            else
            {
                // An unstarted run first burns its delay, then needs a free slot; without one it
                // waits at its start point for a later frame.
                if (!run.Started)
                {
                    if (run.Delay > 0f)
                    {
                        run.Delay -= dt;
                        continue;
                    }
                    if (slots <= 0)
                    {
                        continue;
                    }
                    slots--;
                    run.Started = true;
                }
                // Frame start point; the run's stamp later spans from here to wherever the run
                // ends this frame.
                frame.Stepping = true;
                frame.X0 = run.X;
                frame.Y0 = run.Y;
            }
        }

        // dt is split into ticks of at most SubStepSeconds; the small epsilon keeps a frame of
        // exactly one tick from rounding up to two. dt = 0.05 gives ceil(2.9999) = 3 sub-steps of
        // about 0.0167 s, and dt = 0 still runs one empty sub-step.
        var substeps = Mathf.Max(1, (int)Math.Ceiling(dt / SubStepSeconds - 0.0001f));
        var sub = dt / substeps;
        for (var stepIndex = 0; stepIndex < substeps; stepIndex++)
        {
            for (var i = 0; i < _runCount; i++)
            {
                if (_runFrames[i].Stepping && !_runFrames[i].Halted && _runs[i].Alive)
                {
                    StepRun(ref _runs[i], ref _runFrames[i], sub, aspectSafe);
                }
            }
            // Merging after every sub-step checks distances at the sub-step rate, not once per
            // frame.
            Merge();
        }

        // Kind 0 means no stamp was set for the run this frame, as for runs still waiting to
        // start.
        for (var i = 0; i < _runCount; i++)
        {
            ref var frame = ref _runFrames[i];
            if (frame.Kind != 0)
            {
                _stamps[_stampCount++] = VisorBloodStamp.ForRun(frame.X0, frame.Y0, frame.X1, frame.Y1,
                    frame.Kind == 2, frame.Half, frame.Thickness, frame.Bead, _runs[i].Mix,
                    frame.Flatness, 0.95f);
            }
        }

        // Compaction runs after stamping, so runs that died this frame have already written their
        // final stamp.
        Compact();
        // The quiet timer restarts on any stamp and otherwise grows toward its cap, which
        // HasContent compares against.
        _sinceStamp = _stampCount > 0 ? 0f : Math.Min(10.922222f, _sinceStamp + dt);
        // Going from busy to empty asks the stage for a canvas wipe.
        if (busy && !HasContent)
        {
            _clearPending = true;
        }
    }

    // Called once the canvas has actually been wiped, so a screen without
    // HDRP -- which skips the render callback outright -- never consumes it.
    internal void AcknowledgeClear()
    {
        _clearPending = false;
    }

    internal void Wipe()
    {
        // Counts drop to zero, which hides the stale slot data; timers and the creature colour
        // reset, while the random generator keeps its state.
        _queueHead = 0;
        _queueCount = 0;
        _mapCount = 0;
        _runCount = 0;
        _stampCount = 0;
        _ageCarry = 0f;
        AgeStep = 0f;
        StepSeconds = 0f;
        StepPower = 0f;
        _sinceStamp = 10.922222f;
        _creature = VisorBloodColourModel.Human;
        _clearPending = true;
    }

    private void Drain(float now, float aspect, float offsetU, float offsetV, float scale,
        float rigX, float rigY, float rigRoll)
    {
        // Requests drain oldest first until the ring is empty.
        while (_queueCount > 0)
        {
            var request = _queue[_queueHead];
            _queueHead = (_queueHead + 1) % MaxQueued;
            _queueCount--;
            // The hit saw the head where it was that instant; a stale request
            // has lost its head and shows nothing.
            if (!(now - request.EnqueuedAt <= MaxRequestAgeSeconds))
            {
                continue;
            }
            Land(request, aspect, offsetU, offsetV, scale, rigX, rigY, rigRoll);
        }
    }

    // The hit's viewport point is taken back out of the rig's offset and roll,
    // then mapped into helmet space.
    private void Land(in VisorBloodRequest request, float aspect, float offsetU, float offsetV, float scale,
        float rigX, float rigY, float rigRoll)
    {
        // Centred coordinates with x in aspect units, minus the rig offset, are rotated by the rig
        // roll and returned to 0..1. Example: aspect 2, U 0.75, no rig offset or roll gives dx =
        // 0.5, which maps back to 0.5 + 0.5 / 2 = 0.75.
        var dx = (request.U - 0.5f) * aspect - rigX;
        var dy = request.V - 0.5f - rigY;
        var cos = (float)Math.Cos(rigRoll);
        var sin = (float)Math.Sin(rigRoll);
        // HelmetCoordinate works on 0..1 values, so U is divided by aspect before it and
        // multiplied back after, leaving map positions in aspect units.
        var centreU = VisorHelmetSpaceModel.HelmetCoordinate((0.5f + (cos * dx + sin * dy) / aspect),
            offsetU, scale) * aspect;
        var centreV = VisorHelmetSpaceModel.HelmetCoordinate(0.5f + cos * dy - sin * dx, offsetV, scale);

        float mix = 0f;
        int placed;
        if (request.Gore)
        {
            // A recognised creature tint replaces the shared creature colour and gives this hit's
            // maps and runs mix 1; otherwise mix stays 0.
            if (VisorBloodColourModel.TryCreature(request.TintR, request.TintG, request.TintB,
                    request.TintA, out var colour))
            {
                _creature = colour;
                mix = 1f;
            }
            // A supplied, non-NaN angle is used; otherwise a random angle in 0..2π.
            float angle = request.HasAngle && !float.IsNaN(request.Angle)
                ? request.Angle
                : Roll() * TwoPi;
            // Rolls are drawn in a fixed order (angle first when random, then these five as
            // written), so the same seed and hit sequence give the same layout.
            var rolls = new VisorBloodGoreRolls
            {
                Turn = Roll(), MixedDrift = Roll(), MixedTurn = Roll(),
                FineDrift = Roll(), FineTurn = Roll()
            };
            placed = VisorBloodModel.Gore(request.Gib, request.Near, angle, rolls, _event);
        }
        else
        {
            placed = VisorBloodModel.OwnHit(request.Strength, Roll(), Roll(), _event);
        }

        for (var i = 0; i < placed; i++)
        {
            PlaceMap(_event[i], centreU, centreV, mix);
        }
    }

    private void PlaceMap(in VisorBloodMapRequest request, float x, float y, float mix)
    {
        // Map offsets are relative to the landed hit centre, in the same aspect-unit space.
        var mapX = x + request.OffsetX;
        var mapY = y + request.OffsetY;
        if (!AddMap(request.Map, mapX, mapY, request.Size, request.Rotation,
                request.Strength, request.SpreadSeconds, request.DelaySeconds, mix))
        {
            return;
        }

        // Runs are capped by both the request and the number of start points the map defines;
        // start i is picked by StartByWeight.
        var starts = Math.Min(request.Runs, VisorBloodMaps.StartCount(request.Map));
        for (var i = 0; i < starts; i++)
        {
            var start = VisorBloodMaps.StartByWeight(request.Map, i);
            VisorBloodMaps.StartPosition(request.Map, start, mapX, mapY, request.Size, request.Rotation,
                out var startX, out var startY, out var weight);
            // The first run is heavier and starts sooner: mass 1.15 and only 30% of the random
            // delay, against 0.15..0.8 and the full random delay for the others.
            var mass = i == 0
                ? FirstRunMass
                : Uniform(OtherRunMassMin, OtherRunMassMax);
            // Start weight scales mass between half and full: RunStrength 1 with weight 1 on the
            // first run gives min(1.3, 1.15) = 1.15, and weight 0 halves it to 0.575.
            var run = Math.Min(RunMassCap,
                request.RunStrength * (0.5f + 0.5f * Math.Min(1f, weight)) * mass);
            // Runs wait out the map's delay and spread time before their own random delay.
            var delay = request.DelaySeconds + request.SpreadSeconds +
                Uniform(request.RunDelayMin, request.RunDelayMax) *
                (i == 0 ? FirstRunDelayShare : 1f);
            AddRun(startX, startY, run, delay, mix, Uniform(0f, SeedRange));
        }
    }

    private static void Advance(ref MapSlot map, float dt)
    {
        var oldAge = map.Age;
        map.Age += dt;
        // MapHeld decides from the old and new age whether the map survives; a dropped map is not
        // stamped and is removed by Compact.
        map.Alive = VisorBloodModel.MapHeld(oldAge, map.Age, map.Spread);
    }

    // Ends the lightest started run; a tie keeps the earlier in pool order.
    private void EndLightestMovingRun()
    {
        var target = -1;
        for (var i = 0; i < _runCount; i++)
        {
            // Runs already marked Ended are skipped, so repeated calls in one frame end different
            // runs.
            if (_runs[i].Started && _runs[i].Alive && !_runFrames[i].Ended &&
                (target < 0 || _runs[i].Mass < _runs[target].Mass))
            {
                target = i;
            }
        }
        if (target >= 0)
        {
            _runFrames[target].Ended = true;
        }
    }

    private static void StepRun(ref VisorBloodRun run, ref RunFrame frame, float h, float aspect)
    {
        // Speed, width and thickness saturate at mass 1, while the stored mass can exceed 1 up to
        // the caps.
        var mass = Math.Min(1f, run.Mass);
        var bead = BeadRadius(run.Mass);
        if (!run.OnChin)
        {
            // Grip of about 0.3..1.0 varies along the run's path through lane noise, so a streak
            // speeds up and slows down as it falls.
            var grip = GripBase +
                GripSpan * (0.5f + 0.5f * LaneNoise(run.Seed + GripSeedOffset,
                    run.Y * GripLaneScale));
            // Target speed grows with mass^0.7; mass 1 at full grip gives 0.26 per second, and
            // speed eases toward it at rate RunResponse.
            var target = RunSpeed *
                (float)Math.Pow(Math.Max(0f, mass), RunSpeedPower) * grip;
            run.Speed += (target - run.Speed) * Math.Min(1f, h * RunResponse);
            var rise = run.Speed * h;
            // Runs travel toward lower Y and lose mass in proportion to distance: 0.1 of travel
            // costs 0.24 mass.
            run.Y -= rise;
            // Sideways wobble around the start X fades in as the run falls, reaching full size
            // once StartY - Y is 1/WobbleRamp.
            run.X = run.StartX + Wobble * LaneNoise(run.Seed, run.Y) *
                Math.Min(1f, (run.StartY - run.Y) * WobbleRamp);
            run.Mass -= rise * RunLoss;
            // Trail half-width grows with mass and is modulated by up to about 30% through a
            // second lane noise.
            var half = (HalfAtNoMass +
                        (HalfAtFullMass - HalfAtNoMass) * mass) *
                       (1f + HalfLaneGain *
                           LaneNoise(run.Seed + HalfSeedOffset,
                               run.Y * HalfLaneScale));
            var thickness = TrailThickness + TrailThicknessPerMass * mass;
            var chin = VisorGlassEdgeModel.ChinAt(run.X, aspect);
            // Contact when the lower 40% of the bead radius reaches the chin height at this X: the
            // run is pinned there, switches to edge motion, and writes a flattened rest stamp.
            if (run.Y - bead * ChinContact <= chin)
            {
                run.Y = chin + bead * ChinContact;
                run.OnChin = true;
                SetStamp(ref frame, frame.X0, frame.Y0, run.X, run.Y, true, half, thickness,
                    bead, 1f + ContactFlatPerMass * mass);
                frame.Halted = true;
            }
            else if (run.Y < OffGlassY)
            {
                // Off the glass: the run dies, keeping whatever stamp an earlier sub-step set.
                run.Alive = false;
                frame.Halted = true;
            }
            else if (run.Mass < RunStop)
            {
                // Too light to move on: the run dies with a slightly smaller bead as its final
                // stamp.
                run.Alive = false;
                SetStamp(ref frame, frame.X0, frame.Y0, run.X, run.Y, true, half, thickness,
                    bead * StopBeadShare, 1f);
                frame.Halted = true;
            }
            else
            {
                SetStamp(ref frame, frame.X0, frame.Y0, run.X, run.Y, false, half, thickness, bead, 1f);
            }
            return;
        }

        // Edge phase: the chin height is sampled 0.01 either side of the run.
        var left = VisorGlassEdgeModel.ChinAt(run.X - EdgeProbe, aspect);
        var right = VisorGlassEdgeModel.ChinAt(run.X + EdgeProbe, aspect);
        // A negative chin height on either side ends the run without a new stamp.
        if (left < 0f || right < 0f)
        {
            run.Alive = false;
            frame.Halted = true;
            return;
        }
        // Central difference; the run accelerates downhill along the edge, faster when heavier.
        var slope = (right - left) / (2f * EdgeProbe);
        run.Speed += (-slope * EdgeSpeed * EdgeSpeedGain * mass -
                      run.Speed) * Math.Min(1f, h * RunResponse);
        run.X += run.Speed * h;
        // Y follows the chin so the run stays seated on the edge.
        run.Y = VisorGlassEdgeModel.ChinAt(run.X, aspect) + bead * ChinContact;
        // Edge travel drains mass with speed plus a constant 0.05 per second, so even a run at
        // rest keeps losing mass while time passes.
        run.Mass -= (Math.Abs(run.Speed) * RunLoss * EdgeLossGain +
                     EdgeLossPerSecond) * h;
        // Edge runs stop below 60% of the fall threshold (0.042 mass) or at a negative Y.
        if (run.Mass < RunStop * EdgeStopShare || run.Y < 0f)
        {
            run.Alive = false;
            SetStamp(ref frame, frame.X0, frame.Y0, run.X, run.Y, true,
                EdgeRestHalf, EdgeThickness,
                bead, EdgeRestFlat);
            frame.Halted = true;
        }
        else
        {
            SetStamp(ref frame, frame.X0, frame.Y0, run.X, run.Y, false,
                EdgeHalf, EdgeThickness, bead, EdgeFlat);
        }
    }

    // Only moving, non-delayed runs that belong to the same path phase can fuse.
    private void Merge()
    {
        for (var i = 0; i < _runCount; i++)
        {
            for (var j = i + 1; j < _runCount; j++)
            {
                ref var a = ref _runs[i];
                ref var b = ref _runs[j];
                if (!a.Alive || !b.Alive || a.Delay > 0f || b.Delay > 0f || a.OnChin != b.OnChin)
                {
                    continue;
                }
                var dx = a.X - b.X;
                var dy = a.Y - b.Y;
                // Touching test: centres closer than 1.2 times the larger bead radius; two mass-1
                // runs fuse within 0.015.
                var reach = MergeReach *
                    Math.Max(BeadRadius(a.Mass), BeadRadius(b.Mass));
                if (dx * dx + dy * dy >= reach * reach)
                {
                    continue;
                }
                // The run further down (lower Y) leads and absorbs the other; on equal Y, b leads.
                if (a.Y < b.Y)
                {
                    TakeUp(ref a, ref b);
                }
                else
                {
                    TakeUp(ref b, ref a);
                }
            }
        }
    }

    private static void TakeUp(ref VisorBloodRun lead, ref VisorBloodRun tail)
    {
        // Combined mass is capped at 1.4; the tail dies, but its frame keeps any stamp already set
        // this frame.
        lead.Mass = Math.Min(MergedMassCap, lead.Mass + tail.Mass);
        // Mix is averaged only when the two differ, so equal mixes stay exact.
        if (lead.Mix != tail.Mix)
        {
            lead.Mix = (lead.Mix + tail.Mix) * 0.5f;
        }
        tail.Alive = false;
    }

    private static void SetStamp(ref RunFrame frame, float x0, float y0, float x1, float y1,
        bool rest, float half, float thickness, float bead, float flatness)
    {
        // Kind 1 draws a moving trail segment, 2 a resting drop; each call overwrites the frame's
        // stamp, so the last sub-step's call wins.
        frame.Kind = rest ? 2 : 1;
        frame.X0 = x0;
        frame.Y0 = y0;
        frame.X1 = x1;
        frame.Y1 = y1;
        frame.Half = half;
        frame.Thickness = thickness;
        frame.Bead = bead;
        frame.Flatness = flatness;
    }

    // Order preserved.
    private void Compact()
    {
        // Stable in-place compaction; order matters because EndLightestMovingRun breaks ties by
        // pool order.
        var keep = 0;
        for (var i = 0; i < _mapCount; i++)
        {
            if (_maps[i].Alive)
            {
                if (keep != i)
                {
                    _maps[keep] = _maps[i];
                }
                keep++;
            }
        }
        _mapCount = keep;
        keep = 0;
        for (var i = 0; i < _runCount; i++)
        {
            var run = _runs[i];
            if (run.Alive)
            {
                if (keep != i)
                {
                    _runs[keep] = _runs[i];
                }
                keep++;
            }
        }
        _runCount = keep;
    }

    private void AdvanceAge(float dt)
    {
        _ageCarry += dt;
        // Age is emitted only in whole 0.015625 s steps and the rest is carried: dt 0.02 gives
        // AgeStep 0.015625 with 0.004375 carried.
        var age = (float)Math.Floor(_ageCarry / 0.015625f) * 0.015625f;
        AgeStep = age;
        _ageCarry -= age;
    }

    private float Roll()
    {
        return (float)_random.NextDouble();
    }

    private float Uniform(float min, float max)
    {
        return min + (max - min) * Roll();
    }

    private static double LaneHash(float seed, double cell)
    {
        // Hash of seed and cell folded to its fractional part, then mapped to -1..1.
        var n = Math.Sin(seed * 12.9898 + cell * 78.233) * 43758.5453;
        return (n - Math.Floor(n)) * 2.0 - 1.0;
    }

    private struct MapSlot
    {
        internal int Map;
        internal float X, Y, Size, Rotation, Strength, Spread, Mix, Age;
        internal bool Alive;
    }

    private struct RunFrame
    {
        /// <summary>
        /// Per-run scratch for one Step: Ended marks a run chosen by EndLightestMovingRun, Stepping
        /// a run moving this frame, Halted one finished for the remaining sub-steps.
        /// </summary>
        internal bool Ended, Stepping, Halted;
        /// <summary>
        /// 0 no stamp, 1 moving trail, 2 resting drop.
        /// </summary>
        internal int Kind;
        internal float X0, Y0, X1, Y1, Half, Thickness, Bead, Flatness;
    }
}
