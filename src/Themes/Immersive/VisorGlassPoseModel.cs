/*
 * Does the glass arithmetic in double precision with no Unity types and no stored state. Motion
 * and RestShift both resolve the rest position through NormalQuadrat. It accepts the position as
 * the vanilla rest or as that rest already multiplied by the scale, and otherwise falls back to
 * the vanilla rest. CanvasPoint chains FramePoint, PlaneScale, the turn's rotation and EyeScale
 * into a perspective divide. VisibleSpan calls it four times with no turn to map canvas edges back
 * to frame units.
 */
using System;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Pure arithmetic for the visor glass: the turn and shift that carry its
/// authored rest pose to the live one, and how a frame point then lands on
/// the canvas.
/// </summary>
internal static class VisorGlassPoseModel
{
    internal const float RestPictureWidthShare = 1.0014445f;
    internal const float RestPictureHeightShare = 1.0333828f;
    internal const float RestPictureCentreX = -0.0006666667f;
    internal const float RestPictureCentreY = -0.0011851853f;

    internal static readonly GlassVector VanillaRestPosition =
        new GlassVector(0.011216272f, -0.053838108f, -0.05944624f);

    /// <summary>
    /// The frame point FramePoint maps to (0, 0).
    /// </summary>
    internal const float OriginX = 1278.2933f;
    internal const float OriginY = 721.70667f;

    private const double RadiansPerHalfDegree = Math.PI / 360.0;
    private const float CameraScale = 1.1216272f;
    /// <summary>
    /// A squared tolerance of 4e-08 lets positions within 2e-4 of the rest place count as it.
    /// </summary>
    private const double RestPlaceToleranceSquared = 4e-08;

    internal static void EyeScale(float pictureWidth, float pictureHeight,
        float cameraAspect, float fovDegrees, float eyeDistance,
        float glassDepth, out float x, out float y, out float z)
    {
        // Span is 2 * tan(fov / 2), so span is the full view height at the glass depth; a
        // 90-degree fov at depth 0.5 gives span 1 and y equal to pictureHeight.
        double span = Span(fovDegrees) * glassDepth;
        x = (float)(pictureWidth / (cameraAspect * span));
        y = (float)(pictureHeight / span);
        z = eyeDistance / glassDepth;
    }

    internal static void PlaneScale(float glassDepth, out float x, out float y)
    {
        double span = Span(66f) * glassDepth;
        x = (float)(1.6538461446762085 * span / 2563.6978149414062);
        y = (float)(span / 1488.0711936950684);
    }

    internal static void FramePoint(float frameX, float frameY,
        out float x, out float y)
    {
        // Frame Y grows down and the result grows up: frame (OriginX, 0) maps to (0, OriginY).
        x = frameX - OriginX;
        y = OriginY - frameY;
    }

    /// <summary>
    /// The turn that carries the rest rotation to the live one, and the shift
    /// left over once the turned, scaled authored rest is taken off the live
    /// position.
    /// </summary>
    internal static void Motion(GlassVector restPosition,
        GlassQuaternion restRotation, GlassVector livePosition,
        GlassQuaternion liveRotation, GlassVector scale,
        out GlassQuaternion turn, out GlassVector shift)
    {
        // Dividing the conjugate by the squared length inverts the rest rotation even when it is
        // not unit length.
        double squared = (double)restRotation.X * restRotation.X
            + (double)restRotation.Y * restRotation.Y
            + (double)restRotation.Z * restRotation.Z
            + (double)restRotation.W * restRotation.W;
        double ix = -restRotation.X / squared;
        double iy = -restRotation.Y / squared;
        double iz = -restRotation.Z / squared;
        double iw = restRotation.W / squared;

        double lx = liveRotation.X;
        double ly = liveRotation.Y;
        double lz = liveRotation.Z;
        double lw = liveRotation.W;
        // Hamilton product live * inverse(rest), so turn * rest gives live.
        double qx = lw * ix + lx * iw + ly * iz - lz * iy;
        double qy = lw * iy + ly * iw + lz * ix - lx * iz;
        double qz = lw * iz + lz * iw + lx * iy - ly * ix;
        double qw = lw * iw - lx * ix - ly * iy - lz * iz;
        turn = new GlassQuaternion((float)qx, (float)qy, (float)qz, (float)qw);

        // The rest is resolved unscaled, then scaled per axis before turning.
        NormalQuadrat(restPosition, scale,
            out double authoredX, out double authoredY, out double authoredZ);
        double scaledX = authoredX * scale.X;
        double scaledY = authoredY * scale.Y;
        double scaledZ = authoredZ * scale.Z;
        // Rotates the scaled rest as v + 2w(q×v) + 2q×(q×v), with t = q×v held in vx, vy, vz; this
        // holds for a unit-length turn.
        double vx = qy * scaledZ - qz * scaledY;
        double vy = qz * scaledX - qx * scaledZ;
        double vz = qx * scaledY - qy * scaledX;
        double qvx = scaledX + 2.0 * (qw * vx + qy * vz - qz * vy);
        double qvy = scaledY + 2.0 * (qw * vy + qz * vx - qx * vz);
        double qvz = scaledZ + 2.0 * (qw * vz + qx * vy - qy * vx);
        // The shift is what is left once the turned, scaled rest is taken off the live position.
        shift = new GlassVector(
            (float)(livePosition.X - qvx),
            (float)(livePosition.Y - qvy),
            (float)(livePosition.Z - qvz));
    }

