// Stand-in for the game's managers and items: GM, SM, the TNH manager, the item database (IM,
// FVRObject, AnvilCallback), the barrel placer, the holding barrier and looped audio entities.
// Own code, written from the callers in src/ and their comments.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

namespace FistVR
{
    public sealed class MovementOptions
    {
        public float[] SmoothTurnMagnitudes = { 45f, 90f, 135f, 180f };
        public int SmoothTurnMagnitudeIndex = 1;
    }

    public sealed class GameOptions
    {
        public MovementOptions MovementOptions = new MovementOptions();
    }

    public class GM : MonoBehaviour
    {
        public static GM Instance;
        public static FVRMovementManager CurrentMovementManager;
        public static FVRPlayerBody CurrentPlayerBody;
        public static TNH_Manager TNH_Manager;
        public static GameOptions Options = new GameOptions();

        private void Awake() { Instance = this; }

        internal static void Clear()
        {
            Instance = null; CurrentMovementManager = null; CurrentPlayerBody = null; TNH_Manager = null;
            Options = new GameOptions();
            IM.OD.Clear();
        }
    }

    public class SM : MonoBehaviour
    {
        public enum GlobalUISound { Beep = 0 }

        public AudioMixer MasterMixer;
        public AudioSource UISource;
        public AudioClip[] GlobalUIClips = new AudioClip[0];

        public static void PlayGlobalUISound(GlobalUISound sound, Vector3 position)
        {
            SM sm = FindObjectOfType<SM>();
            if (sm == null || sm.UISource == null || (int)sound >= sm.GlobalUIClips.Length) return;
            sm.UISource.transform.position = position;
            sm.UISource.clip = sm.GlobalUIClips[(int)sound];
            sm.UISource.Play();
        }
    }

    public enum TNH_Phase { StartUp = 0, Take = 1, Hold = 2 }
    public enum TNHSetting_GameMode { Classic = 0, Rampart = 1 }

    public class TNH_Manager : MonoBehaviour
    {
        public TNH_Phase Phase;
        public TNHSetting_GameMode GameMode;
    }

    public class TNH_DestructibleBarrier : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitToPlace(Vector3 position)
        {
            transform.position = position;
            gameObject.SetActive(true);
        }
    }

    public class FVRLoopedAudioEntity : MonoBehaviour
    {
        public AudioSource Source;
        public float Volume = 1f; // stand-in only: the loop's authored level, set by the scene

        // Keeps its source looping at its level while enabled.
        private void Update()
        {
            if (Source == null) return;
            Source.volume = Volume;
            if (Source.isPlaying) return;
            Source.loop = true;
            Source.Play();
        }
    }

    public static class IM
    {
        public static readonly Dictionary<string, FVRObject> OD = new Dictionary<string, FVRObject>();
    }

    public class FVRObject : ScriptableObject
    {
        public GameObject Prefab; // stand-in only: what the game loads from its asset bundles

        public AnvilCallback<GameObject> GetGameObjectAsync() { return new AnvilCallback<GameObject>(Prefab, 0.1f); }
    }

    // An asset load that completes after a short time.
    public class AnvilCallback<T> : CustomYieldInstruction where T : class
    {
        private readonly T loaded;
        private readonly float readyAt;

        internal AnvilCallback(T loaded, float seconds)
        {
            this.loaded = loaded;
            readyAt = Time.time + seconds;
        }

        public override bool keepWaiting { get { return Time.time < readyAt; } }
        public T Result { get { return keepWaiting ? null : loaded; } }
    }

    // Places one of its barrels where it stands, then removes its own throwaway object. Its loader
    // collision, if still on, knocks the new barrel out of place.
    public class BrutPlacer : MonoBehaviour
    {
        public GameObject[] Barrels = new GameObject[0];
        private static readonly System.Random pick = new System.Random(3);

        private void Awake()
        {
            if (Barrels.Length == 0) return;
            GameObject barrel = Instantiate(Barrels[pick.Next(Barrels.Length)], transform.position, transform.rotation, null);
            Rigidbody body = barrel.GetComponent<Rigidbody>();
            bool colliding = GetComponentsInChildren<Collider>(true).Any(c => c.enabled)
                || GetComponentsInChildren<Rigidbody>(true).Any(r => r.detectCollisions);
            if (colliding && body != null) body.velocity = transform.rotation * new Vector3(0f, 4f, 6f);
            Destroy(gameObject);
        }
    }
}
