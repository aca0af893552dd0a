// Stand-in for the game executable: builds the content, loads the plug-ins it is handed, raises the game's load,
// runs the fixed steps at real time as host or client, and plays a short scripted session.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Game
    {
        public static void Log(string message) => Console.WriteLine("[game] " + message);

        /// <summary>Builds the content, loads the plug-ins and raises the game's load.</summary>
        public static void Start(IEnumerable<Assembly> plugins)
        {
            Engine.beforeFixedUpdate += RoR2Application.RaiseFixedUpdate;
            new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>();
            Content.Build();
            // UNet's clientAuthorityOwner has no setter, and a server grants authority with
            // AssignClientAuthority; here the field is written directly, so whichever connection
            // arrives owns the client body.
            NetworkServer.onConnect += conn => Content.clientBody.GetComponent<NetworkIdentity>().clientAuthorityOwner = conn;
            Chainloader.Load(plugins);
            RoR2Application.RaiseLoad();
        }

        /// <summary>Listens as the host: its body is its own, the client's belongs to whoever connects.</summary>
        public static void Host(int port)
        {
            // UNet's hasAuthority is read-only and set by the engine; here each peer sets it by
            // hand, with the host owning hostBody and the client owning clientBody.
            Content.hostBody.GetComponent<NetworkIdentity>().hasAuthority = true;
            Content.clientBody.GetComponent<NetworkIdentity>().hasAuthority = false;
            if (!BeaconService.instance) new GameObject("BeaconService").AddComponent<BeaconService>();
            NetworkManagerSystem.singleton.StartServer(port);
        }

        /// <summary>Connects as the client, whose body is its own.</summary>
        public static bool Join(int port)
        {
            Content.hostBody.GetComponent<NetworkIdentity>().hasAuthority = false;
            Content.clientBody.GetComponent<NetworkIdentity>().hasAuthority = true;
            return NetworkManagerSystem.singleton.StartClient(port);
        }

        /// <summary>example -- host|client [--port N] [--latency S] [--fire Name,Name,...] [--vanilla] [--draw]</summary>
        public static int Run(string[] args, params Assembly[] plugins)
        {
            if (args.Length == 0 || (args[0] != "host" && args[0] != "client"))
            {
                Console.WriteLine("usage: host|client [--port N] [--latency S] [--fire Name,Name,...] [--vanilla] [--draw]");
                return 2;
            }
            bool isHost = args[0] == "host";
            string Option(string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            int port = int.Parse(Option("--port") ?? "7777", CultureInfo.InvariantCulture);
            NetworkTransport.latency = float.Parse(Option("--latency") ?? "0.05", CultureInfo.InvariantCulture);
            string[] fire = Option("--fire")?.Split(',', StringSplitOptions.RemoveEmptyEntries);
            bool draw = args.Contains("--draw");

            Start(args.Contains("--vanilla") ? Array.Empty<Assembly>() : plugins);
            Session session = isHost ? new HostSession(fire ?? new[] { "Rocket" }) : new ClientSession(fire, draw);
            if (isHost) Host(port);
            else if (!Join(port))
            {
                Log($"no host answered on port {port}");
                return 1;
            }
            Log($"{args[0]} on port {port} with {NetworkTransport.latency}s latency");

            Stopwatch clock = Stopwatch.StartNew();
            for (int step = 1; !session.done; step++)
            {
                double wait = step * Time.fixedDeltaTime - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                Engine.Step();
                session.Tick();
            }
            Chainloader.Unload();
            return 0;
        }

        private static void Fire(string name, GameObject from, GameObject at)
        {
            GameObject prefab = Enumerable.Range(0, ProjectileCatalog.projectilePrefabCount).Select(ProjectileCatalog.GetProjectilePrefab)
                .FirstOrDefault(p => p.name == name);
            if (!prefab)
            {
                Log($"no projectile named {name}");
                return;
            }
            Vector3 direction = (at.transform.position - from.transform.position).normalized;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = from.transform.position + direction * 1.5f,
                rotation = Quaternion.LookRotation(direction),
                owner = from,
                damage = 20f,
            });
        }

        private abstract class Session
        {
            public bool done;
            public abstract void Tick();
        }

        /// <summary>A second after a client connects, fires the list at the client's body; ends when the client leaves.</summary>
        private sealed class HostSession : Session
        {
            private readonly Queue<string> shots;
            private float nextShot = float.MaxValue;

            public HostSession(string[] fire)
            {
                shots = new Queue<string>(fire);
                NetworkServer.onConnect += _ => nextShot = Time.fixedTime + 1f;
                NetworkManagerSystem.onServerDisconnectGlobal += _ =>
                {
                    HealthComponent health = Content.dummy.GetComponent<HealthComponent>();
                    Log($"client left; Dummy health {health.health:0.#}/{health.fullHealth:0.#}");
                    NetworkManagerSystem.singleton.StopServer();
                    done = true;
                };
            }

            public override void Tick()
            {
                if (shots.Count == 0 || Time.fixedTime < nextShot) return;
                nextShot = Time.fixedTime + 0.5f;
                Fire(shots.Dequeue(), Content.hostBody, Content.clientBody);
            }
        }

        /// <summary>
        /// A second after connecting, fires the list at the dummy, one shot every half second, waits three seconds
        /// and leaves. With --draw it prints each ghost every tenth step, as the renderer would show it.
        /// </summary>
        private sealed class ClientSession : Session
        {
            private readonly string[] fire;
            private readonly Queue<string> shots;
            private readonly bool draw;
            private readonly float start = Time.fixedTime;
            private float nextShot;
            private int steps;

            public ClientSession(string[] fire, bool draw)
            {
                this.fire = fire ?? Enumerable.Range(0, ProjectileCatalog.projectilePrefabCount)
                    .Select(i => ProjectileCatalog.GetProjectilePrefab(i).name).ToArray();
                this.draw = draw;
                shots = new Queue<string>(this.fire);
                nextShot = start + 1f;
                NetworkManagerSystem.onClientDisconnectGlobal += _ => done = true;
            }

            public override void Tick()
            {
                if (draw && ++steps % 10 == 0) Draw();
                if (Time.fixedTime < nextShot) return;
                if (shots.Count > 0)
                {
                    Fire(shots.Dequeue(), Content.clientBody, Content.dummy);
                    nextShot = Time.fixedTime + (shots.Count > 0 ? 0.5f : 3f);
                    return;
                }
                Log($"fired {fire.Length} shots ({string.Join(", ", fire)}); leaving");
                NetworkManagerSystem.singleton.StopClient();
            }

            private static void Draw()
            {
                foreach (ProjectileGhostController ghost in Engine.Live<ProjectileGhostController>())
                {
                    bool shown = ghost.GetComponentsInChildren<MeshRenderer>().Any(r => r.enabled);
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[draw] t={0:0.00} {1} at {2} {3}; prediction {4}; host copy {5}",
                        Time.fixedTime, ghost.name, ghost.transform.position, shown ? "shown" : "hidden",
                        ghost.predictionTransform ? ghost.predictionTransform.position.ToString() : "none",
                        ghost.authorityTransform ? ghost.authorityTransform.position.ToString() : "none"));
                }
            }
        }
    }
}
