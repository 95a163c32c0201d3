/*
 * Tests Sosigs that use the catapult route as an off-mesh link. It covers boarding at the link
 * start, which seat collisions are ignored, how movement requests made while riding are held and
 * restored, and how the body follows the flight curve. It also covers knockouts before and after
 * release, riders queueing, the WaitThenWalk and WalkAround busy behaviours, and the queue limit.
 * Sosigs spawn behind the catapult and head for a target past the landing. Bridge adds a walkable
 * strip beside the route where a test needs a path that avoids the catapult.
 */
using System.Collections.Generic;
using FistVR;
using GroznyjGradHost;
using UnityEngine;
using Xunit;
using Busy = GroznyjGrad.GroznyjGradCatapult.BusyBehaviour;
using Phase = GroznyjGrad.GroznyjGradCatapult.SequencePhase;

namespace GroznyjGrad.Tests
{
    public class SosigRideTests : StandInTest
    {
        private static readonly Vector3 Target = new Vector3(0, 0, 33), Spawn = new Vector3(0, 0, -5);
        private readonly MapScene.CatapultSite site;

        public SosigRideTests() { site = MapScene.BuildCatapult(); }

        private static Sosig Send(Vector3 target)
        {
            Sosig sosig = MapScene.BuildSosig(Spawn);
            sosig.TryToGetTo(target);
            return sosig;
        }

        // A walkable strip beside the route, joining the start area to the landing area.
        private static void Bridge() { MapScene.Ground(new Vector3(6, 0, 13.5f), new Vector3(4, 0, 39)); }

        [Fact]
        public void ASosigSentBeyondTheRouteRidesTheArcAndWalksOn()
        {
            // A voice clip is supplied so the test can check that the rider speaks at release.
            site.Catapult.LaunchVoiceClips = new[] { AudioClip.Create("Whee", 22050, 1, 44100, false) };
            Sosig sosig = Send(Target);
            Collider body = sosig.CoreRB.GetComponent<Collider>(), handle = site.Handle.GetComponent<Collider>();
            // An extra collider on the Environment layer under the seat pivot shows that only the
            // seat and handle are ignored, not everything on the seat.
            Collider frame = MapScene.Box(MapScene.Make("Frame", site.Catapult.SeatPivot, Vector3.zero, LayerMask.NameToLayer("Environment")), Vector3.one);
            Vector3 release = Vector3.zero;
            bool? success = null;
            site.Catapult.LaunchReleased += route => release = site.Catapult.ReleasePosition;
            site.Catapult.RiderFlightFinished += (rider, ok) => success = ok;

            FramesUntil(() => ReferenceEquals(site.Catapult.Rider, sosig));
            Assert.Equal(MapScene.LinkStart, sosig.Agent.transform.position);
            Assert.True(Physics.GetIgnoreCollision(body, site.PhysicalSeat));
            Assert.True(Physics.GetIgnoreCollision(body, handle));
            Assert.False(Physics.GetIgnoreCollision(body, frame));
            // Requests made while riding do not change the ride: the destination stays Target, the
            // Sosig holds still, stands and keeps MoveToPoint.
            sosig.SetMovementSpeed(Sosig.SosigMoveSpeed.Running);
            sosig.SetBodyPose(Sosig.SosigBodyPose.Crouching);
            sosig.SetMovementState(Sosig.SosigMovementState.Idle);
            Vector3 detour = new Vector3(2, 0, 33);
            sosig.TryToGetTo(detour);
            Assert.Equal(Target, sosig.Agent.destination);
            Assert.Equal(Sosig.SosigMoveSpeed.Still, sosig.MoveSpeed);
            Assert.Equal(Sosig.SosigBodyPose.Standing, sosig.BodyPose);
            Assert.Equal(Sosig.SosigMovementState.MoveToPoint, sosig.MovementState);

            FramesUntil(() => site.Catapult.Phase == Phase.Aiming);
            Assert.Equal(site.Route.LaunchOrigin.position, sosig.Agent.transform.position);
            FramesUntil(() => site.Catapult.Released);
            Assert.True(sosig.Speech.isPlaying);
            Assert.Equal("Whee", sosig.Speech.clip.name);
            // The rider leaves the seat at the carriage's speed at release, 2 · SeatTravel / FireSeconds.
            float leaving = 0, seat = 2 * site.Catapult.SeatTravel / site.Catapult.FireSeconds;
            // Takes the largest carriage speed over four frames after release and allows ±2 for
            // the frame-step sampling.
            for (int i = 0; i < 4; i++)
            {
                Frames(1);
                if (site.Catapult.TryGetCarriageVelocity(sosig, out Vector3 velocity)) leaving = Mathf.Max(leaving, velocity.magnitude);
            }
            Assert.InRange(leaving, seat - 2, seat + 2);
            float apart = 0;
            while (success == null)
            {
                Frames(1);
                Vector3 at = sosig.Agent.transform.position;
                // Progress is the fraction of the z distance from release to the link end; for
                // example, with release at z = 5 and the end at z = 30, a rider at z = 17.5 is at
                // 0.5.
                float progress = (at.z - release.z) / (MapScene.LinkEnd.z - release.z);
                // The height is compared to one decimal place against the route's curve at that
                // progress, until the flight reports its result.
                if (success == null) Assert.Equal(site.Route.EvaluateFlight(release, MapScene.LinkEnd, progress).y, at.y, 1);
                // Tracks the greatest gap between the physical body and its core target, which
                // must stay under 1 m.
                apart = Mathf.Max(apart, Vector3.Distance(sosig.CoreRB.position, sosig.CoreTarget.position));
            }
            Assert.True(success.Value);
            Assert.True(apart < 1f, "the body fell " + apart + " m behind the carriage");
            Assert.False(sosig.Agent.isOnOffMeshLink);
            Assert.False(sosig.m_isOnOffMeshLink);
            // After landing, the seat collisions are restored and the movement requests made
            // during the ride take effect.
            Assert.False(Physics.GetIgnoreCollision(body, site.PhysicalSeat));
            Assert.Equal(Sosig.SosigMoveSpeed.Running, sosig.MoveSpeed);
            Assert.Equal(Sosig.SosigBodyPose.Crouching, sosig.BodyPose);
            Assert.Equal(Sosig.SosigMovementState.Idle, sosig.MovementState);
            sosig.SetMovementState(Sosig.SosigMovementState.MoveToPoint);
            // The detour requested mid-ride is carried out once movement resumes.
            FramesUntil(() => sosig.Agent.transform.position == detour, 600);
            Assert.Equal(Sosig.SosigBodyState.InControl, sosig.BodyState);
        }

