// Stand-in for the Unity engine (UnityEngine): audio clips that keep their samples and audio sources whose play position advances with the frames, for running the mod outside the game. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    /// <summary>Sound data: samples (interleaved by channel) at a frequency.</summary>
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be greater than 0.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes samples starting at a sample offset (wrapping round, as Unity does). False when there is no room.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0 || data.Length > this.data.Length) return false;
            int start = (offsetSamples * channels) % this.data.Length;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        protected override Object CloneObject()
        {
            var c = (AudioClip)MemberwiseClone();
            c.data = (float[])data.Clone();
            return c;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    /// <summary>
    /// Plays a clip. Nothing is heard; while playing, time and timeSamples advance with the frames
    /// (StubHost.Media.Advance): a looping source wraps, any other stops at the end.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> playingSources = new List<AudioSource>();

        AudioClip current;
        bool playing;
        double position;
        List<float> oneShots = new List<float>();

        public AudioClip clip
        {
            get => current;
            set
            {
                if (value != current) position = 0;
                current = value;
            }
        }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>True while the clip or a one-shot is playing.</summary>
        public bool isPlaying => playing || oneShots.Count > 0;

        /// <summary>Play position in seconds.</summary>
        public float time
        {
            get => current != null && current.frequency > 0 ? (float)(position / current.frequency) : 0f;
            set { if (current != null) position = Math.Clamp(value * (double)current.frequency, 0, Math.Max(0, current.samples - 1)); }
        }

        /// <summary>Play position in samples.</summary>
        public int timeSamples
        {
            get => (int)position;
            set { if (current != null) position = Math.Clamp(value, 0, Math.Max(0, current.samples - 1)); }
        }

        public void Play()
        {
            if (current == null) return;
            position = 0;
            playing = true;
            Track();
        }

        public void Stop()
        {
            playing = false;
            position = 0;
            oneShots.Clear();
        }

        /// <summary>Plays a clip once on top of whatever plays; it overlaps and does not change clip or time.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            oneShots.Add(clip.length);
            Track();
        }

        void Track()
        {
            if (!playingSources.Contains(this)) playingSources.Add(this);
        }

        /// <summary>Moves the play position on by dt seconds of game time (at the pitch).</summary>
        internal void Advance(float dt)
        {
            if (!isActiveAndEnabled) return;
            float step = dt * Math.Abs(pitch);
            for (int i = oneShots.Count - 1; i >= 0; i--)
            {
                oneShots[i] -= step;
                if (oneShots[i] <= 0f) oneShots.RemoveAt(i);
            }
            if (!playing || current == null || current.samples <= 0) { playing = playing && current != null; return; }
            position += (double)step * current.frequency;
            if (position >= current.samples)
            {
                if (loop) position %= current.samples;
                else { playing = false; position = 0; }
            }
        }

        protected override Component CloneComponent()
        {
            var s = (AudioSource)base.CloneComponent();
            s.oneShots = new List<float>(oneShots);
            if (s.isPlaying) s.Track();
            return s;
        }
    }

    /// <summary>A low-pass filter on the AudioSource of its GameObject (its settings only).</summary>
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
