using System;

namespace SYVADEX
{
    /// <summary>
    /// The helmet's own moving parts, answering for the visor as a second layer:
    /// a damped spring for the inertia after a turn, a slow breathing sway, the
    /// stride, the landing give, and the settle when a gun comes up — on top of
    /// where the head is looking (<see cref="HelmetLookModel"/>). Each signal is
    /// eased into the angle that reads, on that signal alone, the same on-glass
    /// length no matter how wide the helmet sees or how tall the view.
    /// </summary>
    internal static class HelmetMotionModel
    {
        private readonly struct SpringStep
        {
            internal readonly float Decay;       // exp(−ζωt)
            internal readonly float Cos;         // cos(ω_d·t)
            internal readonly float Sin;         // sin(ω_d·t)
            internal readonly float Fade;        // exp(−t / D), the driven offset's own life
            internal readonly float Middle;      // exp(−t / 2D), how far into the pulse we are

            private SpringStep(float decay, float cos, float sin, float fade, float middle)
            {
                Decay = decay;
                Cos = cos;
                Sin = sin;
                Fade = fade;
                Middle = middle;
            }

            internal static SpringStep For(float seconds)
            {
                float damped = NaturalFrequency * (float)Math.Sqrt(1.0 - DampingRatio * DampingRatio);
                return new SpringStep(
                    (float)Math.Exp(-DampingRatio * NaturalFrequency * seconds),
                    (float)Math.Cos(damped * seconds),
                    (float)Math.Sin(damped * seconds),
                    (float)Math.Exp(-seconds / DriveSeconds),
                    (float)Math.Exp(-seconds * 0.5f / DriveSeconds));
            }
        }

        /// <summary>
        /// How long a turn is held as a smooth driving pulse, and with it how long the
        /// drive takes to read.
        /// </summary>
        private const float DriveSeconds = 0.045f;
        private const float SubStepSeconds = 1.0f / 600.0f;

        private static readonly float Damped = NaturalFrequency * (float)Math.Sqrt(1 - DampingRatio * DampingRatio);
        /// <summary>
        /// Damped and FullStep must stay above PeakPerVelocity. Static fields are set in textual
        /// order, and DrivenPeak reads both.
        /// </summary>
        private static readonly SpringStep FullStep = SpringStep.For(SubStepSeconds);

        /// <summary>
        /// The driven offset's own weight: a turn of one radian per second held over
        /// the pulse peaks this many radians away.
        /// </summary>
        internal static readonly float PeakPerVelocity = DrivenPeak();

        /// <summary>
        /// The response constants, in ω and ζ so that settling takes about a third
        /// of a second: the helmet is unmistakably late on the turn, and on the
        /// stop, and neither lingers into the next fight or the next run.
        /// </summary>
        private const float NaturalFrequency = 16f;
        /// <summary>
        /// ζω is 11.2 per second, so the envelope falls to about 2% in 0.35 s. Keep ζ below 1,
        /// since Damped takes √(1−ζ²).
        /// </summary>
        private const float DampingRatio = 0.70f;

        /// <summary>
        /// The reach of each sway, in heights of the glass, measured where it reads.
        /// </summary>
        private const float PitchReachHeights = 0.01f;
        private const float RollReachHeights = 0.01f;
        private const float YawReachHeights = 0.002f;

        /// <summary>
        /// How far the floor comes up toward the glass, in heights of it per degree
        /// of roll away from level.
        /// </summary>
        private const float DipHeightsPerDegree = 0.00165f;

        private const float BandTravel = 1.29f;

        private const float ReachProbeRadians = 0.01f;

        /// <summary>
        /// The half height of the view the reaches are read at, in radians.
        /// </summary>
        private const float HalfVerticalRadians = 0.57595867f;

        internal const float BrowFlankHeights = 0.35f;
        internal const float ChinFlankHeights = 0.3f;
        internal const float EdgeStepHeights = 0.02f;

