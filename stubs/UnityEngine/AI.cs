// Stand-in for the engine's navigation (UnityEngine.AI): flat walkable rectangles joined where
// they touch and by activated off-mesh links, path search over them, and agents that walk their
// paths and stop on links. Own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    /// <summary>
    /// Carries only position here; Unity's NavMeshHit also reports normal, distance, mask and hit.
    /// </summary>
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        internal readonly List<NavMesh.Leg> legs = new List<NavMesh.Leg>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        internal Vector3[] corners { get; set; } = new Vector3[0];
    }

    public struct OffMeshLinkData
    {
        public OffMeshLink offMeshLink { get; internal set; }
        public Vector3 startPos { get; internal set; }
        public Vector3 endPos { get; internal set; }
    }

    public sealed class OffMeshLink : Behaviour
    {
        public Transform startTransform, endTransform;
        public bool biDirectional = true, activated = true;
        public float costOverride = -1f;
    }

    public static class NavMesh
    {
        internal sealed class Surface { public Bounds Area; public int AreaIndex; }
        internal struct Leg { public Vector3 Point; public OffMeshLink Link; }

        private static readonly List<Surface> surfaces = new List<Surface>();

        // stand-in only: a flat walkable rectangle at the height of the area's center.
        public static void AddSurface(Bounds area, int areaIndex = 0)
        {
            surfaces.Add(new Surface { Area = area, AreaIndex = areaIndex });
        }

        internal static void Clear() { surfaces.Clear(); }

        private static Vector3 Closest(Surface s, Vector3 p)
        {
            return new Vector3(Mathf.Clamp(p.x, s.Area.min.x, s.Area.max.x), s.Area.center.y, Mathf.Clamp(p.z, s.Area.min.z, s.Area.max.z));
        }

        private static Surface Nearest(Vector3 p, float maxDistance, int areaMask, out Vector3 point)
        {
            Surface best = null;
            point = p;
            float bestDistance = maxDistance;
            foreach (Surface s in surfaces)
            {
                if ((areaMask & (1 << s.AreaIndex)) == 0) continue;
                Vector3 c = Closest(s, p);
                float d = Vector3.Distance(c, p);
                if (d <= bestDistance) { best = s; bestDistance = d; point = c; }
            }
            return best;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 point;
            Surface s = Nearest(sourcePosition, maxDistance, areaMask, out point);
            hit = new NavMeshHit { position = point };
            return s != null;
        }

        // Dijkstra over the surfaces: each surface is entered at one point, left toward a touching
        // surface at the nearest point of their overlap, or through an activated link.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.legs.Clear();
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            Vector3 start, end;
            Surface from = Nearest(sourcePosition, 1f, areaMask, out start), to = Nearest(targetPosition, 1f, areaMask, out end);
            if (from == null || to == null) return false;
            Dictionary<Surface, float> cost = new Dictionary<Surface, float> { { from, 0 } };
            Dictionary<Surface, Vector3> entry = new Dictionary<Surface, Vector3> { { from, start } };
            Dictionary<Surface, KeyValuePair<Surface, Leg[]>> via = new Dictionary<Surface, KeyValuePair<Surface, Leg[]>>();
            HashSet<Surface> settled = new HashSet<Surface>();
            List<OffMeshLink> links = StandInEngine.Live<OffMeshLink>().Where(l => l.activated && l.isActiveAndEnabled
                && l.startTransform != null && l.endTransform != null).ToList();
            while (true)
            {
                Surface s = cost.Keys.Where(k => !settled.Contains(k)).OrderBy(k => cost[k]).FirstOrDefault();
                if (s == null || s == to) break;
                settled.Add(s);
                Vector3 at = entry[s];
                foreach (Surface n in surfaces)
                {
                    if (n == s || (areaMask & (1 << n.AreaIndex)) == 0 || Math.Abs(n.Area.center.y - s.Area.center.y) > 0.3f) continue;
                    float minX = Math.Max(s.Area.min.x, n.Area.min.x), maxX = Math.Min(s.Area.max.x, n.Area.max.x);
                    float minZ = Math.Max(s.Area.min.z, n.Area.min.z), maxZ = Math.Min(s.Area.max.z, n.Area.max.z);
                    if (minX > maxX + 0.05f || minZ > maxZ + 0.05f) continue;
                    Vector3 portal = new Vector3(Mathf.Clamp(at.x, minX, Math.Max(minX, maxX)), n.Area.center.y,
                        Mathf.Clamp(at.z, minZ, Math.Max(minZ, maxZ)));
                    Relax(s, n, cost[s] + Vector3.Distance(at, portal), portal, new[] { new Leg { Point = portal } }, cost, entry, via);
                }
                foreach (OffMeshLink link in links)
                    for (int direction = 0; direction < (link.biDirectional ? 2 : 1); direction++)
                    {
                        Transform a = direction == 0 ? link.startTransform : link.endTransform, b = direction == 0 ? link.endTransform : link.startTransform;
                        Vector3 onStart, onEnd;
                        if (Nearest(a.position, 1f, areaMask, out onStart) != s) continue;
                        Surface n = Nearest(b.position, 1f, areaMask, out onEnd);
                        if (n == null) continue;
                        float length = Vector3.Distance(onStart, onEnd) * (link.costOverride >= 0 ? link.costOverride : 1f);
                        Relax(s, n, cost[s] + Vector3.Distance(at, onStart) + length, onEnd,
                            new[] { new Leg { Point = onStart }, new Leg { Point = onEnd, Link = link } }, cost, entry, via);
                    }
            }
            Surface last = to;
            if (!cost.ContainsKey(to))
            {
                last = cost.Keys.OrderBy(k => Vector3.Distance(Closest(k, targetPosition), targetPosition)).First();
                end = Closest(last, targetPosition);
            }
            List<Leg> legs = new List<Leg> { new Leg { Point = end } };
            for (Surface s = last; via.ContainsKey(s); s = via[s].Key) legs.InsertRange(0, via[s].Value);
            path.legs.AddRange(legs);
            path.corners = new[] { start }.Concat(legs.Select(l => l.Point)).ToArray();
            path.status = last == to ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        private static void Relax(Surface from, Surface to, float total, Vector3 at, Leg[] legs, Dictionary<Surface, float> cost,
            Dictionary<Surface, Vector3> entry, Dictionary<Surface, KeyValuePair<Surface, Leg[]>> via)
        {
            float known;
            if (cost.TryGetValue(to, out known) && known <= total) return;
            cost[to] = total;
            entry[to] = at;
            via[to] = new KeyValuePair<Surface, Leg[]>(from, legs);
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool updatePosition = true, updateRotation = true, autoRepath = true, autoTraverseOffMeshLink = true;
        public int areaMask = -1;
        public Vector3 velocity { get; set; }
        public Vector3 destination { get; private set; }

        private readonly List<NavMesh.Leg> legs = new List<NavMesh.Leg>();
        private Vector3 simulated;
        private bool onMesh, stopped;
        private OffMeshLinkData link;

        public bool isOnNavMesh { get { return isActiveAndEnabled && onMesh; } }
        public bool isOnOffMeshLink { get { return link.offMeshLink != null; } }
        public OffMeshLinkData currentOffMeshLinkData { get { return link; } }
        public Vector3 nextPosition { get { return simulated; } set { simulated = value; } }

        private void OnEnable() { Warp(transform.position); }
        private void OnDisable() { onMesh = false; legs.Clear(); link = new OffMeshLinkData(); velocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition)
        {
            NavMeshHit hit;
            legs.Clear();
            link = new OffMeshLinkData();
            velocity = Vector3.zero;
            onMesh = NavMesh.SamplePosition(newPosition, out hit, 1f, areaMask);
            simulated = onMesh ? hit.position : newPosition;
            transform.position = simulated;
            return onMesh;
        }

        public void Stop() { stopped = true; velocity = Vector3.zero; }
        public void Resume() { stopped = false; }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            return NavMesh.CalculatePath(isOnOffMeshLink ? link.startPos : simulated, targetPosition, areaMask, path);
        }

        /// <summary>
        /// The path is worked out at once and takes effect in the same frame; Unity's agent may
        /// compute it over later frames, with pathPending true meanwhile.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            if (!isOnNavMesh) return false;
            NavMeshPath path = new NavMeshPath();
            legs.Clear();
            if (!NavMesh.CalculatePath(isOnOffMeshLink ? link.endPos : simulated, target, areaMask, path)) return false;
            legs.AddRange(path.legs);
            return true;
        }

        public bool SetPath(NavMeshPath path)
        {
            legs.Clear();
            legs.AddRange(path.legs);
            if (path.corners.Length > 0) destination = path.corners[path.corners.Length - 1];
            return path.status != NavMeshPathStatus.PathInvalid;
        }

        public void ResetPath() { legs.Clear(); link = new OffMeshLinkData(); }

        public void CompleteOffMeshLink()
        {
            if (!isOnOffMeshLink) return;
            simulated = link.endPos;
            link = new OffMeshLinkData();
            if (updatePosition) transform.position = simulated;
        }

        // The engine's navigation update for one frame.
        internal void Simulate(float dt)
        {
            if (!onMesh) return;
            Vector3 before = simulated;
            if (isOnOffMeshLink)
            {
                if (!autoTraverseOffMeshLink || stopped) return;
                simulated = MoveTowards(simulated, link.endPos, speed * dt);
                if (simulated == link.endPos) CompleteOffMeshLink();
            }
            else if (legs.Count > 0 && !stopped)
            {
                NavMesh.Leg leg = legs[0];
                if (leg.Link != null)
                {
                    if (!leg.Link.activated || !leg.Link.isActiveAndEnabled)
                    {
                        if (autoRepath) SetDestination(destination);
                        return;
                    }
                    legs.RemoveAt(0);
                    link = new OffMeshLinkData { offMeshLink = leg.Link, startPos = simulated, endPos = leg.Point };
                    velocity = Vector3.zero;
                    return;
                }
                simulated = MoveTowards(simulated, leg.Point, speed * dt);
                if (simulated == leg.Point) legs.RemoveAt(0);
            }
            velocity = dt > 0 ? (simulated - before) / dt : Vector3.zero;
            Vector3 flat = new Vector3(velocity.x, 0, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.AngleAxis(Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, Vector3.up);
            if (updatePosition) transform.position = simulated;
        }

        private static Vector3 MoveTowards(Vector3 from, Vector3 to, float step)
        {
            Vector3 gap = to - from;
            return gap.magnitude <= step ? to : from + gap.normalized * step;
        }
    }
}
