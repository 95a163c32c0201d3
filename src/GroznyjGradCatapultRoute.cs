/*
 * Holds the settings and geometry of one catapult hop. HasValidConfiguration checks that the link,
 * extension and catapult fit together. EvaluateFlight places a point on the arc, while
 * FlightLength and FlightDuration turn that arc into a time at the catapult's base speed.
 * LandingAvailable confirms the link's end lies on the NavMesh for a given area mask. In the
 * editor, the selected route draws its arc, starting from the release position the catapult
 * reports.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using FistVR;

namespace GroznyjGrad {
    // One directional hurdle over the catapult. A valid route needs both OffMeshLink
    // endpoints, a one-way link and a Jump-type NavMeshLinkExtension bound to the same
    // link; the launch origin must sit under the catapult's seat.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(OffMeshLink), typeof(NavMeshLinkExtension))]
    public sealed class GroznyjGradCatapultRoute : MonoBehaviour {
        public GroznyjGradCatapult Catapult;
        [Tooltip("Agent-foot origin on the moving carriage. Flight starts here at release.")]
        public Transform LaunchOrigin;
        public OffMeshLink Link;
        public NavMeshLinkExtension Extension;
        public bool EnableForSosigs = true;
        [Tooltip("NavMesh distance cost, not travel time. Positive values below 1 are preserved; " +
            "Unity 5.6 documents A* costs above 1 for optimal-path guarantees.")]
        public float NavigationCost = 0.8f;
        [Tooltip("Duration of the hop from the link entrance onto the stationary seat, before aiming begins.")]
        public float BoardingSeconds = 0.6f;

        /// <summary>
        /// Copies the cost to the link only when it is positive and finite; otherwise the link
        /// keeps its previous override.
        /// </summary>
        private void OnValidate() {
            if (Link != null && NavigationCost > 0f && !float.IsNaN(NavigationCost) && !float.IsInfinity(NavigationCost))
                Link.costOverride = NavigationCost;
        }

        /// <summary>
        /// The position is the straight line between the ends, raised by the jump curve scaled by
        /// MaxJumpHeight. For example, at progress 0.5 with a curve value of 1 and a height of 2,
        /// the point is the midpoint lifted 2 units.
        /// </summary>
        public Vector3 EvaluateFlight(Vector3 start, Vector3 end, float progress) {
            progress = Mathf.Clamp01(progress);
            return Vector3.Lerp(start, end, progress) + Vector3.up *
                Extension.JumpCurve.Evaluate(progress) * Extension.MaxJumpHeight;
        }

        /// <summary>
        /// Sums 128 straight chords along the arc, so the result is never longer than the true
        /// curve.
        /// </summary>
        public float FlightLength(Vector3 start, Vector3 end) {
            float length = 0f;
            Vector3 previous = EvaluateFlight(start, end, 0f);
            for (int i = 1; i <= 128; ++i) {
                Vector3 next = EvaluateFlight(start, end, i / 128f);
                length += Vector3.Distance(previous, next);
                previous = next;
            }
            return length;
        }

        /// <summary>
        /// A 20-unit arc at speed 10 lasts 2 s. Speeds below 1 are treated as 1, and no flight is
        /// shorter than 0.1 s.
        /// </summary>
        public float FlightDuration(Vector3 start, Vector3 end) {
            return Mathf.Max(.1f, FlightLength(start, end) / Mathf.Max(1f, Catapult.BaseFlightSpeed));
        }

        /// <summary>
        /// The end transform must have a NavMesh point within 0.3 of it for the given area mask.
        /// </summary>
        public bool LandingAvailable(int areaMask) {
            NavMeshHit hit;
            return Link != null && Link.endTransform != null &&
                NavMesh.SamplePosition(Link.endTransform.position, out hit, .3f, areaMask) &&
                Vector3.Distance(hit.position, Link.endTransform.position) < .3f;
        }

        /// <summary>
        /// The curve must be near zero at both ends, so the flight starts and lands exactly on the
        /// endpoints. It also needs at least two keys for Evaluate to describe an arc.
        /// </summary>
        public bool HasValidConfiguration() {
            return Catapult != null && Catapult.HasValidRig() && LaunchOrigin != null &&
                LaunchOrigin.IsChildOf(Catapult.SeatPivot) && Link != null && Extension != null &&
                Link.startTransform != null && Link.endTransform != null && !Link.biDirectional &&
                Extension.Link == Link && Extension.Type == NavMeshLinkExtension.NavMeshLinkType.Jump &&
                Extension.JumpCurve != null && Extension.JumpCurve.length >= 2 &&
                Extension.BaseTimeToTraverse >= .1f && Extension.MaxJumpHeight >= 0f &&
                Catapult.BaseFlightSpeed > 0f && !float.IsNaN(Catapult.BaseFlightSpeed) &&
                !float.IsInfinity(Catapult.BaseFlightSpeed) && NavigationCost > 0f &&
                !float.IsNaN(NavigationCost) && !float.IsInfinity(NavigationCost) &&
                Mathf.Abs(Extension.JumpCurve.Evaluate(0f)) < .001f &&
                Mathf.Abs(Extension.JumpCurve.Evaluate(1f)) < .001f;
        }

        /// <summary>
        /// Draws only for a valid route whose catapult returns a release position, as 64 segments
        /// ending in a 0.3 sphere at the landing.
        /// </summary>
        private void OnDrawGizmosSelected() {
            if (!HasValidConfiguration()) return;
            Gizmos.color = new Color(.2f, .9f, 1f);
            Vector3 start;
            if (!Catapult.TryGetReleasePosition(this, out start)) return;
            Vector3 end = Link.endTransform.position;
            Vector3 previous = start;
            for (int i = 1; i <= 64; ++i) {
                Vector3 next = EvaluateFlight(start, end, i / 64f);
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
            Gizmos.DrawWireSphere(end, .3f);
        }
    }
}
