using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// One mesh for a layer's lit frame across all lines: bands, fills, ticks and
/// their halos. Colour travels per vertex. In the glow layer the order is edge
/// bands and edge ticks, the unlit fills, the capped glow, the halos, then the
/// tick halos last; the plain layer draws its bands, the lit fills, then the ticks.
/// </summary>
internal sealed class VisorFrameInk : MaskableGraphic
{
    /// <summary>
    /// Gain of the plain halo on strips and on ticks alike, so a tick's halo matches a strip's at
    /// the same level.
    /// </summary>
    private const float HaloGain = 0.33f;
    private const float HotSigma = 5f;      //profile sigma.
    private const float HotWidth = 5.6f;    //shoulder width.
    private const float HotGain = 0.9f;
    private const float MinMiterDot = 0.25f;
    private const int HaloEnds = 2;        //ends worth drawing as their own rows.

    private readonly List<int> _sequence = new(48);
    private readonly TickRun _ticks = new();
    private TickRun _edgeTicks;
    private TickRun _glowTicks;
    private VisorFrameStrokes _strokes;
    private bool _glow;
    private float _glowGain;
    private float _glowCap;

    //Per shape: one capture replays into every tick of that shape. The set of
    //shapes stays small, so it has no cap.
    private static readonly float GlowAtOne = 0.71f * VisorHudLightModel.GlowScan(1) * 0.95f;
    private static readonly UIVertex Template = UIVertex.simpleVert;
    /// <summary>
    /// These are shared by every instance and by shape capture. Capture clears them, so shapes must
    /// be resolved before any vertex of a mesh is written.
    /// </summary>
    private static readonly List<UIVertex> Verts = new(2048);
    private static readonly List<int> Indices = new(8192);
    /// <summary>
    /// Non-null only inside Capture. There Vert records each clamped alpha, so a tick replay can
    /// rescale it without byte rounding.
    /// </summary>
    private static List<float> _capture;
    private static readonly List<TickShape> Shapes = new(4);
    /// <summary>
    /// Index of the last shape matched, so consecutive ticks of one size skip the search.
    /// </summary>
    private static int _lastShape = -1;

    /// <summary>
    /// A negative value leaves the mesh untimed.
    /// </summary>
    internal int CostPart = -1;

    private enum Pass
    {
        Edge,
        Glow,
        Halo,
        Ink
    }

    /// <summary>The lit colour at level: the colour with alpha 0.95 times the clamped level.</summary>
    internal static Color ColourAt(Color32 colour, float level) =>
        new(colour.r / 255f, colour.g / 255f, colour.b / 255f,
            0.95f * (!(level > 0) ? 0 : level > 1 ? 1 : level));

    internal static VisorFrameInk Create(Transform parent, string name, VisorFrameStrokes strokes, bool glow)
    {
        var graphic = HairlineChrome.CreateRect(parent, name).gameObject.AddComponent<VisorFrameInk>();
        graphic.raycastTarget = false;
        graphic.maskable = false;
        graphic._strokes = strokes;
        graphic._glow = glow;
        // Only the glow layer draws edge and glow ticks, so only it keeps index runs for them.
        graphic._edgeTicks = glow ? new TickRun() : null;
        graphic._glowTicks = glow ? new TickRun() : null;
        return graphic;
    }

    internal bool SetGlow(float factor, float cap)
    {
        // The plain layer, or a factor that is NaN or not positive, gives zero gain.
        float gain = (_glow && factor > 0) ? factor * GlowAtOne : 0;
        // The cap is zeroed with the gain, so an off glow always compares equal to the stored
        // state. A cap of 1.4 becomes 1.
        float limit = gain > 0 ? Mathf.Clamp01(cap) : 0;
        // False means nothing changed.
        if (gain == _glowGain && limit == _glowCap) return false;
        _glowGain = gain;
        _glowCap = limit;
        return true;
    }

