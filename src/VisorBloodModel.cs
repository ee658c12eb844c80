/*
 * Holds the arithmetic behind the visor blood effect and keeps no state: every method works only
 * on its arguments. It decides whether a hit qualifies and how strong it is, then turns a hit into
 * splat-map requests. Those requests go into a caller-owned array, which must hold at least
 * MaxEventMaps entries. Per-texel helpers fit together: PaintBase returns a carried-over texel,
 * StampAmount yields kept and live amounts, Commit merges them into the texel, and Wetness,
 * Dryness, Slope and BendOffset feed Composite, which tints and lights the scene colour.
 */
using System;

namespace SYVADEX
{
    internal static class VisorBloodModel
    {
        /// <summary>
        /// Floor of SplatStrength for any positive damage; StrengthAboveMin rescales the span from
        /// this floor up to 1 onto 0..1.
        /// </summary>
        internal const float MinStrength = 0.35f;
        internal const int FullStrengthDamage = 50;
        /// <summary>
        /// The hit-centre rolls are mapped linearly into these U and V ranges.
        /// </summary>
        internal const float MinHitCentreU = 0.30f, MaxHitCentreU = 0.70f;
        internal const float MinHitCentreV = 0.35f, MaxHitCentreV = 0.70f;
        /// <summary>
        /// A camera-space x,y offset shorter than this gives no screen angle in TryScreenAngle.
        /// </summary>
        internal const float MinLateral = 0.25f;
        internal const float OwnHeavyStrength = 0.90f;
        internal const float OwnHeavyTurn = 0.17f;
        internal const float OwnSizeBase = 0.26f, OwnSizePerStrength = 0.36f;
        internal const float OwnStrengthBase = 0.75f, OwnStrengthPerStrength = 0.25f;
        internal const float OwnSpreadSeconds = 0.33f;
        internal const float RunCountBase = 0.20f, RunCountGain = 5.6f, RunCountPower = 1.3f;
        internal const float OwnRunStrengthBase = 0.35f, OwnRunStrengthPerStrength = 0.75f;
        internal const float OwnRunDelayMin = 0.10f, OwnRunDelayMax = 2.6f;
        internal const float SpraySize = 0.42f, SpraySizePerNear = 0.2f;
        internal const float SprayTurn = 0.17f;
        internal const float SprayStrength = 0.8f, SpraySpreadSeconds = 0.12f;
        internal const float GibNear = 0.66f, GibMiddle = 0.33f;
        internal const float GibNearSize = 0.85f, GibNearSizePerNear = 0.1f;
        internal const float GibNearTurn = 0.1f;
        internal const float GibNearStrength = 1f, GibNearSpreadSeconds = 0.2f;
        internal const int GibNearRuns = 7;
        internal const float GibNearRunStrength = 0.80f, GibNearRunStrengthPerNear = 0.30f;
        internal const float GibNearRunDelayMin = 0.25f, GibNearRunDelayMax = 1.8f;
        internal const float GibMixedAlong = 0.42f, GibFineAlong = 0.80f;
        internal const float GibFollowDrift = 0.08f, GibFollowTurn = 0.30f;
        internal const float GibMixedSize = 0.80f, GibFineSize = 0.85f;
        internal const float GibFollowStrength = 0.90f, GibFollowSpreadSeconds = 0.16f;
        internal const float GibMixedDelaySeconds = 0.05f, GibFineDelaySeconds = 0.10f;
        internal const float GibMiddleSize = 0.70f, GibMiddleSizePerNear = 0.5f, GibMiddleTurn = 0.15f;
        internal const float GibMiddleStrength = 0.95f, GibMiddleSpreadSeconds = 0.17f;
        internal const int GibMiddleRuns = 3;
        internal const float GibMiddleRunStrength = 0.6f;
        internal const float GibMiddleRunDelayMin = 0.3f, GibMiddleRunDelayMax = 1.6f;
        internal const float GibFarSize = 0.62f, GibFarSizePerNear = 0.4f, GibFarTurn = 0.15f;
        internal const float GibFarStrength = 0.9f, GibFarSpreadSeconds = 0.14f;
        /// <summary>
        /// Required capacity of every request array; Gore writes at most three entries.
        /// </summary>
        internal const int MaxEventMaps = 3;
        /// <summary>
        /// FrontEnd overshoots 1 by FrontSoft, so once the spread finishes MapAmount's smoothstep
        /// of (front - order) / FrontSoft reaches 1 even for an order of 1.
        /// </summary>
        internal const float FrontSoft = 0.14f, FrontEnd = 1.14f, FrontPower = 0.85f;
        internal const float MapHoldSeconds = 1f / 30f;
        /// <summary>
        /// DomeFloor is the lowest dome height inside the radius; BeadTail stretches a bead on the
        /// side where y exceeds its centre.
        /// </summary>
        internal const float DomeFloor = 0.34f, BeadTail = 1.45f;
        internal const float BeadThickness = 0.95f;
        /// <summary>
        /// Wear begins GoneStartSeconds plus GonePerThicknessSeconds per unit of thickness after a
        /// texel's age starts, so thicker blood lasts longer.
        /// </summary>
        internal const float GoneStartSeconds = 3.2f, GonePerThicknessSeconds = 4.5f;
        internal const float GoneRatePerSecond = 0.45f, GoneEaseSeconds = 1f, MaxThickness = 1f;
        internal const float ContentSeconds = 10.922222f, AgeCap = 99f, AgeQuantum = 1f / 64f;
        internal const float StepsPerSecond = 60f;
        /// <summary>
        /// AgeResetShare is the kept-to-old-thickness ratio that restarts a texel's age; ShareFloor
        /// is the smallest kept amount that moves the share.
        /// </summary>
        internal const float AgeResetGain = 4f, AgeResetShare = 0.6f, LiveShareGain = 4f, ShareFloor = 0.0001f;
        internal const float RainLow = 0.08f, RainHigh = 0.60f;
        internal const float RainErasePerSecond = 0.35f;
        internal const float RainDragPerSecond = 0.22f, RainSagPerSecond = 0.012f;
        /// <summary>
        /// Wetness holds for WetHoldSeconds plus WetPerThicknessSeconds per unit of thickness, then
        /// fades over WetSpanSeconds; drying uses the matching Dry values.
        /// </summary>
        internal const float WetHoldSeconds = 0.4f, WetSpanSeconds = 1.6f, WetPerThicknessSeconds = 2.5f;
        internal const float DryStartSeconds = 0.8f, DrySpanSeconds = 2f, DryPerThicknessSeconds = 3f;
        internal const float LiveFloor = 0.001f;
        internal const float Density = 4.2f;
        /// <summary>
        /// Per-channel absorption applied in Composite as exp(-density * sigma): the higher a
        /// channel's sigma, the more of that channel the blood removes.
        /// </summary>
        internal const float HumanSigmaR = 0.55f, HumanSigmaG = 2.6f, HumanSigmaB = 2.9f;
        /// <summary>
        /// Colour the blood adds itself, scaled by ambient light and depth in Composite.
        /// </summary>
        internal const float HumanBodyR = 0.30f, HumanBodyG = 0.012f, HumanBodyB = 0.010f;
        internal const float DryDenser = 0.9f, DryBody = 0.45f;
        internal const float DryBrownR = 1f, DryBrownG = 1.9f, DryBrownB = 1.3f;
        internal const float DryBodyR = 0.45f, DryBodyG = 0.85499996f, DryBodyB = 0.585f;
        internal const float OverlapDark = 1.2f;
        internal const float BodyK = 2.2f, AmbientFloor = 0.3f, AmbientScene = 0.3f;
        internal const float BodyDeep = 0.55f, BodyDeepFrom = 0.45f;
        internal const float EdgeDark = 0.2f, EdgeSlopeGain = 2f;
        internal const float Distortion = 0.035f;
        internal const float NormalGain = 5f;
        internal const float SpecGain = 1.2f, SpecPower = 220f, SpecFloor = 0.1f, SpecThicknessGain = 3f;
        internal const float SlopeTexels = 1.5f, StockFrameHeight = 520f;
        /// <summary>
        /// Rec. 709 luma weights, used to estimate scene brightness from the source colour.
        /// </summary>
        internal const float LumaR = 0.2126f, LumaG = 0.7152f, LumaB = 0.0722f;
        private const float TwoPi = (float)(Math.PI * 2.0);

