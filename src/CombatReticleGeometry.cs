/*
 * Produces reticle shapes as centred, optionally rotated rectangles. Each builder writes
 * ReticleSegment values into a caller-owned array from a start index and returns how many it
 * wrote, so several shapes can share one buffer by advancing the index. Every builder that writes
 * checks capacity through RequireCapacity before its first write and throws instead of writing
 * part of a shape. PulsedRadius and FixedFamilyRadius supply the inner radius that sizes the
 * weapon and target shapes.
 */
using System;

namespace SYVADEX;

/// <summary>
/// Rectangle given by its centre (X, Y), its full Width and Height, a rotation in degrees and an
/// opacity. The defaults are no rotation and full opacity.
/// </summary>
internal readonly struct ReticleSegment
{
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Width;
    internal readonly float Height;
    internal readonly float RotationDegrees;
    internal readonly float Opacity;

    internal ReticleSegment(float x, float y, float width, float height,
        float rotationDegrees = 0f, float opacity = 1f)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        RotationDegrees = rotationDegrees;
        Opacity = opacity;
    }
}

/// <summary>
/// Bundles a built segment array with the shapes, counts, radii and strengths it was sized from.
/// Segments holds the array reference that was passed in, not a copy.
/// </summary>
internal readonly struct ReticleFrame
{
    internal readonly ReticleSegment[] Segments;
    internal readonly ReticleShape WeaponShape;
    internal readonly int WeaponCount;
    internal readonly ReticleShape TargetShape;
    internal readonly int TargetCount;
    internal readonly float WeaponShare;
    internal readonly float TargetShare;
    internal readonly float WeaponRadius;
    internal readonly float RestRadius;
    internal readonly float HitStrength;
    internal readonly float HitScale;
    internal readonly float Fade;
    internal readonly int MarkCount;

    internal ReticleFrame(ReticleSegment[] segments, ReticleShape weaponShape, int weaponCount,
        ReticleShape targetShape, int targetCount, float weaponShare, float targetShare,
        float weaponRadius, float restRadius, float hitStrength, float hitScale, float fade,
        int markCount = 0)
    {
        Segments = segments;
        WeaponShape = weaponShape;
        WeaponCount = weaponCount;
        TargetShape = targetShape;
        TargetCount = targetCount;
        WeaponShare = weaponShare;
        TargetShare = targetShare;
        WeaponRadius = weaponRadius;
        RestRadius = restRadius;
        HitStrength = hitStrength;
        HitScale = hitScale;
        Fade = fade;
        MarkCount = markCount;
    }

    internal bool TargetDisabled => TargetShape == ReticleShape.DisabledInteractable;
}

internal static class ReticleGeometry
{
    internal const int PoolSize = 16;
    /// <summary>
    /// Equals the largest count BuildWeapon returns (6, Shotgun) plus the largest count BuildTarget
    /// returns (4, Pickup).
    /// </summary>
    internal const int MaximumCombinedSegments = 10;
    /// <summary>
    /// BuildTarget subtracts this from the inner radius before it clamps the target half-size to
    /// 2.5..6.
    /// </summary>
    internal const float TargetClearance = 2f;
    internal const float MinimumTargetHalfSize = 2.5f;
    internal const float MaximumTargetHalfSize = 6f;
    internal const float UnboundedInnerRadius = 1000f;
    internal const float HitBarLength = 18f;
    internal const float HitBarThickness = 3f;
    internal const float FirePulseGapBoost = 6f;
    internal const float StreamOpenGapBoost = 3f;

    private const float WeaponThickness = 2f;
    private const float FineThickness = 1.5f;
    /// <summary>
    /// Half a segment's length times cos 45° (0.5 × 0.7071). This is how far each end of a segment
    /// rotated 45° reaches from its centre along each axis.
    /// </summary>
    private const float DiagonalHalfProjection = 0.35355338f;
    private const float DiamondVertexOverhang = 0.75f;

    internal const int CentreMarkSegments = 4;
    internal const float CentreMarkGap = 2f;
    internal const float CentreMarkTickLength = 3.5f;

