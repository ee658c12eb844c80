/*
 * Apply drives the work: through Span it turns the clip rectangle into parameters, s across the
 * bottom and top edges and t from bottom to top. At maps those parameters back to positions and
 * UVs. Sample compares the flat surface over two triangles split along the bottom-left to
 * top-right diagonal with BendY at chosen points, keeping the largest error each way. Apply
 * returns false and leaves one point when nothing survives the clip.
 */
using System;
using UnityEngine;

namespace SYVADEX.Themes.Immersive;

// Bends one stock glyph quad onto the map without changing its topology. The
// quad is clipped to the clip rectangle with matching UVs, its corners are
// bent, and all four are shifted by the midpoint of the largest over- and
// undershoot of the flat quad against the true bend. Every corner is checked
// for finiteness before any change.
internal static class VisorMenuBendGlyph
{
    /// <summary>
    /// shift is added to every bent corner's y; spread is the largest error left either way; both
    /// stay zero unless sampling runs.
    /// </summary>
    internal static bool Apply(ref VisorMenuGlyph glyph, in VisorMenuClip clip, in VisorMenuBendMap map,
        out float shift, out float spread)
    {
        shift = 0f;
        spread = 0f;
        Vector2 bl = glyph.BottomLeft, tl = glyph.TopLeft, tr = glyph.TopRight, br = glyph.BottomRight;
        if (!IsFinite(bl) || !IsFinite(tl) || !IsFinite(tr) || !IsFinite(br))
        {
            throw new ArgumentException("menu bend: a glyph corner is not finite");
        }
        if (clip.Kind == VisorMenuClipKind.Empty)
        {
            Collapse(ref glyph, in clip, in map);
            return false;
        }

        // t runs from the lowest bottom corner over the full height; y0 = 10, height 20, YMin = 15
        // gives bottom = 0.25.
        float y0 = Math.Min(bl.y, br.y);
        float height = Math.Max(tl.y, tr.y) - y0;
        // The negated tests also catch NaN; both horizontal edges must run left to right.
        if (!(height > 0f) || !(br.x > bl.x) || !(tr.x > tl.x))
        {
            // Degenerate quads get their corners bent directly.
            glyph.BottomLeft = map.Bend(bl);
            glyph.TopLeft = map.Bend(tl);
            glyph.TopRight = map.Bend(tr);
            glyph.BottomRight = map.Bend(br);
            return true;
        }

        float bottom = 0f, top = 1f;
        float low0 = 0f, low1 = 1f, high0 = 0f, high1 = 1f;
        if (clip.Kind == VisorMenuClipKind.Rect)
        {
            bottom = Math.Max(0f, (clip.YMin - y0) / height);
            top = Math.Min(1f, (clip.YMax - y0) / height);
            if (!(bottom < top))
            {
                Collapse(ref glyph, in clip, in map);
                return false;
            }
            // The bottom and top lines are clipped apart, since their x ranges differ on a slanted
            // quad.
            bool lowVisible = Span(bl, br, tl, tr, bottom, in clip, out low0, out low1);
            bool highVisible = Span(bl, br, tl, tr, top, in clip, out high0, out high1);
            if (!lowVisible && !highVisible)
            {
                Collapse(ref glyph, in clip, in map);
                return false;
            }
        }

        Vector2 uvBl = glyph.UvBottomLeft, uvTl = glyph.UvTopLeft;
        Vector2 uvTr = glyph.UvTopRight, uvBr = glyph.UvBottomRight;
        // c marks the clipped lower edge and d the upper; the UVs use the same s and t, so the
        // texture keeps to the kept area.
        Vector2 cl = At(bl, br, tl, tr, low0, bottom), cr = At(bl, br, tl, tr, low1, bottom);
        Vector2 dl = At(bl, br, tl, tr, high0, top), dr = At(bl, br, tl, tr, high1, top);
        glyph.UvBottomLeft = At(uvBl, uvBr, uvTl, uvTr, low0, bottom);
        glyph.UvBottomRight = At(uvBl, uvBr, uvTl, uvTr, low1, bottom);
        glyph.UvTopLeft = At(uvBl, uvBr, uvTl, uvTr, high0, top);
        glyph.UvTopRight = At(uvBl, uvBr, uvTl, uvTr, high1, top);
        float by0 = map.BendY(cl.x, cl.y), by1 = map.BendY(dl.x, dl.y);
        float by2 = map.BendY(dr.x, dr.y), by3 = map.BendY(cr.x, cr.y);

        // Measure how far the flat quad strays from the bend: on the eye line
        // when the quad spans it, at every map column it crosses, and at its centre.
        float centroid = map.EyeLineY;
        float low = Math.Min(cl.y, cr.y), high = Math.Max(dl.y, dr.y);
        // The eye line must lie more than 0.001 inside the clipped height to count.
        bool spans = centroid > low + 0.001f && centroid < high - 0.001f;
        map.Columns(Math.Min(cl.x, dl.x), Math.Max(cr.x, dr.x), out int first, out int last);
        if (spans || last >= first)
        {
            // Both start at zero because the bent corners themselves have no error.
            float most = 0f, least = 0f;
            if (spans)
            {
                // s is the eye line's t on the left edge, sampled on both side edges and at (s, s)
                // on the diagonal.
                float s = (centroid - cl.y) / (dl.y - cl.y);
                Sample(cl, cr, dl, dr, by0, by1, by2, by3, 0f, s, in map, ref most, ref least);
                Sample(cl, cr, dl, dr, by0, by1, by2, by3, 1f, s, in map, ref most, ref least);
                Sample(cl, cr, dl, dr, by0, by1, by2, by3, s, s, in map, ref most, ref least);
            }
            for (int i = first; i <= last; i++)
            {
                float x = map.ColumnX(i);
                // Each column is sampled on the bottom edge, the top edge and the diagonal; a
                // collapsed edge gives a zero divisor, and the infinity or NaN fails
                // SampleColumn's range test.
                SampleColumn(cl, cr, dl, dr, by0, by1, by2, by3, (x - cl.x) / (cr.x - cl.x), 0f, in map, ref most, ref least);
                SampleColumn(cl, cr, dl, dr, by0, by1, by2, by3, (x - dl.x) / (dr.x - dl.x), 1f, in map, ref most, ref least);
                float s = (x - cl.x) / (dr.x - cl.x);
                SampleColumn(cl, cr, dl, dr, by0, by1, by2, by3, s, s, in map, ref most, ref least);
            }
            Sample(cl, cr, dl, dr, by0, by1, by2, by3, 0.5f, 0.5f, in map, ref most, ref least);
            // most = 0.3, least = -0.1 gives shift = -0.1 and spread = 0.2, leaving errors between
            // -0.2 and 0.2.
            shift = -(most + least) / 2f;
            spread = (most - least) / 2f;
        }
        glyph.BottomLeft = new Vector2(cl.x, by0 + shift);
        glyph.TopLeft = new Vector2(dl.x, by1 + shift);
        glyph.TopRight = new Vector2(dr.x, by2 + shift);
        glyph.BottomRight = new Vector2(cr.x, by3 + shift);
        return true;
    }

