/*
 * Contracts and plain data for visor rendering. It covers the stage interface used in custom
 * passes, blood splash and run data, the rain simulation's GPU drop and trail records, and enums
 * for buffers, sounds, debug views, rain gating and rim sources.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX;

/// <summary>
/// A stage prepares work on a command buffer and renders from a source handle to a destination
/// handle. The frame info is passed by read-only reference. Reset and Dispose are separate calls.
/// </summary>
internal interface IVisorStage
{
    string Name { get; }
    bool IsActive { get; }
    void Prepare(CommandBuffer cmd, in VisorFrameInfo frame);
    void Render(CustomPassContext ctx, RTHandle source, RTHandle destination, in VisorFrameInfo frame);
    void Reset();
    void Dispose();
}

internal struct VisorBloodGoreRolls
{
    internal float Turn;
    internal float MixedDrift;
    internal float MixedTurn;
    internal float FineDrift;
    internal float FineTurn;
}

/// <summary>
/// Describes one blood map: its placement, size, rotation, strength, spread and delay, plus run
/// count, run strength, and a minimum and maximum run delay.
/// </summary>
internal struct VisorBloodMapRequest
{
    internal int Map;
    internal float OffsetX;
    internal float OffsetY;
    internal float Size;
    internal float Rotation;
    internal float Strength;
    internal float SpreadSeconds;
    internal float DelaySeconds;
    internal int Runs;
    internal float RunStrength;
    internal float RunDelayMin;
    internal float RunDelayMax;
}

/// <summary>
/// One blood run keeps its start point, current point, mass, delay, mix, seed and speed, along with
/// chin, started and alive flags.
/// </summary>
internal struct VisorBloodRun
{
    internal float StartX;
    internal float StartY;
    internal float X;
    internal float Y;
    internal float Mass;
    internal float Delay;
    internal float Mix;
    internal float Seed;
    internal float Speed;
    internal bool OnChin;
    internal bool Started;
    internal bool Alive;
}

internal enum VisorBloodSplashBindingKind
{
    None,
    Plain,
    GibFlag,
    Tint
}

/// <summary>
/// The chain can target two frame buffers or the camera.
/// </summary>
internal enum VisorChainBuffer
{
    Frame,
    FrameB,
    Camera
}

internal enum VisorCrackSound
{
    None,
    Light,
    Hard
}

internal enum VisorDebugView
{
    Final,
    Frame,
    RainHeight,
    RimMask
}

internal enum VisorRainDropState
{
    Rest,
    Hang,
    Run
}

/// <summary>
/// Raining is the first member. Every later member names a reason the rain is gated off.
/// </summary>
internal enum VisorRainGateReason
{
    Raining,
    RowOff,
    Dead,
    NotControlled,
    Indoors,
    NoRainWeather,
    Covered
}

/// <summary>
/// Eight floats per drop, which is 32 bytes.
/// </summary>
internal struct VisorRainGpuDrop
{
    internal float X;
    internal float Y;
    internal float Radius;
    internal float Height;
    internal float Angle;
    internal float Stretch;
    internal float Seed;
    internal float Sag;
}

/// <summary>
/// Pad0 and Pad1 bring the trail to eight floats, the same size as VisorRainGpuDrop.
/// </summary>
internal struct VisorRainGpuTrail
{
    internal float X0;
    internal float Y0;
    internal float X1;
    internal float Y1;
    internal float Radius;
    internal float Height;
    internal float Pad0;
    internal float Pad1;
}

internal enum VisorRainPublishChange
{
    None,
    Publish,
    Unpublish
}

/// <summary>
/// Per-step inputs for the rain simulation: frame time, landing and storm state, look-up dot,
/// gravity on screen, aspect ratio, movement, condensation rate and dry glass.
/// </summary>
internal struct VisorRainSimInput
{
    internal float DeltaTime;
    internal bool Landing;
    internal bool Stormy;
    internal float LookUpDot;
    internal float GravityX;
    internal float GravityY;
    internal float Aspect;
    internal bool Sprinting;
    internal float MoveInputSqr;
    internal float CondensationRate;
    internal bool DryGlass;
}

internal enum VisorRimSource
{
    None,
    Silhouette,
    Texture
}

/// <summary>
/// Placed shows whether At holds a position, and Frame records the frame number stored with it.
/// </summary>
internal struct VisorSnap
{
    internal int Frame;
    internal bool Placed;
    internal Vector3 At;
}
