// Stand-in for the game's combat code (RoR2): blast and overlap attacks with their private members, hit and hurt
// boxes, health, bodies and the other damage calls, each doing its one thing (lose or gain health, log).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public Vector3 position;
        public Vector3 force;
    }

    public struct ProcChainMask
    {
    }

    public class HealthComponent : MonoBehaviour
    {
        public float fullHealth = 100f;

        public float health { get; private set; }
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        private void Awake()
        {
            health = fullHealth;
        }

        /// <summary>
        /// The game's HealthComponent.TakeDamage acts only on the server and warns when called
        /// elsewhere, and it applies armour, shields and death. This stub runs on whichever peer
        /// calls it and subtracts the full damage, flooring at zero. A component already at zero
        /// ignores further hits.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) return;
            health = Mathf.Max(0f, health - damageInfo.damage);
            Game.Log($"{name} took {damageInfo.damage:0.#} damage from {(damageInfo.attacker ? damageInfo.attacker.name : "nobody")} (health {health:0.#}/{fullHealth:0.#})");
        }

        /// <summary>
        /// The game applies the force through the motor or rigidbody, taking mass into account;
        /// this stub adds the force vector straight onto the motor's velocity and does nothing for
        /// a body without a motor.
        /// </summary>
        public void TakeDamageForce(DamageInfo damageInfo)
        {
            CharacterMotor motor = body ? body.characterMotor : null;
            if (motor) motor.velocity += damageInfo.force;
        }

        /// <summary>
        /// The game's Heal also acts only on the server; this stub heals on any peer, caps at
        /// fullHealth and returns the gain actually made, e.g. 30 at 90/100 yields 10.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            Game.Log($"{name} healed {health - before:0.#} (health {health:0.#}/{fullHealth:0.#})");
            return health - before;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
    }

    public class CharacterMaster : MonoBehaviour
    {
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        public Collider collider => GetComponent<Collider>();
    }

    /// <summary>A hurt box as the root object's net id and the hurt box's index under it, resolved on each peer.</summary>
    public struct HurtBoxReference
    {
        public NetworkInstanceId rootObjectId;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
        {
            if (!hurtBox) return default;
            GameObject root = hurtBox.transform.root.gameObject;
            NetworkIdentity identity = root.GetComponent<NetworkIdentity>();
            return new HurtBoxReference
            {
                rootObjectId = identity ? identity.netId : default,
                hurtBoxIndexPlusOne = (byte)(System.Array.IndexOf(root.GetComponentsInChildren<HurtBox>(), hurtBox) + 1),
            };
        }

        public HurtBox ResolveHurtBox()
        {
            GameObject root = ClientScene.FindLocalObject(rootObjectId);
            if (!root || hurtBoxIndexPlusOne == 0) return null;
            HurtBox[] hurtBoxes = root.GetComponentsInChildren<HurtBox>();
            return hurtBoxIndexPlusOne <= hurtBoxes.Length ? hurtBoxes[hurtBoxIndexPlusOne - 1] : null;
        }

        public void Write(NetworkWriter writer)
        {
            writer.WritePackedUInt32(rootObjectId.Value);
            writer.Write(hurtBoxIndexPlusOne);
        }

        public void Read(NetworkReader reader)
        {
            rootObjectId = new NetworkInstanceId(reader.ReadPackedUInt32());
            hurtBoxIndexPlusOne = reader.ReadByte();
        }
    }

    /// <summary>An attack box: the transform's position and scale (a unit cube).</summary>
    public class HitBox : MonoBehaviour
    {
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public HitBox[] hitBoxes;
    }

    public class BlastAttack
    {
        public GameObject attacker;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public Vector3 hitOrigin;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        /// <summary>Damages every health component in the radius once, then plays the hit effects.</summary>
        public Result Fire()
        {
            HitPoint[] hitPoints = CollectHits();
            foreach (HitPoint hit in hitPoints)
                hit.hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, damage = baseDamage, position = hit.hitPosition, force = hit.hitNormal,
                });
            if (impactEffect != EffectIndex.Invalid)
                foreach (HitPoint hit in hitPoints)
                    EffectManager.SpawnEffect(impactEffect, new EffectData { origin = hit.hitPosition, rotation = Util.QuaternionSafeLookRotation(hit.hitNormal) }, true);
            return new Result { hitCount = hitPoints.Length, hitPoints = hitPoints };
        }

        /// <summary>The nearest hurt box of each health component in the radius, the attacker's own left out.</summary>
        private HitPoint[] CollectHits()
        {
            Dictionary<HealthComponent, HitPoint> nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                if (!hurtBox || !hurtBox.healthComponent || hurtBox.healthComponent.gameObject == attacker) continue;
                Vector3 point = collider.ClosestPoint(position);
                float distanceSqr = (point - position).sqrMagnitude;
                if (nearest.TryGetValue(hurtBox.healthComponent, out HitPoint known) && known.distanceSqr <= distanceSqr) continue;
                nearest[hurtBox.healthComponent] = new HitPoint
                {
                    hurtBox = hurtBox, hitPosition = point, hitNormal = (point - position).normalized, hitOrigin = position, distanceSqr = distanceSqr,
                };
            }
            return nearest.Values.ToArray();
        }
    }

    public class OverlapAttack
    {
        private const short MsgOverlapAttackHits = 51;

        public GameObject attacker;
        public HitBoxGroup hitBoxGroup;
        public float damage;

        private readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        public GameObject lastHitObject { get; private set; }

        public struct OverlapInfo
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 pushDirection;
            public Vector3 hitOrigin;
        }

        /// <summary>Hits the hurt boxes inside the group's boxes that it has not hit yet.</summary>
        public bool Fire(List<HurtBox> hitResults = null)
        {
            List<OverlapInfo> hits = new List<OverlapInfo>();
            foreach (HitBox hitBox in hitBoxGroup.hitBoxes)
            {
                Vector3 center = hitBox.transform.position;
                Vector3 scale = hitBox.transform.lossyScale;
                Vector3 half = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) * 0.5f;
                foreach (Collider collider in Physics.OverlapSphere(center, half.magnitude, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    Vector3 point = collider.ClosestPoint(center);
                    Vector3 offset = point - center;
                    HurtBox hurtBox = collider.GetComponent<HurtBox>();
                    if (Mathf.Abs(offset.x) > half.x || Mathf.Abs(offset.y) > half.y || Mathf.Abs(offset.z) > half.z || !hurtBox) continue;
                    HealthComponent health = hurtBox.healthComponent;
                    if (!health || health.gameObject == attacker || ignoredHealthComponentList.Contains(health)) continue;
                    addIgnoredHitList(health);
                    lastHitObject = health.gameObject;
                    hitResults?.Add(hurtBox);
                    hits.Add(new OverlapInfo { hurtBox = hurtBox, hitPosition = point, pushDirection = offset.normalized, hitOrigin = center });
                }
            }
            ProcessHits(hits);
            return hits.Count > 0;
        }

        public void addIgnoredHitList(HealthComponent healthComponent) => ignoredHealthComponentList.Add(healthComponent);

        /// <summary>The server damages what was hit; a client sends its hits to the server.</summary>
        private void ProcessHits(List<OverlapInfo> hitList)
        {
            if (hitList.Count == 0) return;
            if (NetworkServer.active)
            {
                foreach (OverlapInfo hit in hitList)
                    hit.hurtBox.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = attacker, damage = damage, position = hit.hitPosition, force = hit.pushDirection,
                    });
                return;
            }
            NetworkManager.singleton.client.connection.SendByChannel(MsgOverlapAttackHits, new OverlapAttackHitsMessage
            {
                attacker = attacker, damage = damage, hurtBoxes = hitList.Select(h => HurtBoxReference.FromHurtBox(h.hurtBox)).ToList(),
            }, QosChannelIndex.defaultReliable.intVal);
        }

        private static void HandleOverlapAttackHits(NetworkMessage netMsg)
        {
            OverlapAttackHitsMessage msg = netMsg.ReadMessage<OverlapAttackHitsMessage>();
            foreach (HurtBoxReference reference in msg.hurtBoxes)
            {
                HurtBox hurtBox = reference.ResolveHurtBox();
                if (hurtBox && hurtBox.healthComponent) hurtBox.healthComponent.TakeDamage(new DamageInfo { attacker = msg.attacker, damage = msg.damage });
            }
        }

        internal static void RegisterServerHandlers() => NetworkServer.RegisterHandler(MsgOverlapAttackHits, HandleOverlapAttackHits);

        private sealed class OverlapAttackHitsMessage : MessageBase
        {
            public GameObject attacker;
            public float damage;
            public List<HurtBoxReference> hurtBoxes = new List<HurtBoxReference>();

            public override void Serialize(NetworkWriter writer)
            {
                writer.WritePackedUInt32(attacker ? attacker.GetComponent<NetworkIdentity>().netId.Value : 0);
                writer.Write(damage);
                writer.WritePackedUInt32((uint)hurtBoxes.Count);
                foreach (HurtBoxReference reference in hurtBoxes) reference.Write(writer);
            }

            public override void Deserialize(NetworkReader reader)
            {
                attacker = ClientScene.FindLocalObject(new NetworkInstanceId(reader.ReadPackedUInt32()));
                damage = reader.ReadSingle();
                uint count = reader.ReadPackedUInt32();
                for (uint i = 0; i < count; i++)
                {
                    HurtBoxReference reference = default;
                    reference.Read(reader);
                    hurtBoxes.Add(reference);
                }
            }
        }
    }

    public class BulletAttack
    {
        public GameObject owner;
        public Vector3 origin;
        public Vector3 aimVector;
        public float maxDistance = 200f;
        public float damage;

        /// <summary>Damages the first hurt box along the aim, unless the world is in the way.</summary>
        public void Fire()
        {
            if (Physics.Raycast(origin, aimVector, out RaycastHit hit, maxDistance, LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Ignore) && hit.collider.TryGetComponent(out HurtBox hurtBox) && hurtBox.healthComponent)
                hurtBox.healthComponent.TakeDamage(new DamageInfo { attacker = owner, damage = damage, position = hit.point });
        }
    }

    /// <summary>On-hit procs come from items, which the stand-in's content has none of; each call is only logged.</summary>
    public static class GlobalEventManager
    {
        public static void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => Game.Log($"on-hit procs against {victim.name}");
        public static void OnHitAll(DamageInfo damageInfo, GameObject hitObject) => Game.Log($"on-hit procs at {damageInfo.position}");
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public float totalDamage;
    }

    public static class DotController
    {
        /// <summary>The damage of the whole dot is dealt at once.</summary>
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            if (inflictDotInfo.victimObject.TryGetComponent(out HealthComponent health))
                health.TakeDamage(new DamageInfo { attacker = inflictDotInfo.attackerObject, damage = inflictDotInfo.totalDamage });
        }
    }

    /// <summary>A seat a projectile carries a passenger in; the stand-in's content seats nobody.</summary>
    public class VehicleSeat : MonoBehaviour
    {
    }

    public static class BodyCatalog
    {
        public static IEnumerable<GameObject> allBodyPrefabs { get; internal set; } = new GameObject[0];
    }

    public static class MasterCatalog
    {
        public static IEnumerable<CharacterMaster> allMasters { get; internal set; } = new CharacterMaster[0];
    }
}

namespace RoR2.Orbs
{
    public class Orb
    {
        public GameObject attacker;
        public HurtBox target;
        public float damage;
    }

    public class OrbManager
    {
        public static readonly OrbManager instance = new OrbManager();

        /// <summary>Orbs arrive at once: the target takes the orb's damage.</summary>
        public void AddOrb(Orb orb)
        {
            if (orb.target && orb.target.healthComponent)
                orb.target.healthComponent.TakeDamage(new DamageInfo { attacker = orb.attacker, damage = orb.damage });
        }
    }
}
