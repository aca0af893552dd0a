/*
 * Builds one ProjectileProfile per catalog projectile prefab, classifying each prefab as excluded,
 * a vehicle, or client-simulated, and looks profiles up by catalog index or controller. BuildAll
 * reads the catalog's current count and replaces the whole array only after every prefab is built.
 * It also collects every component type on simulated prefabs for Sandbox.Install. If anything
 * throws, the array is reset to empty, so every Get returns null. SetForcedPrediction switches
 * allowPrediction on the forcePredictable prefabs and restores each one's recorded original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    /// <summary>
    /// Build sets at most one of excluded, vehicle and simulated, and forcePredictable only
    /// together with simulated. note gives the reason for the exclusion and vehicle cases.
    /// </summary>
    sealed class ProjectileProfile
    {
        public int index;
        public string name;
        public bool excluded;
        public bool vehicle;
        public bool simulated;
        public bool forcePredictable;   // gets prediction this mod enabled
        /// <summary>
        /// Recorded before the exclusion check. It stays false for entries without a controller.
        /// </summary>
        public bool originalAllowPrediction;
        public string note;
    }

    static class ProjectileProfiles
    {
        /// <summary>
        /// Starts empty, so lookups return null until BuildAll succeeds.
        /// </summary>
        static ProjectileProfile[] profiles = Array.Empty<ProjectileProfile>();
        /// <summary>
        /// Remembers the last applied state, so repeated calls with the same value change nothing.
        /// </summary>
        static bool forcedPredictionActive;

        public static ProjectileProfile Get(ProjectileController controller)
        {
            if (!controller) return null;
            return Get(controller.catalogIndex);
        }

        public static ProjectileProfile Get(int index)
        {
            // Negative or out-of-range indices, such as an unknown prefab's index, give null
            // instead of throwing.
            if (index < 0 || index >= profiles.Length) return null;
            return profiles[index];
        }

        public static void BuildAll()
        {
            try
            {
                int count = ProjectileCatalog.projectilePrefabCount;
                var built = new ProjectileProfile[count];
                // The set deduplicates types, so a component type shared by many prefabs is passed
                // to Sandbox.Install once.
                var simulatedTypes = new HashSet<Type>();
                for (int i = 0; i < count; i++)
                    built[i] = Build(i, ProjectileCatalog.GetProjectilePrefab(i), simulatedTypes);

                profiles = built;

                int simulated = built.Count(p => p != null && p.simulated);
                int forced = built.Count(p => p != null && p.forcePredictable);
                int vehicles = built.Count(p => p != null && p.vehicle);
                int excluded = built.Count(p => p != null && p.excluded);
                Plugin.Log.LogInfo($"Projectiles: {count} total, {simulated} client-simulated, {forced} get prediction vanilla lacks, {vehicles} vehicles (prediction only), {excluded} excluded by config.");

                // Inside the try, so a failing install also resets the profiles and leaves the mod
                // inactive.
                Sandbox.Install(simulatedTypes);
                if (PluginConfig.LogProjectileReport.Value) LogReport(built);
            }
            catch (Exception e)
            {
                profiles = Array.Empty<ProjectileProfile>();
                Plugin.Log.LogError($"Failed to set up projectiles, mod will stay inactive: {e}");
            }
        }

        static ProjectileProfile Build(int index, GameObject prefab, HashSet<Type> simulatedTypes)
        {
            var p = new ProjectileProfile { index = index, name = prefab ? prefab.name : "<null>" };

            var controller = prefab ? prefab.GetComponent<ProjectileController>() : null;
            if (!controller)
            {
                p.excluded = true;
                p.note = "no ProjectileController";
                return p;
            }

            p.originalAllowPrediction = controller.allowPrediction;

            // Exclusion is an exact name match against the configured set.
            if (PluginConfig.ExcludedProjectileSet.Contains(p.name))
            {
                p.excluded = true;
                p.note = "excluded in config";
                return p;
            }

            // Projectiles with a vehicle seat are not client-simulated.
            if (prefab.GetComponentInChildren<VehicleSeat>(true))
            {
                p.vehicle = true;
                p.note = "carries a passenger";
                return p;
            }

            p.simulated = true;
            // Set only when the prefab disallows prediction but has a NetworkIdentity. Such
            // prefabs are the only ones SetForcedPrediction later changes.
            p.forcePredictable = !controller.allowPrediction && prefab.GetComponent<NetworkIdentity>();

            // includeInactive is true, so component types on disabled children are collected as
            // well.
            foreach (var part in prefab.GetComponentsInChildren<Component>(true))
            {
                if (part) simulatedTypes.Add(part.GetType());
            }

            return p;
        }

        // Enables prediction on prefabs that lack it while active; otherwise restores their original setting.
        public static void SetForcedPrediction(bool enabled)
        {
            if (forcedPredictionActive == enabled) return;
            forcedPredictionActive = enabled;

            foreach (var p in profiles)
            {
                if (p == null || !p.forcePredictable) continue;
                var controller = ProjectileCatalog.GetProjectilePrefabProjectileControllerComponent(p.index);
                // With enabled true, prediction is turned on. With enabled false, the original
                // value comes back, which is false for every forcePredictable prefab.
                if (controller) controller.allowPrediction = enabled || p.originalAllowPrediction;
            }
        }

        static void LogReport(ProjectileProfile[] built)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Projectile report (S = simulated by the owning client + client-owned impacts, F = prediction enabled by this mod, V = vehicle, X = excluded):");
            foreach (var p in built.Where(p => p != null).OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase))
            {
                // Four flag columns in S, F, V, X order, each '-' when unset, followed by the
                // name.
                sb.Append(p.simulated ? 'S' : '-')
                  .Append(p.forcePredictable ? 'F' : '-')
                  .Append(p.vehicle ? 'V' : '-')
                  .Append(p.excluded ? 'X' : '-')
                  .Append("  ")
                  .Append(p.name);
                if (!string.IsNullOrEmpty(p.note)) sb.Append("  (").Append(p.note).Append(')');
                sb.AppendLine();
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
