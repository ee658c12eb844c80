/*
 * Builds the UI mesh for a circular minimap element in one of the shapes handled by the switch in
 * OnPopulateMesh: a filled disc, a ring with twelve inward ticks, or concentric rings at fractions
 * of the radius. Configure stores clamped settings and marks the vertices dirty only when a value
 * differs by at least Epsilon, so Unity UI calls OnPopulateMesh again only after a change.
 * OnPopulateMesh derives the radius from the rect and the inset, then dispatches to AddDisc,
 * AddRing and AddTick. Those three share Direction for angles and Quad for stitching, and they
 * fade every soft edge from the graphic's colour to a zero-alpha copy across _feather.
 */
using UnityEngine;
using UnityEngine.UI;

using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline
{
    /// <summary>
    /// The opaque minimap's mesh: a filled disc, a hairline annulus, the dial's tick marks,
    /// or the concentric rings of the track overlay. One graphic serves all four.
    ///
    /// Every shape is authored as a ring of segments with a transparent fringe.
    /// The geometry is rebuilt only when a setting moves.
    /// </summary>
    internal sealed class HairlineMinimapDialGraphic : MaskableGraphic
    {
        /// <summary>
        /// Number of angular steps around every circle. Each circle emits Segments + 1 positions,
        /// so the last one repeats angle 0 at 2π and closes the loop without wrapping indices.
        /// </summary>
        private const int Segments = 128;
        /// <summary>
        /// Tolerance used by Same to decide that a setting has not moved, and by AddDisc to decide
        /// that a feather is wide enough to emit fringe vertices.
        /// </summary>
        private const float Epsilon = 0.0001f;

        private HairlineDialShape _shape;
        private float _inset;
        private float _stroke;
        private float _feather;
        /// <summary>
        /// Multiplier on the tick lengths returned by DialTickLengthPx. It starts at 1, so ticks
        /// are unscaled until Configure supplies a value.
        /// </summary>
        private float _pixel = 1f;

        internal void Configure(
            HairlineDialShape shape, float inset, float stroke, float feather, float pixel)
        {
            // When every value matches the stored one, the call returns without dirtying the mesh,
            // so callers can reconfigure every frame at no rebuild cost.
            if (shape == _shape && Same(inset, _inset) && Same(stroke, _stroke) &&
                Same(feather, _feather) && Same(pixel, _pixel))
            {
                return;
            }

            _shape = shape;
            // Negative inputs are clamped to zero before they are stored.
            _inset = Mathf.Max(0f, inset);
            _stroke = Mathf.Max(0f, stroke);
            _feather = Mathf.Max(0f, feather);
            _pixel = Mathf.Max(0f, pixel);
            SetVerticesDirty();
        }

        /// <summary>
        /// Builds the shape as <paramref name="solid"/> geometry feathered out to
        /// <paramref name="clear"/> (a zero-alpha copy of the same colour) across
        /// <see cref="_feather"/>.
        /// </summary>
        public override void OnPopulateMesh(VertexHelper vh)
        {
            // The VertexHelper is cleared first so each rebuild replaces the previous geometry;
            // every early return below leaves an empty mesh that draws nothing.
            vh.Clear();

            Rect rect = rectTransform.rect;
            // A radius of zero or less, for example when the inset exceeds half the rect, produces
            // no geometry.
            float radius = HairlineUpgradesHudLook.MapRadius(rect.width, rect.height, _inset);
            if (radius <= 0f)
            {
                return;
            }

            Vector2 centre = rect.center;
            Color32 solid = color;
            // The fringe keeps the same RGB and drops only alpha, so interpolation across the
            // fringe fades out without darkening toward black.
            Color32 clear = new Color32(solid.r, solid.g, solid.b, 0);

            switch (_shape)
            {
                case HairlineDialShape.Disc:
                    AddDisc(vh, centre, radius, solid, clear);
                    break;

                case HairlineDialShape.Dial:
                    // A zero stroke suppresses the ticks as well as the ring.
                    if (_stroke <= 0f)
                    {
                        return;
                    }

                    AddRing(vh, centre, radius, solid, clear);

                    // Twelve ticks running inward from the ring's inner edge.
                    float tickInner = radius - _stroke * 0.5f;
                    for (int i = 0; i < 12; i++)
                    {
                        float length = HairlineUpgradesHudLook.DialTickLengthPx(i) * _pixel;
                        AddTick(vh, centre, HairlineUpgradesHudLook.DialTickAngleDegrees(i),
                            tickInner - length, tickInner, solid, clear);
                    }

                    break;

                case HairlineDialShape.RangeRings:
                    if (_stroke <= 0f)
                    {
                        return;
                    }

                    // Each fraction scales the full radius with the same stroke and feather, so
                    // 0.5 centres a ring at half the radius.
                    float[] fractions = HairlineUpgradesHudLook.RangeRingFractions;
                    for (int i = 0; i < fractions.Length; i++)
                    {
                        AddRing(vh, centre, radius * fractions[i], solid, clear);
                    }

                    break;
            }
        }

        /// <summary>
        /// Builds a triangle fan from a centre vertex to the perimeter. With a feather, each angle
        /// emits a solid vertex and then a clear vertex at radius + feather, interleaved, so the
        /// stride is 2 and a0 + 1 is the clear partner of a0. The disc has no inner fringe.
        /// </summary>
        private void AddDisc(VertexHelper vh, Vector2 centre, float radius, Color32 solid, Color32 clear)
        {
            int centreIndex = vh.currentVertCount;
            vh.AddVert(new Vector3(centre.x, centre.y, 0f), solid, Vector4.zero);

            int edge = vh.currentVertCount;
            bool feathered = _feather > Epsilon;
            for (int i = 0; i <= Segments; i++)
            {
                Direction(i, out float sin, out float cos);
                vh.AddVert(
                    new Vector3(centre.x + sin * radius, centre.y + cos * radius, 0f),
                    solid, Vector4.zero);
                if (feathered)
                {
                    float outer = radius + _feather;
                    vh.AddVert(
                        new Vector3(centre.x + sin * outer, centre.y + cos * outer, 0f),
                        clear, Vector4.zero);
                }
            }

            int perim = feathered ? 2 : 1;
            for (int i = 0; i < Segments; i++)
            {
                int a0 = edge + i * perim;
                int a1 = a0 + perim;
                // Consecutive perimeter vertices i and i + 1 form each fan slice. Because index
                // Segments repeats angle 0, the last slice closes the disc.
                vh.AddTriangle(centreIndex, a1, a0);
                if (feathered)
                {
                    Quad(vh, a0, a1, a0 + 1, a1 + 1);
                }
            }
        }

        /// <summary>
        /// Emits four radii per angle, in order innerClear, innerFull, outerFull, outerClear, so
        /// vertices a0 + j and a0 + j + 1 are radial neighbours. Example: radius 50, stroke 2 and
        /// feather 1 give 48, 49, 51 and 52. The inner radii clamp at zero, so an over-wide stroke
        /// fills in to the centre. Fringe bands are emitted even when the feather is zero, as
        /// zero-width quads.
        /// </summary>
        private void AddRing(VertexHelper vh, Vector2 centre, float radius, Color32 solid, Color32 clear)
        {
            float innerFull = Mathf.Max(0f, radius - _stroke * 0.5f);
            float outerFull = radius + _stroke * 0.5f;
            float innerClear = Mathf.Max(0f, innerFull - _feather);
            float outerClear = outerFull + _feather;

            int first = vh.currentVertCount;
            for (int i = 0; i <= Segments; i++)
            {
                Direction(i, out float sin, out float cos);
                vh.AddVert(new Vector3(centre.x + sin * innerClear, centre.y + cos * innerClear, 0f), clear, Vector4.zero);
                vh.AddVert(new Vector3(centre.x + sin * innerFull, centre.y + cos * innerFull, 0f), solid, Vector4.zero);
                vh.AddVert(new Vector3(centre.x + sin * outerFull, centre.y + cos * outerFull, 0f), solid, Vector4.zero);
                vh.AddVert(new Vector3(centre.x + sin * outerClear, centre.y + cos * outerClear, 0f), clear, Vector4.zero);
            }

            // Outermost and innermost are the fringe bands; the middle span is the stroke.
            for (int i = 0; i < Segments; i++)
            {
                int a0 = first + i * 4;
                int a1 = a0 + 4;
                for (int j = 0; j < 3; j++)
                {
                    // j = 0 is the inner fringe, j = 1 the solid stroke, and j = 2 the outer
                    // fringe.
                    Quad(vh, a0 + j, a1 + j, a0 + j + 1, a1 + j + 1);
                }
            }
        }

        /// <summary>
        /// Draws a radial bar from distance from to distance to along the given angle. Each end
        /// carries the same clear-solid-solid-clear cross-section as a ring, so the bar's long
        /// sides fade while its ends are hard. A zero or negative length returns without geometry.
        /// </summary>
        private void AddTick(VertexHelper vh, Vector2 centre, float degrees, float from, float to, Color32 solid, Color32 clear)
        {
            if (to <= from)
            {
                return;
            }

            // The angle is measured clockwise from +Y, like Direction, so 0 degrees points up;
            // across is along rotated a quarter turn clockwise.
            float theta = degrees * Mathf.Deg2Rad;
            Vector2 along = new Vector2(Mathf.Sin(theta), Mathf.Cos(theta));
            Vector2 across = new Vector2(along.y, -along.x);
            float halfStroke = _stroke * 0.5f;
            float halfClear = halfStroke + _feather;

            int first = vh.currentVertCount;
            for (int end = 0; end < 2; end++)
            {
                Vector2 p = centre + along * (end == 0 ? from : to);
                vh.AddVert((Vector3)(p - across * halfClear), clear, Vector4.zero);
                vh.AddVert((Vector3)(p - across * halfStroke), solid, Vector4.zero);
                vh.AddVert((Vector3)(p + across * halfStroke), solid, Vector4.zero);
                vh.AddVert((Vector3)(p + across * halfClear), clear, Vector4.zero);
            }

            for (int i = 0; i < 3; i++)
            {
                Quad(vh, first + i, first + 4 + i, first + i + 1, first + 4 + i + 1);
            }
        }

        /// <summary>The unit vector at a segment's angle, measured clockwise from north (+Y).</summary>
        private static void Direction(int segment, out float sin, out float cos)
        {
            // Segment Segments yields 2π, which is the same direction as segment 0.
            float theta = segment * (Mathf.PI * 2f / Segments);
            sin = Mathf.Sin(theta);
            cos = Mathf.Cos(theta);
        }

        /// <summary>Two triangles stitching the span between the a and b pairs.</summary>
        private static void Quad(VertexHelper vh, int a0, int b0, int a1, int b1)
        {
            // a0 and b0 share one radius at consecutive angles, and a1 and b1 share the next
            // radius; the two triangles split the span along the a0–b1 diagonal.
            vh.AddTriangle(a0, b0, b1);
            vh.AddTriangle(a0, b1, a1);
        }

        private static bool Same(float a, float b)
        {
            return Mathf.Abs(a - b) < Epsilon;
        }
    }
}
