/*
 * Watch attaches a single recovery component to a launched Sosig, or reuses the one already there,
 * and resets all of its timers. Update then does the work each frame. While the body is ballistic,
 * it enforces the stumble timeout and tracks how still the body is. Once the body has rested long
 * enough over ground with a nearby NavMesh point, it forces the native get-up. After the Sosig is
 * back in control and the grace time has passed, Update restarts the agent toward its target once.
 * It then checks the path four times a second and passes each result to RecordResult, which
 * decides when a lasting failure becomes fatal. Retire disables the component and, in play mode,
 * destroys it.
 */
using System;
using FistVR;
using UnityEngine;
using UnityEngine.AI;

namespace GroznyjGrad {
    // Watches a Sosig after a catapult flight. Once it has landed and got up, a
    // complete NavMesh path to its travel target removes the watch; a lasting
    // lack of one, or stumbling for too long, ends in an environmental death.
    [DisallowMultipleComponent]
    public sealed class GroznyjGradCatapultRecovery : MonoBehaviour {
        private Sosig sosig;
        private NavMeshPath path;
        private Vector3 destination;
        private int areaMask;
        private int geometryMask;
        private float delay;
        /// <summary>
        /// Time before which path checks wait, unless the native get-up has already begun.
        /// </summary>
        private float eligibleAt;
        private float startedAt;
        private float nextCheck;
        /// <summary>
        /// Time of the first Unreachable result in the current unbroken run, or -1 when there is no
        /// such run.
        /// </summary>
        private float failedSince = -1f;
        private bool resumed;
        private Vector3 stillPosition;
        /// <summary>
        /// Time the body last settled at stillPosition, or -1 while it is still moving.
        /// </summary>
        private float stillSince = -1f;
        private float stillSeconds;
        private float timeout;

        public string Status { get; private set; }

        /// <summary>
        /// Returns without doing anything if the rider has no agent or core rigidbody, or is
        /// inactive. An existing component is reused, so calling Watch again restarts every timer
        /// instead of stacking watches. For example, airborneGrace 2 at time 10 gives eligibleAt
        /// 12, so no path check can run before 12.
        /// </summary>
        internal static void Watch(Sosig rider, Vector3 target,
            float deathDelay, float airborneGrace, float stationarySeconds,
            float stumbleTimeout) {
            if (rider == null || rider.Agent == null || rider.CoreRB == null ||
                !rider.gameObject.activeInHierarchy) return;
            var watch = rider.GetComponent<GroznyjGradCatapultRecovery>();
            if (watch == null) watch = rider.gameObject.AddComponent<GroznyjGradCatapultRecovery>();
            watch.sosig = rider;
            watch.destination = target;
            watch.areaMask = rider.Agent.areaMask;
            // Only these layers count as ground or as blockers in the raycasts below.
            watch.geometryMask = LayerMask.GetMask("Default", "Environment", "NavBlock");
            watch.delay = deathDelay;
            watch.stillSeconds = stationarySeconds;
            watch.timeout = stumbleTimeout;
            watch.startedAt = Time.time;
            watch.eligibleAt = Time.time + airborneGrace;
            watch.nextCheck = watch.eligibleAt;
            watch.failedSince = watch.stillSince = -1f;
            watch.resumed = false;
            watch.Status = "waiting for fall/landing";
            watch.enabled = true;
        }

        private void Update() {
            // A destroyed, bodiless or dead Sosig ends the watch without a death.
            if (sosig == null || sosig.CoreRB == null || sosig.BodyState == Sosig.SosigBodyState.Dead) {
                Retire();
                return;
            }
            if (sosig.BodyState == Sosig.SosigBodyState.Ballistic) {
                // The timeout is measured from Watch, not from when the body became ballistic.
                // With timeout 8 and a watch started at 10, a body still ballistic at 18 dies.
                if (Time.time - startedAt >= timeout) {
                    Die("stumbling timeout");
                    return;
                }
                TrackStillness(Time.time, sosig.CoreRB.position, sosig.CoreRB.velocity.sqrMagnitude);
                Status = stillSince < 0f ? "stumbling" : "settling before native get-up";
                // If the native call does not leave the body InControl, the frame ends here and
                // the attempt repeats on a later frame while the conditions still hold.
                if (CanRecoverNow()) {
                    sosig.m_ballisticRecoveryAttemptTick = -1f;
                    sosig.AttemptToRecoverFromBallistic();
                    if (sosig.BodyState != Sosig.SosigBodyState.InControl) return;
                }
            }
            // Nothing is checked while the body is down or the agent is traversing an off-mesh
            // link.
            if (sosig.BodyState != Sosig.SosigBodyState.InControl || sosig.m_isOnOffMeshLink) return;
            if (Time.time < eligibleAt && !sosig.m_recoveringFromBallisticState) return;
            var agent = sosig.Agent;
            // The destination is set only once per watch, and only when the agent is enabled and
            // on the NavMesh.
            if (!resumed && agent.enabled && agent.isOnNavMesh) {
                agent.SetDestination(destination);
                agent.Resume();
                resumed = true;
                Debug.Log("Catapult rider resumed its travel target after native recovery: " + sosig.name);
            }
            if (sosig.m_recoveringFromBallisticState) { Status = "getting up"; return; }
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + .25f;
            // Path checks are throttled to one every 0.25 seconds.
            Result result = CheckBody(sosig.CoreRB.position);
            Status = result == Result.Unreachable ? "no complete path to travel target" : "checking travel path";
            if (result == Result.Reachable) {
                Debug.Log("Catapult rider has a complete path; recovery watch removed: " + sosig.name);
                Retire();
            } else if (RecordResult(Time.time, result)) Die("no complete path to travel target");
        }

