/*
 * Cuts a flat triangle stream into pieces along the bend map's column and row lines and writes the
 * bent result into reused vertex and index buffers. Cut checks the stream, then walks it in order.
 * Six vertices that form one axis-aligned rectangle go to Grid as a single lattice. Any other
 * triple goes to Triangle, which clips it to the clip rectangle and then to each column and row
 * band, and fans every convex cell. Both paths emit points through Add, which blends the source
 * triangle's attributes and replaces y with the map's bend. Reserve must come before each run of
 * Add and AddTriangle, which write without growing.
 */
using System;
using UnityEngine;

namespace SYVADEX.Themes.Immersive;

// Splits the stock menu's triangles along the bend map's columns and rows, so
// that each piece bends as one flat face. Works on one triangle or one
// two-triangle quad at a time.
internal sealed class VisorMenuBendCut
{
    /// <summary>
    /// Reserve throws once one Cut call would pass this many vertices; the limit is per call, since
    /// Cut resets VertexCount.
    /// </summary>
    internal const int MaxVertices = 65000;

    /// <summary>
    /// Tolerance for matching quad corners; a rectangle whose width or height is within it is not
    /// treated as a quad.
    /// </summary>
    private const float CornerEpsilon = 0.001f; // local units
    /// <summary>
    /// Compared against Cross and Area, which both return twice the signed area, so the true area
    /// cutoff is half this value.
    /// </summary>
    private const float AreaEpsilon = 1e-6f;    // drops degenerate slivers
    /// <summary>
    /// Each half-plane cut adds at most one vertex: 3, plus 4 clip edges, plus 2 column and 2 row
    /// edges, gives at most 11.
    /// </summary>
    private const int PolygonCapacity = 16;

    /// <summary>
    /// These buffers grow by doubling through Fit and are reused across calls, so arrays handed out
    /// earlier may be replaced.
    /// </summary>
    private VisorMenuVertex[] _input = new VisorMenuVertex[64];
    private VisorMenuVertex[] _vertices = new VisorMenuVertex[256];
    private int[] _indices = new int[512];
    /// <summary>
    /// Never grown: Columns fills it without a size check, so a span may cross at most 64 map
    /// columns besides its two ends.
    /// </summary>
    private readonly float[] _xs = new float[66];
    private float[] _ys = new float[64];
    /// <summary>
    /// _polygon and _spare take turns through the clip cuts; _spare is also scratch for the slab
    /// and cell cuts.
    /// </summary>
    private readonly Vector2[] _polygon = new Vector2[PolygonCapacity];
    private readonly Vector2[] _spare = new Vector2[PolygonCapacity];
    private readonly Vector2[] _slab = new Vector2[PolygonCapacity];
    private readonly Vector2[] _cell = new Vector2[PolygonCapacity];

    /// <summary>
    /// Only the first VertexCount entries are meaningful, and the array may be a new instance after
    /// a Cut that needed more room.
    /// </summary>
    internal VisorMenuVertex[] Vertices => _vertices;
    internal int VertexCount { get; private set; }

    internal int[] Indices => _indices;
    internal int IndexCount { get; private set; }

    // Room for the incoming stream.
    internal VisorMenuVertex[] Input(int count)
    {
        // Hands back the same shared array, grown by doubling if needed, which may be longer than
        // count.
        Fit(ref _input, count);
        return _input;
    }

    // Reads `count` vertices of `stream` as triangles and writes the cut set. `clip`
    // bounds every piece.
    internal void Cut(VisorMenuVertex[] stream, int count, in VisorMenuClip clip, in VisorMenuBendMap map)
    {
        // Cleared first, so a throw or an empty clip leaves no pieces from the previous call.
        VertexCount = 0;
        IndexCount = 0;
        if (stream == null || count < 0 || count > stream.Length || count % 3 != 0)
        {
            throw new ArgumentException("menu bend: the mesh is not a triangle stream");
        }
        for (int v = 0; v < count; v++)
        {
            if (!IsFinite(stream[v].Position.x) || !IsFinite(stream[v].Position.y) || !IsFinite(stream[v].Position.z))
            {
                throw new ArgumentException("menu bend: a vertex position is not finite");
            }
        }
        // Validation runs even for an empty clip, so bad input throws when nothing would be drawn.
        if (clip.Kind == VisorMenuClipKind.Empty)
        {
            return;
        }
        int t = 0;
        while (t < count)
        {
            // Pairing is greedy in stream order: a triangle consumed by a quad at t is never tried
            // again with its next neighbour.
            if (t + 6 <= count && IsQuad(in stream[t], in stream[t + 1], in stream[t + 2], in stream[t + 3], in stream[t + 4], in stream[t + 5]))
            {
                Grid(in stream[t], in stream[t + 1], in stream[t + 2], in clip, in map);
                t += 6;
            }
            else
            {
                Triangle(in stream[t], in stream[t + 1], in stream[t + 2], in clip, in map);
                t += 3;
            }
        }
    }

