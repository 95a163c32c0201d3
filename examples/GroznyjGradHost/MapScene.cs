/*
 * Builds a test map entirely in code: a once-only plugin object, flat walkable ground patches that
 * also register navigation surfaces, a catapult tree with one jump route and its button panel, the
 * player's camera rig with the game's GM and SM managers, and an AI Sosig. Each builder starts its
 * root through Make with no parent, which leaves the root inactive. It then adds components, wires
 * their fields on the children and activates the root last, so under Unity's rules each
 * component's Awake and OnEnable run only after its references are set. The catapult's parts and
 * the Sosig reach each other only through these wired fields. The two ground patches are placed so
 * that the route's link is the only navigation path between them, and BuildPlayer also publishes
 * the rig through GM's static fields.
 */
using FistVR;
using GroznyjGrad;
using UnityEngine;
using UnityEngine.AI;

namespace GroznyjGradHost
{
    // The host's part: loads the plugin as the mod loader does and builds the map's scene objects in
    // code as the scene file would hold them. Each object tree is built inactive, its fields set,
    // then activated, as a scene load does.
    public static class MapScene
    {
        /// <summary>
        /// These are local positions under Route A, which sits at the origin under a root at the
        /// origin, so they are world positions too. LinkStart (z -2) falls inside the first ground
        /// patch (z -8 to 2) and LinkEnd (z 28) inside the second (z 25 to 35), so each end lies on
        /// a nav surface; Program measures landings against LinkEnd.
        /// </summary>
        public static readonly Vector3 LinkStart = new Vector3(0, 0, -2), LinkEnd = new Vector3(0, 0, 28);
        /// <summary>
        /// Static and never reset, so only the first LoadPlugin call in a process creates the
        /// plugin object.
        /// </summary>
        private static bool pluginLoaded;

        /// <summary>
        /// Holds the catapult parts that the host script drives or inspects after BuildCatapult
        /// returns.
        /// </summary>
        public sealed class CatapultSite
        {
            public GroznyjGradCatapult Catapult;
            public GroznyjGradCatapultRoute Route;
            public GroznyjGradCatapultPlayer Player;
            public GroznyjGradCatapultButton Button, CancelButton;
            public GroznyjGradCatapultHandle Handle;
            public Collider PhysicalSeat;
        }

        /// <summary>
        /// What BuildPlayer hands back: the movement manager on the rig root, the body, and the
        /// main hand, which is the one with a collider.
        /// </summary>
        public sealed class Rig
        {
            public FVRMovementManager Movement;
            public FVRPlayerBody Body;
            public FVRViveHand Hand;
        }

        // The mod loader creates the plugin once per game session.
        public static void LoadPlugin()
        {
            if (pluginLoaded) return;
            pluginLoaded = true;
            // Unlike the map objects, this object is not made through Make, so it is active at
            // once and the plugin component wakes as soon as it is added.
            new GameObject("BepInEx plugin").AddComponent<GroznyjGradPlugin>();
        }

        /// <summary>
        /// A root (parent null) is switched off while it still has no components, so whatever the
        /// caller adds stays dormant until the caller calls SetActive(true); a child stays active
        /// itself and simply follows its root. SetParent with false keeps local values, and
        /// localPosition is set afterwards, so it is relative to the parent, or is the world
        /// position for a root.
        /// </summary>
        public static GameObject Make(string name, Transform parent, Vector3 localPosition, int layer = 0)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            if (parent == null) go.SetActive(false);
            else go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>
        /// The box is centred on the object's origin; a trigger box takes no part in physical
        /// collisions.
        /// </summary>
        public static BoxCollider Box(GameObject go, Vector3 size, bool trigger = false)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        // Walkable ground: a nav surface and an Environment box whose top is at the surface.
        public static void Ground(Vector3 center, Vector3 size)
        {
            // The nav surface is flat, at center.y, and measures size.x by size.z; the collider is
            // a 1 m tall box lowered by half a metre so its top face meets the surface. For center
            // (0,0,-3) and size (10,0,10): surface x -5 to 5, z -8 to 2 at y 0; box centre at y
            // -0.5, top at y 0.
            NavMesh.AddSurface(new Bounds(center, new Vector3(size.x, 0, size.z)));
            GameObject ground = Make("Ground", null, center + Vector3.down * 0.5f, LayerMask.NameToLayer("Environment"));
            Box(ground, new Vector3(size.x, 1, size.z));
            // Nothing else needs wiring here, so the inactive root from Make is activated at once.
            ground.SetActive(true);
        }