    /// <summary>
    /// How far the rest position lies from the scaled authored rest.
    /// </summary>
    internal static GlassVector RestShift(GlassVector restPosition, GlassVector scale, out bool atPlace)
    {
        double authoredX;
        double authoredY;
        double authoredZ;
        atPlace = NormalQuadrat(restPosition, scale,
            out authoredX, out authoredY, out authoredZ);
        return new GlassVector(
            (float)(restPosition.X - authoredX * scale.X),
            (float)(restPosition.Y - authoredY * scale.Y),
            (float)(restPosition.Z - authoredZ * scale.Z));
    }

    /// <summary>
    /// Recognises the authored rest position, as it is or already scaled, and
    /// gives it back unscaled; otherwise gives the vanilla rest.
    /// </summary>
    private static bool NormalQuadrat(GlassVector rest, GlassVector scale,
        out double x, out double y, out double z)
    {
        GlassVector normal = VanillaRestPosition;
        // The rest is first tried as the vanilla rest itself, with no scale applied.
        if (DistanceSquared(rest, normal.X, normal.Y, normal.Z)
            <= RestPlaceToleranceSquared)
        {
            x = rest.X;
            y = rest.Y;
            z = rest.Z;
            return true;
        }
        // It is then tried as the vanilla rest already scaled: with scale (2, 2, 2) and rest twice
        // the vanilla, the division below gives back the vanilla rest.
        if (DistanceSquared(rest,
            (double)normal.X * scale.X,
            (double)normal.Y * scale.Y,
            (double)normal.Z * scale.Z) <= RestPlaceToleranceSquared)
        {
            x = rest.X / (double)scale.X;
            y = rest.Y / (double)scale.Y;
            z = rest.Z / (double)scale.Z;
            return true;
        }
        // Unrecognised rests fall back to the vanilla rest, so Motion still turns a known point
        // and RestShift reports the whole offset from the scaled vanilla rest.
        x = normal.X;
        y = normal.Y;
        z = normal.Z;
        return false;
    }

