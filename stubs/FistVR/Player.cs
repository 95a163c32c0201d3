// Stand-in for the game's player rig: movement manager, hands, interaction and the player body.
// Own code, written from the callers in src/ and their comments. The methods that src/ patches
// with Harmony do the native work here and are never inlined.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public sealed class HandInput
    {
        public bool TriggerDown;
        public Vector3 Move; // stand-in only: the rig velocity, in metres per second, that this hand's stick asks for
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public FVRViveHand OtherHand;
        public FVRInteractiveObject CurrentInteractable;

        public void EndInteractionIfHeld(FVRInteractiveObject interactable)
        {
            if (CurrentInteractable == interactable) CurrentInteractable = null;
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public virtual bool IsInteractable() { return isActiveAndEnabled; }
        public virtual bool DoesFunctionAsGrabPoint() { return false; }
        public virtual bool IsDistantGrabbable() { return true; }
        public virtual Vector3 GetGrabMoveDelta() { return Vector3.zero; }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            hand.CurrentInteractable = this;
        }

        public virtual void EndInteraction(FVRViveHand hand) { }
    }

    public class FVRPointable : MonoBehaviour
    {
        public virtual void OnPoint(FVRViveHand hand) { }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public Transform NeckJointTransform;

        // The torso follows the head.
        public void UpdatePlayerBodyPositions() { if (Head != null) transform.position = Head.position; }

        // The stand-in body has no quickbelt, so there is nothing to carry along.
        public void MoveQuickbeltContentsCheap(Vector3 delta) { }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public FVRPlayerBody Body;
        public FVRViveHand[] Hands = new FVRViveHand[0];
        public bool isForceControlled;
        public bool m_isTwinStickSmoothTurningCounterClockwise, m_isTwinStickSmoothTurningClockwise;
        public Vector3 m_smoothLocoVelocity, m_frameSpeed;
        public bool dirSetThisFrame, m_isGrounded = true, IsGrabHolding;
        public LayerMask LM_TeleCast = 1 << 19, LM_PointSearch = 1 << 19;
        private float groundDelay;

        // Hand movement for each hand; the frame speed follows the rig's own velocity unless a
        // direction was set this frame or a grab point holds the rig.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            foreach (FVRViveHand hand in Hands) UpdateMovementWithHand(hand);
            if (!dirSetThisFrame && !IsGrabHolding) m_frameSpeed = m_smoothLocoVelocity;
            dirSetThisFrame = false;
        }

        private void FixedUpdate() { FU(); }

        // Gravity and the rig's own velocity, then the ground under the rig on LM_TeleCast.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FU()
        {
            float dt = Time.deltaTime;
            groundDelay -= dt;
            if (!m_isGrounded) m_smoothLocoVelocity += Vector3.down * 9.81f * dt;
            transform.position += m_smoothLocoVelocity * dt;
            if (groundDelay > 0f || m_smoothLocoVelocity.y > 0f) return;
            RaycastHit[] ground = Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 0.55f, LM_TeleCast,
                QueryTriggerInteraction.Ignore);
            m_isGrounded = ground.Length > 0;
            if (!m_isGrounded) return;
            transform.position = new Vector3(transform.position.x, ground[0].point.y, transform.position.z);
            m_smoothLocoVelocity.y = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMovementWithHand(FVRViveHand hand)
        {
            if (hand != null) transform.position += hand.Input.Move * Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float TeleportToPoint(Vector3 point, bool isAbsolute)
        {
            float distance = Vector3.Distance(transform.position, point);
            transform.position = point;
            return distance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump()
        {
            if (!m_isGrounded) return;
            m_smoothLocoVelocity.y = 4f;
            m_isGrounded = false;
            DelayGround(0.1f);
        }

        public void DelayGround(float seconds) { groundDelay = seconds; }
        public void SetFrameSpeed(Vector3 speed) { m_frameSpeed = speed; }

        public void CleanupFlagsForModeSwitch()
        {
            m_isTwinStickSmoothTurningClockwise = m_isTwinStickSmoothTurningCounterClockwise = false;
        }

        // The stand-in's hands aim no teleport arc, so no teleport is ever in progress.
        public void ClearInProgressTeleportAction() { }

        public void EndGrabPointMove(FVRViveHand hand, Vector3 velocity)
        {
            IsGrabHolding = false;
            m_smoothLocoVelocity = velocity;
        }

        public void ResetNeckPoses()
        {
            if (Body != null && Body.NeckJointTransform != null) Body.NeckJointTransform.localRotation = Quaternion.identity;
        }
    }
}
