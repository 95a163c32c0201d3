/*
 * Tests the recovery watch that a Sosig gets once it is knocked out around a catapult flight. The
 * watch makes the Sosig stand after it has lain still and then walk on. It kills a Sosig that has
 * no path or is still down when the timeout runs out, and drops itself on death or destruction.
 * The lower-level tests drive its stillness tracking, failure timer, body check and sight check
 * directly.
 */
using FistVR;
using GroznyjGradHost;
using UnityEngine;
using Xunit;

namespace GroznyjGrad.Tests
{
    public class RecoveryTests : StandInTest
    {
        /// <summary>
        /// The ledge is given its own patch of ground, which the tests use as a spot with no
        /// complete path to Target.
        /// </summary>
        private static readonly Vector3 Target = new Vector3(0, 0, 33), Ledge = new Vector3(20, 0, 28);
        private readonly MapScene.CatapultSite site;

        public RecoveryTests()
        {
            site = MapScene.BuildCatapult();
            MapScene.Ground(Ledge, new Vector3(4, 0, 4));
        }

        // A rider launched toward Target and knocked out of control once its body is past z.
        private Sosig KnockedOutInFlight(float z)
        {
            Sosig sosig = MapScene.BuildSosig(new Vector3(0, 0, -5));
            sosig.TryToGetTo(Target);
            // Waits for both the release and the body passing z, so the knockout happens in
            // mid-flight and not on the seat.
            FramesUntil(() => site.Catapult.Released && sosig.CoreRB.position.z > z);
            sosig.SetBodyState(Sosig.SosigBodyState.Ballistic);
            Frames(1);
            // The knockout alone is enough to attach the watch.
            Assert.NotNull(sosig.GetComponent<GroznyjGradCatapultRecovery>());
            return sosig;
        }

        // A Sosig lying on the ledge under a watch that began now.
        private static Sosig WatchedOnTheLedge(out GroznyjGradCatapultRecovery watch)
        {
            Sosig sosig = MapScene.BuildSosig(Ledge);
            sosig.SetBodyState(Sosig.SosigBodyState.Ballistic);
            // Puts a Sosig under a watch by hand, with no flight involved.
            GroznyjGradCatapultRecovery.Watch(sosig, Target, 3f, 0f, 2f, 30f);
            watch = sosig.GetComponent<GroznyjGradCatapultRecovery>();
            return sosig;
        }

        [Fact]
        public void ALandedRiderGetsUpOnlyAfterLyingStillThenWalksOnAndTheWatchRetires()
        {
            Sosig sosig = KnockedOutInFlight(26f);
            float restedAt = FramesUntil(() => sosig.CoreRB.velocity == Vector3.zero);
            float upAt = FramesUntil(() => sosig.BodyState == Sosig.SosigBodyState.InControl);
            // The Sosig gets up about 2 s after its body comes to rest, within 1.95 to 2.1 s.
            Assert.InRange(upAt - restedAt, 1.95f, 2.1f);
            // Once up, it is sent on to the original Target, and the watch removes itself before
            // the Sosig arrives.
            Assert.Equal(Target, sosig.Agent.destination);
            FramesUntil(() => sosig.GetComponent<GroznyjGradCatapultRecovery>() == null);
            FramesUntil(() => sosig.Agent.transform.position == Target);
            Assert.Equal(Sosig.SosigBodyState.InControl, sosig.BodyState);
        }

        [Fact]
        public void ARiderStrandedWithoutAPathDiesAfterTheStrandedDelay()
        {
            GroznyjGradCatapultRecovery watch;
            Sosig sosig = WatchedOnTheLedge(out watch);
            FramesUntil(() => sosig.BodyState == Sosig.SosigBodyState.InControl);
            float unreachableAt = FramesUntil(() => watch.Status == "no complete path to travel target");
            float diedAt = FramesUntil(() => sosig.BodyState == Sosig.SosigBodyState.Dead);
            // Death follows about 3 s after the watch reports the missing path.
            Assert.InRange(diedAt - unreachableAt, 2.9f, 3.1f);
            Frames(1);
            Assert.Null(sosig.GetComponent<GroznyjGradCatapultRecovery>());
        }

        [Fact]
        public void ARiderStillStumblingAtTheTimeoutDies()
        {
            site.Catapult.StumbleTimeoutSeconds = 1f;
            Sosig sosig = KnockedOutInFlight(10f);
            float watchedAt = Time.time;
            float diedAt = FramesUntil(() => sosig.BodyState == Sosig.SosigBodyState.Dead);
            // Even with the stumble timeout set to 1 s, death comes 5 s after the knockout, within
            // ±0.05 s.
            Assert.InRange(diedAt - watchedAt, 4.95f, 5.05f);
        }

