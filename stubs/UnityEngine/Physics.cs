// Stand-in for the Unity engine's physics: sphere, axis-aligned box and capsule (as sphere) colliders, ray and
// sphere casts, overlaps, the layer collision matrix, and a plain step that moves non-kinematic bodies by their
// velocity and sends the moved body OnCollisionEnter/OnTriggerEnter for each collider newly touched. No collision
// response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public sealed class Collision
    {
        private readonly ContactPoint contact;

        internal Collision(Collider collider, ContactPoint contact)
        {
            this.collider = collider;
            this.contact = contact;
        }

        /// <summary>The other object's collider.</summary>
        public Collider collider { get; }
        /// <summary>
        /// contactCount is fixed at 1 and GetContact ignores its index, while Unity reports every
        /// contact point of a collision.
        /// </summary>
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => contact;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;

        internal Vector3 worldCenter => transform.position;
        internal float MaxScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        /// <summary>Radius of the sphere this collider sweeps as when its body moves.</summary>
        internal abstract float sweepRadius { get; }

        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>Casts a sphere of the given radius at this collider; a start inside it hits at distance 0.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override float sweepRadius => radius * MaxScale;
        public override Vector3 ClosestPoint(Vector3 position) => SphereClosestPoint(worldCenter, sweepRadius, position);

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal) =>
            SphereCast(worldCenter, sweepRadius + radius, origin, direction, maxDistance, out distance, out normal);

        internal static Vector3 SphereClosestPoint(Vector3 center, float radius, Vector3 position)
        {
            Vector3 offset = position - center;
            return offset.magnitude <= radius ? position : center + offset.normalized * radius;
        }

        /// <summary>Ray against a sphere of radius r; a start inside hits at distance 0.</summary>
        internal static bool SphereCast(Vector3 center, float r, Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, direction);
            float c = m.sqrMagnitude - r * r;
            distance = 0f;
            normal = m.normalized;
            if (c <= 0f) return true;
            float discriminant = b * b - c;
            if (b > 0f || discriminant < 0f) return false;
            distance = -b - MathF.Sqrt(discriminant);
            normal = (origin + direction * distance - center).normalized;
            return distance <= maxDistance;
        }
    }

    /// <summary>Treated as a sphere of its radius.</summary>
    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f;

        internal override float sweepRadius => radius * MaxScale;
        public override Vector3 ClosestPoint(Vector3 position) => SphereCollider.SphereClosestPoint(worldCenter, sweepRadius, position);

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal) =>
            SphereCollider.SphereCast(worldCenter, sweepRadius + radius, origin, direction, maxDistance, out distance, out normal);
    }

    /// <summary>Axis aligned: the transform's rotation is ignored.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        private Vector3 HalfExtents
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Vector3.Scale(size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))) * 0.5f;
            }
        }

        internal override float sweepRadius
        {
            get
            {
                Vector3 h = HalfExtents;
                return Mathf.Min(h.x, Mathf.Min(h.y, h.z));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = worldCenter, h = HalfExtents;
            return new Vector3(Mathf.Clamp(position.x, c.x - h.x, c.x + h.x), Mathf.Clamp(position.y, c.y - h.y, c.y + h.y),
                Mathf.Clamp(position.z, c.z - h.z, c.z + h.z));
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            // Slab test against the box grown by the radius.
            Vector3 c = worldCenter, h = HalfExtents;
            float[] o = { origin.x - c.x, origin.y - c.y, origin.z - c.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] e = { h.x + radius, h.y + radius, h.z + radius };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            distance = 0f;
            normal = -direction;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-8f)
                {
                    if (MathF.Abs(o[i]) > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = MathF.Min(exit, t2);
            }
            if (enter > exit || exit < 0f) return false;
            if (enter <= 0f) return true;
            distance = enter;
            float[] n = new float[3];
            n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = new Vector3(n[0], n[1], n[2]);
            return distance <= maxDistance;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;
        public bool useGravity = true;

        /// <summary>Colliders touched in the last step, so only new touches send messages.</summary>
        internal readonly HashSet<Collider> touching = new HashSet<Collider>();

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2); // every layer but layer 2

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static readonly bool[,] ignoredLayers = new bool[32, 32];
        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignoredLayers[layer1, layer2] = ignore;
            ignoredLayers[layer2, layer1] = ignore;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            (int, int) key = PairKey(collider1, collider2);
            if (ignore) ignoredPairs.Add(key);
            else ignoredPairs.Remove(key);
        }

        private static (int, int) PairKey(Collider a, Collider b) =>
            a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());

        /// <summary>
        /// UseGlobal counts as Collide here; Unity follows Physics.queriesHitTriggers instead,
        /// which is true by default.
        /// </summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query) =>
            Engine.Live<Collider>().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // A ray does not hit a collider it starts inside.
                if (c.Cast(origin, direction, 0f, maxDistance, out float distance, out Vector3 normal) && distance > 0f
                    && (!hitInfo.collider || distance < hitInfo.distance))
                    hitInfo = new RaycastHit { collider = c, distance = distance, point = origin + direction * distance };
            }
            return hitInfo.collider;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            direction = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                if (c.Cast(origin, direction, radius, maxDistance, out float distance, out Vector3 normal))
                    results[count++] = new RaycastHit
                    {
                        collider = c, distance = distance, point = origin + direction * distance - normal * radius
                    };
            }
            return count;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();

        /// <summary>Moves each non-kinematic body, sweeping its collider, and sends the body the messages of new touches.</summary>
        internal static void Simulate(float deltaTime)
        {
            foreach (Rigidbody body in Engine.Live<Rigidbody>())
            {
                // Kinematic bodies are skipped entirely, so they raise no trigger messages, which
                // Unity still sends for them.
                if (body.destroyed || body.isKinematic) continue;
                if (body.useGravity) body.velocity += gravity * deltaTime;
                Vector3 move = body.velocity * deltaTime;
                // Only a collider on the body's own object is swept; Unity also moves colliders on
                // child objects as part of the body.
                Collider self = body.GetComponent<Collider>();
                if (!self)
                {
                    body.position += move;
                    continue;
                }

                float length = move.magnitude;
                Vector3 direction = length > 0f ? move / length : Vector3.forward;
                Vector3 origin = self.worldCenter;
                float radius = self.sweepRadius;
                List<(Collider collider, float distance, Vector3 normal)> hits = new List<(Collider, float, Vector3)>();
                foreach (Collider other in Engine.Live<Collider>())
                {
                    if (other.transform.root == body.transform.root || ignoredLayers[self.gameObject.layer, other.gameObject.layer]
                        || ignoredPairs.Contains(PairKey(self, other)))
                        continue;
                    if (other.Cast(origin, direction, radius, length, out float distance, out Vector3 normal))
                        hits.Add((other, distance, normal));
                }

                // A body stops for this step where it first touches something solid it was not touching already.
                float travel = length;
                foreach (var hit in hits)
                    if (!self.isTrigger && !hit.collider.isTrigger && !body.touching.Contains(hit.collider))
                        travel = Mathf.Min(travel, hit.distance);
                hits.RemoveAll(h => h.distance > travel);
                body.position += direction * travel;

                List<(Collider collider, float distance, Vector3 normal)> newTouches =
                    hits.Where(h => !body.touching.Contains(h.collider)).OrderBy(h => h.distance).ToList();
                body.touching.Clear();
                body.touching.UnionWith(hits.Select(h => h.collider));
                // Messages go only to the moving body's object and only on a new touch; Unity also
                // notifies the other object and sends the Stay and Exit messages.
                foreach (var hit in newTouches)
                {
                    if (self.isTrigger || hit.collider.isTrigger)
                    {
                        Send(body.gameObject, "OnTriggerEnter", hit.collider);
                        continue;
                    }
                    Send(body.gameObject, "OnCollisionEnter",
                        new Collision(hit.collider, new ContactPoint { point = origin + direction * hit.distance - hit.normal * radius, normal = hit.normal }));
                }
            }
        }

        private static void Send(GameObject target, string message, object argument)
        {
            foreach (Component c in target.GetComponents<Component>())
                if (!c.destroyed) Engine.SendMessage(c, message, argument);
        }
    }
}
