using System;

namespace SYVADEX
{
    /// <summary>
    /// The pure rules of rain on the visor: when it lands, how hard, and how drops grow, merge,
    /// run and dry. Lengths are in glass heights, speeds in glass heights per second.
    /// </summary>
    internal static class VisorRainModel
    {
        /// <summary>The game's weather values for rain and storm (fog is 3, see VisorFogModel).</summary>
        internal const int RainyWeather = 1;
        internal const int StormyWeather = 2;

        /// <summary>Drops smaller than this are flung off and fade when the head sheds water.</summary>
        internal const float ShedDoomRadius = 0.008f;
        /// <summary>Runners this small stop; they also run at the bottom of the speed range.</summary>
        internal const float RunRadius = 0.0105f;
        /// <summary>Seconds a landing drop takes to settle from its splash.</summary>
        internal const float LandSeconds = 0.09f;
        /// <summary>Seconds of sprinting before the head sheds water, and again after each shed.</summary>
        internal const float ShedAfterSeconds = 0.6f;
        internal const float ShedEverySeconds = 1.2f;
        /// <summary>Squared distance within which the helmet counts as worn in front of the camera.</summary>
        internal const float WornHelmetDistanceSqr = 1f;

        /// <summary>The tuning of one kind of rain.</summary>
        internal readonly struct RainWeather
        {
            internal readonly float Rate;
            internal readonly float MinRadius;
            internal readonly float MaxRadius;
            internal readonly float WetMax;
            internal readonly float WetRise;
            internal readonly float TopSpeed;
            internal readonly float Streak;
            internal readonly float BrowGap;
            internal readonly float Sway;

            internal RainWeather(float rate, float minRadius, float maxRadius, float wetMax, float wetRise,
                float topSpeed, float streak, float browGap, float sway)
            {
                Rate = rate;
                MinRadius = minRadius;
                MaxRadius = maxRadius;
                WetMax = wetMax;
                WetRise = wetRise;
                TopSpeed = topSpeed;
                Streak = streak;
                BrowGap = browGap;
                Sway = sway;
            }
        }

        /// <summary>Steady rain: fewer, smaller drops, no streaks.</summary>
        internal static readonly RainWeather Light = new RainWeather(14f, 0.005f, 0.013f, 0.55f, 0.08f, 0.45f, 0f, 2.5f, 0.08f);

        /// <summary>Storm: dense, larger drops that streak in, and gusting wind.</summary>
        internal static readonly RainWeather Storm = new RainWeather(40f, 0.006f, 0.018f, 0.9f, 0.15f, 0.7f, 1f, 1f, 0.3f);

        internal static RainWeather Weather(bool stormy) => stormy ? Storm : Light;

        /// <summary>Sprint timing for shedding water off the glass.</summary>
        internal struct ShedState
        {
            internal float Sprint;
        }

        /// <summary>
        /// The gate, in order: row off, dead, not controlled, indoors, no rain, covered; else raining.
        /// </summary>
        internal static VisorRainGateReason Gate(bool rowOn, bool alive, bool controlled, bool insideLighting,
            bool rainWeather, bool covered)
        {
            if (!rowOn) return VisorRainGateReason.RowOff;
            if (!alive) return VisorRainGateReason.Dead;
            if (!controlled) return VisorRainGateReason.NotControlled;
            if (insideLighting) return VisorRainGateReason.Indoors;
            if (!rainWeather) return VisorRainGateReason.NoRainWeather;
            return covered ? VisorRainGateReason.Covered : VisorRainGateReason.Raining;
        }

        /// <summary>A storm shows by its effect or by the level's weather.</summary>
        internal static bool IsStormWeather(bool stormyEffectEnabled, int currentLevelWeather)
            => stormyEffectEnabled || currentLevelWeather == StormyWeather;

        /// <summary>Rain falls in rainy weather and in a storm.</summary>
        internal static bool IsRainWeather(bool rainyEffectEnabled, bool stormy, int currentLevelWeather)
            => rainyEffectEnabled || stormy || currentLevelWeather == RainyWeather;

        /// <summary>
        /// While fog beads condense, a row turned off or a dry sky no longer clears the glass: the
        /// stage keeps running on the beads without landing rain (read as Covered).
        /// </summary>
        internal static VisorRainGateReason WithFogBeads(VisorRainGateReason reason, bool condensing)
            => condensing && (reason == VisorRainGateReason.RowOff || reason == VisorRainGateReason.NoRainWeather)
                ? VisorRainGateReason.Covered
                : reason;

        /// <summary>Drops land only while it rains on the glass.</summary>
        internal static bool Lands(VisorRainGateReason reason) => reason == VisorRainGateReason.Raining;

        /// <summary>
        /// Turning the row off, death, losing control and a sky with no rain wipe the glass at once;
        /// indoors and under cover the drops dry where they are.
        /// </summary>
        internal static bool ClearsAtOnce(VisorRainGateReason reason)
            => reason == VisorRainGateReason.RowOff || reason == VisorRainGateReason.Dead
               || reason == VisorRainGateReason.NotControlled || reason == VisorRainGateReason.NoRainWeather;

