using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Pure geometry for one visor cell: the bounds of its ink, and where they
/// land once the cell is placed.
/// </summary>
internal readonly struct VisorFrameBounds
{
    internal readonly float Left;
    internal readonly float Top;
    internal readonly float Right;
    internal readonly float Bottom;

    internal VisorFrameBounds(float left, float top, float right, float bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    /// <summary>
    /// The ink bounds of one band of a mesh part, in Canvas units with Y
    /// down. A negative band means every band except band 3.
    /// </summary>
    internal static VisorFrameBounds Of(VisorMeshPart part, int band)
    {
        // With no matching vertex the box stays inverted: Left is float.MaxValue and Right is
        // float.MinValue.
        float left = float.MaxValue;
        float top = float.MaxValue;
        float right = float.MinValue;
        float bottom = float.MinValue;
        for (int i = 0; i < part.Positions.Length; i++)
        {
            int b = part.BandOf(i);
            // A band of 0 or more keeps just that band. A negative band keeps all bands but 3.
            if (band >= 0 ? b != band : b == 3)
            {
                continue;
            }
            float x = part.Positions[i].x;
            // Mesh Y points up. Negating it gives the Canvas's Y-down convention.
            float y = -part.Positions[i].y;
            left = Mathf.Min(left, x);
            right = Mathf.Max(right, x);
            top = Mathf.Min(top, y);
            bottom = Mathf.Max(bottom, y);
        }
        return new VisorFrameBounds(left, top, right, bottom);
    }

    internal VisorFrameBounds Union(VisorFrameBounds other)
    {
        return new VisorFrameBounds(
            Mathf.Min(Left, other.Left),
            Mathf.Min(Top, other.Top),
            Mathf.Max(Right, other.Right),
            Mathf.Max(Bottom, other.Bottom));
    }

    /// <summary>Grows this box to cover a second one too.</summary>
    internal VisorFrameBounds With(float left, float top, float right, float bottom)
    {
        return Union(new VisorFrameBounds(left, top, right, bottom));
    }

    /// <summary>
    /// The ink bounds after the cell has been scaled, moved by its own local
    /// offset and sheared so that Y grows by x * shear.
    /// </summary>
    internal VisorFrameBounds Placed(float offsetX, float offsetY, float shear, float scale)
    {
        // Shear makes Y depend on x, so top and bottom are taken at both ends. With Left 0, Right
        // 10, Top 0, Bottom 4, scale 1 and shear 0.5, Top stays 0 and Bottom becomes max(4, 9) =
        // 9.
        float left = offsetX + scale * Left;
        float right = offsetX + scale * Right;
        float topAtLeft = offsetY + scale * Top + shear * scale * Left;
        float bottomAtLeft = offsetY + scale * Bottom + shear * scale * Left;
        float topAtRight = offsetY + scale * Top + shear * scale * Right;
        float bottomAtRight = offsetY + scale * Bottom + shear * scale * Right;
        return new VisorFrameBounds(
            left,
            Mathf.Min(topAtLeft, topAtRight),
            right,
            Mathf.Max(bottomAtLeft, bottomAtRight));
    }
}
