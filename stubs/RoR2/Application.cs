// Stand-in for the game's application-level pieces (RoR2): RoR2Application's events, layers, channels, effects,
// Util, and the server-only beacon service.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        /// <summary>Raised once, after the catalogs are built and the plug-ins loaded.</summary>
        public static event Action onLoad;
        public static event Action onFixedUpdate;

        internal static void RaiseLoad() => onLoad?.Invoke();
        internal static void RaiseFixedUpdate() => onFixedUpdate?.Invoke();
    }

    public struct LayerIndex
    {
        public int intVal;

        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };
    }

    /// <summary>The network channels; in the stand-in all are reliable and ordered.</summary>
    public struct QosChannelIndex
    {
        public int intVal;

        public static readonly QosChannelIndex defaultReliable = new QosChannelIndex { intVal = 0 };
        public static readonly QosChannelIndex effects = new QosChannelIndex { intVal = 1 };
    }

    public static class Util
    {
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            NetworkIdentity identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            return identity && (identity.hasAuthority || (NetworkServer.active && identity.clientAuthorityOwner == null));
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }

    public enum EffectIndex
    {
        Invalid = -1,
        Explosion,
        HitSpark,
    }

    /// <summary>
    /// The game's EffectData also carries scale, colour, a root object and further fields; this
    /// stub has only origin and rotation, and only those two travel in EffectMessage.
    /// </summary>
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
    }

    /// <summary>Effects play locally (logged); with transmit, a server sends them to every client but the origin, a client to the server.</summary>
    public static class EffectManager
    {
        private const short MsgEffect = 52;

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            if (transmit)
            {
                if (NetworkServer.active) TransmitEffect(effectIndex, effectData, null);
                else NetworkManager.singleton.client?.connection?.SendByChannel(MsgEffect, new EffectMessage { effectIndex = effectIndex, effectData = effectData },
                    QosChannelIndex.effects.intVal);
            }
            Game.Log($"effect {effectIndex} at {effectData.origin}");
        }

        private static void TransmitEffect(EffectIndex effectIndex, EffectData effectData, NetworkConnection netOrigin)
        {
            EffectMessage msg = new EffectMessage { effectIndex = effectIndex, effectData = effectData };
            foreach (NetworkConnection conn in NetworkServer.connections.ToArray())
                if (conn.isReady && conn != netOrigin) conn.SendByChannel(MsgEffect, msg, QosChannelIndex.effects.intVal);
        }

        /// <summary>A client's effect plays on the server and goes on to every other client.</summary>
        private static void HandleEffectServer(NetworkMessage netMsg)
        {
            EffectMessage msg = netMsg.ReadMessage<EffectMessage>();
            Game.Log($"effect {msg.effectIndex} at {msg.effectData.origin}");
            TransmitEffect(msg.effectIndex, msg.effectData, netMsg.conn);
        }

        private static void HandleEffectClient(NetworkMessage netMsg)
        {
            EffectMessage msg = netMsg.ReadMessage<EffectMessage>();
            Game.Log($"effect {msg.effectIndex} at {msg.effectData.origin}");
        }

        internal static void RegisterServerHandlers() => NetworkServer.RegisterHandler(MsgEffect, HandleEffectServer);
        internal static void RegisterClientHandlers(NetworkClient client) => client.RegisterHandler(MsgEffect, HandleEffectClient);

        private sealed class EffectMessage : MessageBase
        {
            public EffectIndex effectIndex;
            public EffectData effectData;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write((int)effectIndex);
                writer.Write(effectData.origin);
                writer.Write(effectData.rotation);
            }

            public override void Deserialize(NetworkReader reader)
            {
                effectIndex = (EffectIndex)reader.ReadInt32();
                effectData = new EffectData { origin = reader.ReadVector3(), rotation = reader.ReadQuaternion() };
            }
        }
    }

    /// <summary>A service the beacon's impact needs; the scene has it on the server only.</summary>
    public class BeaconService : MonoBehaviour
    {
        public static BeaconService instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        public void Deploy(Vector3 position) => Game.Log($"beacon deployed at {position}");
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1,
        Explosion,
    }

    /// <summary>The server's sounds at a point: sent to every ready client and played locally; off the server, nothing.</summary>
    public static class PointSoundManager
    {
        public const short msgType = 53;

        private static readonly EmitSoundMessage sharedMessage = new EmitSoundMessage();
        private static readonly QosChannelIndex channel = QosChannelIndex.effects;

        public static void EmitSoundServer(NetworkSoundEventIndex networkSoundEventIndex, Vector3 position)
        {
            if (!NetworkServer.active) return;
            sharedMessage.soundIndex = networkSoundEventIndex;
            sharedMessage.position = position;
            NetworkServer.SendByChannelToAll(msgType, sharedMessage, channel.intVal);
            EmitSoundLocal(networkSoundEventIndex, position);
        }

        public static void EmitSoundLocal(NetworkSoundEventIndex soundIndex, Vector3 position) => Game.Log($"sound {soundIndex} at {position}");

        private static void HandleEmitSound(NetworkMessage netMsg)
        {
            EmitSoundMessage msg = netMsg.ReadMessage<EmitSoundMessage>();
            EmitSoundLocal(msg.soundIndex, msg.position);
        }

        internal static void RegisterClientHandlers(NetworkClient client) => client.RegisterHandler(msgType, HandleEmitSound);

        public sealed class EmitSoundMessage : MessageBase
        {
            public NetworkSoundEventIndex soundIndex;
            public Vector3 position;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write((int)soundIndex);
                writer.Write(position);
            }

            public override void Deserialize(NetworkReader reader)
            {
                soundIndex = (NetworkSoundEventIndex)reader.ReadInt32();
                position = reader.ReadVector3();
            }
        }
    }
}
