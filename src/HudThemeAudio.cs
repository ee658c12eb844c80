/*
 * Plays the HUD cues through five AudioSources on one hidden object that survives scene loads.
 * Install creates the sources and requests every sound. Each clip arrives later through Loaded,
 * which stores a silence-padded copy for hits and bursts and records the unpadded sample count in
 * Lengths. The Output object serves callers: Play starts a voice and records its latency in clip
 * samples, SetGain scales it, and TryHeard reports the heard position, using Lengths to wrap
 * loops. Uninstall, run from the registered teardown, stops the voices and clears every per-sound
 * array.
 */
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using ZENRIRIXCompany.Facility.Shared;
using ZENRIRIXCore.Lifecycle;

namespace SYVADEX;

// One AudioSource per voice on a hidden, unsaved object, one
// FacilityAudioClipLoader clip per sound.
internal static class HudThemeAudio {
    internal static readonly IHudSoundOut Out = new Output();

    private const string TeardownLabel = nameof(HudThemeAudio);
    private const string ObjectName = "SYVADEX_HudThemeAudio";
    private const int VoiceCount = 5;

    private const int SourcePriority = 0;

    // Trailing silence appended to every padded copy.
    internal const float PadSeconds = 0.25f;

    /// <summary>
    /// Per-voice state kept alongside its source. Sound and Loop describe the last Play call,
    /// Playing says whether that call is still current, and Reached records whether the heard
    /// position has passed zero since then.
    /// </summary>
    private sealed class Voice {
        internal AudioSource Source;
        internal HudSound Sound;
        internal bool Playing;
        internal bool Loop;
        internal bool Reached;
        internal int Latency;
    }

    private static readonly Voice[] Voices = [
        new(), new(), new(), new(), new()];

    private static readonly AudioClip[] Clips = new AudioClip[HudSounds.Count];
    private static readonly bool[] Copies = new bool[HudSounds.Count];
    private static readonly int[] Lengths = new int[HudSounds.Count];
    private static readonly bool[] MissingLogged = new bool[HudSounds.Count];

    private static bool _installed;
    private static GameObject _object;

