using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ClientPredictedProjectiles.Tests
{
    public class LoadAndProfileTests
    {
        [Fact]
        public void LoadsWithItsSettingsAndRemovesItsPatchesAtExit()
        {
            Session session = Sessions.Default;
            Assert.Contains("[Info   :ClientPredictedProjectiles] ClientPredictedProjectiles 3.0.3 loaded (protocol v5)", session.Host);
            Assert.Matches(@"startup complete; [1-9]\d* methods patched", session.Host);
            Assert.Contains("Plug-ins unloaded; 0 methods patched", session.Host);
            string config = File.ReadAllText(Path.Combine(session.HostDir, "BepInEx", "config", Plugin.PluginGUID + ".cfg"));
            Assert.Equal(14, Regex.Matches(config, @"^## \S.*\n# Setting type: .*\n# Default value: .*\n(# Acceptable .*\n)?[^#\n]+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("# Acceptable value range: From 0 to 0.3\nClient Report Buffer Seconds = 0.06", config);
        }

        [Fact]
        public void ProfilesEveryPrefabAndLeavesTheExcludedOnesVanilla()
        {
            Assert.Contains("Projectiles: 6 total, 5 client-simulated, 1 get prediction vanilla lacks, 1 vehicles (prediction only), 0 excluded by config.",
                Sessions.Default.Host);
            Assert.Matches(@"\[sandbox\] prepared [1-9]\d* projectile component types", Sessions.Default.Host);
            string host = Sessions.HostSettings.Host;
            Assert.Contains("Projectiles: 6 total, 3 client-simulated, 1 get prediction vanilla lacks, 0 vehicles (prediction only), 3 excluded by config.", host);
            foreach (string row in new[] { "S---  Beacon", "SF--  Grenade", "---X  Orb  (excluded in config)", "---X  Pod  (excluded in config)", "S---  Rocket",
                         "---X  Saw  (excluded in config)" })
                Assert.Contains(row, host);
        }

        [Fact]
        public void ExcludedNamesSplitOnCommasAndSemicolonsAndMatchExactly()
        {
            InProcess.Start();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, "[Advanced]\nVerbose Logging = true\nExcluded Projectiles = Saw, ;Orb;;  saw \n");
            PluginConfig.Bind(new ConfigFile(path));
            Assert.Equal(new[] { "Orb", "Saw", "saw" }, PluginConfig.ExcludedProjectileSet.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void VehiclesAreNotSimulatedAndOnlyPrefabsWithANetworkIdentityGetForcedPrediction()
        {
            InProcess.Start();
            ProjectileProfile Build(bool seat, bool identity)
            {
                GameObject prefab = new GameObject("TestProjectile");
                prefab.AddComponent<ProjectileController>().allowPrediction = false;
                if (identity) prefab.AddComponent<NetworkIdentity>();
                if (seat) new GameObject("TestSeat").AddComponent<VehicleSeat>().transform.parent = prefab.transform;
                ProjectileProfile profile = (ProjectileProfile)typeof(ProjectileProfiles).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { 0, prefab, new HashSet<Type>() });
                UnityEngine.Object.DestroyImmediate(prefab);
                return profile;
            }

            ProjectileProfile vehicle = Build(seat: true, identity: true);
            Assert.True(vehicle.vehicle);
            Assert.False(vehicle.simulated || vehicle.forcePredictable);
            Assert.False(Build(seat: false, identity: false).forcePredictable);
            Assert.True(Build(seat: false, identity: true).forcePredictable);
        }
    }
}
