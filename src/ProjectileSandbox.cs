/*
 * Runs client-side copies of predicted projectiles inside local sandbox scopes, and blocks the
 * real effects that those copies would otherwise cause. Harmony patches on projectile component
 * methods do the work. When a predicted projectile is fired, FireProjectileClientGate sets
 * pendingPrediction. The next Awake on an unmarked object then marks its whole hierarchy under one
 * shot id. After that, each patched Unity message on a marked object raises depth and sets
 * Current, and the transpiler makes NetworkServer.active and isServer reads also return true while
 * depth is above zero. SandboxGates drops network sends, damage, spawns and warnings, and keeps
 * effects and sounds local. Exceptions inside a scope are swallowed and counted; the third one for
 * a prefab disables it for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RoR2.Audio;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ClientPredictedProjectiles
{
    internal static class Sandbox
    {
        /// <summary>
        /// Master switch for new sandboxes. ShouldSandbox returns false while it is off, but
        /// ScopePrefix does not check it, so objects marked earlier still open scopes.
        /// </summary>
        public static bool Enabled { get; private set; }

        /// <summary>
        /// Stands in for NetworkServer.active in rewritten IL. It is true on a real server or
        /// whenever a sandbox scope is open, so server-only branches run in the local copy.
        /// </summary>
        public static bool ServerActive => NetworkServer.active || depth > 0;

        public static bool IsServer(NetworkBehaviour behaviour) => behaviour.isServer || depth > 0;

        public static void SetEnabled(bool enabled)
        {
            Enabled = enabled;

            // Turning off also drops a pending prediction, so a fire already in progress will not
            // mark its object.
            if (!enabled)
            {
                pendingPrediction = false;
            }
        }

        public static void ResetSession()
        {
            // Only the switch, the disabled prefabs and the failure counts are reset; marked
            // objects and the shot counter are kept.
            SetEnabled(false);

            disabledPrefabs.Clear();
            failureCounts.Clear();
        }

        public static bool IsPrefabDisabled(int catalogIndex) => disabledPrefabs.Contains(catalogIndex);

        public static bool ShouldSandbox(GameObject prefab)
        {
            // A null prefab or a disabled switch ends the check before any catalog lookups.
            if (!Enabled || !prefab)
            {
                return false;
            }

            int index = ProjectileCatalog.GetProjectileIndex(prefab);
            ProjectileProfile profile = ProjectileProfiles.Get(index);
            ProjectileController controller = ProjectileCatalog.GetProjectilePrefabProjectileControllerComponent(index);

            // Simulation needs all of these: a profile with simulated set, no session disable from
            // repeated failures, and a prefab controller that allows prediction.
            return profile != null
                && profile.simulated
                && !disabledPrefabs.Contains(index)
                && controller
                && controller.allowPrediction;
        }

        public static bool IsSandboxed(GameObject obj)
        {
            // The lookup works for any object in a marked hierarchy, because Mark registers every
            // child object's instance ID and not only the root's.
            return obj && marked.ContainsKey(obj.GetInstanceID());
        }

        public static uint GetShot(GameObject obj)
        {
            // Returns 0 for null or unmarked objects; Mark never hands out 0, so 0 means no
            // sandbox.
            return obj && marked.TryGetValue(obj.GetInstanceID(), out MarkInfo mark) ? mark.shot : 0;
        }

        private static MarkInfo Mark(Component component)
        {
            // Marks from the root down, so a component on any child shares the root projectile's
            // controller and spawn time.
            GameObject root = component.transform.root.gameObject;
            ProjectileController controller = root.GetComponent<ProjectileController>();

            // catalogIndex is -1 when the root has no ProjectileController. The shot id is
            // pre-incremented, and on wrap from uint.MaxValue to 0 it is incremented again to 1,
            // so 0 stays reserved for GetShot.
            MarkInfo mark = new MarkInfo
            {
                catalogIndex = controller ? controller.catalogIndex : -1,
                controller = controller,
                spawnTime = Time.fixedTime,
                shot = ++nextShot != 0 ? nextShot : ++nextShot
            };

            // An existing marker is reused, so ids from a repeated Mark accumulate in one list
            // that its OnDestroy queues for removal.
            SandboxMarker marker = root.GetComponent<SandboxMarker>();

            if (!marker)
            {
                marker = root.AddComponent<SandboxMarker>();
            }

            // Passing true includes inactive children, so objects activated later are already
            // mapped. Every GameObject has exactly one Transform, so each object is registered
            // once.
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                int id = transform.gameObject.GetInstanceID();

                marked[id] = mark;
                marker.ids.Add(id);
            }

            return mark;
        }

        internal static void QueueUnmark(List<int> ids)
        {
            // Removal is deferred. Until FlushUnmarks runs, destroyed objects keep their entries,
            // so OnDestroy scopes on the same hierarchy still find their mark.
            pendingUnmark.AddRange(ids);
        }

        internal static void FlushUnmarks()
        {
            if (pendingUnmark.Count == 0)
            {
                return;
            }

            foreach (int id in pendingUnmark)
            {
                marked.Remove(id);
            }

            pendingUnmark.Clear();
        }

        public static void NoteBlocked(string what)
        {
            if (PluginConfig.VerboseLogging.Value)
            {
                Plugin.Log.LogDebug("[sandbox] blocked " + what);
            }
        }

        /// <summary>
        /// The prefix on every patched Unity message. __state starts with both flags false, so the
        /// finalizer does nothing unless a scope is actually entered here.
        /// </summary>
        private static void ScopePrefix(object __instance, MethodBase __originalMethod, out ScopeState __state)
        {
            __state = default;

            Component component = __instance as Component;

            if (!component)
            {
                return;
            }

            // On a host there is no sandbox. The only work is entering an EchoSuppression owned
            // scope for this component and recording whether that succeeded.
            if (NetworkServer.active)
            {
                __state.server = EchoSuppression.TryEnterOwnedScope(component);

                return;
            }

            // The lookup uses the component's own GameObject and not the root; Mark registered
            // every object in the hierarchy, so children match as well.
            int id = component.gameObject.GetInstanceID();

            if (!marked.TryGetValue(id, out MarkInfo mark))
            {
                // Unmarked objects are only picked up in the Awake of a prediction being spawned right now.
                if (!pendingPrediction || __originalMethod.Name != "Awake")
                {
                    return;
                }

                mark = Mark(component);
            }

            // For a disabled prefab no scope opens, so the method runs with real client server
            // checks, and the gates do not block.
            if (disabledPrefabs.Contains(mark.catalogIndex))
            {
                return;
            }

            // Scopes can nest, for example when one component's Awake triggers another's OnEnable.
            // depth counts the open ones, and the outer frame is saved so the finalizer can
            // restore it.
            ++depth;
            __state.client = true;
            __state.previous = Current;

            Current = new Frame
            {
                controller = mark.controller,
                component = component,
                spawnTime = mark.spawnTime,
                catalogIndex = mark.catalogIndex,
                shot = mark.shot
            };
        }

        /// <summary>
        /// Runs with priority Last, even when the method throws. If no client scope was entered,
        /// the exception is returned unchanged and Harmony rethrows it.
        /// </summary>
        private static Exception ScopeFinalizer(object __instance, MethodBase __originalMethod, Exception __exception, ScopeState __state)
        {
            if (__state.server)
            {
                EchoSuppression.ExitOwnedScope();
            }

            if (!__state.client)
            {
                return __exception;
            }

            // The index is read before Current is restored, because after restoring it Current
            // describes the outer frame.
            int catalogIndex = Current.catalogIndex;

            Current = __state.previous;
            --depth;

            if (__exception == null)
            {
                return null;
            }

            // A broken method must not take its entity's whole update with it, and the prefab
            // should not fail the same way shot after shot.
            RecordFailure(catalogIndex, __originalMethod, __exception);

            return null;
        }

        /// <summary>
        /// Counts failures per catalog index, including -1 for roots without a controller. For
        /// example, the first failure logs a warning and the second logs only when verbose. The
        /// third adds the prefab to disabledPrefabs, logs, and sends SandboxDisabled. From then on
        /// ScopePrefix opens no scopes for that prefab.
        /// </summary>
        private static void RecordFailure(int catalogIndex, MethodBase method, Exception exception)
        {
            failureCounts.TryGetValue(catalogIndex, out int count);

            failureCounts[catalogIndex] = ++count;

            // Falls back to the numeric index when no profile exists.
            string name = ProjectileProfiles.Get(catalogIndex)?.name ?? catalogIndex.ToString();

            if (count == 1 || PluginConfig.VerboseLogging.Value)
            {
                Plugin.Log.LogWarning($"[sandbox] {name}: {method.DeclaringType?.Name}.{method.Name} threw while simulated locally: {exception}");
            }

            // The equality test fires once, at exactly three failures. Add returning false skips
            // the message if the prefab is already disabled.
            if (count == FailuresBeforeDisable && disabledPrefabs.Add(catalogIndex))
            {
                Plugin.Log.LogWarning("[sandbox] " + name + " keeps failing when simulated locally; using plain prediction for it for the rest of this session.");

                NetProtocol.SendSandboxDisabled(catalogIndex);
            }
        }

        /// <summary>
        /// Rewrites every call or callvirt to either getter as a plain call to the matching shim.
        /// Each instruction object is changed in place and passed on, so labels and other
        /// instructions stay as they were.
        /// </summary>
        private static IEnumerable<CodeInstruction> ServerCheckTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodInfo callee)
                {
                    if (callee == networkServerActiveGetter)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = serverActiveShim;
                    }
                    else if (callee == isServerGetter)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = isServerShim;
                    }
                }

                yield return instruction;
            }
        }

        // Only method bodies that read NetworkServer.active or isServer need the transpiler.
        private static bool UsesServerChecks(MethodBase method)
        {
            // Scans raw IL bytes instead of decoding instructions, so a byte inside an operand
            // that matches call or callvirt is tried too. If that token does not resolve to either
            // getter, scanning just continues.
            byte[] code;

            try
            {
                code = method.GetMethodBody()?.GetILAsByteArray();
            }
            catch
            {
                return false; // Methods with no readable body still get the other patches.
            }

            if (code == null)
            {
                return false;
            }

            // The declaring type's generic arguments are passed so tokens that use its type
            // parameters can resolve. Install skips methods that contain generic parameters, so no
            // method arguments are needed.
            Type[] genericArgs = method.DeclaringType != null && method.DeclaringType.IsGenericType
                ? method.DeclaringType.GetGenericArguments()
                : null;

            // The bound leaves room for the four token bytes. With a length of 10, the last i is
            // 5, and it reads bytes 6 to 9.
            for (int i = 0; i + 4 < code.Length; ++i)
            {
                if (code[i] != OpCodes.Call.Value && code[i] != OpCodes.Callvirt.Value)
                {
                    continue;
                }

                int token = BitConverter.ToInt32(code, i + 1);
                // Shift binds tighter than and, so this is the top byte of the token; the mask
                // drops sign extension when the high bit is set.
                int table = token >> 24 & 0xff;

                if (table != 0x06 && table != 0x0a) // MethodDef / MemberRef
                {
                    continue;
                }

                try
                {
                    MethodBase callee = method.Module.ResolveMethod(token, genericArgs, null);

                    if (callee == networkServerActiveGetter || callee == isServerGetter)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Unresolvable tokens are not our method call; keep looking.
                }
            }

            return false;
        }

        // Projectile component types and their bases, leaving out any type that also lives on
        // character bodies or masters, so inherited methods are patched once.
        public static void Install(HashSet<Type> prefabComponentTypes)
        {
            // Timed only for the summary log line below.
            DateTime started = DateTime.UtcNow;
            HashSet<Type> exclude = CollectCharacterComponentTypes();
            HashSet<Type> targets = new HashSet<Type>();

            foreach (Type component in prefabComponentTypes)
            {
                // Walks each component type up its base chain, stopping at the first engine base
                // class; excluded and unpatchable types are skipped but the walk continues above
                // them.
                for (Type type = component; type != null && !IsUnityBase(type); type = type.BaseType)
                {
                    if (IsPatchableType(type) && !exclude.Contains(type))
                    {
                        targets.Add(type);
                    }
                }
            }

            // The prefix runs First and the finalizer Last, so the sandbox frame surrounds other
            // patches' prefixes and finalizers on the same method.
            var scopePrefix = new HarmonyMethod(AccessTools.Method(typeof(Sandbox), nameof(ScopePrefix))) { priority = Priority.First };
            var scopeFinalizer = new HarmonyMethod(AccessTools.Method(typeof(Sandbox), nameof(ScopeFinalizer))) { priority = Priority.Last };
            var serverChecks = new HarmonyMethod(AccessTools.Method(typeof(Sandbox), nameof(ServerCheckTranspiler)));
            int patched = 0;
            int skipped = 0;

            foreach (Type type in targets)
            {
                // DeclaredOnly means each inherited method is patched once, on the type that
                // declares it, even when several target types share that base.
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Abstract, open generic and bodiless methods have no IL to wrap or rewrite.
                    if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
                    {
                        continue;
                    }

                    // Only instance void methods named like Unity messages get the scope prefix
                    // and finalizer. Other methods are patched only when their IL reads a server
                    // check.
                    bool scope = !method.IsStatic && method.ReturnType == typeof(void) && unityMessages.Contains(method.Name);

                    if (!scope && !UsesServerChecks(method))
                    {
                        continue;
                    }

                    // A failed patch is counted and logged at debug level; the method stays
                    // unpatched and the loop goes on.
                    try
                    {
                        Plugin.Harmony.Patch(method, prefix: scope ? scopePrefix : null, transpiler: UsesServerChecks(method) ? serverChecks : null, finalizer: scope ? scopeFinalizer : null);
                        ++patched;
                    }
                    catch (Exception exception)
                    {
                        ++skipped;
                        Plugin.Log.LogDebug($"[sandbox] could not patch {type.FullName}.{method.Name}: {exception.Message}");
                    }
                }
            }

            Plugin.Log.LogInfo($"[sandbox] prepared {targets.Count} projectile component types ({patched} methods, {skipped} skipped) in {(DateTime.UtcNow - started).TotalSeconds:0.00}s");
        }

        private static bool IsUnityBase(Type type)
        {
            // Every walk stops at these types, so engine base class methods are never collected or
            // patched.
            return type == typeof(MonoBehaviour) || type == typeof(NetworkBehaviour) || type == typeof(Behaviour)
                || type == typeof(Component) || type == typeof(Object) || type == typeof(object);
        }

        private static bool IsPatchableType(Type type)
        {
            // Rejects open generic types and every type from this plugin's own assembly, which
            // includes SandboxMarker.
            if (type.IsGenericTypeDefinition || type.ContainsGenericParameters || type.Assembly == typeof(Sandbox).Assembly)
            {
                return false;
            }

            // Engine classes call these messages on every live component of everything; patching
            // them is pure overhead.
            string ns = type.Namespace ?? "";

            if (ns.StartsWith("UnityEngine", StringComparison.Ordinal) || ns.StartsWith("Unity.", StringComparison.Ordinal) || ns.StartsWith("TMPro", StringComparison.Ordinal))
            {
                return false;
            }

            if (ns.Length == 0 && type.Name.StartsWith("Ak", StringComparison.Ordinal))
            {
                return false; // Wwise wrappers.
            }

            // VehicleSeat is excluded by type.
            return type != typeof(VehicleSeat);
        }

        private static HashSet<Type> CollectCharacterComponentTypes()
        {
            // Gathers every component type, with its bases below the engine classes, found on body
            // prefabs and master prefabs, inactive children included.
            HashSet<Type> types = new HashSet<Type>();

            void add(GameObject obj)
            {
                if (!obj)
                {
                    return;
                }

                foreach (Component component in obj.GetComponentsInChildren<Component>(true))
                {
                    // A null component entry ends its walk at once, because its type is taken as
                    // null.
                    for (Type type = component ? component.GetType() : null; type != null && !IsUnityBase(type); type = type.BaseType)
                    {
                        types.Add(type);
                    }
                }
            }

            foreach (GameObject body in BodyCatalog.allBodyPrefabs)
            {
                add(body);
            }

            foreach (CharacterMaster master in MasterCatalog.allMasters)
            {
                add(master ? master.gameObject : null);
            }

            return types;
        }

        /// <summary>
        /// Harmony passes this from ScopePrefix to ScopeFinalizer for one call. client means a
        /// sandbox frame was pushed, server means an echo owned scope was entered, and previous is
        /// the frame to restore.
        /// </summary>
        internal struct ScopeState
        {
            public bool client;
            public bool server;
            public Frame previous;
        }

        /// <summary>
        /// The context that patched code can read through Sandbox.Current while a scope is open.
        /// </summary>
        public struct Frame
        {
            public ProjectileController controller;
            public Component component;
            public float spawnTime;
            public int catalogIndex;
            public uint shot;

            /// <summary>
            /// Age counts fixed time since marking. For example, spawnTime 10.0 at fixedTime 10.5
            /// gives 0.5.
            /// </summary>
            public float Age => Time.fixedTime - spawnTime;
        }

        /// <summary>
        /// One value per projectile hierarchy, copied into every id's entry in marked.
        /// </summary>
        private struct MarkInfo
        {
            public int catalogIndex;
            public ProjectileController controller;
            public float spawnTime;
            public uint shot;
        }

        /// <summary>
        /// Outside any scope Current holds this default, with catalogIndex -1 and no controller.
        /// </summary>
        public static Frame Current { get; private set; } = new Frame { catalogIndex = -1 };

        /// <summary>
        /// Number of open client scopes. It stays at 0 on a host, because ScopePrefix returns
        /// before incrementing there.
        /// </summary>
        public static int depth;

        /// <summary>
        /// True only from the FireProjectileClient prefix until InitializeProjectile starts or
        /// FireProjectileClient finishes; an unmarked object can be marked only during that window,
        /// and only on Awake.
        /// </summary>
        public static bool pendingPrediction;

        /// <summary>
        /// Lets NetworkSendGate pass sends even while a client scope is open.
        /// </summary>
        public static bool allowSend;

        /// <summary>
        /// Keyed by GameObject instance ID; entries leave only through FlushUnmarks.
        /// </summary>
        private static readonly Dictionary<int, MarkInfo> marked = new Dictionary<int, MarkInfo>();
        private static readonly List<int> pendingUnmark = new List<int>();
        /// <summary>
        /// Lasts for the session; only ResetSession clears it.
        /// </summary>
        private static readonly HashSet<int> disabledPrefabs = new HashSet<int>();
        private static readonly Dictionary<int, int> failureCounts = new Dictionary<int, int>();
        /// <summary>
        /// Ordinal, exact names; a method must also be an instance void method to get a scope.
        /// </summary>
        private static readonly HashSet<string> unityMessages = new HashSet<string>(StringComparer.Ordinal)
        {
            "Awake", "Start", "OnEnable", "OnDisable", "OnDestroy", "Update", "FixedUpdate", "LateUpdate",
            "OnCollisionEnter", "OnCollisionStay", "OnCollisionExit", "OnTriggerEnter", "OnTriggerStay", "OnTriggerExit"
        };

        /// <summary>
        /// Resolved getters are compared by reference with resolved callees, both in the byte scan
        /// and in the transpiler.
        /// </summary>
        private static readonly MethodInfo networkServerActiveGetter = AccessTools.PropertyGetter(typeof(NetworkServer), nameof(NetworkServer.active));
        private static readonly MethodInfo isServerGetter = AccessTools.PropertyGetter(typeof(NetworkBehaviour), nameof(NetworkBehaviour.isServer));
        private static readonly MethodInfo serverActiveShim = AccessTools.PropertyGetter(typeof(Sandbox), nameof(ServerActive));
        private static readonly MethodInfo isServerShim = AccessTools.Method(typeof(Sandbox), nameof(IsServer));

        /// <summary>
        /// Starts at 0, so the first shot is 1.
        /// </summary>
        private static uint nextShot;
        private const int FailuresBeforeDisable = 3;
    }

    // Queues the ids of a marked projectile for removal from the identity map when it is destroyed.
    internal sealed class SandboxMarker : MonoBehaviour
    {
        /// <summary>
        /// Filled by Sandbox.Mark with the instance ID of every object in this hierarchy.
        /// </summary>
        public readonly List<int> ids = new List<int>();

        private void OnDestroy()
        {
            Sandbox.QueueUnmark(ids);
        }
    }

    /// <summary>
    /// Harmony patches that stop a client's local copy from acting on the game or network. On a
    /// host they instead feed EchoSuppression.
    /// </summary>
    internal static class SandboxGates
    {
        /// <summary>
        /// True only inside a client sandbox scope; a host never blocks.
        /// </summary>
        private static bool Blocking => Sandbox.depth > 0 && !NetworkServer.active;

        [HarmonyPatch]
        private static class NetworkSendGate
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(NetworkConnection), nameof(NetworkConnection.SendWriter));
                yield return AccessTools.Method(typeof(NetworkConnection), nameof(NetworkConnection.SendBytes));
            }

            /// <summary>
            /// Skipping the original with a false result tells the caller that the send did not
            /// happen.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (Blocking && !Sandbox.allowSend)
                {
                    Sandbox.NoteBlocked("network send");
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch]
        private static class DamageGate
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Every overload named Fire is gated, as is every TakeDamageForce overload below.
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(BulletAttack)).Where(m => m.Name == "Fire"))
                {
                    yield return method;
                }

                yield return AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamage));

                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(HealthComponent)).Where(m => m.Name == "TakeDamageForce"))
                {
                    yield return method;
                }

                yield return AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.Heal));
                yield return AccessTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitAll));
                yield return AccessTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitEnemy));
                yield return AccessTools.Method(typeof(DotController), nameof(DotController.InflictDot), new[] { typeof(InflictDotInfo).MakeByRefType() });
                yield return AccessTools.Method(typeof(OrbManager), nameof(OrbManager.AddOrb));
            }

            /// <summary>
            /// On a host, this counts how deep the current call is inside damage code. On a client
            /// inside a scope, the original is skipped and any return value is left at its default.
            /// </summary>
            private static bool Prefix(MethodBase __originalMethod, out bool __state)
            {
                __state = false;

                // On a host, count how deep the current call is inside damage code.
                if (NetworkServer.active)
                {
                    ++EchoSuppression.damageDepth;
                    __state = true;

                    return true;
                }

                if (Sandbox.depth > 0)
                {
                    Sandbox.NoteBlocked(__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name);

                    return false;
                }

                return true;
            }

            /// <summary>
            /// Decrements only when the prefix incremented, so damageDepth stays balanced even if
            /// the target throws.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                if (__state)
                {
                    --EchoSuppression.damageDepth;
                }
            }
        }

        [HarmonyPatch]
        private static class SpawnGate
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Only the void Spawn overloads; SpawnWithClientAuthority returns bool and is
                // handled by the next gate.
                return AccessTools.GetDeclaredMethods(typeof(NetworkServer)).Where(m => m.Name == "Spawn" && m.ReturnType == typeof(void));
            }

            private static bool Prefix(GameObject obj)
            {
                if (Blocking)
                {
                    Sandbox.NoteBlocked("spawn of " + (obj ? obj.name : "null"));

                    if (obj)
                    {
                        // On the client the object is a plain GameObject, not a network spawn.
                        Object.Destroy(obj);
                    }

                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch]
        private static class SpawnWithAuthorityGate
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(NetworkServer)).Where(m => m.Name == "SpawnWithClientAuthority");
            }

            /// <summary>
            /// Like SpawnGate, but it also reports false to the caller.
            /// </summary>
            private static bool Prefix(GameObject obj, ref bool __result)
            {
                if (Blocking)
                {
                    Sandbox.NoteBlocked("spawn of " + (obj ? obj.name : "null"));

                    if (obj)
                    {
                        Object.Destroy(obj);
                    }

                    __result = false;

                    return false;
                }

                return true;
            }
        }

        // Child projectiles fired from inside a local simulation are dropped; otherwise this notes
        // whether the prediction about to be spawned should be simulated.
        [HarmonyPatch(typeof(ProjectileManager), "FireProjectileClient")]
        private static class FireProjectileClientGate
        {
            /// <summary>
            /// The outcome of ShouldSandbox is stored for the Awake calls of the prediction being
            /// spawned by this call.
            /// </summary>
            private static bool Prefix(FireProjectileInfo fireProjectileInfo)
            {
                if (Blocking)
                {
                    Sandbox.NoteBlocked("child projectile " + (fireProjectileInfo.projectilePrefab ? fireProjectileInfo.projectilePrefab.name : "null"));

                    return false;
                }

                Sandbox.pendingPrediction = Sandbox.ShouldSandbox(fireProjectileInfo.projectilePrefab);

                return true;
            }

            /// <summary>
            /// Clears the flag when the call ends, even if it threw or the prefix skipped it.
            /// </summary>
            private static void Finalizer()
            {
                Sandbox.pendingPrediction = false;
            }
        }

        [HarmonyPatch(typeof(ProjectileManager), "InitializeProjectile")]
        private static class InitializeProjectileGate
        {
            /// <summary>
            /// Closes the marking window before initialization runs, so only Awake calls made
            /// before this point can mark.
            /// </summary>
            private static void Prefix()
            {
                Sandbox.pendingPrediction = false;
            }
        }

        [HarmonyPatch(typeof(EffectManager), nameof(EffectManager.SpawnEffect), new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) })]
        private static class EffectGate
        {
            private static void Prefix(ref bool transmit)
            {
                if (Blocking)
                {
                    // The effect still spawns locally but is not transmitted.
                    transmit = false;
                }
            }
        }

        [HarmonyPatch(typeof(PointSoundManager), nameof(PointSoundManager.EmitSoundServer))]
        private static class SoundGate
        {
            private static readonly FieldInfo sharedMessageField = AccessTools.Field(typeof(PointSoundManager), "sharedMessage");
            private static readonly FieldInfo channelField = AccessTools.Field(typeof(PointSoundManager), "channel");

            /// <summary>
            /// A client's local copy plays its sound without sending it; the host skips the owner who already
            /// played it.
            /// </summary>
            private static bool Prefix(NetworkSoundEventIndex networkSoundEventIndex, Vector3 position)
            {
                if (Blocking)
                {
                    PointSoundManager.EmitSoundLocal(networkSoundEventIndex, position);

                    return false;
                }

                // An excluded connection exists only on a host inside an owned echo scope. Without
                // one, the original method runs.
                NetworkConnection excluded = NetworkServer.active ? EchoSuppression.CurrentExcludedConnection : null;

                if (excluded == null)
                {
                    return true;
                }

                // Does the broadcast by hand: it fills the message read from the private shared
                // field, looks up the private channel, and sends to each connection except the
                // excluded one.
                PointSoundManager.EmitSoundMessage message = (PointSoundManager.EmitSoundMessage)sharedMessageField.GetValue(null);
                message.soundIndex = networkSoundEventIndex;
                message.position = position;
                int channel = ((QosChannelIndex)channelField.GetValue(null)).intVal;

                foreach (NetworkConnection connection in NetworkServer.connections)
                {
                    // Null and not-ready connections are skipped as well as the excluded owner.
                    if (connection != null && connection.isReady && connection != excluded)
                    {
                        connection.SendByChannel(PointSoundManager.msgType, message, channel);
                    }
                }

                // The host still plays the sound itself.
                PointSoundManager.EmitSoundLocal(networkSoundEventIndex, position);

                return false;
            }
        }

        [HarmonyPatch]
        private static class WarningGate
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Debug), nameof(Debug.LogWarning), new[] { typeof(object) });
                yield return AccessTools.Method(typeof(Debug), nameof(Debug.LogWarning), new[] { typeof(object), typeof(Object) });
                yield return AccessTools.Method(typeof(Debug), nameof(Debug.LogWarningFormat), new[] { typeof(string), typeof(object[]) });
            }

            private static bool Prefix()
            {
                // Returning false skips the Unity warning log while a client scope is open.
                return !Blocking;
            }
        }
    }

    /// <summary>
    /// Values start at 1, so a zeroed field matches no named kind.
    /// </summary>
    internal enum AttackKind : byte
    {
        Blast = 1,
        Overlap = 2
    }

    internal struct HitRecord
    {
        public HurtBoxReference hurtBox;
        public Vector3 localPosition;
        public Vector3 direction;
        public Vector3 hitOrigin;
        public float distanceSqr;
    }
}