        [Fact]
        public void ARiderKnockedOutBeforeReleaseIsPutBackAtItsBoardingStart()
        {
            Sosig sosig = Send(Target);
            bool? success = null;
            site.Catapult.RiderFlightFinished += (rider, ok) => success = ok;
            FramesUntil(() => site.Catapult.Phase == Phase.Aiming);
            // A knockout while aiming fails the flight at once and puts the agent back at the link
            // start.
            sosig.SetBodyState(Sosig.SosigBodyState.Ballistic);
            Frames(1);
            Assert.False(success.Value);
            Assert.Equal(MapScene.LinkStart, sosig.Agent.nextPosition);
            // The arm returns without a release, and the rider slot is cleared once the catapult
            // is idle.
            Assert.Equal(Phase.Returning, site.Catapult.Phase);
            Assert.False(site.Catapult.Released);
            FramesUntil(() => !site.Catapult.IsBusy);
            Assert.Null(site.Catapult.Rider);
        }

        [Fact]
        public void ARiderKnockedOutInFlightFallsAndItsFlightFails()
        {
            Sosig sosig = Send(Target);
            bool? success = null;
            site.Catapult.RiderFlightFinished += (rider, ok) => success = ok;
            FramesUntil(() => site.Catapult.Released);
            Frames(20);
            // The knockout comes 20 frames after release, in mid-flight.
            sosig.SetBodyState(Sosig.SosigBodyState.Ballistic);
            Frames(1);
            float rising = sosig.CoreRB.velocity.y;
            Frames(30);
            Assert.False(success.Value);
            Assert.False(sosig.Agent.enabled);
            Assert.True(sosig.CoreRB.useGravity);
            // After 30 frames, the vertical velocity has fallen by about 9.81 × 0.5, so the body
            // is in free fall under gravity with the agent off.
            Assert.InRange(sosig.CoreRB.velocity.y, rising - 9.81f * 0.5f - 0.3f, rising - 9.81f * 0.5f + 0.3f);
            Assert.NotNull(sosig.GetComponent<GroznyjGradCatapultRecovery>());
            FramesUntil(() => !site.Catapult.IsBusy);
            // The fall also attaches a recovery watch, and the catapult finishes with no active
            // flights.
            Assert.Equal(0, site.Catapult.ActiveFlightCount);
        }

