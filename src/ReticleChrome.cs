/*
 * Holds the colours and the stroke multiplier used to draw reticle segments. The unthemed style
 * keeps white segments with accent-coloured marks at the base stroke. The themed style scales
 * strokes by strokeWidth over 2.
 */
using UnityEngine;

namespace SYVADEX;

internal readonly struct ReticleChrome
{
    internal const float ReferenceStroke = 2f;

    internal readonly Color SegmentColor;
    internal readonly Color HitMarkerColor;
    internal readonly Color MarkColor;
    internal readonly float StrokeScale;

    private ReticleChrome(Color segmentColor, Color hitMarkerColor, Color markColor, float strokeScale)
    {
        SegmentColor = segmentColor;
        HitMarkerColor = hitMarkerColor;
        MarkColor = markColor;
        StrokeScale = strokeScale;
    }

    internal static ReticleChrome Unthemed(Color accent) =>
        new(Color.white, accent, accent, 1f);

    internal static ReticleChrome Themed(Color segmentColor, Color hitMarkerColor,
        float strokeWidth)
    {
        // Example: strokeWidth 3 gives a scale of 1.5, and a zero or negative width keeps 1.
        float scale = strokeWidth > 0f ? strokeWidth / ReferenceStroke : 1f;
        return new ReticleChrome(segmentColor, hitMarkerColor, segmentColor, scale);
    }

    // Thicken each segment along its thin axis only.
    internal ReticleSegment ApplyStroke(ReticleSegment segment)
    {
        // Square segments such as dots are left alone. Otherwise the smaller side is scaled
        // regardless of rotation, so a 2 by 8 tick at scale 1.5 becomes 3 by 8.
        if (StrokeScale == 1f || segment.Width == segment.Height)
        {
            return segment;
        }

        float width = segment.Width;
        float height = segment.Height;
        if (width < height)
        {
            width *= StrokeScale;
        }
        else
        {
            height *= StrokeScale;
        }
        return new ReticleSegment(
            segment.X, segment.Y, width, height, segment.RotationDegrees, segment.Opacity);
    }
}
