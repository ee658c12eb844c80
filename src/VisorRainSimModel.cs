/*
 * Simulates raindrops, hanging brow beads and condensation on a visor in a fixed pool of slots and
 * exports them for GPU drawing. A caller runs Step once per frame with a VisorRainSimInput. Step
 * updates wetness, drying and the gravity/wind frame, then lands, condenses or sheds new water,
 * and advances every live drop as resting, hanging or running. Running drops move along rotated
 * gravity, merge resting drops they touch and leave residues and trail stamps. After Step,
 * WriteDrops and WriteTrailStamps copy live drops and that step's stamps into caller buffers; the
 * stamps are cleared again at the start of the next Step.
 */
using System;

namespace SYVADEX
{
    /// <summary>
    /// Hang and Rest drops share the resting count and cap; only Run drops use the runner count and
    /// cap. Every path that creates a drop checks one of these caps first, so Allocate always finds
    /// a free slot.
    /// </summary>
    internal sealed class VisorRainSimModel
    {
        internal const int RestingCapacity = 384;
        internal const int RunnerCapacity = 16;
        /// <summary>
        /// 384 + 16 = 400 slots, the most drops WriteDrops can ever emit.
        /// </summary>
        internal const int GpuCapacity = RestingCapacity + RunnerCapacity;
        /// <summary>
        /// Most trail segments kept per step; Stamp silently drops any beyond this.
        /// </summary>
        internal const int TrailCapacity = 24;

        internal const float TrailDecaySeconds = 1.2f;
        /// <summary>
        /// Seconds of dry weather before resting water is cleared, used by both the dryness ramp
        /// and the dry clock.
        /// </summary>
        internal const float DrySeconds = 8f;

        /// <summary>
        /// Trail level below this snaps to exactly zero so the exponential fade ends.
        /// </summary>
        private const float TinyTrailLevel = 0.0001f;
        /// <summary>
        /// Below this travel, a runner's direction is taken from the run frame instead of dividing
        /// by near zero.
        /// </summary>
        private const float MinStep = 1e-9f;
        private const float MinGravity = 0.0001f;
        private const float MinAspect = 0.01f;
        /// <summary>
        /// Straight down in radians (-π/2), the angle written for drops with no direction of their
        /// own.
        /// </summary>
        private const float DownAngle = -(float)(Math.PI / 2);
        /// <summary>
        /// Marks "no edge here" for edge heights and is the default downward Y of the gravity
        /// frame.
        /// </summary>
        private const float NoEdge = -1f;

        private readonly Random _random;
        /// <summary>
        /// Pool indexed by slot; a slot is in use only while its Alive flag is set.
        /// </summary>
        private readonly Drop[] _drops = new Drop[GpuCapacity];
        /// <summary>
        /// Trail segments recorded during the current Step only.
        /// </summary>
        private readonly VisorRainGpuTrail[] _stamps = new VisorRainGpuTrail[TrailCapacity];

        private VisorRainModel.ShedState _shed;
        private int _restingCount;
        private int _runnerCount;
        /// <summary>
        /// Every slot below this index is alive, so Allocate can start scanning here instead of at
        /// zero.
        /// </summary>
        private int _lowestFree;
        private int _stampCount;
        /// <summary>
        /// Set when a runner leaves a residue, so Step knows to clear the Born flags afterwards.
        /// </summary>
        private bool _bornThisStep;

        /// <summary>
        /// Fractional drops owed by the landing rate, carried from one step to the next.
        /// </summary>
        private float _carry;
        /// <summary>
        /// Landing ramp from 0 to 1 over half a second after rain starts, reset to 0 as soon as
        /// landing stops.
        /// </summary>
        private float _ramp;
        private double _time;
        /// <summary>
        /// Seconds until the next spontaneous brow bead; starts at 1 so the first one waits a
        /// second.
        /// </summary>
        private float _browTimer = 1f;
        private float _wind;
        private float _wetness;
        private float _dryness;

        /// <summary>
        /// Seconds of weather with neither landing nor condensing, capped in effect at DrySeconds.
        /// </summary>
        private float _dryClock;
        /// <summary>
        /// Trail activity from 0 to 1: set to 1 on any step with a stamp and fading exponentially
        /// otherwise.
        /// </summary>
        private float _trailLevel;
        /// <summary>
        /// Width/height ratio; x positions are in width units, so x offsets divide by it and x
        /// distances multiply by it.
        /// </summary>
        private float _aspect = 1f;
        /// <summary>
        /// Unit gravity direction on the glass, recomputed each step by ReadFrame.
        /// </summary>
        private float _downX;
        private float _downY = NoEdge;
        /// <summary>
        /// Gravity direction rotated by the wind angle; runners travel along it.
        /// </summary>
        private float _runX;
        private float _runY = NoEdge;
        private bool _landing;
        private float _condensationCarry;
        private bool _condensing;
        private bool _hasCondensation;

        /// <summary>
        /// Extra multiplier on the landing rate, 1 by default.
        /// </summary>
        internal float TestLandingScale = 1f;

        internal VisorRainSimModel(int seed)
            : this(new Random(seed)) { }

        internal VisorRainSimModel(Random random)
        {
            // A null Random falls back to a fixed seed of 0, so the run stays reproducible.
            _random = random ?? new Random(0);
        }

