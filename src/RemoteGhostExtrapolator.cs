using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    // Draws the ghost of a remote projectile ahead of the host copy's last known position,
    // using a velocity estimated from successive positions and half the round trip plus the
    // send interval, without passing through world geometry.
    sealed class RemoteGhostExtrapolator : MonoBehaviour
    {
        ProjectileGhostController ghost;
        ProjectileController hostCopy;
        ProjectileNetworkTransform networkTransform;
        Vector3 lastPosition;
        float lastSampleTime;
        Vector3 velocity;        // world space
        bool hasSample;

        /// <summary>
        /// Replaces any existing extrapolator, so a ghost has at most one.
        /// </summary>
        public static void Attach(ProjectileGhostController ghost, ProjectileController hostCopy)
        {
            if (ghost.TryGetComponent<RemoteGhostExtrapolator>(out var existing))
                Object.DestroyImmediate(existing);
            var extrapolator = ghost.gameObject.AddComponent<RemoteGhostExtrapolator>();
            extrapolator.ghost = ghost;
            extrapolator.hostCopy = hostCopy;
            extrapolator.networkTransform = hostCopy.GetComponent<ProjectileNetworkTransform>();
        }

        // Called from the vanilla ghost FixedUpdate postfix.
        public void Apply()
        {
            if (!ghost || !hostCopy)
                return;
            // Stops when the ghost no longer follows this host copy, or when it follows a
            // prediction.
            if (ghost.authorityTransform != hostCopy.transform || ghost.predictionTransform)
                return;

            // The first call only records a sample. Velocity is estimated from the second call on.
            float now = Time.time;
            float deltaTime = now - lastSampleTime;
            lastSampleTime = now;

            var hostPosition = hostCopy.transform.position;
            if (hasSample && deltaTime > 0f)
            {
                var rawVelocity = (hostPosition - lastPosition) / deltaTime;
                // Single-frame jumps (teleports, snap corrections) reset the estimate instead.
                velocity = rawVelocity.sqrMagnitude > 600f * 600f
                    ? Vector3.zero
                    : Vector3.Lerp(velocity, rawVelocity, 0.35f);
            }
            lastPosition = hostPosition;
            hasSample = true;

            var networkManager = NetworkManagerSystem.singleton;
            var rtt = networkManager ? networkManager.filteredClientRttFixed : 0f;
            var sendInterval = networkTransform
                ? networkTransform.positionTransmitInterval * networkTransform.interpolationFactor
                : 1f / 30f;
            // Half the round trip plus the send interval, capped by config.
            var bridge = Mathf.Clamp(rtt * 0.5f + sendInterval, 0f, PluginConfig.MaxExtrapolation.Value);
            var delta = velocity * bridge;
            var distance = delta.magnitude;
            if (distance < 0.01f)
                return;

            var direction = delta / distance;
            int mask = LayerIndex.world.mask;
            if (Physics.Raycast(hostPosition, direction, out var hit, distance, mask, QueryTriggerInteraction.Ignore))
                delta = direction * Mathf.Max(0f, hit.distance - 0.1f);

            // Added to the ghost's position, which the vanilla FixedUpdate already placed at the
            // host copy, so the offset is not compounded.
            ghost.transform.position += delta;
        }

        void OnDisable()
        {
            // Disabling removes the component for good. It is never re-enabled.
            Destroy(this);
        }
    }
}
