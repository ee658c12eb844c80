/*
 * Turns one eye's world-space camera, rest and live transforms into camera-local values and runs
 * them through VisorGlassPoseModel. Positions are taken relative to the camera and turned by its
 * inverse rotation, and rotations are pre-multiplied by that inverse. The results are copied
 * between Unity types and the model's GlassVector and GlassQuaternion. The return value is the
 * model's flag for recognising the rest place; restShift and restInCamera are filled either way.
 */
using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Turns one eye's glass transforms into the pure motion model: the rest and
/// live poses are taken into the camera's own frame first.
/// </summary>
internal static class VisorGlassMotion
{
    /// <summary>
    /// True only when the rest place was recognised as the authored one.
    /// </summary>
    internal static bool Compute(Vector3 cameraPosition, Quaternion cameraRotation,
        Vector3 restPosition, Quaternion restRotation,
        Vector3 livePosition, Quaternion liveRotation, Vector3 scale,
        out Quaternion turn, out Vector3 shift, out Vector3 restShift,
        out Vector3 restInCamera)
    {
        Quaternion inverseCamera = Quaternion.Inverse(cameraRotation);
        restInCamera = inverseCamera * (restPosition - cameraPosition);
        GlassVector restInCameraValue = Glass(restInCamera);
        // RestShift and Motion both resolve the same camera-local rest through the model, so the
        // rest shift and the motion shift measure against one authored point.
        GlassVector restShiftValue = VisorGlassPoseModel.RestShift(
            restInCameraValue,
            Glass(scale),
            out bool atNormalRest);
        restShift = new Vector3(restShiftValue.X, restShiftValue.Y, restShiftValue.Z);
        VisorGlassPoseModel.Motion(restInCameraValue,
            Glass(inverseCamera * restRotation),
            Glass(inverseCamera * (livePosition - cameraPosition)),
            Glass(inverseCamera * liveRotation), Glass(scale),
            out GlassQuaternion turnValue, out GlassVector shiftValue);
        turn = new Quaternion(turnValue.X, turnValue.Y, turnValue.Z, turnValue.W);
        shift = new Vector3(shiftValue.X, shiftValue.Y, shiftValue.Z);
        return atNormalRest;
    }

    internal static GlassVector Glass(Vector3 value)
    {
        return new GlassVector(value.x, value.y, value.z);
    }

    internal static GlassQuaternion Glass(Quaternion value)
    {
        return new GlassQuaternion(value.x, value.y, value.z, value.w);
    }
}

/// <summary>
/// Holds only the three components; VisorGlassPoseModel works on these and needs no Unity types.
/// </summary>
internal readonly struct GlassVector
{
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;

    internal GlassVector(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

internal readonly struct GlassQuaternion
{
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;
    internal readonly float W;

    internal GlassQuaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}
