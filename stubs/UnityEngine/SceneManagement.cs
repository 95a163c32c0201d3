// Stand-in for the engine's scenes (UnityEngine.SceneManagement). Own code.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
    }

    public static class SceneManager
    {
        // Called by the host to hold the map in its own scene, as the game's loader does.
        public static Scene CreateScene(string sceneName)
        {
            return new Scene { handle = ++StandInEngine.sceneCount };
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Only root objects can move to another scene.");
            go.ownScene = scene;
        }
    }
}