        /// <summary>
        /// ChinReach must stay above RollReachDegrees, which divides by it. Static fields are set
        /// in textual order.
        /// </summary>
        internal static readonly float ChinReach = ChinRollReach();

        internal static readonly float PitchReachDegrees = BandDegrees(PitchReachHeights);
        internal static readonly float RollReachDegrees = RollReachHeights / ChinReach * Rad2Deg;
        internal static readonly float YawReachDegrees = CentreDegrees(YawReachHeights);

        private static readonly float PitchKneeDegrees = 2f * PitchReachDegrees;
        private static readonly float PitchLimitDegrees = 3f * PitchReachDegrees;
        private static readonly float RollKneeDegrees = 2f * RollReachDegrees;
        private static readonly float RollLimitDegrees = 3f * RollReachDegrees;
        private static readonly float YawKneeDegrees = YawReachDegrees;
        private static readonly float YawLimitDegrees = 2f * YawReachDegrees;
        private static readonly float DipPerRoll = BandDegrees(DipHeightsPerDegree);

        /// <summary>
        /// Breathing: a slow shift in the view taken through the helmet.
        /// </summary>
        private const float BreathHz = 0.24f;
        private const float BreathHeights = 0.0011111111f;    // 0.04° at a 36° tall view
        private const float DriftHz = 0.089f;
        private const float DriftHeights = 0.0004861111f;

        /// <summary>
        /// Walking: the stride steps stronger the faster the body goes, and holding
        /// still lets it ease off and die out rather than cutting.
        /// </summary>
        private const float WalkSpeed = 4.6f;
        private const float BobMinSpeed = 0.5f;
        private const float MaxBobLevel = 1.6f;
        private const float BobEaseSeconds = 0.15f;
        private const float StrideMeters = 3.2f;
        private const float BobHeights = 0.0015277778f;       // 0.055° at a 36° tall view
        private const float SwayHeights = 0.00090277777f;
        private const float BobRollDegrees = 0.03f;

        /// <summary>
        /// The landing: the fall's own speed of impact (<see cref="Land"/>) is shed
        /// as an extra downward dip, on top of the eased inertia and the stride, so
        /// a hard landing at 13 m/s buys about a half-degree dip. Anything at 3 m/s
        /// or slower is nothing at all.
        /// </summary>
        private const float LandingSpeed = 13f;
        private const float LandingMinSpeed = 3f;
        private const float LandingDegrees = 0.55f;
        private const float LandingCap = 1.5f;
        private const double LandFrequency = 11.0;
        private const double LandDamping = 0.42;

        /// <summary>
        /// Peak reached by a spring of this frequency and damping let go from rest at unit
        /// velocity: exp(−ζ·acos ζ/√(1−ζ²))/ω, about 0.054 for ω 11 and ζ 0.42. Land divides by it
        /// so the dip's peak comes out in degrees.
        /// </summary>
        private static readonly double LandPeakPerVelocity =
            Math.Exp(-LandDamping * Math.Acos(LandDamping) / Math.Sqrt(1.0 - LandDamping * LandDamping)) / LandFrequency;

        /// <summary>
        /// The calm-down's ease time, and the level at which it counts as done.
        /// </summary>
        private const float CalmSeconds = 0.12f;
        /// <summary>
        /// With a 0.12 s ease, rising from 0 past 0.999 takes about ln 1000 × 0.12 ≈ 0.83 s.
        /// </summary>
        private const float CalmDone = 0.999f;

        private const float Pi = (float)Math.PI;
        private const float Deg2Rad = Pi / 180f;
        private const float Rad2Deg = 180f / Pi;

        /// <summary>
        /// The focal length for a view field of this many degrees, in units of the
        /// glass's half height: <c>0.5 / tan(fov / 2)</c>.
        /// </summary>
        internal static float Focal(float fovDegrees)
        {
            return 0.5f / (float)Math.Tan(fovDegrees * 0.5f * Deg2Rad);
        }

