/*
 * Checks a mesh's data in a fixed order: readability, one colour per vertex, one UV channel 1
 * value per vertex, then each value's band. It returns the first failure as a message. The generic
 * UV type and band selector let callers pass any vector type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SYVADEX.Themes.Shared
{
    // Checks a theme mesh's content; the reason it fails, or null when it is
    // usable.
    internal static class ThemeMeshContent
    {
        internal static string Failure<TUv>(bool readable, int vertexCount, int colourCount, IReadOnlyList<TUv> uv2,
            Func<TUv, float> band)
        {
            if (!readable)
            {
                return "not readable";
            }

            if (colourCount != vertexCount)
            {
                return string.Format("{0} colours for {1} vertices", colourCount, vertexCount);
            }

            // A null uv2 counts as zero values, so it fails unless vertexCount is zero too. A
            // readable mesh with zero vertices and zero colours passes.
            int uvCount = uv2 != null ? uv2.Count : 0;
            if (uvCount != vertexCount)
            {
                return string.Format("{0} UV channel 1 values for {1} vertices", uvCount, vertexCount);
            }

            for (int i = 0; i < uvCount; i++)
            {
                float y = band(uv2[i]);
                // Only bands 0 to 3 are known.
                if (y != 0f && y != 1f && y != 2f && y != 3f)
                {
                    return string.Format("vertex {0} has UV channel 1 y {1}, not a band 0, 1, 2 or 3",
                        i, y.ToString("R", CultureInfo.InvariantCulture));
                }
            }

            return null;
        }
    }
}
