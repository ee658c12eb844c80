namespace SYVADEX;

// Immutable description of one recorded HUD sound and its dips, timed in
// centiseconds from the start of the clip.
internal sealed class HudSoundDipTable {
    private readonly int[] _startCs;
    private readonly int[] _endCs;
    private readonly float[] _level;

    /// <summary>
    /// The three arrays are kept as passed, not copied. levels and endCs must be at least as long
    /// as startCs, which alone sets Count.
    /// </summary>
    internal HudSoundDipTable(
        int frequency, int samples, bool loop,
        int[] startCs, int[] endCs, float[] level) {
        Frequency = frequency;
        Samples = samples;
        Loop = loop;
        _startCs = startCs;
        _endCs = endCs;
        _level = level;
    }

    internal int Frequency { get; }
    internal int Samples { get; }
    internal bool Loop { get; }
    internal int Count => _startCs.Length;

    internal int StartCs(int i) => _startCs[i];
    internal int EndCs(int i) => _endCs[i];
    internal float Level(int i) => _level[i];

    // Level of the dip covering the given sample position, or -1 outside
    // every dip. A looping table wraps the position; a one-shot table ends
    // after its last sample.
    internal float LevelAt(int samples) {
        if (samples < 0) {
            return -1f;
        }

        if (Loop) {
            // A looping table needs Samples above zero or this modulo throws.
            samples %= Samples;
        } else if (samples >= Samples) {
            return -1f;
        }

        // Widened to long so samples * 100 cannot overflow int. It truncates, so at 24 kHz samples
        // 12,000 and 12,239 both give 50 cs.
        int cs = (int)((long)samples * 100 / Frequency);
        for (int i = 0; i < _startCs.Length; i++) {
            // Each dip is half-open [start, end), and the first matching dip wins.
            if (cs >= _startCs[i] && cs < _endCs[i]) {
                return _level[i];
            }
        }
        return -1f;
    }
}
