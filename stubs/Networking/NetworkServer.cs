// Stand-in for UNet's server, client and manager (UnityEngine.Networking): listening and connecting on
// 127.0.0.1, handler tables, and the spawn and destroy of networked objects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        private const short MsgObjectDestroy = 1;
        private const short MsgObjectSpawn = 3;

        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        private static readonly ConcurrentQueue<TcpClient> accepted = new ConcurrentQueue<TcpClient>();
        private static TcpListener listener;
        private static int nextConnectionId;
        private static uint nextNetId = 1000;

        public static bool active { get; private set; }
        public static IReadOnlyList<NetworkConnection> connections => connectionList;

        /// <summary>Raised on the main thread for each new connection and each lost one.</summary>
        internal static event Action<NetworkConnection> onConnect, onDisconnect;

        /// <summary>Starts listening; the handler table starts empty.</summary>
        public static void Listen(int port)
        {
            handlers.Clear();
            // Binds to the loopback address only, so only this machine can connect, unlike UNet's
            // Listen(port), which accepts on every address.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            TcpListener current = listener;
            new Thread(() =>
            {
                try
                {
                    while (true) accepted.Enqueue(current.AcceptTcpClient());
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
            active = true;
            Engine.deliverMessages += Poll;
        }

        public static void Shutdown()
        {
            if (!active) return;
            Engine.deliverMessages -= Poll;
            listener.Stop();
            foreach (NetworkConnection conn in connectionList) conn.Disconnect();
            connectionList.Clear();
            active = false;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        private static void Poll()
        {
            while (accepted.TryDequeue(out TcpClient socket))
            {
                // Marked ready on accept; in UNet a connection becomes ready only when its client
                // sends the Ready message.
                NetworkConnection conn = new NetworkConnection(++nextConnectionId, socket, handlers) { isReady = true };
                connectionList.Add(conn);
                onConnect?.Invoke(conn);
            }
            foreach (NetworkConnection conn in connectionList.ToArray())
            {
                if (conn.Deliver()) continue;
                connectionList.Remove(conn);
                onDisconnect?.Invoke(conn);
            }
        }

        public static void SendByChannelToAll(short msgType, MessageBase msg, int channelId)
        {
            foreach (NetworkConnection conn in connectionList)
                if (conn.isReady) conn.SendByChannel(msgType, msg, channelId);
        }

        public static void Spawn(GameObject obj) => SpawnObject(obj, null);

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            SpawnObject(obj, conn);
            return true;
        }

        /// <summary>Gives the object a net id and sends it, with its behaviours' synced state, to every client.</summary>
        private static void SpawnObject(GameObject obj, NetworkConnection owner)
        {
            // An object without a NetworkIdentity throws a NullReferenceException on the next line
            // here; UNet logs an error and spawns nothing.
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            identity.clientAuthorityOwner = owner;
            identity.hasAuthority = owner == null;
            identity.SetNetId(++nextNetId);
            // Only connections present now get the spawn; a client that connects later never
            // receives objects spawned before it, whereas UNet spawns every existing object for a
            // connection once it is ready.
            foreach (NetworkConnection conn in connectionList)
            {
                NetworkWriter writer = new NetworkWriter();
                writer.StartMessage(MsgObjectSpawn);
                writer.WritePackedUInt32(identity.netId.Value);
                writer.WritePackedUInt32((uint)identity.assetId);
                writer.Write(obj.transform.position);
                writer.Write(obj.transform.rotation);
                writer.Write(conn == owner);
                foreach (NetworkBehaviour behaviour in obj.GetComponents<NetworkBehaviour>()) behaviour.OnSerialize(writer, true);
                writer.FinishMessage();
                conn.SendWriter(writer, 0);
            }
        }

        internal static void SendDestroy(NetworkInstanceId netId)
        {
            foreach (NetworkConnection conn in connectionList)
            {
                NetworkWriter writer = new NetworkWriter();
                writer.StartMessage(MsgObjectDestroy);
                writer.WritePackedUInt32(netId.Value);
                writer.FinishMessage();
                conn.SendWriter(writer, 0);
            }
        }

        internal static void RegisterClientSpawnHandlers(NetworkClient client)
        {
            client.RegisterHandler(MsgObjectSpawn, HandleSpawn);
            client.RegisterHandler(MsgObjectDestroy, netMsg =>
            {
                GameObject obj = ClientScene.FindLocalObject(new NetworkInstanceId(netMsg.reader.ReadPackedUInt32()));
                if (obj) Object.Destroy(obj);
            });
        }

        private static void HandleSpawn(NetworkMessage netMsg)
        {
            NetworkReader reader = netMsg.reader;
            uint netId = reader.ReadPackedUInt32();
            GameObject prefab = ClientScene.prefabs[(int)reader.ReadPackedUInt32()];
            GameObject obj = Object.Instantiate(prefab, reader.ReadVector3(), reader.ReadQuaternion());
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            identity.hasAuthority = reader.ReadBoolean();
            identity.SetNetId(netId);
            NetworkBehaviour[] behaviours = obj.GetComponents<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnDeserialize(reader, true);
            if (identity.hasAuthority)
                foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartAuthority();
        }
    }

    public class NetworkClient
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkClient()
        {
            NetworkServer.RegisterClientSpawnHandlers(this);
        }

        public NetworkConnection connection { get; private set; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        /// <summary>Connects to 127.0.0.1, retrying for a few seconds while the host starts.</summary>
        public bool Connect(int port)
        {
            // Blocks for up to 50 attempts with 200 ms after each failure, about ten seconds;
            // UNet's Connect returns at once and reports the connection later through its Connect
            // message.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    TcpClient socket = new TcpClient();
                    socket.Connect(IPAddress.Loopback, port);
                    connection = new NetworkConnection(0, socket, handlers) { isReady = true };
                    return true;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            return false;
        }

        /// <summary>Delivers what arrived; returns false once the server has closed the connection.</summary>
        internal bool Poll() => connection == null || connection.Deliver();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        public NetworkClient client;
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }

        public uint Value { get; }
    }

    /// <summary>Spawnable prefabs, registered in the same order on every peer, and the objects this peer has by net id.</summary>
    public static class ClientScene
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();
        internal static readonly Dictionary<uint, NetworkIdentity> objects = new Dictionary<uint, NetworkIdentity>();

        public static void RegisterPrefab(GameObject prefab)
        {
            prefab.GetComponent<NetworkIdentity>().assetId = prefabs.Count;
            prefabs.Add(prefab);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId.Value, out NetworkIdentity identity) && identity ? identity.gameObject : null;
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public int assetId;

        public NetworkInstanceId netId { get; private set; }
        public bool hasAuthority { get; internal set; }
        public NetworkConnection clientAuthorityOwner { get; internal set; }

        /// <summary>Scene objects get the same fixed id on every peer; spawned objects get theirs from the server.</summary>
        internal void SetNetId(uint value)
        {
            netId = new NetworkInstanceId(value);
            ClientScene.objects[value] = this;
        }

        private void OnDestroy()
        {
            if (netId.Value == 0) return;
            ClientScene.objects.Remove(netId.Value);
            if (NetworkServer.active) NetworkServer.SendDestroy(netId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity => GetComponent<NetworkIdentity>();

        /// <summary>
        /// True for every behaviour while the server runs, even on an object never spawned; UNet's
        /// isServer is true only for objects spawned on an active server.
        /// </summary>
        public bool isServer => NetworkServer.active;
        public bool hasAuthority => identity && identity.hasAuthority;
        public NetworkInstanceId netId => identity ? identity.netId : default;

        /// <summary>Writes this behaviour's synced state into a spawn message.</summary>
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        /// <summary>Called on a client that received a spawn with authority over the object.</summary>
        public virtual void OnStartAuthority() { }
    }
}
