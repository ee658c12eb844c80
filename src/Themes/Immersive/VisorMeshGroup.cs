namespace SYVADEX.Themes.Immersive
{
    // the shared lifecycle of a shown mesh insignia: two streams over their parts' bands, one for
    // the edge, glow and halo bands and one for the ink, placed together, with the fill value
    // settled by whole cuts, so the streams are repainted only when the value crosses one.

    // Place, SetValue, SetLevel, SetGlow, SetInk and Reshape report whether anything changed, and
    // bump Version when it did.
    internal sealed class VisorMeshGroup
    {
        private readonly float[] _cuts;
        private readonly VisorMeshPart[] _parts;
        private readonly float[] _levels;
        // the reshape each part currently holds, so a matching reshape skips its rebuild
        private readonly System.ValueTuple<VisorMeshAxis, float, float, float, float>[] _shapes;
        private float _offsetX;
        private float _offsetY;
        private float _shear;
        private float _scale = 1f;

        internal VisorMeshGroup(params VisorMeshPart[] parts)
        {
            // Edge, glow and halo all sit in Under, in that order; Light holds only the ink.
            Under = new VisorMeshStream(parts, VisorMeshPart.EdgeBand, VisorMeshPart.GlowBand, VisorMeshPart.HaloBand);
            Light = new VisorMeshStream(parts, VisorMeshPart.InkBand);
            _cuts = CutsOf(parts);
            _parts = parts;
            _levels = new float[parts.Length];
            _shapes = new System.ValueTuple<VisorMeshAxis, float, float, float, float>[parts.Length];
            for (int p = 0; p < parts.Length; p++)
            {
                _levels[p] = parts[p].Level;
                // The starting shape matches a reshape with no shift or stretch at the default cut
                // and hold, so one returns false.
                _shapes[p] = (VisorMeshAxis.X, 0f, 0f, parts[p].CentreX, parts[p].CentreX);
            }
            // Both streams are mapped at offset zero and scale 1, so positions exist before the
            // first Place.
            Under.Map(_offsetX, _offsetY, _shear, _scale, -1);
            Light.Map(_offsetX, _offsetY, _shear, _scale, -1);
            // At zero every fill vertex is hidden and every rest vertex with a place of zero or
            // more shows, which Cut 0 stands for.
            Under.Show(0f);
            Light.Show(0f);
            // Version starts at 1, so a reader holding 0 sees a change at once.
            Version = 1;
        }

        internal VisorMeshStream Under { get; }
        internal VisorMeshStream Light { get; }
        internal int Cut { get; private set; }
        internal int Version { get; private set; }

        internal bool Place(float offsetX, float offsetY, float shear, float scale = 1f)
        {
            // Exact comparison: any change in placement remaps every vertex.
            if (offsetX == _offsetX && offsetY == _offsetY && shear == _shear && scale == _scale)
                return false;
            _offsetX = offsetX;
            _offsetY = offsetY;
            _shear = shear;
            _scale = scale;
            Under.Map(offsetX, offsetY, shear, scale);
            Light.Map(offsetX, offsetY, shear, scale);
            Version++;
            return true;
        }

        internal bool SetValue(float value)
        {
            // Clamped to 0..1; NaN becomes 0.
            value = value > 0f ? (value > 1f ? 1f : value) : 0f;
            int next = CutOf(value);
            // A fill vertex's visibility changes only when the value meets or passes a cut, so
            // moves within the same gap leave the colours as they are.
            if (next == Cut)
                return false;
            Cut = next;
            Under.Show(value);
            Light.Show(value);
            Version++;
            return true;
        }

        internal bool SetLevel(int part, float level)
        {
            // Negative and NaN levels become zero.
            level = level > 0f ? level : 0f;
            if (level == _levels[part])
                return false;
            _levels[part] = level;
            VisorMeshPart chosen = _parts[part];
            // Ink scales against the level the part was built at; Level is never zero, and a level
            // of zero hides the ink.
            float ink = level / chosen.Level;
            // the lit edge follows the frame edge's strength for the level, relative to the
            // strength the part was built at
            float edge = level == chosen.Level ? 1f : VisorFrameEdge.Strength(level) / chosen.EdgeStrength;
            Under.SetLevel(part, ink, edge);
            Light.SetLevel(part, ink, edge);
            Version++;
            return true;
        }

        internal bool SetGlow(float factor, float cap)
        {
            // Glow lives only in Under; a change with no glow indices is stored but leaves Version
            // alone.
            if (!Under.SetGlow(factor, cap) || Under.GlowTo == Under.GlowFrom)
                return false;
            Version++;
            return true;
        }

        internal bool SetInk(int part, System.Nullable<UnityEngine.Color32> ink)
        {
            // No ink means untinted; the default colour is then ignored.
            UnityEngine.Color32 value = ink.GetValueOrDefault();
            // The non-short-circuit or makes both streams repaint even when the first reports a
            // change.
            bool changed = Under.SetInk(part, ink.HasValue, value) | Light.SetInk(part, ink.HasValue, value);
            if (!changed)
                return false;
            Version++;
            return true;
        }

        // shifts and stretches one part along an axis; the cut defaults to the part's centre on
        // that axis, and the hold to the cut.
        internal bool Reshape(int part, float shift, float stretch,
            VisorMeshAxis axis = VisorMeshAxis.X, float cut = float.NaN, float hold = float.NaN)
        {
            VisorMeshPart chosen = _parts[part];
            if (float.IsNaN(cut))
                cut = axis == VisorMeshAxis.X ? chosen.CentreX : chosen.CentreY;
            if (float.IsNaN(hold))
                hold = cut;
            System.ValueTuple<VisorMeshAxis, float, float, float, float> shape = (axis, shift, stretch, cut, hold);
            System.ValueTuple<VisorMeshAxis, float, float, float, float> last = _shapes[part];
            if (shape.Item1 == last.Item1 && shape.Item2 == last.Item2 && shape.Item3 == last.Item3
                && shape.Item4 == last.Item4 && shape.Item5 == last.Item5)
                return false;
            _shapes[part] = shape;
            Under.Reshape(part, axis, shift, stretch, cut, hold);
            Light.Reshape(part, axis, shift, stretch, cut, hold);
            // Only this part is remapped, with the current placement.
            Under.Map(_offsetX, _offsetY, _shear, _scale, part);
            Light.Map(_offsetX, _offsetY, _shear, _scale, part);
            Version++;
            return true;
        }

        // an even number for a value exactly on a cut, an odd one for a value between cuts, and
        // zero for no value or no cuts
        private int CutOf(float value)
        {
            if (_cuts.Length == 0 || !(value > 0f))
                return 0;
            // BinarySearch gives the index of an exact match, or the complement of the insertion
            // point; with cuts 0.25 and 0.5, 0.1 gives 1, 0.25 gives 2, 0.3 gives 3 and 0.7 gives
            // 5.
            int low = System.Array.BinarySearch(_cuts, value);
            return low < 0 ? 2 * ~low + 1 : 2 * low + 2;
        }

        // the distinct fill positions of every filling part, sorted
        private static float[] CutsOf(VisorMeshPart[] parts)
        {
            var values = new System.Collections.Generic.List<float>();
            foreach (VisorMeshPart part in parts)
                if (part.Fill != VisorMeshFill.None)
                    for (int v = 0; v < part.Channel1.Length; v++)
                        values.Add(part.Channel1[v].x);
            values.Sort();
            int count = 0;
            for (int i = 0; i < values.Count; i++)
                if (count == 0 || values[i] != values[count - 1])
                    values[count++] = values[i];
            values.RemoveRange(count, values.Count - count);
            return values.ToArray();
        }
    }
}
