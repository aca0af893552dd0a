/*
 * Resolves private members of the game's projectile types through Harmony's AccessTools, once,
 * when each static class first initializes. Access holds field references to projectile lifetime
 * timers and a delegate that calls the ghost controller's CopyTransform. PredictionManagerAccess
 * finds ProjectileManager's nested prediction manager by name and reads its dictionary from
 * prediction id to projectile. It releases an id only after checking that the dictionary still
 * holds it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ClientPredictedProjectiles
{
    static class Access
    {
        // Lifetime timers the mod drives.
        public static readonly AccessTools.FieldRef<ProjectileImpactExplosion, float> ImpactExplosionStopwatch =
            AccessTools.FieldRefAccess<ProjectileImpactExplosion, float>("stopwatch");

        /// <summary>
        /// A FieldRef returns the private field by reference, so assigning through it changes the
        /// projectile's own timer and not a copy.
        /// </summary>
        public static readonly AccessTools.FieldRef<ProjectileSimple, float> SimpleStopwatch =
            AccessTools.FieldRefAccess<ProjectileSimple, float>("stopwatch");

        /// <summary>
        /// oscillationStopwatch is a separate field from stopwatch, so driving one leaves the other
        /// unchanged.
        /// </summary>
        public static readonly AccessTools.FieldRef<ProjectileSimple, float> SimpleOscillationStopwatch =
            AccessTools.FieldRefAccess<ProjectileSimple, float>("oscillationStopwatch");

        // Places a ghost at a transform.
        public static readonly Action<ProjectileGhostController, Transform> GhostCopyTransform =
            AccessTools.MethodDelegate<Action<ProjectileGhostController, Transform>>(
                AccessTools.Method(typeof(ProjectileGhostController), "CopyTransform",
                    new[] { typeof(Transform) }));
    }

    /// <summary>
    /// Reaches ProjectileManager's private prediction manager to resolve and release prediction ids.
    /// </summary>
    static class PredictionManagerAccess
    {
        /// <summary>
        /// Static initializers run in textual order, so this nested type is resolved before the
        /// field and method lookups below that depend on it.
        /// </summary>
        public static readonly Type PredictionManagerType =
            AccessTools.Inner(typeof(ProjectileManager), "PredictionManager");

        static readonly FieldInfo predictionManagerField =
            AccessTools.Field(typeof(ProjectileManager), "predictionManager");

        static readonly FieldInfo predictionsField =
            AccessTools.Field(PredictionManagerType, "predictions");

        static readonly MethodInfo releaseMethod =
            AccessTools.Method(PredictionManagerType, "ReleasePredictionId");

        public static Dictionary<ushort, ProjectileController> GetPredictions(object predictionManager)
        {
            // This is also null when the field holds anything other than this dictionary type,
            // because of the as cast.
            return predictionManager == null ? null : predictionsField.GetValue(predictionManager) as Dictionary<ushort, ProjectileController>;
        }

        public static void Release(ushort predictionId)
        {
            ProjectileManager manager = ProjectileManager.instance;
            // With no manager instance, or with an id that is not registered, the method returns
            // without invoking anything, so releasing the same id twice does nothing the second
            // time.
            if (!manager)
            {
                return;
            }

            object predictionManager = predictionManagerField.GetValue(manager);
            Dictionary<ushort, ProjectileController> predictions = GetPredictions(predictionManager);
            if (predictions == null || !predictions.ContainsKey(predictionId))
            {
                return;
            }

            releaseMethod.Invoke(predictionManager, new object[] { predictionId });
        }
    }
}
