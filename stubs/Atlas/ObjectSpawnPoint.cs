// Stand-in for the map-loading framework's spawn point (Atlas.MappingComponents.Sandbox).
// Own code.
using System.Collections;
using FistVR;
using UnityEngine;

namespace Atlas.MappingComponents.Sandbox
{
    public class ObjectSpawnPoint : MonoBehaviour
    {
        public string ObjectId;
        public bool SpawnOnStart = true;

        // Spawns its object from the item database when the map starts.
        private IEnumerator Start()
        {
            FVRObject definition;
            if (!SpawnOnStart || ObjectId == null || !IM.OD.TryGetValue(ObjectId, out definition)) yield break;
            AnvilCallback<GameObject> loader = definition.GetGameObjectAsync();
            yield return loader;
            if (loader.Result != null) Instantiate(loader.Result, transform.position, transform.rotation, null);
        }
    }
}