        // The catapult at the origin with one route from LinkStart to LinkEnd, and its player interface.
        public static CatapultSite BuildCatapult()
        {
            // Two 10 by 10 m patches, z -8 to 2 and z 25 to 35, with a 23 m gap between them;
            // navigation surfaces join only where they touch, so the route's one-way link is the
            // only way from the first patch to the second.
            Ground(new Vector3(0, 0, -3), new Vector3(10, 0, 10));
            Ground(new Vector3(0, 0, 30), new Vector3(10, 0, 10));
            CatapultSite site = new CatapultSite();
            GameObject root = Make("Catapult", null, Vector3.zero);
            site.Catapult = root.AddComponent<GroznyjGradCatapult>();
            // Pivot chain: AimPivot at the root, ArmPivot 1 m up, SeatPivot 0.5 m above that,
            // LaunchOrigin 0.2 m above the seat. With no rotation applied, the seat is at (0, 1.5,
            // 0) and the launch origin at (0, 1.7, 0), and everything parented under SeatPivot
            // (seat collider, handle, chair indicator) moves with it.
            Transform aim = Make("AimPivot", root.transform, Vector3.zero).transform;
            Transform arm = Make("ArmPivot", aim, new Vector3(0, 1, 0)).transform;
            Transform seat = Make("SeatPivot", arm, new Vector3(0, 0.5f, 0)).transform;
            Transform origin = Make("LaunchOrigin", seat, new Vector3(0, 0.2f, 0)).transform;
            site.PhysicalSeat = Box(Make("Physical Seat", seat, Vector3.zero, LayerMask.NameToLayer("Environment")), new Vector3(0.6f, 0.1f, 0.6f));
            // The handle sits 0.4 m to the side of the seat and 0.3 m above it, at world (0.4,
            // 1.8, 0) at rest.
            GameObject handle = Make("Handle", seat, new Vector3(0.4f, 0.3f, 0), LayerMask.NameToLayer("Interactable"));
            Box(handle, new Vector3(0.1f, 0.1f, 0.3f));
            site.Handle = handle.AddComponent<GroznyjGradCatapultHandle>();
            site.Catapult.AimPivot = aim; site.Catapult.ArmPivot = arm; site.Catapult.SeatPivot = seat;

            GameObject routeObject = Make("Route A", root.transform, Vector3.zero);
            site.Route = routeObject.AddComponent<GroznyjGradCatapultRoute>();
            // These lookups expect that adding GroznyjGradCatapultRoute has also added an
            // OffMeshLink and a NavMeshLinkExtension to the same object; GetComponent gives null
            // for a missing one, and the next line would then throw.
            OffMeshLink link = routeObject.GetComponent<OffMeshLink>();
            link.startTransform = Make("Link Start", routeObject.transform, LinkStart).transform;
            link.endTransform = Make("Link End", routeObject.transform, LinkEnd).transform;
            link.biDirectional = false;
            NavMeshLinkExtension extension = routeObject.GetComponent<NavMeshLinkExtension>();
            extension.Link = link;
            extension.Type = NavMeshLinkExtension.NavMeshLinkType.Jump;
            extension.JumpCurve = new AnimationCurve(new Keyframe(0, 0, 4, 4), new Keyframe(0.5f, 1, 0, 0), new Keyframe(1, 0, -4, -4));
            extension.MaxJumpHeight = 8f;
            // Route and catapult point at each other: the route gets the catapult, the launch
            // origin on the seat, the link and the extension, and the catapult lists this single
            // route in Routes.
            site.Route.Catapult = site.Catapult; site.Route.LaunchOrigin = origin; site.Route.Link = link; site.Route.Extension = extension;
            site.Catapult.Routes = new[] { site.Route };

            // The panel is a child of the root, not of the seat, so it stays put when the arm
            // moves; Status, Ready highlight and both buttons hang under it, while Trajectory sits
            // at the root and Chair indicator on the seat.
            GameObject panel = Make("Interface", root.transform, new Vector3(1.5f, 1.2f, -1.5f));
            site.Player = panel.AddComponent<GroznyjGradCatapultPlayer>();
            site.Player.Catapult = site.Catapult; site.Player.Handle = site.Handle; site.Player.Interface = panel.transform;
            // Player and handle refer to each other, as do the player and each button through
            // button.Player.
            site.Handle.Player = site.Player;
            site.Player.Status = Make("Status", panel.transform, new Vector3(0, 0.4f, 0)).AddComponent<TextMesh>();
            site.Player.Trajectory = Make("Trajectory", root.transform, Vector3.zero).AddComponent<LineRenderer>();
            site.Player.ReadyHighlight = Make("Ready highlight", panel.transform, Vector3.zero);
            site.Player.ChairIndicator = Make("Chair indicator", seat, Vector3.zero);
            // The destination button carries 0 and the cancel button -1; both go into Buttons in
            // that order.
            site.Button = Button(site.Player, panel.transform, "Destination A", 0, new Vector3(-0.2f, 0, 0));
            site.CancelButton = Button(site.Player, panel.transform, "Cancel", -1, new Vector3(0.2f, 0, 0));
            site.Player.Buttons = new[] { site.Button, site.CancelButton };
            root.SetActive(true);
            return site;
        }