    public override void OnPopulateMesh(VertexHelper vh)
    {
        long clock = CostPart >= 0 ? VisorFrameCost.Begin() : 0;
        vh.Clear();
        Verts.Clear();
        Indices.Clear();
        if (_strokes != null)
        {
            Populate();
            if (Verts.Count > 0) vh.AddUIVertexStream(Verts, Indices);
        }
        VisorFrameCost.End(CostPart, clock);
    }

    private void Populate()
    {
        // This must run first, because capturing a new shape clears the shared vertex and index
        // lists.
        FindShapes();
        // Later triangles blend over earlier ones, so the order of the steps below is the stacking
        // order.
        if (_glow)
        {
            for (int i = 0; i < _strokes.Strips.Count; i++)
                if (!_strokes.Strips[i].GlowOnly)
                    DrawBand(_strokes, _strokes.Strips[i], true);
            DrawTicks(_edgeTicks, Pass.Edge);
            DrawFills(false);

            //The glow: every strip's wide halo capped at the glow cap, then the ticks' glow.
            if (_glowGain > 0 && _glowCap > 0)
            {
                long costClock = VisorFrameCost.Begin();
                for (int i = 0; i < _strokes.Strips.Count; i++)
                {
                    var strip = _strokes.Strips[i];
                    // Every strip takes part in the glow, including GlowOnly and NoHalo ones, with
                    // three rows past each open end.
                    DrawHalo(_strokes, strip, strip.Width, 3.5f, _glowGain, 3, _glowCap);
                }
                DrawTicks(_glowTicks, Pass.Glow);
                VisorFrameCost.End(10, costClock);
            }
            for (int i = 0; i < _strokes.Strips.Count; i++)
            {
                var strip = _strokes.Strips[i];
                if (!strip.NoHalo)
                    DrawHalo(_strokes, strip, strip.Width, 3.5f, HaloGain, 2);
            }
            for (int i = 0; i < _strokes.Strips.Count; i++)
            {
                var strip = _strokes.Strips[i];
                // Hot strips get an extra halo at a fixed width and sigma rather than their own,
                // scaled by Hot.
                if (strip.Hot > 0)
                    DrawHalo(_strokes, strip, HotWidth, HotSigma, HotGain * strip.Hot, HaloEnds);
            }
            //Ticks last.
            DrawTicks(_ticks, Pass.Halo);
            return;
        }
        for (int i = 0; i < _strokes.Strips.Count; i++)
            if (!_strokes.Strips[i].GlowOnly)
                DrawBand(_strokes, _strokes.Strips[i], false);
        DrawFills(true);
        DrawTicks(_ticks, Pass.Ink);
    }

    private static void Vert(Vector3 position, Color32 colour, float alpha)
    {
        // NaN counts as zero.
        if (!(alpha > 0)) alpha = 0;
        if (alpha > 1) alpha = 1;
        _capture?.Add(alpha);
        var vertex = Template;
        vertex.position = position;
        // Rounded to the nearest byte, so alpha 0.5 gives 128.
        vertex.color = new Color32(colour.r, colour.g, colour.b, (byte)(alpha * 255 + 0.5f));
        Verts.Add(vertex);
    }

    private static void Triangle(int a, int b, int c)
    {
        Indices.Add(a);
        Indices.Add(b);
        Indices.Add(c);
    }

    /// <summary>
    /// The fills whose Lit flag matches, each a strip of quads between the
    /// columns' lower and upper points.
    /// </summary>
    private void DrawFills(bool lit)
    {
        var columns = _strokes.Columns;
        for (int f = 0; f < _strokes.Fills.Count; f++)
        {
            var fill = _strokes.Fills[f];
            if (fill.Lit != lit) continue;
            float alpha = fill.Colour.a / 255f;
            int first = Verts.Count;
            // Each column adds a lower and an upper vertex. A Count of 3 gives six vertices and
            // four triangles.
            for (int i = 0; i < fill.Count; i++)
            {
                var column = columns[fill.First + i];
                Vert(Local(column.x, column.z), fill.Colour, alpha);
                Vert(Local(column.x, column.y), fill.Colour, alpha);
            }
            for (int i = 0; i + 1 < fill.Count; i++)
            {
                int o = first + 2 * i;
                int next = o + 2;
                Triangle(o, o + 1, next + 1);
                Triangle(o, next + 1, next);
            }
        }
    }