        /// <summary>
        /// Turns a distance in glass heights into the angle that covers it at this focal length, so
        /// half a height gives back half the field. At a 36° tall view, 0.0011 heights is about
        /// 0.04°.
        /// </summary>
        private static float Degrees(float heights, float focal)
        {
            return (float)Math.Atan(heights / focal) * Rad2Deg;
        }

        // What a deflection looks like where it reads.

        /// <summary>
        /// A yaw's reach read at the middle of the glass.
        /// </summary>
        private static float CentreDegrees(float heights)
        {
            // This is Degrees at a fixed view, since 2·tan(half height) is 1/focal there. A 0.002
            // height yaw reach reads as about 0.15°.
            return (float)Math.Atan(heights * 2f * (float)Math.Tan(HalfVerticalRadians)) * Rad2Deg;
        }

        /// <summary>
        /// A pitch's reach read at where the listened for band of the glass sits.
        /// </summary>
        private static float BandDegrees(float heights)
        {
            // The band moves BandTravel times as far per degree as the centre, so the same reach
            // needs that many times fewer degrees.
            return CentreDegrees(heights / BandTravel);
        }

        /// <summary>
        /// Softens a signal as it passes its knee, so it eases toward its limit
        /// instead of running past it.
        /// </summary>
        private static float Eased(float value, float knee, float limit)
        {
            return (value >= 0f ? 1f : -1f) * Ease(Math.Abs(value), knee, limit);
        }

        private static float Ease(float size, float knee, float limit)
        {
            if (size <= knee)
            {
                return size;
            }

            // The curve is continuous with slope 1 at the knee and never quite reaches the limit,
            // and limit must exceed knee. With a pitch knee of 2 reaches and a limit of 3, 4
            // reaches in comes out near 2.96.
            return knee + (limit - knee) * (float)Math.Tanh((size - knee) / (limit - knee));
        }

        /// <summary>
        /// How far a single unit turn swings the spring, found by walking the same
        /// recursion <see cref="Integrate"/> walks, at <see cref="SubStepSeconds"/>
        /// at a time, and keeping the largest offset it reaches.
        /// </summary>
        private static float DrivenPeak()
        {
            float x = 0f, v = 0f, push = 0f, peak = 0f;
            Push(ref push, 1f);

            // 600 substeps cover one second, well past the moments the 0.045 s pulse and the 0.09
            // s spring envelope have peaked.
            for (int i = 0; i < 600; i++)
            {
                Spring(ref x, ref v, ref push, FullStep);
                peak = Math.Max(peak, Math.Abs(x));
            }

            return peak;
        }

        /// <summary>
        /// Hands a turn to the spring as a smooth pulse that takes
        /// <see cref="DriveSeconds"/> to ask for it.
        /// </summary>
        private static void Push(ref float push, float velocity)
        {
            // Dividing by DriveSeconds makes the pulse push·exp(−t/D) sum over time to exactly the
            // velocity handed in, whatever D is. 1 rad/s starts the pulse near 22.2. Kicks add, so
            // pulses still fading stack.
            push += velocity / DriveSeconds;
        }

        private static void Integrate(ref HelmetMotionState state, float step)
        {
            float remaining = step;

            while (remaining > 0f)
            {
                // Whole substeps reuse the cached FullStep, and only the last, shorter piece pays
                // for its own exp, cos and sin. Subtracting a full substep even after a short
                // piece is what ends the loop. With the step capped at 0.1 s, this runs about 60
                // times at most.
                SpringStep piece = remaining >= SubStepSeconds ? FullStep : SpringStep.For(remaining);
                remaining -= SubStepSeconds;

                Spring(ref state.Yaw, ref state.YawVelocity, ref state.YawPush, piece);
                Spring(ref state.Pitch, ref state.PitchVelocity, ref state.PitchPush, piece);
                Spring(ref state.Roll, ref state.RollVelocity, ref state.RollPush, piece);
            }
        }

