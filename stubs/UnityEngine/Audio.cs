// Stand-in for the Unity engine's audio: clips hold samples, and a playing source's playhead
// (timeSamples) advances with the clock until the clip ends. Nothing is heard.
using System;

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear }

    public static class AudioListener
    {
        public static bool pause;
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples => data.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// The stream argument is ignored here, unlike Unity, which then streams the clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] samples, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + samples.Length > data.Length) return false;
            Array.Copy(samples, 0, data, offsetSamples * channels, samples.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private int startSample;
        private double startTime;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        private int Position => startSample + (playing ? (int)((Time.timeAsDouble - startTime) * clip.frequency) : 0);

        public bool isPlaying
        {
            get
            {
                // The loop setting is never read here: playback stops at the clip's end even when
                // it is set, unlike Unity, where a looping source starts over.
                if (playing && (!clip || Position >= clip.samples)) { playing = false; startSample = 0; }
                return playing;
            }
        }

        public int timeSamples
        {
            get => isPlaying ? Position : startSample;
            set { startSample = value; startTime = Time.timeAsDouble; }
        }

        public void Play() { if (!clip) return; startSample = Math.Min(startSample, clip.samples - 1); startTime = Time.timeAsDouble; playing = true; }
        public void Stop() { playing = false; startSample = 0; }
    }
}
