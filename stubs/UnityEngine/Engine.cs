// Stand-in for the Unity engine's player loop, time, messages and coroutines. Own code, written
// from the callers in src/. StandInEngine is the host's handle on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // stand-in only: runs the frames that the engine would run.
    public static class StandInEngine
    {
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static Scene activeScene = new Scene { handle = 1 };
        internal static int sceneCount = 1;
        internal static int frameCount;
        private static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        private static bool unsorted;
        private static float fixedAccumulator;

        // stand-in only: one frame of the player loop.
        public static void Frame(float deltaTime)
        {
            frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.time += deltaTime;
            AudioSettings.dspTime += deltaTime;
            RunStarts();
            fixedAccumulator += deltaTime;
            // Time.time inside FixedUpdate here is already advanced by the whole frame, unlike
            // Unity, where Time.time read from FixedUpdate gives the fixed-step time.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-5f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                SendAll("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Time.deltaTime = deltaTime;
            RunStarts();
            SendAll("Update");
            foreach (NavMeshAgent agent in Live<NavMeshAgent>()) if (agent.isActiveAndEnabled) agent.Simulate(deltaTime);
            foreach (ParticleSystem particles in Live<ParticleSystem>()) if (particles.gameObject.activeInHierarchy) particles.Advance(deltaTime);
            foreach (MonoBehaviour script in Ordered())
                foreach (Coroutine co in script.coroutines.ToList())
                    if (co.frame != frameCount && script.coroutines.Contains(co)) Step(script, co);
            SendAll("LateUpdate");
            foreach (Renderer renderer in Live<Renderer>())
                if (renderer.enabled && renderer.gameObject.activeInHierarchy)
                    foreach (MonoBehaviour script in renderer.GetComponents<MonoBehaviour>())
                        if (script.isActiveAndEnabled) Send(script, "OnWillRenderObject");
            while (pendingDestroy.Count > 0)
            {
                Object next = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(next);
            }
        }

        // stand-in only: frames of deltaTime until the seconds have passed.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-6f; t += deltaTime) Frame(deltaTime);
        }

        // stand-in only: unloads every object and clears the engine's and the game's static state.
        public static void Reset()
        {
            foreach (GameObject root in objects.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null).ToList())
                if (!root.destroyed) DestroyNow(root);
            objects.Clear(); pendingDestroy.Clear(); scripts.Clear(); awoken.Clear();
            frameCount = 0; fixedAccumulator = 0;
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0;
            Time.fixedDeltaTime = 0.02f;
            Application.isPlaying = true;
            AudioSettings.dspTime = 0;
            QualitySettings.shadowDistance = 150f; QualitySettings.shadowCascades = 4;
            Physics.Clear(); NavMesh.Clear(); Gizmos.Clear(); Debug.Messages.Clear();
            Font.ClearListeners();
            FistVR.GM.Clear();
        }

        internal static IEnumerable<T> Live<T>() where T : Object
        {
            return objects.OfType<T>().Where(o => !o.destroyed).ToList();
        }

        internal static bool LiveAndActive(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            return g == null || g.activeInHierarchy;
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.children.ToList())
                foreach (GameObject g in Subtree(child.gameObject)) yield return g;
        }

        internal static void Register(Component c)
        {
            MonoBehaviour m = c as MonoBehaviour;
            if (m == null) return;
            scripts.Add(m);
            unsorted = true;
        }

        private static List<MonoBehaviour> Ordered()
        {
            if (unsorted)
            {
                List<MonoBehaviour> sorted = scripts.OrderBy(Order).ThenBy(s => s.id).ToList();
                scripts.Clear(); scripts.AddRange(sorted);
                unsorted = false;
            }
            scripts.RemoveAll(s => s.destroyed);
            return scripts.ToList();
        }

        private static int Order(MonoBehaviour m)
        {
            DefaultExecutionOrder order = m.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            return order == null ? 0 : order.order;
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour script in Ordered())
                if (!script.started && script.isActiveAndEnabled)
                {
                    script.started = true;
                    Send(script, "Start");
                }
        }

        private static void SendAll(string message)
        {
            foreach (MonoBehaviour script in Ordered())
                if (script.isActiveAndEnabled && (script.started || message == "FixedUpdate")) Send(script, message);
        }

        internal static void Awaken(Component c)
        {
            if (c.gameObject.activeInHierarchy && awoken.Add(c)) Send(c, "Awake");
        }

        internal static object Send(Component c, string message, params object[] args)
        {
            if (c.destroyed) return null;
            string key = c.GetType().FullName + "." + message + "/" + args.Length;
            MethodInfo method;
            if (!methods.TryGetValue(key, out method))
            {
                for (Type t = c.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                methods[key] = method;
            }
            if (method == null) return null;
            object result = null;
            try { result = method.Invoke(c, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            IEnumerator routine = result as IEnumerator;
            if (message == "Start" && routine != null) ((MonoBehaviour)c).StartCoroutine(routine);
            return result;
        }

        internal static void Step(MonoBehaviour owner, Coroutine co)
        {
            WaitForSeconds wait = co.waitingOn as WaitForSeconds;
            if (wait != null && Time.time < wait.until) return;
            CustomYieldInstruction custom = co.waitingOn as CustomYieldInstruction;
            if (custom != null && custom.keepWaiting) return;
            co.waitingOn = null;
            co.frame = frameCount;
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                if (!top.MoveNext()) { co.stack.Pop(); continue; }
                object yielded = top.Current;
                if (!owner.coroutines.Contains(co)) return;
                if (yielded is WaitForSeconds)
                {
                    wait = (WaitForSeconds)yielded;
                    wait.until = Time.time + wait.seconds;
                    co.waitingOn = wait;
                    return;
                }
                custom = yielded as CustomYieldInstruction;
                if (custom != null) { if (custom.keepWaiting) { co.waitingOn = custom; return; } continue; }
                IEnumerator nested = yielded as IEnumerator;
                if (nested != null) { co.stack.Push(nested); continue; }
                return;
            }
            owner.coroutines.Remove(co);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                List<GameObject> tree = Subtree(go).ToList();
                List<Component> all = tree.SelectMany(g => g.components).ToList();
                foreach (Behaviour b in all.OfType<Behaviour>().Where(b => b.isActiveAndEnabled).ToList()) Send(b, "OnDisable");
                foreach (Component c in all) if (awoken.Contains(c)) Send(c, "OnDestroy");
                foreach (Component c in all) Forget(c);
                foreach (GameObject g in tree) Forget(g);
                Transform parent = go.transform.parent;
                if (parent != null) parent.children.Remove(go.transform);
                return;
            }
            Component component = obj as Component;
            if (component != null)
            {
                Behaviour b = component as Behaviour;
                if (b != null && b.isActiveAndEnabled) Send(b, "OnDisable");
                if (awoken.Contains(component)) Send(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            Forget(obj);
        }

        private static void Forget(Object obj)
        {
            obj.destroyed = true;
            objects.Remove(obj);
            MonoBehaviour m = obj as MonoBehaviour;
            if (m != null) m.coroutines.Clear();
        }

        internal static GameObject Clone(GameObject source, Transform parent, Vector3 position, Quaternion rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, null, map);
            root.name = source.name + "(Clone)";
            if (parent != null) { root.transform.parentRef = parent; parent.children.Add(root.transform); }
            root.transform.position = position;
            root.transform.rotation = rotation;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            List<GameObject> tree = Subtree(root).Where(g => g.activeInHierarchy).ToList();
            foreach (GameObject g in tree) foreach (Component c in g.components.ToList()) Awaken(c);
            foreach (GameObject g in tree)
                foreach (Behaviour b in g.components.OfType<Behaviour>().ToList())
                    if (b.isActiveAndEnabled) Send(b, "OnEnable");
            return root;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (parent != null) { copy.transform.parentRef = parent; parent.children.Add(copy.transform); }
            foreach (Component c in source.components.Where(c => !(c is Transform) && !c.destroyed))
            {
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.gameObjectRef = copy;
                copy.components.Add(made);
                Register(made);
                map[c] = made;
            }
            foreach (Transform child in source.transform.children) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Values that are neither engine objects nor arrays of them are copied by
                    // reference, so a List or a serializable class instance ends up shared by
                    // source and clone, and a List of engine objects keeps pointing at the
                    // originals; Unity's Instantiate gives the clone its own copies and remaps
                    // references inside them.
                    if (f.IsInitOnly || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)) continue;
                    object value = f.GetValue(from);
                    Object reference = value as Object;
                    Array array = value as Array;
                    if (reference != null && map.ContainsKey(reference)) value = map[reference];
                    else if (array != null && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            Object item = copy.GetValue(i) as Object;
                            if (item != null && map.ContainsKey(item)) copy.SetValue(map[item], i);
                        }
                        value = copy;
                    }
                    f.SetValue(to, value);
                }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; set; } = true; // setter: stand-in only
    }

    public static class Debug
    {
        // stand-in only: every message logged, errors prefixed with "Error: ".
        public static readonly List<string> Messages = new List<string>();

        public static void Log(object message)
        {
            Messages.Add(message.ToString());
            Console.WriteLine(message);
        }

        /// <summary>
        /// The context argument is ignored in this stub; in Unity it names the object the console
        /// entry points at.
        /// </summary>
        public static void LogError(object message, Object context)
        {
            Messages.Add("Error: " + message);
            Console.WriteLine("Error: " + message);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// The header text is dropped in this stub, unlike Unity's HeaderAttribute, which keeps it in
    /// its header field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    /// <summary>
    /// The tooltip text is dropped in this stub, unlike Unity's TooltipAttribute, which keeps it in
    /// its tooltip field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    /// <summary>
    /// The limits are dropped in this stub, unlike Unity's RangeAttribute, which keeps them in its
    /// min and max fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        /// <summary>
        /// Only the one- and two-type forms exist in this stub; Unity's RequireComponent also takes
        /// a third type.
        /// </summary>
        public RequireComponent(Type type) { types = new[] { type }; }
        public RequireComponent(Type type, Type type2) { types = new[] { type, type2 }; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class FormerlySerializedAs : Attribute { public FormerlySerializedAs(string oldName) { } }
}
