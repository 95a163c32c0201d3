// Stand-in for the engine's audio: a DSP clock, clips, sources with scheduled play, low-pass
// filters and mixers. No sound is made; sources keep their play state on the DSP clock. Own code.
using System;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public static class AudioSettings
    {
        // Advances with unscaled time, one frame at a time.
        public static double dspTime { get; internal set; }
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return samples / (float)frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1, spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        private bool playing, paused;
        private double startedAt;   // DSP time at which playback (re)starts from offset
        private float offset;       // clip position at startedAt

        private void Awake() { if (playOnAwake && clip != null) Play(); }

        private double Elapsed { get { return playing && !paused ? Math.Max(0, AudioSettings.dspTime - startedAt) : 0; } }

        public float time
        {
            get
            {
                float position = offset + (float)Elapsed;
                if (clip == null) return position;
                return loop ? position % clip.length : Math.Min(position, clip.length);
            }
            set { offset = value; startedAt = Math.Max(AudioSettings.dspTime, startedAt); }
        }

        public bool isPlaying
        {
            get
            {
                return playing && !paused && clip != null && isActiveAndEnabled && AudioSettings.dspTime >= startedAt
                    && (loop || offset + Elapsed < clip.length);
            }
        }

        public void Play() { PlayScheduled(AudioSettings.dspTime); }

        public void PlayScheduled(double dspStart)
        {
            if (playing) offset = 0;
            playing = true; paused = false; startedAt = dspStart;
        }

        public void Pause()
        {
            if (!playing || paused) return;
            offset = time;
            paused = true;
        }

        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            startedAt = AudioSettings.dspTime;
        }

        public void Stop() { playing = paused = false; offset = 0; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioMixer : Object
    {
        private readonly AudioMixerGroup[] groups;

        // stand-in only: a mixer asset with its groups, as the game's audio setup holds it.
        public AudioMixer(string name, params string[] groupNames)
        {
            this.name = name;
            groups = groupNames.Select(g => new AudioMixerGroup { name = g }).ToArray();
        }

        // Groups whose name contains the search path.
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return groups.Where(g => g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
    }
}