        /// <summary>
        /// True while rain or condensation is arriving or anything is still on the glass.
        /// </summary>
        internal bool IsActive => _landing || _condensing || HoldsWater;

        /// <summary>
        /// Water is still present but nothing new is arriving.
        /// </summary>
        internal bool Drying => !_landing && !_condensing && HoldsWater;

        internal bool HasCondensation => _hasCondensation;

        internal int LiveCount => _restingCount + _runnerCount;

        internal int RestingCount => _restingCount;

        internal int RunnerCount => _runnerCount;

        internal int LandedTotal { get; private set; }

        internal int RefusedLandings { get; private set; }

        internal int CondensedTotal { get; private set; }

        internal int BrowTotal { get; private set; }

        internal float Wetness => _wetness;

        internal float Dryness => _dryness;

        internal float Wind => _wind;

        /// <summary>
        /// The bead layer shows while there is wetness and drying has not finished.
        /// </summary>
        internal bool BeadLayerOn => _wetness > 0f && _dryness < 1f;

        /// <summary>
        /// Wetness scaled down by dryness, e.g. wetness 0.8 at dryness 0.25 gives 0.6.
        /// </summary>
        internal float GlassWetness => _wetness * (1f - _dryness);

        internal float TrailLevel => _trailLevel;

        /// <summary>
        /// Optional acceptance probability for a condensation spot at (x, y); null accepts every
        /// spot.
        /// </summary>
        internal Func<float, float, float> CondensationWeight { get; set; }

        /// <summary>
        /// Optional height of the brow edge at a horizontal position; Edge treats null or negative
        /// as no edge.
        /// </summary>
        internal Func<float, float> BrowEdge { get; set; }

        /// <summary>
        /// Optional height of the chin edge, handled the same way as BrowEdge.
        /// </summary>
        internal Func<float, float> ChinEdge { get; set; }

        /// <summary>
        /// Any live drop, a trail still above the threshold, or a visible bead layer counts as
        /// water.
        /// </summary>
        private bool HoldsWater =>
            LiveCount > 0 || _trailLevel > 0.23809525f || BeadLayerOn;

        /// <summary>
        /// Fraction of trail level left after deltaTime, e.g. 0.1 s keeps exp(-0.1/1.2) ≈ 0.92;
        /// zero or negative time keeps all of it.
        /// </summary>
        internal static float TrailKeep(float deltaTime)
        {
            return deltaTime > 0f ? MathF.Exp(-deltaTime / TrailDecaySeconds) : 1f;
        }

        /// <summary>
        /// Returns the model to its constructed state; the random generator keeps its position and
        /// the delegates and TestLandingScale are left as they are.
        /// </summary>
        internal void Reset()
        {
            Array.Clear(_drops, 0, _drops.Length);
            _shed = default;
            _restingCount = _runnerCount = _lowestFree = _stampCount = 0;
            _bornThisStep = false;
            _carry = _ramp = _wind = _wetness = _dryness = _dryClock = _trailLevel =
                _condensationCarry = 0f;
            _browTimer = 1f;
            _time = 0d;
            _landing = _condensing = _hasCondensation = false;
            LandedTotal = RefusedLandings = CondensedTotal = BrowTotal = 0;
        }

        /// <summary>
        /// Advances the whole simulation by one frame; the order matters, because ReadFrame needs
        /// this step's wind angle and drops need the new frame.
        /// </summary>
        internal void Step(in VisorRainSimInput input)
        {
            var deltaTime = input.DeltaTime;
            // Clamps the frame time to 0..0.1 s so a long stall cannot move drops or spawn water
            // in one huge jump; a NaN time becomes 0.
            deltaTime = deltaTime > 0f ? deltaTime < 0.1f ? deltaTime : 0.1f : 0f;
            // The stamps from the previous step are dropped here, so callers must read them before
            // the next Step.
            _stampCount = 0;
            _landing = input.Landing;
            // Landing takes priority, so condensation only runs in dry weather.
            _condensing = !_landing && input.CondensationRate > 0f;
            if (!_condensing)
                _condensationCarry = 0f;
            var lookWeight = LookWeightOf(input.LookUpDot);

            if (deltaTime > 0f)
            {
                _time += deltaTime;
                if (_landing)
                    _wind = VisorRainModel.WindAngle(_time, input.Stormy);
                if (!input.DryGlass)
                    StepWetness(lookWeight, input.Stormy, deltaTime);
                StepDryClock(deltaTime);
            }

            // Dry glass wipes the bead layer even on a zero-length step.
            if (input.DryGlass)
            {
                _wetness = 0f;
                _dryness = 0f;
            }

            ReadFrame(input);

            // The shed check runs before the zero-time return, so a shed can still throw drops on
            // a paused frame.
            if (VisorRainModel.StepShed(ref _shed, input.Sprinting, input.MoveInputSqr, deltaTime))
                Shed();

            // With no elapsed time, no water arrives and no drop moves.
            if (!(deltaTime > 0f))
                return;

            if (_landing)
            {
                // Ramp rises 2 per second, e.g. 0.25 s after rain starts the landing rate is at
                // half strength.
                _ramp = Math.Min(1f, _ramp + 2f * deltaTime);
                Land(lookWeight, input.Stormy, deltaTime);
                Brow(input.Stormy, deltaTime);
            }
            else
            {
                _ramp = 0f;
                _carry = 0f;
                if (_condensing)
                    Condense(input.CondensationRate, deltaTime);
            }

            var topSpeed = _landing
                ? VisorRainModel.Weather(input.Stormy).TopSpeed
                : VisorRainModel.Light.TopSpeed;
            // Resting drops evaporate slowest in rain, faster while condensing, fastest when dry.
            var restEvaporation = _landing
                ? 0.0004f
                : _condensing ? 0.0009f : 0.0035f;
            // Slots are stepped in index order, so merges and removals inside StepRun change what
            // later slots see this tick.
            for (var slot = 0; slot < GpuCapacity; slot++)
                StepDrop(slot, deltaTime, topSpeed, restEvaporation);

            // Residues born by a runner in the same tick skip their own first step.
            if (_bornThisStep)
            {
                for (var slot = 0; slot < GpuCapacity; slot++)
                    _drops[slot].Born = false;
                _bornThisStep = false;
            }

            // The trail fades every step; a stamp this step overrides the fade below.
            _trailLevel *= TrailKeep(deltaTime);
            // A stamp was left this tick, forget the fade that came before it.
            if (_stampCount > 0)
                _trailLevel = 1f;
            else if (_trailLevel < TinyTrailLevel)
                _trailLevel = 0f;
            // The condensation flag lasts until the glass no longer holds any water.
            if (_hasCondensation && !HoldsWater)
                _hasCondensation = false;
        }

