/*
 * Points the player's movement raycasts at layer 12 geometry instead of layer 19 while this
 * component is enabled. It also keeps layer 12 query colliders switched on only while their source
 * colliders are on. OnEnable enables the MovementColliders, wraps each barrier it finds, syncs the
 * proxies, then polls for the movement manager so it can rewrite that manager's masks. A Harmony
 * postfix on barrier placement wraps barriers placed later, reaching the live instance through the
 * static active field. Disabling or destroying the component removes the created children and puts
 * the masks back.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace GroznyjGrad
{
    // The map's navigation collision for locomotion is its NavBlock hull and
    // dynamic holding-barrier boxes. Full gameplay Environment remains excluded
    // from locomotion so projectiles and bodies continue to use it.
    public sealed class GroznyjGradSourceMovement : MonoBehaviour
    {
        [HideInInspector] public Collider[] DetailedWorld = new Collider[0];
        /// <summary>
        /// Enabled in OnEnable and disabled in OnDisable, during play mode only.
        /// </summary>
        [HideInInspector] public MeshCollider[] MovementColliders = new MeshCollider[0];
        [HideInInspector] public Mesh[] NavigationMeshes = new Mesh[0];
        /// <summary>
        /// Authored pairs; each Query is kept enabled only while its Original exists and is
        /// enabled.
        /// </summary>
        [HideInInspector] public Proxy[] PropQueries = new Proxy[0];
        /// <summary>
        /// Proxies built at runtime by TrackBarrier; entries whose Query has been destroyed are
        /// pruned in SyncProxies.
        /// </summary>
        private readonly List<Proxy> dynamicCover = new List<Proxy>();

        FVRMovementManager mover;
        /// <summary>
        /// Masks saved and written by Apply, so Restore can tell whether something else changed
        /// them afterwards.
        /// </summary>
        int originalTraversal, originalSearch, appliedTraversal, appliedSearch;
        float nextProxySync;
        /// <summary>
        /// Lets the static TrackBarrier, called from the patch, find the enabled instance.
        /// </summary>
        static GroznyjGradSourceMovement active;

        [System.Serializable]
        public class Proxy
        {
            public Collider Original, Query;
        }

        void OnEnable()
        {
            if (!Application.isPlaying) return;
            // Set before TrackBarrier runs below, because TrackBarrier returns early while active
            // is null.
            active = this;
            foreach (MeshCollider collider in MovementColliders) if (collider != null) collider.enabled = true;
            foreach (TNH_DestructibleBarrier barrier in Object.FindObjectsOfType<TNH_DestructibleBarrier>()) TrackBarrier(barrier);
            SyncProxies();
            StartCoroutine(Attach());
        }

        IEnumerator Attach()
        {
            // Retries up to 60 times, half a second apart (about 30 seconds), and stops early if
            // this component is disabled.
            for (int attempt = 0; attempt < 60 && isActiveAndEnabled; attempt++)
            {
                FVRMovementManager target = Object.FindObjectOfType<FVRMovementManager>();
                if (target)
                {
                    Apply(target);
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        public void Apply(FVRMovementManager target)
        {
            // Undoing any earlier target first stops a second Apply from saving already-modified
            // masks as the originals.
            Restore();
            if (!target) return;
            mover = target;
            originalTraversal = target.LM_TeleCast;
            originalSearch = target.LM_PointSearch;
            // Clears bit 19 and sets bit 12; a mask with only bits 0 and 19 set (0x80001) becomes
            // 0x1001.
            appliedTraversal = (originalTraversal & ~(1 << 19)) | (1 << 12);
            appliedSearch = (originalSearch & ~(1 << 19)) | (1 << 12);
            mover.LM_TeleCast = appliedTraversal;
            mover.LM_PointSearch = appliedSearch;
            if (Application.isPlaying) Debug.Log("Groznyj Grad source traversal active; native movement uses NavBlock geometry, Environment remains available to projectile/body physics.");
        }

        public void Restore()
        {
            if (!mover) return;
            int current = mover.LM_TeleCast;
            // If the mask is unchanged since Apply, the exact original returns; otherwise the
            // current value is kept and only bit 19 is re-added if it was originally set.
            mover.LM_TeleCast = current == appliedTraversal ? originalTraversal : (current | (originalTraversal & (1 << 19)));
            current = mover.LM_PointSearch;
            mover.LM_PointSearch = current == appliedSearch ? originalSearch : (current | (originalSearch & (1 << 19)));
            mover = null;
        }

        void LateUpdate()
        {
            // Uses unscaled time so syncing continues when timeScale is 0, and limits syncing to
            // once every 0.1 seconds.
            if (Time.unscaledTime < nextProxySync) return;
            nextProxySync = Time.unscaledTime + 0.1f;
            SyncProxies();
        }

        void SyncProxies()
        {
            foreach (Proxy proxy in PropQueries)
            {
                if (proxy.Query == null) continue;
                bool on = proxy.Original != null && proxy.Original.enabled;
                if (proxy.Query.enabled != on) proxy.Query.enabled = on;
            }
            // Iterates backwards so RemoveAt does not shift unvisited entries.
            for (int index = dynamicCover.Count - 1; index >= 0; index--)
            {
                Proxy proxy = dynamicCover[index];
                if (proxy.Query == null) dynamicCover.RemoveAt(index);
                else
                {
                    bool on = proxy.Original != null && proxy.Original.enabled;
                    if (proxy.Query.enabled != on) proxy.Query.enabled = on;
                }
            }
        }

        // This follows the game's own holding-barrier object. The original
        // Environment collider remains active for bodies and projectiles;
        // only the query child is on TeleCast/PointSearch.
        internal static void TrackBarrier(TNH_DestructibleBarrier barrier)
        {
            if (active == null || !active.isActiveAndEnabled || barrier == null) return;
            BoxCollider[] colliders = barrier.GetComponents<BoxCollider>();
            for (int index = 0; index < colliders.Length; index++)
            {
                BoxCollider original = colliders[index];
                // Skips triggers, boxes not on layer 19 and boxes already wrapped, so the OnEnable
                // scan plus the InitToPlace postfix never duplicate a child.
                if (original.isTrigger || original.gameObject.layer != 19 || active.dynamicCover.Exists(p => p.Original == original)) continue;
                GameObject child = new GameObject("Player movement collision");
                child.layer = 12;
                // With worldPositionStays false and the same center and size, the child box
                // inherits the original's transform and matches its shape exactly.
                child.transform.SetParent(original.transform, false);
                BoxCollider proxy = child.AddComponent<BoxCollider>();
                proxy.center = original.center;
                proxy.size = original.size;
                proxy.enabled = original.enabled;
                active.dynamicCover.Add(new Proxy { Original = original, Query = proxy });
            }
        }

        void ClearDynamicCover()
        {
            foreach (Proxy proxy in dynamicCover)
            {
                if (proxy.Query == null) continue;
                proxy.Query.enabled = false;
                // Destroy is deferred during play; edit mode needs DestroyImmediate.
                if (Application.isPlaying) Object.Destroy(proxy.Query.gameObject);
                else Object.DestroyImmediate(proxy.Query.gameObject);
            }
            dynamicCover.Clear();
            // Only clears the static reference if it still points at this instance.
            if (active == this) active = null;
        }

        void OnDisable()
        {
            ClearDynamicCover();
            // Outside play mode, only the runtime children are cleaned up.
            if (!Application.isPlaying) return;
            StopAllCoroutines();
            Restore();
            foreach (MeshCollider collider in MovementColliders) if (collider != null) collider.enabled = false;
            foreach (Proxy proxy in PropQueries) if (proxy.Query != null) proxy.Query.enabled = false;
        }

        void OnDestroy()
        {
            ClearDynamicCover();
            Restore();
        }
    }

    [HarmonyPatch(typeof(TNH_DestructibleBarrier), "InitToPlace")]
    static class GroznyjGradHoldBarrierMovementPatch
    {
        /// <summary>
        /// Runs after the game's InitToPlace, so barriers placed after OnEnable also get a movement
        /// proxy.
        /// </summary>
        static void Postfix(TNH_DestructibleBarrier __instance)
        {
            GroznyjGradSourceMovement.TrackBarrier(__instance);
        }
    }
}