        /// <summary>
        /// One step of a spring and the pulse driving it, both taken in closed form.
        /// </summary>
        private static void Spring(ref float x, ref float v, ref float push, SpringStep k)
        {
            // The pulse is held as a moving rest point: push over ω² is where the spring would sit
            // under that force, read at the step's middle (exp(−t/2D)) so a fading pulse is
            // neither over- nor under-read across the step. The spring's free motion around that
            // point is then solved exactly.
            float placed = push * k.Middle / (NaturalFrequency * NaturalFrequency);
            float offset = x - placed;
            float velocity = v;
            float damping = DampingRatio * NaturalFrequency;

            // Exact underdamped solution for the offset from the rest point. It needs ζ below 1,
            // or Damped turns NaN.
            x = placed + k.Decay * (offset * k.Cos + (velocity + damping * offset) / Damped * k.Sin);
            v = k.Decay * (velocity * k.Cos - (damping * velocity + NaturalFrequency * NaturalFrequency * offset) / Damped * k.Sin);
            push *= k.Fade;
        }

        private static void Body(
            ref HelmetMotionState state,
            float speed,
            float step,
            float focal,
            float sway,
            ref HelmetMotionPose pose,
            out float yaw,
            out float pitch,
            out float roll)
        {
            // ------- the body's own clock and ease -------

            state.BreathPhase = Repeat(state.BreathPhase + 2f * Pi * BreathHz * step, 2f * Pi);
            state.DriftPhase = Repeat(state.DriftPhase + 2f * Pi * DriftHz * step, 2f * Pi);

            // The level follows the square root of speed over walking pace. It is 1 at 4.6 m/s and
            // 0 below 0.5 m/s, and it is capped at 1.6, reached near 11.8 m/s.
            float target = (float)Math.Sqrt(speed > BobMinSpeed ? speed / WalkSpeed : 0f);
            // Easing by 1 − exp(−step/τ) gives the same result whatever the frame rate.
            state.BobLevel += (Math.Min(target, MaxBobLevel) - state.BobLevel) * (1f - (float)Math.Exp(-step / BobEaseSeconds));
            // Cadence is speed over stride length. Above walking pace the stride lengthens with
            // the uncapped target, so cadence grows as √speed: 1.44 Hz at 4.6 m/s and about 2.03
            // Hz at 9.2 m/s.
            state.BobPhase = Repeat(state.BobPhase + 2f * Pi * speed * step / (StrideMeters * Math.Max(1f, target)), 2f * Pi);

            if (step > 0f)
            {
                HelmetLookModel.Oscillate(ref state.Dip, ref state.DipVelocity, 0.0, step, LandFrequency, LandDamping);
            }

            float level = state.BobLevel;
            float stride = (float)Math.Sin(state.BobPhase);
            yaw = Degrees(SwayHeights * level * stride, focal) + Degrees(DriftHeights * (float)Math.Sin(state.DriftPhase), focal);
            // Pitch runs at twice the stride phase, one dip per footfall, while yaw and roll swing
            // once per stride.
            float pitchBob = Degrees(BobHeights * level * (float)Math.Sin(2f * state.BobPhase), focal)
                + Degrees(BreathHeights * (float)Math.Sin(state.BreathPhase), focal);
            roll = BobRollDegrees * level * stride;

            // The landing dip is already in degrees, so it joins after the focal conversion. It
            // stays out of BobPitchDegrees.
            pitch = pitchBob + (float)state.Dip;
            level *= sway;
            pose.BobYawDegrees = yaw * sway;
            pose.BobPitchDegrees = pitchBob * sway;
            pose.BobRollDegrees = roll * sway;
            // The stride fields carry amplitudes scaled by sway, not the current value of the
            // swing.
            pose.StrideAcrossHeights = SwayHeights * level;
            pose.StrideHeights = BobHeights * level;
            pose.StrideRollDegrees = BobRollDegrees * level;
        }

