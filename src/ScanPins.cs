using System;

namespace SYVADEX;

// Up to four pinned nodes at once. A new pin reuses the slot already holding
// its node, else a free slot, else the oldest released pin, else the oldest
// pin. Each pin lives PinSeconds and fades out over its last PinFadeSeconds;
// a released pin fades out over a shorter window.
//
// Generic over the node type so it runs with plain objects; the caller
// supplies time.
internal sealed class ScanPins<T>
    where T : class
{
    internal const int Capacity = 4;
    internal const float PinSeconds = 20f;
    internal const float PinFadeSeconds = 2f;
    internal const float PinReleaseFadeSeconds = 0.25f;

    private readonly T[] _nodes = new T[Capacity];
    private readonly bool[] _active = new bool[Capacity];
    private readonly bool[] _released = new bool[Capacity];
    private readonly float[] _pinnedAt = new float[Capacity];
    private readonly float[] _endAt = new float[Capacity];
    private readonly float[] _fade = new float[Capacity];

    // Pins node, preferring a slot already holding that node so a repeated
    // pin refreshes it. Returns the chosen slot, -1 for a null node.
    internal int Add(T node, float now)
    {
        if (node == null)
        {
            return -1;
        }
        // Refreshing in place keeps one node from holding two slots.
        int slot = IndexOf(node);
        if (slot < 0)
        {
            slot = FreeSlot();
        }
        if (slot < 0)
        {
            slot = OldestReleasedSlot();
        }
        if (slot < 0)
        {
            // Reached only when every slot is active, so this compares live pins only.
            slot = OldestSlot();
        }
        _nodes[slot] = node;
        _active[slot] = true;
        _released[slot] = false;
        _pinnedAt[slot] = now;
        _endAt[slot] = now + PinSeconds;
        // A fresh pin pinned at 10 ends at 30, with alpha 1 until 28, 0.5 at 29 and 0 at 30.
        _fade[slot] = PinFadeSeconds;
        return slot;
    }

    internal bool Active(int slot) => InRange(slot) && _active[slot];

    internal T Node(int slot) => Active(slot) ? _nodes[slot] : null;

    internal bool Released(int slot) => Active(slot) && _released[slot];

    // Slot holding the node, -1 when none does (identity compare).
    internal int IndexOf(T node)
    {
        if (node == null)
        {
            return -1;
        }
        for (int i = 0; i < Capacity; i++)
        {
            if (_active[i] && ReferenceEquals(_nodes[i], node))
            {
                return i;
            }
        }
        return -1;
    }

    // Pin still alive on the timeline.
    internal bool Live(int slot, float now)
    {
        return Active(slot) && now < _endAt[slot];
    }

    // Current pin alpha: 1 through the steady part of life, ramping to 0 over
    // the fade window. Released pins use the shortened fade window.
    internal float Alpha(int slot, float now)
    {
        if (!Active(slot))
        {
            return 0f;
        }
        // Past _endAt the ratio goes negative and reads 0. An expired slot stays Active and keeps
        // its slot until Remove.
        return Clamp01((_endAt[slot] - now) / _fade[slot]);
    }

    // Pin-key release. Released pins fade out on a shorter window, starting
    // from their current alpha, and keep their original pin time.
    internal void Release(int slot, float now)
    {
        // The flag keeps the first release. A second release would shorten the fade again from the
        // already reduced alpha.
        if (!Active(slot) || _released[slot])
        {
            return;
        }
        float alpha = Alpha(slot, now);
        // Scaling the short window by the current alpha keeps the fade continuous. At alpha 0.5
        // the pin ends 0.125 s from now, and Alpha still reads 0.5 at this moment.
        _endAt[slot] = now + PinReleaseFadeSeconds * alpha;
        _fade[slot] = PinReleaseFadeSeconds;
        _released[slot] = true;
    }

    internal void Remove(int slot)
    {
        if (!InRange(slot))
        {
            return;
        }
        _nodes[slot] = null;
        _active[slot] = false;
        // Timings stay as they were. Add rewrites all of them before the slot reads active again.
        _released[slot] = false;
    }

    internal void Clear()
    {
        for (int i = 0; i < Capacity; i++)
        {
            Remove(i);
        }
    }

    private int FreeSlot()
    {
        for (int i = 0; i < Capacity; i++)
        {
            if (!_active[i])
            {
                return i;
            }
        }
        return -1;
    }

    private int OldestReleasedSlot()
    {
        int best = -1;
        for (int i = 0; i < Capacity; i++)
        {
            if (_active[i] && _released[i])
            {
                // Released pins keep their pin time, so this picks the earliest pinned, not the
                // earliest released.
                if (best < 0 || _pinnedAt[i] < _pinnedAt[best])
                {
                    best = i;
                }
            }
        }
        return best;
    }

    private int OldestSlot()
    {
        int best = 0;
        for (int i = 1; i < Capacity; i++)
        {
            if (_pinnedAt[i] < _pinnedAt[best])
            {
                best = i;
            }
        }
        return best;
    }

    private static bool InRange(int slot) => slot >= 0 && slot < Capacity;

    // Clamps to 0..1; NaN returns 0 (the comparison below is false for NaN).
    private static float Clamp01(float value) =>
        value > 0f ? Math.Min(value, 1f) : 0f;
}
