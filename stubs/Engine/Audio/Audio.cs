// Stand-in for Unity's UnityEngine audio: AudioClip keeps its samples, AudioSource records what it is told
// to play (clip, volume, pitch, playing state and play head follow the clock), AudioLowPassFilter its cutoff,
// and AudioSettings' DSP clock advances with the frame loop's time. Nothing is heard.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        double _startedAt = double.NaN, _oneShotsUntil = double.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }

        double Now => AudioSettings.dspTime;

        /// <summary>Seconds the clip has played for, or a negative value while it waits for its scheduled start.</summary>
        double Played => (Now - _startedAt) * Math.Abs(pitch);

        bool ClipPlaying => clip != null && !double.IsNaN(_startedAt) && (loop || Played < clip.length);

        public bool isPlaying => isActiveAndEnabled && (ClipPlaying || Now < _oneShotsUntil);

        public int timeSamples
        {
            get
            {
                if (!ClipPlaying || Played < 0) return 0;
                int at = (int)(Played * clip.frequency);
                return clip.samples > 0 ? at % clip.samples : 0;
            }
        }

        public void Play() => _startedAt = Now;
        public void PlayScheduled(double time) => _startedAt = time;
        public void Stop() => _startedAt = double.NaN;

        // Not inlined, so that a Harmony patch on either overload is seen from every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip) => OneShot(clip);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) => OneShot(clip);

        void OneShot(AudioClip clip)
        {
            if (clip != null) _oneShotsUntil = Math.Max(_oneShotsUntil, Now + clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public static class AudioSettings
    {
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
        public static int outputSampleRate => 48000;

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = 1024;
            numBuffers = 4;
        }
    }
}