        [Fact]
        public void ADeadOrDestroyedRiderDropsTheWatchAndARepeatReusesIt()
        {
            GroznyjGradCatapultRecovery watch;
            Sosig sosig = WatchedOnTheLedge(out watch);
            Frames(30);
            // Watching the same Sosig again reuses its single watch component and restarts it in
            // the waiting state.
            GroznyjGradCatapultRecovery.Watch(sosig, Target, 3f, 0f, 2f, 30f);
            Assert.Single(sosig.GetComponents<GroznyjGradCatapultRecovery>());
            Assert.Equal("waiting for fall/landing", watch.Status);

            // On death the watch reports itself removed and is gone by the next frame.
            sosig.SosigDies(Damage.DamageClass.Melee, Sosig.SosigDeathType.Unknown);
            Frames(1);
            Assert.Equal("watch removed", watch.Status);
            Assert.Null(sosig.GetComponent<GroznyjGradCatapultRecovery>());

            sosig = WatchedOnTheLedge(out watch);
            // Destroying only the Sosig component, not its object, also removes the watch within
            // two frames.
            Object.Destroy(sosig);
            Frames(2);
            Assert.Null(sosig.gameObject.GetComponent<GroznyjGradCatapultRecovery>());
        }

        [Fact]
        public void StillnessRestartsOnSpeedOrDrift()
        {
            // Advances the clock past 3 s so that Time.time - 3 does not fall before time zero.
            Frames(200);
            GroznyjGradCatapultRecovery watch;
            Sosig sosig = WatchedOnTheLedge(out watch);
            Vector3 body = sosig.CoreRB.position;
            float longAgo = Time.time - 3f;
            // Stillness that began 3 s ago at zero speed allows recovery.
            watch.TrackStillness(longAgo, body, 0f);
            Assert.True(watch.CanRecoverNow());
            // Any speed restarts stillness, so rest that begins now is not long enough yet.
            watch.TrackStillness(Time.time, body, 1f);
            watch.TrackStillness(Time.time, body, 0f);
            Assert.False(watch.CanRecoverNow());
            watch.TrackStillness(Time.time, body, 1f);
            watch.TrackStillness(longAgo, body, 0f);
            // A 0.4 m drift from the tracked position also restarts stillness, even with an old
            // start time.
            watch.TrackStillness(longAgo, body + Vector3.right * 0.4f, 0f);
            Assert.False(watch.CanRecoverNow());
            watch.TrackStillness(longAgo, body, 0f);
            // An unconscious Sosig cannot recover, however long it has been still.
            sosig.IsUnconscious = true;
            Assert.False(watch.CanRecoverNow());
        }

        [Fact]
        public void TheFailureTimerRunsOnlyWhileUnreachable()
        {
            GroznyjGradCatapultRecovery watch;
            WatchedOnTheLedge(out watch);
            // The timer starts at the first Unreachable, at t = 1; by t = 3.9, only 2.9 s have
            // passed, so it has not failed.
            Assert.False(watch.RecordResult(1f, GroznyjGradCatapultRecovery.Result.Unreachable));
            Assert.False(watch.RecordResult(3.9f, GroznyjGradCatapultRecovery.Result.Unreachable));
            // A Pending result clears the timer, so the Unreachable at t = 5 starts it again, and
            // t = 8 reaches the 3 s that fails it.
            Assert.False(watch.RecordResult(4.5f, GroznyjGradCatapultRecovery.Result.Pending));
            Assert.False(watch.RecordResult(5f, GroznyjGradCatapultRecovery.Result.Unreachable));
            Assert.True(watch.RecordResult(8f, GroznyjGradCatapultRecovery.Result.Unreachable));
        }

        [Fact]
        public void TheBodyNeedsGroundAndMeshBelowItAndInSight()
        {
            GroznyjGradCatapultRecovery watch;
            Sosig sosig = WatchedOnTheLedge(out watch);
            Frames(30);
            Vector3 body = sosig.CoreRB.position;
            // The body on the ledge, and a point at z = 15, are unreachable; a point at z = 30 is
            // reachable.
            Assert.Equal(GroznyjGradCatapultRecovery.Result.Unreachable, watch.CheckBody(body));
            Assert.Equal(GroznyjGradCatapultRecovery.Result.Unreachable, watch.CheckBody(new Vector3(0, 1, 15)));
            Assert.Equal(GroznyjGradCatapultRecovery.Result.Reachable, watch.CheckBody(new Vector3(0, 1, 30)));
            MapScene.Ground(new Vector3(0, 0, 15), new Vector3(10, 0, 0.5f));
            // Adding a narrow strip of ground at z = 15 still leaves the point on it unreachable.
            Assert.Equal(GroznyjGradCatapultRecovery.Result.Unreachable, watch.CheckBody(new Vector3(0, 0.5f, 15)));

            Assert.True(watch.Visible(body, body + Vector3.right));
            Assert.True(watch.Visible(body + Vector3.down * 0.2f, body + Vector3.up * 0.2f));
            GameObject wall = MapScene.Make("Wall", null, body + Vector3.right * 0.5f, LayerMask.NameToLayer("Default"));
            MapScene.Box(wall, new Vector3(0.1f, 2, 2));
            wall.SetActive(true);
            // A box on the Default layer between the two points blocks sight.
            Assert.False(watch.Visible(body, body + Vector3.right));
        }
    }
}
