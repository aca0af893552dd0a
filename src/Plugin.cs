/*
 * Entry point. On load it binds config, applies every Harmony patch in the assembly and wires the
 * network protocol. It builds projectile profiles once the game has loaded, then drives the mod's
 * work each fixed update in a fixed order.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace ClientPredictedProjectiles
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "renrovan.ClientPredictedProjectiles";
        public const string PluginName = "ClientPredictedProjectiles";
        public const string PluginVersion = "3.0.3";

        internal static ManualLogSource Log;
        internal static Harmony Harmony;

        private void Awake()
        {
            Log = Logger;
            PluginConfig.Bind(Config);

            Harmony = new Harmony(PluginGUID);
            Harmony.PatchAll(typeof(Plugin).Assembly);

            NetProtocol.Init();
            RoR2Application.onLoad += ProjectileProfiles.BuildAll;
            RoR2Application.onFixedUpdate += OnFixedUpdate;

            Log.LogInfo($"{PluginName} {PluginVersion} loaded (protocol v{NetProtocol.ProtocolVersion})");
        }

        /// <summary>
        /// Runs every fixed update.
        /// </summary>
        private static void OnFixedUpdate()
        {
            // Each fixed step runs in this order: flush sandbox unmarks, advance predicted
            // projectiles, run protocol housekeeping, then flush deferred fires.
            Sandbox.FlushUnmarks();
            PredictedProjectile.Tick();
            NetProtocol.Tick();
            ProjectilePatches.FlushDeferredFires();
        }

        private void OnDestroy()
        {
            // This removes only the patches made through this GUID's Harmony instance. The null
            // check covers an Awake that never created it.
            Harmony?.UnpatchSelf();
        }
    }
}
