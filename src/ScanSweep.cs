/*
 * Times a sweep wave that reveals scan labels and holds their scrap out of the displayed tally
 * until they are revealed. Arm opens a short window, and Advance or the first Schedule starts the
 * wave. Schedule decides per slot whether to paint now or hold the label until TakeDue returns
 * true at its due time; Cancel, Stop and Clear release held slots. Per-slot arrays record what is
 * held, and Drop keeps the running counts of held slots, held scrap and its value in step.
 */
using System;

namespace SYVADEX;

// <summary>
// Pure arithmetic for the sweep. It is armed first, then paints labels in the order a
// wave crosses them. Scrap is withheld from the running tally while it sits unpainted.
// Frame time is supplied by the caller.
// </summary>
internal sealed class ScanSweep
{
    internal const float ArmWindowSeconds = 0.3f;

    private const float SweepDuration = 0.6f;

    private readonly bool[] _pending;
    private readonly float[] _due;
    private readonly bool[] _pendingScrap;
    private readonly int[] _pendingValue;
    private float _armedAt;
    private bool _armed;
    private float _start;
    private bool _running;

    internal ScanSweep(int slots)
    {
        var count = Math.Max(0, slots);
        _pending = new bool[count];
        _due = new float[count];
        _pendingScrap = new bool[count];
        _pendingValue = new int[count];
    }

    internal int SlotCount
    {
        get { return _pending.Length; }
    }

    internal int PendingCount { get; private set; }

    internal int PendingScrapCount { get; private set; }

    internal int PendingScrapValue { get; private set; }

    internal bool Active
    {
        // Stays true after the wave ends while any slot is still held.
        get { return _armed || _running || PendingCount > 0; }
    }

    internal bool Armed
    {
        get { return _armed; }
    }

    internal void Arm(float now)
    {
        _armed = true;
        _armedAt = now;
        _running = false;
    }

    internal void Advance(float now)
    {
        // Example: armed at 10.0, an Advance at 10.25 waits, and one at 10.31 starts the wave at
        // 10.31.
        if (_armed && now - _armedAt > ArmWindowSeconds)
        {
            Begin(now);
        }
    }

    internal bool IsRunning(float now)
    {
        // _running is not cleared when the duration passes; elapsed time decides.
        return _running && now - _start <= SweepDuration;
    }

    internal float Progress(float now)
    {
        if (!_running)
        {
            return -1f;
        }

        var elapsed = now - _start;
        if (elapsed > SweepDuration)
        {
            return -1f;
        }

        // Example: start 10.0 and now 10.15 give 0.25; times before the start give 0, more than
        // 0.6 s after it give -1.
        return elapsed <= 0f ? 0f : elapsed / SweepDuration;
    }

    // True paints at once. False leaves the label unpainted until TakeDue or Cancel; a
    // later Schedule for the same slot replaces the earlier time.
    internal bool Schedule(int slot, float distance, bool scrap, int value, float now)
    {
        // The unsigned compare also rejects negative slots; out-of-range slots paint at once.
        if ((uint)slot >= (uint)_pending.Length)
        {
            return true;
        }

        // Cancelling first keeps a rescheduled slot from counting twice in the held totals.
        Cancel(slot);
        // A label arriving while armed starts the wave at once, ahead of the arm window.
        if (_armed)
        {
            Begin(now);
        }

        if (!IsRunning(now))
        {
            return true;
        }

        var due = _start + ScanPrefabRules.SweepDelay(distance);
        if (due <= now)
        {
            return true;
        }

        _pending[slot] = true;
        _due[slot] = due;
        PendingCount++;
        if (scrap)
        {
            // Negative scrap values are held as zero, so a hold never raises the tally.
            var amount = Math.Max(0, value);
            _pendingScrap[slot] = true;
            _pendingValue[slot] = amount;
            PendingScrapCount++;
            PendingScrapValue += amount;
        }

        return false;
    }

    internal bool TakeDue(int slot, float now)
    {
        if ((uint)slot >= (uint)_pending.Length || !_pending[slot] || now < _due[slot])
        {
            return false;
        }

        Drop(slot);
        return true;
    }

    internal bool Cancel(int slot)
    {
        if ((uint)slot >= (uint)_pending.Length || !_pending[slot])
        {
            return false;
        }

        Drop(slot);
        return true;
    }

    internal bool Holds(int slot)
    {
        return (uint)slot < (uint)_pending.Length && _pending[slot];
    }

    // Stops the wave; every pending reveal becomes due at once.
    internal void Stop()
    {
        _armed = false;
        _running = false;
        if (PendingCount == 0)
        {
            return;
        }

        for (var i = 0; i < _pending.Length; i++)
        {
            if (_pending[i])
            {
                // Negative infinity makes the next TakeDue for each held slot return true whatever
                // the time.
                _due[i] = float.NegativeInfinity;
            }
        }
    }

    internal void Clear()
    {
        _armed = false;
        _running = false;
        // _due needs no reset, since a slot's due time is read only while it is held.
        Array.Clear(_pending, 0, _pending.Length);
        Array.Clear(_pendingScrap, 0, _pendingScrap.Length);
        Array.Clear(_pendingValue, 0, _pendingValue.Length);
        PendingCount = 0;
        PendingScrapCount = 0;
        PendingScrapValue = 0;
    }

    internal int TallyValue(int vanillaTotal)
    {
        // Example: a stock total of 300 with 120 held shows 180; the result never drops below
        // zero.
        return Math.Max(0, vanillaTotal - PendingScrapValue);
    }

    internal int TallyItems(int countedScrap)
    {
        return Math.Max(0, countedScrap - PendingScrapCount);
    }

    private void Begin(float now)
    {
        _armed = false;
        _start = now;
        _running = true;
    }

    private void Drop(int slot)
    {
        _pending[slot] = false;
        PendingCount--;
        if (!_pendingScrap[slot])
        {
            return;
        }

        PendingScrapCount--;
        PendingScrapValue -= _pendingValue[slot];
        _pendingScrap[slot] = false;
        _pendingValue[slot] = 0;
    }
}
