using UnityEngine;

namespace GroznyjGrad
{
    /// <summary>
    /// Data marker for one reviewed collision candidate.
    /// </summary>
    public sealed class GroznyjGradCollisionReviewPiece : MonoBehaviour
    {
        public enum ReviewDecision
        {
            /// <summary>
            /// Zero is the default, so a freshly added or unset piece counts as not yet reviewed.
            /// </summary>
            Unreviewed = 0,
            Keep = 1,
            Remove = 2,
        }

        public ReviewDecision Decision = ReviewDecision.Unreviewed;
        public string ReviewId;
        public string Category;
        public string SourceFlags;
        /// <summary>
        /// The null! only silences nullable warnings; these fields still start null until assigned.
        /// </summary>
        public MeshCollider SourceCollider = null!;
        public Mesh SourceNavigationMesh = null!;
        public int[] NavigationTriangles = null!;

        public float SolidBackingFraction;

        private void OnEnable()
        {
            // Review pieces are data-only markers: deactivate the GameObject if it becomes active at runtime.
            if (Application.isPlaying)
            {
                // Only in play mode; in the editor the marker stays active so it can still be
                // inspected and edited.
                gameObject.SetActive(false);
            }
        }
    }
}
