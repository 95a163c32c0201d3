/*
 * Links the catapult to the game and its sosig AI. A pointable button sends a destination choice
 * to the player-side controller, with a 0.2 s debounce. A grab handle turns that controller's grab
 * delta into player movement. Harmony patches on Sosig ask GroznyjGradCatapult whether a sosig is
 * riding or waiting. If it is, they skip or wrap the native leg, path, movement, pose, link-end
 * and physics steps, so the catapult drives those sosigs. A sosig on an off-mesh link that carries
 * a GroznyjGradCatapultRoute is handed to that route's catapult.
 */
using FistVR;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace GroznyjGrad
{
    public sealed class GroznyjGradCatapultButton : FVRPointable
    {
        public GroznyjGradCatapultPlayer Player;

        public Renderer Background;
        public TextMesh Label;
        public int Destination = -1;

        MaterialPropertyBlock colors;
        float nextPress;

        /// <summary>
        /// Reads the renderer's current block first, so other properties already set on it are kept
        /// and only _Color changes; the block is created once and then reused.
        /// </summary>
        public void SetColor(Color color)
        {
            if (Background == null) return;
            if (colors == null) colors = new MaterialPropertyBlock();
            Background.GetPropertyBlock(colors);
            colors.SetColor("_Color", color);
            Background.SetPropertyBlock(colors);
        }

        public override void OnPoint(FVRViveHand hand)
        {
            base.OnPoint(hand);
            // Only the frame the trigger goes down counts, so holding the trigger while pointing
            // does not repeat the press.
            if (hand != null && hand.Input.TriggerDown) Press();
        }

        void OnTriggerEnter(Collider other)
        {
            // Any collider with an FVRViveHand among its parents presses by touch. The 0.2 s
            // window in Press stops a touch and a trigger pull close together from both firing.
            if (other.GetComponentInParent<FVRViveHand>() != null) Press();
        }

        bool Press()
        {
            // A rejected press does not restart the window and makes no beep. Example: after a
            // press at 10.0 s, a press at 10.1 s is dropped and one at 10.2 s goes through.
            if (Time.unscaledTime < nextPress || Player == null || !Player.SelectDestination(Destination))
            {
                return false;
            }

            nextPress = Time.unscaledTime + 0.2f;
            if (GM.Instance != null)
            {
                SM.PlayGlobalUISound(SM.GlobalUISound.Beep, transform.position);
            }
            return true;
        }
    }

    public sealed class GroznyjGradCatapultHandle : FVRInteractiveObject
    {
        public GroznyjGradCatapultPlayer Player;

        public override bool DoesFunctionAsGrabPoint() { return true; }
        public override bool IsInteractable()
        {
            // Grabbable only while a player is assigned and reports CanGrab; IsDistantGrabbable
            // being false means the hand must reach the handle.
            return Player != null && Player.CanGrab && base.IsInteractable();
        }
        public override bool IsDistantGrabbable() { return false; }

        public override void BeginInteraction(FVRViveHand hand)
        {
            // A movement manager is required because the grab moves the player.
            if (!IsInteractable() || hand == null || GM.CurrentMovementManager == null) return;
            base.BeginInteraction(hand);
            // If the player refuses the grab, the interaction just begun is ended and dropped from
            // the hand at once, so the hand is not left holding a dead handle.
            if (!Player.BeginGrab(hand))
            {
                EndInteraction(hand);
                hand.EndInteractionIfHeld(this);
            }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (Player != null) Player.EndGrab(hand);
            // Passes zero velocity, so letting go does not fling the player.
            if (GM.CurrentMovementManager != null && GM.CurrentPlayerBody != null &&
                hand != null && hand.OtherHand != null)
            {
                GM.CurrentMovementManager.EndGrabPointMove(hand, Vector3.zero);
            }
        }

        public override Vector3 GetGrabMoveDelta()
        {
            // Each frame's grab movement is the player's GrabDelta; with no player the grab moves
            // nothing.
            return Player == null ? Vector3.zero : Player.GrabDelta;
        }
    }

    [HarmonyPatch(typeof(Sosig), "AttemptToRecoverFromBallistic")]
    static class GroznyjGradCatapultRecoveryPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the native method. Recovery from ballistic
        /// runs unless an enabled recovery component says it cannot happen yet.
        /// </summary>
        static bool Prefix(Sosig __instance)
        {
            GroznyjGradCatapultRecovery recovery =
                __instance.GetComponent<GroznyjGradCatapultRecovery>();
            return recovery == null || !recovery.enabled || recovery.CanRecoverNow();
        }
    }

    [HarmonyPatch(typeof(Sosig), "LegsUpdate")]
    static class GroznyjGradCatapultTraversalPatch
    {
        /// <summary>
        /// Riders are checked first and only update their look; waiting sosigs are advanced by the
        /// catapult. In both cases the native leg update is skipped.
        /// </summary>
        static bool Prefix(Sosig __instance)
        {
            GroznyjGradCatapult catapult;
            if (GroznyjGradCatapult.FindRider(__instance, out catapult))
            {
                catapult.UpdateSosigLook(__instance);
                return false;
            }

            if (GroznyjGradCatapult.FindWaiting(__instance, out catapult))
            {
                catapult.AdvanceWaiting(__instance);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Sosig), "TryToGetTo")]
    static class GroznyjGradCatapultPathIntentPatch
    {
        /// <summary>
        /// The four intent patches share one pattern: when the matching Hold call returns true, the
        /// native request is swallowed. __0 is the first argument, by Harmony's positional naming.
        /// </summary>
        static bool Prefix(Sosig __instance, Vector3 __0)
        {
            return !GroznyjGradCatapult.HoldPathRequest(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Sosig), "SetMovementState")]
    static class GroznyjGradCatapultMoveIntentPatch
    {
        static bool Prefix(Sosig __instance, Sosig.SosigMovementState __0)
        {
            return !GroznyjGradCatapult.HoldMovementRequest(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Sosig), "SetMovementSpeed")]
    static class GroznyjGradCatapultSpeedIntentPatch
    {
        static bool Prefix(Sosig __instance, Sosig.SosigMoveSpeed __0)
        {
            return !GroznyjGradCatapult.HoldSpeedRequest(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Sosig), "SetBodyPose")]
    static class GroznyjGradCatapultPoseIntentPatch
    {
        static bool Prefix(Sosig __instance, Sosig.SosigBodyPose __0)
        {
            return !GroznyjGradCatapult.HoldPoseRequest(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Sosig), "BodyUpdate")]
    static class GroznyjGradCatapultBodyMotionPatch
    {
        static void Postfix(Sosig __instance)
        {
            GroznyjGradCatapult.AfterBodyUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(Sosig), "LegsUpdate_MoveToPoint")]
    static class GroznyjGradCatapultMovementPatch
    {
        /// <summary>
        /// Native movement runs unless the agent is enabled and on an off-mesh link whose component
        /// carries a route with a catapult. In that case the sosig goes to that catapult and native
        /// movement is skipped.
        /// </summary>
        static bool Prefix(Sosig __instance)
        {
            NavMeshAgent agent = __instance.Agent;
            if (agent == null || !agent.enabled || !agent.isOnOffMeshLink)
            {
                return true;
            }

            OffMeshLink link = agent.currentOffMeshLinkData.offMeshLink;
            if (link == null) return true;

            GroznyjGradCatapultRoute route = link.GetComponent<GroznyjGradCatapultRoute>();
            if (route == null || route.Catapult == null) return true;

            route.Catapult.ArriveSosig(__instance, route);
            return false;
        }
    }

    [HarmonyPatch(typeof(Sosig), "EndLink")]
    static class GroznyjGradCatapultEndPatch
    {
        /// <summary>
        /// __state carries the rider's catapult from prefix to postfix. A non-rider that is waiting
        /// is removed from the queue and the native EndLink runs. A rider lets the native code run
        /// only if BeforeNativeEnd agrees.
        /// </summary>
        static bool Prefix(Sosig __instance, bool success, out GroznyjGradCatapult __state)
        {
            GroznyjGradCatapult catapult;
            if (!GroznyjGradCatapult.FindRider(__instance, out __state))
            {
                if (GroznyjGradCatapult.FindWaiting(__instance, out catapult))
                {
                    catapult.RemoveWaiting(__instance, false);
                }
                return true;
            }

            if (__state.BeforeNativeEnd(__instance, success)) return true;
            // Harmony runs postfixes even when the prefix skips the original, so clearing the
            // state keeps AfterNativeEnd from running after a skipped end.
            __state = null;
            return false;
        }

        static void Postfix(Sosig __instance, bool success, GroznyjGradCatapult __state)
        {
            if (__state != null) __state.AfterNativeEnd(__instance, success);
        }
    }

    [HarmonyPatch(typeof(Sosig), "SosigPhys")]
    static class GroznyjGradCatapultPhysicsPatch
    {
        internal struct FollowState
        {
            public bool Adjusted;
            public Vector3 FrameVelocity;
            public float Multiplier;
            public float Acceleration;
        }

        static void Prefix(Sosig __instance, out FollowState __state)
        {
            __state = new FollowState();
            GroznyjGradCatapult catapult;
            if (!GroznyjGradCatapult.FindRider(__instance, out catapult)) return;

            // Reset for every rider on each physics step, even when the sosig is not in control.
            __instance.m_timeApart = 0f;
            if (__instance.CoreTarget == null || __instance.BodyState != Sosig.SosigBodyState.InControl ||
                __instance.IsStunned)
            {
                return;
            }

            __state.Adjusted = true;
            __state.Multiplier = __instance.AttachedPositionMultiplier;
            __state.Acceleration = __instance.AttachedPositionFudge;
            // Caps the pull so one step covers at most 0.7 / fixedDeltaTime. Example: multiplier
            // 5000, deltaTime 0.011 and fixedDeltaTime 0.02 give 55 against a cap of 35, so the
            // multiplier becomes about 3182 for this step. Fudge is raised to at least 1000.
            float delta = Mathf.Max(0.001f, Time.deltaTime);
            float targetStep = Mathf.Min(__state.Multiplier * delta,
                0.7f / Mathf.Max(0.001f, Time.fixedDeltaTime));
            __instance.AttachedPositionMultiplier = targetStep / delta;
            __instance.AttachedPositionFudge = Mathf.Max(__state.Acceleration, 1000f);
            Vector3 velocity;
            // Removing the carriage velocity before native physics makes the sosig's own
            // correction work relative to the moving carriage; the postfix adds it back.
            if (targetStep > 0.001f &&
                catapult.TryGetCarriageVelocity(__instance, out velocity))
            {
                __state.FrameVelocity = velocity;
                __instance.CoreRB.velocity -= velocity;
            }
        }

        static void Postfix(Sosig __instance, FollowState __state)
        {
            if (!__state.Adjusted) return;
            // Restores the velocity offset and both saved values, so the changes last only for
            // this step; the values are still restored if CoreRB is gone.
            if (__instance.CoreRB != null) __instance.CoreRB.velocity += __state.FrameVelocity;
            __instance.AttachedPositionMultiplier = __state.Multiplier;
            __instance.AttachedPositionFudge = __state.Acceleration;
        }
    }
}