    /// <summary>The kept indices of one pass's ticks, rebuilt only when the vertex
    /// base or the sequence of shapes changes.</summary>
    private sealed class TickRun
    {
        /// <summary>
        /// Vertex index where this run's ticks began. The value -1 forces the first build.
        /// </summary>
        internal int Base = -1;
        internal readonly List<int> Sequence = new(48);
        internal readonly List<int> Indices = new(4096);
    }

    private sealed class TickShape
    {
        internal float Length;
        internal float Width;
        internal ShapePart Edge;
        internal ShapePart Glow;
        internal ShapePart Halo;
        internal ShapePart Ink;

        internal ShapePart Part(Pass pass) => pass switch
        {
            Pass.Halo => Halo,
            Pass.Glow => Glow,
            Pass.Edge => Edge,
            _ => Ink
        };
    }

    private sealed class ShapePart
    {
        internal UIVertex[] Vertices;
        internal float[] Alpha;
        internal int[] Indices;
    }

    /// <summary>Resolves each tick's shape: the last shape if it matches, else one
    /// from the captured set, else a newly captured one.</summary>
    private void FindShapes()
    {
        _sequence.Clear();
        for (int i = 0; i < _strokes.Ticks.Count; i++)
        {
            var tick = _strokes.Ticks[i];
            // Shape indices follow the tick order, and DrawTicks reads them by tick position.
            _sequence.Add(ShapeOf(tick.Length, tick.Width));
        }
    }

    private void DrawTicks(TickRun run, Pass pass)
    {
        var ticks = _strokes.Ticks;
        if (ticks.Count == 0) return;
        // Baked indices are relative to this base, so a change in anything drawn before the ticks
        // forces a rebuild.
        int baseAt = Verts.Count;
        for (int i = 0; i < ticks.Count; i++)
        {
            var tick = ticks[i];
            var shape = Shapes[_sequence[i]].Part(pass);
            VisorGlassPoseModel.FramePoint(tick.X, tick.Y, out float lx, out float ly);
            // NaN and negative levels give zero, and levels above one give one.
            float level = !(tick.Level > 0) ? 0 : tick.Level > 1 ? 1 : tick.Level;
            // Glow ticks scale by the glow gain and stop at the glow cap in byte units, so cap 0.5
            // gives 127.5. Factors run from 0 to 255, which keeps the rounded value within a byte.
            float alpha = pass == Pass.Glow ? level * _glowGain : level;
            float ceiling = pass == Pass.Glow ? _glowCap * 255f : 255f;
            var colour = tick.Colour;
            var vertices = shape.Vertices;
            var factors = shape.Alpha;
            for (int j = 0; j < vertices.Length; j++)
            {
                var vertex = vertices[j];
                var p = vertex.position;
                vertex.position = new Vector3(p.x + lx, p.y + ly, 0);
                // Edge ticks take their colour from VisorFrameEdge, using the unclamped level.
                vertex.color = pass == Pass.Edge
                    ? VisorFrameEdge.TickColour(factors[j], tick.Level)
                    : new Color32(colour.r, colour.g, colour.b,
                        (byte)(System.Math.Min(ceiling, alpha * factors[j]) + 0.5f));
                Verts.Add(vertex);
            }
        }

        //The base or the sequence changed: rebuild the indices.
        if (run.Base != baseAt || !SameRun(run.Sequence))
        {
            run.Base = baseAt;
            run.Sequence.Clear();
            run.Sequence.AddRange(_sequence);
            run.Indices.Clear();
            int at = baseAt;
            for (int i = 0; i < _sequence.Count; i++)
            {
                var shape = Shapes[_sequence[i]].Part(pass);
                var baked = shape.Indices;
                // Each shape's indices are local to its own vertices. The variable at adds the
                // vertex count of the ticks before it.
                for (int j = 0; j < baked.Length; j++) run.Indices.Add(at + baked[j]);
                at += shape.Vertices.Length;
            }
        }
        Indices.AddRange(run.Indices);
    }

