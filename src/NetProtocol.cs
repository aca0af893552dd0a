/*
 * Runs the mod's handshake and routes its messages between clients and host. On connect a client
 * sends Hello. The host records that connection's features in moddedClients and answers with
 * Welcome, whose flags and limits the client keeps in static properties until the next connect,
 * disconnect or stop. After that, clients send simulation confirmations, impact reports, attack
 * reports and per-catalog opt-outs. The host passes each one to the ClientOwnedProjectile for that
 * connection and prediction id, or holds it in earlyReports until that projectile exists or two
 * seconds pass. Init must run before any server or client starts so the handlers get registered,
 * and Tick must run regularly for expiry to happen.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    /// <summary>
    /// The wire protocol.
    ///
    /// Handshake: on connect each client sends Hello. A server seeing Hello marks
    /// that connection modded and replies Welcome; a vanilla server ignores
    /// unknown message types, so a modded client just times out and plays vanilla.
    /// A client only ever transmits projectiles after Welcome arrives, making old
    /// clients and servers mutually compatible.
    /// </summary>
    internal static class NetProtocol
    {
        /// <summary>
        /// Both sides must match exactly. Any difference makes the host treat the client as vanilla
        /// and makes the client ignore the Welcome.
        /// </summary>
        public const int ProtocolVersion = 5;

        /// <summary>
        /// Custom message type IDs. Host and client must use the same value for each, and each must
        /// differ from every other message type handled on the same connection.
        /// </summary>
        private const short MsgHello = 21437;
        private const short MsgWelcome = 21438;
        private const short MsgImpactReport = 21439;
        private const short MsgImpactRejected = 21440;
        private const short MsgSandboxDisabled = 21441;
        private const short MsgAttackReport = 21442;
        private const short MsgSimulating = 21443;

        /// <summary>
        /// Sent as a single byte in Hello, so only bits 0 to 7 can carry a flag.
        /// </summary>
        [System.Flags]
        public enum ClientFeatures : byte
        {
            None = 0,

            /// <summary>
            /// The client owns its non-authoritative projectiles and may report
            /// their impacts. Clear = it fires but simulates nothing.
            /// </summary>
            SimulatesProjectiles = 1 << 0,
        }

        /// <summary>
        /// Sent as a single byte in Welcome, so only bits 0 to 7 can carry a flag.
        /// </summary>
        [System.Flags]
        public enum HostFeatures : byte
        {
            None = 0,

            /// <summary>
            /// Host honours client impact reports.
            /// </summary>
            ClientImpacts = 1 << 0,

            /// <summary>
            /// Host fast-forwards client projectiles.
            /// </summary>
            FastForward = 1 << 1,
        }

        /// <summary>
        /// These values exist only on the client. ClientHandleWelcome sets them and
        /// ResetClientState clears them. On the host they stay at their defaults, because both the
        /// Hello send and the Welcome handler return early while NetworkServer is active.
        /// </summary>
        public static bool HostHasMod { get; private set; }
        public static HostFeatures HostFlags { get; private set; }
        /// <summary>Host's advertised fast-forward cap.</summary>
        public static float HostMaxFastForward { get; private set; }
        /// <summary>Host's advertised report buffer.</summary>
        public static float HostReportBuffer { get; private set; }

        /// <summary>
        /// Each feature check also needs HostHasMod, so both read false until a Welcome with a
        /// matching version has arrived.
        /// </summary>
        public static bool HostAllowsClientImpacts =>
            HostHasMod && (HostFlags & HostFeatures.ClientImpacts) != 0;
        public static bool HostFastForwards =>
            HostHasMod && (HostFlags & HostFeatures.FastForward) != 0;

        // Server state: which connections run the mod, and with which features.
        private sealed class ClientInfo
        {
            /// <summary>
            /// Copied from the client's Hello. It is None when that Hello carried no feature byte.
            /// </summary>
            public ClientFeatures features;
            /// <summary>
            /// Catalog indexes this client reported through SandboxDisabled. Entries are only ever
            /// added, and the set lasts as long as the connection's ClientInfo.
            /// </summary>
            public readonly HashSet<int> sandboxDisabled = new HashSet<int>();
        }

        /// <summary>
        /// An entry is added on a version-matched Hello, removed when that connection disconnects
        /// and cleared when the server stops.
        /// </summary>
        private static readonly Dictionary<NetworkConnection, ClientInfo> moddedClients =
            new Dictionary<NetworkConnection, ClientInfo>();

        public static bool IsModdedConnection(NetworkConnection conn) =>
            conn != null && moddedClients.ContainsKey(conn);

        /// <summary>Client-owned *and* this client can simulate that projectile.</summary>
        public static bool ClientSimulates(NetworkConnection conn, int catalogIndex)
        {
            // Example: a client whose Hello set SimulatesProjectiles and that later sent
            // SandboxDisabled for index 7 gets true for index 3 and false for 7. A vanilla or
            // version-mismatched connection has no entry, so it gets false for every index.
            return conn != null
                && moddedClients.TryGetValue(conn, out var info)
                && (info.features & ClientFeatures.SimulatesProjectiles) != 0
                && !info.sandboxDisabled.Contains(catalogIndex);
        }

        public static void Init()
        {
            NetworkManagerSystem.onStartServerGlobal += OnStartServer;
            NetworkManagerSystem.onStopServerGlobal += () =>
            {
                moddedClients.Clear();
                earlyReports.Clear();
                EchoSuppression.Reset();
            };
            // Removes only the feature record. Held early reports for this connection stay until
            // Tick expires them.
            NetworkManagerSystem.onServerDisconnectGlobal += conn =>
            {
                moddedClients.Remove(conn);
            };

            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            NetworkManagerSystem.onClientConnectGlobal += OnClientConnect;
            // Client disconnect and client stop both return every host-advertised value to
            // vanilla.
            NetworkManagerSystem.onClientDisconnectGlobal += _ => ResetClientState();
            NetworkManagerSystem.onStopClientGlobal += ResetClientState;
        }

        // ---- Registration --------------------------------------------------

        private static void OnStartServer()
        {
            // Only client-to-host message types are handled here. Welcome and ImpactRejected are
            // registered on the client in OnStartClient.
            NetworkServer.RegisterHandler(MsgHello, ServerHandleHello);
            NetworkServer.RegisterHandler(MsgImpactReport, ServerHandleImpactReport);
            NetworkServer.RegisterHandler(MsgSandboxDisabled, ServerHandleSandboxDisabled);
            NetworkServer.RegisterHandler(MsgAttackReport, ServerHandleAttackReport);
            NetworkServer.RegisterHandler(MsgSimulating, ServerHandleSimulating);
        }

        private static void OnStartClient(NetworkClient client)
        {
            client.RegisterHandler(MsgWelcome, ClientHandleWelcome);
            client.RegisterHandler(MsgImpactRejected, ClientHandleImpactRejected);
        }

        private static void OnClientConnect(NetworkConnection conn)
        {
            // Reset runs before the host check, so a host's own client connection also starts
            // clean and no values from an earlier session carry over.
            ResetClientState();
            if (NetworkServer.active) return; // host doesn't handshake with itself

            // SimulatesProjectiles is advertised only when the SimulateLocally config is on.
            // Otherwise the host treats this client as firing without simulating.
            var hello = new HelloMessage
            {
                protocolVersion = ProtocolVersion,
                features = PluginConfig.SimulateLocally.Value
                    ? ClientFeatures.SimulatesProjectiles
                    : ClientFeatures.None,
            };

            // If the send fails, no Welcome will come back, so the client stays vanilla for the
            // session.
            SendIsolated(conn, MsgHello, hello, QosChannelIndex.defaultReliable.intVal);
        }

        /// <summary>
        /// Writes the message with a bare NetworkWriter and hands it straight to
        /// the transport instead of going through SendByChannel.
        /// </summary>
        private static void SendIsolated(NetworkConnection conn, short msgType, MessageBase msg, int channel)
        {
            // StartMessage writes the type header and FinishMessage fills in the length. Position
            // then holds the total byte count, which is handed to TransportSend together with the
            // buffer.
            var writer = new NetworkWriter();
            writer.StartMessage(msgType);
            msg.Serialize(writer);
            writer.FinishMessage();

            if (!conn.TransportSend(writer.AsArray(), writer.Position, channel, out var error))
            {
                Plugin.Log.LogWarning($"Failed to send handshake (error {error}); staying vanilla for this session.");
            }
        }

        private static void ResetClientState()
        {
            // The log line appears only when leaving a session with a modded host. The reset
            // itself always runs, and it also clears forced prediction, the sandbox session and
            // all predicted projectiles.
            if (HostHasMod)
                Plugin.Log.LogInfo("Disconnected from modded host; client projectile ownership disabled.");

            HostHasMod = false;
            HostFlags = HostFeatures.None;
            HostMaxFastForward = 0f;
            HostReportBuffer = 0f;
            ProjectileProfiles.SetForcedPrediction(false);
            Sandbox.ResetSession();
            PredictedProjectile.ClearAll();
        }

        // ---- Handshake -----------------------------------------------------

        private static void ServerHandleHello(NetworkMessage netMsg)
        {
            var hello = netMsg.ReadMessage<HelloMessage>();
            // A mismatched version creates no moddedClients entry, so IsModdedConnection drops
            // every later report from this connection.
            if (hello.protocolVersion != ProtocolVersion)
            {
                Plugin.Log.LogWarning(
                    $"A client has {Plugin.PluginName} protocol v{hello.protocolVersion} but the host has v{ProtocolVersion}; " +
                    "treating that client as vanilla. Update everyone to the same version.");
                return;
            }

            // The indexer overwrites any existing entry. A repeated Hello therefore replaces the
            // earlier record, including its sandboxDisabled set.
            moddedClients[netMsg.conn] = new ClientInfo { features = hello.features };

            // The flags come from the host's config as it stands when each Hello arrives.
            HostFeatures flags = HostFeatures.None;
            if (PluginConfig.ClientImpacts.Value) flags |= HostFeatures.ClientImpacts;
            if (PluginConfig.ServerFastForward.Value) flags |= HostFeatures.FastForward;

            var welcome = new WelcomeMessage
            {
                protocolVersion = ProtocolVersion,
                features = flags,
                maxFastForward = PluginConfig.MaxFastForward.Value,
                reportBuffer = PluginConfig.ReportBuffer.Value,
            };
            netMsg.conn.SendByChannel(MsgWelcome, welcome, QosChannelIndex.defaultReliable.intVal);
        }

        private static void ClientHandleWelcome(NetworkMessage netMsg)
        {
            var welcome = netMsg.ReadMessage<WelcomeMessage>();
            // A Welcome with a different version leaves HostHasMod false, so the client keeps
            // playing vanilla.
            if (welcome.protocolVersion != ProtocolVersion) return;
            if (NetworkServer.active) return; // we are the host

            HostHasMod = true;
            HostFlags = welcome.features;
            HostMaxFastForward = welcome.maxFastForward;
            HostReportBuffer = welcome.reportBuffer;
            ProjectileProfiles.SetForcedPrediction(PluginConfig.PredictAll.Value);
            // The sandbox is enabled only when local simulation is configured and the host honours
            // client impacts. If either is off, HostHasMod is still set and the other host values
            // still apply.
            Sandbox.SetEnabled(PluginConfig.SimulateLocally.Value && HostAllowsClientImpacts);

            Plugin.Log.LogInfo(
                $"Host has {Plugin.PluginName} (features: {welcome.features}); " +
                "your projectiles are now client-owned.");
        }

        // ---- Client -> server reports --------------------------------------

        public static void SendImpactReport(ImpactReportMessage report)
        {
            // The report is silently dropped when there is no client connection or it is not
            // connected.
            var conn = NetworkManager.singleton?.client?.connection;
            if (conn == null || !conn.isConnected) return;
            // allowSend is raised only for this send and then restored to its prior value, even if
            // SendByChannel throws. A send made while it was already true leaves it true.
            bool previous = Sandbox.allowSend;
            Sandbox.allowSend = true;
            try
            {
                conn.SendByChannel(MsgImpactReport, report, QosChannelIndex.defaultReliable.intVal);
            }
            finally
            {
                Sandbox.allowSend = previous;
            }
        }

        public static void SendSandboxDisabled(int catalogIndex)
        {
            var conn = NetworkManager.singleton?.client?.connection;
            // Unlike impact and attack reports, this send also requires HostHasMod.
            if (!HostHasMod || conn == null || !conn.isConnected) return;
            bool previous = Sandbox.allowSend;
            Sandbox.allowSend = true;
            try
            {
                conn.SendByChannel(MsgSandboxDisabled,
                    new SandboxDisabledMessage { catalogIndex = catalogIndex },
                    QosChannelIndex.defaultReliable.intVal);
            }
            finally
            {
                Sandbox.allowSend = previous;
            }
        }

        public static void SendAttackReport(AttackReportMessage report)
        {
            var conn = NetworkManager.singleton?.client?.connection;
            if (conn == null || !conn.isConnected) return;
            bool previous = Sandbox.allowSend;
            Sandbox.allowSend = true;
            try
            {
                conn.SendByChannel(MsgAttackReport, report, QosChannelIndex.defaultReliable.intVal);
            }
            finally
            {
                Sandbox.allowSend = previous;
            }
        }

        /// <summary>
        /// Tells the host that this client is simulating the projectile for
        /// this id and shot.
        /// </summary>
        public static void SendSimulating(ushort predictionId, uint shot)
        {
            var conn = NetworkManager.singleton?.client?.connection;
            // This send needs the host to honour client impacts, not merely to run the mod.
            if (!HostAllowsClientImpacts || conn == null || !conn.isConnected) return;
            bool previous = Sandbox.allowSend;
            Sandbox.allowSend = true;
            try
            {
                conn.SendByChannel(MsgSimulating,
                    new SimulatingMessage { predictionId = predictionId, shot = shot },
                    QosChannelIndex.defaultReliable.intVal);
            }
            finally
            {
                Sandbox.allowSend = previous;
            }
        }

        private static void ServerHandleSimulating(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<SimulatingMessage>();
            if (!IsModdedConnection(netMsg.conn)) return;

            // When the projectile already exists, it is confirmed at once. Otherwise the shot is
            // stored in the held entry so DeliverEarlyReports can confirm it later. A later
            // Simulating message for the same key overwrites the stored shot.
            if (ClientOwnedProjectile.TryGet(netMsg.conn, msg.predictionId, out var owned))
            {
                owned.ConfirmOwnerSimulating(msg.shot);
                return;
            }

            HoldEarly(netMsg.conn, msg.predictionId).confirmedShot = msg.shot;
        }

        /// <summary>
        /// Reports that arrive before their projectile exists wait here for up
        /// to two seconds.
        /// </summary>
        private static EarlyReports HoldEarly(NetworkConnection conn, ushort predictionId)
        {
            // The key combines the connection with the client-local id, so equal ids from
            // different clients never share an entry.
            long key = ClientOwnedProjectile.MakeKey(conn, predictionId);
            if (!earlyReports.TryGetValue(key, out var pending))
            {
                // receivedAt is set only when the entry is created, so the two-second window
                // starts at the first held message, not the latest one.
                pending = new EarlyReports { receivedAt = Time.unscaledTime };
                earlyReports[key] = pending;
            }
            return pending;
        }

        /// <summary>
        /// Hands held reports to a projectile once it exists. Nothing is
        /// delivered unless the owner confirmed it is simulating.
        /// </summary>
        public static void DeliverEarlyReports(ClientOwnedProjectile tracker, NetworkConnection conn, ushort predictionId)
        {
            long key = ClientOwnedProjectile.MakeKey(conn, predictionId);
            if (!earlyReports.TryGetValue(key, out var pending)) return;
            // The entry is removed before the confirmation check. An unconfirmed entry is
            // therefore discarded together with its held reports instead of waiting any longer.
            earlyReports.Remove(key);

            // A zero confirmedShot means no Simulating message was held, so the buffered impacts
            // and attacks are dropped.
            if (pending.confirmedShot == 0) return;
            tracker.ConfirmOwnerSimulating(pending.confirmedShot);

            // Impacts are handed over before attacks, and each list keeps its arrival order.
            foreach (var impact in pending.impacts)
                tracker.EnqueueImpact(impact);
            foreach (var attack in pending.attacks)
                tracker.OnAttackReport(attack);
        }

        private sealed class EarlyReports
        {
            public float receivedAt;
            public uint confirmedShot;
            public readonly List<ImpactReportMessage> impacts = new List<ImpactReportMessage>();
            public readonly List<AttackReportMessage> attacks = new List<AttackReportMessage>();
        }

        private static readonly Dictionary<long, EarlyReports> earlyReports = new Dictionary<long, EarlyReports>();
        private static readonly List<long> expiredEarly = new List<long>();

        public static void Tick()
        {
            // Finished projectiles are pruned on every tick, even when no reports are held.
            ClientOwnedProjectile.PruneFinished();

            if (earlyReports.Count == 0) return;
            float now = Time.unscaledTime;
            // Expired keys are collected first and removed afterwards, because the dictionary
            // cannot change while it is being enumerated. expiredEarly is reused to avoid
            // allocating on each tick.
            foreach (var kvp in earlyReports)
            {
                // The comparison is strict. Example: an entry created at unscaled time 10.0
                // survives a tick at exactly 12.0 and is removed by the first tick after that.
                if (now - kvp.Value.receivedAt > 2f) expiredEarly.Add(kvp.Key);
            }
            foreach (var key in expiredEarly) earlyReports.Remove(key);
            expiredEarly.Clear();
        }

        private static void ServerHandleImpactReport(NetworkMessage netMsg)
        {
            var report = netMsg.ReadMessage<ImpactReportMessage>();
            if (!IsModdedConnection(netMsg.conn)) return;

            if (ClientOwnedProjectile.TryGet(netMsg.conn, report.predictionId, out var owned))
            {
                owned.EnqueueImpact(report);
            }
            else
            {
                HoldEarly(netMsg.conn, report.predictionId).impacts.Add(report);
            }
        }

        private static void ServerHandleAttackReport(NetworkMessage netMsg)
        {
            var report = netMsg.ReadMessage<AttackReportMessage>();
            if (!IsModdedConnection(netMsg.conn)) return;

            // An attack report is tried in three places in turn: the live projectile, then a
            // finished projectile's record through TryApplyToFinished, and only then the
            // early-report buffer.
            if (ClientOwnedProjectile.TryGet(netMsg.conn, report.predictionId, out var owned))
            {
                owned.OnAttackReport(report);
            }
            else if (!ClientOwnedProjectile.TryApplyToFinished(netMsg.conn, report))
            {
                HoldEarly(netMsg.conn, report.predictionId).attacks.Add(report);
            }
        }

        /// <summary>
        /// Tells a client that the host rejected its impact for this prediction id.
        /// </summary>
        public static void SendImpactRejected(NetworkConnection conn, ushort predictionId)
        {
            // This runs on the host and does not check whether the connection is modded. It only
            // skips null or disconnected connections.
            if (conn == null || !conn.isConnected) return;
            conn.SendByChannel(MsgImpactRejected,
                new ImpactRejectedMessage { predictionId = predictionId },
                QosChannelIndex.defaultReliable.intVal);
        }

        /// <summary>
        /// The client stopped simulating projectiles of `catalogIndex`; the host
        /// records that for this connection.
        /// </summary>
        private static void ServerHandleSandboxDisabled(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<SandboxDisabledMessage>();
            // Messages from connections without a moddedClients entry are ignored.
            if (moddedClients.TryGetValue(netMsg.conn, out var info))
                info.sandboxDisabled.Add(msg.catalogIndex);
        }

        private static void ClientHandleImpactRejected(NetworkMessage netMsg)
        {
            // Only the prediction id is passed on. The client side decides what to do with it.
            PredictedProjectile.OnImpactRejected(netMsg.ReadMessage<ImpactRejectedMessage>().predictionId);
        }

        // ---- Messages ------------------------------------------------------

        private sealed class HelloMessage : MessageBase
        {
            /// <summary>
            /// Wire layout: an int32 version followed by one feature byte.
            /// </summary>
            public int protocolVersion;
            public ClientFeatures features;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(protocolVersion);
                writer.Write((byte)features);
            }
            public override void Deserialize(NetworkReader reader)
            {
                protocolVersion = reader.ReadInt32();
                // Tolerate a Hello from an older client that had no feature byte.
                features = reader.Position < reader.Length ? (ClientFeatures)reader.ReadByte() : ClientFeatures.None;
            }
        }

        private sealed class WelcomeMessage : MessageBase
        {
            public int protocolVersion;
            public HostFeatures features;
            public float maxFastForward;
            public float reportBuffer;
            public override void Serialize(NetworkWriter writer)
            {
                // Wire layout: int32 version, feature byte, maxFastForward float and reportBuffer
                // float. Deserialize accepts the last field as optional.
                writer.Write(protocolVersion);
                writer.Write((byte)features);
                writer.Write(maxFastForward);
                writer.Write(reportBuffer);
            }
            public override void Deserialize(NetworkReader reader)
            {
                protocolVersion = reader.ReadInt32();
                features = (HostFeatures)reader.ReadByte();
                maxFastForward = reader.ReadSingle();
                // Tolerate peers that don't send this field.
                reportBuffer = reader.Position < reader.Length ? reader.ReadSingle() : 0f;
            }
        }

        private sealed class ImpactRejectedMessage : MessageBase
        {
            public ushort predictionId;
            public override void Serialize(NetworkWriter writer)
            {
                // The packed encoding spends fewer bytes on small ids. Deserialize casts the value
                // back to ushort.
                writer.WritePackedUInt32(predictionId);
            }
            public override void Deserialize(NetworkReader reader)
            {
                predictionId = (ushort)reader.ReadPackedUInt32();
            }
        }

        private sealed class SimulatingMessage : MessageBase
        {
            public ushort predictionId;
            public uint shot;
            public override void Serialize(NetworkWriter writer)
            {
                // Both fields use packed encoding and must be read back in the same order.
                writer.WritePackedUInt32(predictionId);
                writer.WritePackedUInt32(shot);
            }
            public override void Deserialize(NetworkReader reader)
            {
                predictionId = (ushort)reader.ReadPackedUInt32();
                shot = reader.ReadPackedUInt32();
            }
        }

        private sealed class SandboxDisabledMessage : MessageBase
        {
            public int catalogIndex;
            public override void Serialize(NetworkWriter writer)
            {
                // Written as a packed unsigned value and cast back to int on read.
                writer.WritePackedUInt32((uint)catalogIndex);
            }
            public override void Deserialize(NetworkReader reader)
            {
                catalogIndex = (int)reader.ReadPackedUInt32();
            }
        }
    }
}