        /// <summary>
        /// Packs live drops in slot order into the front of the buffer and stops when it is full; a
        /// null buffer yields 0.
        /// </summary>
        internal int WriteDrops(VisorRainGpuDrop[] buffer)
        {
            if (buffer == null) return 0;
            var count = 0;
            for (var slot = 0; slot < GpuCapacity; slot++)
            {
                ref var drop = ref _drops[slot];
                if (!drop.Alive) continue;
                if (count >= buffer.Length) break;
                WriteDrop(ref buffer[count++], drop);
            }
            return count;
        }

        /// <summary>
        /// Copies this step's stamps, truncated to the buffer's length; returns how many were
        /// written.
        /// </summary>
        internal int WriteTrailStamps(VisorRainGpuTrail[] buffer)
        {
            if (buffer == null) return 0;
            var count = _stampCount < buffer.Length ? _stampCount : buffer.Length;
            Array.Copy(_stamps, buffer, count);
            return count;
        }

        /// <summary>
        /// Puts a drop directly into the pool and returns its slot, or -1 when its cap or the whole
        /// pool is full.
        /// </summary>
        internal int PlaceDrop(VisorRainDropState state, float x, float y, float radius, float seed = 0f)
        {
            var runner = state == VisorRainDropState.Run;
            if (LiveCount >= GpuCapacity || (runner ? _runnerCount >= RunnerCapacity : _restingCount >= RestingCapacity))
                return -1;
            var slot = Allocate(state, x, y, radius, seed);
            ref var drop = ref _drops[slot];
            // Crit and LetGo of 1 keep a placed drop from starting to run or letting go on its own
            // below a radius of 1; a placed runner starts at speed 0.1.
            drop.Age = 0.09f;
            drop.Crit = 1f;
            drop.LetGo = 1f;
            if (runner)
                drop.Speed = 0.1f;
            return slot;
        }

        /// <summary>
        /// Gives direct access to any slot, alive or not; writing through it bypasses the live
        /// counts.
        /// </summary>
        internal ref Drop Slot(int index) => ref _drops[index];

        /// <summary>
        /// Turns the look direction's dot product with up into an angle in degrees for
        /// VisorRainModel.LookWeight.
        /// </summary>
        private static float LookWeightOf(float lookUpDot)
        {
            // Acos is only defined on -1..1, so the dot product is clamped first.
            var dot = lookUpDot < -1f ? -1f : lookUpDot > 1f ? 1f : lookUpDot;
            return VisorRainModel.LookWeight(MathF.Acos(dot) * 57.295776f);
        }

        /// <summary>
        /// Rebuilds aspect and the gravity and run directions for this step.
        /// </summary>
        private void ReadFrame(in VisorRainSimInput input)
        {
            // An aspect at or below 0.01, or NaN, falls back to 1 so later divisions stay finite.
            _aspect = input.Aspect > MinAspect ? input.Aspect : 1f;
            var gravityX = input.GravityX;
            var gravityY = input.GravityY;
            var length = MathF.Sqrt(gravityX * gravityX + gravityY * gravityY);
            // Near-zero gravity has no usable direction, so the frame falls back to straight down
            // (0, -1).
            if (length > MinGravity)
            {
                _downX = gravityX / length;
                _downY = gravityY / length;
            }
            else
            {
                _downX = 0f;
                _downY = NoEdge;
            }
            // Standard 2D rotation of the down vector by the wind angle in radians.
            var cos = MathF.Cos(_wind);
            var sin = MathF.Sin(_wind);
            _runX = _downX * cos - _downY * sin;
            _runY = _downX * sin + _downY * cos;
        }

