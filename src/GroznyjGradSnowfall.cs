/*
 * Keeps a world-space snow emitter above the viewer. LateUpdate picks a target: the override
 * first, then the player head, then an enabled main camera. It passes the target's position to
 * AdvanceAt, which puts the emitter at the target's x and z and at the larger of a fixed minimum
 * height and the head height plus clearance. The first call, or a move farther than
 * TeleportDistance, clears all flakes and pre-simulates WarmupSeconds so snow is already falling
 * around the new spot. ResetWeather clears the particles and marks the system uninitialized, which
 * forces that warmup on the next advance.
 */
namespace GroznyjGrad
{
    using FistVR;
    using UnityEngine;
    using UnityEngine.Rendering;

    // Local particle weather. The emitter follows the player/camera while
    // flakes simulate in world space.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ParticleSystem))]
    public sealed class GroznyjGradSnowfall : MonoBehaviour
    {
        [Header("Camera following")]
        [Tooltip("Normally follows the native H3VR player head. Optional override for other cameras.")]
        public Transform TargetOverride;
        [Tooltip("World height above the map roofs. Never lower this into a covered space.")]
        public float MinimumEmissionHeight = 22f;
        public float HeadClearance = 7f;
        [Tooltip("Clear and refill around the new location after a teleport; normal movement keeps existing flakes in world space.")]
        public float TeleportDistance = 12f;
        [Tooltip("Simulate falling from above the roofs before displaying the effect at startup or after a teleport.")]
        public float WarmupSeconds = 22f;

        [Header("Editor review")]
        [Tooltip("Temporary, unsaved snowfall follows the Scene-view camera. Does not enable Play mode or change lighting.")]
        public bool PreviewInSceneView = true;

        private ParticleSystem particles;
        /// <summary>
        /// False until the first AdvanceAt warmup and after every ResetWeather; while false, the
        /// next advance counts as a jump.
        /// </summary>
        private bool initialized;
        public ParticleSystem Particles
        {
            get
            {
                if (particles == null) particles = GetComponent<ParticleSystem>();
                return particles;
            }
        }

        private void OnEnable()
        {
            ResetWeather();
        }

        private void OnDisable()
        {
            ResetWeather();
        }

        private void LateUpdate()
        {
            // Use the player rig's camera rather than Camera.main so several
            // GUI cameras cannot flip the effect between two viewpoints/frame.
            Transform target = TargetOverride;
            if (target == null && GM.CurrentPlayerBody != null)
            {
                target = GM.CurrentPlayerBody.Head;
            }
            if (target == null)
            {
                Camera camera = Camera.main;
                if (camera != null && camera.enabled
                    && camera.gameObject.activeInHierarchy)
                {
                    target = camera.transform;
                }
            }
            // With no target at all, the flakes are cleared, so reacquiring a target later
            // triggers a fresh warmup.
            if (target == null)
            {
                if (initialized) ResetWeather();
                return;
            }

            // Zero time and automatic simulation let the particle system advance itself each
            // frame.
            AdvanceAt(target.position, 0f, false);
        }

        /// <summary>
        /// Compared only once initialized is true, so its starting zero value never decides a jump.
        /// </summary>
        private Vector3 previousTarget;

        /// <summary>
        /// With manualSimulation the system is never played and instead steps deltaTime per call;
        /// otherwise deltaTime is ignored. Example with defaults: a head at y 1.6 puts the emitter
        /// at 22, and a head at y 20 puts it at 27.
        /// </summary>
        public void AdvanceAt(Vector3 targetPosition, float deltaTime, bool manualSimulation)
        {
            var system = Particles;
            // Squared comparison: with 12, a move longer than 12 units (144 squared) counts as a
            // teleport.
            bool jumped = !initialized
                || (targetPosition - previousTarget).sqrMagnitude
                    > TeleportDistance * TeleportDistance;
            transform.position = new Vector3(
                targetPosition.x,
                Mathf.Max(MinimumEmissionHeight, targetPosition.y + HeadClearance),
                targetPosition.z);
            // A fixed rotation keeps the emission direction in world axes whatever the target's
            // orientation.
            transform.rotation = Quaternion.identity;
            if (jumped)
            {
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Simulate in world space so existing flakes stay put while
                // the emitter moves with the player.
                var main = system.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                if (WarmupSeconds > 0f)
                {
                    // Restarts the system and runs the warmup in fixed steps, so flakes fill the
                    // volume below the emitter before anything is shown.
                    system.Simulate(WarmupSeconds, false, true, true);
                }
                if (!manualSimulation) system.Play(false);
                initialized = true;
            }
            if (manualSimulation && deltaTime > 0f)
            {
                system.Simulate(deltaTime, false, false, true);
            }
            // Stored every call, so TeleportDistance is measured between successive calls and slow
            // movement never counts as a jump.
            previousTarget = targetPosition;
        }

        public void ResetWeather()
        {
            // Particles looks up the component lazily, so this also works before OnEnable has
            // cached it.
            if (Particles != null)
            {
                Particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            initialized = false;
        }
    }
}
