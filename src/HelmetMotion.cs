/*
 * Plain data for helmet motion. It holds breath timing, look sampling, the per-frame inputs, the
 * resulting pose, and the spring-like motion state. HelmetMotionState nests a HelmetLookState, so
 * both sets of values are stored and copied together as one value.
 */
namespace SYVADEX;

internal enum HelmetBreathEvent
{
    None,
    Exhale,
    Inhale
}

/// <summary>
/// Breath-cycle state kept between frames. The flags record where the cycle is, and the float
/// fields hold its times and phase.
/// </summary>
internal struct HelmetBreathState
{
    internal float Clock;
    internal bool WasExhausted;
    internal bool Spent;
    internal bool Waiting;
    internal float FirstEmptyAt;
    internal bool Playing;
    internal float Elapsed;
    internal float FadeAt;
    internal bool Fading;
    internal float Phase01;
}

/// <summary>
/// Sampled is false until the first look sample, and LastYaw and LastPitch hold the raw angles from
/// the previous frame. The smoothed values and their velocities are doubles.
/// </summary>
internal struct HelmetLookState
{
    internal bool Sampled;
    internal float LastYaw;
    internal float LastPitch;
    internal double Yaw;
    internal double YawVelocity;
    internal double Pitch;
    internal double PitchVelocity;
}

/// <summary>
/// Per-frame inputs: look angles in degrees, frame time, field of view, aspect ratio, sway, ground
/// speed, and grounded and calm flags.
/// </summary>
internal struct HelmetMotionInput
{
    internal float YawDegrees;
    internal float PitchDegrees;
    internal float Dt;
    internal float FovDegrees;
    internal float Aspect;
    internal float Sway;
    internal float GroundSpeed;
    internal bool Grounded;
    internal bool Calm;
}

/// <summary>
/// Output angles are in degrees. The bob fields and stride fields are kept apart from the main yaw,
/// pitch and roll.
/// </summary>
internal struct HelmetMotionPose
{
    internal float YawDegrees;
    internal float PitchDegrees;
    internal float RollDegrees;
    internal float BobYawDegrees;
    internal float BobPitchDegrees;
    internal float BobRollDegrees;
    internal float StrideAcrossHeights;
    internal float StrideHeights;
    internal float StrideRollDegrees;
}

/// <summary>
/// Each axis keeps a value, a velocity and a push. Dip and its velocity are doubles, while the
/// other fields are floats.
/// </summary>
internal struct HelmetMotionState
{
    internal HelmetLookState Look;
    internal float Yaw;
    internal float YawVelocity;
    internal float YawPush;
    internal float Pitch;
    internal float PitchVelocity;
    internal float PitchPush;
    internal float Roll;
    internal float RollVelocity;
    internal float RollPush;
    internal float BobLevel;
    internal float BobPhase;
    internal float BreathPhase;
    internal float DriftPhase;
    internal double Dip;
    internal double DipVelocity;
    internal float Calm;
}
