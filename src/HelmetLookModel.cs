using System;

namespace SYVADEX
{
    /// <summary>
    /// Helmet sway from camera turns: the yaw and pitch rates give a target offset opposite to the
    /// turn, sized so the worst view corner moves a height that saturates with speed, and a damped
    /// spring follows that target.
    /// </summary>
    internal static class HelmetLookModel
    {
        /// <summary>
        /// This bounds both the rate sampling and the spring step.
        /// </summary>
        internal const float MaxStepSeconds = 0.1f;
        internal const float CutDegrees = 40f;

        /// <summary>Corner height the sway approaches at high turn speed.</summary>
        private const double TrailHeights = 0.009722222222222222;

        /// <summary>Turn speed (degrees per second) scaling the saturation of the sway height.</summary>
        private const double TrailKneeRate = 300d;

        /// <summary>Spring angular frequency (rad/s).</summary>
        private const double TrailFrequency = 14d;

        /// <summary>Spring damping ratio.</summary>
        private const double TrailDamping = 0.55;

        /// <summary>
        /// π/360: converts a full field of view in degrees to its half angle in radians.
        /// </summary>
        private const double RadiansPerHalfDegree = 0.008726646259971648;
        private const double DegreesPerRadian = 57.29577951308232;

        /// <summary>
        /// One sway step: the look deltas since the last sample become rates (a step longer than
        /// <see cref="MaxStepSeconds"/> or a jump beyond <see cref="CutDegrees"/> counts as no turn),
        /// and both axes spring toward the target scaled by <paramref name="sway"/>.
        /// </summary>
        internal static void Step(ref HelmetLookState state, float yawDegrees, float pitchDegrees, float dt, float fovDegrees, float aspect, float sway)
        {
            double yawRate = 0d, pitchRate = 0d;
            // On the first sample or after a long step the rate is zero, so the target is 0 and
            // the spring relaxes.
            if (state.Sampled && dt > 0f && dt <= MaxStepSeconds)
            {
                double yawDelta = DeltaAngle(state.LastYaw, yawDegrees);
                double pitchDelta = pitchDegrees - (double)state.LastPitch;
                // A jump over 40° in one step counts as no turn, not as a fast one.
                if (Math.Abs(yawDelta) <= CutDegrees && Math.Abs(pitchDelta) <= CutDegrees)
                {
                    // Yaw rate scaled by the cosine of the pitch.
                    yawRate = yawDelta / dt * Math.Cos(pitchDegrees / DegreesPerRadian);
                    // The yaw rate shrinks with the cosine of the pitch: at 60° pitch it is
                    // halved.
                    pitchRate = pitchDelta / dt;
                }
            }
            state.Sampled = true;
            state.LastYaw = yawDegrees;
            state.LastPitch = pitchDegrees;

            double speed = Hypot(yawRate, pitchRate);
            // Example: 300 °/s gives tanh(1) ≈ 0.76, about 0.0074 view heights; the height never
            // exceeds 0.0097.
            double heights = TrailHeights * Math.Tanh(speed / TrailKneeRate);
            Target(yawRate, pitchRate, speed, heights, fovDegrees, aspect, out double yaw, out double pitch);

            double step = Math.Min(dt, MaxStepSeconds);
            // With a zero or NaN dt the spring does not move, but the look sample above is still
            // stored.
            if (!(step > 0d)) return;
            Oscillate(ref state.Yaw, ref state.YawVelocity, yaw * sway, step, TrailFrequency, TrailDamping);
            Oscillate(ref state.Pitch, ref state.PitchVelocity, pitch * sway, step, TrailFrequency, TrailDamping);
        }

        /// <summary>
        /// One exact step of an underdamped spring, <c>v' = −2ζω·v − ω²·(x − target)</c>, over
        /// <paramref name="dt"/>.
        /// </summary>
        internal static void Oscillate(ref double x, ref double v, double target, double dt, double frequency, double damping)
        {
            double zw = damping * frequency;
            // Valid only for a damping below 1; at 0.55 and 14 rad/s the damped frequency is about
            // 11.7 rad/s.
            double wd = frequency * Math.Sqrt(1d - damping * damping);
            double decay = Math.Exp(-zw * dt);
            double cos = Math.Cos(wd * dt);
            double sin = Math.Sin(wd * dt);
            double amp = x - target;
            double vel = v;
            x = target + decay * (amp * cos + (vel + zw * amp) / wd * sin);
            v = decay * (vel * cos - (zw * vel + frequency * frequency * amp) / wd * sin);
        }

        /// <summary>
        /// The larger corner displacement a unit rotation (<paramref name="yaw"/>, <paramref name="pitch"/>
        /// in radians) causes at the view corners, in units of the view height; 0 for an invalid field of
        /// view or aspect.
        /// </summary>
        internal static double CornerHeights(double yaw, double pitch, float fovDegrees, float aspect)
        {
            if (!(fovDegrees > 0f) || !(fovDegrees < 180f) || !(aspect > 0f)) return 0d;
            double halfTan = Math.Tan(fovDegrees * RadiansPerHalfDegree);
            double bumpX = (double)aspect * (double)aspect * halfTan * halfTan;
            double bumpY = halfTan * halfTan;
            double cross = aspect * halfTan * halfTan;
            double cornerX = yaw * (1d + bumpX) + pitch * cross;
            double cornerY = yaw * cross + pitch * (1d + bumpY);
            double cornerOther = yaw * (1d + bumpX) - pitch * cross;
            double byOther = pitch * (1d + bumpY) - yaw * cross;
            return Math.Max(Hypot(cornerX, cornerY), Hypot(cornerOther, byOther)) / (2d * halfTan);
        }

        /// <summary>
        /// The target offset in degrees: opposite to the turn direction, with an angle that moves the
        /// worst corner by <paramref name="heights"/>.
        /// </summary>
        private static void Target(double yawRate, double pitchRate, double speed, double heights, float fovDegrees, float aspect, out double yaw, out double pitch)
        {
            yaw = 0d;
            pitch = 0d;
            if (!(heights > 0d)) return;
            // heights > 0 implies speed > 0, since tanh(0) is 0, so this division is defined.
            double yawUnit = -yawRate / speed;
            double pitchUnit = -pitchRate / speed;
            double along = CornerHeights(yawUnit, pitchUnit, fovDegrees, aspect);
            if (!(along > 0d)) return;
            // CornerHeights is per radian of rotation, so dividing the wanted height by it gives
            // the angle.
            double radians = heights / along;
            double degrees = radians * DegreesPerRadian;
            yaw = yawUnit * degrees;
            pitch = pitchUnit * degrees;
        }

        /// <summary>Shortest signed difference <c>to − from</c> in (−180, 180] degrees.</summary>
        private static double DeltaAngle(double from, double to)
        {
            // C# % keeps the sign of the dividend, so this lies in (−360, 360) before folding.
            // Example: from 350 to 10 gives −340, folded to 20.
            double difference = (to - from) % 360d;
            if (difference > 180d) return difference - 360d;
            return difference <= -180d ? difference + 360d : difference;
        }

        private static double Hypot(double x, double y) { return Math.Sqrt(x * x + y * y); }
    }
}
