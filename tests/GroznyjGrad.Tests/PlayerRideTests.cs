/*
 * Tests a player riding the catapult from end to end. Pointing or touching picks the destination,
 * and grabbing the handle boards, launches and lands the rig. They also cover letting go early, a
 * grab refused while the rig is already force-controlled, refusal during a TNH Hold or in Rampart,
 * which movement-manager calls are held while riding, and how a route behaves at authoring time.
 * Each test gets a fresh catapult site and player rig from MapScene, so no state carries over
 * between tests.
 */
using System.Collections.Generic;
using FistVR;
using GroznyjGradHost;
using UnityEngine;
using Xunit;
using Phase = GroznyjGrad.GroznyjGradCatapult.SequencePhase;

namespace GroznyjGrad.Tests
{
    public class PlayerRideTests : StandInTest
    {
        /// <summary>
        /// The catapult, its buttons, handle, route and player panel, built anew for each test.
        /// </summary>
        private readonly MapScene.CatapultSite site;
        /// <summary>
        /// The player's rig, placed at (0, 0, -1) just behind the catapult so that it is near
        /// enough for the route arc to show.
        /// </summary>
        private readonly MapScene.Rig rig;

        public PlayerRideTests()
        {
            site = MapScene.BuildCatapult();
            rig = MapScene.BuildPlayer(new Vector3(0, 0, -1));
            // Advances one frame so the freshly built scene has run before any test acts on it.
            Frames(1);
        }

        /// <summary>
        /// Holds the trigger down only for the duration of the OnPoint call and releases it
        /// straight after, so each call counts as one trigger press and no held trigger leaks into
        /// later frames.
        /// </summary>
        private void Point(GroznyjGradCatapultButton button)
        {
            rig.Hand.Input.TriggerDown = true;
            button.OnPoint(rig.Hand);
            rig.Hand.Input.TriggerDown = false;
        }

        private void RunUntilIdle()
        {
            // Steps frames while the catapult reports busy, capped at 1200 frames so a sequence
            // that never ends stops the loop instead of hanging the test; callers then assert the
            // final state.
            for (int i = 0; i < 1200 && site.Catapult.IsBusy; i++) Frames(1);
        }

        [Fact]
        public void PointingWithTheTriggerSelectsTheRouteAndShowsItsArc()
        {
            // A trigger press while pointing selects destination 0, sets the ready text, paints
            // the button background orange, shows the highlight and plays the Beep clip on the UI
            // source.
            Point(site.Button);
            Frames(1);
            Assert.Equal(0, site.Player.SelectedDestination);
            Assert.Equal("LAUNCH READY\nGRAB HANDLE", site.Player.Status.text);
            MaterialPropertyBlock colors = new MaterialPropertyBlock();
            site.Button.Background.GetPropertyBlock(colors);
            Assert.Equal(site.Player.Orange, colors.GetColor("_Color"));
            Assert.True(site.Player.ReadyHighlight.activeSelf);
            SM sm = Object.FindObjectOfType<SM>();
            Assert.True(sm.UISource.isPlaying);
            Assert.Equal("Beep", sm.UISource.clip.name);

            LineRenderer arc = site.Player.Trajectory;
            Vector3 release;
            Assert.True(site.Catapult.TryGetReleasePosition(site.Route, out release));
            Assert.True(arc.enabled);
            // The arc holds 129 positions, so index 0 is the release point and index 128, the
            // last, is the link end.
            Assert.Equal(129, arc.positionCount);
            Assert.Equal(release, arc.GetPosition(0));
            Assert.Equal(MapScene.LinkEnd, arc.GetPosition(128));

            // Moving the rig from z = -1 to z = -9 disables the arc on the next frame, so it is
            // shown only while the player is near.
            rig.Movement.transform.position = new Vector3(0, 0, -9);
            Frames(1);
            Assert.False(arc.enabled);
        }

