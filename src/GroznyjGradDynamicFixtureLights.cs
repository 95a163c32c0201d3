/*
 * Copies the settings of enabled, active baked lights into serializable Fixture records while
 * editing. At play time it keeps a pool of up to eight realtime lights that re-light only the
 * actor and interactable layers near the player's head. On an unscaled timer, UpdateLights ranks
 * fixtures by squared distance into eight sorted slots and skips any whose line to the head is
 * blocked by Environment geometry. It copies each survivor's transform, type, color, scaled
 * intensity and capped range onto pool lights in rank order. Unused pool lights are disabled, and
 * losing the player or disabling the component turns every pool light off.
 */
namespace GroznyjGrad
{
    using System;
    using FistVR;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    // Static fixtures stay baked. A fixed pool of realtime lights re-lights
    // only actors and interactables around the player.
    public sealed class GroznyjGradDynamicFixtureLights : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of one baked light's transform and settings, so play mode can rebuild the light
        /// without reading the Light component.
        /// </summary>
        [Serializable]
        public sealed class Fixture
        {
            public Transform Source;
            public LightType Type;
            public Color Color;
            public float Intensity;
            public float Range;
            public float SpotAngle;
        }

        [Tooltip("Authoring references. Runtime uses saved settings and transforms, even if baked Light components are stripped.")]
        public Light[] BakedFixtures = new Light[0];
        /// <summary>
        /// Written only by RefreshAuthoringSettings, in BakedFixtures order, with null, disabled
        /// and inactive lights left out.
        /// </summary>
        [HideInInspector] public Fixture[] Fixtures = new Fixture[0];
        [HideInInspector] public Light[] DynamicLights = new Light[0];

        /// <summary>
        /// EnsurePool clamps this to the eight ranking slots; 0 gives an empty pool, and
        /// UpdateLights then returns 0.
        /// </summary>
        [Range(0, 8)] public int ActiveBudget = 4;
        /// <summary>
        /// Squared once in UpdateLights and compared with squared distances, so no square root is
        /// taken per fixture.
        /// </summary>
        public float ActivationDistance = 8f;
        [Range(0f, 2f)] public float IntensityScale = 0.5f;
        public float MaximumRange = 6f;
        public float CheckSeconds = 0.25f;

        private float nextCheck;
        private Light[] pool = new Light[0];
        /// <summary>
        /// Holds Fixtures indices sorted by ascending squared distance, with -1 in empty slots;
        /// distances keeps the matching squared values at the same positions.
        /// </summary>
        private readonly int[] nearest = new int[8];
        private readonly float[] distances = new float[8];
        private int actorMask;
        private int environmentMask;

        public int RuntimeLightCount { get { return pool.Length; } }

        /// <summary>
        /// Returns false in play mode without touching anything. Otherwise it returns true if the
        /// array was resized or any entry replaced; entries whose stored values match exactly are
        /// kept. Example: three baked lights, one of them disabled, give a two-entry array.
        /// </summary>
        public bool RefreshAuthoringSettings()
        {
            if (Application.isPlaying) return false;
            int active = 0;
            foreach (Light source in BakedFixtures)
                if (source != null && source.enabled && source.gameObject.activeInHierarchy)
                    active++;
            // A new array starts with every entry null, so the loop below rebuilds each one and
            // the result is true.
            bool changed = Fixtures == null || Fixtures.Length != active;
            if (changed) Fixtures = new Fixture[active];
            int index = 0;
            foreach (Light source in BakedFixtures)
            {
                if (source == null || !source.enabled || !source.gameObject.activeInHierarchy)
                    continue;
                Fixture current = Fixtures[index];
                bool matches = current != null
                    && current.Source == source.transform
                    && current.Type == source.type
                    && current.Color == source.color
                    && current.Intensity == source.intensity
                    && current.Range == source.range
                    && current.SpotAngle == source.spotAngle;
                if (!matches)
                {
                    Fixtures[index] = new Fixture
                    {
                        Source = source.transform,
                        Type = source.type,
                        Color = source.color,
                        Intensity = source.intensity,
                        Range = source.range,
                        SpotAngle = source.spotAngle
                    };
                    changed = true;
                }
                index++;
            }
            return changed;
        }

        /// <summary>
        /// Keeps the snapshot in step with inspector edits to this component.
        /// </summary>
        private void OnValidate() { RefreshAuthoringSettings(); }