        internal enum Result { Pending, Reachable, Unreachable }

        /// <summary>
        /// Moving faster than 0.8 m/s (squared speed 0.64), or drifting more than 0.3 from the
        /// point where the body settled, clears the stillness. Otherwise the first quiet sample
        /// starts the clock. For example, 0.5 m/s at time 5 sets stillSince to 5, and a later 1 m/s
        /// sample resets it to -1.
        /// </summary>
        internal void TrackStillness(float now, Vector3 body, float speedSquared) {
            if (speedSquared > 0.64f ||
                (stillSince >= 0f && Vector3.Distance(body, stillPosition) > .3f)) stillSince = -1f;
            else if (stillSince < 0f) { stillSince = now; stillPosition = body; }
        }

        /// <summary>
        /// Recovery needs all of the following: an enabled watch, stillness for at least
        /// stillSeconds, a conscious Sosig, walkable ground within 1.5 below the body, and a usable
        /// NavMesh point near that ground.
        /// </summary>
        internal bool CanRecoverNow() {
            RaycastHit ground;
            NavMeshHit source;
            return enabled && stillSince >= 0f && Time.time - stillSince >= stillSeconds &&
                !sosig.IsUnconscious && GroundUnderBody(sosig.CoreRB.position, out ground) &&
                GroundSource(sosig.CoreRB.position, ground, out source);
        }

        /// <summary>
        /// Only an unbroken run of Unreachable results is fatal, because a Pending or Reachable
        /// result clears the run. With delay 3 and the first failure at 20, this returns true from
        /// 23 on.
        /// </summary>
        internal bool RecordResult(float now, Result result) {
            if (result != Result.Unreachable) { failedSince = -1f; return false; }
            if (failedSince < 0f) failedSince = now;
            return now - failedSince >= delay;
        }

        internal Result CheckBody(Vector3 body) {
            // A non-finite destination x yields Pending, which also resets the failure clock.
            if (float.IsNaN(destination.x) || float.IsInfinity(destination.x)) return Result.Pending;
            RaycastHit ground; NavMeshHit source;
            // With no ground or no NavMesh point under the body, the target counts as unreachable.
            if (!GroundUnderBody(body, out ground) || !GroundSource(body, ground, out source))
                return Result.Unreachable;
            // One NavMeshPath is created lazily and reused for every check.
            if (path == null) path = new NavMeshPath();
            return NavMesh.CalculatePath(source.position, destination, areaMask, path) &&
                path.status == NavMeshPathStatus.PathComplete ? Result.Reachable : Result.Unreachable;
        }

        /// <summary>
        /// The sampled NavMesh point must lie within 0.45 of the ground hit and within 0.25 of it
        /// vertically. Both the body and the ground point must also have a clear line to a spot 0.2
        /// above that NavMesh point.
        /// </summary>
        private bool GroundSource(Vector3 body, RaycastHit ground, out NavMeshHit source) {
            return NavMesh.SamplePosition(ground.point, out source, .45f, areaMask) &&
                Mathf.Abs(source.position.y - ground.point.y) <= .25f &&
                Visible(body, source.position + Vector3.up * .2f) &&
                Visible(ground.point + Vector3.up * .2f, source.position + Vector3.up * .2f);
        }

        /// <summary>
        /// Keeps the nearest hit within 1.5 below the body. It skips the Sosig's own colliders and
        /// surfaces steeper than a normal with y of 0.35.
        /// </summary>
        private bool GroundUnderBody(Vector3 body, out RaycastHit ground) {
            RaycastHit[] hits = Physics.RaycastAll(body, Vector3.down, 1.5f, geometryMask,
                QueryTriggerInteraction.Ignore);
            ground = new RaycastHit();
            float best = float.PositiveInfinity;
            foreach (RaycastHit hit in hits) {
                if (OwnCollider(hit.collider) || hit.normal.y <= .35f || hit.distance >= best) continue;
                ground = hit; best = hit.distance;
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// A collider belongs to this Sosig if it sits under the Sosig's Sosig component or its
        /// transform.
        /// </summary>
        private bool OwnCollider(Collider collider) {
            return collider != null && (collider.GetComponentInParent<Sosig>() == sosig ||
                collider.transform.IsChildOf(sosig.transform));
        }

        /// <summary>
        /// Two points closer than 0.01 count as visible. Otherwise any hit that does not belong to
        /// the Sosig blocks the line.
        /// </summary>
        internal bool Visible(Vector3 from, Vector3 to) {
            Vector3 delta = to - from;
            if (delta.sqrMagnitude < .0001f) return true;
            var hits = Physics.RaycastAll(from, delta.normalized, delta.magnitude, geometryMask,
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits) if (!OwnCollider(hit.collider)) return false;
            return true;
        }

        private void Die(string reason) {
            Debug.Log("Catapult rider environmental death (" + reason + "): " + sosig.name);
            sosig.SosigDies(Damage.DamageClass.Environment, Sosig.SosigDeathType.Unknown);
            Retire();
        }

        private void Retire() {
            Status = "watch removed";
            enabled = false;
            // Outside play mode the component is only disabled, not destroyed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(this);
        }
    }
}