        private static void Compose(ref HelmetMotionState state, float sway, float bodyYaw, float bodyPitch, float bodyRoll, ref HelmetMotionPose pose)
        {
            float roll = Eased(state.Roll, RollKneeDegrees, RollLimitDegrees);
            // Roll is eased first because its dip is taken from the eased roll, and a roll either
            // way lowers the pitch.
            float pitch = Eased(state.Pitch, PitchKneeDegrees, PitchLimitDegrees) - DipPerRoll * Math.Abs(roll);
            float yaw = Eased(state.Yaw, YawKneeDegrees, YawLimitDegrees);

            // Sway scales only the spring and body motion laid on the look angles. CalmDown later
            // scales all of it.
            pose.YawDegrees = (float)state.Look.Yaw + (yaw + bodyYaw) * sway;
            pose.PitchDegrees = (float)state.Look.Pitch + (pitch + bodyPitch) * sway;
            pose.RollDegrees = (roll + bodyRoll) * sway;
        }

        private static void CalmDown(ref HelmetMotionState state, bool calm, float step, ref HelmetMotionPose pose)
        {
            // Calm eases toward 1 while calm and back toward 0 otherwise. The whole pose, look
            // included, keeps only what is left.
            state.Calm += ((calm ? 1f : 0f) - state.Calm) * (1f - (float)Math.Exp(-step / CalmSeconds));
            float rest = 1f - state.Calm;

            pose.YawDegrees *= rest;
            pose.PitchDegrees *= rest;
            pose.RollDegrees *= rest;
            pose.BobYawDegrees *= rest;
            pose.BobPitchDegrees *= rest;
            pose.BobRollDegrees *= rest;
            pose.StrideAcrossHeights *= rest;
            pose.StrideHeights *= rest;
            pose.StrideRollDegrees *= rest;
        }

        /// <summary>
        /// Advances the helmet's motion by one frame and composes the visor's pose.
        /// </summary>
        internal static void Step(ref HelmetMotionState state, in HelmetMotionInput input, out HelmetMotionPose pose)
        {
            float dt = input.Dt;
            // Springs, clocks and eases advance at most 0.1 s per frame, so a hitch cannot fling
            // the spring or jump the stride. The look model is handed the raw dt.
            float step = dt < 0.1f ? dt : 0.1f;

            HelmetLookModel.Step(ref state.Look, input.YawDegrees, input.PitchDegrees, dt, input.FovDegrees, input.Aspect, input.Sway);

            if (step > 0f)
            {
                Integrate(ref state, step);
            }

            float focal = Focal(input.FovDegrees);
            // Airborne, speed counts as zero, so the stride level eases away and its phase holds
            // still.
            float speed = input.Grounded ? input.GroundSpeed : 0f;
            float sway = input.Sway;

            // Order matters. Body fills the bob fields and returns its angles, and Compose then
            // sets the full angles from them. CalmDown must run last so it scales everything.
            pose = default(HelmetMotionPose);
            Body(ref state, speed, step, focal, sway, ref pose, out float bodyYaw, out float bodyPitch, out float bodyRoll);
            Compose(ref state, sway, bodyYaw, bodyPitch, bodyRoll, ref pose);
            CalmDown(ref state, input.Calm, step, ref pose);
        }

        /// <summary>
        /// Whether the calm-down has all but finished.
        /// </summary>
        internal static bool Calmed(in HelmetMotionState state)
        {
            return state.Calm > CalmDone;
        }

        /// <summary>
        /// Starts the landing dip for a fall of this speed; returns whether it was
        /// hard enough to count.
        /// </summary>
        internal static bool Land(ref HelmetMotionState state, float fallSpeed)
        {
            // A negated comparison turns away a NaN speed as well. Exactly 3 m/s does not count.
            if (!(fallSpeed > LandingMinSpeed))
            {
                return false;
            }

            // Velocities add, so landing while a dip still swings deepens it. 13 m/s asks for a
            // 0.55° peak. The ratio stops at 1.5, so falls of 19.5 m/s or more all ask for 0.825°.
            // Subtracting sends the dip, and the pitch with it, downward.
            state.DipVelocity -= LandingDegrees * Math.Min(fallSpeed / LandingSpeed, LandingCap) / LandPeakPerVelocity;
            return true;
        }

