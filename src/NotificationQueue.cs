using System;

namespace SYVADEX;

/// <summary>
/// Bounded record store for the three HUD lanes. Each lane retains up to 16
/// unexpired records but exposes only 3 visible cards: higher tiers are selected first,
/// then the newest entry wins. When a lane is full, the lowest-priority record is evicted
/// unless the new record ranks below it. Entries are recycled and arrays reused.
/// </summary>
internal sealed class NotificationQueue
{
    public const int VisiblePerLane = 3;
    public const int MaxAlivePerLane = 16;
    public const float DedupeWindow = 2f;
    public const int LaneCount = 3;

    private readonly NotificationDurations _durations;
    private readonly Func<float> _clock;
    private readonly LaneState[] _lanes = new LaneState[LaneCount];
    private long _sequence;

    /// <summary>Incremented whenever lane contents change.</summary>
    public int Version { get; private set; }

    public NotificationQueue(NotificationDurations durations, Func<float> clock)
    {
        _durations = durations;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        for (var i = 0; i < LaneCount; i++)
        {
            // Lanes are indexed by enum value, so NotificationLane values must be 0 through
            // LaneCount - 1.
            _lanes[i] = new LaneState((NotificationLane)i);
        }
    }

    public float Now => _clock();

    public void Post(NotificationLane lane, NotificationTier tier, string header, string body)
    {
        var now = Now;
        var state = _lanes[(int)lane];
        // Expire first, so an expired record is never revived by a dedupe match and its slot is
        // free before the capacity check in Add.
        Expire(state, now);
        for (var i = 0; i < state.Count; i++)
        {
            var entry = state.Entries[i];
            // Only a record last posted within DedupeWindow seconds absorbs an identical header
            // and body. Refresh does not bump Version.
            if (now - entry.LastPostAt <= DedupeWindow
                && string.Equals(header, entry.Header, StringComparison.Ordinal)
                && string.Equals(body, entry.Body, StringComparison.Ordinal))
            {
                entry.Refresh(now);
                return;
            }
        }

        Add(state, tier, header, body, raw: null, now);
    }

    /// <summary>
    /// Stateful Status post, Danger tier. An identical message refreshes its record's
    /// lifetime. A message with the same headline (text before the first newline) inside
    /// the dedupe window replaces that record's body. Otherwise a new record is added,
    /// split at the first newline into header and body.
    /// </summary>
    public void PostStatus(string raw)
    {
        var now = Now;
        var state = _lanes[(int)NotificationLane.Status];
        Expire(state, now);
        // An exact raw match has no time window and must be checked before the headline pass, so a
        // repeated message refreshes without counting as a body change.
        for (var i = 0; i < state.Count; i++)
        {
            var entry = state.Entries[i];
            if (string.Equals(raw, entry.Raw, StringComparison.Ordinal))
            {
                entry.Refresh(now);
                return;
            }
        }

        // Example: "Low oxygen\n\nLevel 12%" gives a headline length of 10, header "Low oxygen"
        // and body "Level 12%". A null raw gives length 0 and matches only a null header.
        var newline = raw == null ? -1 : raw.IndexOf('\n');
        var headlineLength = newline < 0 ? (raw?.Length ?? 0) : newline;

        for (var i = 0; i < state.Count; i++)
        {
            var entry = state.Entries[i];
            if (now - entry.LastPostAt <= DedupeWindow && SameHeadline(entry.Header, raw, headlineLength))
            {
                // The raw text is passed along, so a later identical post takes the exact-match
                // path above.
                entry.ReplaceStatusBody(StatusBody(raw, headlineLength), raw);
                entry.Refresh(now);
                // The body changed, so renderers must redraw. Ranking is unaffected, so Dirty
                // stays unset.
                Version++;
                return;
            }
        }

        // Without a newline the whole raw string, possibly null, is the header, so Substring is
        // never called on null.
        var header = newline < 0 ? raw : raw.Substring(0, headlineLength);
        Add(state, NotificationTier.Danger, header, StatusBody(raw, headlineLength), raw, now);
    }

    /// <summary>Advances clocks, retires expired records. True when anything changed.</summary>
    public bool Tick()
    {
        var now = Now;
        var changed = false;
        for (var i = 0; i < LaneCount; i++)
        {
            changed |= Expire(_lanes[i], now);
        }

        return changed;
    }

    public void Clear()
    {
        for (var i = 0; i < LaneCount; i++)
        {
            ReleaseLane(_lanes[i]);
        }

        // Clear bumps Version even when every lane was already empty. ClearLane does not.
        Version++;
    }

    /// <summary>Discards one lane's records without touching the other two lanes.</summary>
    public void ClearLane(NotificationLane lane)
    {
        if (ReleaseLane(_lanes[(int)lane]))
        {
            Version++;
        }
    }

    /// <summary>Alive (not yet expired) record count for a lane.</summary>
    public int AliveCount(NotificationLane lane) => _lanes[(int)lane].Count;

    /// <summary>Number of selected lane records, at most three.</summary>
    public int VisibleCount(NotificationLane lane)
    {
        var state = _lanes[(int)lane];
        // Selection is recomputed only after a change set Dirty.
        SelectVisible(state);
        return state.VisibleCount;
    }

    public NotificationEntry GetVisible(NotificationLane lane, int index)
    {
        var state = _lanes[(int)lane];
        SelectVisible(state);
        return index < 0 || index >= state.VisibleCount
            ? throw new ArgumentOutOfRangeException(nameof(index))
            : state.Entries[state.Visible[index]];
    }

