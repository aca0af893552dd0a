// Stand-in for the game's projectile code (RoR2.Projectile): firing and prediction, the controller with its ghost,
// motion, impact explosions, overlap attacks and network transform, as the plug-in's calls and comments describe
// them. Server-only parts are guarded by NetworkServer.active or isServer, as the game does.
using System;
using System.Collections.Generic;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = Array.Empty<GameObject>();

        public static int projectilePrefabCount => projectilePrefabs.Length;

        public static GameObject GetProjectilePrefab(int index) =>
            index >= 0 && index < projectilePrefabs.Length ? projectilePrefabs[index] : null;

        public static int GetProjectileIndex(GameObject projectileObject)
        {
            ProjectileController controller = projectileObject ? projectileObject.GetComponent<ProjectileController>() : null;
            return controller ? controller.catalogIndex : -1;
        }

        public static ProjectileController GetProjectilePrefabProjectileControllerComponent(int index)
        {
            GameObject prefab = GetProjectilePrefab(index);
            return prefab ? prefab.GetComponent<ProjectileController>() : null;
        }

        internal static void SetProjectilePrefabs(GameObject[] prefabs)
        {
            projectilePrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++) prefabs[i].GetComponent<ProjectileController>().catalogIndex = i;
        }
    }

    public class ProjectileManager : MonoBehaviour
    {
        private const short MsgFireProjectile = 49;

        private readonly PredictionManager predictionManager = new PredictionManager();

        public static ProjectileManager instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (NetworkServer.active) FireProjectileServer(fireProjectileInfo, null, 0, 0.0);
            else FireProjectileClient(fireProjectileInfo, NetworkManager.singleton.client);
        }

        /// <summary>Predicts the shot when its prefab allows it, then asks the server to fire it.</summary>
        private void FireProjectileClient(FireProjectileInfo fireProjectileInfo, NetworkClient client)
        {
            ushort predictionId = 0;
            GameObject prefab = fireProjectileInfo.projectilePrefab;
            if (prefab.GetComponent<ProjectileController>().allowPrediction)
            {
                ProjectileController prediction = Object.Instantiate(prefab, fireProjectileInfo.position, fireProjectileInfo.rotation)
                    .GetComponent<ProjectileController>();
                prediction.isPrediction = true;
                predictionId = predictionManager.RegisterPrediction(prediction);
                InitializeProjectile(prediction, fireProjectileInfo);
            }
            Game.Log(predictionId != 0 ? $"fired {prefab.name} as prediction {predictionId}" : $"fired {prefab.name} without prediction");

            // Vanilla sends half its round trip along but never uses it.
            client.connection.SendByChannel(MsgFireProjectile, new FireRequestMessage
            {
                info = fireProjectileInfo,
                predictionId = predictionId,
                fastForwardTime = Networking.NetworkManagerSystem.singleton.filteredClientRttFixed * 0.5,
            }, QosChannelIndex.defaultReliable.intVal);
        }

        private void FireProjectileServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner, ushort predictionId,
            double fastForwardTime)
        {
            GameObject obj = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = obj.GetComponent<ProjectileController>();
            InitializeProjectile(controller, fireProjectileInfo);
            controller.predictionId = predictionId;
            if (clientAuthorityOwner != null)
                Game.Log($"spawned {obj.name} for {clientAuthorityOwner}: fired from {fireProjectileInfo.position}, starts at {obj.transform.position}");
            NetworkServer.Spawn(obj);
        }

        private static void InitializeProjectile(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            projectileController.transform.SetPositionAndRotation(fireProjectileInfo.position, fireProjectileInfo.rotation);
            projectileController.owner = fireProjectileInfo.owner;
            projectileController.damage = fireProjectileInfo.damage;
        }

        internal static void HandlePlayerFireProjectile(NetworkMessage netMsg)
        {
            FireRequestMessage msg = netMsg.ReadMessage<FireRequestMessage>();
            instance.FireProjectileServer(msg.info, netMsg.conn, msg.predictionId, msg.fastForwardTime);
        }

        internal static void RegisterServerHandlers() => NetworkServer.RegisterHandler(MsgFireProjectile, HandlePlayerFireProjectile);

        internal void OnAuthorityProjectileReceived(ProjectileController authoritativeProjectile) =>
            predictionManager.OnAuthorityProjectileReceived(authoritativeProjectile);

        private class PredictionManager
        {
            private readonly Dictionary<ushort, ProjectileController> predictions = new Dictionary<ushort, ProjectileController>();

            /// <summary>Takes the lowest free id, so a released id is used again by the next shot.</summary>
            public ushort RegisterPrediction(ProjectileController predictedProjectile)
            {
                ushort predictionId = 1;
                while (predictions.ContainsKey(predictionId)) predictionId++;
                predictions[predictionId] = predictedProjectile;
                predictedProjectile.predictionId = predictionId;
                return predictionId;
            }

            public void ReleasePredictionId(ushort predictionId) => predictions.Remove(predictionId);

            /// <summary>Hands the prediction's ghost to the authoritative copy, destroys the prediction and frees its id.</summary>
            public void OnAuthorityProjectileReceived(ProjectileController authoritativeProjectile)
            {
                if (predictions.TryGetValue(authoritativeProjectile.predictionId, out ProjectileController predicted) && predicted)
                {
                    ProjectileGhostController ghost = predicted.ghost;
                    predicted.ghost = null;
                    authoritativeProjectile.ghost = ghost;
                    if (ghost)
                    {
                        ghost.predictionTransform = null;
                        ghost.authorityTransform = authoritativeProjectile.transform;
                    }
                    Object.Destroy(predicted.gameObject);
                }
                ReleasePredictionId(authoritativeProjectile.predictionId);
                authoritativeProjectile.DispatchOnInitialized();
            }
        }

        private sealed class FireRequestMessage : MessageBase
        {
            public FireProjectileInfo info;
            public ushort predictionId;
            public double fastForwardTime;

            public override void Serialize(NetworkWriter writer)
            {
                writer.WritePackedUInt32((uint)ProjectileCatalog.GetProjectileIndex(info.projectilePrefab));
                writer.Write(info.position);
                writer.Write(info.rotation);
                writer.WritePackedUInt32(info.owner ? info.owner.GetComponent<NetworkIdentity>().netId.Value : 0);
                writer.Write(info.damage);
                writer.Write(predictionId);
                writer.Write(fastForwardTime);
            }

            public override void Deserialize(NetworkReader reader)
            {
                info.projectilePrefab = ProjectileCatalog.GetProjectilePrefab((int)reader.ReadPackedUInt32());
                info.position = reader.ReadVector3();
                info.rotation = reader.ReadQuaternion();
                info.owner = ClientScene.FindLocalObject(new NetworkInstanceId(reader.ReadPackedUInt32()));
                info.damage = reader.ReadSingle();
                predictionId = reader.ReadUInt16();
                fastForwardTime = reader.ReadDouble();
            }
        }
    }

    public class ProjectileController : NetworkBehaviour
    {
        public GameObject ghostPrefab;
        public bool allowPrediction = true;
        public bool doNotPerformImpactOnCollision;
        public bool authorityHandlesCollisionEvents;
        public int catalogIndex = -1;

        public bool isPrediction { get; set; }
        public ushort predictionId { get; set; }
        public GameObject owner { get; set; }
        public float damage { get; set; }
        public ProjectileGhostController ghost { get; set; }
        public bool localCollisionHappened { get; set; }

        public event Action<ProjectileController> onInitialized;

        protected Rigidbody rigidbody;

        private void Awake()
        {
            rigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// The owner's authority copy skips the ghost: the prediction manager hands it the prediction's ghost.
        /// </summary>
        private void Start()
        {
            if (owner)
                foreach (Collider own in GetComponents<Collider>())
                    foreach (Collider ownerCollider in owner.GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(own, ownerCollider);

            if (isPrediction || NetworkServer.active || !hasAuthority)
            {
                if (ghostPrefab)
                {
                    ghost = Object.Instantiate(ghostPrefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
                    if (isPrediction) ghost.predictionTransform = transform;
                    else ghost.authorityTransform = transform;
                }
                DispatchOnInitialized();
            }
        }

        public void DispatchOnInitialized() => onInitialized?.Invoke(this);

        private void OnDestroy()
        {
            if (ghost) Object.Destroy(ghost.gameObject);
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (doNotPerformImpactOnCollision) return;
            if (NetworkServer.active || (authorityHandlesCollisionEvents && hasAuthority))
            {
                localCollisionHappened = true;
                ContactPoint contact = collision.GetContact(0);
                PerformImpact(new ProjectileImpactInfo
                {
                    collider = collision.collider,
                    estimatedPointOfImpact = contact.point,
                    estimatedImpactNormal = contact.normal,
                });
            }
        }

        public void PerformImpact(ProjectileImpactInfo impactInfo)
        {
            foreach (IProjectileImpactBehavior behavior in GetComponents<IProjectileImpactBehavior>())
                behavior.OnProjectileImpact(impactInfo);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            writer.WritePackedUInt32(owner ? owner.GetComponent<NetworkIdentity>().netId.Value : 0);
            writer.WritePackedUInt32(predictionId);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            owner = ClientScene.FindLocalObject(new NetworkInstanceId(reader.ReadPackedUInt32()));
            predictionId = (ushort)reader.ReadPackedUInt32();
        }

        public override void OnStartAuthority()
        {
            if (predictionId != 0) ProjectileManager.instance.OnAuthorityProjectileReceived(this);
        }
    }

    /// <summary>A projectile with a trigger collider, which impacts on what it enters.</summary>
    public class ProjectileControllerTrigger : ProjectileController
    {
        public bool canImpactOnTrigger = true;

        private void OnTriggerEnter(Collider collider)
        {
            if (!canImpactOnTrigger || doNotPerformImpactOnCollision) return;
            if (NetworkServer.active || (authorityHandlesCollisionEvents && hasAuthority))
            {
                PerformImpact(new ProjectileImpactInfo
                {
                    collider = collider,
                    estimatedPointOfImpact = transform.position,
                    estimatedImpactNormal = rigidbody ? -rigidbody.velocity.normalized : Vector3.zero,
                });
            }
        }
    }

    /// <summary>The visible part of a projectile; follows the authority copy if there is one, else the prediction.</summary>
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform { get; set; }
        public Transform predictionTransform { get; set; }

        private void FixedUpdate()
        {
            if (authorityTransform) CopyTransform(authorityTransform);
            else if (predictionTransform) CopyTransform(predictionTransform);
        }

        private void CopyTransform(Transform src) => transform.SetPositionAndRotation(src.position, src.rotation);
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 40f;
        public float lifetime = 5f;
        public bool oscillate;
        public bool enableVelocityOverLifetime;

        private float stopwatch;
        private float oscillationStopwatch;

        private void Start()
        {
            GetComponent<Rigidbody>().velocity = transform.forward * desiredForwardSpeed;
        }

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            // Only the stopwatch runs in this stub: oscillate changes nothing else, and
            // enableVelocityOverLifetime is ignored. The game's ProjectileSimple uses both to bend
            // or change the projectile's velocity over its life.
            if (oscillate) oscillationStopwatch += Time.fixedDeltaTime;
            if (NetworkServer.active && stopwatch > lifetime) Object.Destroy(gameObject);
        }
    }

    /// <summary>Explodes on impact or when its fuse runs out: a blast attack, an effect and a sound.</summary>
    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        /// <summary>Fuse in seconds; 0 means none.</summary>
        public float lifetime;
        public bool timerAfterImpact;
        public float lifetimeAfterImpact;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld = true;
        public float blastRadius = 4f;
        public EffectIndex explosionEffect = EffectIndex.Explosion;
        public EffectIndex impactEffect = EffectIndex.HitSpark;
        public NetworkSoundEventIndex explosionSound = NetworkSoundEventIndex.Explosion;

        private float stopwatch;
        private bool alive = true;

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (NetworkServer.active && alive && lifetime > 0f && stopwatch >= lifetime) Detonate();
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!NetworkServer.active || !alive) return;
            bool enemy = impactInfo.collider && impactInfo.collider.GetComponent<HurtBox>();
            if (!(enemy ? destroyOnEnemy : destroyOnWorld)) return;
            if (timerAfterImpact) lifetime = stopwatch + lifetimeAfterImpact;
            else Detonate();
        }

        private void Detonate()
        {
            alive = false;
            ProjectileController controller = GetComponent<ProjectileController>();
            Vector3 position = transform.position;
            new BlastAttack
            {
                attacker = controller.owner,
                position = position,
                radius = blastRadius,
                baseDamage = controller.damage,
                impactEffect = impactEffect,
            }.Fire();
            EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = position }, true);
            PointSoundManager.EmitSoundServer(explosionSound, position);
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Fires its overlap attack every step on the server, hitting each target once as it passes through.</summary>
    public class ProjectileOverlapAttack : MonoBehaviour
    {
        private OverlapAttack attack;

        private void Start()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            attack = new OverlapAttack
            {
                attacker = controller.owner,
                hitBoxGroup = GetComponent<HitBoxGroup>(),
                damage = controller.damage,
            };
        }

        private void FixedUpdate()
        {
            if (NetworkServer.active) attack.Fire();
        }
    }

    /// <summary>The server sends the pose every positionTransmitInterval; a client sets it on its copy unless it has authority.</summary>
    public class ProjectileNetworkTransform : NetworkBehaviour
    {
        private const short MsgPose = 50;

        public float positionTransmitInterval = 0.033f;
        /// <summary>
        /// interpolationFactor is never read in this stub, so a client jumps straight to each
        /// received pose in HandlePose. The game's ProjectileNetworkTransform uses it to
        /// interpolate its copy toward the server's position and rotation.
        /// </summary>
        public float interpolationFactor = 1f;
        public bool checkForLocalPlayerAuthority;

        private Vector3 serverPosition;
        private Quaternion serverRotation;
        private float sendStopwatch;

        private void Start()
        {
            // A client's copy is moved by the server's updates, not by its own body.
            if (!isServer && !hasAuthority && !GetComponent<ProjectileController>().isPrediction)
                GetComponent<Rigidbody>().isKinematic = true;
        }

        public void SetValuesFromTransform()
        {
            serverPosition = transform.position;
            serverRotation = transform.rotation;
        }

        private void FixedUpdate()
        {
            if (!isServer) return;
            SetValuesFromTransform();
            sendStopwatch -= Time.fixedDeltaTime;
            if (sendStopwatch > 0f) return;
            sendStopwatch = positionTransmitInterval;
            NetworkServer.SendByChannelToAll(MsgPose, new PoseMessage { netId = netId, position = serverPosition, rotation = serverRotation },
                QosChannelIndex.defaultReliable.intVal);
        }

        private static void HandlePose(NetworkMessage netMsg)
        {
            PoseMessage msg = netMsg.ReadMessage<PoseMessage>();
            GameObject obj = ClientScene.FindLocalObject(msg.netId);
            if (obj && !obj.GetComponent<ProjectileNetworkTransform>().hasAuthority)
                obj.transform.SetPositionAndRotation(msg.position, msg.rotation);
        }

        internal static void RegisterClientHandlers(NetworkClient client) => client.RegisterHandler(MsgPose, HandlePose);

        private sealed class PoseMessage : MessageBase
        {
            public NetworkInstanceId netId;
            public Vector3 position;
            public Quaternion rotation;

            public override void Serialize(NetworkWriter writer)
            {
                writer.WritePackedUInt32(netId.Value);
                writer.Write(position);
                writer.Write(rotation);
            }

            public override void Deserialize(NetworkReader reader)
            {
                netId = new NetworkInstanceId(reader.ReadPackedUInt32());
                position = reader.ReadVector3();
                rotation = reader.ReadQuaternion();
            }
        }
    }

    /// <summary>Deploys a beacon where it lands, through a service that exists only on the server.</summary>
    public class ProjectileBeaconDeployer : MonoBehaviour, IProjectileImpactBehavior
    {
        private bool deployed;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!NetworkServer.active || deployed) return;
            BeaconService.instance.Deploy(transform.position);
            deployed = true;
            Object.Destroy(gameObject);
        }
    }
}
