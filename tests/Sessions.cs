/*
 * Runs the example program as a host process and a client process that share one loopback port,
 * and keeps what each one printed so tests can check it. Run builds one session per name, caches
 * it under a lock, and returns the cached session on later calls, so sessions never overlap.
 * Prepare gives each process its own folder and a config file with Verbose Logging on. Start runs
 * Example.dll through dotnet and waits up to 90 seconds. Session holds both outputs and parses
 * them: Count finds literal text, and Draws turns the client's draw lines into vectors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientPredictedProjectiles.Tests
{
    /// <summary>What the host and the client printed in one session of the example.</summary>
    internal sealed class Session
    {
        public string Host, Client, HostDir;

        /// <summary>
        /// The text is escaped so it matches literally, and matches do not overlap: counting "aa"
        /// in "aaa" gives 1.
        /// </summary>
        public static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        /// <summary>The client's --draw lines: each ghost, whether it is shown, and its prediction and host copy.</summary>
        public IEnumerable<Draw> Draws() => Regex.Matches(Client,
                @"\[draw\] t=\S+ (\S+) at \(([^)]*)\) (shown|hidden); prediction (none|\(([^)]*)\)); host copy (none|\(([^)]*)\))")
            .Select(m => new Draw
            {
                Ghost = Parse(m.Groups[2].Value).Value, Shown = m.Groups[3].Value == "shown",
                Prediction = m.Groups[5].Success ? Parse(m.Groups[5].Value) : null,
                HostCopy = m.Groups[7].Success ? Parse(m.Groups[7].Value) : null,
            });

        /// <summary>
        /// Parsing with the invariant culture keeps "1.5" readable on any machine locale. Only the
        /// first three values are used, so "1.5, 0, -2" gives (1.5, 0, -2). The result is nullable
        /// so it can fill Prediction and HostCopy directly.
        /// </summary>
        private static Vector3? Parse(string text)
        {
            float[] v = text.Split(", ").Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        public sealed class Draw
        {
            public Vector3 Ghost;
            public Vector3? Prediction, HostCopy;
            public bool Shown;
        }
    }

    /// <summary>
    /// Runs the example as host and client processes, each in a folder of its own with Verbose Logging on, once per
    /// set of settings and one session at a time, so that real-time pacing holds.
    /// </summary>
    internal static class Sessions
    {
        /// <summary>
        /// Maps a session name to its finished session. It is also the lock that keeps only one
        /// session running at a time.
        /// </summary>
        private static readonly Dictionary<string, Session> done = new Dictionary<string, Session>();

        /// <summary>
        /// The first access to each property runs a full session, and every later access returns
        /// the cached result.
        /// </summary>
        public static Session Default => Run("default", "", "--draw", "", "");
        public static Session VanillaHost => Run("vanilla", "--vanilla", "--fire Rocket,Grenade", "", "");
        public static Session Beacons => Run("beacons", "", "--fire Beacon,Beacon,Beacon,Beacon", "", "");
        /// <summary>
        /// The Excluded Projectiles value has stray spaces and empty entries, so the host has to
        /// parse a messy list.
        /// </summary>
        public static Session HostSettings => Run("host-settings", "", "--fire Rocket",
            "[Host]\nClient Owned Hit Detection = false\n[Advanced]\nExcluded Projectiles =  Saw ;Orb,, Pod \nLog Projectile Report = true", "");
        /// <summary>Also the session with other players' shots drawn: the host fires enough rockets that the draws catch them.</summary>
        public static Session NoLocalSimulation => Run("no-local-simulation", "--latency 0.15 --fire Rocket,Rocket,Rocket,Rocket",
            "--latency 0.15 --fire Rocket,Pod --draw", "[Host]\nMax Fast Forward Seconds = 0.5", "[Client]\nSimulate Projectiles Locally = false");

        private static Session Run(string name, string hostArgs, string clientArgs, string hostConfig, string clientConfig)
        {
            lock (done)
            {
                // A repeated name returns the earlier session without starting new processes.
                if (done.TryGetValue(name, out Session session)) return session;
                // Binding to port 0 lets the OS pick a free port. It is released right away so the
                // host can bind to it.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The random suffix gives each run a new folder, so config and output from earlier
                // runs never mix in.
                string root = Path.Combine(Path.GetTempPath(), "cpp-sessions", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // A wide report buffer, so that a client's Simulating message slowed by a busy machine still comes in time.
                string hostDir = Prepare(Path.Combine(root, "host"), "[Host]\nClient Report Buffer Seconds = 0.3\n" + hostConfig);
                string clientDir = Prepare(Path.Combine(root, "client"), clientConfig);
                // Both processes start before either result is awaited, so they run at the same
                // time. Blocking on Result while holding the lock keeps sessions one after
                // another.
                Task<string> host = Start(hostDir, $"host --port {port} {hostArgs}");
                Task<string> client = Start(clientDir, $"client --port {port} {clientArgs}");
                session = new Session { Host = host.Result, Client = client.Result, HostDir = hostDir };
                done[name] = session;
                return session;
            }
        }

        private static string Prepare(string dir, string config)
        {
            string configDir = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(configDir);
            // Verbose Logging comes first, under [Advanced]. Each config that follows starts with
            // its own section header, or is empty.
            File.WriteAllText(Path.Combine(configDir, Plugin.PluginGUID + ".cfg"), "[Advanced]\nVerbose Logging = true\n" + config + "\n");
            return dir;
        }

        private static async Task<string> Start(string dir, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {args}")
            {
                WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using Process process = Process.Start(start);
            // Both streams are read before waiting, so a child writing a lot cannot block on a
            // full pipe.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> errors = process.StandardError.ReadToEndAsync();
            using CancellationTokenSource timeout = new CancellationTokenSource(90_000);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // After 90 seconds the process and its child processes are killed, and whatever
                // they had printed is still collected.
                process.Kill(true);
            }
            // Standard output comes first, then standard error, so lines from the two streams are
            // not interleaved in time order.
            string printed = await output + await errors;
            // The saved output.txt is kept next to the config in the process's folder.
            File.WriteAllText(Path.Combine(dir, "output.txt"), printed);
            return printed;
        }
    }
}
