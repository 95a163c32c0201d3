/*
 * Schedules catapult sounds on the audio DSP clock as the catapult moves through its sequence
 * phases. Phase first fades any sustained voices when the sequence is ready, returning, resetting
 * or idle. It then starts each event's intro and loop on hidden AudioSource objects placed at the
 * seat or aim pivot. The owner must call Tick regularly, because Tick applies fades and destroys
 * finished voices, and Dispose stops every voice at once.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.Audio;

namespace GroznyjGrad {
    internal sealed class GroznyjGradCatapultSoundPlayer {
        /// <summary>
        /// Length of the linear fade-out applied to sustained voices, 25 ms.
        /// </summary>
        private const double FadeSeconds = 0.025;
        private readonly GroznyjGradCatapult catapult;
        private readonly List<Voice> voices = new List<Voice>();

        private sealed class Voice {
            /// <summary>
            /// Start and End are DSP times, and End stays infinite for a loop until its fade
            /// completes. FadeAt is -1 until a fade begins. Sustained marks voices that EndLoops
            /// may cut.
            /// </summary>
            public AudioSource Source; public double Start, End, FadeAt = -1; public float Gain; public bool Sustained;
        }

        public GroznyjGradCatapultSoundPlayer(GroznyjGradCatapult owner) { catapult = owner; }
        public int Count { get { return voices.Count; } }

        public void Phase(GroznyjGradCatapult.SequencePhase phase) {
            if (phase == GroznyjGradCatapult.SequencePhase.Ready ||
                phase == GroznyjGradCatapult.SequencePhase.Returning ||
                phase == GroznyjGradCatapult.SequencePhase.Resetting ||
                phase == GroznyjGradCatapult.SequencePhase.Idle) EndLoops();
            GroznyjGradCatapultAudioProfile profile = catapult.SoundProfile;
            if (profile == null) return;
            // Scheduling 20 ms ahead keeps the start time from falling in the past.
            double now = AudioSettings.dspTime + .02;
            foreach (GroznyjGradCatapultAudioProfile.Event evt in profile.Events(phase)) {
                GroznyjGradCatapultAudioProfile.Cue cue = evt.Sound;
                if (cue == null) continue;
                Transform anchor = evt.AtSeat ? catapult.SeatPivot : catapult.AimPivot;
                // An intro followed by a loop is marked sustained, so ending loops also cuts an
                // intro still playing.
                bool looped = cue.Loop != null;
                AudioClip intro = evt.TailOnly ? null : cue.Intro;
                if (intro != null) Add(intro, false, looped, anchor, cue.Volume, now, profile);
                // The loop starts right after the intro ends. For example, 88200 samples at 44100
                // Hz puts it 2 s later.
                if (cue.Loop != null) Add(cue.Loop, true, true, anchor, cue.Volume,
                    now + (intro == null ? 0d : intro.samples / (double)intro.frequency), profile);
                // The catapult is notified only when at least one clip was scheduled.
                if (intro != null || cue.Loop != null) catapult.NotifySound(evt);
            }
        }

        private void Add(AudioClip clip, bool loop, bool sustained, Transform anchor, float volume,
            double start, GroznyjGradCatapultAudioProfile profile) {
            GameObject go = new GameObject("Catapult audio: " + clip.name);
            go.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSave;
            go.transform.SetParent(anchor == null ? catapult.transform : anchor, false);
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false; source.clip = clip; source.loop = loop; source.spatialBlend = 1;
            source.dopplerLevel = 0; source.rolloffMode = AudioRolloffMode.Linear;
            // The minimum distance is at least 0.1, and the maximum is at least 0.1 beyond the
            // minimum.
            source.minDistance = Mathf.Max(.1f, profile.MinDistance);
            source.maxDistance = Mathf.Max(source.minDistance + .1f, profile.MaxDistance);
            source.outputAudioMixerGroup = profile.Output;
            // Without a mixer group set on the profile, the voice is routed to the group named
            // Master in the SM master mixer, if one is found.
            if (source.outputAudioMixerGroup == null) {
                SM sm = UnityEngine.Object.FindObjectOfType<SM>();
                if (sm != null && sm.MasterMixer != null)
                    foreach (AudioMixerGroup group in sm.MasterMixer.FindMatchingGroups("Master"))
                        if (group.name == "Master") { source.outputAudioMixerGroup = group; break; }
            }
            float gain = Mathf.Clamp01(volume) * Mathf.Clamp01(profile.MasterVolume);
            source.volume = gain;
            source.PlayScheduled(start);
            // A one-shot ends at its start plus the clip's length in seconds.
            voices.Add(new Voice { Source = source, Start = start,
                End = loop ? double.PositiveInfinity : start + clip.samples / (double)clip.frequency, Gain = gain, Sustained = sustained });
        }

        /// <summary>
        /// Voices scheduled but not yet started stop at once. Voices already playing begin a fade,
        /// and a voice already fading is left alone.
        /// </summary>
        private void EndLoops() {
            double now = AudioSettings.dspTime;
            foreach (Voice voice in voices)
                if (voice.Sustained && voice.FadeAt < 0) {
                    if (voice.Start > now) { voice.Source.Stop(); voice.End = now; } else voice.FadeAt = now;
                }
        }

        public void Tick() {
            double now = AudioSettings.dspTime;
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = voices.Count - 1; i >= 0; --i) {
                Voice voice = voices[i];
                if (voice.Source == null) { voices.RemoveAt(i); continue; }
                if (voice.FadeAt >= 0) {
                    // Ten milliseconds into a fade, the volume is 0.6 of its gain, and it reaches
                    // 0 at 25 ms.
                    voice.Source.volume = voice.Gain * Mathf.Clamp01(1 - (float)((now - voice.FadeAt) / FadeSeconds));
                    if (now >= voice.FadeAt + FadeSeconds) voice.End = voice.FadeAt + FadeSeconds;
                }
                // The source is destroyed 40 ms after its end time.
                if (now >= voice.End + .04) {
                    voice.Source.Stop(); UnityEngine.Object.Destroy(voice.Source.gameObject); voices.RemoveAt(i);
                }
            }
        }

        public void Dispose() {
            foreach (Voice voice in voices)
                if (voice.Source != null) { voice.Source.Stop(); UnityEngine.Object.Destroy(voice.Source.gameObject); }
            voices.Clear();
        }
    }
}