    // True when the six vertices are two triangles sharing the diagonal a0-a2
    // of one axis-aligned rectangle.
    private static bool IsQuad(in VisorMenuVertex a0, in VisorMenuVertex a1, in VisorMenuVertex a2, in VisorMenuVertex b0, in VisorMenuVertex b1, in VisorMenuVertex b2)
    {
        // The second triangle must start at the first's third vertex and end at its first, making
        // a0 and a2 opposite corners.
        if (!VisorMenuVertex.Same(in b0, in a2) || !VisorMenuVertex.Same(in b2, in a0))
        {
            return false;
        }
        // Not sorted: a0 may be any corner, so right - left and top - bottom can be negative,
        // hence the absolute values.
        float left = a0.Position.x, bottom = a0.Position.y, right = a2.Position.x, top = a2.Position.y;
        if (Math.Abs(right - left) <= CornerEpsilon || Math.Abs(top - bottom) <= CornerEpsilon)
        {
            return false;
        }
        // The other two corners, in either order.
        bool corners = At(in a1, left, top) && At(in b1, right, bottom)
                    || At(in a1, right, bottom) && At(in b1, left, top);
        // Corners are matched only in x and y. The quad also needs Planar over the four distinct
        // corners. Example: a0=(0,0), a2=(2,1), a1=(0,1), b1=(2,0) matches the first ordering.
        return corners && VisorMenuVertex.Planar(in a0, in a1, in a2, in b1);
    }

    private static bool At(in VisorMenuVertex v, float x, float y)
    {
        return Math.Abs(v.Position.x - x) <= CornerEpsilon && Math.Abs(v.Position.y - y) <= CornerEpsilon;
    }