        /// <summary>
        /// Moves wetness and dryness toward their targets for this step.
        /// </summary>
        private void StepWetness(float lookWeight, bool stormy, float dt)
        {
            if (_landing)
            {
                var target = VisorRainModel.WetTarget(lookWeight, stormy);
                var rise = VisorRainModel.Weather(stormy).WetRise;
                // Wetness climbs at WetRise per second but sinks only 0.02 per second, and it
                // never overshoots the target.
                _wetness = _wetness < target
                    ? Math.Min(target, _wetness + rise * dt)
                    : Math.Max(target, _wetness - 0.02f * dt);
                // Rain undoes drying at the same rate that wetness rises.
                _dryness = Math.Max(0f, _dryness - rise * dt);
                return;
            }
            if (!(_wetness > 0f))
            {
                _dryness = 0f;
                return;
            }
            // Dryness reaches 1 after 8 s of dry weather, e.g. 0.5 after 4 s; at 1 the bead layer
            // ends and resting drops are cleared unless condensing.
            _dryness = Math.Min(1f, _dryness + dt / DrySeconds);
            if (_dryness < 1f) return;
            _wetness = 0f;
            _dryness = 0f;
            if (!_condensing) ClearResting();
        }

        /// <summary>
        /// Counts dry seconds once; when it reaches DrySeconds, resting and hanging drops are
        /// cleared a single time, and rain or condensation restarts the count.
        /// </summary>
        private void StepDryClock(float dt)
        {
            if (_landing || _condensing)
            {
                _dryClock = 0f;
                return;
            }
            if (_dryClock >= DrySeconds) return;
            _dryClock += dt;
            if (_dryClock >= DrySeconds)
                ClearResting();
        }

        /// <summary>
        /// Removes every resting and hanging drop; runners keep going.
        /// </summary>
        private void ClearResting()
        {
            for (var slot = 0; slot < GpuCapacity; slot++)
            {
                ref var drop = ref _drops[slot];
                if (drop.Alive && drop.State != VisorRainDropState.Run)
                    Remove(slot);
            }
        }

        /// <summary>
        /// Turns the landing rate into whole drops this step and places each one on an edge, onto
        /// an existing drop or as a new resting drop.
        /// </summary>
        private void Land(float lookWeight, bool stormy, float dt)
        {
            var dropsPerSecond = VisorRainModel.DropsPerSecond(lookWeight, stormy) * _ramp * TestLandingScale;
            // Owed drops are capped at 8, which limits one step to 8 landings, e.g. 30/s at dt
            // 0.05 adds 1.5: one lands and 0.5 carries over.
            _carry = Math.Min(_carry + dropsPerSecond * dt, 8f);
            var streak = VisorRainModel.Weather(stormy).Streak;
            while (_carry >= 1f)
            {
                _carry -= 1f;
                if (_restingCount >= RestingCapacity)
                {
                    // A live slot is never taken for a landing: that would change what is on the board.
                    RefusedLandings++;
                    continue;
                }
                var radius = VisorRainModel.LandingRadius(NextFloat(), stormy);
                var x = NextFloat();
                var y = NextFloat();
                // Large drops in streaky weather draw a short smear ending at the landing point,
                // from behind it along the run direction.
                if (streak > 0f && radius > 0.009f)
                {
                    var reach = Range(0.02f, 0.06f) * streak;
                    Stamp(x - _runX * reach / _aspect, y - _runY * reach, x, y,
                        0.55f * radius,
                        0.16f);
                }
                LandedTotal++;
                // A landing is counted before placement; it is then caught by the brow, caught by
                // the chin, merged, or made a new drop, in that order.
                if (CatchOnBrow(x, y, radius) || CatchOnChin(x, y, radius) || MergeOnto(x, y, radius))
                    continue;
                NewRestingDrop(x, y, radius);
            }
        }

        /// <summary>
        /// Spawns brow beads at random times with exponential gaps of mean BrowGap, since
        /// -gap·ln(1-U) with U in [0,1) is never negative.
        /// </summary>
        private void Brow(bool stormy, float dt)
        {
            _browTimer -= dt;
            if (_browTimer > 0f) return;
            _browTimer = (float)(-VisorRainModel.Weather(stormy).BrowGap
                * Math.Log(1d - _random.NextDouble()));
            var u = Range(0.12f, 0.88f);
            var edge = Edge(BrowEdge, u);
            // Skipped when there is no brow at u, the resting cap is full, or a hanging bead is
            // already within 0.09.
            if (!(edge > 0f) || _restingCount >= RestingCapacity || HangingNear(u) >= 0)
                return;
            NewBrowBead(u, edge, Range(0.008f, 0.011f));
            BrowTotal++;
        }

        /// <summary>
        /// Drops landing at or above 0.02 under the brow edge join the nearest hanging bead or
        /// start a new one there.
        /// </summary>
        private bool CatchOnBrow(float x, float y, float radius)
        {
            var edge = Edge(BrowEdge, x);
            // The brow must have a positive height; a zero height counts as no brow.
            if (!(edge > 0f) || y < edge - 0.02f)
                return false;
            if (TakeIn(HangingNear(x), radius)) return true;
            NewBrowBead(x, edge, radius);
            return true;
        }

        /// <summary>
        /// Drops landing in the band 0.1 above the chin edge pool onto it, merging with a touching
        /// drop when there is one.
        /// </summary>
        private bool CatchOnChin(float x, float y, float radius)
        {
            var edge = Edge(ChinEdge, x);
            if (edge < 0f || y < edge || y > edge + 0.1f)
                return false;
            // The pooled drop's center sits 0.75 radius above the edge, the same offset used when
            // runners reach the chin.
            var hangY = edge + radius * 0.75f;
            if (!TakeIn(Touching(x, hangY, radius), radius))
            {
                var slot = Allocate(VisorRainDropState.Rest, x, hangY, radius, Range(0f, 100f));
                ref var landed = ref _drops[slot];
                landed.OnEdge = true;
                // Crit of 1 keeps a chin pool from turning into a runner by size alone.
                landed.Crit = 1f;
            }
            return true;
        }