        [Fact]
        public void ASosigArrivingWhileBusyWaitsItsTurn()
        {
            Sosig first = Send(Target), second = Send(Target), third = Send(Target);
            // The first Sosig rides while the other two wait on the link at its start.
            FramesUntil(() => site.Catapult.WaitingCount == 2);
            Assert.True(ReferenceEquals(site.Catapult.Rider, first));
            Assert.True(second.Agent.isOnOffMeshLink);
            Assert.Equal(MapScene.LinkStart, second.Agent.transform.position);
            FramesUntil(() => ReferenceEquals(site.Catapult.Rider, second));
            Assert.Equal(1, site.Catapult.WaitingCount);
            // Each waiting Sosig rides in turn, and the last still reaches Target.
            FramesUntil(() => ReferenceEquals(site.Catapult.Rider, third));
            FramesUntil(() => third.Agent.transform.position == Target);
        }

        [Fact]
        public void WaitThenWalkGivesUpAfterTheMaximumWait()
        {
            Bridge();
            site.Catapult.WhenBusy = Busy.WaitThenWalk;
            // A one-second cap on waiting makes the second Sosig leave the queue after about 1 s.
            site.Catapult.MaximumWaitSeconds = 1f;
            Sosig first = Send(Target), second = Send(Target);
            FramesUntil(() => site.Catapult.WaitingCount == 1);
            float waitingSince = Time.time;
            FramesUntil(() => site.Catapult.WaitingCount == 0);
            Assert.InRange(Time.time - waitingSince, 0.95f, 1.1f);
            Assert.False(second.Agent.isOnOffMeshLink);
            // The bridge spans x = 4 to 8, so x > 3.9 means the Sosig has reached the strip and is
            // walking around.
            FramesUntil(() => second.Agent.transform.position.x > 3.9f);
            FramesUntil(() => second.Agent.transform.position == Target);
            Assert.False(ReferenceEquals(site.Catapult.Rider, second));
        }

        [Fact]
        public void WalkAroundTakesAPathWithoutTheCatapultAtOnceOrNone()
        {
            site.Catapult.WhenBusy = Busy.WalkAround;
            Sosig first = Send(Target), second = Send(Target);
            FramesUntil(() => ReferenceEquals(site.Catapult.Rider, first));
            // Without a bridge, the second Sosig is neither queued nor on the link; it stays at
            // the link start, and the link is switched off while the catapult is busy.
            Frames(60);
            Assert.Equal(0, site.Catapult.WaitingCount);
            Assert.False(second.Agent.isOnOffMeshLink);
            Assert.Equal(MapScene.LinkStart, second.Agent.transform.position);
            Assert.False(site.Route.Link.activated);

            // Rebuilds the engine, plugin and site from scratch so the second case runs with a
            // bridge in place.
            StandInEngine.Reset();
            MapScene.LoadPlugin();
            MapScene.CatapultSite other = MapScene.BuildCatapult();
            Bridge();
            other.Catapult.WhenBusy = Busy.WalkAround;
            first = Send(Target); second = Send(Target);
            FramesUntil(() => ReferenceEquals(other.Catapult.Rider, first));
            Frames(60);
            // With a bridge, the second Sosig moves sideways within 60 frames and reaches Target
            // on foot.
            Assert.True(second.Agent.transform.position.x > 1f);
            FramesUntil(() => second.Agent.transform.position == Target);
        }

        [Fact]
        public void AFullQueueHidesTheRoutesAndSendsNewArrivalsAround()
        {
            site.Catapult.QueueLimit = 1;
            Sosig first = Send(Target), second = Send(Target), third = Send(Target);
            FramesUntil(() => site.Catapult.WaitingCount == 1);
            Frames(60);
            Assert.Equal(1, site.Catapult.WaitingCount);
            // With a limit of one, only the second Sosig waits on the link; the third is kept off
            // it, and the link is switched off while the queue is full.
            Assert.True(second.Agent.isOnOffMeshLink);
            Assert.False(third.Agent.isOnOffMeshLink);
            Assert.False(site.Route.Link.activated);
        }
    }
}
