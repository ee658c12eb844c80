namespace SYVADEX;

/// <summary>
/// Set of the creature scan IDs whose stock reveal has already run on this page, so a
/// re-scan cannot retype its bestiary description. Holds at most sixteen entries.
/// </summary>
internal static class ScanBestiary
{
    internal const int Capacity = 16;

    /// <summary>
    /// Static, so one set is shared by every caller until Clear.
    /// </summary>
    private static readonly int[] Discovered = new int[Capacity];
    private static int _count;

    internal static void MarkDiscovered(int creatureScanID)
    {
        // Negative IDs are never stored, and a duplicate is ignored.
        if (creatureScanID < 0 || IsDiscovered(creatureScanID))
        {
            return;
        }

        if (_count == Capacity)
        {
            // Shift out the oldest: a long page can outlast sixteen discoveries, and
            // losing an old plain entry only lets it retype once.
            System.Array.Copy(Discovered, 1, Discovered, 0, Capacity - 1);
            // At 16 entries, indexes 1..15 move down to 0..14 and the count drops to 15, so the
            // new ID lands at index 15.
            _count--;
        }

        Discovered[_count++] = creatureScanID;
    }

    internal static void Clear()
    {
        // Old values stay in the array but are unreachable, since IsDiscovered scans only below
        // _count.
        _count = 0;
    }

    /// <summary>
    /// Whether the creature counts as known: a negative ID or a missing list does, as does
    /// a creature in the scanned-enemy list whose reveal has not run on this page yet.
    /// </summary>
    internal static bool IsKnown(int creatureScanID, System.Collections.Generic.List<int> scannedEnemyIDs)
    {
        return creatureScanID < 0 ||
               scannedEnemyIDs == null ||
               (scannedEnemyIDs.Contains(creatureScanID) &&
                !IsDiscovered(creatureScanID));
    }

    private static bool IsDiscovered(int creatureScanID)
    {
        for (int i = 0; i < _count; i++)
        {
            if (Discovered[i] == creatureScanID)
            {
                return true;
            }
        }

        return false;
    }
}
