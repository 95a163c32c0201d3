/*
 * Spawns the barrel randomizer prefab at a configured spawn point with all of its collision turned
 * off. Start waits one frame and checks that the spawn point is set, does not spawn on its own
 * start and names the expected object ID. It then loads the prefab asynchronously and instantiates
 * it under an inactive staging object kept in this component's scene.
 * InstantiateWithoutProxyCollision disables every collider and rigidbody collision before the
 * staging parent is activated, so the copy is never active with collisions on. The staging object
 * is destroyed once the copy is gone, or when this component is destroyed.
 */
namespace GroznyjGrad
{
    using System;
    using System.Collections;
    using Atlas.MappingComponents.Sandbox;
    using FistVR;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    // H3VR's native Brut placer collides with its invisible loader and ejects
    // the selected barrel. Disable the throwaway instance's colliders at the
    // spawn point before activating it.
    [DisallowMultipleComponent]
    public sealed class GroznyjGradSafeBarrelSpawner : MonoBehaviour
    {
        public ObjectSpawnPoint SpawnPoint;
        private GameObject staging;

        private IEnumerator Start()
        {
            yield return null;
            if (SpawnPoint == null || SpawnPoint.SpawnOnStart
                || SpawnPoint.ObjectId != "BrutBarrelRandomProxy")
            {
                Debug.LogError("Invalid safe barrel spawn configuration: " + name, this);
                yield break;
            }
            if (!IM.OD.TryGetValue(SpawnPoint.ObjectId, out FVRObject definition))
            {
                Debug.LogError("Native barrel randomizer not found: " + SpawnPoint.ObjectId, this);
                yield break;
            }
            AnvilCallback<GameObject> loader = definition.GetGameObjectAsync();
            yield return loader;
            // The component may be disabled or destroyed during the load; it then stops without
            // spawning.
            if (!isActiveAndEnabled) yield break;
            GameObject prefab = loader.Result;
            if (prefab == null || prefab.GetComponent<BrutPlacer>() == null)
            {
                Debug.LogError("Expected Institution's native BrutPlacer randomizer.", this);
                yield break;
            }
            // Keep the staging object in this component's scene.
            staging = new GameObject("Temporary barrel randomizer");
            // The parent must be inactive before the instantiate call, which the static method
            // enforces. Activating it later runs the copy's Awake and OnEnable with its colliders
            // already off.
            staging.SetActive(false);
            SceneManager.MoveGameObjectToScene(staging, gameObject.scene);
            GameObject spawned = InstantiateWithoutProxyCollision(
                prefab,
                SpawnPoint.transform.position,
                SpawnPoint.transform.rotation,
                staging.transform);
            staging.SetActive(true);
            while (spawned != null) yield return null;
            // Reached once the spawned copy has been destroyed elsewhere; a destroyed Unity object
            // compares equal to null, which ends the wait loop.
            Destroy(staging);
            staging = null;
        }

        /// <summary>
        /// Throws ArgumentException for a null or active parent. Inactive children are included, so
        /// no part of the copy collides when it is switched on.
        /// </summary>
        public static GameObject InstantiateWithoutProxyCollision(GameObject prefab,
            Vector3 position, Quaternion rotation, Transform inactiveParent)
        {
            if (inactiveParent == null || inactiveParent.gameObject.activeInHierarchy)
                throw new ArgumentException("The barrel randomizer must be instantiated under an inactive parent.");
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation, inactiveParent);
            foreach (Collider collider in spawned.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (Rigidbody body in spawned.GetComponentsInChildren<Rigidbody>(true))
                body.detectCollisions = false;
            return spawned;
        }

        /// <summary>
        /// Removes a staging object left over if this component is destroyed while the copy still
        /// exists.
        /// </summary>
        private void OnDestroy()
        {
            if (staging != null) Destroy(staging);
        }
    }
}
