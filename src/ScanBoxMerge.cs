using System;
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// Same-creature duplicate scan boxes are one result, not two objects.
/// <para>
/// Lanes with the same class and key join when their overlap ratio exceeds
/// <see cref="JoinIou"/> and stay joined while it exceeds <see cref="KeepIou"/>. Each
/// cluster is represented by its lowest-ordered lane, which publishes the union box and
/// its member mask.
/// </para>
/// </summary>
internal sealed class ScanBoxMerge
{
    internal const int Capacity = 16;

    /// <summary>
    /// The overlap ratio above which two matching, unpaired lanes join.
    /// </summary>
    internal const float JoinIou = 0.6f;

    /// <summary>
    /// Hysteresis, below the join so a jitter around the join cannot leave and rejoin
    /// one frame later.
    /// </summary>
    internal const float KeepIou = 0.5f;

    /// <summary>
    /// Bit b of _paired[a] is set while lanes a and b were joined at the last solve; sixteen bits
    /// match Capacity.
    /// </summary>
    private readonly ushort[] _paired = new ushort[Capacity];
    private readonly bool[] _present = new bool[Capacity];
    private readonly Vector2[] _min = new Vector2[Capacity];
    private readonly Vector2[] _max = new Vector2[Capacity];
    private readonly int[] _class = new int[Capacity];
    private readonly string[] _key = new string[Capacity];
    private readonly int[] _order = new int[Capacity];
    private readonly int[] _parent = new int[Capacity];

    // Per-solve state, rebuilt by Begin and Solve.
    private readonly int[] _best = new int[Capacity];
    private readonly int[] _rep = new int[Capacity];
    private readonly int[] _count = new int[Capacity];
    /// <summary>
    /// One row of Capacity entries per representative, starting at rep * Capacity.
    /// </summary>
    private readonly int[] _members = new int[Capacity * Capacity];
    private readonly Vector2[] _unionMin = new Vector2[Capacity];
    private readonly Vector2[] _unionMax = new Vector2[Capacity];

    // Per-lane published state. These survive between solves.
    private readonly ushort[] _mask = new ushort[Capacity];
    private readonly ushort[] _nextMask = new ushort[Capacity];
    private readonly int[] _version = new int[Capacity];
    private readonly bool[] _absorbed = new bool[Capacity];

    internal void Begin()
    {
        for (int slot = 0; slot < Capacity; slot++)
        {
            _present[slot] = false;
            _key[slot] = null;
            // A lane not added this frame keeps representative -1.
            _rep[slot] = -1;
            _count[slot] = 0;
        }
    }

    internal void Add(int slot, Vector2 min, Vector2 max, int classId, string key, int order)
    {
        // The unsigned cast also rejects negative slots.
        if ((uint)slot >= Capacity)
        {
            return;
        }

        _present[slot] = true;
        _min[slot] = min;
        _max[slot] = max;
        _class[slot] = classId;
        _key[slot] = key;
        _order[slot] = order;
    }

    /// <summary>
    /// A lane is returning to the pool: clear its pairings and drop it from every other
    /// lane's pairings.
    /// </summary>
    internal void Forget(int slot)
    {
        if ((uint)slot >= Capacity)
        {
            return;
        }

        _paired[slot] = 0;
        _absorbed[slot] = false;
        ushort ownBit = (ushort)(1 << slot);
        for (int lane = 0; lane < Capacity; lane++)
        {
            // Clears the slot's bit in every lane's pairings, its own included.
            _paired[lane] &= (ushort)~ownBit;
        }
    }

    /// <summary>
    /// Only pairings and absorption are reset; masks and versions keep counting.
    /// </summary>
    internal void Clear()
    {
        Array.Clear(_paired, 0, Capacity);
        Array.Clear(_absorbed, 0, Capacity);
    }