        /// <summary>
        /// Hangs a bead whose center is 0.8 radius under the brow edge; it lets go on reaching
        /// LetGo, 0.012 to 0.015.
        /// </summary>
        private void NewBrowBead(float u, float edge, float radius)
        {
            var slot = Allocate(VisorRainDropState.Hang, u, edge - radius * 0.8f,
                radius, Range(0f, 100f));
            ref var bead = ref _drops[slot];
            bead.LetGo = Range(0.012f, 0.015f);
            bead.Age = 0.09f;
        }

        /// <summary>
        /// Returns the slot of the hanging bead closest in aspect-corrected x, if closer than 0.09,
        /// else -1.
        /// </summary>
        private int HangingNear(float u)
        {
            var found = -1;
            var best = 0.09f;
            for (var index = 0; index < GpuCapacity; index++)
            {
                ref var drop = ref _drops[index];
                if (!drop.Alive || drop.State != VisorRainDropState.Hang) continue;
                var gap = Math.Abs(drop.X - u) * _aspect;
                if (gap >= best) continue;
                best = gap;
                found = index;
            }
            return found;
        }

        /// <summary>
        /// Makes condensation beads at rate per second; the owed count is capped at 3, and the loop
        /// leaves the remainder when the resting cap is full.
        /// </summary>
        private void Condense(float rate, float dt)
        {
            _condensationCarry = Math.Min(
                _condensationCarry + rate * dt, 3f);
            while (_condensationCarry >= 1f && _restingCount < RestingCapacity)
            {
                _condensationCarry -= 1f;
                // A rejected spot still uses up one owed bead.
                if (!TryBeadSpot(out var x, out var y)) continue;
                var roll = NextFloat();
                // Squaring the roll favours small beads: radius runs 0.01 to about 0.018, e.g.
                // roll 0.5 gives 0.012.
                var radius = 0.01f + 0.007999999f * roll * roll;
                CondensedTotal++;
                _hasCondensation = true;
                if (MergeOnto(x, y, radius)) continue;
                NewRestingDrop(x, y, radius);
            }
        }

        /// <summary>
        /// Rejection sampling with up to 8 tries: a spot is kept with probability
        /// CondensationWeight(x, y), and failure returns false with (0, 0).
        /// </summary>
        private bool TryBeadSpot(out float x, out float y)
        {
            var weight = CondensationWeight;
            for (var attempt = 0; attempt < 8; attempt++)
            {
                x = NextFloat();
                y = NextFloat();
                if (weight == null || NextFloat() < weight(x, y))
                    return true;
            }
            x = 0f;
            y = 0f;
            return false;
        }

        /// <summary>Merges onto the drop under the point, keeping its outline and no new one.</summary>
        private bool MergeOnto(float x, float y, float radius)
        {
            return TakeIn(Touching(x, y, radius), radius);
        }

        /// <summary>Takes an arrival into an existing drop, keeping its outline; returns whether there was one.</summary>
        private bool TakeIn(int slot, float radius)
        {
            if (slot < 0) return false;
            ref var drop = ref _drops[slot];
            drop.Radius = VisorRainModel.MergedRadius(drop.Radius, radius);
            // Age drops to at most 0.045, the value WriteDrop hands to VisorRainModel.Landed.
            drop.Age = Math.Min(drop.Age, 0.045f);
            return true;
        }

        /// <summary>
        /// New landed or condensed drops get a size threshold of about 0.0158 to 0.021 and wait 0.2
        /// to 1.2 s above it before running.
        /// </summary>
        private void NewRestingDrop(float x, float y, float radius)
        {
            var slot = Allocate(VisorRainDropState.Rest, x, y, radius, Range(0f, 100f));
            ref var drop = ref _drops[slot];
            drop.Crit = 0.0175f * Range(0.9f, 1.2f);
            drop.Hold = Range(0.2f, 1.2f);
        }

        /// <summary>
        /// Ages one drop, ends a doomed drop when its countdown runs out, then steps it by state;
        /// residues born this tick are skipped.
        /// </summary>
        private void StepDrop(int slot, float dt, float topSpeed, float restEvaporation)
        {
            ref var drop = ref _drops[slot];
            if (!drop.Alive || drop.Born) return;
            drop.Age += dt;
            if (drop.Doom > 0f)
            {
                drop.Doom -= dt;
                if (drop.Doom <= 0f)
                {
                    Remove(slot);
                    return;
                }
            }
            switch (drop.State)
            {
                case VisorRainDropState.Rest:
                    StepRest(slot, dt, restEvaporation);
                    break;
                case VisorRainDropState.Hang:
                    StepHang(slot, dt);
                    break;
                default:
                    StepRun(slot, dt, topSpeed);
                    break;
            }
        }