    internal static float FixedFamilyRadius(ReticleShape shape) => shape switch
    {
        ReticleShape.Marksman => 9f,
        ReticleShape.Rifle => 12f,
        ReticleShape.Shotgun => 16f,
        ReticleShape.Stream => 14f,
        _ => 10f,
    };

    /// <summary>
    /// Widens the rest radius by 6 times the stronger of the fire pulse and three quarters of the
    /// hit pulse, then adds 3 while a stream is open. Example: rest 12, fire 0.5 and hit 1 give 12
    /// + 6 × max(0.5, 0.75) = 16.5, or 19.5 with the stream open.
    /// </summary>
    internal static float PulsedRadius(float rest, float fireStrength, float hitStrength,
        bool streamOpen) => rest + FirePulseGapBoost * Max(fireStrength, hitStrength * DiamondVertexOverhang)
            + (streamOpen ? StreamOpenGapBoost : 0f);

    /// <summary>
    /// Writes the weapon's segments around a gap of innerRadius and returns how many it wrote. A
    /// shape without a case writes nothing and returns 0 without a capacity check. With
    /// reserveCentreForTarget, Pistol, Marksman and Projectile leave out their centre pieces so a
    /// target shape can take the middle. Capacity is still checked for the full count.
    /// </summary>
    internal static int BuildWeapon(ReticleShape shape, float innerRadius, ReticleSegment[] destination,
        int startIndex, bool reserveCentreForTarget = false)
    {
        // Negative and NaN radii both become 0, because NaN > 0 is false.
        float radius = innerRadius > 0f ? innerRadius : 0f;
        switch (shape)
        {
            case ReticleShape.Pistol:
                RequireCapacity(destination, startIndex, 5);
                WriteCardinalTicks(destination, startIndex, radius, 8f, WeaponThickness, includeTop: true);
                if (reserveCentreForTarget)
                {
                    return 4;
                }
                destination[startIndex + 4] = new ReticleSegment(0f, 0f, 3f, 3f);
                return 5;
            case ReticleShape.Rifle:
                RequireCapacity(destination, startIndex, 4);
                WriteCardinalTicks(destination, startIndex, radius + 3f, 13f, WeaponThickness, includeTop: true);
                return 4;
            case ReticleShape.Marksman:
                RequireCapacity(destination, startIndex, 4);
                WriteThreeWayTicks(destination, startIndex, radius, 6f, FineThickness);
                if (reserveCentreForTarget)
                {
                    return 3;
                }
                destination[startIndex + 3] = new ReticleSegment(0f, 0f, 2.5f, 2.5f);
                return 4;
            case ReticleShape.Shotgun:
                RequireCapacity(destination, startIndex, 6);
                WriteShotgunBrackets(destination, startIndex, radius);
                return 6;
            case ReticleShape.Stream:
                RequireCapacity(destination, startIndex, 4);
                WriteStreamChevrons(destination, startIndex, radius);
                return 4;
            case ReticleShape.Projectile:
                RequireCapacity(destination, startIndex, 5);
                return WriteProjectilePip(destination, startIndex, radius, reserveCentreForTarget);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Writes the centred target cue and returns its segment count. A non-positive scale counts as
    /// 1. The cue's half-size is capped by limit, which is innerRadius minus 2 clamped to 2.5..6.
    /// Example: innerRadius 12 gives a limit of 6, and innerRadius 3 gives 2.5.
    /// </summary>
    internal static int BuildTarget(ReticleShape shape, float scale, float innerRadius,
        ReticleSegment[] destination, int startIndex)
    {
        float factor = scale > 0f ? scale : 1f;
        float limit = Clamp(innerRadius - TargetClearance, MinimumTargetHalfSize, MaximumTargetHalfSize);
        switch (shape)
        {
            case ReticleShape.Pickup:
                RequireCapacity(destination, startIndex, 4);
                // The half-size is 4.5 × factor, but at most limit − 0.75. With factor 1 and limit
                // 6 this is min(4.5, 5.25) = 4.5.
                WritePickupDiamond(destination, startIndex, Min(4.5f * factor, limit - DiamondVertexOverhang));
                return 4;
            case ReticleShape.Interactable:
            {
                RequireCapacity(destination, startIndex, 1);
                float size = Min(2.25f * factor, limit) * 2f;
                destination[startIndex] = new ReticleSegment(0f, 0f, size, size);
                return 1;
            }
            case ReticleShape.DisabledInteractable:
            {
                RequireCapacity(destination, startIndex, 1);
                // Because limit never drops below 2.5 for a non-NaN radius, this square is 3 by 3
                // in that case, whatever the scale.
                float size = Min(FineThickness, limit) * 2f;
                destination[startIndex] = new ReticleSegment(0f, 0f, size, size);
                return 1;
            }
            default:
                return 0;
        }
    }

    internal static int BuildCentreMark(ReticleSegment[] destination, int startIndex)
    {
        RequireCapacity(destination, startIndex, CentreMarkSegments);
        WriteCardinalTicks(destination, startIndex, CentreMarkGap, CentreMarkTickLength, WeaponThickness,
            includeTop: true);
        return CentreMarkSegments;
    }

    private static void WriteCardinalTicks(ReticleSegment[] destination, int startIndex, float radius,
        float length, float thickness, bool includeTop)
    {
        // Offsetting each centre by half the length puts each tick's inner end exactly at radius.
        // With includeTop false, only the bottom, left and right ticks are written: three segments
        // instead of four.
        float offset = radius + length * 0.5f;
        int index = startIndex;
        if (includeTop)
        {
            destination[index++] = new ReticleSegment(0f, offset, thickness, length);
        }
        destination[index++] = new ReticleSegment(0f, -offset, thickness, length);
        destination[index++] = new ReticleSegment(-offset, 0f, length, thickness);
        destination[index] = new ReticleSegment(offset, 0f, length, thickness);
    }

    private static void WriteThreeWayTicks(ReticleSegment[] destination, int startIndex, float radius,
        float length, float thickness)
    {
        float offset = radius + length * 0.5f;
        destination[startIndex] = new ReticleSegment(-offset, 0f, length, thickness);
        destination[startIndex + 1] = new ReticleSegment(offset, 0f, length, thickness);
        destination[startIndex + 2] = new ReticleSegment(0f, -offset, thickness, length);
    }

    private static void WriteShotgunBrackets(ReticleSegment[] destination, int startIndex, float radius)
    {
        // The −1 terms are half of WeaponThickness, so each arm's outer end meets the spine's
        // outer edge and each arm's outer edge lines up with the spine's end. Example at radius
        // 16: arm 5, spine 14, spineX 20, armX 18.5 and armY 6. The spine then spans x 19..21 and
        // y −7..7, and the upper arm spans x 16..21 and y 5..7.
        float armLength = Clamp(radius * 0.2f, 5f, 11f);
        float spineLength = Clamp(radius * 0.8f, 14f, 44f);
        float spineX = radius + armLength - 1f;
        float armX = radius + armLength * 0.5f;
        float armY = spineLength * 0.5f - 1f;
        destination[startIndex] = new ReticleSegment(-spineX, 0f, WeaponThickness, spineLength);
        destination[startIndex + 1] = new ReticleSegment(-armX, armY, armLength, WeaponThickness);
        destination[startIndex + 2] = new ReticleSegment(-armX, -armY, armLength, WeaponThickness);
        destination[startIndex + 3] = new ReticleSegment(spineX, 0f, WeaponThickness, spineLength);
        destination[startIndex + 4] = new ReticleSegment(armX, armY, armLength, WeaponThickness);
        destination[startIndex + 5] = new ReticleSegment(armX, -armY, armLength, WeaponThickness);
    }

    private static void WriteStreamChevrons(ReticleSegment[] destination, int startIndex, float radius)
    {
        // Length is 0.45 × radius kept within 8..22. Each segment's ends reach offset from its
        // centre in both X and Y, and the two segments on each side are mirrored about the X axis
        // with opposite angles, so they meet on that axis. Example at radius 14: length 8 (6.3
        // clamped up), offset 2.83.
        float length = Clamp(radius * 0.45f, 8f, 22f);
        float offset = length * DiagonalHalfProjection;
        destination[startIndex] = new ReticleSegment(-radius - offset, offset, length, WeaponThickness, -45f);
        destination[startIndex + 1] = new ReticleSegment(-radius - offset, -offset, length, WeaponThickness, 45f);
        destination[startIndex + 2] = new ReticleSegment(radius + offset, offset, length, WeaponThickness, 45f);
        destination[startIndex + 3] = new ReticleSegment(radius + offset, -offset, length, WeaponThickness, -45f);
    }

    private static int WriteProjectilePip(ReticleSegment[] destination, int startIndex, float radius,
        bool reserveCentreForTarget)
    {
        // The drop bar sits radius + 2 below the centre, but never closer than 8.5. At radius 12
        // its centre is at y = −14. It is the only piece kept when the centre is reserved.
        ReticleSegment drop = new(0f, -(Max(radius, 6.5f) + 2f), 7f, FineThickness);
        if (reserveCentreForTarget)
        {
            destination[startIndex] = drop;
            return 1;
        }
        // Four 1.5-thick bars at ±3.5 form a 7 by 7 square outline around the origin.
        destination[startIndex] = new ReticleSegment(0f, 3.5f, 7f, FineThickness);
        destination[startIndex + 1] = new ReticleSegment(0f, -3.5f, 7f, FineThickness);
        destination[startIndex + 2] = new ReticleSegment(-3.5f, 0f, FineThickness, 7f);
        destination[startIndex + 3] = new ReticleSegment(3.5f, 0f, FineThickness, 7f);
        destination[startIndex + 4] = drop;
        return 5;
    }

    private static void WritePickupDiamond(ReticleSegment[] destination, int startIndex, float halfSize)
    {
        // Centres at (±halfSize/2, ±halfSize/2) and lengths of halfSize × √2 match the four edges
        // of a diamond whose corners sit halfSize out on each axis. Example: halfSize 4.5 gives a
        // side of 6.36 and centres 2.25 from each axis.
        float side = halfSize * 1.4142135f;
        float offset = halfSize * 0.5f;
        destination[startIndex] = new ReticleSegment(-offset, offset, side, FineThickness, 45f);
        destination[startIndex + 1] = new ReticleSegment(offset, offset, side, FineThickness, -45f);
        destination[startIndex + 2] = new ReticleSegment(-offset, -offset, side, FineThickness, -45f);
        destination[startIndex + 3] = new ReticleSegment(offset, -offset, side, FineThickness, 45f);
    }

    /// <summary>
    /// Throws before any write when destination is null or when the span from startIndex for
    /// required slots would leave the array. Comparing against Length − required avoids overflow.
    /// Example: Length 16 with required 6 accepts start indices 0 to 10.
    /// </summary>
    private static void RequireCapacity(ReticleSegment[] destination, int startIndex, int required)
    {
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }
        if (startIndex < 0 || startIndex > destination.Length - required)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        }
    }

    private static float Max(float left, float right) => left > right ? left : right;

    private static float Min(float left, float right) => left < right ? left : right;

    private static float Clamp(float value, float minimum, float maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }
        return value > maximum ? maximum : value;
    }

    /// <summary>
    /// Four bars, 18 long and 3 thick, centred at (±9, ±9), one per diagonal quadrant, using the
    /// same per-quadrant angles as WritePickupDiamond. This is one shared array, so writing into it
    /// changes it for every reader.
    /// </summary>
    internal static readonly ReticleSegment[] HitBars =
    {
        new(-HitBarLength * 0.5f, HitBarLength * 0.5f, HitBarLength, HitBarThickness, 45f),
        new(HitBarLength * 0.5f, HitBarLength * 0.5f, HitBarLength, HitBarThickness, -45f),
        new(-HitBarLength * 0.5f, -HitBarLength * 0.5f, HitBarLength, HitBarThickness, -45f),
        new(HitBarLength * 0.5f, -HitBarLength * 0.5f, HitBarLength, HitBarThickness, 45f),
    };
}
