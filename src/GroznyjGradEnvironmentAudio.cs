/*
 * Drives wind ambience and child looped sounds from whether the player stands under cover.
 * OnEnable silences every source, spreads the start times of the wind sources and pauses the local
 * loops. Update retries binding the ambient mixer group once per second until it is found, and
 * keeps all audio paused while there is no player head or any source is inactive. Otherwise it
 * re-tests shelter with vertical raycasts on an interval and eases windLevel between 0 and 1 over
 * FadeSeconds. windLevel blends wind volume and a log-scaled low-pass cutoff, while paused and
 * resumeLocal record what to resume later.
 */
namespace GroznyjGrad
{
    using FistVR;
    using UnityEngine;
    using UnityEngine.Audio;

    /// <summary>
    /// The negative order runs this component's callbacks ahead of components left at the default
    /// order of 0.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-100)]
    public sealed class GroznyjGradEnvironmentAudio : MonoBehaviour
    {
        public AudioSource Wind;
        public AudioSource[] OutdoorWinds = new AudioSource[0];
        [Range(0f, 1f)] public float OutsideWindVolume = 0.144f;
        [Range(0f, 1f)] public float InsideWindVolume = 0.030f;
        [Range(100f, 22000f)] public float InsideWindCutoff = 900f;
        [Tooltip("Time to fade between outdoor wind and quieter, muffled indoor wind.")]
        public float FadeSeconds = 1.5f;
        public LayerMask RoofLayers;
        public float RoofCheckHeight = 100f;
        public float CheckSeconds = 0.5f;

        /// <summary>
        /// Starting sheltered makes the wind fade in from the indoor level.
        /// </summary>
        private bool sheltered = true, paused;
        private float nextCheck, nextMixerCheck, windLevel;
        private AudioSource[] winds;
        private AudioLowPassFilter[] windFilters;
        private AudioMixerGroup ambientGroup;
        private FVRLoopedAudioEntity[] localLoops;
        private bool localsReady;
        private bool reportedMixerFallback;
        /// <summary>
        /// One flag per local loop: whether its source was playing when last recorded, so a resume
        /// restarts only those.
        /// </summary>
        private bool[] resumeLocal;

