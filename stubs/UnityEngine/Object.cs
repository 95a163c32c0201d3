// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject, Resources, scenes). Own code, written from the
// callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52 }

    public class Object
    {
        internal bool destroyed;
        internal readonly int id;
        private static int nextId;
        public HideFlags hideFlags;
        private string objectName = "";

        public Object()
        {
            id = ++nextId;
            StandInEngine.objects.Add(this);
        }

        public virtual string name { get { return objectName; } set { objectName = value; } }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override string ToString() { return name; }

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj) && !StandInEngine.pendingDestroy.Contains(obj)) StandInEngine.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) StandInEngine.DestroyNow(obj); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject clone = StandInEngine.Clone(source, parent, position, rotation);
            if (original is GameObject) return (T)(Object)clone;
            return (T)(Object)clone.GetComponent(original.GetType());
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return StandInEngine.objects.OfType<T>().Where(o => !o.destroyed && StandInEngine.LiveAndActive(o)).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not sent to the new instance in this stub, unlike Unity's
        /// CreateInstance, which sends them.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return StandInEngine.objects.OfType<T>().Where(o => !o.destroyed).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene ownScene = StandInEngine.activeScene;
        private bool activeSelfValue = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObjectRef = this;
            components.Add(t);
        }

        public GameObject gameObject { get { return this; } }
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy
        {
            get { return activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public Scene scene
        {
            get { Transform t = transform; while (t.parent != null) t = t.parent; return t.gameObject.ownScene; }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            List<Behaviour> before = StandInEngine.Subtree(this).SelectMany(g => g.components).OfType<Behaviour>()
                .Where(b => b.isActiveAndEnabled).ToList();
            List<GameObject> wasActive = StandInEngine.Subtree(this).Where(g => g.activeInHierarchy).ToList();
            activeSelfValue = value;
            if (value)
            {
                foreach (GameObject g in StandInEngine.Subtree(this).Where(g => g.activeInHierarchy && !wasActive.Contains(g)).ToList())
                    foreach (Component c in g.components.ToList()) StandInEngine.Awaken(c);
                foreach (Behaviour b in StandInEngine.Subtree(this).SelectMany(g => g.components).OfType<Behaviour>().ToList())
                    if (b.isActiveAndEnabled && !before.Contains(b)) StandInEngine.Send(b, "OnEnable");
            }
            else
            {
                foreach (Behaviour b in before)
                {
                    if (b.isActiveAndEnabled) continue;
                    StandInEngine.Send(b, "OnDisable");
                    MonoBehaviour m = b as MonoBehaviour;
                    if (m != null) m.StopAllCoroutines();
                }
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// DisallowMultipleComponent is not checked in this stub, so a second such component is
        /// added, unlike Unity, which refuses it and returns null.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in require.types)
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRef = this;
            components.Add(c);
            StandInEngine.Register(c);
            if (activeInHierarchy)
            {
                StandInEngine.Awaken(c);
                Behaviour b = c as Behaviour;
                if (b != null && b.isActiveAndEnabled) StandInEngine.Send(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return StandInEngine.Subtree(this).Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.GetComponents<T>()).ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        // Sends a message to every component of this object that has it, as the editor does for
        // OnValidate and OnDrawGizmosSelected.
        public void SendMessage(string methodName)
        {
            // A message that no component has is skipped silently in this stub, unlike Unity,
            // whose SendMessage logs an error by default when nothing receives it.
            foreach (Component c in components.ToList()) StandInEngine.Send(c, methodName);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject { get { return gameObjectRef; } }
        public Transform transform { get { return gameObjectRef.transform; } }
        public override string name { get { return gameObjectRef.name; } set { gameObjectRef.name = value; } }
        public T GetComponent<T>() { return gameObjectRef.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObjectRef.GetComponents<T>(); }
        public T GetComponentInParent<T>() { return gameObjectRef.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObjectRef.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool enabledValue = true;
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) return;
                bool wasActive = isActiveAndEnabled;
                enabledValue = value;
                if (!isActiveAndEnabled && wasActive) StandInEngine.Send(this, "OnDisable");
                else if (isActiveAndEnabled && !wasActive)
                {
                    StandInEngine.Awaken(this);
                    StandInEngine.Send(this, "OnEnable");
                }
            }
        }
        public bool isActiveAndEnabled { get { return !destroyed && enabledValue && gameObjectRef != null && gameObjectRef.activeInHierarchy; } }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int frame;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool started;

        /// <summary>
        /// A coroutine starts here even on an inactive object, unlike Unity, which logs an error
        /// and does not start it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine();
            co.stack.Push(routine);
            coroutines.Add(co);
            StandInEngine.Step(this, co);
            return co;
        }

        public void StopAllCoroutines() { coroutines.Clear(); }
    }
}
