/*
 * merges the chosen bands of several parts into one vertex array and one triangle list, laid out
 * band by band and within each band part by part. Reshape rewrites only the shaped coordinates,
 * and X and Y follow only when Map next runs over that part. Show, SetLevel, SetInk and SetGlow
 * repaint colours through Paint, which derives each one afresh from the authored colour.
 */
namespace SYVADEX.Themes.Immersive
{
    internal sealed class VisorMeshStream
    {
        // the vertices of the chosen bands of several parts, laid out once; the fill cut, the
        // levels, the tint and the glow only repaint the colours. a vertex cut away keeps its
        // colour and takes a zero alpha.
        internal readonly int Count;
        /// <summary>
        /// triples of indices into this stream's vertices.
        /// </summary>
        internal readonly int[] Indices;
        internal readonly float[] X;
        internal readonly float[] Y;
        internal readonly UnityEngine.Color32[] Colours;
        // whether any placed vertex is a fill's own: only those move with the drawn fraction, so a
        // stream without one skips repainting on a new value
        internal readonly bool Follows;

        private readonly float[] _localX;
        private readonly float[] _localY;
        // the reshaped coordinates, kept apart from the local ones, so every reshape starts again
        // from the part's own vertices
        private readonly float[] _shapedX;
        private readonly float[] _shapedY;
        private readonly UnityEngine.Color32[] _source;
        /// <summary>
        /// the vertex's position along the fill, taken from the channel's x.
        /// </summary>
        private readonly float[] _place;
        private readonly VisorMeshFill[] _fill;
        private readonly int[] _part;
        private readonly byte[] _band;
        private readonly float[] _inkScale;
        private readonly float[] _edgeScale;
        private readonly bool[] _tinted;
        private readonly UnityEngine.Color32[] _inks;
        /// <summary>
        /// the span of Indices holding the glow band's triangles; both stay zero when the glow band
        /// is not among those chosen.
        /// </summary>
        internal readonly int GlowFrom;
        internal readonly int GlowTo;
        private float _value;
        private float _glow;
        /// <summary>
        /// starts at zero, so the constructor's glow paint leaves the glow band at zero alpha until
        /// SetGlow gives it a cap.
        /// </summary>
        private byte _glowCap;

        // whether the glow band has indices and any visible height
        internal bool GlowShown => GlowTo > GlowFrom && _glow > 0f && _glowCap > 0;

        internal VisorMeshStream(VisorMeshPart[] parts, params int[] bands)
        {
            var x = new System.Collections.Generic.List<float>();
            var y = new System.Collections.Generic.List<float>();
            var colours = new System.Collections.Generic.List<UnityEngine.Color32>();
            var place = new System.Collections.Generic.List<float>();
            var fill = new System.Collections.Generic.List<VisorMeshFill>();
            var part = new System.Collections.Generic.List<int>();
            var band = new System.Collections.Generic.List<byte>();
            var indices = new System.Collections.Generic.List<int>();
            // per part, from its vertex index to the stream's, made on first use; it is shared by
            // every band, so a vertex used by triangles of two bands is added once.
            int[][] maps = new int[parts.Length][];
            foreach (var wanted in bands)
            {
                if (wanted == VisorMeshPart.GlowBand)
                    GlowFrom = indices.Count;
                for (int p = 0; p < parts.Length; p++)
                {
                    VisorMeshPart chosen = parts[p];
                    int[] source = chosen.Triangles;
                    for (int i = 0; i + 2 < source.Length; i += 3)
                    {
                        // a triangle is sorted by the band of its first vertex.
                        if (chosen.BandOf(source[i]) != wanted)
                            continue;
                        int[] map = maps[p] ?? (maps[p] = NewMap(chosen.Positions.Length));
                        for (int k = 0; k < 3; k++)
                        {
                            int v = source[i + k];
                            if (map[v] < 0)
                            {
                                map[v] = x.Count;
                                x.Add(chosen.Positions[v].x);
                                y.Add(-chosen.Positions[v].y);
                                colours.Add(chosen.Colours[v]);
                                place.Add(chosen.Channel1[v].x);
                                fill.Add(chosen.Fill);
                                part.Add(p);
                                // the vertex's own band, which is what Paint goes by.
                                band.Add((byte) chosen.BandOf(v));
                                if (chosen.Fill != VisorMeshFill.None)
                                    Follows = true;
                            }
                            indices.Add(map[v]);
                        }
                    }
                }
                if (wanted == VisorMeshPart.GlowBand)
                    GlowTo = indices.Count;
            }
            Count = x.Count;
            Indices = indices.ToArray();
            X = new float[Count];
            Y = new float[Count];
            Colours = colours.ToArray();
            _localX = x.ToArray();
            _localY = y.ToArray();
            // the shaped copies start equal to the local ones, so Map works before any Reshape.
            _shapedX = x.ToArray();
            _shapedY = y.ToArray();
            // the authored colours stay here untouched, so repeated scaling never compounds.
            _source = colours.ToArray();
            _place = place.ToArray();
            _fill = fill.ToArray();
            _part = part.ToArray();
            _band = band.ToArray();
            _inkScale = new float[parts.Length];
            _edgeScale = new float[parts.Length];
            // a scale of 1 makes Scale hand the alpha back unchanged.
            for (int p = 0; p < parts.Length; p++)
                _inkScale[p] = _edgeScale[p] = 1f;
            _tinted = new bool[parts.Length];
            _inks = new UnityEngine.Color32[parts.Length];
            if (GlowTo > GlowFrom)
                PaintGlow();
        }

