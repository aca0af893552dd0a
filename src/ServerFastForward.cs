/*
 * Moves a newly spawned host projectile ahead in time by half the owner's round trip, or by half
 * the reported delay when no RTT is known, clamped by config. Timers on ProjectileSimple and
 * ProjectileImpactExplosion are advanced for any projectile. Position changes only for simple
 * dynamic rigidbody projectiles: their ballistic path is swept in segments, and the projectile
 * stops just before the first obstacle. The network transform is then refreshed from the new
 * position.
 */
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    // Advances a freshly spawned server projectile by about half the owner's round trip,
    // so the server copy starts closer to where the client already sees it.
    static class ServerFastForward
    {
        public static void Apply(ProjectileController controller, NetworkConnection conn, double reportedDelay)
        {
            var rtt = RttManager.GetConnectionFixedSmoothedRtt(conn);
            // Example: an rtt of 0.12 gives a delay of 0.06. An rtt of 0 with a reported delay of
            // 0.2 gives 0.1.
            var delay = rtt > 0f ? rtt * 0.5f : (float)(reportedDelay * 0.5);
            delay = Mathf.Clamp(delay, 0f, PluginConfig.MaxFastForward.Value);
            // Under 5 ms nothing changes, not even the timers.
            if (delay < 0.005f)
                return;

            var obj = controller.gameObject;
            AdvanceTimers(obj, delay);

            // Only plain non-kinematic projectiles without oscillation or a speed curve are moved.
            var body = obj.GetComponent<Rigidbody>();
            var simple = obj.GetComponent<ProjectileSimple>();
            if (!body || body.isKinematic || !simple || simple.oscillate || simple.enableVelocityOverLifetime)
                return;

            // The start velocity comes from the configured forward speed along the facing
            // direction, not from the body's current velocity.
            var velocity = obj.transform.forward * simple.desiredForwardSpeed;
            var accel = body.useGravity ? Physics.gravity : Vector3.zero;
            var origin = obj.transform.position;

            var current = origin;
            var radius = PhysicsUtil.EstimateRadius(obj);
            var mask = PhysicsUtil.CollisionMask(obj.layer);
            var owner = controller.owner;

            // Sweep the ballistic path in up to 8 segments of about 40ms and stop short of the first hit.
            int steps = Mathf.Clamp(Mathf.CeilToInt(delay / 0.04f), 1, 8);
            // Example: a delay of 0.1 gives ceil(2.5) = 3 steps, ending at 0.033, 0.067 and 0.1. A
            // delay of 0.5 would need 13 steps, which the clamp cuts to 8.
            for (int i = 1; i <= steps; i++)
            {
                float elapsed = delay * i / steps;
                // Each endpoint is computed from the origin as p0 + v·t + ½·a·t², so segment
                // errors do not accumulate.
                var endpoint = origin + velocity * elapsed + 0.5f * elapsed * elapsed * accel;
                var offset = endpoint - current;
                float distance = offset.magnitude;
                if (distance < 0.0001f)
                    continue;
                Vector3 direction = offset / distance;
                if (PhysicsUtil.Sweep(current, radius, direction, distance, mask, obj, owner, out var hit))
                {
                    // Stops 0.05 short of the hit distance, clamped at zero, so the projectile
                    // does not start inside the obstacle.
                    current += direction * Mathf.Max(0f, hit - 0.05f);
                    break;
                }
                current = endpoint;
            }

            obj.transform.position = current;
            // Both the transform and the rigidbody are moved, so the physics step does not pull
            // the projectile back.
            body.position = current;
            if (obj.TryGetComponent<ProjectileNetworkTransform>(out var networkTransform))
                networkTransform.SetValuesFromTransform();
        }

        /// <summary>
        /// Each Access call yields a reference to the component's stopwatch field, so += advances
        /// it in place. Every ProjectileImpactExplosion on the object is advanced.
        /// </summary>
        static void AdvanceTimers(GameObject obj, float t)
        {
            if (obj.TryGetComponent<ProjectileSimple>(out var simple))
            {
                Access.SimpleStopwatch(simple) += t;
                Access.SimpleOscillationStopwatch(simple) += t;
            }
            foreach (var component in obj.GetComponents<ProjectileImpactExplosion>())
            {
                Access.ImpactExplosionStopwatch(component) += t;
            }
        }
    }
}