        [Fact]
        public void TouchingAButtonSelectsCancelClearsAndARepeatPressIsGuarded()
        {
            // Putting the hand on the button selects without any trigger press.
            rig.Hand.transform.position = site.Button.transform.position;
            Frames(1);
            Assert.Equal(0, site.Player.SelectedDestination);

            Point(site.CancelButton);
            Frames(1);
            Assert.Equal(-1, site.Player.SelectedDestination);
            Assert.Equal("SELECT\nDESTINATION", site.Player.Status.text);
            Assert.False(site.Player.ReadyHighlight.activeSelf);
            // A press right after Cancel is ignored, which is the repeat guard.
            Point(site.Button);
            Assert.Equal(-1, site.Player.SelectedDestination);
            // Once 12 frames have passed, the same press is accepted again.
            Frames(12);
            Point(site.Button);
            Assert.Equal(0, site.Player.SelectedDestination);
            // Destination 5 is refused, and SelectDestination reports this by returning false.
            Assert.False(site.Player.SelectDestination(5));
        }

        [Fact]
        public void GrabbingTheHandleFliesThePlayerToTheLinkEnd()
        {
            Point(site.Button);
            Frames(1);
            List<string> statuses = new List<string>();
            // Records the status text at each phase change, skipping texts already seen, so the
            // list at the end is the ordered sequence of distinct texts shown during one ride.
            site.Catapult.PhaseChanged += phase => { if (!statuses.Contains(site.Player.Status.text)) statuses.Add(site.Player.Status.text); };
            float releasedAt = -1, finishedAt = -1, expected = 0;
            bool success = false;
            site.Catapult.LaunchReleased += route =>
            {
                releasedAt = Time.time;
                // Feet are taken as the head's horizontal position at the height of the rig root,
                // since the flight is measured from the body and not from the head.
                Vector3 head = rig.Body.Head.position, feet = new Vector3(head.x, rig.Movement.transform.position.y, head.z);
                // The expected airtime is the route's flight duration divided by the player's
                // speed multiplier; for example, a 2 s flight with a multiplier of 2 should land 1
                // s after release.
                expected = route.FlightDuration(feet, MapScene.LinkEnd) / site.Player.FlightSpeedMultiplier;
            };
            site.Catapult.RiderFlightFinished += (rider, ok) => { finishedAt = Time.time; success = ok; };

            site.Handle.BeginInteraction(rig.Hand);
            // Grabbing the handle puts the rig under force control at once, before the arm starts
            // moving.
            Assert.True(rig.Movement.isForceControlled);
            while (releasedAt < 0)
            {
                Frames(1);
                // Until release, the grab delta stays under 1 mm, so the hand follows the handle
                // as the arm moves.
                if (releasedAt < 0) Assert.True(site.Player.GrabDelta.magnitude < 1e-3f);
            }
            // Release takes the handle out of the hand, and the player becomes airborne.
            Assert.Null(rig.Hand.CurrentInteractable);
            Assert.True(site.Player.IsAirborne);
            RunUntilIdle();

            Assert.Equal(new[] { "BOARDING", "AIMING", "HOLD HANDLE\nLAUNCH IMMINENT", "LAUNCHING", "RESETTING", "SELECT\nDESTINATION" }, statuses);
            Assert.True(success);
            // The measured airtime must fall within 0.04 s of the expected value.
            Assert.InRange(finishedAt - releasedAt, expected - 0.04f, expected + 0.04f);
            Assert.True(Vector3.Distance(rig.Movement.transform.position, MapScene.LinkEnd) < 0.01f);
            Assert.False(rig.Movement.isForceControlled);
            // After landing, the rig stands within 1 cm of the link end, force control is given
            // back, no player is active and the catapult is idle.
            Assert.Null(GroznyjGradCatapultPlayer.ActivePlayer);
            Assert.Equal(Phase.Idle, site.Catapult.Phase);
        }