    /// <summary>Alive records beyond the visible three — the "+N" readout.</summary>
    public int Overflow(NotificationLane lane)
    {
        var state = _lanes[(int)lane];
        SelectVisible(state);
        return state.Count - state.VisibleCount;
    }

    private void Add(LaneState state, NotificationTier tier, string header, string body, string raw, float now)
    {
        if (state.Count == MaxAlivePerLane)
        {
            var evict = 0;
            for (var i = 1; i < state.Count; i++)
            {
                if (HigherPriority(state.Entries[evict], state.Entries[i]))
                {
                    evict = i;
                }
            }

            var oldest = state.Entries[evict];
            // The victim is the lowest-ranked record: lowest tier, then oldest. A new record is
            // dropped if its tier is below the victim's, or if it has the same tier but is older,
            // which only happens if the clock went backwards.
            if (tier < oldest.Tier || (tier == oldest.Tier && now < oldest.CreatedAt))
            {
                return;
            }

            RemoveAt(state, evict);
        }

        // Entries[Count] is always a preallocated, recycled object. The sequence number breaks
        // ties between records created at the same clock reading.
        state.Entries[state.Count++].Initialize(
            tier, header, body, raw, now, _durations.For(tier), ++_sequence);
        state.Dirty = true;
        Version++;
    }

    private bool Expire(LaneState state, float now)
    {
        var changed = false;
        // Walk backwards because RemoveAt swaps the tail record into the freed slot. Walking from
        // the end means the swapped-in record has already been checked.
        for (var i = state.Count - 1; i >= 0; i--)
        {
            if (now >= state.Entries[i].ExpiresAt)
            {
                RemoveAt(state, i);
                changed = true;
            }
        }

        return changed;
    }

    private static bool ReleaseLane(LaneState state)
    {
        var changed = state.Count > 0;
        for (var i = 0; i < state.Count; i++)
        {
            state.Entries[i].ReleaseText();
        }

        state.Count = 0;
        state.VisibleCount = 0;
        state.Dirty = false;
        return changed;
    }

    /// <summary>
    /// Removes <paramref name="index"/> by swapping the tail record into its slot.
    /// The removed record is kept for reuse with its text released.
    /// </summary>
    private void RemoveAt(LaneState state, int index)
    {
        var removed = state.Entries[index];
        state.Entries[index] = state.Entries[--state.Count];
        // The removed object is parked just past Count, so the next Add reinitializes it instead
        // of allocating a new one.
        state.Entries[state.Count] = removed;
        removed.ReleaseText();
        state.Dirty = true;
        Version++;
    }

    /// <summary>True when the header equals the first <paramref name="length"/> characters of raw; null matches only null.</summary>
    private static bool SameHeadline(string header, string raw, int length)
    {
        if (raw == null)
        {
            return header == null;
        }

        return header != null
            && header.Length == length
            && string.CompareOrdinal(header, 0, raw, 0, length) == 0;
    }

    /// <summary>Everything after the headline's newlines; null when nothing follows.</summary>
    private static string StatusBody(string raw, int headlineLength)
    {
        if (raw == null)
        {
            return null;
        }

        var index = headlineLength;
        // Skips every newline after the headline, so "A\n" and "A\n\n" both have a null body.
        while (index < raw.Length && raw[index] == '\n')
        {
            index++;
        }

        return index == raw.Length ? null : raw.Substring(index);
    }

    private static bool Newer(NotificationEntry left, NotificationEntry right) =>
        left.CreatedAt > right.CreatedAt
        || (left.CreatedAt == right.CreatedAt && left.Sequence > right.Sequence);

    private static bool HigherPriority(NotificationEntry left, NotificationEntry right) =>
        (int)left.Tier > (int)right.Tier
        || (left.Tier == right.Tier && Newer(left, right));

    private static void SelectVisible(LaneState state)
    {
        if (!state.Dirty)
        {
            return;
        }

        var visible = 0;
        // Keeps the top three by priority in Visible. When all three slots are full, the shift
        // drops the lowest.
        for (var entry = 0; entry < state.Count; entry++)
        {
            var position = 0;
            while (position < visible
                && !HigherPriority(state.Entries[entry], state.Entries[state.Visible[position]]))
            {
                position++;
            }

            // Position 3 means this record ranks below all three kept ones.
            if (position == VisiblePerLane)
            {
                continue;
            }

            if (visible < VisiblePerLane)
            {
                visible++;
            }

            for (var shift = visible - 1; shift > position; shift--)
            {
                state.Visible[shift] = state.Visible[shift - 1];
            }

            state.Visible[position] = entry;
        }

        // Display order is newest first; equal creation times fall back to the
        // allocation sequence.
        for (var i = 1; i < visible; i++)
        {
            var entry = state.Visible[i];
            var position = i;
            while (position > 0 && Newer(state.Entries[entry], state.Entries[state.Visible[position - 1]]))
            {
                state.Visible[position] = state.Visible[position - 1];
                position--;
            }

            state.Visible[position] = entry;
        }

        state.VisibleCount = visible;
        state.Dirty = false;
    }

    private sealed class LaneState
    {
        internal readonly NotificationEntry[] Entries = new NotificationEntry[MaxAlivePerLane];
        internal readonly int[] Visible = new int[VisiblePerLane];
        internal int Count;
        internal int VisibleCount;
        internal bool Dirty;

        internal LaneState(NotificationLane lane)
        {
            for (var i = 0; i < Entries.Length; i++)
            {
                Entries[i] = new NotificationEntry(lane);
            }
        }
    }
}