    private bool SameRun(List<int> kept)
    {
        if (_sequence.Count != kept.Count) return false;
        for (int i = 0; i < _sequence.Count; i++)
            if (_sequence[i] != kept[i]) return false;
        return true;
    }

    private static int ShapeOf(float length, float width)
    {
        // This is an exact float match, so sizes that differ at all make separate shapes.
        if (_lastShape >= 0 && Shapes[_lastShape].Length == length && Shapes[_lastShape].Width == width)
            return _lastShape;
        for (int i = 0; i < Shapes.Count; i++)
            if (Shapes[i].Length == length && Shapes[i].Width == width)
                return _lastShape = i;

        //A new shape: a full-level white line of this length and width, captured in every pass.
        var strokes = new VisorFrameStrokes();
        strokes.Line(0, 0, 0, length, 1, width, new Color32(255, 255, 255, 255));
        var shape = new TickShape
        {
            Length = length,
            Width = width,
            Edge = Capture(strokes, Pass.Edge),
            Glow = Capture(strokes, Pass.Glow),
            Halo = Capture(strokes, Pass.Halo),
            Ink = Capture(strokes, Pass.Ink)
        };
        // Shapes are never removed, so stored indices into this list stay valid for every
        // instance.
        Shapes.Add(shape);
        return _lastShape = Shapes.Count - 1;
    }

    private static ShapePart Capture(VisorFrameStrokes strokes, Pass pass)
    {
        Verts.Clear();
        Indices.Clear();
        _capture = new List<float>(64);
        var strip = strokes.Strips[0];
        // Halos use the same rows past the ends as live strips do: two for the halo and three for
        // the glow.
        if (pass == Pass.Halo) DrawHalo(strokes, strip, strip.Width, 3.5f, HaloGain, HaloEnds);
        else if (pass == Pass.Glow) DrawHalo(strokes, strip, strip.Width, 3.5f, 1, 3);
        else DrawBand(strokes, strip, pass == Pass.Edge);

        //Relative to the frame origin, so each tick offsets them to its own point.
        VisorGlassPoseModel.FramePoint(0, 0, out float ox, out float oy);
        var part = new ShapePart
        {
            Vertices = new UIVertex[Verts.Count],
            Alpha = new float[Verts.Count],
            Indices = Indices.ToArray()
        };
        for (int i = 0; i < Verts.Count; i++)
        {
            var vertex = Verts[i];
            vertex.position = new Vector3(vertex.position.x - ox, vertex.position.y - oy, 0);
            part.Vertices[i] = vertex;
            // Stored on a 0 to 255 scale from the unrounded alpha.
            part.Alpha[i] = _capture[i] * 255f;
        }
        // Vert calls after this point stop recording.
        _capture = null;
        Verts.Clear();
        Indices.Clear();
        return part;
    }