        /// <summary>
        /// Builds one panel button: a thin 0.2 by 0.2 by 0.05 m trigger box, the button component
        /// with its player and destination, a MeshRenderer on the same object as its background,
        /// and a TextMesh child as its label. It is parented under the still inactive panel, so it
        /// wakes with the catapult root.
        /// </summary>
        private static GroznyjGradCatapultButton Button(GroznyjGradCatapultPlayer player, Transform panel, string name, int destination, Vector3 at)
        {
            GameObject go = Make(name, panel, at);
            Box(go, new Vector3(0.2f, 0.2f, 0.05f), true);
            GroznyjGradCatapultButton button = go.AddComponent<GroznyjGradCatapultButton>();
            button.Player = player;
            button.Destination = destination;
            button.Background = go.AddComponent<MeshRenderer>();
            button.Label = Make("Label", go.transform, Vector3.zero).AddComponent<TextMesh>();
            return button;
        }

        // The game's managers and the player's rig, standing at feet.
        public static Rig BuildPlayer(Vector3 feet)
        {
            // GM needs no fields, so it is activated on the same line; SM gets its UI audio source
            // and clip list before it is activated.
            Make("GM", null, Vector3.zero).AddComponent<GM>().gameObject.SetActive(true);
            GameObject sm = Make("SM", null, Vector3.zero);
            SM sound = sm.AddComponent<SM>();
            sound.UISource = sm.AddComponent<AudioSource>();
            // The clip is 4410 samples on one channel at 44100 Hz, so 0.1 s long, and it is the
            // only entry in GlobalUIClips.
            sound.GlobalUIClips = new[] { AudioClip.Create("Beep", 4410, 1, 44100, false) };
            sm.SetActive(true);

            Rig rig = new Rig();
            // Rig layout from feet: Head 1.7 m up, Hand 1.2 m up and 0.3 m along +x and forward,
            // Other hand mirrored to -x. With Program's feet at (0,0,-1), the head is at (0, 1.7,
            // -1).
            GameObject root = Make("[CameraRig]", null, feet);
            rig.Movement = root.AddComponent<FVRMovementManager>();
            Transform head = Make("Head", root.transform, new Vector3(0, 1.7f, 0), LayerMask.NameToLayer("PlayerHead")).transform;
            GameObject hand = Make("Hand", root.transform, new Vector3(0.3f, 1.2f, 0.3f), LayerMask.NameToLayer("HandTrigger"));
            Box(hand, new Vector3(0.1f, 0.1f, 0.1f));
            rig.Hand = hand.AddComponent<FVRViveHand>();
            // Only the main hand has a collider and the HandTrigger layer; the other hand is a
            // bare FVRViveHand on the default layer, so that each hand can name its OtherHand and
            // Hands can list two.
            FVRViveHand other = Make("Other hand", root.transform, new Vector3(-0.3f, 1.2f, 0.3f)).AddComponent<FVRViveHand>();
            rig.Hand.OtherHand = other; other.OtherHand = rig.Hand;
            // The body object is placed at the head's local position, 1.7 m above feet, and gets a
            // Neck child at its own origin.
            rig.Body = Make("Player body", root.transform, head.localPosition).AddComponent<FVRPlayerBody>();
            rig.Body.Head = head;
            rig.Body.NeckJointTransform = Make("Neck", rig.Body.transform, Vector3.zero).transform;
            rig.Movement.Body = rig.Body;
            rig.Movement.Hands = new[] { rig.Hand, other };
            root.SetActive(true);
            // Set only after root.SetActive(true), so GM points at the rig only once the rig's
            // components have woken.
            GM.CurrentMovementManager = rig.Movement;
            GM.CurrentPlayerBody = rig.Body;
            return rig;
        }

        // An AI Sosig standing at feet: its agent carries the body target, its core body rides free.
        public static Sosig BuildSosig(Vector3 feet)
        {
            GameObject root = Make("Sosig", null, feet);
            Sosig sosig = root.AddComponent<Sosig>();
            GameObject agent = Make("Agent", root.transform, Vector3.zero);
            sosig.Agent = agent.AddComponent<NavMeshAgent>();
            sosig.CoreTarget = Make("Core target", agent.transform, new Vector3(0, 1, 0)).transform;
            GameObject core = Make("Core", root.transform, new Vector3(0, 1, 0), LayerMask.NameToLayer("AgentBody"));
            Box(core, new Vector3(0.4f, 0.8f, 0.3f));
            sosig.CoreRB = core.AddComponent<Rigidbody>();
            sosig.Links.Add(core.AddComponent<SosigLink>());
            sosig.Speech = root.AddComponent<AudioSource>();
            // Activation also enables the agent, whose OnEnable warps it onto the nearest surface
            // within 1 m; Program's feet (3,0,-5) lie inside the first patch, so the Sosig starts
            // on the mesh.
            root.SetActive(true);
            return sosig;
        }
    }
}
