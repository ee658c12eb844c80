/*
 * Holds the recorded dip tables for the looping fear sound and the six insanity bursts, and lets a
 * caller pick a burst by how many dips it wants. PickBurst returns an index into Bursts, whose
 * order (1a, 1b, 1c, 2a, 2b, 2c) matches the burst order in HudSounds, so one index selects both
 * the sound and its dip table.
 */
namespace SYVADEX;

// Recorded dip layouts of the fear loop and the insanity bursts.
internal static class HudSoundDips {
    internal const int BurstCount = 6;

    internal static HudSoundDipTable FearLoop => FearLoopTable;

    internal static HudSoundDipTable Burst(int index) => Bursts[index];

    // The burst set whose recorded dip count is nearest [dipCount]. [draw01]
    // picks among sets tied for nearest.
    internal static int PickBurst(int dipCount, float draw01) {
        // The first pass finds the smallest distance between any set's dip count and the request;
        // the dip counts are 4, 2, 4, 2, 3, 3 in Bursts order.
        int nearest = int.MaxValue;
        for (int i = 0; i < Bursts.Length; i++) {
            int off = System.Math.Abs(Bursts[i].Count - dipCount);
            if (off < nearest) {
                nearest = off;
            }
        }

        int tied = 0;
        for (int i = 0; i < Bursts.Length; i++) {
            if (System.Math.Abs(Bursts[i].Count - dipCount) == nearest) {
                tied++;
            }
        }

        // Scales the draw onto the tied sets and clamps it, so a draw of 1 or more picks the last
        // tied set and a negative draw picks the first. Example: dipCount 4 ties indices 0 and 2;
        // draw01 0.5 gives pick 1, so index 2 is returned.
        int pick = (int)(draw01 * tied);
        if (pick < 0) {
            pick = 0;
        } else if (pick >= tied) {
            pick = tied - 1;
        }

        // The third pass walks the tied sets in array order, counting pick down to zero.
        for (int i = 0; i < Bursts.Length; i++) {
            if (System.Math.Abs(Bursts[i].Count - dipCount) == nearest) {
                if (pick == 0) {
                    return i;
                }
                pick--;
            }
        }
        return 0;
    }

    // fear-flicker-loop-1, 24 kHz.
    private static readonly HudSoundDipTable FearLoopTable = new(
        frequency: 24_000,
        samples: 126_240,
        loop: true,
        startCs:
            [10, 26, 62, 114, 160, 250, 283, 302, 484, 500, 517],
        endCs:
            [22, 38, 74, 126, 164, 259, 295, 314, 496, 512, 521],
        level:
            [1.000f, 0.829f, 0.623f, 1.000f, 0.380f, 1.000f,
             0.500f, 0.464f, 0.856f, 0.560f, 0.296f]);

    // The 24 kHz set.
    private static readonly HudSoundDipTable Burst1aTable = new(
        frequency: 24_000, samples: 16_800, loop: false,
        startCs: [3, 13, 31, 47],
        endCs: [7, 17, 43, 58],
        level: [1.000f, 0.250f, 1.000f, 0.829f]);

    private static readonly HudSoundDipTable Burst1bTable = new(
        frequency: 24_000, samples: 16_800, loop: false,
        startCs: [4, 49],
        endCs: [16, 53],
        level: [1.000f, 0.374f]);

    private static readonly HudSoundDipTable Burst1cTable = new(
        frequency: 24_000, samples: 16_800, loop: false,
        startCs: [3, 20, 36, 52],
        endCs: [15, 32, 48, 56],
        level: [0.800f, 0.641f, 1.000f, 0.423f]);

    // The 44.1 kHz set.
    private static readonly HudSoundDipTable Burst2aTable = new(
        frequency: 44_100, samples: 13_671, loop: false,
        startCs: [3, 26],
        endCs: [15, 30],
        level: [0.987f, 0.377f]);

    private static readonly HudSoundDipTable Burst2bTable = new(
        frequency: 44_100, samples: 26_019, loop: false,
        startCs: [3, 20, 42],
        endCs: [15, 32, 47],
        level: [1.000f, 0.999f, 0.377f]);

    private static readonly HudSoundDipTable Burst2cTable = new(
        frequency: 44_100, samples: 16_317, loop: false,
        startCs: [3, 23, 31],
        endCs: [15, 27, 35],
        level: [0.690f, 0.216f, 0.737f]);

    /// <summary>
    /// Order matters: PickBurst and Burst use positions in this array, and they line up with the
    /// insanity-burst files at positions 4 to 9 in HudSounds.
    /// </summary>
    private static readonly HudSoundDipTable[] Bursts = [
        Burst1aTable, Burst1bTable, Burst1cTable,
        Burst2aTable, Burst2bTable, Burst2cTable];
}