    /// <summary>
    /// One strip as a ribbon. Each row is a 4-tuple across the line, outer to
    /// inner: outer edge 0, inner edge 1, inner edge 2, outer edge 3; the outer
    /// edges are clear and the two inner edges share one level and colour. The
    /// across vector at a node is the miter from <see cref="Across"/>.
    /// </summary>
    private static void DrawBand(VisorFrameStrokes strokes, VisorFrameStrokes.Strip strip, bool edge)
    {
        // Edge bands use the edge half-width, and plain bands use half the stroke width.
        VisorFrameEdge.Band(edge ? VisorFrameEdge.HalfWidth(strip.Width) : strip.Width * 0.5f,
            out float inner, out float outer);
        var colour = edge ? VisorFrameEdge.Black : strip.Colour;
        int first = Verts.Count;
        int rows = 0;
        // An open strip of N nodes gives N + 4 rows and a closed one gives N, each row with four
        // vertices.
        int last = strip.Count - 1;
        var head = strokes.Points[strip.First];
        var tail = strokes.Points[strip.First + last];
        var acrossHead = Across(strokes, strip, 0);
        var acrossTail = Across(strokes, strip, last);

        //An open strip gets a clear row and a solid row past each end; a closed
        //one joins its last row to its first instead.
        if (!strip.Closed)
        {
            var headDir = Along(strokes, strip, 0);
            // The clear row sits one outer offset before the head and the solid row one inner
            // offset before it, so an end fades over the same distance as the sides.
            BandRow(colour, head.x - headDir.x * outer, head.y - headDir.y * outer, acrossHead, inner, outer, 0);
            BandRow(colour, head.x - headDir.x * inner, head.y - headDir.y * inner, acrossHead, inner, outer,
                Solid(edge, head.z));
            rows += 2;
        }

        for (int i = 0; i < strip.Count; i++)
        {
            var node = strokes.Points[strip.First + i];
            var across = i == 0 ? acrossHead : i == last ? acrossTail : Across(strokes, strip, i);
            BandRow(colour, node.x, node.y, across, inner, outer, Solid(edge, node.z));
            rows++;
        }
        if (!strip.Closed)
        {
            var tailDir = Along(strokes, strip, last);
            BandRow(colour, tail.x + tailDir.x * inner, tail.y + tailDir.y * inner, acrossTail, inner, outer,
                Solid(edge, tail.z));
            BandRow(colour, tail.x + tailDir.x * outer, tail.y + tailDir.y * outer, acrossTail, inner, outer, 0);
            rows += 2;
        }
        Bands(first, rows, 4, strip.Closed);
    }

    /// <summary>
    /// The plain band peaks at the same 0.95 as ColourAt.
    /// </summary>
    private static float Solid(bool edge, float level) => edge ? VisorFrameEdge.Alpha(level) : level * 0.95f;

    private static void BandRow(Color32 colour, float x, float y, Vector2 across,
        float inner, float outer, float solid)
    {
        Vert(Local(x - across.x * outer, y - across.y * outer), colour, 0);
        Vert(Local(x - across.x * inner, y - across.y * inner), colour, solid);
        Vert(Local(x + across.x * inner, y + across.y * inner), colour, solid);
        Vert(Local(x + across.x * outer, y + across.y * outer), colour, 0);
    }