        private void OnEnable()
        {
            nextCheck = nextMixerCheck = 0f;
            sheltered = true;
            paused = false;
            windLevel = 0f;
            // Prefer the separated outdoor assembly. Retain the original single
            // source as a fallback for older instances.
            winds = OutdoorWinds != null && OutdoorWinds.Length > 0
                ? OutdoorWinds
                : Wind == null ? new AudioSource[0] : new[] { Wind };
            // Parallel to winds; an entry is null where that source has no low-pass filter.
            windFilters = new AudioLowPassFilter[winds.Length];
            for (int index = 0; index < winds.Length; index++)
            {
                if (winds[index] != null)
                {
                    windFilters[index] = winds[index].GetComponent<AudioLowPassFilter>();
                }
            }
            // Inactive children are included, so loops that are switched on later are still
            // managed.
            localLoops = GetComponentsInChildren<FVRLoopedAudioEntity>(true);
            resumeLocal = new bool[localLoops.Length];
            foreach (FVRLoopedAudioEntity audio in localLoops)
            {
                if (audio != null && audio.Source != null)
                {
                    audio.Source.playOnAwake = false;
                    audio.Source.Stop();
                    audio.Source.volume = 0f;
                }
            }
            // localsReady is set true first so SetLocalLoopsReady(false) does not return early and
            // really disables and pauses every loop.
            localsReady = true; SetLocalLoopsReady(false);
            for (int index = 0; index < winds.Length; index++)
            {
                if (winds[index] != null)
                {
                    AudioSource source = winds[index];
                    source.Stop();
                    source.volume = 0f;
                    source.playOnAwake = false;
                    if (source.clip != null)
                    {
                        // Starts are spread evenly over the clip: three sources on a 9 s clip
                        // start at 0, 3 and 6 s.
                        source.time = source.clip.length * index / winds.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Searches all loaded mixer groups, including those outside a scene; a match found inside
        /// the named mixer overrides the first pass. If none is found, ambientGroup stays null and
        /// Update calls again a second later.
        /// </summary>
        private void BindMixer()
        {
            foreach (AudioMixerGroup group in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
            {
                if (group.name == "Environment Main Ambient")
                {
                    ambientGroup = group;
                    break;
                }
            }
            foreach (AudioMixer mixer in Resources.FindObjectsOfTypeAll<AudioMixer>())
            {
                if (mixer.name != "Enviroment") continue;
                foreach (AudioMixerGroup group in mixer.FindMatchingGroups("Environment Main Ambient"))
                {
                    if (group.name == "Environment Main Ambient") { ambientGroup = group; break; }
                }
            }
            if (ambientGroup == null) return;
            foreach (var source in winds) if (source != null) source.outputAudioMixerGroup = ambientGroup;
            foreach (var audio in localLoops)
                if (audio != null && audio.Source != null) audio.Source.outputAudioMixerGroup = ambientGroup;
        }

        /// <summary>
        /// Does nothing when already in the requested state. Going not ready disables each entity,
        /// then records whether its source was playing and pauses it. Going ready unpauses, and
        /// plays if needed, only the recorded ones, then re-enables the entity.
        /// </summary>
        private void SetLocalLoopsReady(bool ready)
        {
            if (localsReady == ready) return; localsReady = ready;
            for (int i = 0; i < localLoops.Length; i++)
            {
                var audio = localLoops[i]; if (audio == null) continue;
                if (!ready) audio.enabled = false;
                if (audio.Source != null)
                {
                    if (ready && resumeLocal[i]) { audio.Source.UnPause(); if (!audio.Source.isPlaying) audio.Source.Play(); }
                    else if (!ready)
                    {
                        // Only an active source's state is recorded; otherwise the earlier flag is
                        // kept.
                        if (audio.Source.isActiveAndEnabled) resumeLocal[i] = audio.Source.isPlaying;
                        audio.Source.Pause();
                    }
                }
                if (ready) audio.enabled = true;
            }
        }

        /// <summary>
        /// The upward cast starts 10 cm above the head. The second cast starts the same height
        /// above that point and looks down, so a roof is also found when only its top surface can
        /// be hit. RoofCheckHeight below 1 acts as 1.
        /// </summary>
        public bool IsSheltered(Vector3 headPosition)
        {
            Vector3 start = headPosition + Vector3.up * 0.1f;
            float height = Mathf.Max(1f, RoofCheckHeight);
            return Physics.Raycast(start, Vector3.up, height, RoofLayers, QueryTriggerInteraction.Ignore)
                || Physics.Raycast(
                    start + Vector3.up * height,
                    Vector3.down,
                    height,
                    RoofLayers,
                    QueryTriggerInteraction.Ignore);
        }

        private static Transform PlayerHead()
        {
            if (GM.Instance == null) return null;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            return body == null ? null : body.Head;
        }

        private void Update()
        {
            if (ambientGroup == null && Time.unscaledTime >= nextMixerCheck)
            {
                nextMixerCheck = Time.unscaledTime + 1f;
                BindMixer();
            }
            Transform head = PlayerHead();
            // Waits for a player head and for every wind and loop source to be active, so playback
            // never starts on a disabled source.
            bool ready = head != null && SourcesReady();
            SetLocalLoopsReady(ready);
            // While ready, the flags track each loop's current state, so a later pause resumes
            // exactly those that were playing.
            if (ready)
                for (int i = 0; i < localLoops.Length; i++)
                    if (localLoops[i] != null && localLoops[i].Source != null)
                        resumeLocal[i] = localLoops[i].Source.isPlaying;
            // Not ready: the wind is paused and muted and the level reset. nextCheck is cleared so
            // shelter is re-tested on the first ready frame, and sheltered makes the wind fade in
            // from the indoor level.
            if (!ready)
            {
                foreach (AudioSource source in winds)
                {
                    if (source == null) continue;
                    source.Pause();
                    source.volume = 0f;
                }
                windLevel = 0f;
                paused = true;
                nextCheck = 0f;
                sheltered = true;
                return;
            }

            // Logged once; audio plays on its default output until the mixer is found.
            if (ambientGroup == null && !reportedMixerFallback)
            {
                reportedMixerFallback = true;
                Debug.Log("Groznyj Grad ambience: playing while waiting for H3VR's ambient mixer.");
            }

            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + Mathf.Max(0.1f, CheckSeconds);
                sheltered = IsSheltered(head.position);
            }

            if (winds.Length == 0) return;
            // Per-frame step in level units: 1.5 s at 90 fps is about 0.0074 per frame, so a full
            // swing takes 1.5 s. Fade times under 0.05 s act as 0.05.
            float speed = Time.unscaledDeltaTime / Mathf.Max(0.05f, FadeSeconds);
            // windLevel is 1 outdoors and 0 under overhead terrain.
            windLevel = Mathf.MoveTowards(windLevel, sheltered ? 0f : 1f, speed);
            // Dividing by the square root of the count keeps the summed power of several sources
            // near that of one: four sources each play at half volume. Example: windLevel 0.5 with
            // the defaults gives 0.087 before that division.
            float target = Mathf.Lerp(InsideWindVolume, OutsideWindVolume, windLevel)
                / Mathf.Sqrt(winds.Length);
            float inside = Mathf.Clamp(InsideWindCutoff, 100f, 22000f);
            // Interpolating in log space moves the cutoff evenly in octaves: with 900 Hz indoors,
            // windLevel 0.5 gives about 4450 Hz, and 1 gives 22000 Hz.
            float cutoff = Mathf.Exp(Mathf.Lerp(
                Mathf.Log(inside), Mathf.Log(22000f), windLevel));
            for (int index = 0; index < winds.Length; index++)
            {
                if (winds[index] != null)
                {
                    winds[index].volume = target;
                    // Changes of 1 Hz or less are skipped, so the filter is not rewritten every
                    // frame once settled.
                    if (windFilters[index] != null
                        && Mathf.Abs(windFilters[index].cutoffFrequency - cutoff) > 1f)
                    {
                        windFilters[index].cutoffFrequency = cutoff;
                    }
                }
            }
            // A silent target pauses instead of stopping, which keeps playback position; paused
            // makes the next audible frame unpause first.
            if (target <= 0.00001f)
            {
                foreach (AudioSource source in winds)
                {
                    if (source != null && source.isPlaying) source.Pause();
                }
                paused = true;
            }
            else
            {
                foreach (AudioSource source in winds)
                {
                    if (source == null) continue;
                    if (paused) source.UnPause();
                    if (!source.isPlaying) source.Play();
                }
                paused = false;
            }
        }

        /// <summary>
        /// A null wind or loop source does not block readiness; only sources that exist but are
        /// inactive do.
        /// </summary>
        private bool SourcesReady()
        {
            foreach (AudioSource source in winds)
                if (source != null && !source.isActiveAndEnabled) return false;
            foreach (FVRLoopedAudioEntity audio in localLoops)
                if (audio != null && audio.Source != null && !audio.Source.isActiveAndEnabled)
                    return false;
            return true;
        }

        /// <summary>
        /// The winds are stopped rather than paused, and OnEnable sets their staggered start times
        /// again.
        /// </summary>
        private void OnDisable()
        {
            if (localLoops != null) SetLocalLoopsReady(false);
            if (winds != null)
            {
                foreach (AudioSource source in winds)
                {
                    if (source != null)
                    {
                        source.Stop();
                        source.volume = 0f;
                    }
                }
            }
            windLevel = 0f;
            paused = false;
        }
    }
}
