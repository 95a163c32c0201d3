/*
 * Tests two map components: the safe barrel spawner and the source movement's collision handling.
 * Spawner tests register a randomizer prefab under an object id, then put a spawn point and a
 * spawner in a scene created for the map. They use AwakeProbe's static fields to see where and how
 * the randomizer instance wakes, then check that the "Temporary barrel randomizer" staging object
 * is gone and a single barrel stands at the spawn point. Movement tests build barriers, a disabled
 * hull and prop query pairs. They then check collider enabling, the nav block proxies added to
 * barriers, and the player's layer masks, which change while the component is enabled and go back
 * when it is disabled.
 */
using System.Linq;
using Atlas.MappingComponents.Sandbox;
using FistVR;
using GroznyjGradHost;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GroznyjGrad.Tests
{
    // Records, when the randomizer instance wakes, where it stands and whether its collision is off.
    public sealed class AwakeProbe : MonoBehaviour
    {
        /// <summary>
        /// These fields are static so they outlive the probe instance. A test clears Parent first
        /// so that a null value can show the probe has not woken yet.
        /// </summary>
        public static string Parent;
        public static Scene SceneAtAwake;
        public static bool CollisionOff;
        public static Vector3 Position;

        private void Awake()
        {
            // Reads the parent's name, so the probe expects to wake under a parent, which the
            // tests expect to be the staging object.
            Parent = transform.parent.name;
            SceneAtAwake = gameObject.scene;
            Position = transform.position;
            // This is true only if every collider, inactive children included, is disabled and
            // every rigidbody has detectCollisions off. An object with neither kind of component
            // counts as true.
            CollisionOff = GetComponentsInChildren<Collider>(true).All(c => !c.enabled)
                && GetComponentsInChildren<Rigidbody>(true).All(r => !r.detectCollisions);
        }
    }

    public class SpawnAndMovementTests : StandInTest
    {
        /// <summary>
        /// The probe must wake at exactly this point, and the final barrel must settle within 0.05
        /// of it.
        /// </summary>
        private static readonly Vector3 SpawnAt = new Vector3(3, 0.5f, 4);

        /// <summary>
        /// The staging object is found by its name among the objects the search returns.
        /// </summary>
        private static bool Staging() { return Object.FindObjectsOfType<Transform>().Any(t => t.name == "Temporary barrel randomizer"); }
        /// <summary>
        /// "Barrel(Clone)" is Unity's name for an instance of the "Barrel" prefab, so only placed
        /// barrels are counted, not the prefab.
        /// </summary>
        private static Rigidbody[] Barrels() { return Object.FindObjectsOfType<Rigidbody>().Where(r => r.name == "Barrel(Clone)").ToArray(); }

        // The item database holding the random barrel proxy, and a spawner at SpawnAt in the map's scene.
        private static GroznyjGradSafeBarrelSpawner Spawner(Scene map, bool withPlacer = true, bool withBarrels = true)
        {
            MapScene.Ground(Vector3.zero, new Vector3(10, 0, 10));
            GameObject prefabs = MapScene.Make("Prefabs", null, Vector3.zero);
            GameObject barrel = MapScene.Make("Barrel", prefabs.transform, Vector3.zero);
            MapScene.Box(barrel, Vector3.one);
            barrel.AddComponent<Rigidbody>();
            GameObject proxy = MapScene.Make("BrutBarrelRandomProxy", prefabs.transform, Vector3.zero);
            MapScene.Box(proxy, Vector3.one);
            proxy.AddComponent<Rigidbody>();
            // With no placer the proxy has no BrutPlacer at all. With withBarrels false the placer
            // gets an empty Barrels array.
            if (withPlacer) proxy.AddComponent<BrutPlacer>().Barrels = withBarrels ? new[] { barrel } : new GameObject[0];
            proxy.AddComponent<AwakeProbe>();
            FVRObject definition = ScriptableObject.CreateInstance<FVRObject>();
            definition.Prefab = proxy;
            // The definition is registered under the same id the spawn point asks for, so clearing
            // IM.OD or changing ObjectId makes the setup invalid.
            IM.OD["BrutBarrelRandomProxy"] = definition;

            GameObject root = MapScene.Make("Barrel spawn", null, SpawnAt);
            // The root is moved into the map scene because the probe expects the randomizer to
            // wake in that scene. The root is left inactive, and each test activates it.
            SceneManager.MoveGameObjectToScene(root, map);
            ObjectSpawnPoint point = root.AddComponent<ObjectSpawnPoint>();
            // SpawnOnStart is off so that only the spawner's own load creates the barrel.
            point.SpawnOnStart = false;
            point.ObjectId = "BrutBarrelRandomProxy";
            GroznyjGradSafeBarrelSpawner spawner = root.AddComponent<GroznyjGradSafeBarrelSpawner>();
            spawner.SpawnPoint = point;
            return spawner;
        }

        [Fact]
        public void TheRandomBarrelIsPlacedWithoutItsLoaderCollidingAndTheStagingIsRemoved()
        {
            Scene map = SceneManager.CreateScene("Groznyj Grad");
            AwakeProbe.Parent = null;
            GroznyjGradSafeBarrelSpawner spawner = Spawner(map);
            spawner.gameObject.SetActive(true);
            // Nothing wakes within two frames, but the probe has woken under the staging object
            // twelve frames in.
            Frames(2);
            Assert.Null(AwakeProbe.Parent);
            Frames(10);
            Assert.Equal("Temporary barrel randomizer", AwakeProbe.Parent);
            Assert.True(AwakeProbe.SceneAtAwake == map);
            Assert.True(AwakeProbe.CollisionOff);
            Assert.Equal(SpawnAt, AwakeProbe.Position);
            Frames(30);
            Assert.False(Staging());
            Rigidbody barrel = Assert.Single(Barrels());
            Assert.True(Vector3.Distance(barrel.position, SpawnAt) < 0.05f);
        }

        [Fact]
        public void AWrongSetupLogsAnErrorAndSpawnsNothing()
        {
            Scene map = SceneManager.CreateScene("Groznyj Grad");
            // Two spawners are built. One asks for the wrong id, and clearing IM.OD afterwards
            // leaves the other's id unregistered, giving one error each.
            GroznyjGradSafeBarrelSpawner wrongPoint = Spawner(map), unknown = Spawner(map);
            wrongPoint.SpawnPoint.ObjectId = "SomethingElse";
            IM.OD.Clear();
            wrongPoint.gameObject.SetActive(true);
            unknown.gameObject.SetActive(true);
            Frames(30);
            Assert.Contains("Error: Invalid safe barrel spawn configuration: Barrel spawn", Debug.Messages);
            Assert.Contains("Error: Native barrel randomizer not found: BrutBarrelRandomProxy", Debug.Messages);
            Assert.False(Staging());
            Assert.Empty(Barrels());
        }

        [Fact]
        public void APrefabWithoutAPlacerFailsWithAnError()
        {
            // The prefab is built with no BrutPlacer, which must stop the load with an error and
            // leave no staging object.
            GroznyjGradSafeBarrelSpawner spawner = Spawner(SceneManager.CreateScene("Groznyj Grad"), false);
            spawner.gameObject.SetActive(true);
            Frames(20);
            Assert.Contains("Error: Expected Institution's native BrutPlacer randomizer.", Debug.Messages);
            Assert.False(Staging());
        }

        [Fact]
        public void DisablingDuringTheLoadStopsItAndDestroyingRemovesTheStaging()
        {
            GroznyjGradSafeBarrelSpawner disabled = Spawner(SceneManager.CreateScene("Groznyj Grad"));
            disabled.gameObject.SetActive(true);
            Frames(2);
            // The spawner is disabled two frames in, while loading, and no staging object may be
            // left after that.
            disabled.enabled = false;
            Frames(20);
            Assert.False(Staging());

            // State is reset before the second half, which uses a placer with no barrels so that
            // the staging object stays until the spawner is destroyed.
            StandInEngine.Reset();
            GroznyjGradSafeBarrelSpawner destroyed = Spawner(SceneManager.CreateScene("Groznyj Grad"), true, false);
            destroyed.gameObject.SetActive(true);
            Frames(20);
            Assert.True(Staging());
            Object.Destroy(destroyed.gameObject);
            Frames(2);
            Assert.False(Staging());
        }
    }

    public class MovementCollisionTests : StandInTest
    {
        /// <summary>
        /// Layer masks in these tests are built by shifting 1 by these layer numbers.
        /// </summary>
        private const int Environment = 19, NavBlock = 12;

        /// <summary>
        /// Each barrier has a solid 2 × 2 × 0.3 box raised one unit plus a unit box. Its active
        /// flag decides whether it exists before the movement component starts.
        /// </summary>
        private static TNH_DestructibleBarrier Barrier(Vector3 at, bool active)
        {
            GameObject go = MapScene.Make("Barrier", null, at, Environment);
            BoxCollider solid = MapScene.Box(go, new Vector3(2, 2, 0.3f));
            solid.center = new Vector3(0, 1, 0);
            MapScene.Box(go, Vector3.one, true);
            TNH_DestructibleBarrier barrier = go.AddComponent<TNH_DestructibleBarrier>();
            go.SetActive(active);
            return barrier;
        }

        private static BoxCollider Proxy(TNH_DestructibleBarrier barrier)
        {
            // Returns the single box collider on the NavBlock layer, or null when the barrier has
            // no proxy.
            return barrier.GetComponentsInChildren<BoxCollider>(true).SingleOrDefault(b => b.gameObject.layer == NavBlock);
        }

        [Fact]
        public void MovementUsesTheNavBlockHullAndBarrierQueriesWhileEnabled()
        {
            TNH_DestructibleBarrier standing = Barrier(new Vector3(0, 0, 5), true), placedLater = Barrier(Vector3.zero, false);
            GameObject root = MapScene.Make("Source movement", null, Vector3.zero);
            MeshCollider hull = root.AddComponent<MeshCollider>();
            // The hull starts disabled, and the test expects enabling the movement component to
            // turn it on.
            hull.enabled = false;
            BoxCollider prop = MapScene.Box(MapScene.Make("Prop", root.transform, Vector3.zero, Environment), Vector3.one);
            BoxCollider propQuery = MapScene.Box(MapScene.Make("Prop query", root.transform, Vector3.zero, NavBlock), Vector3.one);
            GroznyjGradSourceMovement movement = root.AddComponent<GroznyjGradSourceMovement>();
            movement.MovementColliders = new[] { hull };
            movement.PropQueries = new[] { new GroznyjGradSourceMovement.Proxy { Original = prop, Query = propQuery } };
            root.SetActive(true);
            Assert.True(hull.enabled);
            BoxCollider standingProxy = Proxy(standing);
            // The standing barrier's proxy copies the solid box's centre and size.
            Assert.Equal(new Vector3(0, 1, 0), standingProxy.center);
            Assert.Equal(new Vector3(2, 2, 0.3f), standingProxy.size);

            // The player is created 45 frames after the component starts, and the manager is still
            // found later.
            Frames(45);
            FVRMovementManager manager = MapScene.BuildPlayer(Vector3.zero).Movement;
            manager.LM_TeleCast = (1 << 0) | (1 << Environment);
            manager.LM_PointSearch = 1 << Environment;
            Frames(10);
            // Ten frames on, the masks are unchanged. By twenty, Environment is replaced by
            // NavBlock, so (1<<0)|(1<<19) becomes (1<<0)|(1<<12).
            Assert.Equal(1 << Environment, (int)manager.LM_PointSearch);
            Frames(10);
            Assert.Equal((1 << 0) | (1 << NavBlock), (int)manager.LM_TeleCast);
            Assert.Equal(1 << NavBlock, (int)manager.LM_PointSearch);

            // A barrier placed after the component is enabled gets its proxy at once, inside
            // InitToPlace.
            placedLater.InitToPlace(new Vector3(4, 0, 5));
            Assert.NotNull(Proxy(placedLater));
            // Turning off the first box, the solid one, and the prop turns off their queries
            // within seven frames. Turning the prop back on turns its query on again.
            standing.GetComponents<BoxCollider>()[0].enabled = false;
            prop.enabled = false;
            Frames(7);
            Assert.False(standingProxy.enabled);
            Assert.False(propQuery.enabled);
            prop.enabled = true;
            Frames(7);
            Assert.True(propQuery.enabled);

            // Bit 5 is added while the component is enabled. On disable, TeleCast keeps bit 5 and
            // NavBlock and gets Environment back, while PointSearch returns to exactly the
            // Environment bit.
            manager.LM_TeleCast = manager.LM_TeleCast | (1 << 5);
            movement.enabled = false;
            Assert.Equal((1 << 0) | (1 << 5) | (1 << NavBlock) | (1 << Environment), (int)manager.LM_TeleCast);
            Assert.Equal(1 << Environment, (int)manager.LM_PointSearch);
            Assert.False(hull.enabled);
            Assert.False(propQuery.enabled);
            Frames(1);
            // One frame after disabling, both barriers' proxies are gone.
            Assert.Null(Proxy(standing));
            Assert.Null(Proxy(placedLater));
        }

        [Fact]
        public void TheManagerSearchGivesUpAfterSixtyTries()
        {
            GameObject root = MapScene.Make("Source movement", null, Vector3.zero);
            root.AddComponent<GroznyjGradSourceMovement>();
            root.SetActive(true);
            // 30.5 seconds pass before the player exists. The mask set afterwards stays unchanged
            // for 60 frames, so the search has ended before the manager appeared.
            StandInEngine.Run(30.5f);
            FVRMovementManager manager = MapScene.BuildPlayer(Vector3.zero).Movement;
            manager.LM_TeleCast = 1 << Environment;
            Frames(60);
            Assert.Equal(1 << Environment, (int)manager.LM_TeleCast);
        }
    }
}
