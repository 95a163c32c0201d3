/*
 * Lets the player choose a catapult destination, hold its handle while the catapult prepares, and
 * then be flown along that route's flight curve. SelectDestination and BeginGrab claim the static
 * ActivePlayer slot and force-control the movement manager. While the handle is held, LateUpdate
 * moves the rig so the hand stays on the handle. The catapult's LaunchReleased event starts the
 * flight, and LateUpdate then steps the rig along the curve. RiderFinished or any abort path ends
 * in EndControl. The Harmony patches read ActivePlayer through OwnsMovement and suppress or adjust
 * base-game movement only for the manager that player owns.
 */
namespace GroznyjGrad {
using UnityEngine; using FistVR; using HarmonyLib; using System;
    [DisallowMultipleComponent]
    public sealed class GroznyjGradCatapultPlayer : MonoBehaviour {
        public GroznyjGradCatapult Catapult;
        public GroznyjGradCatapultHandle Handle;
        /// <summary>
        /// Defaults to an empty array so the foreach in RefreshFeedback runs even when no buttons
        /// are assigned.
        /// </summary>
        public GroznyjGradCatapultButton[] Buttons = new GroznyjGradCatapultButton[0];
        public Transform Interface;
        public float PreviewDistance = 4f;
        public TextMesh Status; public GameObject ChairIndicator, ReadyHighlight; public LineRenderer Trajectory;
        /// <summary>
        /// -1 means nothing is selected; indexes 0 and up refer to Catapult.Routes.
        /// </summary>
        public int SelectedDestination { get; private set; }
        [Tooltip("Player flight speed relative to the shared route speed. Sosigs keep their own timing.")]
        [Range(.25f,1.5f)] public float FlightSpeedMultiplier=.75f;
        public Color Orange = new Color(1f,.55f,.12f,1f);
        FVRMovementManager movement; FVRViveHand heldHand;
        GroznyjGradCatapultRoute flightRoute; Vector3 gripLocal;
        Vector3 flightStart; Vector3 flightVelocity;
        float flightTime, flightDuration; bool airborne, automaticRelease, oldForceControl;
        /// <summary>
        /// 129 samples give 128 segments, so sample i sits at i/128 along the curve and the last
        /// one lands exactly at 1.
        /// </summary>
        readonly Vector3[] previewPoints = new Vector3[129];
        /// <summary>
        /// -2 never equals a selection, including -1, so resetting to it forces UpdateTrajectory to
        /// redraw the next time the preview is shown.
        /// </summary>
        int drawnDestination=-2;
        public bool IsControllingPlayer { get { return movement!=null; } }
        public bool IsAirborne { get { return airborne; } }
        public string DisplayState { get; private set; }
        /// <summary>
        /// Only one instance can control the player at a time, because CanSelect requires this to
        /// be null and BeginGrab sets it.
        /// </summary>
        internal static GroznyjGradCatapultPlayer ActivePlayer;
        internal static bool HoldActive { get { return GM.Instance!=null&&GM.TNH_Manager!=null&&GM.TNH_Manager.Phase==TNH_Phase.Hold; } }
        internal static bool RampartActive { get { return GM.Instance!=null&&GM.TNH_Manager!=null&&GM.TNH_Manager.GameMode==TNHSetting_GameMode.Rampart; } }
        internal static bool PlayerUseBlocked { get { return HoldActive || RampartActive; } }
        public bool CanSelect { get { return !PlayerUseBlocked && Catapult!=null && !Catapult.IsBusy && Catapult.WaitingCount==0 && ActivePlayer==null; } }
        public bool CanGrab { get { return CanSelect && SelectedDestination>=0 && ValidDestination(SelectedDestination); } }
        /// <summary>
        /// Offset from the hand to where the grip point now sits on the moving handle. Translating
        /// the rig by it puts the hand back on that point.
        /// </summary>
        public Vector3 GrabDelta { get { return heldHand==null?Vector3.zero:Handle.transform.TransformPoint(gripLocal)-heldHand.transform.position; } }
        internal Vector3 MovementAudioVelocity { get { return airborne?flightVelocity:Vector3.zero; } }
        void OnEnable(){SelectedDestination=-1;if(Catapult!=null){Catapult.PhaseChanged+=PhaseChanged;Catapult.LaunchReleased+=Release;Catapult.RiderFlightFinished+=RiderFinished;}RefreshFeedback();}
        void OnDisable(){
            if(Catapult!=null){
                Catapult.PhaseChanged-=PhaseChanged;
                Catapult.LaunchReleased-=Release;
                Catapult.RiderFlightFinished-=RiderFinished;
                // Before launch the rider is detached; once airborne the flight is reported as
                // failed instead.
                if(IsControllingPlayer){if(!airborne)Catapult.DetachBeforeLaunch(this);else Catapult.NotifyFlightComplete(this,false);}
            }
            EndControl();
            SelectedDestination=-1;
            if(ReadyHighlight!=null)ReadyHighlight.SetActive(false);
            if(Trajectory!=null)Trajectory.enabled=false;
        }
        bool ValidDestination(int index){return Catapult!=null&&index>=0&&index<Catapult.Routes.Length&&Catapult.Routes[index]!=null&&Catapult.Routes[index].HasValidConfiguration();}
        public bool SelectDestination(int index){
            // Any negative index clears the selection, so SelectDestination(-5) stores -1.
            // Non-negative indexes must name a configured route.
            if(!CanSelect||(index>=0&&!ValidDestination(index)))return false;
            SelectedDestination=index<0?-1:index;drawnDestination=-2;RefreshFeedback();return true;
        }
        internal bool BeginGrab(FVRViveHand hand){
            var manager=GM.CurrentMovementManager;
            // Refuses when another system already force-controls movement, so the flag saved below
            // is the one EndControl restores.
            if(!CanGrab||manager==null||GM.CurrentPlayerBody==null||manager.isForceControlled)return false;
            var route=Catapult.Routes[SelectedDestination];
            // The hand position is stored in handle space so GrabDelta can track the handle as it
            // moves.
            movement=manager;heldHand=hand;flightRoute=route;gripLocal=Handle.transform.InverseTransformPoint(hand.transform.position);
            oldForceControl=manager.isForceControlled;ActivePlayer=this;airborne=false;
            manager.CleanupFlagsForModeSwitch();manager.ClearInProgressTeleportAction();
            manager.isForceControlled=true;
            // If the catapult rejects the sequence, EndControl undoes the force control and frees
            // ActivePlayer.
            if(!Catapult.TryBeginSequence(route,this)){EndControl();return false;}
            RefreshFeedback();return true;
        }
        internal void EndGrab(FVRViveHand hand){
            // While this class is ending the interaction itself, any EndGrab arriving with
            // automaticRelease set returns early and is ignored.
            if(automaticRelease||hand!=heldHand)return;
            // Letting go after launch does not abort the flight.
            if(airborne||!IsControllingPlayer)return;
            heldHand=null;
            Catapult.DetachBeforeLaunch(this);
            EndControl();SelectedDestination=-1;RefreshFeedback();
        }
        void PhaseChanged(GroznyjGradCatapult.SequencePhase phase){if(phase==GroznyjGradCatapult.SequencePhase.Boarding){SelectedDestination=-1;drawnDestination=-2;}RefreshFeedback();}
        void Release(GroznyjGradCatapultRoute route){
            // Ignores releases meant for another rider or route.
            if(!IsControllingPlayer||airborne||Catapult.Rider!=this||route!=flightRoute)return;
            if(PlayerUseBlocked){Catapult.NotifyFlightComplete(this,false);return;}
            // Snaps onto the grip point first so the flight starts exactly where the hand held the
            // handle.
            Translate(GrabDelta);flightStart=PlayerFeet();
            flightTime=0f;airborne=true;
            // The guided flight runs at a configurable fraction of the shared route speed.
            flightDuration=flightRoute.FlightDuration(flightStart,flightRoute.Link.endTransform.position)/Mathf.Clamp(FlightSpeedMultiplier,.25f,1.5f);
            flightVelocity=Vector3.zero;
            Catapult.SetPlayerFlightDuration(this,flightDuration);
            automaticRelease=true;
            // The flag stops the EndGrab callback from detaching the rider while the handle is
            // released programmatically.
            try{
                if(heldHand!=null){Handle.EndInteraction(heldHand);heldHand.EndInteractionIfHeld(Handle);}
            }finally{heldHand=null;automaticRelease=false;}
            RefreshFeedback();
        }
        void RiderFinished(UnityEngine.Object rider,bool success){if(rider==this&&IsControllingPlayer)EndControl();}
        /// <summary>
        /// Uses the head's horizontal position at the rig's height, and falls back to the rig
        /// origin when no head exists.
        /// </summary>
        Vector3 PlayerFeet(){var head=GM.CurrentPlayerBody==null?null:GM.CurrentPlayerBody.Head;return head==null?movement.transform.position:new Vector3(head.position.x,movement.transform.position.y,head.position.z);}
        void Translate(Vector3 delta){
            if(movement==null)return;
            // Moves the rig, then re-syncs the neck, the body parts and the quickbelt contents by
            // the same delta.
            movement.transform.position+=delta;movement.ResetNeckPoses();
            if(movement.Body!=null){movement.Body.UpdatePlayerBodyPositions();movement.Body.MoveQuickbeltContentsCheap(delta);}
        }
        void LateUpdate(){
            if(PlayerUseBlocked){
                if(SelectedDestination>=0){SelectedDestination=-1;drawnDestination=-2;}
                // Only a pre-launch hold is cancelled here. Control is checked again because the
                // detach call may already have ended it.
                if(IsControllingPlayer&&!airborne){Catapult.DetachBeforeLaunch(this);if(IsControllingPlayer)EndControl();}
            }
            if(IsControllingPlayer){
                // If the movement manager was replaced or the body is gone, the ride is abandoned.
                if(GM.CurrentMovementManager!=movement||GM.CurrentPlayerBody==null){
                    if(!airborne)Catapult.DetachBeforeLaunch(this);else Catapult.NotifyFlightComplete(this,false);
                    EndControl();
                }else if(!airborne){
                    // Once the hand stops holding the handle the grab ends; otherwise the rig
                    // follows the handle.
                    if(heldHand==null||heldHand.CurrentInteractable!=Handle)EndGrab(heldHand);
                    else Translate(GrabDelta);
                }else{
                    flightTime+=Time.deltaTime;ApplySmoothTurn();
                    // Progress through the flight, e.g. 2 s into a 4 s flight gives 0.5.
                    float amount=Mathf.Clamp01(flightTime/flightDuration);
                    Vector3 target=flightRoute.EvaluateFlight(flightStart,flightRoute.Link.endTransform.position,amount);
                    Vector3 previous=flightRoute.EvaluateFlight(flightStart,flightRoute.Link.endTransform.position,Mathf.Clamp01((flightTime-Time.deltaTime)/flightDuration));
                    // Velocity comes from the difference between this frame's and last frame's
                    // curve points. The 0.001 floor avoids dividing by a zero frame time.
                    flightVelocity=(target-previous)/Mathf.Max(.001f,Time.deltaTime);
                    // Moves the feet onto the curve point rather than adding velocity, so drift
                    // from turning or input does not build up.
                    Translate(target-PlayerFeet());
                    if(amount>=1f)Catapult.NotifyFlightComplete(this,true);
                }
            }
            UpdateTrajectory();RefreshFeedback();
        }
        /// <summary>
        /// Every exit path goes through here: release the handle, restore the force-control flag,
        /// stop carried motion and free the static slot.
        /// </summary>
        void EndControl(){
            var oldMovement=movement;
            automaticRelease=true;
            try{if(heldHand!=null&&heldHand.CurrentInteractable==Handle){Handle.EndInteraction(heldHand);heldHand.EndInteractionIfHeld(Handle);}}
            finally{automaticRelease=false;heldHand=null;}
            if(oldMovement!=null){
                oldMovement.isForceControlled=oldForceControl;
                // Neck cleanup runs only while the player body and its neck joint still exist.
                if(GM.CurrentPlayerBody!=null&&GM.CurrentPlayerBody.NeckJointTransform!=null){
                    oldMovement.CleanupFlagsForModeSwitch();oldMovement.ResetNeckPoses();
                }
                // Remove any carried frame velocity so the player does not continue
                // past the landing point.
                oldMovement.m_smoothLocoVelocity=Vector3.zero;oldMovement.SetFrameSpeed(Vector3.zero);oldMovement.DelayGround(.05f);
            }
            movement=null;flightRoute=null;airborne=false;flightVelocity=Vector3.zero;
            if(ActivePlayer==this)ActivePlayer=null;
        }