    /// <summary>
    /// Builds the clusters from the current <see cref="Add"/>s, elects a representative
    /// and publishes the union and the member masks.
    /// </summary>
    internal void Solve()
    {
        for (int lane = 0; lane < Capacity; lane++)
        {
            _parent[lane] = lane;
        }

        for (int a = 0; a < Capacity; a++)
        {
            if (!_present[a])
            {
                continue;
            }

            for (int b = a + 1; b < Capacity; b++)
            {
                if (!_present[b])
                {
                    continue;
                }

                // Class and key must match exactly; only the overlap threshold carries
                // hysteresis.
                bool connected = false;
                if (_class[a] == _class[b] &&
                    string.Equals(_key[a], _key[b], StringComparison.Ordinal))
                {
                    float iou = Iou(_min[a], _max[a], _min[b], _max[b]);
                    // With an overlap of 0.55, a pair joined at the last solve stays joined, but a
                    // new pair does not join.
                    connected = (_paired[a] & (1 << b)) != 0 ? iou > KeepIou : iou > JoinIou;
                }

                if (connected)
                {
                    _paired[a] |= (ushort)(1 << b);
                    _paired[b] |= (ushort)(1 << a);
                    // Joining is transitive: if a joins b and b joins c, then a and c share a
                    // cluster even when they do not overlap.
                    Union(a, b);
                }
                else
                {
                    _paired[a] &= (ushort)~(1 << b);
                    _paired[b] &= (ushort)~(1 << a);
                }
            }
        }

        for (int lane = 0; lane < Capacity; lane++)
        {
            _best[lane] = -1;
        }

        for (int lane = 0; lane < Capacity; lane++)
        {
            if (!_present[lane])
            {
                continue;
            }

            int root = Find(lane);
            // Strict less-than, so on equal order the lower slot stays representative.
            if (_best[root] < 0 || _order[lane] < _order[_best[root]])
            {
                _best[root] = lane;
            }
        }

        Array.Clear(_nextMask, 0, Capacity);
        ushort published = 0;
        for (int lane = 0; lane < Capacity; lane++)
        {
            if (!_present[lane])
            {
                continue;
            }

            published |= (ushort)(1 << lane);
            int rep = _best[Find(lane)];
            _rep[lane] = rep;
            _absorbed[lane] = rep != lane;

            // Relies on Begin having zeroed the counts.
            int n = _count[rep]++;
            _members[rep * Capacity + n] = lane;
            _nextMask[rep] |= (ushort)(1 << lane);

            if (n == 0)
            {
                _unionMin[rep] = _min[lane];
                _unionMax[rep] = _max[lane];
            }
            else
            {
                _unionMin[rep] = new Vector2(Math.Min(_unionMin[rep].x, _min[lane].x),
                                             Math.Min(_unionMin[rep].y, _min[lane].y));
                _unionMax[rep] = new Vector2(Math.Max(_unionMax[rep].x, _max[lane].x),
                                             Math.Max(_unionMax[rep].y, _max[lane].y));
            }
        }

        for (int lane = 0; lane < Capacity; lane++)
        {
            // A lane that is gone but whose old mask still holds present lanes stays
            // absorbed.
            if (!_present[lane] && (_mask[lane] & published) != 0)
            {
                _absorbed[lane] = true;
            }

            // The version moves only when the member mask changes, so a caller can rebuild only
            // when it sees a new version.
            if (_nextMask[lane] != _mask[lane])
            {
                _mask[lane] = _nextMask[lane];
                _version[lane]++;
            }
        }
    }

    internal int RepresentativeOf(int slot)
    {
        return (uint)slot < Capacity ? _rep[slot] : -1;
    }

    internal bool Absorbed(int slot)
    {
        return (uint)slot < Capacity && _absorbed[slot];
    }

    internal int MemberCount(int rep)
    {
        return (uint)rep < Capacity ? _count[rep] : 0;
    }

    internal int Member(int rep, int index)
    {
        return (uint)rep < Capacity && (uint)index < (uint)_count[rep]
            ? _members[rep * Capacity + index]
            : -1;
    }

    internal Vector2 UnionMin(int rep)
    {
        return (uint)rep < Capacity ? _unionMin[rep] : default;
    }

    internal Vector2 UnionMax(int rep)
    {
        return (uint)rep < Capacity ? _unionMax[rep] : default;
    }

    /// <summary>
    /// Changes whenever the lane's published member mask changes.
    /// </summary>
    internal int Version(int rep)
    {
        return (uint)rep < Capacity ? _version[rep] : 0;
    }

    /// <summary>
    /// Overlap ratio: intersection over union, in [0, 1].
    /// </summary>
    internal static float Iou(Vector2 minA, Vector2 maxA, Vector2 minB, Vector2 maxB)
    {
        float areaA = (maxA.x - minA.x) * (maxA.y - minA.y);
        float areaB = (maxB.x - minB.x) * (maxB.y - minB.y);
        // The negated test also treats a NaN area as empty.
        if (!(areaA > 0f) || !(areaB > 0f))
        {
            return 0f;
        }

        float overlap = Math.Min(maxA.x, maxB.x) - Math.Max(minA.x, minB.x);
        float depth = Math.Min(maxA.y, maxB.y) - Math.Max(minA.y, minB.y);
        if (!(overlap > 0f) || !(depth > 0f))
        {
            return 0f;
        }

        float intersection = overlap * depth;
        // Two 2x2 boxes offset by 1 in x: intersection 1*2 = 2, union 4 + 4 - 2 = 6, overlap ratio
        // 0.33.
        return intersection / (areaA + areaB - intersection);
    }

    private int Find(int slot)
    {
        while (_parent[slot] != slot)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // finds.
            _parent[slot] = _parent[_parent[slot]];
            slot = _parent[slot];
        }

        return slot;
    }

    private void Union(int a, int b)
    {
        int ra = Find(a);
        int rb = Find(b);
        if (ra != rb)
        {
            _parent[rb] = ra;
        }
    }
}
