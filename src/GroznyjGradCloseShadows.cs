/*
 * OnEnable records the current quality values in play mode and applies the cap, and LateUpdate
 * reapplies it once per unscaled second. ApplyCap treats any value that differs from what it last
 * wrote as a new baseline to restore later.
 */
using UnityEngine;

// Caps the shadow distance and drops four shadow cascades to two while enabled.
// Settings changed by others in the meantime are tracked, and the previous
// values are restored on disable unless something else replaced them.
namespace GroznyjGrad {
    public sealed class GroznyjGradCloseShadows : MonoBehaviour {
        public float MaximumDistance = 10f;
        public int MaximumCascades = 2;

        private float savedDistance, appliedDistance, nextCheck;
        private int savedCascades, appliedCascades;
        private bool attached;

        private void OnEnable() {
            if (!Application.isPlaying) return;
            savedDistance = QualitySettings.shadowDistance;
            savedCascades = QualitySettings.shadowCascades;
            appliedDistance = savedDistance;
            appliedCascades = savedCascades;
            attached = true;
            ApplyCap();
        }

        public void ApplyCap() {
            if (!attached) return;
            if (QualitySettings.shadowDistance != appliedDistance)
                savedDistance = QualitySettings.shadowDistance;
            if (QualitySettings.shadowCascades != appliedCascades)
                savedCascades = QualitySettings.shadowCascades;
            // With a saved distance of 50 and a cap of 10, this gives 10. A cap below 1 acts as 1,
            // and a saved 5 stays 5.
            appliedDistance = Mathf.Min(savedDistance,
                Mathf.Max(1f, MaximumDistance));
            // Only a four-cascade setting is reduced; any other count passes through unchanged.
            appliedCascades = (savedCascades == 4 && MaximumCascades <= 2) ?
                2 : savedCascades;
            QualitySettings.shadowDistance = appliedDistance;
            QualitySettings.shadowCascades = appliedCascades;
        }

        private void LateUpdate() {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            ApplyCap();
        }

        private void OnDisable() {
            // Without a prior play-mode OnEnable there is nothing to restore.
            if (!attached) return;
            if (QualitySettings.shadowDistance == appliedDistance)
                QualitySettings.shadowDistance = savedDistance;
            if (QualitySettings.shadowCascades == appliedCascades)
                QualitySettings.shadowCascades = savedCascades;
            attached = false;
        }
    }
}