    // The kept span of the t iso-line, in normalized positions along it.
    private static bool Span(Vector2 bl, Vector2 br, Vector2 tl, Vector2 tr, float t, in VisorMenuClip clip, out float s0, out float s1)
    {
        // span is positive because Apply required both edges to run left to right; a line from 0
        // to 10 with XMin = 2, XMax = 20 keeps s from 0.2 to 1.
        float spanX = bl.x + (tl.x - bl.x) * t;
        float span = br.x + (tr.x - br.x) * t - spanX;
        s0 = Math.Max(0f, (clip.XMin - spanX) / span);
        s1 = Math.Min(1f, (clip.XMax - spanX) / span);
        if (s0 < s1)
        {
            return true;
        }
        // An edge with nothing visible is pinned to one clamped parameter and shrinks to a point.
        s0 = s1 = Math.Min(Math.Max(s0, 0f), 1f);
        return false;
    }

    private static Vector2 At(Vector2 bl, Vector2 br, Vector2 tl, Vector2 tr, float s, float t)
    {
        float bx = bl.x + (br.x - bl.x) * s, by = bl.y + (br.y - bl.y) * s;
        float tx = tl.x + (tr.x - tl.x) * s, ty = tl.y + (tr.y - tl.y) * s;
        return new Vector2(bx + (tx - bx) * t, by + (ty - by) * t);
    }

    private static void SampleColumn(Vector2 bl, Vector2 br, Vector2 tl, Vector2 tr, float bBl, float bTl, float bTr,
        float bBr, float s, float t, in VisorMenuBendMap map, ref float most, ref float least)
    {
        // Strict bounds skip the corners, where the error is zero, and non-finite parameters.
        if (s > 0f && s < 1f)
        {
            Sample(bl, br, tl, tr, bBl, bTl, bTr, bBr, s, t, in map, ref most, ref least);
        }
    }

    private static void Sample(Vector2 bl, Vector2 br, Vector2 tl, Vector2 tr, float bBl, float bTl, float bTr, float bBr,
        float s, float t, in VisorMenuBendMap map, ref float most, ref float least)
    {
        Vector2 p = At(bl, br, tl, tr, s, t);
        // Flat height over triangle bl, tl, tr when t ≥ s, else over bl, br, tr, minus the true
        // bend; both give bTr at (1, 1).
        float bent = (t >= s ? bBl + s * (bTr - bTl) + t * (bTl - bBl) : bBl + s * (bBr - bBl) + t * (bTr - bBr))
            - map.BendY(p.x, p.y);
        if (bent > most) most = bent;
        if (bent < least) least = bent;
    }

    // Fully clipped: shrink the quad to one bent point at its clamped centre,
    // with a single UV.
    private static void Collapse(ref VisorMenuGlyph glyph, in VisorMenuClip clip, in VisorMenuBendMap map)
    {
        // The corner average is clamped into the rectangle, so the point lies inside the clip.
        float x = (glyph.BottomLeft.x + glyph.TopLeft.x + glyph.TopRight.x + glyph.BottomRight.x) / 4f;
        float y = (glyph.BottomLeft.y + glyph.TopLeft.y + glyph.TopRight.y + glyph.BottomRight.y) / 4f;
        if (clip.Kind == VisorMenuClipKind.Rect)
        {
            x = Math.Min(Math.Max(x, clip.XMin), clip.XMax);
            y = Math.Min(Math.Max(y, clip.YMin), clip.YMax);
        }
        Vector2 point = new Vector2(x, map.BendY(x, y));
        glyph.BottomLeft = glyph.TopLeft = glyph.TopRight = glyph.BottomRight = point;
        glyph.UvTopLeft = glyph.UvTopRight = glyph.UvBottomRight = glyph.UvBottomLeft;
    }

    private static bool IsFinite(Vector2 point)
    {
        return !float.IsNaN(point.x) && !float.IsInfinity(point.x) && !float.IsNaN(point.y) && !float.IsInfinity(point.y);
    }
}