    /// <summary>
    /// One strip's halo: rows of a gaussian profile across the strip, scaled by
    /// the node levels and, on an open strip, faded toward and past its ends.
    /// </summary>
    private static void DrawHalo(VisorFrameStrokes strokes, VisorFrameStrokes.Strip strip,
        float width, float sigma, float gain, int ends, float cap = 1f)
    {
        // This is Phi(width / 2 sigma), and 2 Phi - 1 is the share of a gaussian of sigma that
        // falls within the stroke's width. For width 2 and sigma 3.5, Phi(0.286) is about 0.612,
        // so the amplitude is about 0.225 times the gain.
        double erf = NormalCdf(width / (2 * sigma));
        // A box of the stroke's width has variance w^2 / 12, so this is the spread of the gaussian
        // blurred by the box. Width 2 and sigma 3.5 give about 3.55.
        float spread = (float)System.Math.Sqrt(sigma * sigma + width * width / 12f);
        float amplitude = gain * (float)(2 * erf - 1);
        int first = Verts.Count;
        int rows = 0;
        int last = strip.Count - 1;
        var across0 = Across(strokes, strip, 0);
        var acrossTail = Across(strokes, strip, last);

        float length = 0;
        float tail = 0;

        if (strip.Closed)
        {
            for (int i = 0; i < strip.Count; i++)
            {
                var node = strokes.Points[strip.First + i];
                var across = i == 0 ? across0 : i == last ? acrossTail : Across(strokes, strip, i);
                HaloRow(strip.Colour, node.x, node.y, across, spread, amplitude * node.z, cap);
                rows++;
            }
        }
        else
        {
            // The fade is measured along the polyline, so the total length comes from summed
            // segments.
            for (int i = 1; i < strip.Count; i++)
                length += Distance(strokes.Points[strip.First + i - 1], strokes.Points[strip.First + i]);
            var head = strokes.Points[strip.First];
            var tip = strokes.Points[strip.First + last];
            var alongHead = Along(strokes, strip, 0);

            //Rows past the head, one sigma apart.
            for (int k = ends; k >= 1; k--)
            {
                // The outermost row comes first, so rows stay in order along the stroke.
                float s = -k * sigma;
                HaloRow(strip.Colour, head.x + alongHead.x * s, head.y + alongHead.y * s,
                    across0, spread, amplitude * head.z * Ends(s, length, sigma), cap);
                rows++;
            }
            tail = 0;
            for (int w = 0; w < strip.Count; w++)
            {
                var node = strokes.Points[strip.First + w];
                if (w > 0) tail += Distance(strokes.Points[strip.First + w - 1], node);
                var across = w == 0 ? across0 : w == last ? acrossTail : Across(strokes, strip, w);
                HaloRow(strip.Colour, node.x, node.y, across, spread, amplitude * node.z * Ends(tail, length, sigma), cap);
                rows++;

                //A two-node strip gets an extra row at its midpoint.
                if (strip.Count == 2 && w == 0)
                {
                    // Without this row, the middle would only blend the two end values, and Ends
                    // leaves those near half the middle value on a long stroke.
                    var far = strokes.Points[strip.First + 1];
                    HaloRow(strip.Colour, (node.x + far.x) * 0.5f, (node.y + far.y) * 0.5f, across0, spread,
                        amplitude * (node.z + far.z) * 0.5f * Ends(length * 0.5f, length, sigma), cap);
                    rows++;
                }
            }
            var alongTail = Along(strokes, strip, last);
            for (int k = 1; k <= ends; k++)
            {
                float s = k * sigma;
                HaloRow(strip.Colour, tip.x + alongTail.x * s, tip.y + alongTail.y * s,
                    acrossTail, spread, amplitude * tip.z * Ends(length + s, length, sigma), cap);
                rows++;
            }
        }
        // An open strip of N nodes gives N + 2 * ends rows, plus one for a two-node strip. Each
        // row has seven vertices.
        Bands(first, rows, HaloOffsets.Length, strip.Closed);
    }

    private static readonly float[] HaloOffsets = { -3, -2, -1, 0, 1, 2, 3 };
    /// <summary>
    /// These are exp(-k^2 / 2) at k spreads, with the outermost set to zero so the halo ends clear.
    /// </summary>
    private static readonly float[] HaloProfile = { 0, 0.1353f, 0.6065f, 1, 0.6065f, 0.1353f, 0 };

    /// <summary>
    /// One row of the halo profile: the gaussian across the strip, capped at
    /// <paramref name="cap"/>.
    /// </summary>
    private static void HaloRow(Color32 colour, float x, float y, Vector2 across, float spread,
        float alpha, float cap)
    {
        for (int j = 0; j < HaloOffsets.Length; j++)
        {
            float skew = HaloOffsets[j] * spread;
            Vert(Local(x + across.x * skew, y + across.y * skew), colour,
                System.Math.Min(cap, alpha * HaloProfile[j]));
        }
    }

    /// <summary>
    /// Quads between consecutive rows of <paramref name="width"/> vertices; a
    /// closed strip also joins its last row to its first.
    /// </summary>
    private static void Bands(int first, int rows, int width, bool closed)
    {
        // An open run of one row, or of none, yields no quads.
        int bands = closed ? rows : rows - 1;
        for (int b = 0; b < bands; b++)
        {
            int o = first + b * width;
            // The modulo only wraps on the last band of a closed strip.
            int next = first + (b + 1) % rows * width;
            for (int k = 0; k < width - 1; k++)
            {
                Triangle(o + k, next + k, next + k + 1);
                Triangle(o + k, next + k + 1, o + k + 1);
            }
        }
    }