        // the shaped vertices scaled, sheared and offset, then carried onto the frame; a part of
        // -1 maps every vertex, any other only that part's
        internal void Map(float offsetX, float offsetY, float shear, float scale, int part = -1)
        {
            for (int v = 0; v < Count; v++)
            {
                if (part >= 0 && _part[v] != part)
                    continue;
                // the shear uses the scaled x: shaped (10, 4) with scale 2, shear 0.5 and offset
                // (100, 50) gives (120, 68) before FramePoint.
                float scaledX = scale * _shapedX[v];
                VisorGlassPoseModel.FramePoint(
                    offsetX + scaledX,
                    offsetY + scale * _shapedY[v] + shear * scaledX,
                    out X[v], out Y[v]);
            }
        }

        // shifts a part's vertices along the axis and stretches those beyond the cut: past `hold`
        // the stretch ramps up, reaching its full size at `cut`
        internal void Reshape(int part, VisorMeshAxis axis, float shift, float stretch, float cut, float hold)
        {
            for (int v = 0; v < Count; v++)
            {
                if (_part[v] != part)
                    continue;
                float x = axis == VisorMeshAxis.X ? _localX[v] : _localY[v];
                // with hold 0, cut 10, shift 1 and stretch 4, x = 5 gives toward 0.5 and point 8;
                // anything past the cut moves the full 5, anything below the hold only the shift.
                float toward = hold == cut ? (x > cut ? 1f : 0f)
                    : System.Math.Max(0f, System.Math.Min(1f, (x - hold) / (cut - hold)));
                float point = x + shift + stretch * toward;
                // the other axis is reset to its local value, so a reshape replaces any earlier
                // one for the part, even along the other axis.
                _shapedX[v] = axis == VisorMeshAxis.X ? point : _localX[v];
                _shapedY[v] = axis == VisorMeshAxis.Y ? point : _localY[v];
            }
        }

        internal void Show(float value)
        {
            _value = value;
            // the value is still kept, because a later repaint from SetLevel or SetInk reads it.
            if (!Follows)
                return;
            for (int v = 0; v < Count; v++)
                if (_fill[v] != VisorMeshFill.None)
                    Paint(v);
        }

        internal void SetLevel(int part, float ink, float edge)
        {
            _inkScale[part] = ink;
            _edgeScale[part] = edge;
            for (int v = 0; v < Count; v++)
                if (_part[v] == part)
                    Paint(v);
        }

        internal bool SetInk(int part, bool tinted, UnityEngine.Color32 ink)
        {
            // only rgb counts, since Paint never takes the ink's alpha.
            UnityEngine.Color32 last = _inks[part];
            if (tinted == _tinted[part] && (!tinted
                || ink.r == last.r && ink.g == last.g && ink.b == last.b))
                return false;
            _tinted[part] = tinted;
            _inks[part] = ink;
            for (int v = 0; v < Count; v++)
                if (_part[v] == part)
                    Paint(v);
            return true;
        }

        // the glow band's alpha is its authored one scaled by the factor and held under the cap
        internal bool SetGlow(float factor, float cap)
        {
            factor = factor > 0f ? factor : 0f;
            // the cap is clamped to zero through one and rounded to a byte: 0.5 gives 128.
            var next = (byte) (System.Math.Min(1f, cap > 0f ? cap : 0f) * 255f + 0.5f);
            if (factor == _glow && next == _glowCap)
                return false;
            _glow = factor;
            _glowCap = next;
            if (GlowTo > GlowFrom)
                PaintGlow();
            return true;
        }

        private void PaintGlow()
        {
            for (int v = 0; v < Count; v++)
                if (_band[v] == VisorMeshPart.GlowBand)
                    Paint(v);
        }

        private void Paint(int i)
        {
            VisorMeshFill fill = _fill[i];
            // at a value exactly on a vertex's place, both the fill and the rest keep it; a fill
            // shows nothing at value zero, even where its place is zero.
            bool keep = fill == VisorMeshFill.Fill ? _value > 0f && _place[i] <= _value
                : fill == VisorMeshFill.Rest ? _place[i] >= _value
                : true;
            int part = _part[i];
            int band = _band[i];
            UnityEngine.Color32 paint = _source[i];
            // the recolour leaves the lit edge its own colour
            if (_tinted[part] && band != VisorMeshPart.EdgeBand)
            {
                UnityEngine.Color32 ink = _inks[part];
                paint.r = ink.r;
                paint.g = ink.g;
                paint.b = ink.b;
            }
            if (!keep)
                paint.a = 0;
            else if (band == VisorMeshPart.GlowBand)
            {
                // the glow scales by the part's ink level times the glow factor, then is held
                // under the cap.
                byte shown = Scale(paint.a, _inkScale[part] * _glow);
                paint.a = shown < _glowCap ? shown : _glowCap;
            }
            else
                paint.a = Scale(paint.a, band == VisorMeshPart.EdgeBand ? _edgeScale[part] : _inkScale[part]);
            Colours[i] = paint;
        }

        private static byte Scale(byte alpha, float factor)
        {
            if (factor == 1f)
                return alpha;
            // rounds to the nearest byte: alpha 200 at 0.5 gives 100.5, so 100.
            float rounded = alpha * factor + 0.5f;
            return rounded < 1f ? (byte) 0 : rounded >= 255f ? (byte) 255 : (byte) rounded;
        }

        private static int[] NewMap(int length)
        {
            // -1 marks a vertex not yet placed in the stream.
            var map = new int[length];
            for (int i = 0; i < length; i++)
                map[i] = -1;
            return map;
        }
    }
}