        /// <summary>
        /// Hands the camera's turn on each axis to its spring.
        /// </summary>
        internal static void Kick(ref HelmetMotionState state, float yawVelocity, float pitchVelocity, float rollVelocity)
        {
            Push(ref state.YawPush, yawVelocity);
            Push(ref state.PitchPush, pitchVelocity);
            Push(ref state.RollPush, rollVelocity);
        }

        private static float Repeat(float t, float length)
        {
            // Phases stay within one turn so sin keeps its float precision over long play. The
            // clamps catch rounding that lands just outside [0, length].
            float r = t - (float)Math.Floor(t / length) * length;

            if (r < 0f)
            {
                return 0f;
            }

            return r > length ? length : r;
        }

        // ------- the edges of the glass -------

        /// <summary>
        /// Where the glass's edge stands at <paramref name="x"/>, as a height from
        /// the glass's middle (the chin edge when false, the brow edge when true).
        /// </summary>
        internal static float EdgeHeights(float x, bool brow)
        {
            float aspect = 1.6538461f;
            // Shifts x from the glass's middle to its left edge, using a fixed ratio rather than
            // the live aspect.
            float u = x + 0.5f * aspect;
            return brow ? (0.5f - VisorGlassEdgeModel.BrowAt(u, aspect)) : (VisorGlassEdgeModel.ChinAt(u, aspect) - 0.5f);
        }

        /// <summary>
        /// How far an edge rises at a middle reading: the line through the two
        /// readings on the middle's side of the centre one, taken at the middle's
        /// position, less the middle's own height.
        /// </summary>
        internal static float EdgeRise(float middleX, float middleY, float leftX, float leftY, float centreX, float centreY, float rightX, float rightY)
        {
            bool leftSide = middleX < centreX;
            float nearX = leftSide ? leftX : centreX;
            float nearY = leftSide ? leftY : centreY;
            float farX = leftSide ? centreX : rightX;
            float farY = leftSide ? centreY : rightY;

            // Coincident readings would divide by zero, so the centre height is used instead. A
            // middle exactly at the centre counts as the right side.
            return (farX != nearX ? nearY + (farY - nearY) * (middleX - nearX) / (farX - nearX) : centreY) - middleY;
        }

        /// <summary>
        /// How much the chin edge rises per radian of roll, summed over both flanks:
        /// each flank is probed at three points <see cref="EdgeStepHeights"/> apart,
        /// rotated by a small roll, and its rise divided by that roll.
        /// </summary>
        private static float ChinRollReach()
        {
            float cos = (float)Math.Cos(ReachProbeRadians);
            float sin = (float)Math.Sin(ReachProbeRadians);
            float rise = 0f;

            for (int side = -1; side <= 1; side += 2)
            {
                float middleX = side * ChinFlankHeights;
                float middleY = EdgeHeights(middleX, false);
                float leftX = middleX - EdgeStepHeights;
                float leftY = EdgeHeights(leftX, false);
                float rightX = middleX + EdgeStepHeights;
                float rightY = EdgeHeights(rightX, false);

                // The three probes are turned by a small roll, and the turned edge is read back at
                // the original middle position. The absolute rises of both flanks are summed.
                rise += Math.Abs(EdgeRise(
                    middleX, middleY,
                    cos * leftX - sin * leftY, sin * leftX + cos * leftY,
                    cos * middleX - sin * middleY, sin * middleX + cos * middleY,
                    cos * rightX - sin * rightY, sin * rightX + cos * rightY));
            }

            return rise / ReachProbeRadians;
        }
    }
}