        /// <summary>
        /// A hanging bead grows 0.0003 per second in rain, e.g. 0.009 reaches a LetGo of 0.012 in
        /// 10 s, and shrinks 0.0035 per second otherwise.
        /// </summary>
        private void StepHang(int slot, float dt)
        {
            ref var drop = ref _drops[slot];
            if (_landing) drop.Radius += 0.0003f * dt;
            var edge = Edge(BrowEdge, drop.X);
            // The bead follows the brow edge so it stays 0.8 radius under it.
            if (edge > 0f)
                drop.Y = edge - drop.Radius * 0.8f;
            if (!_landing) drop.Radius -= 0.0035f * dt;
            if (drop.Radius >= drop.LetGo)
            {
                var runSpeed = 0.1f;
                if (_runnerCount < RunnerCapacity)
                    StartRun(ref drop, runSpeed);
                else
                    // Over the cap it holds, and follows once a runner slot is free; the growth stops here.
                    drop.Radius = drop.LetGo;
            }
            else if (drop.Radius < 0.0045f)
                Remove(slot);
        }

        /// <summary>
        /// Evaporates a resting drop, handles drops pooled on the chin, and turns heavy free drops
        /// into runners.
        /// </summary>
        private void StepRest(int slot, float dt, float evaporation)
        {
            ref var drop = ref _drops[slot];
            // Chin pools do not evaporate while rain is landing, but keep the extra age shrink
            // below.
            if (!drop.OnEdge || !_landing)
                drop.Radius -= evaporation * dt;
            if (drop.OnEdge)
            {
                // After 20 s on the chin a pool loses an extra 0.003 per second.
                drop.EdgeSeconds += dt;
                if (drop.EdgeSeconds > 20f)
                    drop.Radius -= 0.003f * dt;
            }
            if (drop.Radius < 0.0045f)
            {
                Remove(slot);
                return;
            }
            if (drop.OnEdge)
            {
                // Samples the chin 0.01 to each side, in height units, to find its slope under the
                // pool.
                var halfU = 0.01f / _aspect;
                var left = Edge(ChinEdge, drop.X - halfU);
                var right = Edge(ChinEdge, drop.X + halfU);
                var sliding = drop.Radius > 0.024f;
                // Off the end of the chin, only a sliding pool is removed; a small one stays where
                // it is.
                if (left < 0f || right < 0f)
                {
                    if (sliding) Remove(slot);
                    return;
                }
                // The pool points and slides toward the lower side, e.g. a higher right sample
                // sends it left.
                var toRight = right > left ? -1f : 1f;
                var halfGap = 0.02f;
                var across = right - left;
                var length = MathF.Sqrt(halfGap * halfGap + across * across);
                drop.DirX = toRight * halfGap / length;
                drop.DirY = toRight * across / length;
                if (!sliding) return;
                // Pools above 0.024 slide along the chin at 0.12 per second and are re-seated 0.75
                // radius above it.
                drop.X += toRight * 0.12f * dt / _aspect;
                var height = Edge(ChinEdge, drop.X);
                if (height < 0f)
                {
                    Remove(slot);
                    return;
                }
                drop.Y = height + drop.Radius * 0.75f;
                return;
            }
            // Only drops above their size threshold count down Hold; with no runner slot, Hold
            // stays at or below zero and the start is retried every step.
            if (drop.Radius > drop.Crit)
            {
                drop.Hold -= dt;
                if (drop.Hold <= 0f)
                {
                    var letGo = 0.1f;
                    if (_runnerCount < RunnerCapacity)
                        StartRun(ref drop, letGo);
                    // Over the cap it stays heavy and follows once a runner slot is free.
                }
            }
        }

