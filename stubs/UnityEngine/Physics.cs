// Stand-in for the engine's physics: colliders, rigidbodies, raycasts, ignored pairs and trigger
// overlaps, in their plainest form. Own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public sealed class Mesh : Object { }

    public class Collider : Component
    {
        [SerializeField] private bool enabledValue = true;
        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }
        public bool isTrigger;

        internal virtual bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit) { hit = new RaycastHit(); return false; }
        internal virtual bool TryGetBounds(out Bounds bounds) { bounds = new Bounds(); return false; }
    }

    // Tested by raycasts and overlaps as an oriented box; other colliders are skipped.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(ds[axis]) < 1e-9f)
                {
                    if (os[axis] < mins[axis] || os[axis] > maxs[axis]) return false;
                    continue;
                }
                float t1 = (mins[axis] - os[axis]) / ds[axis], t2 = (maxs[axis] - os[axis]) / ds[axis];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    float[] n = new float[3];
                    n[axis] = ds[axis] > 0 ? -1 : 1;
                    normal = new Vector3(n[0], n[1], n[2]);
                }
                exit = Math.Min(exit, far);
            }
            // A ray that starts inside the box does not hit it.
            if (enter > exit || enter < -1e-4f) return false;
            enter = Math.Max(0, enter);
            hit = new RaycastHit
            {
                point = origin + direction * enter, distance = enter, collider = this,
                normal = toLocal.MultiplyTransposed(normal).normalized
            };
            return true;
        }

        internal override bool TryGetBounds(out Bounds bounds)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3 low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), high = -low;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 local = new Vector3(center.x + ((corner & 1) == 0 ? -0.5f : 0.5f) * size.x,
                    center.y + ((corner & 2) == 0 ? -0.5f : 0.5f) * size.y, center.z + ((corner & 4) == 0 ? -0.5f : 0.5f) * size.z);
                Vector3 p = toWorld.MultiplyPoint3x4(local);
                low = new Vector3(Math.Min(low.x, p.x), Math.Min(low.y, p.y), Math.Min(low.z, p.z));
                high = new Vector3(Math.Max(high.x, p.x), Math.Max(high.y, p.y), Math.Max(high.z, p.z));
            }
            bounds = new Bounds((low + high) * 0.5f, high - low);
            return true;
        }
    }

    public sealed class MeshCollider : Collider { }

    public sealed class CharacterJoint : Component { }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }

    public static class Physics
    {
        private static readonly Vector3 gravity = new Vector3(0, -9.81f, 0);
        private static readonly HashSet<Tuple<Collider, Collider>> ignored = new HashSet<Tuple<Collider, Collider>>();
        private static readonly HashSet<Tuple<Collider, Collider>> touching = new HashSet<Tuple<Collider, Collider>>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in StandInEngine.Live<Collider>())
            {
                RaycastHit hit;
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0
                    || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                if (c.Raycast(origin, dir, out hit) && hit.distance <= maxDistance) hits.Add(hit);
            }
            // Hits come back sorted nearest first, unlike Unity, whose RaycastAll returns them in
            // no set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            Tuple<Collider, Collider> pair = Tuple.Create(a, b), reverse = Tuple.Create(b, a);
            if (ignore) { ignored.Add(pair); ignored.Add(reverse); }
            else { ignored.Remove(pair); ignored.Remove(reverse); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) { return ignored.Contains(Tuple.Create(a, b)); }

        internal static void Clear() { ignored.Clear(); touching.Clear(); }

        // One physics step: bodies move by their velocity (with gravity), stop on the ground below
        // them, then new overlaps with triggers are reported to both sides.
        internal static void Step(float dt)
        {
            foreach (Rigidbody body in StandInEngine.Live<Rigidbody>())
            {
                if (!body.gameObject.activeInHierarchy) continue;
                if (body.useGravity) body.velocity += gravity * dt;
                Vector3 move = body.velocity * dt;
                Collider[] own = body.GetComponentsInChildren<Collider>(true);
                float foot = 0;
                Bounds b;
                foreach (Collider c in own) if (c.enabled && c.TryGetBounds(out b)) foot = Math.Max(foot, body.position.y - b.min.y);
                RaycastHit ground = new RaycastHit();
                bool landed = false;
                if (move.y < 0 && body.detectCollisions)
                    foreach (RaycastHit hit in RaycastAll(body.position + Vector3.down * (foot - 0.01f), Vector3.down, 0.01f - move.y, ~0,
                        QueryTriggerInteraction.Ignore))
                        if (!own.Contains(hit.collider) && !own.Any(c => GetIgnoreCollision(c, hit.collider))) { ground = hit; landed = true; break; }
                if (landed)
                {
                    body.position = new Vector3(body.position.x + move.x, ground.point.y + foot, body.position.z + move.z);
                    body.velocity = Vector3.zero;
                }
                else body.position += move;
            }
            List<Collider> colliders = StandInEngine.Live<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToList();
            HashSet<Tuple<Collider, Collider>> now = new HashSet<Tuple<Collider, Collider>>();
            foreach (Collider trigger in colliders.Where(c => c.isTrigger))
            {
                Bounds tb, ob;
                // Overlap is tested on the world-aligned bounds of box colliders only, so a
                // rotated box reaches farther than in Unity, which tests the real shapes.
                if (!trigger.TryGetBounds(out tb)) continue;
                foreach (Collider other in colliders)
                {
                    if (other.gameObject == trigger.gameObject || !other.TryGetBounds(out ob) || !tb.Intersects(ob)) continue;
                    Tuple<Collider, Collider> pair = Tuple.Create(trigger, other);
                    now.Add(pair);
                    if (touching.Contains(pair)) continue;
                    // Only OnTriggerEnter is sent and no Rigidbody is needed on either side,
                    // unlike Unity, which also sends OnTriggerStay and OnTriggerExit and needs a
                    // Rigidbody on one of the pair.
                    foreach (MonoBehaviour m in trigger.GetComponents<MonoBehaviour>()) StandInEngine.Send(m, "OnTriggerEnter", other);
                    foreach (MonoBehaviour m in other.GetComponents<MonoBehaviour>()) StandInEngine.Send(m, "OnTriggerEnter", trigger);
                }
            }
            touching.Clear();
            touching.UnionWith(now);
        }
    }
}