        private void Awake()
        {
            // EnsurePool copies actorMask onto each new light, so the masks must be set before the
            // pool is built below.
            actorMask = LayerMask.GetMask("Interactable", "NoSelfCol", "AgentBody",
                                          "PlayerHead", "HandTrigger");
            environmentMask = LayerMask.GetMask("Environment");
            EnsurePool();
        }
        private void EnsurePool()
        {
            // Edit mode never creates runtime lights.
            if (!Application.isPlaying) return;
            int wanted = Mathf.Clamp(ActiveBudget, 0, nearest.Length);
            if (pool.Length == wanted) return;
            // A changed budget destroys every existing pool light and builds a fresh set, instead
            // of resizing the pool.
            foreach (Light light in pool)
            {
                if (light != null)
                {
                    light.enabled = false;
                    Destroy(light.gameObject);
                }
            }
            pool = new Light[wanted];
            for (int i = 0; i < wanted; i++)
            {
                var holder = new GameObject("Realtime fixture light " + (i + 1));
                holder.transform.SetParent(transform, false);
                var light = holder.AddComponent<Light>();
                light.enabled = false;
                // With no shadows, no bounce and forced per-pixel rendering, each light adds only
                // direct light, limited by the culling mask to actor layers.
                light.shadows = LightShadows.None;
                light.bounceIntensity = 0f;
                light.cullingMask = actorMask;
                light.renderMode = LightRenderMode.ForcePixel;
                pool[i] = light;
            }
        }

        /// <summary>
        /// Returns the number of pool lights turned on for this head position. A fixture qualifies
        /// only when its source is active, it lies within ActivationDistance, and the linecast to
        /// the head hits no Environment collider.
        /// </summary>
        public int UpdateLights(Vector3 head)
        {
            EnsurePool();
            if (pool.Length == 0) return 0;
            for (int i = 0; i < nearest.Length; i++)
            {
                nearest[i] = -1;
                distances[i] = float.PositiveInfinity;
            }
            float maximum = ActivationDistance * ActivationDistance;
            for (int f = 0; f < Fixtures.Length; f++)
            {
                Fixture fixture = Fixtures[f];
                if (fixture == null || fixture.Source == null
                    || !fixture.Source.gameObject.activeInHierarchy) continue;
                float d = (head - fixture.Source.position).sqrMagnitude;
                if (d > maximum) continue;
                // Insertion into the sorted slots: the first slot holding a larger distance takes
                // this fixture, later entries shift down one, and the last entry drops off.
                // Example: 1, 4, 9 plus a new 2 becomes 1, 2, 4, 9. Equal distances keep the
                // earlier fixture first.
                for (int slot = 0; slot < nearest.Length; slot++)
                {
                    if (d < distances[slot])
                    {
                        for (int move = nearest.Length - 1; move > slot; move--)
                        {
                            nearest[move] = nearest[move - 1];
                            distances[move] = distances[move - 1];
                        }
                        nearest[slot] = f;
                        distances[slot] = d;
                        break;
                    }
                }
            }

            int assigned = 0;
            // Walks the slots nearest first, so a blocked fixture lets a farther one take its pool
            // light until the pool is full.
            for (int slot = 0; slot < nearest.Length && assigned < pool.Length; slot++)
            {
                if (nearest[slot] < 0) continue;
                Fixture fixture = Fixtures[nearest[slot]];
                Vector3 start = fixture.Source.position;
                Vector3 direction = (head - start).normalized;
                // The cast starts 0.05 units toward the head, so it does not begin exactly at the
                // fixture's position.
                if (Physics.Linecast(start + direction * 0.05f, head,
                    environmentMask, QueryTriggerInteraction.Ignore)) continue;
                Light light = pool[assigned++];
                light.transform.position = fixture.Source.position;
                light.transform.rotation = fixture.Source.rotation;
                light.type = fixture.Type;
                light.color = fixture.Color;
                // Example: intensity 2 with scale 0.5 gives 1, and a baked range of 10 is capped
                // to the default 6.
                light.intensity = fixture.Intensity * IntensityScale;
                light.range = Mathf.Min(MaximumRange, fixture.Range);
                light.spotAngle = fixture.SpotAngle;
                light.enabled = true;
            }
            // Pool lights not used this round are switched off, so none keep a stale placement.
            for (int i = assigned; i < pool.Length; i++)
                pool[i].enabled = false;
            return assigned;
        }

        private void Update()
        {
            // Unscaled time keeps the check rate independent of time scale; CheckSeconds below 0.1
            // acts as 0.1.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + Mathf.Max(0.1f, CheckSeconds);
            // Without a game manager, player body or head, all pool lights go dark instead of
            // staying at their last placement.
            if (GM.Instance == null || GM.CurrentPlayerBody == null
                || GM.CurrentPlayerBody.Head == null) DisableLights();
            else UpdateLights(GM.CurrentPlayerBody.Head.position);
        }
        public void DisableLights()
        {
            foreach (Light light in pool)
                if (light != null) light.enabled = false;
        }
        private void OnDisable() { DisableLights(); }
    }
}