    // An axis-aligned rectangle, clipped and split into a grid on the map's lines.
    private void Grid(in VisorMenuVertex a0, in VisorMenuVertex a1, in VisorMenuVertex a2, in VisorMenuClip clip, in VisorMenuBendMap map)
    {
        // Sorts the diagonal corners into min and max, since IsQuad accepts either diagonal
        // direction.
        float left = Math.Min(a0.Position.x, a2.Position.x);
        float right = Math.Max(a0.Position.x, a2.Position.x);
        float bottom = Math.Min(a0.Position.y, a2.Position.y);
        float top = Math.Max(a0.Position.y, a2.Position.y);
        if (clip.Kind == VisorMenuClipKind.Rect)
        {
            left = Math.Max(left, clip.XMin);
            right = Math.Min(right, clip.XMax);
            bottom = Math.Max(bottom, clip.YMin);
            top = Math.Min(top, clip.YMax);
        }
        // The negated tests also drop a clip rectangle that misses the quad or leaves no width or
        // height.
        if (!(left < right) || !(bottom < top))
        {
            return;
        }

        // Cut lines include both edges, so a rectangle no map line crosses gives cols = rows = 2
        // and one cell.
        int cols = Columns(left, right, in map);
        int rows = Rows(bottom, top, in map);
        // Example: cols = 3, rows = 2 reserves 6 vertices and 2 cells times 6 = 12 indices.
        Reserve(cols * rows, (cols - 1) * (rows - 1) * 6);
        int first = VertexCount;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Every lattice point, including those in the second triangle's half, is blended
                // from a0, a1 and a2 alone, with weights outside 0..1 there.
                Add(in a0, in a1, in a2, _xs[c], _ys[r], in map);
            }
        }
        // The sign of the first triangle's twice-area picks the winding, so emitted cells face the
        // same way as the source quad.
        bool cw = Cross(a0.Position, a1.Position, a2.Position) < 0f;
        for (int r = 0; r + 1 < rows; r++)
        {
            for (int c = 0; c + 1 < cols; c++)
            {
                // Lattice vertices are row-major from first, so the one above bl lies cols entries
                // further on.
                int bl = first + r * cols + c;
                int br = bl + 1;
                int tl = bl + cols;
                int tr = tl + 1;
                if (cw)
                {
                    AddTriangle(bl, tl, tr);
                    AddTriangle(tr, br, bl);
                }
                else
                {
                    AddTriangle(bl, tr, tl);
                    AddTriangle(tr, bl, br);
                }
            }
        }
    }

    // Any other triangle: slice it into cells at the map's lines and fan each cell.
    private void Triangle(in VisorMenuVertex a, in VisorMenuVertex b, in VisorMenuVertex c, in VisorMenuClip clip, in VisorMenuBendMap map)
    {
        // Add divides by this same cross product, so near-degenerate sources must be dropped here.
        if (Math.Abs(Cross(a.Position, b.Position, c.Position)) <= AreaEpsilon)
        {
            return;
        }
        _polygon[0] = new Vector2(a.Position.x, a.Position.y);
        _polygon[1] = new Vector2(b.Position.x, b.Position.y);
        _polygon[2] = new Vector2(c.Position.x, c.Position.y);
        int n = 3;
        // The four cuts keep x ≥ XMin, x ≤ XMax, y ≥ YMin and y ≤ YMax, and the result lands back
        // in _polygon.
        if (clip.Kind == VisorMenuClipKind.Rect)
        {
            // Keep the piece inside the clip rectangle.
            n = Clip(_polygon, n, _spare, false, clip.XMin, true);
            n = Clip(_spare, n, _polygon, false, clip.XMax, false);
            n = Clip(_polygon, n, _spare, true, clip.YMin, true);
            n = Clip(_spare, n, _polygon, true, clip.YMax, false);
        }
        if (n < 3)
        {
            return;
        }
        Bounds(_polygon, n, out float l, out float bottom, out float r, out float t);
        if (!(l < r) || !(bottom < t))
        {
            return;
        }
        // Bands come from the clipped polygon's bounds, not the whole triangle's.
        int cols = Columns(l, r, in map);
        int rows = Rows(bottom, t, in map);
        for (int col = 0; col + 1 < cols; col++)
        {
            // Each column band is cut from the unchanged _polygon, so the bands don't depend on
            // one another.
            int slab = Clip(_polygon, n, _spare, false, _xs[col], true);
            slab = Clip(_spare, slab, _slab, false, _xs[col + 1], false);
            if (slab < 3)
            {
                continue;
            }
            Bounds(_slab, slab, out float sl, out float sb, out float sr, out float st);
            for (int row = 0; row + 1 < rows; row++)
            {
                // Skip rows the slab does not reach.
                if (_ys[row + 1] <= sb || _ys[row] >= st)
                {
                    continue;
                }
                // Clip keeps vertex order, so each cell keeps the source triangle's winding.
                int cell = Clip(_slab, slab, _spare, true, _ys[row], true);
                cell = Clip(_spare, cell, _cell, true, _ys[row + 1], false);
                if (cell < 3 || Math.Abs(Area(_cell, cell)) <= AreaEpsilon)
                {
                    continue;
                }
                // A convex cell of k points fans into k - 2 triangles; a pentagon needs 5 vertices
                // and 9 indices.
                Reserve(cell, (cell - 2) * 3);
                int first = VertexCount;
                for (int pt = 0; pt < cell; pt++)
                {
                    Add(in a, in b, in c, _cell[pt].x, _cell[pt].y, in map);
                }
                // Fans from the cell's first point, which works because clipping a convex polygon
                // keeps it convex.
                for (int tri = 1; tri + 1 < cell; tri++)
                {
                    AddTriangle(first, first + tri, first + tri + 1);
                }
            }
        }
    }

    // Barycentric blend across the stock triangle, for a position in its plane.
    private void Add(in VisorMenuVertex a, in VisorMenuVertex b, in VisorMenuVertex c, float x, float y, in VisorMenuBendMap map)
    {
        // Solves p = a + u(b - a) + v(c - a) by Cramer's rule in x and y; a=(0,0), b=(2,0),
        // c=(0,2), p=(1,1) gives area 4, u = 0.5, v = 0.5.
        float e1x = b.Position.x - a.Position.x, e1y = b.Position.y - a.Position.y;
        float e2x = c.Position.x - a.Position.x, e2y = c.Position.y - a.Position.y;
        float px = x - a.Position.x, py = y - a.Position.y;
        float area = e1x * e2y - e1y * e2x;
        VisorMenuVertex v = VisorMenuVertex.Mix(in a, in b, in c, (px * e2y - py * e2x) / area, (e1x * py - e1y * px) / area);
        // x is kept, y becomes the map's bent height at the flat point, and z comes from the
        // blend.
        v.Position = new Vector3(x, map.BendY(x, y), v.Position.z);
        _vertices[VertexCount++] = v;
    }

    private void AddTriangle(int a, int b, int c)
    {
        _indices[IndexCount++] = a;
        _indices[IndexCount++] = b;
        _indices[IndexCount++] = c;
    }

    private void Reserve(int vertices, int indices)
    {
        // Written as a subtraction so the test cannot overflow; it throws before any buffer grows.
        if (vertices > MaxVertices - VertexCount)
        {
            throw new InvalidOperationException("menu bend: the cut mesh passes " + MaxVertices + " vertices");
        }
        Fit(ref _vertices, VertexCount + vertices);
        Fit(ref _indices, IndexCount + indices);
    }

    // The cut positions across [left, right]: both ends plus every map column
    // in between. Rows does the same for [bottom, top] with the map's rows.
    private int Columns(float left, float right, in VisorMenuBendMap map)
    {
        // When the map reports first > last, only the two ends are written and the count is 2.
        map.Columns(left, right, out int first, out int last);
        int n = 0;
        _xs[n++] = left;
        for (int i = first; i <= last; i++)
        {
            _xs[n++] = map.ColumnX(i);
        }
        _xs[n++] = right;
        return n;
    }

    private int Rows(float bottom, float top, in VisorMenuBendMap map)
    {
        map.Rows(bottom, top, out int first, out int last);
        // Sized for the map rows plus both ends; Math.Max keeps it at 2 when first > last.
        Fit(ref _ys, Math.Max(last - first + 1, 0) + 2);
        int n = 0;
        _ys[n++] = bottom;
        // Walked from last to first; callers take each next entry as the next band up.
        for (int i = last; i >= first; i--)
        {
            _ys[n++] = map.RowY(i);
        }
        _ys[n++] = top;
        return n;
    }

    // Half-plane cut of a convex polygon, above or below `at` on the X or Y axis.
    private static int Clip(Vector2[] src, int n, Vector2[] dst, bool alongY, float at, bool above)
    {
        // Returning here also keeps src[n - 1] from reading index -1.
        if (n == 0)
        {
            return 0;
        }
        int count = 0;
        Vector2 prev = src[n - 1];
        float prevD = (alongY ? prev.y : prev.x) - at;
        // Points exactly on the line count as inside in both directions.
        bool prevIn = above ? prevD >= 0f : prevD <= 0f;
        for (int i = 0; i < n; i++)
        {
            Vector2 cur = src[i];
            float curD = (alongY ? cur.y : cur.x) - at;
            bool curIn = above ? curD >= 0f : curD <= 0f;
            if (curIn != prevIn)
            {
                // The outside endpoint lies strictly off the line, so the divisor is never zero;
                // prevD = -1, curD = 3 gives t = 0.25.
                float t = prevD / (prevD - curD);
                dst[count++] = alongY
                    ? new Vector2(prev.x + (cur.x - prev.x) * t, at)
                    : new Vector2(at, prev.y + (cur.y - prev.y) * t);
            }
            if (curIn)
            {
                dst[count++] = cur;
            }
            prev = cur;
            prevD = curD;
            prevIn = curIn;
        }
        return count;
    }

    private static void Bounds(Vector2[] polygon, int n, out float left, out float bottom, out float right, out float top)
    {
        left = right = polygon[0].x;
        bottom = top = polygon[0].y;
        for (int i = 1; i < n; i++)
        {
            left = Math.Min(left, polygon[i].x);
            right = Math.Max(right, polygon[i].x);
            bottom = Math.Min(bottom, polygon[i].y);
            top = Math.Max(top, polygon[i].y);
        }
    }

    /// <summary>
    /// Shoelace sum without halving: twice the signed area, positive for counterclockwise order,
    /// e.g. 2 for a unit square.
    /// </summary>
    private static float Area(Vector2[] polygon, int n)
    {
        float sign = 0f;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            sign += polygon[j].x * polygon[i].y - polygon[i].x * polygon[j].y;
        }
        return sign;
    }

    /// <summary>
    /// Twice the signed area of the triangle in x and y; z is ignored.
    /// </summary>
    private static float Cross(Vector3 a, Vector3 b, Vector3 c)
    {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    /// <summary>
    /// Doubles the length until it covers count, and Array.Resize keeps the old contents; 256 and
    /// 700 grow to 1024.
    /// </summary>
    private static void Fit<T>(ref T[] array, int count)
    {
        if (array.Length >= count)
        {
            return;
        }
        int size = array.Length;
        while (size < count)
        {
            size *= 2;
        }
        Array.Resize(ref array, size);
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
