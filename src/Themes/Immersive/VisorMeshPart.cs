namespace SYVADEX.Themes.Immersive
{
    // one builder's part, read off its own vertices: where it sits, how bright it is, and which
    // band each vertex belongs to. the colours keep the height their level was built at, so Level
    // and EdgeStrength say what that height was.
    internal sealed class VisorMeshPart
    {
        internal const int EdgeBand = 0;
        internal const int InkBand = 1;
        internal const int HaloBand = 2;
        internal const int GlowBand = 3;

        internal readonly VisorMeshFill Fill;
        internal readonly UnityEngine.Vector3[] Positions;
        internal readonly UnityEngine.Color32[] Colours;
        internal readonly UnityEngine.Vector2[] Channel1;
        internal readonly int[] Triangles;
        internal readonly float Level;
        internal readonly float EdgeStrength;
        internal readonly float CentreX;
        internal readonly float CentreY;

        internal VisorMeshPart(string name, UnityEngine.Vector3[] positions, UnityEngine.Color32[] colours,
            UnityEngine.Vector2[] channel1, int[] triangles)
        {
            Fill = FillOf(name);
            Positions = positions;
            Colours = colours;
            Channel1 = channel1;
            Triangles = triangles;
            int maxHeight = 0;
            int maxEdgeHeight = 0;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            float minInkX = float.MaxValue, maxInkX = float.MinValue;
            float minInkY = float.MaxValue, maxInkY = float.MinValue;
            for (int v = 0; v < positions.Length; v++)
            {
                float x = positions[v].x;
                // Y is flipped so that larger values lie lower, as the frame measures them.
                float y = -positions[v].y;
                // Without colours every height reads zero, so Level and EdgeStrength fall back to
                // 1.
                int alpha = colours == null ? 0 : colours[v].a;
                minX = System.Math.Min(minX, x);
                maxX = System.Math.Max(maxX, x);
                minY = System.Math.Min(minY, y);
                maxY = System.Math.Max(maxY, y);
                // Channel1 needs an entry for every vertex, since the band is read from it.
                int band = BandOf(v);
                if (band == InkBand)
                {
                    minInkX = System.Math.Min(minInkX, x);
                    maxInkX = System.Math.Max(maxInkX, x);
                    minInkY = System.Math.Min(minInkY, y);
                    maxInkY = System.Math.Max(maxInkY, y);
                    maxHeight = System.Math.Max(maxHeight, alpha);
                }
                else if (band == EdgeBand)
                    maxEdgeHeight = System.Math.Max(maxEdgeHeight, alpha);
            }
            // colours keep the height their level was built at, because the painter scales them again
            Level = maxHeight > 0 ? maxHeight / 242.25f : 1f;
            // EdgeStrength is capped at 1, but Level is not: an ink alpha of 255 gives about 1.05.
            EdgeStrength = maxEdgeHeight > 0 ? System.Math.Min(1f, maxEdgeHeight / 183.6f) : 1f;
            // The centre comes from the ink vertices when there are any, otherwise from all
            // vertices, and is 0 with no vertices.
            CentreX = Middle(minInkX, maxInkX, minX, maxX);
            CentreY = Middle(minInkY, maxInkY, minY, maxY);
        }

        private static float Middle(float low, float high, float allLow, float allHigh)
            => low <= high ? (low + high) / 2f : allLow <= allHigh ? (allLow + allHigh) / 2f : 0f;

        // the insignia's builders name their parts `-fill` and `-rest`; names without one of those
        // take no fill. "left-fill-band" names a band within the fill, not a fill of its own
        internal static VisorMeshFill FillOf(string name)
        {
            if (name == null)
                return VisorMeshFill.None;
            // Case-sensitive suffix test; "left-fill-band" ends in "-band" and takes no fill.
            if (name.EndsWith("-fill", System.StringComparison.Ordinal))
                return VisorMeshFill.Fill;
            if (name.EndsWith("-rest", System.StringComparison.Ordinal))
                return VisorMeshFill.Rest;
            return VisorMeshFill.None;
        }

        // the channel's y word names the vertex's band in whole numbers, so it is read by rounding
        internal int BandOf(int vertex) => (int) System.Math.Round(Channel1[vertex].y);
    }
}