        /// <summary>
        /// Moves a runner along the run direction with a sideways stray, thins it, leaves trail and
        /// residues, merges what it touches, then ends it on the chin, off screen, or when it gets
        /// too small.
        /// </summary>
        private void StepRun(int slot, float dt, float topSpeed)
        {
            ref var drop = ref _drops[slot];
            var grip = VisorRainModel.Grip(drop.Seed, drop.Gone);
            var targetSpeed = VisorRainModel.RunTargetSpeed(drop.Radius, topSpeed, grip);
            // Speed eases toward the target at 5 per second, reaching it within one step of 0.2 s
            // or longer.
            drop.Speed += (targetSpeed - drop.Speed) * Math.Min(1f, dt * 5f);
            var stray = VisorRainModel.Stray(drop.Seed, drop.Gone);
            // Velocity is speed along the run direction plus stray times speed along its
            // perpendicular (-runY, runX).
            var velocityX = _runX * drop.Speed - _runY * stray * drop.Speed;
            var velocityY = _runY * drop.Speed + _runX * stray * drop.Speed;
            drop.PrevX = drop.X;
            drop.PrevY = drop.Y;
            drop.X += velocityX * dt / _aspect;
            drop.Y += velocityY * dt;
            var moved = MathF.Sqrt(velocityX * velocityX + velocityY * velocityY) * dt;
            if (moved > MinStep)
            {
                drop.DirX = velocityX * dt / moved;
                drop.DirY = velocityY * dt / moved;
            }
            else
            {
                drop.DirX = _runX;
                drop.DirY = _runY;
            }
            drop.Gone += moved;
            // A runner loses 0.012 of radius per unit travelled.
            drop.Radius -= 0.012f * moved;
            Stamp(drop.PrevX, drop.PrevY, drop.X, drop.Y,
                0.55f * drop.Radius,
                0.42f);

            // The runner's own residues are ignored, so it does not pick straight back up what it
            // just left.
            var touchingIndex = Touching(drop.X, drop.Y, drop.Radius, runner: slot);
            while (touchingIndex >= 0)
            {
                ref var merged = ref _drops[touchingIndex];
                // Weights by radius cubed; two equal drops put the runner halfway toward the
                // merged one.
                var mergedWeight = (double)merged.Radius * merged.Radius * merged.Radius;
                var runnerWeight = (double)drop.Radius * drop.Radius * drop.Radius;
                drop.X += (merged.X - drop.X) * (float)(mergedWeight / (mergedWeight + runnerWeight));
                drop.Radius = VisorRainModel.MergedRadius(merged.Radius, drop.Radius);
                Remove(touchingIndex);
                // A grown runner may now touch more drops, so the search repeats until none touch.
                touchingIndex = Touching(drop.X, drop.Y, drop.Radius, runner: slot);
            }

            // The runner has reached the chin once its bottom, 0.75 radius below center, is at or
            // under the edge.
            var chinY = Edge(ChinEdge, drop.X);
            var aspectOffset = 0.05f / _aspect;
            var crossedEdge = chinY >= 0f
                && drop.Y - drop.Radius * 0.75f <= chinY;
            var lostBelow = !crossedEdge && (drop.Y < -0.05f
                || drop.X < -aspectOffset || drop.X > 1f + aspectOffset);
            var absorbed = !crossedEdge && !lostBelow && drop.Radius < 0.0105f;
            // Residues fall every 0.02 to 0.05 units of travel, each time with a 60% chance.
            drop.NextResidue -= moved;
            if (drop.NextResidue <= 0f)
            {
                drop.NextResidue = Range(0.02f, 0.05f);
                if (NextFloat() < 0.6f && _restingCount < RestingCapacity)
                {
                    var x = drop.PrevX + Range(-0.3f, 0.3f) * drop.Radius / _aspect;
                    var radius = Range(0.0055f, 0.0085f);
                    var seed = Range(0f, 100f);
                    // A residue stays on the glass when the runner is ending this step or
                    // ResidueClears allows it; otherwise it is folded back into the runner.
                    if (crossedEdge || lostBelow || absorbed
                        || VisorRainModel.ResidueClears(drop.Speed, drop.Radius, radius))
                    {
                        var child = Allocate(VisorRainDropState.Rest, x, drop.PrevY, radius, seed);
                        ref var residue = ref _drops[child];
                        residue.Age = 0.09f;
                        residue.Crit = 1f;
                        // Parent ties the residue to this runner for Touching, and Born keeps it
                        // out of this tick's stepping.
                        residue.Parent = slot;
                        residue.Born = true;
                        _bornThisStep = true;
                    }
                    // Small enough to disappear catches up to the runner rather than
                    // persisting as an invisible layout slot.
                    else
                        drop.Radius = VisorRainModel.MergedRadius(radius, drop.Radius);
                }
            }

            // On the chin the runner becomes a pool that starts its edge clock from zero.
            if (crossedEdge)
            {
                drop.Y = chinY + drop.Radius * 0.75f;
                StopRun(slot);
                drop.OnEdge = true;
                drop.EdgeSeconds = 0f;
                return;
            }
            if (lostBelow)
            {
                Remove(slot);
                return;
            }
            if (absorbed)
                StopRun(slot);
        }

        /// <summary>
        /// Throws drops when a shed fires: runners speed up by 0.685, large-enough drops start
        /// running if a runner slot is free, drops that ShedDooms start a 0.3 s fade, and every
        /// live drop is nudged along gravity.
        /// </summary>
        private void Shed()
        {
            var push = _downX * 0.006f;
            var lift = _downY * 0.006f * _aspect;
            for (var slot = 0; slot < GpuCapacity; slot++)
            {
                ref var drop = ref _drops[slot];
                if (!drop.Alive) continue;
                if (drop.State == VisorRainDropState.Run)
                {
                    drop.Speed += 0.685f;
                    drop.X += Range(-0.02f, 0.02f) / _aspect;
                }
                else if (VisorRainModel.ShedDooms(drop.Radius))
                {
                    // A fade already under way is not restarted.
                    if (!(drop.Doom > 0f))
                        drop.Doom = 0.3f;
                }
                else
                {
                    if (_runnerCount < RunnerCapacity)
                        StartRun(ref drop, 0.685f);
                    drop.X += Range(-0.02f, 0.02f) / _aspect;
                }
                drop.X += push;
                drop.Y += lift;
            }
        }

        /// <summary>
        /// Returns the first live non-running drop in slot order whose outline touches the given
        /// circle, or -1; x gaps are aspect-corrected.
        /// </summary>
        private int Touching(float x, float y, float radius, int runner = -1)
        {
            for (var slot = 0; slot < GpuCapacity; slot++)
            {
                ref var drop = ref _drops[slot];
                if (!drop.Alive || drop.State == VisorRainDropState.Run) continue;
                if (runner >= 0 && drop.Parent == runner) continue;
                if (!VisorRainModel.Touches((drop.X - x) * _aspect, drop.Y - y, drop.Radius, radius)) continue;
                return slot;
            }
            return -1;
        }

        /// <summary>
        /// Moves counts from resting to running, so the drop must be Rest or Hang beforehand.
        /// </summary>
        private void StartRun(ref Drop drop, float speed)
        {
            drop.State = VisorRainDropState.Run;
            drop.Speed = speed;
            drop.OnEdge = false;
            drop.Parent = -1;
            _restingCount--;
            _runnerCount++;
        }

