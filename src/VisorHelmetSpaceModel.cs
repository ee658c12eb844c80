/*
 * Maps between screen coordinates and a helmet space that zooms with field of view and shifts by
 * up to 0.1 off centre. Scale is 1 at the resting 66° field of view. HelmetCoordinate and
 * ScreenCoordinate undo each other for the same offset and scale, and both clamp these first.
 */
using System;

namespace SYVADEX;

internal static class VisorHelmetSpaceModel
{
    internal const float RestFieldOfView = 66f;

    internal const float GlassDepth = 0.3f;

    internal const float MaxOffset = 0.1f;

    internal const float MinScale = 0.5f;

    internal const float MaxScale = 2f;

    private const double RadiansPerHalfDegree = Math.PI / 360.0;

    internal static float Scale(float fieldOfViewDegrees)
    {
        if (!(fieldOfViewDegrees > 0f) || fieldOfViewDegrees >= 180f)
        {
            return 1f;
        }

        return ClampScale((float)(Math.Tan(RestFieldOfView * RadiansPerHalfDegree) / Math.Tan((double)fieldOfViewDegrees * RadiansPerHalfDegree)));
    }

    internal static float Offset(float viewportCoordinate)
    {
        if (!float.IsNaN(viewportCoordinate))
        {
            return ClampOffset(viewportCoordinate - 0.5f);
        }

        return 0f;
    }

    internal static float HelmetCoordinate(float screen, float offset, float scale)
    {
        return (ZeroIfNaN(screen) - 0.5f - ClampOffset(offset)) / ClampScale(scale) + 0.5f;
    }

    internal static float ScreenCoordinate(float helmet, float offset, float scale)
    {
        return 0.5f + ClampOffset(offset) + (ZeroIfNaN(helmet) - 0.5f) * ClampScale(scale);
    }

    internal static float ClampOffset(float offset)
    {
        if (float.IsNaN(offset))
        {
            return 0f;
        }

        if (!(offset < -0.1f))
        {
            if (!(offset > 0.1f))
            {
                return offset;
            }

            return 0.1f;
        }

        return -0.1f;
    }

    internal static float ClampScale(float scale)
    {
        if (float.IsNaN(scale))
        {
            return 1f;
        }

        if (!(scale < 0.5f))
        {
            if (!(scale > 2f))
            {
                return scale;
            }

            return 2f;
        }

        return 0.5f;
    }

    private static float ZeroIfNaN(float value)
    {
        if (!float.IsNaN(value))
        {
            return value;
        }

        return 0f;
    }
}