        /// <summary>
        /// Only these six causes count as bleeding; any other cause returns false.
        /// </summary>
        internal static bool IsBloodCause(CauseOfDeath cause)
        {
            switch (cause)
            {
                case CauseOfDeath.Gunshots:
                case CauseOfDeath.Bludgeoning:
                case CauseOfDeath.Mauling:
                case CauseOfDeath.Stabbing:
                case CauseOfDeath.Snipped:
                case CauseOfDeath.Scratching:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// All three conditions are required: the row must be on, the damage must be positive, and
        /// the cause must bleed.
        /// </summary>
        internal static bool IsQualifyingHit(bool rowOn, int damageNumber, CauseOfDeath cause)
        {
            return rowOn && damageNumber > 0 && IsBloodCause(cause);
        }

        /// <summary>
        /// Rises linearly from MinStrength towards 1 at FullStrengthDamage and is capped at 1. For
        /// example, damage 10 gives 0.35 + 0.65 * 10 / 50 = 0.48, while damage 100 would give 1.65
        /// and is capped to 1.
        /// </summary>
        internal static float SplatStrength(int damageNumber)
        {
            if (damageNumber <= 0) return 0f;
            return Math.Min(1f, MinStrength + (1f - MinStrength) * damageNumber / FullStrengthDamage);
        }

        /// <summary>
        /// The roll is clamped to 0..1 first; a roll of 0.5 gives U = 0.50.
        /// </summary>
        internal static float HitCentreU(float roll)
        {
            return MinHitCentreU + (MaxHitCentreU - MinHitCentreU) * Clamp01(roll);
        }

        /// <summary>
        /// A roll of 0.5 gives V = 0.35 + 0.35 * 0.5 = 0.525.
        /// </summary>
        internal static float HitCentreV(float roll)
        {
            return MinHitCentreV + (MaxHitCentreV - MinHitCentreV) * Clamp01(roll);
        }

        /// <summary>
        /// Returns false, with the angle left at 0, when the lateral length is under MinLateral or
        /// is NaN, because the negated &gt;= also rejects NaN. Otherwise the angle is in radians,
        /// in -π..π, from Atan2(y, x).
        /// </summary>
        internal static bool TryScreenAngle(float camX, float camY, out float angle)
        {
            angle = 0f;
            if (!((float)Math.Sqrt(camX * camX + camY * camY) >= MinLateral)) return false;
            angle = (float)Math.Atan2(camY, camX);
            return true;
        }

        /// <summary>
        /// Returns 1 within arm's reach and falls linearly to 0 at the range. For example, arm 1,
        /// range 5 and distance 3 give 1 - 2/4 = 0.5. A NaN distance gives 0, and a range not
        /// beyond the arm becomes a hard step at the arm.
        /// </summary>
        internal static float Near(float distanceMetres, float armMetres, float rangeMetres)
        {
            if (float.IsNaN(distanceMetres)) return 0f;
            if (!(rangeMetres > armMetres)) return distanceMetres <= armMetres ? 1f : 0f;
            return 1f - Clamp01((distanceMetres - armMetres) / (rangeMetres - armMetres));
        }

        /// <summary>
        /// Maps MinStrength to 0 and 1 to 1, clamped; a strength of 0.675 gives 0.5.
        /// </summary>
        internal static float StrengthAboveMin(float strength)
        {
            return Clamp01((strength - MinStrength) / (1f - MinStrength));
        }

        /// <summary>
        /// floor(0.2 + 5.6 * k^1.3): k 0 gives 0 runs, k 0.5 gives floor(2.47) = 2, and k 1 gives
        /// floor(5.8) = 5.
        /// </summary>
        internal static int RunCount(float k)
        {
            return (int)Math.Floor(RunCountBase + RunCountGain * Math.Pow(Clamp01(k), RunCountPower));
        }

        /// <summary>
        /// Writes a single request into slot 0 and returns 1. If the array is null or shorter than
        /// MaxEventMaps, it writes nothing and returns 0. At strength 0.9 or above, the heavy map
        /// is used and its rotation stays within ±OwnHeavyTurn radians of 0. Otherwise the map roll
        /// picks one of two impact maps and the rotation can take any full turn. At strength 1 (k =
        /// 1), the request has size 0.62, strength 1.0, 5 runs and a run strength of 1.1.
        /// </summary>
        internal static int OwnHit(float strength, float mapRoll, float turnRoll,
                                   VisorBloodMapRequest[] into)
        {
            if (into == null || into.Length < MaxEventMaps) return 0;
            float k = StrengthAboveMin(strength);
            bool heavyLeftBlow = strength >= OwnHeavyStrength;
            into[0] = new VisorBloodMapRequest
            {
                Map = heavyLeftBlow ? VisorBloodMaps.ImpactHeavy :
                      (Clamp01(mapRoll) < 0.5f ? VisorBloodMaps.Impact1 : VisorBloodMaps.Impact2),
                Size = OwnSizeBase + OwnSizePerStrength * k,
                Rotation = heavyLeftBlow ? Turn(0f, OwnHeavyTurn, turnRoll) : TwoPi * Clamp01(turnRoll),
                Strength = OwnStrengthBase + OwnStrengthPerStrength * k,
                SpreadSeconds = OwnSpreadSeconds,
                Runs = RunCount(k),
                RunStrength = OwnRunStrengthBase + OwnRunStrengthPerStrength * k,
                RunDelayMin = OwnRunDelayMin,
                RunDelayMax = OwnRunDelayMax,
            };
            return 1;
        }

        /// <summary>
        /// Returns how many slots it filled. A non-gib hit gives one fine spray. A gib hit with
        /// near above GibNear gives a heavy burst with runs plus two delayed follow-ups (3 slots);
        /// near above GibMiddle gives one mixed burst with runs; anything nearer 0 gives one fine
        /// spray. Each burst is rotated around the given angle by its Turn span.
        /// </summary>
        internal static int Gore(bool gib, float near, float angle,
                                 in VisorBloodGoreRolls rolls, VisorBloodMapRequest[] into)
        {
            if (into == null || into.Length < MaxEventMaps) return 0;
            // Clamping to 0..1 keeps the band checks and size formulas in range; a NaN near
            // becomes 0 and takes the far branch.
            float n = Clamp01(near);
            if (!gib)
            {
                into[0] = Spray(VisorBloodMaps.SprayFine, SpraySize + SpraySizePerNear * n,
                    Turn(angle, SprayTurn, rolls.Turn), SprayStrength, SpraySpreadSeconds);
                return 1;
            }
            if (n > GibNear)
            {
                // At n 0.8 the size is 0.85 + 0.1 * 0.8 = 0.93 and the run strength is 0.8 + 0.3 *
                // 0.8 = 1.04.
                var burst = Spray(VisorBloodMaps.SprayHeavy, GibNearSize + GibNearSizePerNear * n,
                    Turn(angle, GibNearTurn, rolls.Turn), GibNearStrength, 0.20f);
                burst.Runs = GibNearRuns;
                burst.RunStrength = GibNearRunStrength + GibNearRunStrengthPerNear * n;
                burst.RunDelayMin = GibNearRunDelayMin;
                burst.RunDelayMax = GibNearRunDelayMax;
                into[0] = burst;
                // Follow-ups sit further out along the hit angle, the fine one beyond the mixed
                // one, and start after their delays.
                into[1] = FollowUp(VisorBloodMaps.SprayMixed, angle, GibMixedAlong,
                    GibMixedSize,
                    GibMixedDelaySeconds, rolls.MixedDrift, rolls.MixedTurn);
                into[2] = FollowUp(VisorBloodMaps.SprayFine, angle, GibFineAlong, GibFineSize,
                    GibFineDelaySeconds, rolls.FineDrift, rolls.FineTurn);
                return 3;
            }
            if (n > GibMiddle)
            {
                var burst = Spray(VisorBloodMaps.SprayMixed, GibMiddleSize + GibMiddleSizePerNear * n,
                    Turn(angle, GibMiddleTurn, rolls.Turn), GibMiddleStrength,
                    GibMiddleSpreadSeconds);
                burst.Runs = GibMiddleRuns;
                burst.RunStrength = GibMiddleRunStrength;
                burst.RunDelayMin = GibMiddleRunDelayMin;
                burst.RunDelayMax = GibMiddleRunDelayMax;
                into[0] = burst;
                return 1;
            }
            into[0] = Spray(VisorBloodMaps.SprayFine, GibFarSize + GibFarSizePerNear * n,
                Turn(angle, GibFarTurn, rolls.Turn), GibFarStrength, GibFarSpreadSeconds);
            return 1;
        }

        /// <summary>
        /// Returns 0 until the age is positive, then (age / spread)^0.85 * 1.14, held at FrontEnd
        /// once the spread is over or when the spread is not positive. For example, age 0.1 with
        /// spread 0.2 gives 1.14 * 0.5^0.85 ≈ 0.633.
        /// </summary>
        internal static float Front(float ageSeconds, float spreadSeconds)
        {
            if (!(ageSeconds > 0f)) return 0f;
            if (!(spreadSeconds > 0f) || ageSeconds >= spreadSeconds) return FrontEnd;
            return FrontEnd * (float)Math.Pow(ageSeconds / spreadSeconds, FrontPower);
        }

        /// <summary>
        /// Also true when the previous age was still inside the spread, so the step that crosses
        /// the spread's end still counts even if it overshoots the short hold.
        /// </summary>
        internal static bool MapHeld(float ageBefore, float ageSeconds, float spreadSeconds)
        {
            return ageSeconds < spreadSeconds + MapHoldSeconds || ageBefore < spreadSeconds;
        }

        /// <summary>
        /// Moves the point into the stamp's frame: the offset is rotated by minus the rotation,
        /// divided by the scale and centred on 0.5. The result is 1 only when u and v both lie in
        /// 0..1 and the scale is positive. A point on the stamp centre gives (0.5, 0.5); with
        /// rotation 0, a point half a scale to the right gives u = 1, which still counts as inside.
        /// </summary>
        internal static float MapLocalUv(float x, float y, float stampX, float stampY,
                                         float scale, float rotation, out float u, out float v)
        {
            float dx = x - stampX, dy = y - stampY;
            float c = (float)Math.Cos(rotation), s = (float)Math.Sin(rotation);
            float inv = scale > 0f ? 1f / scale : 0f;
            u = (c * dx + s * dy) * inv + 0.5f;
            v = (c * dy - s * dx) * inv + 0.5f;
            return scale > 0f && u >= 0f && u <= 1f && v >= 0f && v <= 1f ? 1f : 0f;
        }

        /// <summary>
        /// A texel whose order is o appears as the front passes o and is fully shown once the front
        /// reaches o + FrontSoft.
        /// </summary>
        internal static float MapAmount(float thickness, float order, float strength,
                                        float front, float inside)
        {
            return thickness * strength * SmoothStep((front - order) / FrontSoft) * inside;
        }

        /// <summary>
        /// Inside the radius, the height follows a square-root dome that never drops below
        /// DomeFloor. The last factor is 1 well inside, 0.5 exactly at the radius and 0 just
        /// beyond, so the edge softens over about one unit of 1 / heightPixels. The Max guards a
        /// zero radius.
        /// </summary>
        internal static float Dome(float distance, float radius, float heightPixels)
        {
            float t = distance / Math.Max(radius, 1e-9f);
            float u = Clamp01(1f - t * t);
            float caps = (DomeFloor + (1f - DomeFloor) * (float)Math.Sqrt(u))
                        * Clamp01((radius - distance) * heightPixels + 0.5f);
            return caps;
        }

        /// <summary>
        /// The trail's thickness is a dome across its half width around the nearest point of
        /// segment (x0,y0)–(x1,y1); the projection is clamped to the segment's ends. The bead is a
        /// separate dome centred on the end point. Its x is divided by flatness (1 when flatness is
        /// not positive), and where y exceeds the centre it is divided by BeadTail, so the bead
        /// reaches 1.45 times further on that side. A resting run folds the bead into kept and
        /// reports no live amount.
        /// </summary>
        internal static void RunAmount(float x, float y, float x0, float y0, float x1, float y1,
            float half, float thickness, float bead, float flatness, float beadThickness,
            bool rest, float heightPixels, out float kept, out float live)
        {
            float vx = x1 - x0, vy = y1 - y0;
            // The 1e-12 floor stops a zero-length segment from dividing by zero; such a segment
            // behaves as a single point.
            float tc = Clamp01(((x - x0) * vx + (y - y0) * vy) / Math.Max(vx * vx + vy * vy, 1e-12f));
            float dpx = x - (x0 + vx * tc), dpy = y - (y0 + vy * tc);
            kept = half > 0f ? thickness * Dome((float)Math.Sqrt(dpx * dpx + dpy * dpy),
                                                half, heightPixels) : 0f;
            live = 0f;
            if (bead > 0f)
            {
                float bx = (x - x1) / (flatness > 0f ? flatness : 1f);
                float by = y - y1;
                if (by > 0f) by /= BeadTail;
                live = beadThickness * Dome((float)Math.Sqrt(bx * bx + by * by), bead, heightPixels);
            }
            if (rest)
            {
                kept = Math.Max(kept, live);
                live = 0f;
            }
        }

        /// <summary>
        /// Bx below 0.5 selects a map stamp: Bz is its strength and Bw its front. Otherwise the
        /// stamp is a run: Ax,Ay–Az,Aw is the segment, By the half width, Bz the thickness, Bw the
        /// bead, Cy the flatness and Cz the bead thickness. The run counts as resting when Bx
        /// exceeds SlopeTexels.
        /// </summary>
        internal static void StampAmount(in VisorBloodStamp stamp, float x, float y,
            float mapThickness, float mapOrder, float mapInside, float heightPixels,
            out float kept, out float live)
        {
            if (stamp.Bx < 0.5f)
            {
                kept = MapAmount(mapThickness, mapOrder, stamp.Bz, stamp.Bw, mapInside);
                live = 0f;
                return;
            }
            RunAmount(x, y, stamp.Ax, stamp.Ay, stamp.Az, stamp.Aw, stamp.By,
                stamp.Bz, stamp.Bw, stamp.Cy, stamp.Cz, stamp.Bx > SlopeTexels, heightPixels,
                out kept, out live);
        }

        /// <summary>
        /// The rate is 0.45 per second times dt, eased in over one second. It starts at 3.2 s plus
        /// 4.5 s per unit of thickness: a thickness of 0.2 starts wearing at 4.1 s and reaches full
        /// rate by 5.1 s, removing 0.0075 per 1/60 s step. A negative dt gives 0.
        /// </summary>
        internal static float WearAmount(float thickness, float ageSeconds, float dt)
        {
            float factor = GoneRatePerSecond * NonNegative(dt)
                         * SmoothStep((ageSeconds - GoneStartSeconds - GonePerThicknessSeconds * thickness)
                                      / GoneEaseSeconds);
            return factor;
        }

        /// <summary>
        /// Counts dt in 1/60 s steps, so dt 1/30 gives 2. As the p of GuardedPow, 1 - x^p gives the
        /// blend that x per step would give over that many steps.
        /// </summary>
        internal static float StepPower(float dt)
        {
            return NonNegative(dt) * StepsPerSecond;
        }

        /// <summary>
        /// Linear from 0 at height 0.08 to 1 at 0.60; a height of 0.34 gives 0.5.
        /// </summary>
        internal static float RainLevel(float height)
        {
            return Clamp01((height - RainLow) / (RainHigh - RainLow));
        }

        internal static float RainShift(float level, float wet, float dt)
        {
            return (RainDragPerSecond * Clamp01(level) + RainSagPerSecond * Clamp01(wet))
                   * NonNegative(dt);
        }

        internal static void RainHeightCoordinate(float helmetU, float helmetV,
                                                  float offsetU, float offsetV, float scale,
                                                  out float u, out float v)
        {
            u = helmetU;
            v = helmetV;
        }

        internal static float CanvasCoverage(float helmetU, float helmetV)
        {
            return helmetU >= 0f && helmetU <= 1f && helmetV >= 0f && helmetV <= 1f ? 1f : 0f;
        }

        internal static float ReadKeep(float readV)
        {
            return readV <= 1f ? 1f : 0f;
        }

        /// <summary>
        /// Steps run in a fixed order. First, a read past v = 1 is dropped entirely. Then rain
        /// erases thickness, and wear is judged on that already-erased thickness and the carried
        /// age. Finally the age advances, capped at AgeCap. The bead always starts at 0, so only
        /// amounts committed this step are live. For example, thickness 0.5 with rain level 1 and
        /// dt 0.1 leaves 0.465 before wear.
        /// </summary>
        internal static VisorBloodTexel PaintBase(VisorBloodTexel read, float readV, float level,
                                                  float dt, float ageStep)
        {
            float keep = ReadKeep(readV);
            float t = NonNegative(dt);
            float thickness = Math.Max(0f, read.Thickness * keep - Clamp01(level) * RainErasePerSecond * t);
            float age = read.Age * keep;
            thickness = Math.Max(0f, thickness - WearAmount(thickness, age, t));
            age = Math.Min(age + NonNegative(ageStep), AgeCap);
            return new VisorBloodTexel(thickness, age, 0f, read.Share * keep);
        }

        /// <summary>
        /// Every blend uses t0, the thickness from before this stamp. With p 1, an old thickness of
        /// 0.3 and kept 0.3, the share moves 1 - 0.3/0.6 = half way towards mix. Kept of at least
        /// 0.6 × t0 also scales the age down: kept 0.25 gives a reset of 1, which zeroes it. The
        /// thickness takes the larger value rather than the sum, so overlapping stamps do not pile
        /// up.
        /// </summary>
        internal static void Commit(ref VisorBloodTexel texel, float kept, float live,
                                    float mix, float p)
        {
            float t0 = texel.Thickness;
            if (kept > ShareFloor)
                texel.Share += (mix - texel.Share) * (1f - GuardedPow(t0 / Math.Max(t0 + kept, 1e-6f), p));
            float reset = kept >= AgeResetShare * t0 ? Clamp01(AgeResetGain * kept) : 0f;
            texel.Age *= GuardedPow(1f - reset, p);
            texel.Share += (mix - texel.Share) * (1f - GuardedPow(1f - Clamp01(LiveShareGain * live), p));
            texel.Thickness = Math.Max(t0, kept);
            texel.Bead = Math.Max(texel.Bead, live);
        }

        /// <summary>
        /// A p of zero, below zero or NaN returns 1, which leaves every blend in Commit unchanged;
        /// a value of zero or less returns 0.
        /// </summary>
        internal static float GuardedPow(float value, float p)
        {
            if (!(p > 0f)) return 1f;
            return value > 0f ? (float)Math.Pow(value, p) : 0f;
        }

        /// <summary>
        /// Scales gradients to the frame height relative to a 520-pixel frame; a 1040-pixel frame
        /// gives 2.
        /// </summary>
        internal static float SlopeGain(float heightPixels)
        {
            return heightPixels / StockFrameHeight;
        }

        /// <summary>
        /// Each component is positive when the right or up sample is the thicker one.
        /// </summary>
        internal static void Slope(float left, float right, float down, float up,
                                   float gain, out float gx, out float gy)
        {
            gx = (right - left) * gain;
            gy = (up - down) * gain;
        }

        /// <summary>
        /// A live bead is always fully wet, and a texel no thicker than LiveFloor is dry. Otherwise
        /// wetness holds at 1 until 0.4 + 2.5 × thickness seconds and then fades over 1.6 s. For a
        /// thickness of 0.4, it stays wet until 1.4 s and is gone by 3.0 s.
        /// </summary>
        internal static float Wetness(in VisorBloodTexel texel)
        {
            if (texel.Bead > LiveFloor) return 1f;
            if (!(texel.Thickness > LiveFloor)) return 0f;
            return 1f - SmoothStep((texel.Age - WetPerThicknessSeconds * texel.Thickness - WetHoldSeconds)
                                   / WetSpanSeconds);
        }

        /// <summary>
        /// Drying starts at 0.8 + 3 × thickness seconds and completes 2 s later. Unlike Wetness,
        /// there is no thickness test, so only a live bead forces 0.
        /// </summary>
        internal static float Dryness(in VisorBloodTexel texel)
        {
            if (texel.Bead > LiveFloor) return 0f;
            return SmoothStep((texel.Age - DryPerThicknessSeconds * texel.Thickness - DryStartSeconds)
                              / DrySpanSeconds);
        }

        internal static void BendOffset(float gx, float gy, float wetness, float keep,
                                        out float offsetX, out float offsetY)
        {
            // Each offset component is clamped to ±Distortion, so steep slopes cannot push a
            // sample further than that.
            float amount = Math.Max(0f, Distortion * wetness * keep);
            offsetX = Clamp(gx * amount, -Distortion, Distortion);
            offsetY = Clamp(gy * amount, -Distortion, Distortion);
        }

        internal static void Composite(in VisorBloodTexel canvas, float gx, float gy, float rim,
            float srcR, float srcG, float srcB, in VisorBloodOptics creature,
            float keyX, float keyY, float keyZ, out float r, out float g, out float b)
        {
            // The rim fades the whole effect: at rim 1 the output equals the source colour.
            float keep = 1f - Clamp01(rim);
            float thickness = Math.Max(canvas.Thickness, canvas.Bead);
            float wet = Wetness(in canvas), dry = Dryness(in canvas);
            float share = Clamp01(canvas.Share);
            // Peaks at 1.2 when the share is 0.5, so absorption is highest where human and
            // creature blood are mixed evenly.
            float pocket = 4.8f * share * (1f - share);
            float topR = HumanSigmaR + (creature.SigmaR - HumanSigmaR) * share + pocket;
            float topG = HumanSigmaG + (creature.SigmaG - HumanSigmaG) * share + pocket;
            float topB = HumanSigmaB + (creature.SigmaB - HumanSigmaB) * share + pocket;
            // Drying scales each body channel towards its DryBody factor.
            float r0 = (HumanBodyR + (creature.BodyR - HumanBodyR) * share) * (1f + (DryBodyR - 1f) * dry);
            float g0 = (HumanBodyG + (creature.BodyG - HumanBodyG) * share) * (1f + (DryBodyG - 1f) * dry);
            float b0 = (HumanBodyB + (creature.BodyB - HumanBodyB) * share) * (1f + (DryBodyB - 1f) * dry);
            float slope = (float)Math.Sqrt(gx * gx + gy * gy);
            // Drying raises the density by up to 1.9×, and a slope of 0.5 or more adds a further
            // 1.2×.
            float density = thickness * Density * (1f + DryDenser * dry) * (1f + 0.2f * Clamp01(slope * 2f));
            float luma = srcR * LumaR + srcG * LumaG + srcB * LumaB;
            float amb = AmbientFloor + AmbientScene * luma;
            // Depth rises as 1 - exp(-2.2 × thickness), then is cut by up to 55% as the thickness
            // goes from 0.45 to 1.
            float depth = (1f - (float)Math.Exp(-thickness * BodyK))
                        * (1f - BodyDeep * SmoothStep((thickness - BodyDeepFrom) / (1f - BodyDeepFrom)));
            float body = amb * depth;
            Halfway(keyX, keyY, keyZ, out float hx, out float hy, out float hz);
            // The surface normal tilts against the thickness gradient, with z fixed at 1 before
            // normalising.
            float nx = -gx * NormalGain, ny = -gy * NormalGain;
            float invn = 1f / (float)Math.Sqrt(nx * nx + ny * ny + 1f);
            float nh = Clamp01((nx * hx + ny * hy + hz) * invn);
            // The specular highlight needs wetness and some thickness, and it brightens with the
            // scene's luma above SpecFloor.
            float spec = (float)Math.Pow(nh, SpecPower) * SpecGain * wet
                       * Clamp01(thickness * SpecThicknessGain) * (SpecFloor + luma);
            // Each channel is the source light passing through the blood, plus the blood's own lit
            // colour, plus the highlight.
            float keyR = srcR * (float)Math.Exp(-density * topR) + r0 * body + spec;
            float keyG = srcG * (float)Math.Exp(-density * topG) + g0 * body + spec;
            float keyB = srcB * (float)Math.Exp(-density * topB) + b0 * body + spec;
            r = srcR + (keyR - srcR) * keep;
            g = srcG + (keyG - srcG) * keep;
            b = srcB + (keyB - srcB) * keep;
        }

        /// <summary>
        /// Normalises the key direction plus (0, 0, 1). With a unit key, this is the half vector
        /// between the key and the +z view direction. The sum is computed in double precision.
        /// </summary>
        internal static void Halfway(float keyX, float keyY, float keyZ, out float x, out float y,
                                     out float z)
        {
            double ax = keyX, ay = keyY, az = keyZ + 1.0;
            double an = Math.Sqrt(ax * ax + ay * ay + az * az);
            x = (float)(ax / an);
            y = (float)(ay / an);
            z = (float)(az / an);
        }

        /// <summary>
        /// Maps roll 0..1 onto centre ± span: a roll of 0.5 gives the centre and a roll of 1 gives
        /// centre + span.
        /// </summary>
        private static float Turn(float centre, float span, float roll)
        {
            return centre + (Clamp01(roll) * 2f - 1f) * span;
        }

        private static VisorBloodMapRequest Spray(int map, float size, float rotation,
                                                  float strength, float spreadSeconds)
        {
            return new VisorBloodMapRequest {
                Map = map, Size = size, Rotation = rotation,
                Strength = strength, SpreadSeconds = spreadSeconds };
        }

        /// <summary>
        /// The offset follows the hit angle for a distance of `along`. The drift roll shifts y by
        /// up to ±GibFollowDrift, and the rotation stays within ±GibFollowTurn of the angle.
        /// </summary>
        private static VisorBloodMapRequest FollowUp(int map, float angle, float along,
            float size, float delay, float driftRoll, float turnRoll)
        {
            var request = Spray(map, size, Turn(angle, GibFollowTurn, turnRoll),
                GibFollowStrength, GibFollowSpreadSeconds);
            request.OffsetX = (float)Math.Cos(angle) * along;
            request.OffsetY = (float)Math.Sin(angle) * along + Turn(0f, GibFollowDrift, driftRoll);
            request.DelaySeconds = delay;
            return request;
        }

        private static float NonNegative(float value)
        {
            return value > 0f ? value : 0f;
        }

        /// <summary>
        /// Clamped cubic ease: 0 at or below 0, 1 at or above 1, and 0.5 at 0.5.
        /// </summary>
        private static float SmoothStep(float t)
        {
            float u = Clamp01(t);
            return u * u * (3f - 2f * u);
        }

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        private static float Clamp01(float value)
        {
            // NaN is mapped to 0, so a NaN input cannot spread through the later arithmetic.
            return float.IsNaN(value) || value <= 0f ? 0f : (value >= 1f ? 1f : value);
        }
    }
}