        /// <summary>The visor draws only while its helmet renders close in front of the camera.</summary>
        internal static bool VisorShown(bool helmetRendererEnabled, float helmetDistanceSqr)
            => helmetRendererEnabled && helmetDistanceSqr <= WornHelmetDistanceSqr;

        /// <summary>
        /// How much rain meets the glass by the angle between view and up: 1 looking straight up,
        /// about 0.39 level, 0.05 looking down.
        /// </summary>
        internal static float LookWeight(float degreesFromUp)
        {
            float degrees = degreesFromUp > 0f ? Math.Min(degreesFromUp, 180f) : 0f;
            float facing = 0.5f + 0.5f * MathF.Cos(degrees * (MathF.PI / 180f));
            return 0.05f + 0.95f * facing * MathF.Sqrt(facing);
        }

        internal static float DropsPerSecond(float lookWeight, bool stormy) => Weather(stormy).Rate * Clamp01(lookWeight);

        /// <summary>The film of water the glass works toward while rain lands.</summary>
        internal static float WetTarget(float lookWeight, bool stormy) => Weather(stormy).WetMax * (0.4f + 0.6f * Clamp01(lookWeight));

        /// <summary>A roll in [0, 1] to a landing radius; squaring it favours small drops.</summary>
        internal static float LandingRadius(float roll, bool stormy)
        {
            RainWeather weather = Weather(stormy);
            float r = Clamp01(roll);
            return weather.MinRadius + (weather.MaxRadius - weather.MinRadius) * r * r;
        }

        /// <summary>The wind's turn of the run direction, in radians, swaying over time.</summary>
        internal static float WindAngle(double time, bool stormy)
            => Weather(stormy).Sway * (float)(0.6 * Math.Sin(0.37 * time) + 0.4 * Math.Sin(1.13 * time + 1.7));

        /// <summary>
        /// Counts sprinting time; returns true on each shed: after ShedAfterSeconds of moving
        /// sprint, then every ShedEverySeconds while it lasts. Stopping resets the count.
        /// </summary>
        internal static bool StepShed(ref ShedState state, bool sprinting, float moveInputSqr, float deltaTime)
        {
            if (!sprinting || !(moveInputSqr > 0.25f))
            {
                state.Sprint = 0f;
                return false;
            }
            if (deltaTime > 0f) state.Sprint += deltaTime;
            if (state.Sprint < ShedAfterSeconds) return false;
            state.Sprint = ShedAfterSeconds - ShedEverySeconds;
            return true;
        }

        /// <summary>Small drops are flung off by a shed and fade; larger ones start to run.</summary>
        internal static bool ShedDooms(float radius) => radius < ShedDoomRadius;

        /// <summary>Two drops merge into one of the same volume.</summary>
        internal static float MergedRadius(float a, float b)
        {
            float x = Math.Max(0f, a);
            float y = Math.Max(0f, b);
            return MathF.Cbrt(x * x * x + y * y * y);
        }

        /// <summary>Whether two outlines meet; x gaps must already be in height units.</summary>
        internal static bool Touches(float dx, float dy, float radiusA, float radiusB)
        {
            float reach = radiusA + radiusB;
            return dx * dx + dy * dy < reach * reach;
        }

        /// <summary>The glass's hold on a runner along its path, in [0, 1]; the same seed and path repeat.</summary>
        internal static float Grip(float seed, float gone)
            => Clamp01(0.5f + 0.3f * MathF.Sin(seed * 12.9898f + gone * 47f) + 0.2f * MathF.Sin(seed * 78.233f + gone * 113f));

        /// <summary>Bigger drops run faster; grip slows them, to at most 60 % off.</summary>
        internal static float RunTargetSpeed(float radius, float topSpeed, float grip)
        {
            float size = Clamp01((radius - RunRadius) / 0.03f);
            return topSpeed * (0.25f + 0.75f * size) * (1f - 0.6f * Clamp01(grip));
        }

        /// <summary>A runner's sideways share of its speed, wandering along its path.</summary>
        internal static float Stray(float seed, float gone) => 0.18f * MathF.Sin(seed * 4.1f + gone * 21f);

        /// <summary>
        /// A runner's residue stays as a drop when the runner can spare it (under half its radius)
        /// and it is big enough to show; faster runners need a bigger one.
        /// </summary>
        internal static bool ResidueClears(float speed, float radius, float residueRadius)
            => residueRadius < 0.5f * radius && residueRadius >= 0.006f + 0.002f * Clamp01(speed);

        /// <summary>How far a drop has settled from its splash, 0 at impact to 1.</summary>
        internal static float Landed(float age) => Clamp01(age / LandSeconds);

        /// <summary>A drop splashes a third wider at impact and settles to its radius.</summary>
        internal static float PoppedRadius(float radius, float landed) => radius * (1.35f - 0.35f * Clamp01(landed));

        /// <summary>A drop's dome height: flat at impact, rising as it settles.</summary>
        internal static float Peak(float radius, float landed) => radius * (0.3f + 0.5f * Clamp01(landed));

        /// <summary>A pool on the chin spreads along it, to 2.5 times long after 6 s.</summary>
        internal static float PoolStretch(float edgeSeconds) => 1f + 1.5f * Clamp01(edgeSeconds / 6f);

        private static float Clamp01(float value) => value > 0f ? (value < 1f ? value : 1f) : 0f;
    }
}