    private static double DistanceSquared(GlassVector a, double x, double y, double z)
    {
        double dx = a.X - x;
        double dy = a.Y - y;
        double dz = a.Z - z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Maps a frame point through the glass's turn, shift and scale onto the
    /// canvas of one live eye.
    /// </summary>
    internal static void CanvasPoint(float pictureWidth, float pictureHeight,
        float pictureCentreX, float pictureCentreY, float cameraAspect,
        float fovDegrees, float eyeDistance, float glassDepth,
        GlassQuaternion turn, GlassVector shift, GlassVector scale,
        float fit, float frameX, float frameY,
        out double canvasX, out double canvasY)
    {
        FramePoint(frameX, frameY, out float startX, out float startY);
        PlaneScale(glassDepth, out float planeX, out float planeY);
        // Frame offsets are scaled into plane units, by fit and by the glass scale; the point sits
        // at the glass depth along Z.
        double localX = (double)startX * planeX * fit * scale.X;
        double localY = (double)startY * planeY * fit * scale.Y;
        double localZ = (double)glassDepth * scale.Z;

        double qx = turn.X;
        double qy = turn.Y;
        double qz = turn.Z;
        double qw = turn.W;
        // Rotation-matrix form of the turn, for a unit quaternion, applied to the local point.
        double projectedX = (1.0 - 2.0 * (qy * qy + qz * qz)) * localX
            + 2.0 * (qx * qy - qw * qz) * localY
            + 2.0 * (qx * qz + qw * qy) * localZ;
        double projectedY = 2.0 * (qx * qy + qw * qz) * localX
            + (1.0 - 2.0 * (qx * qx + qz * qz)) * localY
            + 2.0 * (qy * qz - qw * qx) * localZ;
        double projectedZ = 2.0 * (qx * qz - qw * qy) * localX
            + 2.0 * (qy * qz + qw * qx) * localY
            + (1.0 - 2.0 * (qx * qx + qy * qy)) * localZ;

        EyeScale(pictureWidth, pictureHeight, cameraAspect, fovDegrees,
            eyeDistance, glassDepth, out float eyeX, out float eyeY,
            out float eyeZ);
        // Since eyeZ is eyeDistance / glassDepth, projection reduces to glassDepth / (projectedZ +
        // shift.Z), which is 1 for an unshifted, unturned point at the glass depth.
        double projection = eyeDistance / ((projectedZ + shift.Z) * eyeZ);
        canvasX = (pictureCentreX + (projectedX + shift.X) * eyeX)
            * projection;
        canvasY = (pictureCentreY + (projectedY + shift.Y) * eyeY)
            * projection;
    }

    /// <summary>
    /// Where the given canvas edges fall in frame units, measured against the
    /// canvas points of the frame's own edges with the glass unturned.
    /// </summary>
    internal static void VisibleSpan(float pictureWidth, float pictureHeight,
        float pictureCentreX, float pictureCentreY, float cameraAspect,
        float fovDegrees, float eyeDistance, float glassDepth,
        GlassVector shift, GlassVector scale,
        double canvasLeft, double canvasRight,
        double canvasBottom, double canvasTop,
        out float left, out float right, out float top, out float bottom)
    {
        GlassQuaternion identity = new GlassQuaternion(0f, 0f, 0f, 1f);
        // The unturned canvas points of the left and right frame edges at the origin row and of
        // the top and bottom frame rows at the origin column give the reference span.
        CanvasPoint(pictureWidth, pictureHeight, pictureCentreX, pictureCentreY,
            cameraAspect, fovDegrees, eyeDistance, glassDepth, identity, shift, scale,
            1f, 0f, OriginY, out double minX, out double centreY);
        CanvasPoint(pictureWidth, pictureHeight, pictureCentreX, pictureCentreY,
            cameraAspect, fovDegrees, eyeDistance, glassDepth, identity,
            shift, scale, 1f,
            2560f, OriginY, out double maxX, out centreY);
        CanvasPoint(pictureWidth, pictureHeight, pictureCentreX, pictureCentreY,
            cameraAspect, fovDegrees, eyeDistance, glassDepth, identity,
            shift, scale, 1f,
            OriginX, 0f, out double centreX, out double minY);
        CanvasPoint(pictureWidth, pictureHeight, pictureCentreX, pictureCentreY,
            cameraAspect, fovDegrees, eyeDistance, glassDepth, identity,
            shift, scale, 1f,
            OriginX, 1440f, out centreX, out double maxY);
        // Linear interpolation between the edge points: canvasLeft at minX gives 0, and halfway to
        // maxX gives 1280.
        left = (float)(2560.0 * (canvasLeft - minX) / (maxX - minX));
        right = (float)(2560.0 * (canvasRight - minX) / (maxX - minX));
        top = (float)(1440.0 * (canvasTop - minY) / (maxY - minY));
        bottom = (float)(1440.0 * (canvasBottom - minY) / (maxY - minY));
    }

    private static double Span(float fovDegrees)
    {
        // Halving the field and turning it into radians happen together: RadiansPerHalfDegree is
        // pi / 360.
        return 2.0 * Math.Tan(fovDegrees * RadiansPerHalfDegree);
    }
}
