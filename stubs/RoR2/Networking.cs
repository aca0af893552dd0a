// Stand-in for the game's network manager (RoR2.Networking): starting and stopping the server and the client,
// the global events the plug-in hooks, the game's own message handlers, and the smoothed round trip from pings.
using System;
using System.Collections.Generic;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static new NetworkManagerSystem singleton;

        public static event Action onStartServerGlobal;
        public static event Action onStopServerGlobal;
        public static event Action<NetworkConnection> onServerDisconnectGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        public static event Action<NetworkConnection> onClientConnectGlobal;
        public static event Action<NetworkConnection> onClientDisconnectGlobal;
        public static event Action onStopClientGlobal;

        /// <summary>The client's smoothed round trip to the server, in seconds.</summary>
        public float filteredClientRttFixed { get; internal set; }

        private void Awake()
        {
            singleton = this;
            NetworkManager.singleton = this;
        }

        public void StartServer(int port)
        {
            NetworkServer.Listen(port);
            ProjectileManager.RegisterServerHandlers();
            OverlapAttack.RegisterServerHandlers();
            EffectManager.RegisterServerHandlers();
            RttManager.RegisterHandlers(NetworkServer.RegisterHandler);
            NetworkServer.onDisconnect += OnServerDisconnect;
            onStartServerGlobal?.Invoke();
        }

        private static void OnServerDisconnect(NetworkConnection conn)
        {
            RttManager.Forget(conn);
            onServerDisconnectGlobal?.Invoke(conn);
        }

        public void StopServer()
        {
            NetworkServer.onDisconnect -= OnServerDisconnect;
            NetworkServer.Shutdown();
            onStopServerGlobal?.Invoke();
        }

        /// <summary>Connects to the server on this machine; false when no server answered.</summary>
        public bool StartClient(int port)
        {
            client = new NetworkClient();
            ProjectileNetworkTransform.RegisterClientHandlers(client);
            EffectManager.RegisterClientHandlers(client);
            PointSoundManager.RegisterClientHandlers(client);
            RttManager.RegisterHandlers(client.RegisterHandler);
            onStartClientGlobal?.Invoke(client);
            if (!client.Connect(port))
            {
                client = null;
                return false;
            }
            Engine.deliverMessages += PollClient;
            onClientConnectGlobal?.Invoke(client.connection);
            return true;
        }

        private void PollClient()
        {
            if (!client.Poll()) StopClient();
        }

        public void StopClient()
        {
            if (client == null) return;
            Engine.deliverMessages -= PollClient;
            NetworkConnection conn = client.connection;
            conn.Disconnect();
            client = null;
            filteredClientRttFixed = 0f;
            onClientDisconnectGlobal?.Invoke(conn);
            onStopClientGlobal?.Invoke();
        }

        private void FixedUpdate() => RttManager.Ping();
    }

    /// <summary>Each side pings every half second; the answer's age is smoothed into the round trip.</summary>
    public static class RttManager
    {
        private const short MsgPing = 62;
        private const short MsgPong = 63;
        private const float PingInterval = 0.5f;

        private static readonly Dictionary<NetworkConnection, float> serverRtt = new Dictionary<NetworkConnection, float>();
        private static float nextPing;

        public static float GetConnectionFixedSmoothedRtt(NetworkConnection connection) =>
            connection != null && serverRtt.TryGetValue(connection, out float rtt) ? rtt : 0f;

        internal static void RegisterHandlers(Action<short, NetworkMessageDelegate> register)
        {
            register(MsgPing, netMsg => netMsg.conn.SendByChannel(MsgPong, netMsg.ReadMessage<PingMessage>(), QosChannelIndex.defaultReliable.intVal));
            register(MsgPong, HandlePong);
        }

        internal static void Forget(NetworkConnection conn) => serverRtt.Remove(conn);

        internal static void Ping()
        {
            if (Time.unscaledTime < nextPing) return;
            nextPing = Time.unscaledTime + PingInterval;
            PingMessage ping = new PingMessage { sentAt = NetworkTransport.time };
            if (NetworkServer.active)
                foreach (NetworkConnection conn in NetworkServer.connections) conn.SendByChannel(MsgPing, ping, QosChannelIndex.defaultReliable.intVal);
            else if (NetworkManager.singleton.client != null)
                NetworkManager.singleton.client.connection.SendByChannel(MsgPing, ping, QosChannelIndex.defaultReliable.intVal);
        }

        private static void HandlePong(NetworkMessage netMsg)
        {
            float sample = (float)(NetworkTransport.time - netMsg.ReadMessage<PingMessage>().sentAt);
            if (NetworkServer.active) serverRtt[netMsg.conn] = Smooth(GetConnectionFixedSmoothedRtt(netMsg.conn), sample);
            else NetworkManagerSystem.singleton.filteredClientRttFixed = Smooth(NetworkManagerSystem.singleton.filteredClientRttFixed, sample);
        }

        private static float Smooth(float current, float sample) => current <= 0f ? sample : current + (sample - current) * 0.3f;

        private sealed class PingMessage : MessageBase
        {
            public double sentAt;

            public override void Serialize(NetworkWriter writer) => writer.Write(sentAt);
            public override void Deserialize(NetworkReader reader) => sentAt = reader.ReadDouble();
        }
    }
}
