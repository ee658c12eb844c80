/*
 * Measures, per frame, the Stopwatch ticks spent in eleven numbered sections and the bytes
 * allocated on the calling thread, and logs mean and worst figures through VisorPostFxHost.Info
 * once five seconds of unscaled time have passed. Callers bracket work with Begin/End or
 * BeginAlloc/EndAlloc, where a start value of 0 marks a disabled measurement. Every recording call
 * first runs Roll, which detects a new frame, folds the finished frame's buckets into totals and
 * worst values, and closes the reporting window when it is due.
 */
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace SYVADEX;

// Per-frame CPU cost of each redraw trigger, reported every five seconds while
// pilot lines are on. Observation only: every call returns at once when the
// flag is off.
internal static class VisorFrameCost
{
    /// <summary>
    /// These are indices into Total, Worst and Current; each must stay below Parts, and Report
    /// reads them by these names.
    /// </summary>
    internal const int Rig = 0;
    internal const int Place = 1;
    internal const int Strip = 2;
    internal const int StripMesh = 3;
    internal const int Mesh = 4;
    internal const int HotbarMesh = 5;
    internal const int Scan = 6;
    internal const int Light = 7;
    internal const int Flicker = 8;
    internal const int HairlineScan = 9;
    internal const int Glow = 10;
    private const int Parts = 11;

    private const float WindowSeconds = 5f;
    /// <summary>
    /// This converts Stopwatch ticks to microseconds. At a frequency of 10,000,000 ticks per second
    /// it is 0.1, so 30,000 ticks over 300 frames reports a mean of 10 µs.
    /// </summary>
    private static readonly double MicrosPerTick = 1e6 / Stopwatch.Frequency;
    private static readonly long[] Total = new long[Parts];
    private static readonly long[] Worst = new long[Parts];
    private static readonly long[] Current = new long[Parts];
    private static long _bytesTotal;
    private static long _bytesWorst;
    private static long _bytesCurrent;
    /// <summary>
    /// A value of -1 means no frame has been rolled yet; Roll uses it to open the first window
    /// without crediting any frame time.
    /// </summary>
    private static int _frame = -1;
    private static int _firstFrame;
    private static float _windowStart;
    private static int _rebuiltFrame = -1;
    private static int _rebuiltFrames;
    private static int _scanFrame = -1;
    private static int _scanMarkers;
    private static int _scanFrames;
    private static int _otherFrames;
    private static double _scanMs;
    private static double _otherMs;
    private static float _scanLongest;
    private static float _otherLongest;

    internal static long Begin()
    {
        if (!VisorPostFxHost.PilotLines)
        {
            return 0;
        }

        return Stopwatch.GetTimestamp();
    }

    internal static void End(int part, long start)
    {
        if (start == 0L)
        {
            return;
        }

        // Roll must run before the add, so these ticks land in the current frame's bucket rather
        // than being folded into the frame that ended.
        long ticks = Stopwatch.GetTimestamp() - start;
        Roll();
        Current[part] += ticks;
    }

    internal static long BeginAlloc()
    {
        if (!VisorPostFxHost.PilotLines)
        {
            return 0L;
        }

        return System.GC.GetAllocatedBytesForCurrentThread();
    }

    internal static void EndAlloc(long start)
    {
        if (start == 0L)
        {
            return;
        }

        long bytes = System.GC.GetAllocatedBytesForCurrentThread() - start;
        Roll();
        _bytesCurrent += bytes;
    }

    // The rebuilt-frame count against the reporting period's frame count is the
    // duty cycle behind the strip cost.
    internal static void StripRebuilt()
    {
        if (!VisorPostFxHost.PilotLines)
        {
            return;
        }

        Roll();
        int frame = Time.frameCount;
        // Several rebuilds in one frame count once, so the reported figure is frames, not rebuild
        // calls.
        if (frame == _rebuiltFrame)
        {
            return;
        }

        _rebuiltFrame = frame;
        _rebuiltFrames++;
    }

    // The shown-frame count against the reporting period's frame count is the
    // scan band's duty cycle, and the marker count its reach.
    internal static void ScanShown(int markers)
    {
        if (!VisorPostFxHost.PilotLines)
        {
            return;
        }

        Roll();
        _scanFrame = Time.frameCount;
        // This keeps the largest marker count seen in the window rather than a sum, and the count
        // resets at each report.
        if (markers > _scanMarkers)
        {
            _scanMarkers = markers;
        }
    }

