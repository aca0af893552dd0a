/*
 * Harmony patches steer the game's projectile firing, initialization, collision, impact and ghost
 * updates toward client-owned and client-predicted handling. On the host, the FireProjectileServer
 * prefix either queues a fire in deferredFires, to be replayed later by FlushDeferredFires, or
 * records the fire's connection, prediction id and fast-forward time in currentFire. The
 * InitializeProjectile postfix consumes that context to attach a ClientOwnedProjectile and to
 * apply ServerFastForward. The collision and trigger prefixes send host impacts through
 * ClientOwnedProjectile.OnHostImpact, and they let prediction copies inside a Sandbox run their
 * impacts directly. On clients, the Start, OnDestroy, prediction-manager and ghost patches attach
 * and drive PredictedProjectile, PredictedGhostDriver and RemoteGhostExtrapolator.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    static class ProjectilePatches
    {
        /// <summary>
        /// Describes the fire currently running inside FireProjectileServer. The
        /// InitializeProjectile postfix reads it, and active marks that no projectile has consumed
        /// it yet.
        /// </summary>
        struct FireContext
        {
            public bool active;
            public NetworkConnection clientAuthorityOwner;
            public ushort predictionId;
            public double fastForwardTime;
        }

        /// <summary>
        /// Holds a held-back fire's full argument set. due is the Time.fixedTime at which it may be
        /// replayed. hadOwner records whether info.owner was set at queue time, so a missing owner
        /// on replay can be told apart from a fire that never had one.
        /// </summary>
        struct DeferredFire
        {
            public FireProjectileInfo info;
            public NetworkConnection conn;
            public ushort predictionId;
            public double fastForwardTime;
            public float due;
            public bool hadOwner;
        }

        /// <summary>
        /// Shared by the FireProjectileServer prefix and finalizer and by the InitializeProjectile
        /// postfix. The prefix saves the previous value in __state and the finalizer restores it,
        /// so a fire nested inside another fire leaves the outer context intact.
        /// </summary>
        static FireContext currentFire;
        // Set while a deferred fire is replayed so that fire is not deferred a second time.
        static bool replayingDeferredFire;
        /// <summary>
        /// Matches the exact four-parameter signature that FireProjectileServerPatch patches.
        /// Invoking it therefore runs the patched method, prefix included, which is why
        /// replayingDeferredFire is needed during replay.
        /// </summary>
        static readonly MethodInfo fireProjectileServer = AccessTools.Method(typeof(ProjectileManager),
            "FireProjectileServer", new Type[] { typeof(FireProjectileInfo), typeof(NetworkConnection), typeof(ushort), typeof(double) });

        // Fires of client-simulated projectiles are held back by the report buffer and
        // replayed later. A fire whose owner existed at first but is gone by then is dropped.
        static readonly Queue<DeferredFire> deferredFires = new Queue<DeferredFire>();

        /// <summary>
        /// Defers a fire only on the host, only for a fire with a client connection and a nonzero
        /// prediction id, and only when client impacts are enabled and the buffer exceeds 0.001
        /// seconds. The projectile's profile must also be simulated, and that connection must
        /// simulate this index. An unknown prefab index yields a null profile, so such a fire is
        /// not deferred.
        /// </summary>
        static bool ShouldDefer(in FireProjectileInfo info, NetworkConnection conn, ushort predictionId)
        {
            if (replayingDeferredFire || !NetworkServer.active || conn == null || predictionId == 0 ||
                !PluginConfig.ClientImpacts.Value || PluginConfig.ReportBuffer.Value <= 0.001f)
                return false;
            var index = ProjectileCatalog.GetProjectileIndex(info.projectilePrefab);
            var profile = ProjectileProfiles.Get(index);
            return profile != null && profile.simulated && NetProtocol.ClientSimulates(conn, index);
        }

        public static void FlushDeferredFires()
        {
            if (deferredFires.Count == 0) return;
            // Once this process is no longer the server, pending fires are discarded rather than
            // carried into a later session.
            if (!NetworkServer.active) { deferredFires.Clear(); return; }

            // The queue is first-in first-out, and each entry's due time is its enqueue time plus
            // the buffer value at that moment. The loop stops at the first entry that is not yet
            // due. Example: a buffer of 0.1 at fixedTime 5.00 gives due 5.10, so a flush at 5.08
            // leaves the entry and a flush at 5.10 replays it.
            while (deferredFires.Count > 0 && deferredFires.Peek().due <= Time.fixedTime)
            {
                var pending = deferredFires.Dequeue();
                var manager = ProjectileManager.instance;
                // Entries without a manager or with a disconnected connection are dropped, not
                // requeued. conn cannot be null here, because ShouldDefer rejects a null
                // connection.
                if (!manager || !pending.conn.isConnected) continue;
                if (pending.hadOwner && !pending.info.owner) continue; // owner died during the wait
                // With this flag set, the re-entered prefix gets false from ShouldDefer, so the
                // replayed fire spawns and fills currentFire like a normal fire. The finally block
                // clears the flag even when the call throws, and the loop then moves on to the
                // next entry.
                replayingDeferredFire = true;
                try { fireProjectileServer.Invoke(manager, new object[] { pending.info, pending.conn, pending.predictionId, pending.fastForwardTime }); }
                catch (Exception e) { Plugin.Log.LogError($"Deferred projectile fire failed: {e}"); }
                finally { replayingDeferredFire = false; }
            }
        }

        [HarmonyPatch(typeof(ProjectileManager), "FireProjectileServer", new[] { typeof(FireProjectileInfo), typeof(NetworkConnection), typeof(ushort), typeof(double) })]
        static class FireProjectileServerPatch
        {
            // __state receives the outer currentFire so the finalizer can restore it. Returning
            // false skips the original, so no projectile spawns until replay. Returning true lets
            // the original run with currentFire marking this fire.
            static bool Prefix(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner,
                ushort predictionId, double fastForwardTime, out FireContext __state)
            {
                __state = currentFire;
                if (ShouldDefer(fireProjectileInfo, clientAuthorityOwner, predictionId))
                {
                    // hadOwner uses Unity's object-to-bool conversion, so an owner that is already
                    // destroyed counts as absent.
                    deferredFires.Enqueue(new DeferredFire
                    {
                        info = fireProjectileInfo,
                        conn = clientAuthorityOwner,
                        predictionId = predictionId,
                        fastForwardTime = fastForwardTime,
                        due = Time.fixedTime + PluginConfig.ReportBuffer.Value,
                        hadOwner = fireProjectileInfo.owner,
                    });
                    return false; // replayed from FlushDeferredFires once the report buffer has elapsed
                }
                currentFire = new FireContext
                {
                    active = true,
                    clientAuthorityOwner = clientAuthorityOwner,
                    predictionId = predictionId,
                    fastForwardTime = fastForwardTime,
                };
                return true;
            }

            // Restore the outer context so an exception cannot leak a stale marking into the next fire.
            static void Finalizer(FireContext __state) => currentFire = __state;
        }

        [HarmonyPatch(typeof(ProjectileManager), "InitializeProjectile")]
        static class InitializeProjectilePatch
        {
            /// <summary>
            /// Runs after the game initializes a projectile. It takes the context left by the
            /// enclosing FireProjectileServer call and sets up client ownership and fast-forward
            /// for it.
            /// </summary>
            static void Postfix(ProjectileController projectileController)
            {
                var fire = currentFire;
                // The local copy keeps the fire's values after currentFire.active is cleared on
                // the next line. Without an active context, for example when a projectile is
                // initialized outside a patched fire, nothing happens.
                if (!fire.active || !NetworkServer.active || !projectileController) return;
                // Only the first projectile initialized for this fire uses its context.
                currentFire.active = false;

                var conn = fire.clientAuthorityOwner;
                // A null connection or a prediction id of 0 means no client prediction is being
                // paired, and a non-modded client cannot take part either.
                if (conn == null || fire.predictionId == 0 || !NetProtocol.IsModdedConnection(conn))
                    return; // not fired for a modded client: full vanilla behaviour

                var profile = ProjectileProfiles.Get(projectileController);
                if (profile == null || profile.excluded) return;

                try
                {
                    // Only simulated profiles get a ClientOwnedProjectile, so owned stays null for
                    // other projectiles.
                    ClientOwnedProjectile owned = profile.simulated
                        ? ClientOwnedProjectile.Attach(projectileController, profile, conn, fire.predictionId)
                        : null;

                    // Fast-forward is skipped when the client decides impacts, skipped for
                    // vehicles, and skipped when disabled by config. Example: a simulated
                    // projectile with ClientDecides true is not moved. A non-simulated,
                    // non-vehicle projectile is moved.
                    if (!(owned && owned.ClientDecides) && !profile.vehicle && PluginConfig.ServerFastForward.Value)
                        ServerFastForward.Apply(projectileController, conn, fire.fastForwardTime);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Error setting up client projectile {profile.name}: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(ProjectileController), "OnCollisionEnter")]
        static class OnCollisionEnterPatch
        {
            /// <summary>
            /// Returning true runs the original OnCollisionEnter. Returning false suppresses it
            /// because the impact was handled or rejected here.
            /// </summary>
            static bool Prefix(ProjectileController __instance, Collision collision)
            {
                try
                {
                    // Projectiles that never impact on collision, or that leave collision events
                    // to the authority, keep the original behaviour.
                    if (__instance.doNotPerformImpactOnCollision || __instance.authorityHandlesCollisionEvents)
                        return true;

                    var impact = MakeImpactInfo(collision);

                    if (NetworkServer.active)
                    {
                        // On the host, a client-owned projectile is marked as collided, and
                        // OnHostImpact decides whether the original impact may still run.
                        if (ClientOwnedProjectile.TryFindForObject(__instance.gameObject, out var owned))
                        {
                            __instance.localCollisionHappened = true;
                            if (!owned.OnHostImpact(in impact)) return false;
                        }
                    }
                    else if (__instance.isPrediction && Sandbox.depth > 0)
                    {
                        // On a client, a prediction copy simulated inside a Sandbox (depth above
                        // 0) performs its own impact, and the original is suppressed.
                        __instance.localCollisionHappened = true;
                        __instance.PerformImpact(impact);
                        return false;
                    }
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
                // Any exception is logged and the original still runs.
                return true;
            }

            /// <summary>
            /// Uses the first contact's point and normal. With no contacts it falls back to the
            /// collider's position and a zero normal, or to Vector3.zero when the collider is gone.
            /// </summary>
            static ProjectileImpactInfo MakeImpactInfo(Collision collision)
            {
                var impact = new ProjectileImpactInfo { collider = collision.collider };
                if (collision.contactCount > 0)
                {
                    var contact = collision.GetContact(0);
                    impact.estimatedPointOfImpact = contact.point;
                    impact.estimatedImpactNormal = contact.normal;
                }
                else
                {
                    impact.estimatedPointOfImpact = collision.collider ? collision.collider.transform.position : Vector3.zero;
                    impact.estimatedImpactNormal = Vector3.zero;
                }
                return impact;
            }
        }

        [HarmonyPatch(typeof(ProjectileControllerTrigger), "OnTriggerEnter")]
        static class OnTriggerEnterPatch
        {
            /// <summary>
            /// Mirrors the collision prefix for trigger colliders, and also defers to the original
            /// when the trigger cannot cause impacts.
            /// </summary>
            static bool Prefix(ProjectileControllerTrigger __instance, Collider collider)
            {
                try
                {
                    if (!__instance.canImpactOnTrigger || __instance.doNotPerformImpactOnCollision ||
                        __instance.authorityHandlesCollisionEvents)
                        return true;

                    // The impact normal is estimated as the reverse of the body's velocity.
                    // Example: a velocity of (0,0,10) gives (0,0,-1). Without a body, the velocity
                    // is zero and normalizing it gives a zero normal.
                    var body = __instance.GetComponent<Rigidbody>();
                    var velocity = body ? body.velocity : Vector3.zero;

                    var impact = new ProjectileImpactInfo
                    {
                        collider = collider,
                        estimatedPointOfImpact = __instance.transform.position,
                        estimatedImpactNormal = -velocity.normalized,
                    };

                    // Unlike the collision path, this path does not set localCollisionHappened
                    // before calling OnHostImpact.
                    if (NetworkServer.active)
                    {
                        if (ClientOwnedProjectile.TryFindForObject(__instance.gameObject, out var owned) &&
                            !owned.OnHostImpact(in impact))
                            return false;
                    }
                    else if (__instance.isPrediction && Sandbox.depth > 0)
                    {
                        __instance.PerformImpact(impact);
                        return false;
                    }
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
                return true;
            }
        }

        // Prediction copies simulated on a client report their impacts to the host.
        [HarmonyPatch(typeof(ProjectileController), "PerformImpact")]
        static class PerformImpactPatch
        {
            /// <summary>
            /// Reports the impact only for prediction copies on a client inside a Sandbox. The
            /// prefix returns nothing, so the original PerformImpact always runs afterwards.
            /// </summary>
            static void Prefix(ProjectileController __instance, ProjectileImpactInfo impactInfo)
            {
                if (Sandbox.depth > 0 && !NetworkServer.active && __instance.isPrediction)
                {
                    try { PredictedProjectile.ReportImpact(__instance, in impactInfo); }
                    catch (Exception e) { Plugin.Log.LogError(e); }
                }
            }
        }

        [HarmonyPatch(typeof(ProjectileController), "Start")]
        static class StartPatch
        {
            static readonly MethodInfo hasAuthorityGetter = AccessTools.PropertyGetter(typeof(NetworkBehaviour), nameof(NetworkBehaviour.hasAuthority));
            static readonly MethodInfo ownedShim = AccessTools.Method(typeof(PredictedProjectile), nameof(PredictedProjectile.ActsAsOwnedHostCopy));

            // Every authority check in Start goes through PredictedProjectile.ActsAsOwnedHostCopy instead.
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                foreach (var instruction in instructions)
                {
                    // Both call and callvirt to the hasAuthority getter become a static call to
                    // the shim. The instance already on the stack becomes the shim's argument, and
                    // its result takes the place of the bool the getter returned.
                    if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                        instruction.operand is MethodInfo method && method == hasAuthorityGetter)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = ownedShim;
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Client-only. A prediction copy gets a PredictedProjectile when the host runs the
            /// mod. A host copy is first offered for pairing with a prediction. If it stays
            /// unpaired and is neither authority-owned nor owned by an effectively authoritative
            /// owner, its ghost gets an extrapolator when enabled.
            /// </summary>
            static void Postfix(ProjectileController __instance)
            {
                if (NetworkServer.active || !__instance) return;
                try
                {
                    if (__instance.isPrediction)
                    {
                        if (NetProtocol.HostHasMod) PredictedProjectile.Attach(__instance);
                    }
                    else if (!PredictedProjectile.TryPairHostCopy(__instance) &&
                             !__instance.hasAuthority &&
                             !(__instance.owner && Util.HasEffectiveAuthority(__instance.owner)))
                    {
                        if (PluginConfig.ExtrapolateOthers.Value && __instance.ghost)
                            RemoteGhostExtrapolator.Attach(__instance.ghost, __instance);
                    }
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
            }
        }

        [HarmonyPatch(typeof(ProjectileController), "OnDestroy")]
        static class OnDestroyPatch
        {
            static void Postfix(ProjectileController __instance)
            {
                // On clients, every destroyed controller is passed on so PredictedProjectile can
                // release any pairing with it.
                if (!NetworkServer.active) PredictedProjectile.OnHostCopyDestroyed(__instance);
            }
        }

        [HarmonyPatch]
        static class VanillaHandoffPatch
        {
            /// <summary>
            /// The target type is resolved through PredictionManagerAccess, which is why this patch
            /// uses TargetMethod and not a typed attribute.
            /// </summary>
            static MethodBase TargetMethod() =>
                AccessTools.Method(PredictionManagerAccess.PredictionManagerType, "OnAuthorityProjectileReceived");

            /// <summary>
            /// Runs only for an authority projectile whose nonzero prediction id is present in the
            /// manager's predictions map. Any other projectile falls through to the original.
            /// </summary>
            static bool Prefix(object __instance, ProjectileController authoritativeProjectile)
            {
                if (!authoritativeProjectile || !authoritativeProjectile.hasAuthority || authoritativeProjectile.predictionId == 0)
                    return true;
                var predictions = PredictionManagerAccess.GetPredictions(__instance);
                if (predictions == null || !predictions.TryGetValue(authoritativeProjectile.predictionId, out var predicted))
                    return true;

                PredictedProjectile.OnVanillaHandoff(authoritativeProjectile);
                // This uses Unity's null check, so a prediction entry whose object was destroyed
                // counts as gone.
                if (!predicted)
                {
                    // The prediction is already gone: finish initialization here instead of the vanilla handoff.
                    authoritativeProjectile.DispatchOnInitialized();
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch]
        static class ReleasePredictionIdPatch
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(PredictionManagerAccess.PredictionManagerType, "ReleasePredictionId");

            /// <summary>
            /// Runs after the manager releases the id, so any PredictedProjectile state keyed by
            /// that id can be dropped.
            /// </summary>
            static void Postfix(ushort predictionId) => PredictedProjectile.OnPredictionIdReleased(predictionId);
        }

        [HarmonyPatch(typeof(ProjectileGhostController), "FixedUpdate")]
        static class GhostFixedUpdatePatch
        {
            /// <summary>
            /// __runOriginal is false when an earlier prefix already skipped the original, and then
            /// it stays skipped. Drive returns true when it has positioned the ghost itself, which
            /// skips the original. On an exception the driver is destroyed and the original runs.
            /// </summary>
            static bool Prefix(ProjectileGhostController __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (__instance.TryGetComponent<PredictedGhostDriver>(out var driver) && driver.enabled)
                {
                    try { return !driver.Drive(); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError(e);
                        UnityEngine.Object.Destroy(driver);
                    }
                }
                return true;
            }

            /// <summary>
            /// Runs after the original update has placed the ghost, so the extrapolator offsets
            /// that position for this step. A failing extrapolator is destroyed, so the error is
            /// not logged again on every update.
            /// </summary>
            static void Postfix(ProjectileGhostController __instance, bool __runOriginal)
            {
                if (!__runOriginal || !__instance) return;
                if (__instance.TryGetComponent<RemoteGhostExtrapolator>(out var extrapolator))
                {
                    try { extrapolator.Apply(); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError(e);
                        UnityEngine.Object.Destroy(extrapolator);
                    }
                }
            }
        }
    }
}