        public void RefreshFeedback(){
            bool ready=CanGrab;
            if(ReadyHighlight!=null&&ReadyHighlight.activeSelf!=ready)ReadyHighlight.SetActive(ready);
            if(ChairIndicator!=null&&ChairIndicator.activeSelf!=CanSelect)ChairIndicator.SetActive(CanSelect);
            // Precedence: missing catapult, then Rampart, then Hold, then idle state, then the
            // sequence phase. Any phase not listed shows RESETTING.
            DisplayState=Catapult==null?"Not configured":RampartActive?"UNAVAILABLE\nIN RAMPART":HoldActive?"UNAVAILABLE\nDURING HOLD":!Catapult.IsBusy?(ready?"LAUNCH READY\nGRAB HANDLE":"SELECT\nDESTINATION"):Catapult.Phase==GroznyjGradCatapult.SequencePhase.Boarding?"BOARDING":Catapult.Phase==GroznyjGradCatapult.SequencePhase.Aiming?"AIMING":Catapult.Phase==GroznyjGradCatapult.SequencePhase.Ready?"HOLD HANDLE\nLAUNCH IMMINENT":(Catapult.Phase==GroznyjGradCatapult.SequencePhase.Firing||Catapult.Phase==GroznyjGradCatapult.SequencePhase.EndStop)?"LAUNCHING":"RESETTING";
            if(Status!=null&&Status.text!=DisplayState)Status.text=DisplayState;
            foreach(var button in Buttons){
                if(button==null||button.Background==null)continue;
                // A button is highlighted only when the player could grab right now and that
                // button is the current selection.
                bool selected=ready&&button.Destination==SelectedDestination;
                button.SetColor(selected?Orange:new Color(.045f,.055f,.055f,.97f));
                // Buttons with negative destinations always use a red label.
                if(button.Label!=null)button.Label.color=button.Destination<0?new Color(1f,.25f,.15f):(selected?new Color(.035f,.04f,.04f):(CanSelect?Orange:new Color(.45f,.4f,.3f)));
            }
        }