        [Fact]
        public void LettingGoBeforeReleaseDetachesAndTheArmReturnsWithoutFiring()
        {
            Point(site.Button);
            site.Handle.BeginInteraction(rig.Hand);
            List<Phase> phases = new List<Phase>();
            site.Catapult.PhaseChanged += phases.Add;
            bool released = false;
            site.Catapult.LaunchReleased += route => released = true;
            Frames(60);

            // Letting go after 60 frames, before the release, hands control back at once.
            site.Handle.EndInteraction(rig.Hand);
            Assert.False(site.Player.IsControllingPlayer);
            Assert.False(rig.Movement.isForceControlled);
            RunUntilIdle();
            Assert.False(released);
            // The arm still returns, but it never fires and never raises LaunchReleased.
            Assert.DoesNotContain(Phase.Firing, phases);
            Assert.Contains(Phase.Returning, phases);
        }

        [Fact]
        public void AGrabRefusedByAForceControlledRigLetsTheHandGo()
        {
            Point(site.Button);
            // With the rig already force-controlled, the grab is refused: the hand holds nothing,
            // the player takes no control and the catapult stays idle.
            rig.Movement.isForceControlled = true;
            site.Handle.BeginInteraction(rig.Hand);
            Assert.Null(rig.Hand.CurrentInteractable);
            Assert.False(site.Player.IsControllingPlayer);
            Assert.False(site.Catapult.IsBusy);
        }

        [Fact]
        public void HoldAndRampartRefuseTheCatapultAndDetachAWaitingRider()
        {
            TNH_Manager tnh = MapScene.Make("TNH", null, Vector3.zero).AddComponent<TNH_Manager>();
            tnh.gameObject.SetActive(true);
            // Registers a TNH manager so the catapult can read the game's phase and mode.
            GM.TNH_Manager = tnh;
            Point(site.Button);
            site.Handle.BeginInteraction(rig.Hand);
            Frames(30);

            // Switching to Hold while a rider waits on the handle detaches the rider, drops force
            // control, empties the hand and shows the Hold text.
            tnh.Phase = TNH_Phase.Hold;
            Frames(1);
            Assert.False(site.Player.IsControllingPlayer);
            Assert.False(rig.Movement.isForceControlled);
            Assert.Null(rig.Hand.CurrentInteractable);
            Assert.Equal("UNAVAILABLE\nDURING HOLD", site.Player.Status.text);
            RunUntilIdle();
            // After the arm settles, selection is still refused while Hold lasts.
            Assert.False(site.Player.SelectDestination(0));

            tnh.Phase = TNH_Phase.Take;
            // Rampart mode refuses the catapult even in the Take phase, with its own text, and
            // makes the handle non-interactable.
            tnh.GameMode = TNHSetting_GameMode.Rampart;
            Frames(1);
            Assert.Equal("UNAVAILABLE\nIN RAMPART", site.Player.Status.text);
            Assert.False(site.Player.SelectDestination(0));
            Assert.False(site.Handle.IsInteractable());
        }

