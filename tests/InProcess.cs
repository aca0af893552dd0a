using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles.Tests
{
    /// <summary>
    /// The stand-in game, started once in this process with the plug-in as its loader starts it (Verbose Logging on,
    /// no latency); the log is captured so rules can be read from what the plug-in says.
    /// </summary>
    internal static class InProcess
    {
        private static readonly StringWriter log = new StringWriter();
        private static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            string dir = Path.Combine(Path.GetTempPath(), "cpp-in-process-" + Guid.NewGuid().ToString("N").Substring(0, 8), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Plugin.PluginGUID + ".cfg"), "[Advanced]\nVerbose Logging = true\n");
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Path.GetDirectoryName(dir)));
            Console.SetOut(TextWriter.Synchronized(log));
            NetworkTransport.latency = 0f;
            Game.Start(new[] { typeof(Plugin).Assembly });
        }

        /// <summary>What was logged since the last call.</summary>
        public static string TakeLog()
        {
            string taken = log.ToString();
            log.GetStringBuilder().Clear();
            return taken;
        }

        /// <summary>Steps the game, giving the transport's threads time to deliver.</summary>
        public static void Pump(int steps = 5)
        {
            for (int i = 0; i < steps; i++)
            {
                Thread.Sleep(10);
                Engine.Step();
            }
        }

        public static void Step(int steps)
        {
            for (int i = 0; i < steps; i++) Engine.Step();
        }

        public static GameObject Prefab(string name) =>
            Enumerable.Range(0, ProjectileCatalog.projectilePrefabCount).Select(ProjectileCatalog.GetProjectilePrefab).First(p => p.name == name);

        public static GameObject Find(string name) => Engine.Live<Transform>().First(t => t.name == name).gameObject;

        /// <summary>Listens as the host, with a raw peer connected as its client.</summary>
        public static IDisposable Host(out RawPeer client)
        {
            Start();
            int port = FreePort();
            Game.Host(port);
            RawPeer peer = client = RawPeer.Connect(port);
            Pump();
            return new Cleanup(() =>
            {
                peer.Dispose();
                NetworkManagerSystem.singleton.StopServer();
            });
        }

        /// <summary>Connects as the client to a raw peer acting as the host.</summary>
        public static IDisposable Client(out RawPeer host)
        {
            Start();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Game.Join(((IPEndPoint)listener.LocalEndpoint).Port);
            RawPeer peer = host = new RawPeer(listener.AcceptTcpClient());
            listener.Stop();
            Pump();
            return new Cleanup(() =>
            {
                NetworkManagerSystem.singleton.StopClient();
                peer.Dispose();
            });
        }

        /// <summary>Connects as a client to a modded host and fires a rocket from its body towards the dummy.</summary>
        public static IDisposable FireRocket(out RawPeer host, out ProjectileController prediction)
        {
            IDisposable session = Client(out host);
            try
            {
                HandshakeTests.SendWelcome(host);
                Pump();
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = Prefab("Rocket"), position = new Vector3(0f, 1f, 1.5f), rotation = Quaternion.identity,
                    owner = Find("ClientBody"), damage = 20f,
                });
                Step(1);
                prediction = Engine.Live<ProjectileController>().Single(c => c.isPrediction);
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        /// <summary>Runs the action as a client's local simulation of a shot runs, and leaves it however the action ends.</summary>
        public static void InsideLocalSimulation(Action action)
        {
            Sandbox.depth++;
            try
            {
                action();
            }
            finally
            {
                Sandbox.depth--;
            }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Ends a session and removes every projectile it left.</summary>
        private sealed class Cleanup : IDisposable
        {
            private readonly Action stop;

            public Cleanup(Action stop) => this.stop = stop;

            public void Dispose()
            {
                stop();
                foreach (ProjectileController projectile in Engine.Live<ProjectileController>()) UnityEngine.Object.Destroy(projectile.gameObject);
                Pump();
                TakeLog();
            }
        }
    }

    /// <summary>The other peer, speaking the wire format by hand.</summary>
    internal sealed class RawPeer : IDisposable
    {
        private readonly TcpClient socket;
        private readonly List<short> received = new List<short>();

        public RawPeer(TcpClient socket)
        {
            this.socket = socket;
            new Thread(() =>
            {
                try
                {
                    byte[] header = new byte[4];
                    while (true)
                    {
                        socket.GetStream().ReadExactly(header);
                        socket.GetStream().ReadExactly(new byte[BitConverter.ToUInt16(header, 0)]);
                        lock (received) received.Add(BitConverter.ToInt16(header, 2));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public static RawPeer Connect(int port)
        {
            TcpClient socket = new TcpClient();
            socket.Connect(IPAddress.Loopback, port);
            return new RawPeer(socket);
        }

        public void Send(short msgType, Action<NetworkWriter> body)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.StartMessage(msgType);
            body(writer);
            writer.FinishMessage();
            socket.GetStream().Write(writer.ToArray());
        }

        /// <summary>Whether a message of the type came, waiting for it up to the given time.</summary>
        public bool Received(short msgType, int waitMilliseconds = 5000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(waitMilliseconds);
            lock (received)
            {
                while (!received.Contains(msgType) && DateTime.UtcNow < until) Monitor.Wait(received, 20);
                return received.Contains(msgType);
            }
        }

        public void Dispose() => socket.Close();
    }
}
