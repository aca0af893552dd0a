/*
 * Checks what the plug-in logs at load and unload, the layout of the config file it writes, and
 * the profile it builds for each projectile prefab. The last test binds a config of its own and
 * calls the non-public ProjectileProfiles.Build through reflection on a throwaway prefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RoR2.Projectile;
using UnityEngine;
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
            // At least one method must be patched at startup, and none may be left after unload.
            Assert.Matches(@"startup complete; [1-9]\d* methods patched", session.Host);
            Assert.Contains("Plug-ins unloaded; 0 methods patched", session.Host);
            string config = File.ReadAllText(Path.Combine(session.HostDir, "BepInEx", "config", Plugin.PluginGUID + ".cfg"));
            // Counts settings written as a description line, type, default, an optional range line
            // and then key = value; there must be 14 of them.
            Assert.Equal(14, Regex.Matches(config, @"^## \S.*\n# Setting type: .*\n# Default value: .*\n(# Acceptable .*\n)?[^#\n]+ = ", RegexOptions.Multiline).Count);
            // The sessions' hosts widen the buffer: the file keeps that value under the default and range.
            Assert.Contains("# Default value: 0.06\n# Acceptable value range: From 0 to 0.3\nClient Report Buffer Seconds = 0.3", config);
        }

        [Fact]
        public void ProfilesEveryPrefabAndLeavesTheExcludedOnesVanilla()
        {
            // The default host's counts are set against the HostSettings host's, whose config
            // excludes Orb, Pod and Saw, as the rows below show.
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
        public void ExcludedNamesMatchExactlyAndOnlyPrefabsWithANetworkIdentityGetForcedPrediction()
        {
            InProcess.Start();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, "[Advanced]\nVerbose Logging = true\nExcluded Projectiles = saw\n");
            // Bound before Build, so the builder reads this file's exclusion list.
            PluginConfig.Bind(new ConfigFile(path));
            ProjectileProfile Build(string name)
            {
                GameObject prefab = new GameObject(name);
                // Prediction is off and no NetworkIdentity is added, the case in which the test
                // expects no forced prediction.
                prefab.AddComponent<ProjectileController>().allowPrediction = false;
                ProjectileProfile profile = (ProjectileProfile)typeof(ProjectileProfiles).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { 0, prefab, new HashSet<Type>() });
                // The prefab is destroyed at once; afterwards only the returned profile's fields
                // are read.
                UnityEngine.Object.DestroyImmediate(prefab);
                return profile;
            }

            ProjectileProfile saw = Build("Saw");
            // The config names lower-case saw while the prefab is Saw, so an exclusion only
            // matches the exact name.
            Assert.False(saw.excluded);
            Assert.False(saw.forcePredictable);
        }
    }
}