    private static void Roll()
    {
        // Frame boundaries are noticed only when some recording call runs. A frame with no calls
        // adds nothing to the totals, though it still counts in the frame span that Report divides
        // by.
        int frame = Time.frameCount;
        if (frame == _frame)
        {
            return;
        }

        for (int i = 0; i < Parts; i++)
        {
            Total[i] += Current[i];
            if (Current[i] > Worst[i])
            {
                Worst[i] = Current[i];
            }

            Current[i] = 0L;
        }

        _bytesTotal += _bytesCurrent;
        if (_bytesCurrent > _bytesWorst)
        {
            _bytesWorst = _bytesCurrent;
        }

        _bytesCurrent = 0L;

        float now = Time.unscaledTime;
        if (_frame < 0)
        {
            _firstFrame = frame;
            _windowStart = now;
            _frame = frame;
            return;
        }

        // This delta is read on the first call of a new frame, so it covers the frame just
        // finished. It is credited to scan or other by whether ScanShown ran in that earlier
        // frame.
        float deltaMs = Time.unscaledDeltaTime * 1000f;
        if (_scanFrame == _frame)
        {
            _scanFrames++;
            _scanMs += deltaMs;
            if (deltaMs > _scanLongest)
            {
                _scanLongest = deltaMs;
            }
        }
        else
        {
            _otherFrames++;
            _otherMs += deltaMs;
            if (deltaMs > _otherLongest)
            {
                _otherLongest = deltaMs;
            }
        }

        if (now - _windowStart >= WindowSeconds)
        {
            // The frame count spans _firstFrame to the frame that just ended, inclusive: a first
            // frame of 100 and a last of 399 give 300. The new frame then opens the next window,
            // since its own bucket was already cleared above.
            Report(_frame - _firstFrame + 1);
            for (int i = 0; i < Parts; i++)
            {
                Total[i] = 0L;
                Worst[i] = 0L;
            }

            _bytesTotal = 0L;
            _bytesWorst = 0L;
            _rebuiltFrames = 0;
            _scanFrames = _otherFrames = _scanMarkers = 0;
            _scanMs = _otherMs = 0.0;
            _scanLongest = _otherLongest = 0f;
            _firstFrame = frame;
            _windowStart = now;
        }

        _frame = frame;
    }

    private static void Report(int frames)
    {
        VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
            "frame cost us/frame (5 s, {0} frames): rig mean={1:F1} max={2:F1} | "
            + "place mean={3:F1} max={4:F1} | strip mean={5:F1} max={6:F1} (rebuilt {7} frames) | "
            + "strip mesh mean={8:F1} max={9:F1} | mesh mean={10:F1} max={11:F1} | "
            + "hotbar mesh mean={12:F1} max={13:F1} | scan mean={14:F1} max={15:F1} | "
            + "light mean={16:F1} max={17:F1} | flicker mean={18:F1} max={19:F1} | "
            + "glow mean={20:F1} max={21:F1} | hairline scan mean={22:F1} max={23:F1} "
            + "alloc mean={24:F0} max={25} B | "
            + "scan shown {26} frames, markers max {27} | "
            + "frame ms scan mean={28:F2} max={29:F2} other mean={30:F2} max={31:F2}",
            frames,
            Mean(Rig, frames), Peak(Rig),
            Mean(Place, frames), Peak(Place),
            Mean(Strip, frames), Peak(Strip),
            _rebuiltFrames,
            Mean(StripMesh, frames), Peak(StripMesh),
            Mean(Mesh, frames), Peak(Mesh),
            Mean(HotbarMesh, frames), Peak(HotbarMesh),
            Mean(Scan, frames), Peak(Scan),
            Mean(Light, frames), Peak(Light),
            Mean(Flicker, frames), Peak(Flicker),
            Mean(Glow, frames), Peak(Glow),
            Mean(HairlineScan, frames), Peak(HairlineScan),
            (double)_bytesTotal / frames, _bytesWorst,
            _scanFrames, _scanMarkers,
            _scanFrames > 0 ? _scanMs / _scanFrames : 0.0, _scanLongest,
            _otherFrames > 0 ? _otherMs / _otherFrames : 0.0, _otherLongest));
    }

    private static double Mean(int part, int frames)
    {
        // The mean divides by every frame in the window, including frames where the section did
        // not run, so it is an amortised per-frame cost.
        return Total[part] * MicrosPerTick / frames;
    }

    private static double Peak(int part)
    {
        // This returns the section's worst single-frame total, converted to microseconds.
        return Worst[part] * MicrosPerTick;
    }
}
