// Stand-in for the game's AI soldier (Sosig), its body links and its navigation link extension.
// Own code, written from the callers in src/ and their comments. The methods that src/ patches
// with Harmony do the native work here and are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace FistVR
{
    public class SosigLink : MonoBehaviour { }

    public static class Damage
    {
        public enum DamageClass { Abstract = 0, Projectile = 1, Explosive = 2, Melee = 3, Environment = 4 }
    }

    public class NavMeshLinkExtension : MonoBehaviour
    {
        public enum NavMeshLinkType { LateralJump = 0, Jump = 2 }

        public OffMeshLink Link;
        public NavMeshLinkType Type;
        public AnimationCurve JumpCurve;
        public float BaseTimeToTraverse = 1f;
        public float MaxJumpHeight = 1f;
        public float SmoothingSharpness = 10f;

        // Advances the link's progress by this frame's share of BaseTimeToTraverse and moves the
        // agent toward the jump arc's point by SmoothingSharpness * deltaTime of the gap.
        public void Traverse_LateralJump(ref float lerp, Sosig sosig, Vector3 start, Vector3 end)
        {
            lerp += Time.deltaTime / BaseTimeToTraverse;
            Vector3 target = Vector3.Lerp(start, end, lerp) + Vector3.up * JumpCurve.Evaluate(lerp) * MaxJumpHeight;
            Transform agent = sosig.Agent.transform;
            agent.position = Vector3.Lerp(agent.position, target, SmoothingSharpness * Time.deltaTime);
            if (lerp >= 1f) sosig.EndLink(true);
        }
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState { InControl = 0, Ballistic = 2, Dead = 3 }
        public enum SosigMovementState { Idle = 0, MoveToPoint = 1 }
        public enum SosigMoveSpeed { Still = 0, Walking = 1, Running = 2 }
        public enum SosigBodyPose { Standing = 0, Crouching = 1 }
        public enum SosigDeathType { Unknown = 0 }

        public NavMeshAgent Agent;
        public Rigidbody CoreRB;
        public Transform CoreTarget;
        public List<SosigLink> Links = new List<SosigLink>();
        public List<CharacterJoint> m_joints = new List<CharacterJoint>();
        public AudioSource Speech;
        public bool IsAllowedToSpeak = true, IsStunned, IsUnconscious;
        public SosigBodyState BodyState;
        public SosigMovementState MovementState = SosigMovementState.MoveToPoint;
        public SosigMoveSpeed MoveSpeed = SosigMoveSpeed.Walking;
        public SosigBodyPose BodyPose;
        public float AttachedPositionMultiplier = 2000f;
        public float AttachedPositionFudge = 60f;

        public Vector3 m_navToPoint, m_targetLocalPos, m_linkStartPos, m_LinkEndPos;
        public Quaternion m_targetLocalRot;
        public bool m_isOnOffMeshLink, m_recoveringFromBallisticState;
        public NavMeshLinkExtension m_currentlinkExtension;
        public float m_LinkLerp, m_timeApart, m_ballisticRecoveryAttemptTick;
        private float recoveredAt;
        private static readonly System.Random voice = new System.Random(7);

        private void Awake() { if (CoreRB != null) CoreRB.useGravity = BodyState != SosigBodyState.InControl; }

        private void Update()
        {
            BodyUpdate();
            LegsUpdate();
        }

        private void FixedUpdate() { SosigPhys(); }

        // Ends the get-up after a moment; a ballistic Sosig lying still tries to get up once a second.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BodyUpdate()
        {
            if (m_recoveringFromBallisticState && Time.time >= recoveredAt + 1f) m_recoveringFromBallisticState = false;
            if (BodyState != SosigBodyState.Ballistic || CoreRB == null) return;
            m_ballisticRecoveryAttemptTick -= Time.deltaTime;
            if (m_ballisticRecoveryAttemptTick <= 0f && CoreRB.velocity.magnitude < 0.5f) AttemptToRecoverFromBallistic();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LegsUpdate()
        {
            if (BodyState == SosigBodyState.InControl && MovementState == SosigMovementState.MoveToPoint) LegsUpdate_MoveToPoint();
        }

        // Crosses an off-mesh link with its extension; otherwise keeps the agent headed to m_navToPoint.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LegsUpdate_MoveToPoint()
        {
            if (Agent == null || !Agent.enabled) return;
            if (Agent.isOnOffMeshLink)
            {
                if (!m_isOnOffMeshLink) InitiateLink(Agent.currentOffMeshLinkData.offMeshLink.GetComponent<NavMeshLinkExtension>());
                if (m_currentlinkExtension != null) m_currentlinkExtension.Traverse_LateralJump(ref m_LinkLerp, this, m_linkStartPos, m_LinkEndPos);
                else EndLink(true);
            }
            else if (Agent.isOnNavMesh && Vector3.Distance(Agent.destination, m_navToPoint) > 0.1f) Agent.SetDestination(m_navToPoint);
        }

        public void InitiateLink(NavMeshLinkExtension extension)
        {
            m_isOnOffMeshLink = true;
            m_currentlinkExtension = extension;
            m_LinkLerp = 0f;
            m_linkStartPos = Agent.currentOffMeshLinkData.startPos;
            m_LinkEndPos = Agent.currentOffMeshLinkData.endPos;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndLink(bool success)
        {
            m_isOnOffMeshLink = false;
            m_currentlinkExtension = null;
            m_LinkLerp = 0f;
            if (success && Agent != null && Agent.enabled && Agent.isOnOffMeshLink) Agent.CompleteOffMeshLink();
        }

        // Pulls the core body toward CoreTarget; a body held apart from it too long goes ballistic.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SosigPhys()
        {
            if (CoreRB == null || CoreTarget == null || BodyState != SosigBodyState.InControl) return;
            float dt = Time.deltaTime;
            Vector3 gap = CoreTarget.position - CoreRB.position;
            Vector3 change = gap * AttachedPositionMultiplier * dt - CoreRB.velocity;
            if (change.magnitude > AttachedPositionFudge * dt) change = change.normalized * AttachedPositionFudge * dt;
            CoreRB.velocity += change;
            m_timeApart = gap.magnitude > 1f ? m_timeApart + dt : 0f;
            if (m_timeApart > 1f) SetBodyState(SosigBodyState.Ballistic);
        }

        // Gets up onto the mesh under the body, at most once a second.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptToRecoverFromBallistic()
        {
            if (BodyState != SosigBodyState.Ballistic || m_ballisticRecoveryAttemptTick > 0f) return;
            m_ballisticRecoveryAttemptTick = 1f;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(CoreRB.position, out hit, 2f, Agent.areaMask)) return;
            Agent.enabled = true;
            Agent.Warp(hit.position);
            SetBodyState(SosigBodyState.InControl);
            m_recoveringFromBallisticState = true;
            recoveredAt = Time.time;
        }

        public void SetBodyState(SosigBodyState state)
        {
            BodyState = state;
            m_timeApart = 0f;
            if (CoreRB != null) CoreRB.useGravity = state != SosigBodyState.InControl;
        }

        public void SosigDies(Damage.DamageClass damageClass, SosigDeathType deathType)
        {
            SetBodyState(SosigBodyState.Dead);
            m_isOnOffMeshLink = false;
            if (Agent != null) Agent.enabled = false;
            KillSpeech();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryToGetTo(Vector3 point)
        {
            m_navToPoint = point;
            if (Agent != null && Agent.isOnNavMesh) Agent.SetDestination(point);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementState(SosigMovementState state) { MovementState = state; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(SosigMoveSpeed speed) { MoveSpeed = speed; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBodyPose(SosigBodyPose pose) { BodyPose = pose; }

        // Faces the agent toward where it is headed.
        public void TurnTowardsFacingDir()
        {
            Vector3 facing = m_navToPoint - Agent.transform.position;
            if (facing.x * facing.x + facing.z * facing.z > 0.01f)
                Agent.transform.rotation = Quaternion.AngleAxis(Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg, Vector3.up);
        }

        public void KillSpeech() { if (Speech != null) Speech.Stop(); }

        public void Speak_State(List<AudioClip> clips)
        {
            if (Speech == null || clips.Count == 0) return;
            Speech.clip = clips[voice.Next(clips.Count)];
            Speech.Play();
        }
    }
}
