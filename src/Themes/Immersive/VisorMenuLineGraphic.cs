/*
 * Builds a canvas mesh of soft stroked polylines laid out on the rect. SetShape and SetInk store
 * state and mark the vertices dirty only when something changed. OnPopulateMesh then has Shape
 * fill static point buffers through Begin and Add, and emits three passes per line into static
 * vertex and index lists before handing them to the VertexHelper. Those buffers are shared by
 * every instance, and each populate clears them before and after use. The point arrays allow at
 * most four lines and sixteen points in total, which each Shape layout stays within.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
    /* Stroked polylines for the menu: a row outline, a single edge rule, corner
       marks or a bar. Each line is drawn as a dark band, then a halo, then the
       ink stroke in the chosen colour. */
    internal sealed class VisorMenuLineGraphic : MaskableGraphic, IVisorMenuChrome
    {
        private VisorMenuLineMode _mode;
        private VisorMenuRuleEdge _edge;
        /// <summary>
        /// Only RGB is used: SetInk stores alpha as 0xff, and each vertex gets its alpha from Vert.
        /// </summary>
        private Color32 _colour = new Color32(0xff, 0xff, 0xff, 0xff);
        /// <summary>
        /// Length of each corner-mark arm; Shape clamps it to half the rect side.
        /// </summary>
        private float _arm;
        /// <summary>
        /// Pushes the outline and the Focus corner marks outward; a positive value also halves the
        /// closed-line halo.
        /// </summary>
        private float _outset;
        /// <summary>
        /// Overall opacity; OnPopulateMesh clamps it to 0..1 and draws nothing at zero or below.
        /// </summary>
        private float _level;
        /// <summary>
        /// Raised after the base handler in OnCanvasGroupChanged and cleared by Remove.
        /// </summary>
        internal System.Action CanvasGroupChanged;
        internal const float UnitsPerPx = 1.0490978f;
        /// <summary>
        /// Halo columns across the line, in multiples of the computed spread.
        /// </summary>
        private static readonly float[] HaloOffsets = new[] { -3f, -2f, -1f, 0f, 1f, 2f, 3f };
        /// <summary>
        /// Matches exp(-x²/2) at the offsets ±1 and ±2, and is forced to zero at ±3 so the halo
        /// edge fades to nothing.
        /// </summary>
        private static readonly float[] HaloProfile = new[] { 0f, 0.1353f, 0.6065f, 1f, 0.6065f, 0.1353f, 0f };
        /// <summary>
        /// Index of the zero offset; closed halos with an outset start here.
        /// </summary>
        private const int CentreOffset = 3;
        private const float HaloGain = 0.33f;
        internal const float BarPx = 3f;

        private static void Corner(float x, float y, float armX, float armY)
        {
            Begin(false);
            Add(x + armX, y);
            Add(x, y);
            Add(x, y + armY);
        }

        /// <summary>
        /// Each line's points follow the previous line's in _points, so lines must be built one
        /// after another.
        /// </summary>
        private static void Begin(bool closed)
        {
            _starts[_lines] = _lines == 0 ? 0 : _starts[_lines - 1] + _counts[_lines - 1];
            _counts[_lines] = 0;
            _closed[_lines] = closed;
            _lines++;
        }

        /// <summary>
        /// Appends to the line opened by the latest Begin.
        /// </summary>
        private static void Add(float x, float y)
        {
            int line = _lines - 1;
            _points[_starts[line] + _counts[line]] = new Vector2(x, y);
            _counts[line]++;
        }

        private static void Vert(Vector2 position, Color32 colour, float alpha)
        {
            // Clamps alpha to 0..1, and NaN becomes 0; e.g. 0.5 gives byte 128 after rounding.
            float opacity = !(alpha > 0f) ? 0f : alpha > 1f ? 1f : alpha;
            UIVertex v = _template;
            v.position = new Vector3(position.x, position.y, 0f);
            v.color = new Color32(colour.r, colour.g, colour.b, (byte)(opacity * 255f + 0.5f));
            _verts.Add(v);
        }

        /* One stroke band: four vertices per row, a solid core between the inner
           offsets fading to nothing at the outer ones, with faded caps on open
           lines. */
        private static void Band(int line, float half, Color32 colour, float solid)
        {
            float inner, outer;
            // VisorFrameEdge.Band is given the half-width divided by UnitsPerPx, and its inner and
            // outer results are scaled back by UnitsPerPx.
            VisorFrameEdge.Band(half / UnitsPerPx, out inner, out outer);
            inner *= UnitsPerPx;
            outer *= UnitsPerPx;
            int start = _starts[line];
            int count = _counts[line];
            bool closed = _closed[line];
            int first = _verts.Count;
            int rows = 0;
            // Open lines get two extra rows before the first point: one at the outer distance with
            // zero alpha and one at the inner distance at full strength, so the cap fades like the
            // sides.
            if (!closed)
            {
                Vector2 toward = Along(line, 0);
                Vector2 across = Across(line, 0);
                Row(_points[start] - toward * outer, across, inner, outer, colour, 0f);
                Row(_points[start] - toward * inner, across, inner, outer, colour, solid);
                rows += 2;
            }
            for (int i = 0; i < count; i++)
            {
                Row(_points[start + i], Across(line, i), inner, outer, colour, solid);
                rows++;
            }
            if (!closed)
            {
                Vector2 toward = Along(line, count - 1);
                Vector2 across = Across(line, count - 1);
                Row(_points[start + count - 1] + toward * inner, across, inner, outer, colour, solid);
                Row(_points[start + count - 1] + toward * outer, across, inner, outer, colour, 0f);
                rows += 2;
            }
            // A closed line's last row joins back to its first.
            Join(first, rows, 4, closed);
        }

        /// <summary>
        /// Across the row, alpha runs 0, solid, solid, 0, so Join's three quads per row pair give a
        /// flat core with soft edges.
        /// </summary>
        private static void Row(Vector2 point, Vector2 across, float inner, float outer, Color32 colour, float solid)
        {
            Vert(point - across * outer, colour, 0f);
            Vert(point - across * inner, colour, solid);
            Vert(point + across * inner, colour, solid);
            Vert(point + across * outer, colour, 0f);
        }

        /* A soft glow around the line: a Gaussian profile across it, and on open
           lines a Gaussian fade along it past both ends. */
        private void Halo(int line, float width, float sigma, float level)
        {
            // Widens the blur by the width's variance, w²/12; e.g. sigma 3.672 and width 1.679
            // give a spread of about 3.704.
            float spread = (float)Math.Sqrt(sigma * sigma + width * width / 12f);
            // Scales the peak by the centre value of a box of that width blurred by sigma; with
            // the numbers above, 2Φ(0.229)−1 ≈ 0.181, so the peak is about 0.06 times level.
            float peak = HaloGain * level * (float)(2d * NormalCdf(width / (2d * sigma)) - 1d);
            int start = _starts[line];
            int count = _counts[line];
            int first = _verts.Count;
            int rows = 0;
            if (_closed[line])
            {
                // Outline points run so that Across points outward, so starting at the centre
                // column keeps only the outer half of the glow.
                int from = _outset > 0f ? CentreOffset : 0;
                for (int i = 0; i < count; i++)
                {
                    HaloRow(_points[start + i], Across(line, i), spread, peak, from);
                    rows++;
                }
                Join(first, rows, HaloOffsets.Length - from, true);
                return;
            }
            // The total length feeds Ends, which fades the glow near both ends.
            float length = 0f;
            for (int i = 1; i < count; i++)
            {
                length += Vector2.Distance(_points[start + i - 1], _points[start + i]);
            }
            Vector2 toward = Along(line, 0);
            Vector2 across = Across(line, 0);
            // Two rows lead in before the start, at −2σ and −σ along the line.
            for (int i = 2; i >= 1; i--)
            {
                float along = -i * sigma;
                HaloRow(_points[start] + toward * along, across, spread, peak * Ends(along, length, sigma));
                rows++;
            }
            float reached = 0f;
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    reached += Vector2.Distance(_points[start + i - 1], _points[start + i]);
                }
                HaloRow(_points[start + i], Across(line, i), spread, peak * Ends(reached, length, sigma));
                rows++;
                // A two-point line gets a midpoint row; without it, the fade would interpolate
                // straight between the two end values and lose its middle strength.
                if (count == 2 && i == 0)
                {
                    HaloRow((_points[start] + _points[start + 1]) * 0.5f, across, spread,
                        peak * Ends(length * 0.5f, length, sigma));
                    rows++;
                }
            }
            toward = Along(line, count - 1);
            across = Across(line, count - 1);
            // Two rows trail past the end, at σ and 2σ.
            for (int i = 1; i <= 2; i++)
            {
                float along = i * sigma;
                HaloRow(_points[start + count - 1] + toward * along, across, spread,
                    peak * Ends(length + along, length, sigma));
                rows++;
            }
            Join(first, rows, HaloOffsets.Length, false);
        }

        private void HaloRow(Vector2 point, Vector2 across, float spread, float alpha, int from = 0)
        {
            for (int i = from; i < HaloOffsets.Length; i++)
            {
                Vert(point + across * (HaloOffsets[i] * spread), _colour, alpha * HaloProfile[i]);
            }
        }

        /// <summary>
        /// Vertices are laid out row by row, width per row; each pair of adjacent rows gets width−1
        /// quads of two triangles. Closed lines wrap through the modulo: four rows give four cells,
        /// the last joining row 3 to row 0.
        /// </summary>
        private static void Join(int first, int rows, int width, bool closed)
        {
            int cells = closed ? rows : rows - 1;
            for (int i = 0; i < cells; i++)
            {
                int row = first + i * width;
                int below = first + (i + 1) % rows * width;
                for (int column = 0; column < width - 1; column++)
                {
                    _indices.Add(row + column);
                    _indices.Add(below + column);
                    _indices.Add(below + column + 1);
                    _indices.Add(row + column);
                    _indices.Add(below + column + 1);
                    _indices.Add(row + column + 1);
                }
            }
        }

        /* The unit direction along the line at vertex i. */
        private static Vector2 Along(int line, int i)
        {
            int start = _starts[line];
            int count = _counts[line];
            // The last vertex reuses the final segment, so a line needs at least two points.
            int from = i < count - 1 ? i : count - 2;
            return Direction(_points[start + from], _points[start + from + 1]);
        }

        /* Stroke normal at vertex i: the bisector of the two incident normals,
           lengthened for the miter and capped at four times the width. */
        private static Vector2 Across(int line, int i)
        {
            int start = _starts[line];
            int count = _counts[line];
            int last = count - 1;
            Vector2 incoming, outgoing;
            if (_closed[line])
            {
                // On closed lines the neighbours wrap; (i + last) % count is i−1.
                incoming = Direction(_points[start + (i + last) % count], _points[start + i]);
                outgoing = Direction(_points[start + i], _points[start + (i + 1) % count]);
            }
            else
            {
                // Open ends reuse their single segment, so the normal there is the plain
                // perpendicular.
                incoming = Along(line, i > 0 ? i - 1 : 0);
                outgoing = Along(line, i < last ? i : last - 1);
            }
            Vector2 n0 = new Vector2(-incoming.y, incoming.x);
            Vector2 n1 = new Vector2(-outgoing.y, outgoing.x);
            Vector2 bisector = n0 + n1;
            float magnitude = bisector.magnitude;
            // On a near-reversal the two normals cancel, so the outgoing normal is used instead.
            if (magnitude < 0.0001f)
            {
                return n1;
            }
            bisector /= magnitude;
            float dot = Vector2.Dot(bisector, n1);
            // Dividing by the half-angle cosine gives the miter length; at a right angle dot ≈
            // 0.707, so the vector grows to about 1.414.
            return bisector / (dot > 0.25f ? dot : 0.25f);
        }

        private static Vector2 Direction(Vector2 from, Vector2 to)
        {
            Vector2 d = to - from;
            float length = d.magnitude;
            // Zero-length segments and NaN return +x instead of dividing by zero.
            if (!(length > 0.00001f))
            {
                return new Vector2(1f, 0f);
            }
            return d / length;
        }

        /// <summary>
        /// The share of a Gaussian at s that lies over [0, length]; about 0.5 at either end of a
        /// long line and about 1 in its middle.
        /// </summary>
        private static float Ends(float s, float length, float sigma)
        {
            return (float)(NormalCdf(s / sigma) - NormalCdf((s - length) / sigma));
        }

        /* Abramowitz and Stegun 7.1.26 approximation of erf. */
        private static double NormalCdf(double x)
        {
            // Maps the normal CDF argument onto erf's; the sign is put back in the return.
            double p = Math.Abs(x) / Math.Sqrt(2d);
            double t = 1d / (1d + 0.3275911d * p);
            double erf = 1d - (((((1.061405429d * t - 1.453152027d) * t + 1.421413741d) * t - 0.284496736d) * t
                + 0.254829592d) * t) * Math.Exp(-p * p);
            return x >= 0d ? 0.5d * (1d + erf) : 0.5d * (1d - erf);
        }

        /// <summary>
        /// Static scratch state shared by every instance and reset on each Shape and populate.
        /// </summary>
        private static readonly UIVertex _template = UIVertex.simpleVert;
        private static readonly List<UIVertex> _verts = new List<UIVertex>(512);
        private static readonly List<int> _indices = new List<int>(1536);
        private static readonly Vector2[] _points = new Vector2[16];
        private static readonly int[] _starts = new int[4];
        private static readonly int[] _counts = new int[4];
        private static readonly bool[] _closed = new bool[4];
        private static int _lines;

        public VisorMenuLineGraphic()
        {
            // Makes Unity build the mesh through OnPopulateMesh(VertexHelper).
            useLegacyMeshGeneration = false;
        }

        internal void SetShape(VisorMenuLineMode mode, VisorMenuRuleEdge edge, float arm, float outset)
        {
            // Exact comparison, so only a real change rebuilds the mesh.
            if (_mode == mode && _edge == edge && _arm == arm && _outset == outset)
            {
                return;
            }

            _mode = mode;
            _edge = edge;
            _arm = arm;
            _outset = outset;
            SetVerticesDirty();
        }

        internal void SetInk(Color32 colour, float level)
        {
            // Incoming alpha is neither compared nor kept.
            if (_colour.r == colour.r && _colour.g == colour.g && _colour.b == colour.b && _level == level)
            {
                return;
            }

            _colour = new Color32(colour.r, colour.g, colour.b, 0xff);
            _level = level;
            SetVerticesDirty();
        }

        void IVisorMenuChrome.Remove()
        {
            CanvasGroupChanged = null;
            // The handler is cleared first so it cannot fire during teardown.
            HairlineContractChrome.DestroyDetached(this);
        }

        public override void OnCanvasGroupChanged()
        {
            base.OnCanvasGroupChanged();
            CanvasGroupChanged?.Invoke();
        }

        public override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = rectTransform.rect;
            float level = !(_level > 0f) ? 0f : _level > 1f ? 1f : _level;
            // A zero-size or NaN rect, or no level, leaves the mesh empty after Clear.
            if (!(rect.width > 0f) || !(rect.height > 0f) || level <= 0f)
            {
                return;
            }

            _verts.Clear();
            _indices.Clear();
            Shape(rect);

            // Bar strokes are BarPx wide and every other mode is 1.6 px; both the dark band's
            // ceiling and the ink width come from that weight.
            float weightPx = _mode == VisorMenuLineMode.Bar ? BarPx : 1.6f;
            float ceiling = VisorFrameEdge.HalfWidth(_mode == VisorMenuLineMode.Bar ? BarPx : 1.6f) * UnitsPerPx;
            float halfWidth = weightPx * UnitsPerPx;

            // Halo sigma, in the same units as the points.
            float silhouette = 3.671842f;
            // The passes run dark band, then halo, then ink, so later triangles in the stream
            // blend over the earlier ones.
            for (int i = 0; i < _lines; i++)
            {
                Band(i, ceiling, VisorFrameEdge.Black, VisorFrameEdge.Alpha(level));
            }
            for (int i = 0; i < _lines; i++)
            {
                Halo(i, halfWidth, silhouette, level);
            }
            for (int i = 0; i < _lines; i++)
            {
                // The ink core uses half of halfWidth at 95% of the level.
                Band(i, halfWidth * 0.5f, _colour, level * 0.95f);
            }

            // The lists are cleared again afterward so the shared buffers hold nothing between
            // populates.
            vh.AddUIVertexStream(_verts, _indices);
            _verts.Clear();
            _indices.Clear();
        }

        private void Shape(Rect r)
        {
            _lines = 0;
            switch (_mode)
            {
                case VisorMenuLineMode.Outline:
                    // A closed loop through the four corners, each pushed out by the outset.
                    Begin(true);
                    Add(r.xMin - _outset, r.yMin - _outset);
                    Add(r.xMin - _outset, r.yMax + _outset);
                    Add(r.xMax + _outset, r.yMax + _outset);
                    Add(r.xMax + _outset, r.yMin - _outset);
                    break;
                case VisorMenuLineMode.Rule:
                    Begin(false);
                    switch (_edge)
                    {
                        case VisorMenuRuleEdge.Top:
                            Add(r.xMin, r.yMax);
                            Add(r.xMax, r.yMax);
                            break;
                        case VisorMenuRuleEdge.Left:
                            Add(r.xMin, r.yMin);
                            Add(r.xMin, r.yMax);
                            break;
                        case VisorMenuRuleEdge.Right:
                            Add(r.xMax, r.yMin);
                            Add(r.xMax, r.yMax);
                            break;
                        // Any edge other than Top, Left or Right draws the bottom edge.
                        default:
                            Add(r.xMin, r.yMin);
                            Add(r.xMax, r.yMin);
                            break;
                    }
                    break;
                case VisorMenuLineMode.Bar:
                    float barInset = 1.5736467f;
                    // A single open line along the bottom, inset on both ends and from the bottom
                    // edge.
                    Begin(false);
                    Add(r.xMin + barInset, r.yMin + barInset);
                    Add(r.xMax - barInset, r.yMin + barInset);
                    break;
                default:
                    /* Four corner marks, pushed out by the outset when focused. */
                    float gip = _mode == VisorMenuLineMode.Focus ? _outset : 0f;
                    float left = r.xMin - gip;
                    float right = r.xMax + gip;
                    float bottom = r.yMin - gip;
                    float top = r.yMax + gip;
                    // Arms are capped at half the side; e.g. an arm of 20 on a 30-wide rect
                    // becomes 15, so the marks can meet but never cross.
                    float xa = Math.Min(_arm, (right - left) * 0.5f);
                    float ya = Math.Min(_arm, (top - bottom) * 0.5f);
                    // The arm signs point each mark inward from its corner.
                    Corner(left, top, xa, -ya);
                    Corner(right, top, -xa, -ya);
                    Corner(right, bottom, -xa, ya);
                    Corner(left, bottom, xa, ya);
                    break;
            }
        }
    }
}
