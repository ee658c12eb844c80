using System;

namespace SYVADEX;

/// <summary>
/// What the paint pass writes per decal texel: thickness, age, bead mask, and share.
/// </summary>
internal struct VisorBloodTexel
{
    internal float Thickness;
    internal float Age;
    internal float Bead;
    internal float Share;

    /// <summary>Builds one texel from its four stored fields.</summary>
    internal VisorBloodTexel(float thickness, float age, float bead, float share)
    {
        Thickness = thickness;
        Age = age;
        Bead = bead;
        Share = share;
    }

    /// <summary>Nothing drawn: zero thickness, age 99, no bead, no share.</summary>
    internal static VisorBloodTexel Cleared => new VisorBloodTexel(0f, 99f, 0f, 0f);
}

/// <summary>
/// The six runtime blood maps in stable index order and their embedded start
/// tables, flat (u, v, weight) triples per map in authored order.
/// </summary>
internal static class VisorBloodMaps
{
    /// <summary>
    /// Starts and BloodMaps must both hold exactly this many entries, in this index order.
    /// </summary>
    internal const int Count = 6;

    internal const int Impact1 = 0;
    internal const int Impact2 = 1;
    internal const int ImpactHeavy = 2;
    internal const int SprayFine = 3;
    internal const int SprayMixed = 4;
    internal const int SprayHeavy = 5;

    /// <summary>The bundle address of a blood map.</summary>
    internal static string Address(int map)
    {
        // No range check; map must be 0 to 5.
        return VisorAssetAddresses.BloodMaps[map];
    }

    /// <summary>The number of starts a map holds; zero for an unknown map.</summary>
    internal static int StartCount(int map)
    {
        if (map < 0 || map >= Count)
        {
            return 0;
        }
        // Each start is three floats, so a table's length must stay a multiple of 3. SprayFine's
        // table is empty, so it has zero starts.
        return Starts[map].Length / 3;
    }

    /// <summary>One start of <see cref="StartCount"/>: its (u, v) position and weight.</summary>
    internal static void Start(int map, int index, out float u, out float v, out float weight)
    {
        // No bounds checks: map must be 0 to 5 and index below StartCount(map).
        float[] table = Starts[map];
        u = table[index * 3];
        v = table[index * 3 + 1];
        weight = table[index * 3 + 2];
    }

    /// <summary>The start at descending-weight rank `rank`, ties in authored order.</summary>
    internal static int StartByWeight(int map, int rank)
    {
        // Same preconditions as Start, with rank below StartCount(map).
        return ByWeight[map][rank];
    }

    /// <summary>
    /// A start's position after rotating it about the map centre, scaling it, and
    /// offsetting it to (x, y).
    /// </summary>
    internal static void StartPosition(int map, int index, float x, float y, float scale, float rotation,
        out float startX, out float startY, out float weight)
    {
        Start(map, index, out float u, out float v, out weight);
        float cx = u - 0.5f;
        float cy = v - 0.5f;
        // Rotation is in radians. Example: start (0.419, 0.223) at scale 2 and origin (0, 0) lands
        // at (-0.162, -0.554) unrotated, and at (0.554, -0.162) rotated by π/2.
        float cos = (float)Math.Cos(rotation);
        float sin = (float)Math.Sin(rotation);
        startX = x + (cos * cx - sin * cy) * scale;
        startY = y + (sin * cx + cos * cy) * scale;
    }

    /// <summary>Stable start order by descending weight, deterministic on ties.</summary>
    private static int[][] BuildByWeight()
    {
        int[][] maps = new int[Count][];
        for (int map = 0; map < Count; map++)
        {
            float[] table = Starts[map];
            int count = table.Length / 3;
            int[] order = new int[count];
            for (int i = 0; i < count; i++)
            {
                int slot = i;
                // Insertion sort with a strict `<`, so equal weights never swap and keep authored
                // order. SprayHeavy sorts as 0, 1, 2, 4, 3, 6, 7, 5.
                while (slot > 0 && table[order[slot - 1] * 3 + 2] < table[i * 3 + 2])
                {
                    order[slot] = order[slot - 1];
                    slot--;
                }
                order[slot] = i;
            }
            maps[map] = order;
        }
        return maps;
    }

    /// <summary>
    /// Must stay above ByWeight: static initializers run in text order, and BuildByWeight reads
    /// this table.
    /// </summary>
    private static readonly float[][] Starts =
    {
        new float[] { 0.445f, 0.391f, 0.84f, 0.579f, 0.403f, 0.66f },
        new float[] { 0.528f, 0.414f, 0.76f, 0.429f, 0.425f, 0.83f },
        new float[]
        {
            0.384f, 0.29f, 0.83f,
            0.431f, 0.267f, 0.95f,
            0.491f, 0.294f, 0.92f,
            0.573f, 0.258f, 0.98f,
            0.645f, 0.305f, 0.57f,
            0.573f, 0.262f, 0.49f,
            0.431f, 0.271f, 0.48f
        },
        Array.Empty<float>(),
        new float[] { 0.419f, 0.223f, 1f },
        new float[]
        {
            0.192f, 0.477f, 1f,
            0.571f, 0.370f, 1f,
            0.551f, 0.426f, 1f,
            0.316f, 0.668f, 0.88f,
            0.708f, 0.276f, 0.90f,
            0.429f, 0.592f, 0.64f,
            0.845f, 0.270f, 0.88f,
            0.358f, 0.731f, 0.69f
        }
    };

    /// <summary>Start indexes of <see cref="Starts"/> by descending weight, ties in authored order.</summary>
    private static readonly int[][] ByWeight = BuildByWeight();
}