        /// <summary>
        /// Turns a runner back into a resting drop; Crit of 1 keeps it from starting again by size
        /// alone.
        /// </summary>
        private void StopRun(int slot)
        {
            ref var drop = ref _drops[slot];
            drop.State = VisorRainDropState.Rest;
            drop.Crit = 1f;
            drop.Speed = 0f;
            _runnerCount--;
            _restingCount++;
            ReleaseResidues(slot);
        }

        /// <summary>
        /// Clears Parent links to a slot, so a later drop reusing that slot does not ignore
        /// unrelated residues.
        /// </summary>
        private void ReleaseResidues(int slot)
        {
            for (var index = 0; index < GpuCapacity; index++)
            {
                if (_drops[index].Parent == slot)
                    _drops[index].Parent = -1;
            }
        }

        /// <summary>
        /// Records one trail segment for the GPU.
        /// </summary>
        private void Stamp(float fromX, float fromY, float toX, float toY, float radius, float height)
        {
            if (_stampCount >= TrailCapacity) return;
            _stamps[_stampCount++] = new VisorRainGpuTrail
            {
                X0 = fromX, Y0 = fromY, X1 = toX, Y1 = toY, Radius = radius, Height = height
            };
        }

        /// <summary>
        /// Converts one drop to its GPU form, shrinking doomed drops to nothing over their last 0.3
        /// s.
        /// </summary>
        private static void WriteDrop(ref VisorRainGpuDrop output, in Drop drop)
        {
            var landed = VisorRainModel.Landed(drop.Age);
            var fade = drop.Doom > 0f ? Math.Min(1f, drop.Doom / 0.3f) : 1f;
            var runner = drop.State == VisorRainDropState.Run;
            output.X = drop.X;
            output.Y = drop.Y;
            output.Radius = VisorRainModel.PoppedRadius(drop.Radius, landed) * fade;
            output.Height = VisorRainModel.Peak(drop.Radius, landed) * fade;
            // Runners and chin pools point along their travel or slope; others point straight
            // down.
            output.Angle = runner || drop.OnEdge ? MathF.Atan2(drop.DirY, drop.DirX) : DownAngle;
            // Runners stretch with speed, e.g. speed 0.5 gives 1.7.
            output.Stretch = runner ? 1f + 1.4f * drop.Speed
                : drop.OnEdge ? VisorRainModel.PoolStretch(drop.EdgeSeconds) : 1f;
            output.Seed = drop.Seed;
            output.Sag = runner ? 0f : 0.07f;
        }

        /// <summary>
        /// Takes the lowest free slot at or above _lowestFree and counts the new drop by state.
        /// </summary>
        private int Allocate(VisorRainDropState state, float x, float y, float radius, float seed)
        {
            var slot = _lowestFree;
            while (_drops[slot].Alive) slot++;
            _lowestFree = slot + 1;
            _drops[slot] = new Drop
            {
                Alive = true,
                State = state,
                X = x, Y = y, Radius = radius, Seed = seed,
                Crit = 0.0175f,
                PrevX = x, PrevY = y,
                DirY = NoEdge,
                NextResidue = 0.03f,
                Parent = -1
            };
            // Hang counts as resting, like Rest.
            if (state == VisorRainDropState.Run) _runnerCount++; else _restingCount++;
            return slot;
        }

        /// <summary>
        /// Frees the slot and lowers _lowestFree when needed, so the scan in Allocate stays
        /// correct.
        /// </summary>
        private void Remove(int slot)
        {
            ref var drop = ref _drops[slot];
            drop.Alive = false;
            if (drop.State == VisorRainDropState.Run)
            {
                _runnerCount--;
                ReleaseResidues(slot);
            }
            else _restingCount--;
            if (slot < _lowestFree) _lowestFree = slot;
        }

        /// <summary>
        /// Reads an edge height, mapping a missing delegate or a negative height to NoEdge.
        /// </summary>
        private static float Edge(Func<float, float> edge, float u)
        {
            if (edge == null) return NoEdge;
            var height = edge(u);
            return height >= 0f ? height : NoEdge;
        }

        private float NextFloat() => (float)_random.NextDouble();

        private float Range(float min, float max) => min + (max - min) * NextFloat();

        /// <summary>
        /// Per-slot drop state; positions are in 0..1 screen units, with x in width units.
        /// </summary>
        internal struct Drop
        {
            internal bool Alive;
            /// <summary>
            /// Set on residues created this tick so they skip StepDrop until Step clears it.
            /// </summary>
            internal bool Born;
            internal VisorRainDropState State;
            internal bool OnEdge;
            internal float X;
            internal float Y;
            internal float Radius;
            internal float Seed;
            internal float Age;
            internal float Crit;
            internal float Hold;
            internal float LetGo;
            internal float Doom;
            internal float Speed;
            internal float PrevX;
            internal float PrevY;
            internal float DirX;
            internal float DirY;
            internal float EdgeSeconds;
            /// <summary>
            /// Distance travelled as a runner, fed to Grip and Stray.
            /// </summary>
            internal float Gone;
            internal float NextResidue;
            /// <summary>
            /// Slot of the runner that left this residue, or -1.
            /// </summary>
            internal int Parent;
        }
    }
}