    /// <summary>Along the stroke that touches node <paramref name="i"/>: the
    /// difference of its two endpoints, the forward one at the head and the backward
    /// one at the tail.</summary>
    private static Vector2 Along(VisorFrameStrokes strokes, VisorFrameStrokes.Strip strip, int i)
    {
        int last = strip.Count - 1;
        // The last node uses the segment behind it.
        int segment = i < last ? i : last - 1;
        return Direction(strokes.Points[strip.First + segment], strokes.Points[strip.First + segment + 1]);
    }

    /// <summary>
    /// Left normal at a node: the direction of the average of the two neighbouring
    /// normals, divided by its dot with the forward normal, which is clamped at
    /// <see cref="MinMiterDot"/>. An open strip's ends take the first or last
    /// segment's plain normal.
    /// </summary>
    private static Vector2 Across(VisorFrameStrokes strokes, VisorFrameStrokes.Strip strip, int i)
    {
        int last = strip.Count - 1;
        Vector2 backwardDir, forwardDir;
        if (strip.Closed)
        {
            backwardDir = Direction(strokes.Points[strip.First + (i + last) % strip.Count],
                strokes.Points[strip.First + i]);
            forwardDir = Direction(strokes.Points[strip.First + i],
                strokes.Points[strip.First + (i + 1) % strip.Count]);
        }
        else
        {
            // At open ends both sides use the same segment, which gives its plain normal.
            backwardDir = Along(strokes, strip, i > 0 ? i - 1 : 0);
            forwardDir = Along(strokes, strip, i < last ? i : last - 1);
        }
        var backward = new Vector2(-backwardDir.y, backwardDir.x);
        var forward = new Vector2(-forwardDir.y, forwardDir.x);
        var sum = backward + forward;
        float magnitude = sum.magnitude;
        // A full reversal cancels the normals, so the forward one is used instead.
        if (magnitude < 1e-4f) return forward;
        sum /= magnitude;
        float dot = Vector2.Dot(sum, forward);
        // Dividing by the half-turn cosine keeps the band's width through a corner. A right angle
        // gives dot 0.707 and a length of about 1.41, and the clamp limits the stretch to four
        // times on sharp turns.
        return sum / (dot > MinMiterDot ? dot : MinMiterDot);
    }

    /// <summary>Unit direction from one point to the next; a coincident pair
    /// yields (1, 0) instead of NaN.</summary>
    private static Vector2 Direction(Vector3 from, Vector3 to)
    {
        var delta = new Vector2(to.x - from.x, to.y - from.y);
        float magnitude = delta.magnitude;
        return magnitude > 1e-5f ? delta / magnitude : new Vector2(1, 0);
    }

    private static float Distance(Vector3 a, Vector3 b) =>
        new Vector2(b.x - a.x, b.y - a.y).magnitude;

    /// <summary>
    /// The lit factor at distance <paramref name="s"/> along a stroke of
    /// <paramref name="length"/>: Phi(s / sigma) - Phi((s - length) / sigma).
    /// </summary>
    private static float Ends(float s, float length, float sigma) =>
        (float)(NormalCdf(s / sigma) - NormalCdf((s - length) / sigma));

    /// <summary>The standard normal CDF (Abramowitz and Stegun 7.1.26 for the erf).</summary>
    private static double NormalCdf(double x)
    {
        // The erf is computed for |x| only and then mirrored, since Phi(-x) = 1 - Phi(x).
        double z = System.Math.Abs(x) / System.Math.Sqrt(2);
        double t = 1.0 / (1.0 + 0.3275911 * z);
        double erf = 1.0 - (((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t
            - 0.284496736) * t + 0.254829592) * t) * System.Math.Exp(-z * z);
        return x >= 0 ? 0.5 * (1.0 + erf) : 0.5 * (1.0 - erf);
    }

    private static Vector3 Local(float frameX, float frameY)
    {
        VisorGlassPoseModel.FramePoint(frameX, frameY, out float x, out float y);
        return new Vector3(x, y, 0);
    }
}