        [Fact]
        public void MovementCallsAreHeldOnlyDuringARide()
        {
            FVRMovementManager movement = rig.Movement;
            // Outside a ride, TeleportToPoint returns 2, Jump sets an upward velocity of 4 and FU
            // lifts the rig, so the movement manager works normally.
            Assert.Equal(2f, movement.TeleportToPoint(new Vector3(0, 0, -3), true));
            movement.Jump();
            Assert.Equal(4f, movement.m_smoothLocoVelocity.y);
            Vector3 before = movement.transform.position;
            movement.FU();
            Assert.True(movement.transform.position.y > before.y);
            // Clears the jump velocity and teleports back to the start, then waits 30 frames so
            // the rig has settled before boarding.
            movement.m_smoothLocoVelocity = Vector3.zero;
            movement.TeleportToPoint(new Vector3(0, 0, -1), true);
            Frames(30);

            Point(site.Button);
            site.Handle.BeginInteraction(rig.Hand);
            Frames(10);
            before = movement.transform.position;
            // During a ride, TeleportToPoint returns 0 and Jump leaves the rig grounded with zero
            // velocity.
            Assert.Equal(0f, movement.TeleportToPoint(new Vector3(3, 0, -3), true));
            movement.Jump();
            Assert.True(movement.m_isGrounded);
            Assert.Equal(Vector3.zero, movement.m_smoothLocoVelocity);
            movement.m_smoothLocoVelocity = new Vector3(0, 0, 5);
            movement.FU();
            rig.Hand.Input.Move = new Vector3(5, 0, 0);
            movement.UpdateMovementWithHand(rig.Hand);
            // FU and hand locomotion leave the rig where it was, and the smooth velocity that was
            // set by hand keeps its 5 on z, so these calls are held rather than reset.
            Assert.Equal(before, movement.transform.position);
            Assert.Equal(5f, movement.m_smoothLocoVelocity.z);
            rig.Hand.Input.Move = Vector3.zero;

            while (!site.Player.IsAirborne) Frames(1);
            Frames(1);
            // Once airborne, the frame speed exceeds 1, and the rig is neither grounded nor
            // grab-holding.
            Assert.True(movement.m_frameSpeed.magnitude > 1f);
            Assert.False(movement.m_isGrounded);
            Assert.False(movement.IsGrabHolding);
            Quaternion heading = movement.transform.rotation;
            movement.m_isTwinStickSmoothTurningClockwise = true;
            Frames(6);
            // The expected turn after 6 frames is the chosen smooth-turn magnitude times 6/60,
            // which assumes 60 frames per second.
            float turn = GM.Options.MovementOptions.SmoothTurnMagnitudes[GM.Options.MovementOptions.SmoothTurnMagnitudeIndex] * 6f / 60f;
            Vector3 forward = Quaternion.Inverse(heading) * movement.transform.rotation * Vector3.forward;
            Assert.InRange(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, turn - 0.5f, turn + 0.5f);
            // The head stays within 1 cm of x = 0 while the heading turns, so the turn pivots
            // about the head.
            Assert.InRange(rig.Body.Head.position.x, -0.01f, 0.01f);

            movement.m_isTwinStickSmoothTurningClockwise = false;
            RunUntilIdle();
            before = movement.transform.position;
            movement.UpdateMovementWithHand(rig.Hand);
            rig.Hand.Input.Move = new Vector3(0, 0, 6);
            movement.UpdateMovementWithHand(rig.Hand);
            // After the ride, one hand-locomotion call with input (0, 0, 6) moves the rig 0.1 m
            // along z, so movement is free again.
            Assert.Equal(before.z + 0.1f, movement.transform.position.z, 3);
        }

        [Fact]
        public void RouteAuthoringCopiesTheCostAndDrawsTheArc()
        {
            // Runs as if in the editor, where OnValidate and gizmo drawing apply.
            Application.isPlaying = false;
            site.Route.NavigationCost = 2.5f;
            site.Route.gameObject.SendMessage("OnValidate");
            Assert.Equal(2.5f, site.Route.Link.costOverride);
            // An infinite cost is not copied, so the link keeps its earlier override of 2.5.
            site.Route.NavigationCost = float.PositiveInfinity;
            site.Route.gameObject.SendMessage("OnValidate");
            Assert.Equal(2.5f, site.Route.Link.costOverride);

            site.Route.NavigationCost = 2.5f;
            site.Route.gameObject.SendMessage("OnDrawGizmosSelected");
            Vector3 release;
            site.Catapult.TryGetReleasePosition(site.Route, out release);
            // The gizmo arc is drawn as 64 segments, from the release point to the link end, with
            // a single sphere at the link end.
            Assert.Equal(64, Gizmos.Lines.Count);
            Assert.Equal(release, Gizmos.Lines[0][0]);
            Assert.Equal(MapScene.LinkEnd, Gizmos.Lines[63][1]);
            Assert.Equal(MapScene.LinkEnd, Assert.Single(Gizmos.Spheres).Key);
        }
    }
}