        void UpdateTrajectory(){
            if(Trajectory==null)return;
            var body=GM.CurrentPlayerBody;var head=body==null?null:body.Head;
            // The preview appears only when a grab is possible and the head is within
            // PreviewDistance of the interface.
            bool show=CanGrab&&Interface!=null&&head!=null&&Vector3.Distance(head.position,Interface.position)<PreviewDistance;
            Trajectory.enabled=show;
            // The curve is rebuilt only when the selection differs from the one last drawn.
            if(!show||drawnDestination==SelectedDestination)return;
            var route=Catapult.Routes[SelectedDestination];Vector3 start;
            if(!Catapult.TryGetReleasePosition(route,out start)){Trajectory.enabled=false;return;}
            // Sample 64 evaluates the curve at 0.5, its midpoint.
            for(int i=0;i<previewPoints.Length;i++)previewPoints[i]=route.EvaluateFlight(start,route.Link.endTransform.position,i/128f);
            Trajectory.positionCount=previewPoints.Length;Trajectory.SetPositions(previewPoints);drawnDestination=SelectedDestination;
        }

        /// <summary>
        /// Patches use this to act only on the movement manager the active rider controls.
        /// </summary>
        internal static bool OwnsMovement(FVRMovementManager manager){return ActivePlayer!=null&&ActivePlayer.IsControllingPlayer&&ActivePlayer.movement==manager;}
        internal Vector3 BeginTurnInput(){return PlayerFeet();}
        /// <summary>
        /// Paired with BeginTurnInput: hand input may rotate or move the rig, and the feet are then
        /// shifted back so only rotation remains.
        /// </summary>
        internal void EndTurnInput(Vector3 feet){Translate(feet-PlayerFeet());movement.ClearInProgressTeleportAction();}
        void ApplySmoothTurn(){
            // Turning happens only when exactly one direction is active.
            bool counterClockwise=movement.m_isTwinStickSmoothTurningCounterClockwise,clockwise=movement.m_isTwinStickSmoothTurningClockwise;
            if(counterClockwise==clockwise||GM.Options==null||GM.Options.MovementOptions==null)return;
            var options=GM.Options.MovementOptions;
            // The chosen magnitude is scaled by frame time, e.g. 90 at 0.02 s gives 1.8 degrees,
            // negative for counter-clockwise.
            float angle=options.SmoothTurnMagnitudes[options.SmoothTurnMagnitudeIndex]*Time.deltaTime*(counterClockwise?-1:1);
            movement.transform.RotateAround(PlayerFeet(),Vector3.up,angle);
        }
    }
    // These patches keep base-game activity out of guided flight while leaving
    // ordinary movement untouched when no catapult player is active.
    [HarmonyPatch(typeof(FVRMovementManager),"Update")]
    static class GroznyjGradCatapultPlayerAirSoundPatch {
        internal struct AudioState{public bool Guided,GrabHolding;}
        /// <summary>
        /// Harmony injects the private fields by their triple-underscore names. During flight the
        /// manager is told it is ungrounded and grab-holding for this frame.
        /// </summary>
        static void Prefix(FVRMovementManager __instance,ref bool ___dirSetThisFrame,ref bool ___m_isGrounded,ref bool ___IsGrabHolding,out AudioState __state){
            __state=new AudioState();
            if(!GroznyjGradCatapultPlayer.OwnsMovement(__instance))return;
            var player=GroznyjGradCatapultPlayer.ActivePlayer;
            // Feeds the flight velocity, or zero before launch, as frame speed.
            ___dirSetThisFrame=false;__instance.SetFrameSpeed(player.MovementAudioVelocity);
            if(player.IsAirborne){
                ___m_isGrounded=false;__state.Guided=true;
                __state.GrabHolding=___IsGrabHolding;___IsGrabHolding=true;
            }
        }
        /// <summary>
        /// Restores the real grab-holding value after the original Update has run.
        /// </summary>
        static void Postfix(ref bool ___IsGrabHolding,AudioState __state){if(__state.Guided)___IsGrabHolding=__state.GrabHolding;}
    }
    [HarmonyPatch(typeof(FVRMovementManager),"FU")]
    static class GroznyjGradCatapultPlayerMovementPatch {
        /// <summary>
        /// Returning false skips the original method for the owned manager.
        /// </summary>
        static bool Prefix(FVRMovementManager __instance){return !GroznyjGradCatapultPlayer.OwnsMovement(__instance);}
    }
    [HarmonyPatch(typeof(FVRMovementManager),"UpdateMovementWithHand")]
    static class GroznyjGradCatapultPlayerInputPatch {
        internal struct InputState{public bool Turning;public Vector3 Feet;}
        /// <summary>
        /// Before launch, hand movement input is skipped entirely; during flight it runs so turning
        /// still works.
        /// </summary>
        static bool Prefix(FVRMovementManager __instance,out InputState __state){
            __state=new InputState();
            if(!GroznyjGradCatapultPlayer.OwnsMovement(__instance))return true;
            var player=GroznyjGradCatapultPlayer.ActivePlayer;
            if(!player.IsAirborne)return false;
            // Hand input still runs during flight; the feet are restored afterwards.
            __state.Turning=true;__state.Feet=player.BeginTurnInput();
            return true;
        }
        static void Postfix(FVRMovementManager __instance,InputState __state){
            // Ownership is checked again because control may have ended while the original method
            // ran.
            if(__state.Turning&&GroznyjGradCatapultPlayer.OwnsMovement(__instance))
                GroznyjGradCatapultPlayer.ActivePlayer.EndTurnInput(__state.Feet);
        }
    }
    // Teleports are ignored while the catapult guides the player.
    [HarmonyPatch(typeof(FVRMovementManager),"TeleportToPoint",new Type[]{typeof(Vector3),typeof(bool)})]
    static class GroznyjGradCatapultPlayerTeleportPatch {
        // The skipped teleport reports 0 as its result.
        static bool Prefix(FVRMovementManager __instance,ref float __result){
            if(!GroznyjGradCatapultPlayer.OwnsMovement(__instance))return true;
            __result=0f;return false;
        }
    }
    [HarmonyPatch(typeof(FVRMovementManager),"Jump")]
    static class GroznyjGradCatapultPlayerJumpPatch {
        /// <summary>
        /// Jumps are skipped while the catapult owns the movement manager.
        /// </summary>
        static bool Prefix(FVRMovementManager __instance){return !GroznyjGradCatapultPlayer.OwnsMovement(__instance);}
    }
}
