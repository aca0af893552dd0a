using RoR2;
using UnityEngine;

namespace ClientPredictedProjectiles
{
    /// <summary>
    /// Collision-mask and sweep helpers for predicted projectiles.
    /// </summary>
    internal static class PhysicsUtil
    {
        /// <summary>
        /// Per-layer masks are computed once and never refreshed, so later layer-collision matrix
        /// changes are not seen.
        /// </summary>
        private static readonly int[] maskCache = new int[32];
        private static readonly bool[] maskCached = new bool[32];

        /// <summary>Layers Physics would detect for a collider on this layer (a bit set = collides).</summary>
        public static int CollisionMask(int layer)
        {
            // Out-of-range layers get ~4, every layer but layer 2.
            if (layer < 0 || layer > 31) return Physics.DefaultRaycastLayers; // every layer but layer 2
            if (!maskCached[layer])
            {
                int mask = 0;
                for (int other = 0; other < 32; other++)
                {
                    // Bit `other` is set when the two layers are not ignored; e.g. if only layer 2
                    // is ignored the mask is -5.
                    if (!Physics.GetIgnoreLayerCollision(layer, other)) mask |= 1 << other;
                }
                maskCache[layer] = mask;
                maskCached[layer] = true;
            }
            return maskCache[layer];
        }

        /// <summary>
        /// Approximates how large the projectile's solid colliders are.
        /// </summary>
        public static float EstimateRadius(GameObject obj)
        {
            float radius = 0f;
            foreach (var collider in obj.GetComponents<Collider>())
            {
                if (collider == null || collider.isTrigger) continue;

                Vector3 scale = collider.transform.lossyScale;
                float maxScale = Mathf.Max(
                    Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));

                switch (collider)
                {
                    case SphereCollider sphere:
                        // Spheres and capsules scale by the largest axis, so non-uniform scale
                        // overestimates.
                        radius = Mathf.Max(radius, sphere.radius * maxScale);
                        break;
                    case CapsuleCollider capsule:
                        radius = Mathf.Max(radius, capsule.radius * maxScale);
                        break;
                    case BoxCollider box:
                    {
                        // Boxes use half the smallest scaled side, e.g. size 1x2x4 at scale 1
                        // gives 0.5.
                        Vector3 size = Vector3.Scale(box.size, scale);
                        radius = Mathf.Max(radius, 0.5f * Mathf.Min(
                            Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
                        break;
                    }
                    default:
                        radius = Mathf.Max(radius, 0.1f); // mesh/other colliders: unknown
                        break;
                }
            }
            // The result is always in 0.02 to 3; with no solid colliders it is 0.02.
            return Mathf.Clamp(radius, 0.02f, 3f);
        }

        /// <summary>
        /// Shared buffer: a sweep with more than 32 hits sees only 32, and the method is not
        /// reentrant.
        /// </summary>
        private static readonly RaycastHit[] hitBuffer = new RaycastHit[32];

        /// <summary>
        /// Returns true if the projectile's volume would have touched something
        /// along the segment, ignoring itself and its owner. `hitDistance` is the
        /// nearest contact distance, or `distance` when nothing was touched.
        /// </summary>
        public static bool Sweep(
            Vector3 origin, float radius, Vector3 direction, float distance, int mask,
            GameObject self, GameObject owner, out float hitDistance)
        {
            hitDistance = distance;

            int count = Physics.SphereCastNonAlloc(
                origin, radius, direction, hitBuffer, distance, mask, QueryTriggerInteraction.Ignore);

            bool blocked = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hitBuffer[i];
                Collider collider = hit.collider;
                if (collider == null) continue;

                // Overlaps at the start of the cast report distance 0; ignore them.
                if (hit.distance <= 0f) continue;

                // Hits on the projectile's own hierarchy are skipped.
                if (collider.transform.IsChildOf(self.transform)) continue;

                if (owner != null && IsPartOf(collider, owner)) continue;

                if (hit.distance < hitDistance)
                {
                    hitDistance = hit.distance;
                    blocked = true;
                }
            }

            return blocked;
        }

        private static bool IsPartOf(Collider collider, GameObject body)
        {
            // A hurtbox belongs to the body that owns its health component even when it sits
            // elsewhere in the hierarchy.
            if (collider.TryGetComponent(out HurtBox hurtBox) && hurtBox.healthComponent != null)
            {
                return hurtBox.healthComponent.gameObject == body;
            }
            return collider.transform.IsChildOf(body.transform);
        }
    }
}