    internal static void Install() {
        // Guards against a second Install; Uninstall clears the flag, so a later Install builds
        // everything again.
        if (_installed) {
            return;
        }
        _installed = true;

        ModuleTickRegistry.RegisterTeardown(
            "com.zenririx.ui",
            450, TeardownLabel, Uninstall);

        _object = new GameObject(ObjectName) { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(_object);
        for (int i = 0; i < VoiceCount; i++) {
            Voices[i].Source = AddSource();
        }

        for (int i = 0; i < HudSounds.Count; i++) {
            // Copies the loop variable so each callback stores its clip under its own index rather
            // than the shared final value.
            int index = i;
            FacilityAudioClipLoader.Request(
                UiPlugin.CoroutineHost, HudSounds.File((HudSound)i),
                clip => Loaded(index, clip));
        }
    }

    // Length of the sound's own content in seconds, pad excluded; zero
    // while it is not loaded.
    internal static float Seconds(HudSound sound) {
        AudioClip clip = Clips[(int)sound];
        if (clip == null || clip.frequency <= 0) {
            return 0f;
        }
        // Example: a 16,800-sample burst at 24 kHz gives 0.7 s, even though its stored clip is
        // 0.25 s longer.
        return (float)Lengths[(int)sound] / clip.frequency;
    }

    private static void Uninstall() {
        if (!_installed) {
            return;
        }
        _installed = false;

        for (int i = 0; i < VoiceCount; i++) {
            Silence(Voices[i]);
            Voices[i].Source = null;
        }
        if (_object != null) {
            Object.Destroy(_object);
        }
        _object = null;

        // Only clips made by PaddedCopy are destroyed here; loaded clips are just dropped.
        // MissingLogged is cleared so a later install warns again.
        for (int i = 0; i < HudSounds.Count; i++) {
            if (Copies[i] && Clips[i] != null) {
                Object.Destroy(Clips[i]);
            }
            Clips[i] = null;
            Copies[i] = false;
            Lengths[i] = 0;
            MissingLogged[i] = false;
        }
    }

    private static AudioSource AddSource() {
        AudioSource source = _object.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.priority = SourcePriority;

        // The HUD's sounds stay dry: no listener effects, no reverb zones.
        source.bypassListenerEffects = true;
        source.bypassReverbZones = true;
        return source;
    }

    private static void Loaded(int index, AudioClip clip) {
        // Drops callbacks that arrive after Uninstall, that carry no clip, or that would overwrite
        // a slot already filled.
        if (!_installed || clip == null || Clips[index] != null) {
            return;
        }

        HudSound sound = (HudSound)index;
        AudioClip use = clip;
        if (Padded(sound)) {
            use = PaddedCopy(clip);
            if (use == null) {
                // Marks the sound as already warned so ClipFor does not add its own warning for it
                // later.
                MissingLogged[index] = true;
                UiPlugin.Log?.LogWarning(
                    $"[SYVADEX] HUD sound {HudSounds.File(sound)}"
                    + " could not be read for its padded copy; it stays silent"
                    + " and its HUD dip does not show.");
                return;
            }
            Copies[index] = true;
        }
        // The length comes from the original clip, so Lengths excludes the pad.
        Lengths[index] = clip.samples;
        Clips[index] = use;
    }

    // A decoded copy of the clip with PadSeconds of silence past the end.
    // Null when the samples cannot be read.
    private static AudioClip PaddedCopy(AudioClip clip) {
        int channels = clip.channels;
        int samples = clip.samples;
        if (channels <= 0 || samples <= 0) {
            return null;
        }

        float[] data = new float[samples * channels];
        if (!clip.GetData(data, 0)) {
            return null;
        }
        int padded = samples + PadSamples(clip.frequency);
        // Array.Resize fills the added tail with zeros, which is the silence. Example: a
        // 16,800-sample mono burst at 24 kHz grows by 6,000 samples to 22,800.
        System.Array.Resize(ref data, padded * channels);

        AudioClip copy = AudioClip.Create($"{clip.name}-padded",
            padded, channels, clip.frequency, false);
        if (copy.SetData(data, 0)) {
            return copy;
        }

        // The unused copy is destroyed so a failed SetData leaves no clip behind.
        Object.Destroy(copy);
        return null;
    }

    private static AudioClip ClipFor(HudSound sound) {
        int index = (int)sound;
        // The unsigned compare rejects negative values and values past the last sound in one test.
        if ((uint)index >= (uint)HudSounds.Count) {
            return null;
        }

        AudioClip clip = Clips[index];
        if (clip == null && !MissingLogged[index]) {
            // Missing or failed load: stay silent, log once.
            MissingLogged[index] = true;
            UiPlugin.Log?.LogWarning(
                "[SYVADEX] HUD sound not loaded:"
                + $" {HudSounds.File(sound)} (looked for in Audio\\ beside"
                + " SYVADEX.dll); it stays silent.");
        }
        return clip;
    }

    private static Voice VoiceOf(HudVoice voice) {
        int index = (int)voice;
        return (uint)index < (uint)VoiceCount ? Voices[index] : null;
    }

    private static void Silence(Voice voice) {
        if (voice.Source != null) {
            voice.Source.Stop();
        }
        voice.Playing = false;
    }

    // Output latency expressed in the clip's own samples.
    private static int LatencyFor(int clipFrequency) {
        AudioSettings.GetDSPBufferSize(
            out int bufferLength, out int numBuffers);
        return LatencySamples(bufferLength, numBuffers, clipFrequency,
            AudioSettings.outputSampleRate);
    }

    // The hits and the bursts are padded; the fear loop and everything
    // after the bursts play as loaded.
    internal static bool Padded(HudSound sound) =>
        sound != HudSound.FearLoop
        && (int)sound <= 9;

    /// <summary>
    /// Rounds to the nearest sample: 24 kHz gives 6,000 and 44.1 kHz gives 11,025.
    /// </summary>
    internal static int PadSamples(int frequency) =>
        (int)(PadSeconds * frequency + 0.5f);

    internal static int LatencySamples(
        int bufferLength, int numBuffers, int clipFrequency, int outputRate) {
        // Returns zero for any non-positive input and when there are two or fewer buffers.
        // Example: 1,024-sample buffers, four buffers, a 24 kHz clip and 48 kHz output give 2 ×
        // 1,024 × 24,000 / 48,000 = 1,024 samples.
        if (bufferLength <= 0 || numBuffers <= 2
            || clipFrequency <= 0 || outputRate <= 0) {
            return 0;
        }

        // Convert rates on the whole product, rounded once.
        return (int)(((long)(numBuffers - 2) * bufferLength * clipFrequency
            + outputRate / 2) / outputRate);
    }

    internal static int Heard(
        int timeSamples, int latency, int length, bool loop,
        ref bool reached) {
        // Moves the source position back by the output latency. Until the result first reaches
        // zero it stays negative; after that, a looping sound that has wrapped below the latency
        // is shifted up by one length. Example: timeSamples 100, latency 300 and length 126,240
        // give -200, or 126,040 once reached.
        int heard = timeSamples - latency;
        if (heard >= 0) {
            reached = true;
        } else if (loop && reached) {
            heard += length;
        }
        return heard;
    }

    private sealed class Output : IHudSoundOut {
        bool IHudSoundOut.Play(HudVoice voice, HudSound sound, bool loop) {
            Voice v = VoiceOf(voice);
            if (v == null || v.Source == null) {
                return false;
            }

            AudioClip clip = ClipFor(sound);
            if (clip == null) {
                // A missing clip stops whatever the voice was playing, so a failed cue never
                // leaves the previous sound running.
                Silence(v);
                return false;
            }

            AudioSource s = v.Source;
            s.clip = clip;
            s.loop = loop;
            s.volume = HudSounds.Volume(sound);
            s.Play();

            v.Sound = sound;
            v.Playing = true;
            v.Loop = loop;
            // Reset so Heard does not wrap the negative positions at the start of the new sound.
            v.Reached = false;
            v.Latency = LatencyFor(clip.frequency);
            return true;
        }

        bool IHudSoundOut.PlayOneShot(HudVoice voice, HudSound sound) {
            Voice v = VoiceOf(voice);
            if (v == null || v.Source == null) {
                return false;
            }

            AudioClip clip = ClipFor(sound);
            if (clip == null) {
                return false;
            }

            AudioSource s = v.Source;
            // An idle voice may still hold a dipped volume from SetGain; resetting it to 1 keeps
            // the one-shot at its own level.
            if (!v.Playing) {
                s.volume = 1f;
            }

            // PlayOneShot's argument scales the source's current volume;
            // dividing by it makes the heard level the sound's own volume,
            // whether this voice is carrying a dip right now or not.
            float volume = s.volume;
            // Example: a voice dipped to 0.1715 playing a 0.17 tick passes 0.17 / 0.1715 ≈ 0.991,
            // which the source multiplies back to 0.17. A zero volume cannot be divided, so the
            // one-shot is muted.
            s.PlayOneShot(clip, volume > 0f
                ? HudSounds.Volume(sound) / volume : 0f);
            return true;
        }

        void IHudSoundOut.SetGain(HudVoice voice, float gain) {
            Voice v = VoiceOf(voice);
            if (v == null || !v.Playing || v.Source == null) {
                return;
            }
            // Gain is clamped to 0..1, with NaN counting as 0, and multiplies the sound's base
            // volume; a gain of 1.5 gives the full base volume.
            v.Source.volume = HudSounds.Volume(v.Sound)
                * (gain > 0f ? gain < 1f ? gain : 1f : 0f);
        }

        void IHudSoundOut.Stop(HudVoice voice) {
            Voice v = VoiceOf(voice);
            if (v != null) {
                Silence(v);
            }
        }

        bool IHudSoundOut.TryHeard(HudVoice voice, out int samples,
            out int length) {
            samples = 0;
            length = 0;
            Voice v = VoiceOf(voice);
            // A voice used only through PlayOneShot is never marked Playing, so it reports nothing
            // here. A non-looping sound that has ended also fails, through isPlaying.
            if (v == null || !v.Playing || v.Source == null
                || !v.Source.isPlaying) {
                return false;
            }

            length = Lengths[(int)v.Sound];
            samples = Heard(v.Source.timeSamples, v.Latency, length, v.Loop,
                ref v.Reached);
            return true;
        }
    }
}
