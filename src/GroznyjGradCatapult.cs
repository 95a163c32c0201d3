/*
 * Moves a seated launcher rig through a timed phase sequence and carries one rider at a time from
 * a route's launch origin along its off-mesh-link arc. TryBeginSequence, or BeginSosig for a
 * Sosig, solves yaw and pitch with SolveLaunchPose, registers a Flight and enters Boarding.
 * FixedUpdate then runs AdvanceSequence for the rig and AdvanceSosig for each Sosig rider. At the
 * release fraction of Firing the flight is marked released and timed, and CompleteFlight,
 * InterruptFlight or DetachBeforeLaunch later close it. Static maps link each riding or queued
 * Sosig to its catapult, so static hooks can find the owning flight.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;

namespace GroznyjGrad
{
    // The stationary chair base with an aim pivot, arm pivot and seat pivot. Yaw and arm
    // pitch turn together during the aiming phase and hold during READY. The seat alone
    // slides along SeatSlideAxis during the separate FIRE phase. Launch release occurs when
    // the firing phase reaches a configurable fraction of its time, after pitch has finished.
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class GroznyjGradCatapult : MonoBehaviour
    {
        /// <summary>
        /// ArmPivot must sit under AimPivot and SeatPivot under ArmPivot, each with a parent, or
        /// HasValidRig fails. Their local rotations, and the seat's local position, become the rest
        /// pose that every applied yaw, pitch and slide is composed onto.
        /// </summary>
        [Header("Recovered rig")]
        public Transform AimPivot;
        public Transform ArmPivot;
        public Transform SeatPivot;

        [Header("Shared sequence sounds")]
        public GroznyjGradCatapultAudioProfile SoundProfile;

        /// <summary>
        /// Created on the first phase change in play mode, ticked in Update and disposed in
        /// OnDisable.
        /// </summary>
        private GroznyjGradCatapultSoundPlayer soundPlayer;
        /// <summary>
        /// The flight that currently drives the rig sequence. After release it stays in flights
        /// while the rig returns. It is cleared when Cooldown ends or when DetachBeforeLaunch drops
        /// it.
        /// </summary>
        private Flight sequenceRider;
        /// <summary>
        /// Rest pose, valid only while captured is true.
        /// </summary>
        private Quaternion aimRest;
        private Quaternion armRest;
        private Quaternion seatRest;
        private Vector3 seatPositionRest;
        private bool captured;
        /// <summary>
        /// Seconds spent in the current phase. Enter resets it to zero.
        /// </summary>
        private float elapsed;
        /// <summary>
        /// Current yaw and pitch in degrees and seat slide distance along SeatSlideAxis, as written
        /// by ApplyPose.
        /// </summary>
        private float yaw;
        /// <summary>
        /// Aiming eases from aimFrom/pitchFrom, the pose at start, to aimTo/pitchTo, which
        /// SolveLaunchPose writes directly.
        /// </summary>
        private float aimFrom;
        private float aimTo;
        private float pitch;
        private float pitchFrom;
        private float pitchTo;
        private float seatDistance;
        /// <summary>
        /// Snapshot taken by StartReturn so Returning eases from wherever the rig stopped.
        /// </summary>
        private float returningFrom;
        private float returnYaw;
        private float returnPitch;
        /// <summary>
        /// Update re-evaluates route availability at most once every 0.25 seconds of game time.
        /// </summary>
        private float nextAvailability;

        /// <summary>
        /// Local axis that pitch turns ArmPivot around. SolveLaunchPose measures the signed angle
        /// from RailAxis to the needed launch direction around this axis.
        /// </summary>
        public Vector3 ArmAxis = Vector3.right;
        [Tooltip("Direction along the launch rail in the rail bone's neutral local space.")]
        public Vector3 RailAxis = Vector3.up;
        [Tooltip("Local launch direction at the neutral rig pose.")]
        public Vector3 AimForward = Vector3.forward;
        /// <summary>
        /// Normalized before use. During Firing the seat moves SeatTravel units along it, following
        /// CarriageProgress.
        /// </summary>
        [Tooltip("Carriage travel direction in the chair bone's parent space.")]
        public Vector3 SeatSlideAxis = Vector3.up;
        public float SeatTravel = 4.5f;
        /// <summary>
        /// Pitch is clamped to [90 - Max, 90 - Min]. With the defaults 15 and 80, pitch stays
        /// between 10 and 75 degrees.
        /// </summary>
        [Range(0, 89)] public float MinLaunchElevation = 15;
        [Range(1, 90)] public float MaxLaunchElevation = 80;

        [Header("Shared player / Sosig sequence")]
        public GroznyjGradCatapultRoute[] Routes = new GroznyjGradCatapultRoute[0];
        [Tooltip("Extra height of the hop onto the stationary chair. Hop duration is the route's Boarding Seconds.")]
        public float BoardingHopHeight = 0.35f;
        /// <summary>
        /// Phases run Boarding, Aiming, Ready, Firing, EndStop, Returning, Resetting and Cooldown.
        /// Release falls at ReleaseAt of FireSeconds; with the defaults that is 0.85 × 0.25 =
        /// 0.2125 s into Firing.
        /// </summary>
        public float AimSeconds = 2.2f;
        [FormerlySerializedAs("WindupSeconds")] public float ReadySeconds = 0.65f;
        public float FireSeconds = 0.25f;
        [Range(0, 1)] public float ReleaseAt = 0.85f;
        public float EndStopSeconds = 0.55f;
        public float ReturnSeconds = 1.2f;
        public float ResetSeconds = 0.6f;
        public float CooldownSeconds = 0f;
        [Tooltip("Average flight speed in metres per second along the complete authored arc. Flight duration is recalculated from the current route at release for both riders.")]
        public float BaseFlightSpeed = 25f;

        [Header("Sosig launch reactions")]
        [Tooltip("One approved reaction at release, using native speech and the rider's voice pitch/volume. An empty pool disables reactions.")]
        public AudioClip[] LaunchVoiceClips = new AudioClip[0];

        [Header("Sosigs arriving while occupied")]
        public BusyBehaviour WhenBusy = BusyBehaviour.WaitForTurn;
        [Tooltip("Maximum Sosigs waiting at the link entrances. A full queue hides the routes from new paths.")]
        [Range(1, 8)] public int QueueLimit = 3;
        [Tooltip("Only used by Wait Then Walk. Waiting starts on arrival, not when the path was calculated.")]
        public float MaximumWaitSeconds = 8f;
        [Tooltip("Additional grace after the configured flight duration before abandoning a stuck traversal.")]
        public float FlightTimeoutGrace = 1f;

        [Header("Stranded catapult riders")]
        [Tooltip("After getting up, consecutive seconds without a complete path to the rider's travel target before native death.")]
        [Range(1, 10)] public float StrandedDeathSeconds = 3f;
        [Tooltip("Stationary time before attempting H3VR's native in-place recovery. Only catapult riders are monitored.")]
        public float RecoveryStillSeconds = 2f;
        [Tooltip("Maximum time a released rider can keep stumbling without recovery. Movement does not restart this timer.")]
        public float StumbleTimeoutSeconds = 30f;

        /// <summary>
        /// Waiting Sosigs in arrival order; index 0 is the next to board. flights can hold several
        /// entries, because released flights stay listed until they land while the rig returns.
        /// </summary>
        private readonly List<WaitingRider> queue = new List<WaitingRider>();
        private readonly List<Flight> flights = new List<Flight>();

        /// <summary>
        /// Raised synchronously from AdvanceSequence, CompleteFlight, DetachBeforeLaunch,
        /// NotifySound and Enter.
        /// </summary>
        public event System.Action<GroznyjGradCatapultRoute> LaunchReleased;
        public event System.Action<bool> FlightFinished;
        public event System.Action<Object, bool> RiderFlightFinished;
        public event System.Action<string> SoundPlayed;
        public event System.Action<SequencePhase> PhaseChanged;

        /// <summary>
        /// Reports 0 until the first phase change in play mode creates the sound player.
        /// </summary>
        public int AudioVoiceCount { get { return soundPlayer == null ? 0 : soundPlayer.Count; } }
        public SequencePhase Phase { get; private set; }
        public GroznyjGradCatapultRoute ActiveRoute { get; private set; }
        public bool Released { get; private set; }
        public Vector3 ReleasePosition { get; private set; }
        public bool IsBusy { get { return Phase != SequencePhase.Idle; } }
        public Object Rider { get { return sequenceRider == null ? null : sequenceRider.Rider; } }
        public int WaitingCount { get { return queue.Count; } }
        public int ActiveFlightCount
        {
            // Counts only released flights, so a rider still boarding or aiming is excluded.
            get { int result = 0; foreach (Flight flight in flights) if (flight.Released) result++; return result; }
        }

        /// <summary>
        /// Shared across all catapults: each Sosig carried by a catapult, added in BeginSosig and
        /// removed in CompleteFlight.
        /// </summary>
        private static readonly Dictionary<Sosig, GroznyjGradCatapult> riders =
            new Dictionary<Sosig, GroznyjGradCatapult>();
        /// <summary>
        /// Shared across all catapults: each Sosig queued at a catapult, kept in step with its
        /// queue by ArriveSosig and RemoveWaiting.
        /// </summary>
        private static readonly Dictionary<Sosig, GroznyjGradCatapult> waiting =
            new Dictionary<Sosig, GroznyjGradCatapult>();
        /// <summary>
        /// Destination is the agent destination at arrival, used to notice a later repath.
        /// ArrivedAt starts the WaitThenWalk timer.
        /// </summary>
        private sealed class WaitingRider
        {
            public Sosig Sosig;
            public GroznyjGradCatapultRoute Route;
            public Vector3 Destination;
            public float ArrivedAt;
        }

        /// <summary>
        /// Per-rider state, for a player or a Sosig. Sosig stays null for a player rider.
        /// </summary>
        private sealed class Flight
        {
            public Object Rider;
            public Sosig Sosig;
            public GroznyjGradCatapultRoute Route;
            /// <summary>
            /// Released is set at the release point. Started is set on the first AdvanceSosig step
            /// after release. NavigationReleased is set when that step completed the agent's
            /// off-mesh link.
            /// </summary>
            public bool Released, Started, Finished, NavigationReleased, AgentUpdatePosition;
            /// <summary>
            /// AfterRelease is seconds since release and Duration the flight time in seconds.
            /// ClockBias and ClockTau shape FlightProgress and are fractions of the flight.
            /// </summary>
            public float AfterRelease, ClockBias, ClockTau, Duration;
            public Vector3 BoardingStart, ReleasePosition, NavigationDestination, TargetVelocity;
            /// <summary>
            /// CoreTarget pose relative to the agent transform, captured when boarding.
            /// PreviousBodyTarget is the last world position, used for the velocity estimate.
            /// </summary>
            public Vector3 BodyOffset, PreviousBodyTarget;
            public Quaternion BodyRotation;
            /// <summary>
            /// Values RestoreSosigMotion applies when the flight ends. The Hold*Request hooks
            /// overwrite them during the flight.
            /// </summary>
            public Sosig.SosigMovementState ResumeMovement;
            public Sosig.SosigMoveSpeed ResumeSpeed;
            public Sosig.SosigBodyPose ResumePose;
            /// <summary>
            /// Agent settings overridden by CaptureSosigMotion and restored afterwards.
            /// </summary>
            public float AgentSpeed;
            public bool AgentUpdateRotation, AgentAutoRepath;
            /// <summary>
            /// Body/rig collider pairs with collision disabled, re-enabled by
            /// RestoreRiderCollision.
            /// </summary>
            public readonly List<Collider[]> IgnoredRigPairs = new List<Collider[]>();
        }

        /// <summary>
        /// WalkAround repaths arrivals at once and hides routes while busy. WaitForTurn queues
        /// until the Sosig is first. WaitThenWalk queues, but repaths after MaximumWaitSeconds.
        /// </summary>
        public enum BusyBehaviour
        {
            WalkAround = 0,
            WaitForTurn = 1,
            WaitThenWalk = 2,
        }

        /// <summary>
        /// Idle is the only phase in which IsBusy is false.
        /// </summary>
        public enum SequencePhase
        {
            Idle = 0,
            Boarding = 1,
            Aiming = 2,
            Ready = 3,
            Firing = 4,
            EndStop = 5,
            Returning = 6,
            Resetting = 7,
            Cooldown = 8,
        }

        /// <summary>
        /// Linear search by reference, returning null when the Sosig has no listed flight.
        /// </summary>
        private Flight MotionFlight(Sosig s)
        {
            for (int i = 0; i < flights.Count; i++) if (ReferenceEquals(flights[i].Sosig, s)) return flights[i];
            return null;
        }

        /// <summary>
        /// True only for a registered rider that is InControl, not stunned or unconscious, has an
        /// enabled agent, and has an unfinished flight. The owning catapult and flight are returned
        /// for the caller to act on.
        /// </summary>
        private static bool MotionOwner(Sosig s, out GroznyjGradCatapult owner, out Flight flight)
        {
            flight = null;
            if (!riders.TryGetValue(s, out owner) || s.BodyState != Sosig.SosigBodyState.InControl
                || s.IsStunned || s.IsUnconscious || s.Agent == null || !s.Agent.enabled) return false;
            flight = owner.MotionFlight(s);
            return flight != null && !flight.Finished;
        }

        // While a catapult owns the rider, requested values are recorded so they can be
        // restored after the flight.
        internal static bool HoldMovementRequest(Sosig s, Sosig.SosigMovementState requested)
        {
            // Returns false when no unfinished flight owns the rider. Otherwise the request
            // replaces ResumeMovement, which RestoreSosigMotion applies when the flight ends.
            GroznyjGradCatapult owner; Flight flight;
            if (!MotionOwner(s, out owner, out flight)) return false;
            flight.ResumeMovement = requested;
            return true;
        }

        /// <summary>
        /// Same pattern as HoldMovementRequest, storing the gait into ResumeSpeed.
        /// </summary>
        internal static bool HoldSpeedRequest(Sosig s, Sosig.SosigMoveSpeed requested)
        {
            GroznyjGradCatapult owner; Flight flight;
            if (!MotionOwner(s, out owner, out flight)) return false;
            flight.ResumeSpeed = requested;
            return true;
        }

        /// <summary>
        /// Same pattern, storing the pose that RestoreSosigMotion later passes to SetBodyPose.
        /// </summary>
        internal static bool HoldPoseRequest(Sosig s, Sosig.SosigBodyPose requested)
        {
            GroznyjGradCatapult owner; Flight flight;
            if (!MotionOwner(s, out owner, out flight)) return false;
            flight.ResumePose = requested;
            return true;
        }

        /// <summary>
        /// Only m_navToPoint is written; the agent's current destination is left as it is.
        /// </summary>
        internal static bool HoldPathRequest(Sosig s, Vector3 requested)
        {
            GroznyjGradCatapult owner; Flight flight;
            if (!MotionOwner(s, out owner, out flight)) return false;
            // Retain the requested point so the native destination is kept for after the flight.
            s.m_navToPoint = requested;
            return true;
        }

        /// <summary>
        /// Reasserts the held zero-speed state, then re-pins the body target, so the captured body
        /// pose survives the Sosig's own body update.
        /// </summary>
        internal static void AfterBodyUpdate(Sosig s)
        {
            GroznyjGradCatapult owner; Flight flight;
            if (!MotionOwner(s, out owner, out flight)) return;
            HoldSosigMotion(flight);
            PinBodyPose(flight);
        }

        /// <summary>
        /// Turning runs between the hold and the pin, so the facing update happens but the body
        /// target is re-pinned to the agent right after it.
        /// </summary>
        internal void UpdateSosigLook(Sosig s)
        {
            GroznyjGradCatapult owner; Flight flight;
            if (!MotionOwner(s, out owner, out flight)) return;
            HoldSosigMotion(flight);
            s.TurnTowardsFacingDir();
            PinBodyPose(flight);
        }

        /// <summary>
        /// Must run before HoldSosigMotion, which overwrites the movement state, speed and agent
        /// speed being saved here. Body offsets are stored in agent-local space so PinBodyPose can
        /// reapply them wherever the agent is moved.
        /// </summary>
        private void CaptureSosigMotion(Flight flight)
        {
            Sosig s = flight.Sosig;
            NavMeshAgent agent = s.Agent;
            flight.ResumeMovement = s.MovementState;
            flight.ResumeSpeed = s.MoveSpeed;
            flight.ResumePose = s.BodyPose;
            flight.AgentSpeed = agent.speed;
            flight.AgentUpdateRotation = agent.updateRotation;
            flight.AgentAutoRepath = agent.autoRepath;
            flight.BodyOffset = agent.transform.InverseTransformPoint(s.CoreTarget.position);
            flight.BodyRotation = Quaternion.Inverse(agent.transform.rotation) * s.CoreTarget.rotation;
            flight.PreviousBodyTarget = s.CoreTarget.position;
            agent.updateRotation = false;
            agent.autoRepath = false;
            HoldSosigMotion(flight);
        }

        /// <summary>
        /// Forces a stationary MoveToPoint state with zero agent speed. It turns off agent position
        /// updates so only this class moves the agent transform.
        /// </summary>
        private static void HoldSosigMotion(Flight flight)
        {
            Sosig s = flight.Sosig;
            s.MovementState = Sosig.SosigMovementState.MoveToPoint;
            s.MoveSpeed = Sosig.SosigMoveSpeed.Still;
            s.Agent.speed = 0f;
            s.Agent.updatePosition = false;
            // Stop and the velocity reset are only applied while the agent is on a NavMesh.
            if (s.Agent.isOnNavMesh)
            {
                s.Agent.Stop();
                s.Agent.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Rebuilds the CoreTarget world pose from the agent transform and stored offsets. It also
        /// writes the Sosig's local target fields, so both stay consistent.
        /// </summary>
        private static void PinBodyPose(Flight flight)
        {
            Sosig s = flight.Sosig;
            if (s.CoreTarget == null) return;
            s.CoreTarget.position = s.Agent.transform.TransformPoint(flight.BodyOffset);
            s.CoreTarget.rotation = s.Agent.transform.rotation * flight.BodyRotation;
            s.m_targetLocalPos = s.transform.InverseTransformPoint(s.CoreTarget.position);
            s.m_targetLocalRot = s.CoreTarget.localRotation;
        }

        /// <summary>
        /// Also estimates body-target velocity by finite difference over the fixed step. For
        /// example, 0.05 units moved over a 0.02 s step gives 2.5 units/s. The 0.001 floor guards a
        /// zero step.
        /// </summary>
        private static void UpdateBodyTarget(Flight flight)
        {
            HoldSosigMotion(flight);
            PinBodyPose(flight);
            flight.TargetVelocity = (flight.Sosig.CoreTarget.position - flight.PreviousBodyTarget)
                / Mathf.Max(0.001f, Time.fixedDeltaTime);
            flight.PreviousBodyTarget = flight.Sosig.CoreTarget.position;
        }

        // Restore the agent settings and the speed, gait and pose requests displaced during the flight.
        private static void RestoreSosigMotion(Flight flight)
        {
            // A destroyed Sosig or missing agent leaves nothing to restore.
            Sosig s = flight.Sosig;
            if (s == null || s.Agent == null) return;
            s.Agent.speed = flight.AgentSpeed;
            s.Agent.updateRotation = flight.AgentUpdateRotation;
            s.Agent.autoRepath = flight.AgentAutoRepath;
            // When the Sosig is no longer InControl, movement state and pose are left alone. Only
            // a Still gait is replaced, and only if the Sosig is not dead.
            if (s.BodyState != Sosig.SosigBodyState.InControl)
            {
                if (s.BodyState != Sosig.SosigBodyState.Dead && s.MoveSpeed == Sosig.SosigMoveSpeed.Still)
                    s.MoveSpeed = flight.ResumeSpeed;
                return;
            }
            s.MovementState = flight.ResumeMovement;
            s.MoveSpeed = flight.ResumeSpeed;
            s.SetBodyPose(flight.ResumePose);
        }

        /// <summary>
        /// Routes are offered only in play mode, so edit mode does not activate links.
        /// </summary>
        private void OnEnable()
        {
            CaptureRig();
            Phase = SequencePhase.Idle;
            if (Application.isPlaying) SetRoutesAvailable(true);
        }

        /// <summary>
        /// Flights are interrupted from the end, because InterruptFlight removes each flight from
        /// the list. Queued Sosigs are removed from the front with repathing.
        /// </summary>
        private void OnDisable()
        {
            if (Application.isPlaying) SetRoutesAvailable(false);
            while (flights.Count > 0) InterruptFlight(flights[flights.Count - 1]);
            while (queue.Count > 0) RemoveWaiting(queue[0].Sosig, true);
            // Runs after the flights are closed, so the rest pose is written last.
            RestoreRig();
            sequenceRider = null;
            ActiveRoute = null;
            Phase = SequencePhase.Idle;
            if (soundPlayer != null) { soundPlayer.Dispose(); soundPlayer = null; }
        }

        /// <summary>
        /// Queued Sosigs that can no longer travel are dropped without repathing. Iterating
        /// backwards keeps indices valid while removing.
        /// </summary>
        private void Update()
        {
            if (soundPlayer != null) soundPlayer.Tick();
            for (int i = queue.Count - 1; i >= 0; i--)
                if (!CanTravel(queue[i].Sosig)) RemoveWaiting(queue[i].Sosig, false);
            // Throttled re-check, so availability follows busy state, queue length and landing
            // availability.
            if (Application.isPlaying && Time.time >= nextAvailability)
            {
                SetRoutesAvailable(CanOfferRoutes());
                nextAvailability = Time.time + 0.25f;
            }
        }

        /// <summary>
        /// The sequence runs first so release flags and the rig pose are current before each Sosig
        /// is advanced.
        /// </summary>
        private void FixedUpdate()
        {
            AdvanceSequence(Time.fixedDeltaTime);
            // Backward iteration, because AdvanceSosig can interrupt and remove the flight being
            // visited.
            for (int i = flights.Count - 1; i >= 0; i--)
                if (flights[i].Sosig != null) AdvanceSosig(flights[i].Sosig);
        }

        /// <summary>
        /// Stores the rest pose once per capture. The captured flag guards against recapturing a
        /// posed rig.
        /// </summary>
        private void CaptureRig()
        {
            // In edit mode while idle the flag is cleared, so each call re-reads the rest pose
            // after authoring changes. In play mode the first capture is kept.
            if (!Application.isPlaying && Phase == SequencePhase.Idle) captured = false;
            if (captured || AimPivot == null || ArmPivot == null || SeatPivot == null) return;
            aimRest = AimPivot.localRotation;
            armRest = ArmPivot.localRotation;
            seatRest = SeatPivot.localRotation;
            seatPositionRest = SeatPivot.localPosition;
            captured = true;
        }

        /// <summary>
        /// Snaps all pivots back to the captured rest pose and zeroes the tracked yaw, pitch and
        /// slide, so the next sequence starts from rest.
        /// </summary>
        public void RestoreRig()
        {
            if (!captured) return;
            if (AimPivot != null) AimPivot.localRotation = aimRest;
            if (ArmPivot != null) ArmPivot.localRotation = armRest;
            if (SeatPivot != null)
            {
                SeatPivot.localRotation = seatRest;
                SeatPivot.localPosition = seatPositionRest;
            }
            yaw = pitch = seatDistance = 0f;
        }

        /// <summary>
        /// Each angle is applied onto the rest rotation, not added to the current one, so repeated
        /// calls with the same values are stable.
        /// </summary>
        private void ApplyPose(float newYaw, float newPitch, float newDistance)
        {
            yaw = newYaw; pitch = newPitch; seatDistance = newDistance;
            AimPivot.localRotation = aimRest * Quaternion.AngleAxis(yaw, Vector3.up);
            ArmPivot.localRotation = armRest * Quaternion.AngleAxis(pitch, ArmAxis.normalized);
            // The seat rotation is always reset to rest; only its position slides.
            SeatPivot.localRotation = seatRest;
            SeatPivot.localPosition = seatPositionRest + SeatSlideAxis.normalized * seatDistance;

            // After boarding and until release, keep a Sosig rider's agent on the launch origin.
            if (sequenceRider != null && !sequenceRider.Finished && !sequenceRider.Released
                && Phase != SequencePhase.Boarding && sequenceRider.Sosig != null && sequenceRider.Sosig.Agent != null
                && sequenceRider.Sosig.Agent.enabled)
                sequenceRider.Sosig.Agent.transform.position = sequenceRider.Route.LaunchOrigin.position;
        }

        /// <summary>
        /// Needs the bone hierarchy, non-zero axes, positive travel and an elevation range that is
        /// not empty. ReleaseAt must lie strictly inside (0, 1) because CarriageProgress divides by
        /// both ReleaseAt and 1 - ReleaseAt.
        /// </summary>
        public bool HasValidRig()
        {
            return AimPivot != null && AimPivot.parent != null && ArmPivot != null && ArmPivot.parent != null
                && SeatPivot != null && SeatPivot.parent != null
                && ArmPivot.IsChildOf(AimPivot) && SeatPivot.IsChildOf(ArmPivot)
                && ArmAxis.sqrMagnitude > 0.001f && RailAxis.sqrMagnitude > 0.001f
                && SeatSlideAxis.sqrMagnitude > 0.001f && AimForward.sqrMagnitude > 0.001f
                && SeatTravel > 0 && ReleaseAt > 0 && ReleaseAt < 1
                && MinLaunchElevation < MaxLaunchElevation;
        }

        // The linear slide accelerates up to its release point and then decelerates to a stop at full travel.
        private float CarriageProgress(float t)
        {
            t = Mathf.Clamp01(t);
            // Both branches meet at t = ReleaseAt with value ReleaseAt and slope 2. With ReleaseAt
            // 0.85: t 0.5 gives 0.25 / 0.85 ≈ 0.294, t 0.85 gives 0.85, t 1 gives 1. The slope 2
            // is why the carriage speed at release is 2 × SeatTravel / FireSeconds.
            return t <= ReleaseAt ? t * t / ReleaseAt
                : 1 - (1 - t) * (1 - t) / (1 - ReleaseAt);
        }

        // World transform of the arm for the supplied yaw and pitch.
        private Matrix4x4 RailMatrix(Matrix4x4 parentFromAim, float newYaw, float newPitch)
        {
            // The rig is never moved here. The aim matrix is rebuilt from its parent with the
            // trial yaw, then parentFromAim and the arm TRS with the trial pitch are applied, so
            // the solver can test poses.
            Matrix4x4 aimToWorld = AimPivot.parent.localToWorldMatrix *
                Matrix4x4.TRS(AimPivot.localPosition, aimRest * Quaternion.AngleAxis(newYaw, Vector3.up), AimPivot.localScale);
            return aimToWorld * parentFromAim * Matrix4x4.TRS(ArmPivot.localPosition,
                armRest * Quaternion.AngleAxis(newPitch, ArmAxis.normalized), ArmPivot.localScale);
        }

        /// <summary>
        /// Returns false when the rig or route is invalid, or when the target lies straight above
        /// or below the release point. Otherwise yaw and pitch come from eight refinement passes.
        /// </summary>
        private bool SolveLaunchPose(GroznyjGradCatapultRoute route,
            out Vector3 release, out float solvedYaw, out float solvedPitch)
        {
            release = Vector3.zero; solvedYaw = solvedPitch = 0f;
            CaptureRig();
            if (!captured || !HasValidRig() || route == null || !route.HasValidConfiguration()) return false;

            // Fixed mapping from the arm's parent space into aim space. It holds for every yaw
            // because ArmPivot is a descendant of AimPivot.
            Matrix4x4 parentFromAim = AimPivot.worldToLocalMatrix * ArmPivot.parent.localToWorldMatrix;
            // The slide axis expressed in arm space, where the release point is built.
            Vector3 seatAxis = ArmPivot.InverseTransformVector(SeatPivot.parent.TransformVector(SeatSlideAxis.normalized));

            // The launch origin in arm space at zero seat travel, then moved to the release point along the slide.
            Vector3 armOrigin = ArmPivot.InverseTransformPoint(route.LaunchOrigin.position) - seatAxis * seatDistance;
            // Current seat travel is subtracted first, so a displaced seat gives the same result.
            // With defaults CarriageProgress(ReleaseAt) equals ReleaseAt, so the release point is
            // 0.85 × 4.5 = 3.825 units along the slide.
            Vector3 armRelease = armOrigin + seatAxis * SeatTravel * CarriageProgress(ReleaseAt);
            Vector3 target = route.Link.endTransform.position;

            // Forward-difference slope of the jump curve at its start, scaled by MaxJumpHeight. It
            // raises the aim direction so the rail points along the arc's initial climb rather
            // than straight at the landing.
            AnimationCurve curve = route.Extension.JumpCurve;
            float derivative = (curve.Evaluate(0.001f) - curve.Evaluate(0)) / 0.001f;
            float velocityHeight = derivative * route.Extension.MaxJumpHeight;
            // The flattened AimForward is the yaw reference; a vertical AimForward has none, so
            // solving fails.
            Vector3 rest = AimForward; rest.y = 0;
            if (rest.sqrMagnitude < 0.001f) return false;

            // The release point depends on yaw and pitch, and they depend on the release point.
            // Each pass recomputes the release from the previous solution over a fixed eight
            // passes, with no convergence test.
            for (int iteration = 0; iteration < 8; iteration++)
            {
                release = RailMatrix(parentFromAim, solvedYaw, solvedPitch).MultiplyPoint3x4(armRelease);
                // Horizontal direction to the target in the aim pivot's rest frame.
                Vector3 neededLocal = Quaternion.Inverse(aimRest) *
                    AimPivot.parent.InverseTransformDirection(target - release);
                neededLocal.y = 0;
                if (neededLocal.sqrMagnitude < 0.001f) return false;
                // Signed angle around local up from the flattened rest forward to the needed
                // direction, in degrees.
                solvedYaw = Mathf.Atan2(Vector3.Cross(rest.normalized, neededLocal.normalized).y,
                    Vector3.Dot(rest.normalized, neededLocal.normalized)) * Mathf.Rad2Deg;

                // Inverse of the arm's world matrix at zero pitch, so the needed direction ends up
                // in the frame where RailAxis is defined.
                Matrix4x4 pitchLocal = RailMatrix(parentFromAim, solvedYaw, 0f).inverse;
                Vector3 neededWorld = target - release + Vector3.up * velocityHeight;
                Vector3 neededLaunchRail = pitchLocal.MultiplyVector(neededWorld).normalized;
                Vector3 launchRail = RailAxis.normalized;
                Vector3 axis = ArmAxis.normalized;
                // Signed angle around ArmAxis from RailAxis to the needed direction, clamped to
                // the elevation range. For example, a raw 5° becomes 10° with the default limits.
                solvedPitch = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(Vector3.Cross(launchRail, neededLaunchRail), axis), Vector3.Dot(launchRail, neededLaunchRail)) * Mathf.Rad2Deg, 90f - MaxLaunchElevation, 90f - MinLaunchElevation);
            }
            // Release point for the final clamped solution.
            release = RailMatrix(parentFromAim, solvedYaw, solvedPitch).MultiplyPoint3x4(armRelease);
            return true;
        }

        // Returns false when the current rig pose and link produce no launch solution.
        public bool TryGetReleasePosition(GroznyjGradCatapultRoute route, out Vector3 release)
        {
            float unusedYaw, unusedPitch;
            return SolveLaunchPose(route, out release, out unusedYaw, out unusedPitch);
        }

        /// <summary>
        /// Also rewrites each link's cost, floored at 0.01.
        /// </summary>
        private void SetRoutesAvailable(bool available)
        {
            foreach (GroznyjGradCatapultRoute route in Routes)
            {
                if (route != null && route.Link != null)
                {
                    route.Link.costOverride = Mathf.Max(0.01f, route.NavigationCost);
                    // In play mode a link also needs a landing reachable with area mask -1,
                    // meaning all areas. In edit mode only configuration is checked.
                    route.Link.activated = available && route.EnableForSosigs && route.HasValidConfiguration()
                        && (!Application.isPlaying || route.LandingAvailable(-1));
                }
            }
        }

        private bool CanOfferRoutes()
        {
            // Routes stay visible while busy unless WalkAround is set, and only while the queue is
            // below its limit. For example, QueueLimit 3 with 3 waiting hides them.
            return isActiveAndEnabled && (!IsBusy || WhenBusy != BusyBehaviour.WalkAround)
                && queue.Count < Mathf.Max(1, QueueLimit);
        }

        /// <summary>
        /// A Sosig can travel only with an enabled, on-NavMesh agent, InControl and not stunned.
        /// </summary>
        private static bool CanTravel(Sosig s)
        {
            return s != null && s.Agent != null && s.Agent.enabled && s.Agent.isOnNavMesh
                && s.BodyState == Sosig.SosigBodyState.InControl && !s.IsStunned;
        }

        internal static bool FindWaiting(Sosig s, out GroznyjGradCatapult catapult)
        {
            return waiting.TryGetValue(s, out catapult);
        }

        /// <summary>
        /// Boards at once when idle with an empty queue. It repaths when the Sosig, route or
        /// landing is unusable, when in WalkAround mode, or when the queue is full. Otherwise it
        /// queues.
        /// </summary>
        internal void ArriveSosig(Sosig s, GroznyjGradCatapultRoute route)
        {
            // If BeginSosig fails here the else branches are skipped, so nothing else happens for
            // this arrival.
            if (!IsBusy && queue.Count == 0 && BeginSosig(s, route)) AdvanceSosig(s);
            else if (!CanTravel(s) || !route.HasValidConfiguration() || !route.EnableForSosigs
                || !route.LandingAvailable(s.Agent.areaMask) || WhenBusy == BusyBehaviour.WalkAround
                || queue.Count >= Mathf.Max(1, QueueLimit)) RepathWithoutCatapult(s);
            else
            {
                // The destination snapshot lets AdvanceWaiting notice that the Sosig has been
                // given a new path.
                queue.Add(new WaitingRider { Sosig = s, Route = route, Destination = s.Agent.destination,
                    ArrivedAt = Time.time });
                waiting.Add(s, this);
                // The waiting Sosig is held on its link, and availability is recomputed so a
                // now-full queue hides the routes.
                s.Agent.Stop();
                SetRoutesAvailable(CanOfferRoutes());
            }
        }


        /// <summary>
        /// Per-step handling of a queued Sosig. It drops Sosigs that cannot travel, repaths ones
        /// that changed course or waited too long, and boards the head of the queue once the rig is
        /// idle.
        /// </summary>
        internal void AdvanceWaiting(Sosig s)
        {
            WaitingRider rider = queue.Find(q => ReferenceEquals(q.Sosig, s));
            if (rider == null) return;
            if (!CanTravel(s)) { RemoveWaiting(s, false); return; }
            // A destination that moved more than 0.5 units, or an agent no longer on its off-mesh
            // link, means the wait is abandoned with a repath.
            if (Vector3.Distance(rider.Destination, s.Agent.destination) > 0.5f || !s.Agent.isOnOffMeshLink)
            {
                RemoveWaiting(s, true);
                return;
            }
            // The WaitThenWalk limit is floored at 0.1 s and counts from arrival.
            if (WhenBusy == BusyBehaviour.WalkAround || (WhenBusy == BusyBehaviour.WaitThenWalk
                && Time.time - rider.ArrivedAt >= Mathf.Max(0.1f, MaximumWaitSeconds)))
            {
                RemoveWaiting(s, true);
                return;
            }
            // Stop is reapplied on every call, so the Sosig stays held while it waits.
            s.Agent.Stop();
            // Only the Sosig at index 0 boards, and only while the rig is idle.
            if (!IsBusy && ReferenceEquals(queue[0], rider))
            {
                // The Sosig leaves the queue and waiting map before BeginSosig, without repathing.
                // If boarding then fails it is repathed explicitly.
                RemoveWaiting(s, false);
                s.Agent.Resume();
                if (BeginSosig(s, rider.Route)) AdvanceSosig(s); else RepathWithoutCatapult(s);
            }
        }

        /// <summary>
        /// Does nothing for a Sosig that is not queued here. The agent is resumed only if it is
        /// still usable.
        /// </summary>
        internal void RemoveWaiting(Sosig s, bool repath)
        {
            WaitingRider rider = queue.Find(q => ReferenceEquals(q.Sosig, s));
            if (rider == null) return;
            queue.Remove(rider);
            waiting.Remove(s);
            if (s != null && s.Agent != null && s.Agent.enabled && s.Agent.isOnNavMesh) s.Agent.Resume();
            if (repath) RepathWithoutCatapult(s);
        }
        /// <summary>
        /// Recomputes the current destination with this catapult's routes switched off, then offers
        /// them again.
        /// </summary>
        private void RepathWithoutCatapult(Sosig s)
        {
            if (s == null || s.Agent == null || !s.Agent.enabled || !s.Agent.isOnNavMesh) return;
            // Read before EndLink so the original goal is kept.
            Vector3 destination = s.Agent.destination;
            s.EndLink(false);
            s.Agent.Resume();
            SetRoutesAvailable(false);               // The new path must not use the catapult routes.
            NavMeshPath path = new NavMeshPath();
            // Only a complete path is applied; otherwise the agent is left with its path reset.
            bool complete = s.Agent.CalculatePath(destination, path) && path.status == NavMeshPathStatus.PathComplete;
            s.Agent.ResetPath();
            if (complete) s.Agent.SetPath(path);
            SetRoutesAvailable(CanOfferRoutes());
        }

        /// <summary>
        /// Shared entry for players and Sosigs. It refuses when busy, disabled, uncaptured, or when
        /// the route is invalid or not in Routes, or the rider already has a flight. A blocked
        /// player rider is refused first.
        /// </summary>
        public bool TryBeginSequence(GroznyjGradCatapultRoute route, Object rider)
        {
            if (rider is GroznyjGradCatapultPlayer && GroznyjGradCatapultPlayer.PlayerUseBlocked) return false;
            CaptureRig();
            if (!captured || !isActiveAndEnabled || IsBusy || rider == null || route == null
                || route.Catapult != this || !route.HasValidConfiguration() || System.Array.IndexOf(Routes, route) < 0
                || flights.Exists(f => ReferenceEquals(f.Rider, rider))) return false;
            Vector3 release;
            // Writes the solved pose directly into aimTo and pitchTo. On failure no flight is
            // created.
            if (!SolveLaunchPose(route, out release, out aimTo, out pitchTo)) return false;

            // Aiming starts from wherever the rig currently is.
            aimFrom = yaw;
            pitchFrom = pitch;
            // A provisional duration, pushed into the link extension. It is recomputed from the
            // actual release point at release.
            float flightDuration = route.FlightDuration(release, route.Link.endTransform.position);
            route.Extension.BaseTimeToTraverse = flightDuration;
            // The new flight becomes sequenceRider, so the phase code and BeginSosig can find it.
            sequenceRider = new Flight { Rider = rider, Route = route, Duration = flightDuration };
            flights.Add(sequenceRider);
            ActiveRoute = route;
            Released = false;
            Enter(SequencePhase.Boarding);
            if (Application.isPlaying) SetRoutesAvailable(CanOfferRoutes());
            return true;
        }

        /// <summary>
        /// Advances flight timers and the rig phase by deltaTime seconds. Non-positive steps are
        /// ignored.
        /// </summary>
        public void AdvanceSequence(float deltaTime)
        {
            if (deltaTime <= 0) return;
            // Runs even while the rig is idle, so released flights still time out after the
            // sequence has reset.
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                Flight flight = flights[i];
                // A destroyed rider compares equal to null and its flight is closed as a failure.
                if (flight.Rider == null) { InterruptFlight(flight); continue; }
                if (!flight.Released) continue;
                flight.AfterRelease += deltaTime;
                // For example, Duration 2 and grace 1 interrupt the flight once AfterRelease
                // passes 3 s.
                if (flight.AfterRelease > flight.Duration + Mathf.Max(0.1f, FlightTimeoutGrace))
                    InterruptFlight(flight);
            }
            // Everything below drives the rig, which only moves while a sequence is active.
            if (!IsBusy) return;
            elapsed += deltaTime;
            switch (Phase)
            {
                case SequencePhase.Boarding:
                    // The rig holds its starting pose with the seat at zero while the rider hops
                    // on.
                    ApplyPose(aimFrom, pitchFrom, 0);
                    if (elapsed >= Mathf.Max(0.01f, ActiveRoute.BoardingSeconds)) Enter(SequencePhase.Aiming);
                    break;
                case SequencePhase.Aiming:
                {
                    // Smoothstep easing; LerpAngle takes the shorter way round for yaw.
                    float amount = Smooth(elapsed / Mathf.Max(0.01f, AimSeconds));
                    ApplyPose(Mathf.LerpAngle(aimFrom, aimTo, amount), Mathf.Lerp(pitchFrom, pitchTo, amount), 0);
                    if (elapsed >= AimSeconds) Enter(SequencePhase.Ready);
                    break;
                }
                // The solved pose is held with the seat still at zero.
                case SequencePhase.Ready:
                    ApplyPose(aimTo, pitchTo, 0);
                    if (elapsed >= ReadySeconds) Enter(SequencePhase.Firing);
                    break;
                case SequencePhase.Firing:
                {
                    // Normalized firing time, with FireSeconds floored at 0.01.
                    float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, FireSeconds));
                    // Fires once per sequence, and only while the sequence rider is still
                    // unfinished.
                    if (!Released && sequenceRider != null && !sequenceRider.Finished && t >= ReleaseAt)
                    {
                        // The seat is snapped to the exact release travel before LaunchOrigin is
                        // read, so the release position matches the solved point.
                        ApplyPose(aimTo, pitchTo, SeatTravel * CarriageProgress(ReleaseAt));
                        ReleasePosition = ActiveRoute.LaunchOrigin.position;
                        Released = true;
                        sequenceRider.ReleasePosition = ReleasePosition;
                        sequenceRider.Released = true;
                        // Duration is recomputed from the real release point and written to both
                        // the flight and the link extension.
                        float duration = ActiveRoute.FlightDuration(ReleasePosition,
                            ActiveRoute.Link.endTransform.position);
                        sequenceRider.Duration = duration;
                        ActiveRoute.Extension.BaseTimeToTraverse = duration;
                        // Initial arc velocity from a 0.001-progress step. That step covers
                        // duration × 0.001 seconds, so the division yields units per second.
                        Vector3 arcVelocity = (ActiveRoute.EvaluateFlight(ReleasePosition,
                            ActiveRoute.Link.endTransform.position, 0.001f) - ReleasePosition) / (duration * 0.001f);
                        // Carriage speed at release, compared with the arc's initial speed, biases the flight clock
                        // so the rider leaves the seat without a jump in speed.
                        float carriageSpeed = SeatTravel * 2f / Mathf.Max(0.01f, FireSeconds);
                        sequenceRider.ClockTau = 0.12f / duration;
                        // Example: SeatTravel 4.5 and FireSeconds 0.25 give a carriage speed of
                        // 36. Duration 2 gives ClockTau 0.06. An arc speed of 24 gives rawBias
                        // 1.5, so bias is 0.5 × 0.06 = 0.03, inside [-0.03, 0.3].
                        float rawBias = carriageSpeed / Mathf.Max(0.1f, arcVelocity.magnitude);
                        sequenceRider.ClockBias = Mathf.Clamp((rawBias - 1f) * sequenceRider.ClockTau, -0.5f * sequenceRider.ClockTau, 0.3f);
                        // FlightProgress has slope 1 + ClockBias/ClockTau at the start. In the
                        // example that is 1 + 0.03/0.06 = 1.5, so the target velocity starts at
                        // 36, matching the carriage.
                        sequenceRider.TargetVelocity = arcVelocity * (1f + sequenceRider.ClockBias / sequenceRider.ClockTau);
                        SpeakLaunchReaction(sequenceRider.Sosig);

                        if (LaunchReleased != null) LaunchReleased(ActiveRoute);
                    }
                    // The seat keeps following the carriage curve after release until full travel.
                    ApplyPose(aimTo, pitchTo, SeatTravel * CarriageProgress(t));
                    // Firing ends at full travel, normalized time 1.
                    if (t >= 1f) Enter(SequencePhase.EndStop);
                    break;
                }
                // The rig holds at full travel for EndStopSeconds before returning.
                case SequencePhase.EndStop:
                    ApplyPose(aimTo, pitchTo, SeatTravel);
                    if (elapsed >= EndStopSeconds) StartReturn();
                    break;
                case SequencePhase.Returning:
                {
                    // Eases yaw, pitch and slide from the StartReturn snapshot back to zero.
                    float amount = Smooth(elapsed / Mathf.Max(0.01f, ReturnSeconds));
                    ApplyPose(Mathf.LerpAngle(returnYaw, 0, amount), Mathf.Lerp(returnPitch, 0, amount),
                        Mathf.Lerp(returningFrom, 0, amount));
                    if (elapsed >= ReturnSeconds) Enter(SequencePhase.Resetting);
                    break;
                }
                // Holds the zero pose, then RestoreRig snaps the bones exactly to the captured
                // rest pose.
                case SequencePhase.Resetting:
                    ApplyPose(0, 0, 0);
                    // RestoreRig also zeroes the tracked values before Cooldown starts.
                    if (elapsed >= ResetSeconds) { RestoreRig(); Enter(SequencePhase.Cooldown); }
                    break;
                // The sequence clears only after the cooldown, and availability is re-evaluated so
                // queued Sosigs can board.
                case SequencePhase.Cooldown:
                    if (elapsed >= CooldownSeconds)
                    {
                        sequenceRider = null;
                        ActiveRoute = null;
                        Released = false;
                        Enter(SequencePhase.Idle);
                        if (Application.isPlaying) SetRoutesAvailable(CanOfferRoutes());
                    }
                    break;
            }
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, and 1 gives 1.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Skips speech for a missing, muted, dead, stunned or unconscious Sosig.
        /// </summary>
        internal void SpeakLaunchReaction(Sosig sosig)
        {
            if (sosig==null || sosig.Speech == null || !sosig.IsAllowedToSpeak
                || sosig.BodyState == Sosig.SosigBodyState.Dead || sosig.IsStunned
                || sosig.IsUnconscious || LaunchVoiceClips == null)
                return;
            // Builds a fresh list without null clips on each call, then cuts off any current
            // speech before speaking from it.
            List<AudioClip> approved = new List<AudioClip>();
            foreach (AudioClip clip in LaunchVoiceClips) if (clip != null) approved.Add(clip);
            if (approved.Count == 0) return;
            sosig.KillSpeech();
            sosig.Speak_State(approved);
        }

        /// <summary>
        /// Every phase change resets elapsed. Sounds are cued only in play mode, and PhaseChanged
        /// is raised in both modes.
        /// </summary>
        private void Enter(SequencePhase phase)
        {
            Phase = phase;
            elapsed = 0;
            if (Application.isPlaying)
            {
                if (soundPlayer == null) soundPlayer = new GroznyjGradCatapultSoundPlayer(this);
                soundPlayer.Phase(phase);
            }
            if (PhaseChanged != null) PhaseChanged(phase);
        }

        /// <summary>
        /// Builds the text label only when a SoundPlayed handler is attached.
        /// </summary>
        internal void NotifySound(GroznyjGradCatapultAudioProfile.Event item)
        {
            if (SoundPlayed != null)
            {
                string label = Phase + " " + item.Name + " gain=" + item.Sound.Volume +
                    " tailOnly=" + item.TailOnly + " anchor=" + (item.AtSeat ? "seat" : "axis");
                SoundPlayed(label);
            }
        }

        /// <summary>
        /// Captures the current pose so Returning can ease from it.
        /// </summary>
        private void StartReturn()
        {
            returningFrom = seatDistance;
            returnYaw = yaw;
            returnPitch = pitch;
            Enter(SequencePhase.Returning);
        }

        /// <summary>
        /// Applies only to a released player flight, one with no Sosig. The duration is floored at
        /// 0.1 s.
        /// </summary>
        internal void SetPlayerFlightDuration(Object rider, float duration)
        {
            Flight flight = flights.Find(f => ReferenceEquals(f.Rider, rider));
            if (flight != null && flight.Released && flight.Sosig == null)
                flight.Duration = Mathf.Max(0.1f, duration);
        }
        /// <summary>
        /// Unknown riders are ignored; CompleteFlight itself ignores flights that are already
        /// finished.
        /// </summary>
        public void NotifyFlightComplete(Object rider, bool success)
        {
            Flight flight = flights.Find(f => ReferenceEquals(f.Rider, rider));
            if (flight != null) CompleteFlight(flight, success);
        }

        // Drops a player's flight that has not been released yet, reporting it as unsuccessful.
        public void DetachBeforeLaunch(Object rider)
        {
            // Ignores unknown riders, released flights and Sosig flights.
            Flight flight = flights.Find(f => ReferenceEquals(f.Rider, rider));
            if (flight == null || flight.Released || flight.Sosig != null) return;
            flight.Finished = true;
            flights.Remove(flight);
            RestoreRiderCollision(flight);
            // If this was the sequence rider, the rig starts returning at once.
            if (ReferenceEquals(sequenceRider, flight)) { sequenceRider = null; StartReturn(); }
            if (RiderFlightFinished != null) RiderFlightFinished(rider, false);
            if (FlightFinished != null) FlightFinished(false);
        }

        /// <summary>
        /// Closes a flight once: it restores collisions, unregisters the Sosig and restores its
        /// motion, starts recovery monitoring, and returns the rig if needed. Events are raised
        /// last.
        /// </summary>
        private void CompleteFlight(Flight flight, bool success)
        {
            // The Finished check makes repeated calls harmless.
            if (flight.Finished) return;
            RestoreRiderCollision(flight);
            flight.Finished = true;
            flights.Remove(flight);
            // ReferenceEquals is used so a destroyed Sosig, which compares equal to null, is still
            // removed from riders.
            if (!ReferenceEquals(flight.Sosig, null)) riders.Remove(flight.Sosig);
            RestoreSosigMotion(flight);
            if (UnityEngine.Application.isPlaying && flight.Released && flight.Sosig != null && flight.Sosig.BodyState != Sosig.SosigBodyState.Dead)
            {
                // A successful landing is watched for 2 s. A failure is watched for the rest of
                // the flight plus grace, with a 2 s minimum. Example: Duration 3, AfterRelease 1
                // and grace 1 give Max(2, 3) = 3.
                float duration = success ? 2 : Mathf.Max(2, flight.Duration - flight.AfterRelease + FlightTimeoutGrace);
                GroznyjGradCatapultRecovery.Watch(flight.Sosig, flight.NavigationDestination,
                    Mathf.Clamp(StrandedDeathSeconds, 1, 10), duration, Mathf.Max(0.25f, RecoveryStillSeconds),
                    Mathf.Max(5f, StumbleTimeoutSeconds));
            }
            // A rider lost before release sends the rig straight into Returning.
            if (!flight.Released && ReferenceEquals(sequenceRider, flight)) StartReturn();
            if (RiderFlightFinished != null) RiderFlightFinished(flight.Rider, success);
            if (FlightFinished != null) FlightFinished(success);
        }

        internal static bool FindRider(Sosig s, out GroznyjGradCatapult catapult)
        {
            return riders.TryGetValue(s, out catapult);
        }

        /// <summary>
        /// Supplies the latest body-target velocity while the Sosig has a flight and is InControl
        /// and not stunned.
        /// </summary>
        internal bool TryGetCarriageVelocity(Sosig s, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            Flight flight = MotionFlight(s);
            if (flight == null || s.BodyState != Sosig.SosigBodyState.InControl || s.IsStunned) return false;
            velocity = flight.TargetVelocity;
            return true;
        }

        internal bool BeginSosig(Sosig s, GroznyjGradCatapultRoute route)
        {
            // All Sosig checks run before TryBeginSequence, so a refusal leaves no flight or
            // registration behind.
            if (s == null || s.Agent == null || s.CoreTarget == null || s.CoreRB == null
                || s.BodyState != Sosig.SosigBodyState.InControl || s.IsStunned
                || !route.EnableForSosigs
                || !route.LandingAvailable(s.Agent.areaMask)
                || !TryBeginSequence(route, s)) return false;
            // After a successful TryBeginSequence, sequenceRider is the new flight.
            sequenceRider.Sosig = s;
            // The boarding start, position-update flag and destination are kept for the hop, for a
            // failed-boarding rollback, and for recovery monitoring.
            sequenceRider.BoardingStart = s.Agent.transform.position;
            sequenceRider.AgentUpdatePosition = s.Agent.updatePosition;
            sequenceRider.NavigationDestination = s.Agent.destination;
            CaptureSosigMotion(sequenceRider);
            riders.Add(s, this);

            // While aboard, the rider's body ignores the carriage and handle colliders of the rig.
            Collider[] rigColliders = GetComponentsInChildren<Collider>(true);
            // Body colliders come from AgentBody-layer colliders on every link, plus the core
            // rigidbody and each joint object.
            HashSet<Collider> bodyColliders = new HashSet<Collider>();
            foreach (SosigLink link in s.Links) if (link != null)
                foreach (Collider collider in link.GetComponentsInChildren<Collider>(true))
                    if (collider.gameObject.layer == LayerMask.NameToLayer("AgentBody")) bodyColliders.Add(collider);
            if (s.CoreRB != null) foreach (Collider c in s.CoreRB.GetComponents<Collider>()) bodyColliders.Add(c);
            foreach (CharacterJoint joint in s.m_joints) if (joint != null)
                foreach (Collider c in joint.GetComponents<Collider>()) bodyColliders.Add(c);

            // Disabled only against enabled, non-trigger rig colliders that are either
            // Environment-layer and named with the "Physical " prefix, or carry a handle. Each
            // pair is recorded for restoration.
            foreach (Collider body in bodyColliders) foreach (Collider rig in rigColliders)
                if (rig.enabled && !rig.isTrigger && ((rig.gameObject.layer == LayerMask.NameToLayer("Environment")
                    && rig.name.StartsWith("Physical ", System.StringComparison.Ordinal))
                    || rig.GetComponent<GroznyjGradCatapultHandle>() != null))
                {
                    Physics.IgnoreCollision(body, rig, true);
                    sequenceRider.IgnoredRigPairs.Add(new[] { body, rig });
                }

            // The agent neither traverses the link itself nor moves its transform; AdvanceSosig
            // places it each step.
            s.Agent.autoTraverseOffMeshLink = false;
            s.Agent.updatePosition = false;
            s.Agent.Stop();                         // Prevent NavigationUpdate from following the link segment.
            // AdvanceSosig checks that this extension stays current and interrupts the flight
            // otherwise.
            s.InitiateLink(route.Extension);
            return true;
        }

        private static void RestoreRiderCollision(Flight flight)
        {
            foreach (Collider[] pair in flight.IgnoredRigPairs)
                if (pair[0] != null && pair[1] != null) Physics.IgnoreCollision(pair[0], pair[1], false);
            flight.IgnoredRigPairs.Clear();
        }

        /// <summary>
        /// Moves a Sosig rider each fixed step. Before release it hops to and holds the launch
        /// origin. After release it drives the link traversal from the biased flight clock and ends
        /// the link once landed and settled.
        /// </summary>
        internal void AdvanceSosig(Sosig s)
        {
            Flight flight = flights.Find(f => ReferenceEquals(f.Sosig, s));
            if (flight == null) return;
            GroznyjGradCatapultRoute route = flight.Route;
            // Losing control, stunning, a disabled agent or a changed link extension interrupts
            // the flight.
            if (s.BodyState != Sosig.SosigBodyState.InControl || s.IsStunned || !s.Agent.enabled ||
                !ReferenceEquals(s.m_currentlinkExtension, route.Extension)) { InterruptFlight(flight); return; }

            if (!flight.Released)
            {
                // During Boarding the agent follows an eased line plus a sine hop. At amount 0.5
                // it is halfway across and at the full BoardingHopHeight.
                if (Phase == SequencePhase.Boarding)
                {
                    float amount = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, route.BoardingSeconds));
                    s.Agent.transform.position = Vector3.Lerp(flight.BoardingStart,
                        route.LaunchOrigin.position, Smooth(amount)) +
                        Vector3.up * Mathf.Sin(amount * Mathf.PI) * Mathf.Max(0, BoardingHopHeight);
                }
                else s.Agent.transform.position = route.LaunchOrigin.position;
                // Updated before release as well, so TargetVelocity reflects the boarding hop.
                UpdateBodyTarget(flight);
                return;
            }

            // The first step after release checks the landing again and sets the link endpoints to
            // the real release point and link end.
            if (!flight.Started)
            {
                if (!route.LandingAvailable(s.Agent.areaMask))
                {
                    InterruptFlight(flight);
                    return;
                }
                flight.Started = true;
                s.m_LinkLerp = 0;
                s.m_linkStartPos = flight.ReleasePosition;
                s.m_LinkEndPos = route.Link.endTransform.position;
                // The agent's off-mesh link is completed right away while the Sosig is placed back
                // at the release point. NavigationReleased records this for the end handlers.
                if (s.Agent.isOnOffMeshLink)
                {
                    s.Agent.updatePosition = false;
                    s.Agent.Stop();
                    s.Agent.CompleteOffMeshLink();
                    s.Agent.transform.position = flight.ReleasePosition;
                    flight.NavigationReleased = true;
                }
            }

            float travelDuration = Mathf.Max(0.1f, flight.Duration);
            // Normalized time since release; FlightProgress then applies the start bias.
            float endProgress = Mathf.Clamp01(flight.AfterRelease / travelDuration);
            float progress = FlightProgress(flight, endProgress);
            // Kept just below 1 so the traversal is never handed a finished lerp.
            float guardedProgress = Mathf.Min(progress, 0.99999f);
            // The lerp is set back by one frame of progress at the extension's traverse time
            // before being passed by reference to Traverse_LateralJump.
            s.m_LinkLerp = guardedProgress - Time.deltaTime / Mathf.Max(0.1f, route.Extension.BaseTimeToTraverse);
            float sharpness = route.Extension.SmoothingSharpness;
            try
            {
                // Sharpness is raised to at least 1/deltaTime for this call only. The finally
                // block restores the authored value even if traversal throws.
                route.Extension.SmoothingSharpness = Mathf.Max(sharpness,
                    1f / Mathf.Max(0.001f, Time.deltaTime));
                route.Extension.Traverse_LateralJump(ref s.m_LinkLerp, s,
                    s.m_linkStartPos, s.m_LinkEndPos);
            }
            finally
            {
                route.Extension.SmoothingSharpness = sharpness;
            }
            UpdateBodyTarget(flight);
            // The link ends only after full progress, with the body within 0.25 units of its
            // target and moving slower than 1.5 units/s, since 2.25 is that speed squared.
            if (progress >= 1f && s.CoreRB != null && Vector3.Distance(s.CoreRB.position, s.CoreTarget.position) < 0.25f)
            {
                if (s.CoreRB.velocity.sqrMagnitude < 2.25f) s.EndLink(true);
            }
        }

        private static float FlightProgress(Flight flight, float t)
        {
            // Adds a bias that fades in over ClockTau and out toward t = 1, so both ends stay
            // fixed. Example: bias 0.03, tau 0.06 and t 0.5 give 0.5 + 0.03 × 0.5 × (1 − e^−8.33)
            // ≈ 0.515.
            return Mathf.Clamp01(t + flight.ClockBias * (1f - t) * (1f -
                Mathf.Exp(-t / Mathf.Max(0.001f, flight.ClockTau))));
        }

        internal bool BeforeNativeEnd(Sosig s, bool success)
        {
            Flight flight = flights.Find(f => ReferenceEquals(f.Sosig, s));
            if (flight == null) return true;
            // A success returns true, and reactivates the route link unless the agent's off-mesh
            // link was already completed.
            if (success) { if (!flight.NavigationReleased) flight.Route.Link.activated = true; return true; }
            // A failure before release warps the agent back to where boarding started and resumes
            // it.
            if (!flight.Released)
            {
                s.Agent.Warp(flight.BoardingStart);
                s.Agent.updatePosition = flight.AgentUpdatePosition;
                s.Agent.Resume();
                return true;
            }

            // A released failure while still InControl turns the Sosig ballistic and returns
            // false. The flight is not closed on this call.
            if (s.BodyState == Sosig.SosigBodyState.InControl)
            {
                s.SetBodyState(Sosig.SosigBodyState.Ballistic);
                return false;
            }

            // Otherwise the Sosig's link state is cleared, its agent disabled, and the flight
            // closed as a failure.
            s.m_isOnOffMeshLink = false;
            s.m_currentlinkExtension = null;
            s.Agent.autoTraverseOffMeshLink = false;
            s.Agent.enabled = false;
            s.Agent.updatePosition = flight.AgentUpdatePosition;
            CompleteFlight(flight, false);
            return false;
        }

        internal void AfterNativeEnd(Sosig s, bool success)
        {
            Flight flight = flights.Find(f => ReferenceEquals(f.Sosig, s));
            if (flight != null)
            {
                // After a successful landing with the link already completed, the agent is placed
                // on the link end and navigation resumes.
                if (success && flight.NavigationReleased && s.Agent.enabled)
                {
                    s.Agent.nextPosition = s.m_LinkEndPos;
                    s.Agent.transform.position = s.m_LinkEndPos;
                    s.Agent.updatePosition = flight.AgentUpdatePosition;
                    s.Agent.Resume();
                }
                CompleteFlight(flight, success);
            }
            // Availability is refreshed whether or not this Sosig had a flight.
            if (UnityEngine.Application.isPlaying) SetRoutesAvailable(CanOfferRoutes());
        }

        private void InterruptFlight(Flight flight)
        {
            Sosig s = flight.Sosig;
            if (s == null) { CompleteFlight(flight, false); return; }
            // A released rider still InControl goes ballistic; any other case ends the link as a
            // failure.
            if (flight.Released && s.BodyState == Sosig.SosigBodyState.InControl)
            {
                s.SetBodyState(Sosig.SosigBodyState.Ballistic);
            }
            else s.EndLink(false);
            // Closes the flight unless ending the link already did so.
            if (!flight.Finished) CompleteFlight(flight, false);
        }

        internal string RiderState(Sosig s)
        {
            Flight flight = flights.Find(f => ReferenceEquals(f.Sosig, s));
            // A released flight reports Airborne; otherwise the rig's current phase name is
            // returned.
            if (flight != null && flight.Released) return "Airborne";
            return Phase.ToString();
        }

        internal string FlightDiagnostics(Sosig s)
        {
            Flight flight = flights.Find(f => ReferenceEquals(f.Sosig, s));
            return flight == null ? "no flight"
                : "clock bias=" + flight.ClockBias.ToString("F4") + ", tau=" + flight.ClockTau.ToString("F4") +
                  ", target speed=" + flight.TargetVelocity.magnitude.ToString("F2");
        }
    }
}
