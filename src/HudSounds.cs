/*
 * Maps each HudSound value to its file name in Audio and its playback volume through two parallel
 * arrays indexed by the enum's integer value, and converts small per-group indices into HudSound
 * values.
 */
namespace SYVADEX;

// Every cue the HUD plays, in Audio/, indexed by HudSound. The set is fixed
// and small, so the enum is the catalogue.
internal static class HudSounds {
    internal const int Count = 25;
    internal const int HitCount = 3;
    internal const int ContractTickCount = 13;

    private const float HitVolume = 0.0621f;
    private const float Burst1Volume = 0.343f;
    private const float Burst2Volume = 0.33f;
    private const float TickVolume = 0.17f;

    internal static string File(HudSound sound) => Files[(int)sound];

    internal static float Volume(HudSound sound) => Volumes[(int)sound];

    /// <summary>
    /// Hit, Burst and ContractTick add a group offset to the index: hits start at 0, bursts at 4
    /// and contract ticks at 10, matching the Files order. For example, Burst(2) is
    /// insanity-burst-1c and ContractTick(12) is contract-tick-13. No range check is made here.
    /// </summary>
    internal static HudSound Hit(int index) => (HudSound)(0 + index);
    internal static HudSound Burst(int index) => (HudSound)(4 + index);
    internal static HudSound ContractTick(int index) => (HudSound)(10 + index);

    private static readonly string[] Files = [
        "hit-flicker-1.wav",
        "hit-flicker-2.wav",
        "hit-flicker-3.wav",
        "fear-flicker-loop-1.wav",
        "insanity-burst-1a.wav",
        "insanity-burst-1b.wav",
        "insanity-burst-1c.wav",
        "insanity-burst-2a.wav",
        "insanity-burst-2b.wav",
        "insanity-burst-2c.wav",
        "contract-tick-01.wav",
        "contract-tick-02.wav",
        "contract-tick-03.wav",
        "contract-tick-04.wav",
        "contract-tick-05.wav",
        "contract-tick-06.wav",
        "contract-tick-07.wav",
        "contract-tick-08.wav",
        "contract-tick-09.wav",
        "contract-tick-10.wav",
        "contract-tick-11.wav",
        "contract-tick-12.wav",
        "contract-tick-13.wav",
        "moon-card-type-1.wav",
        "death-screen-cue-1.ogg",
    ];

    /// <summary>
    /// Kept in the same order as Files; the fear loop at position 3 plays at 0.343.
    /// </summary>
    private static readonly float[] Volumes = [
        0.0621f, 0.0621f, 0.0621f,
        0.343f, 0.343f, 0.343f,
        0.343f, 0.33f, 0.33f, 0.33f,
        0.17f, 0.17f, 0.17f, 0.17f, 0.17f,
        0.17f, 0.17f, 0.17f, 0.17f, 0.17f,
        0.17f, 0.17f, 0.17f,
        0.500f, 0.523f,
    ];
}
