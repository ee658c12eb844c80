/*
 * An immutable axis-aligned rectangle stored as min and max corners, with Y growing upward. Its
 * helpers build, test, grow, shift and merge boxes, and each one returns a new value instead of
 * changing the box.
 */
using System;

namespace SYVADEX
{
    internal readonly struct LayoutBox
    {
        internal readonly float XMin;
        internal readonly float YMin;
        internal readonly float XMax;
        internal readonly float YMax;

        internal LayoutBox(float xMin, float yMin, float xMax, float yMax)
        {
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
        }

        internal static LayoutBox FromTopLeft(float left, float top, float width, float height)
        {
            // Top is the larger Y. For example, left 10, top 50, width 20 and height 30 give XMin
            // 10, YMin 20, XMax 30 and YMax 50.
            return new LayoutBox(left, top - height, left + width, top);
        }

        internal float Width => XMax - XMin;
        internal float Height => YMax - YMin;
        internal float CenterX => (XMin + XMax) * 0.5f;
        internal float CenterY => (YMin + YMax) * 0.5f;

        internal bool Overlaps(LayoutBox other)
        {
            // The comparisons are strict, so boxes that only share an edge, one ending at X 30 and
            // one starting at X 30, do not overlap.
            return XMin < other.XMax && other.XMin < XMax && YMin < other.YMax && other.YMin < YMax;
        }

        internal LayoutBox Inflate(float amount)
        {
            // A negative amount shrinks the box. Nothing keeps min below max, so Width can turn
            // negative.
            return new LayoutBox(XMin - amount, YMin - amount, XMax + amount, YMax + amount);
        }

        internal LayoutBox Offset(float dx, float dy)
        {
            return new LayoutBox(XMin + dx, YMin + dy, XMax + dx, YMax + dy);
        }

        internal bool Contains(LayoutBox other)
        {
            // Boundary-inclusive, unlike Overlaps's strict inequality: a box touching the edge
            // counts as inside.
            return other.XMin >= XMin && other.XMax <= XMax && other.YMin >= YMin && other.YMax <= YMax;
        }

        internal LayoutBox Union(LayoutBox other)
        {
            // The smallest box covering both inputs.
            return new LayoutBox(
                Math.Min(XMin, other.XMin),
                Math.Min(YMin, other.YMin),
                Math.Max(XMax, other.XMax),
                Math.Max(YMax, other.YMax));
        }
    }
}
