/*
 * Lets a client decide where its own projectiles' blast and overlap attacks hit, and has the
 * server apply those hits. On a client inside a Sandbox frame, blast hits are collected without
 * being applied, overlap hits are captured after processing, and both are sent to the server as
 * attack reports keyed by KeyFor. On the server, an attack running inside an EchoSuppression owned
 * scope takes its hits from the tracker instead of searching for them. Late reports are replayed
 * under a late scope. EchoSuppression keeps the scope stack, and its TransmitEffect patch fills
 * the effect origin from it.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    internal static class Detection
    {
        /// <summary>
        /// Hits the patched CollectHits returns instead of searching, on the server only. Each Fire
        /// prefix saves the previous value and the finalizer puts it back, so a nested Fire cannot
        /// leave its hits behind for the outer one.
        /// </summary>
        private static BlastAttack.HitPoint[] blastInjection;
        // Can only be consumed by the next Fire and never drains a tracker observation.
        private static BlastAttack.HitPoint[] forcedBlastInjection;

        /// <summary>
        /// Delegates bound to private game members, so the patches can call them directly.
        /// </summary>
        private static readonly Func<BlastAttack, BlastAttack.HitPoint[]> collectHits =
            AccessTools.MethodDelegate<Func<BlastAttack, BlastAttack.HitPoint[]>>(
                AccessTools.Method(typeof(BlastAttack), "CollectHits"));

        private static readonly Action<OverlapAttack, List<OverlapAttack.OverlapInfo>> processHits =
            AccessTools.MethodDelegate<Action<OverlapAttack, List<OverlapAttack.OverlapInfo>>>(
                AccessTools.Method(typeof(OverlapAttack), "ProcessHits"));
        private static readonly Action<OverlapAttack, GameObject> setLastHitObject =
            AccessTools.MethodDelegate<Action<OverlapAttack, GameObject>>(
                AccessTools.PropertySetter(typeof(OverlapAttack), "lastHitObject"));

        /// <summary>
        /// Null when no addIgnoredHitList(HealthComponent) method is found, in which case
        /// ApplyOverlapHits skips that step.
        /// </summary>
        private static readonly Action<OverlapAttack, HealthComponent> addIgnoredHitList = TryGetAddIgnored();

        private static Action<OverlapAttack, HealthComponent> TryGetAddIgnored()
        {
            MethodInfo m = AccessTools.Method(typeof(OverlapAttack), "addIgnoredHitList", new Type[] { typeof(HealthComponent) });
            return m != null ? AccessTools.MethodDelegate<Action<OverlapAttack, HealthComponent>>(m) : null;
        }

        /// <summary>
        /// Client and server both compute this key, so it is built only from the component's type
        /// name and object name, never from instance IDs or runtime hash codes. A null or destroyed
        /// component gives just the kind's byte value.
        /// </summary>
        public static int KeyFor(AttackKind kind, Component component)
        {
            if (!component) return (byte)kind;
            int id = component.GetInstanceID();
            if (!componentKeyCache.TryGetValue(id, out int componentPart))
            {
                // Bounds the cache: once it holds more than 4096 entries it is emptied and refills
                // on demand.
                if (componentKeyCache.Count > 4096) componentKeyCache.Clear();
                componentPart = Fnv1a(component.GetType().FullName + "/" + component.gameObject.name);
                componentKeyCache[id] = componentPart;
            }

            // For example a component part of 10 and a kind value of 2 give 10 * 31 + 2 = 312;
            // overflow wraps instead of throwing.
            return unchecked(componentPart * 31 + (byte)kind);
        }

        private static readonly Dictionary<int, int> componentKeyCache = new Dictionary<int, int>();

        // Stable across builds, runs, and platforms (the other hash, GetHashCode, is neither).
        private static int Fnv1a(string s)
        {
            // 32-bit FNV-1a offset basis and prime; each UTF-16 char is XORed in whole, not split
            // into bytes.
            uint h = 2166136261;
            foreach (char c in s) unchecked { h = (h ^ c) * 16777619; }
            return unchecked((int)h);
        }

        /// <summary>
        /// True only inside a Sandbox frame, on a client that is not the server, when the host
        /// allows client impacts and the frame has a controller with a nonzero predictionId. The
        /// frame is written out even when the result is false.
        /// </summary>
        private static bool TryGetClientFrame(out Sandbox.Frame frame)
        {
            frame = Sandbox.Current;
            return Sandbox.depth > 0 && !NetworkServer.active
                && NetProtocol.HostAllowsClientImpacts
                && frame.controller && frame.controller.predictionId != 0;
        }

        #region blast
        [HarmonyPatch(typeof(BlastAttack), nameof(BlastAttack.Fire))]
        private static class BlastFirePatch
        {
            private static bool Prefix(BlastAttack __instance, ref BlastAttack.Result __result, out BlastAttack.HitPoint[] __state)
            {
                // Fire can also be reached recursively, so the outer value is kept here.
                __state = blastInjection; // restored in the finalizer (Fire can throw)
                if (NetworkServer.active)
                {
                    // Cleared first so that, without a forced or tracked source, CollectHits runs
                    // its normal search.
                    blastInjection = null;
                    if (forcedBlastInjection != null)
                    {
                        blastInjection = forcedBlastInjection;
                        // Cleared once taken, so any Fire nested inside this one finds no forced
                        // hits.
                        forcedBlastInjection = null;
                        return true;
                    }
                    if (EchoSuppression.TryGetCurrentAttack(out EchoSuppression.OwnedFrame frame))
                    {
                        // If the tracker returns null, CollectHits falls back to its own search.
                        blastInjection = frame.tracker.TakeBlastHits(__instance, KeyFor(AttackKind.Blast, frame.component));
                    }
                    return true;
                }

                // Outside a Sandbox frame the client fires normally.
                if (Sandbox.depth == 0) return true;

                BlastAttack.HitPoint[] hits;
                try
                {
                    // Only collects hits; skipping the original Fire below keeps the client from
                    // dealing damage itself.
                    hits = collectHits(__instance) ?? Array.Empty<BlastAttack.HitPoint>();
                }
                catch (Exception e)
                {
                    // Do NOT fall back to a server fire: that would be a second, divergent blast.
                    Plugin.Log.LogDebug("[detection] blast hit collection failed: " + e.Message);
                    hits = Array.Empty<BlastAttack.HitPoint>();
                }

                ReportBlast(__instance, hits);
                PlayBlastHitEffects(__instance, hits);

                __result = new BlastAttack.Result { hitCount = hits.Length, hitPoints = hits };
                // Returning false skips the original Fire; the caller gets a result built from the
                // collected hits.
                return false;
            }

            private static void Finalizer(BlastAttack.HitPoint[] __state) => blastInjection = __state;
        }

        [HarmonyPatch(typeof(BlastAttack), "CollectHits")]
        private static class CollectHitsPatch
        {
            private static bool Prefix(ref BlastAttack.HitPoint[] __result)
            {
                // The server check keeps a stale value from ever replacing the client's own hit
                // search.
                if (blastInjection != null && NetworkServer.active) { __result = blastInjection; return false; }
                return true;
            }
        }
        #endregion

        #region overlap
        [HarmonyPatch(typeof(OverlapAttack), nameof(OverlapAttack.Fire))]
        private static class OverlapFirePatch
        {
            /// <summary>
            /// On the server inside an owned attack, the original Fire is always skipped, even when
            /// the tracker has no hits, so the result is then false.
            /// </summary>
            private static bool Prefix(OverlapAttack __instance, List<HurtBox> hitResults, ref bool __result)
            {
                if (!NetworkServer.active
                    || !EchoSuppression.TryGetCurrentAttack(out EchoSuppression.OwnedFrame frame))
                    return true;

                List<OverlapAttack.OverlapInfo> hits = frame.tracker.TakeOverlapHits(__instance, KeyFor(AttackKind.Overlap, frame.component));
                __result = ApplyOverlapHits(__instance, hits, hitResults);
                return false;
            }
        }

        /// <summary>
        /// Shared by the server-side Fire patch and late delivery. Each hit marks the target as
        /// last hit and adds it to the ignore list, so the attack will not hit it again, before
        /// ProcessHits applies the whole list at once. Returns false without touching the attack
        /// for a null or empty list.
        /// </summary>
        public static bool ApplyOverlapHits(OverlapAttack attack, List<OverlapAttack.OverlapInfo> hits, List<HurtBox> hitResults)
        {
            if (hits == null || hits.Count == 0) return false;

            foreach (OverlapAttack.OverlapInfo info in hits)
            {
                HealthComponent health = info.hurtBox.healthComponent;
                setLastHitObject(attack, health.gameObject);
                addIgnoredHitList?.Invoke(attack, health);
                hitResults?.Add(info.hurtBox);
            }

            processHits(attack, hits);
            return true;
        }

        [HarmonyPatch(typeof(OverlapAttack), "ProcessHits")]
        private static class ProcessHitsCapture
        {
            /// <summary>
            /// Runs after ProcessHits; when the server itself calls processHits from
            /// ApplyOverlapHits, TryGetClientFrame is false, so nothing is reported back.
            /// </summary>
            private static void Postfix(List<OverlapAttack.OverlapInfo> hitList)
            {
                if (hitList == null || hitList.Count == 0 || !TryGetClientFrame(out Sandbox.Frame frame)) return;
                AttackReportMessage m = new AttackReportMessage
                {
                    predictionId = frame.controller.predictionId, age = frame.Age, shot = frame.shot,
                    kind = AttackKind.Overlap, key = KeyFor(AttackKind.Overlap, frame.component)
                };
                foreach (OverlapAttack.OverlapInfo info in hitList)
                {
                    if (!info.hurtBox) continue;
                    // Positions are stored in the hurt box's local space via
                    // InverseTransformPoint; the overlap push direction goes in the direction
                    // field.
                    m.hits.Add(new HitRecord
                    {
                        hurtBox = HurtBoxReference.FromHurtBox(info.hurtBox),
                        localPosition = info.hurtBox.transform.InverseTransformPoint(info.hitPosition),
                        direction = info.pushDirection,
                        hitOrigin = info.hitOrigin
                    });
                }
                // Nothing is sent when every hurt box was already destroyed.
                if (m.hits.Count > 0) NetProtocol.SendAttackReport(m);
            }
        }
        #endregion
        #region report and local impact

        /// <summary>
        /// Same report shape as the overlap capture, but the hit normal fills direction and the
        /// squared distance is also recorded. Hurt boxes without a health component are left out.
        /// </summary>
        private static void ReportBlast(BlastAttack blast, BlastAttack.HitPoint[] hits)
        {
            if (!TryGetClientFrame(out Sandbox.Frame frame)) return;
            AttackReportMessage m = new AttackReportMessage
            {
                predictionId = frame.controller.predictionId, age = frame.Age, shot = frame.shot,
                kind = AttackKind.Blast, key = KeyFor(AttackKind.Blast, frame.component)
            };
            foreach (BlastAttack.HitPoint h in hits)
            {
                if (!h.hurtBox || !h.hurtBox.healthComponent) continue;
                m.hits.Add(new HitRecord
                {
                    hurtBox = HurtBoxReference.FromHurtBox(h.hurtBox),
                    localPosition = h.hurtBox.transform.InverseTransformPoint(h.hitPosition),
                    direction = h.hitNormal, hitOrigin = h.hitOrigin, distanceSqr = h.distanceSqr
                });
            }
            if (m.hits.Count > 0) NetProtocol.SendAttackReport(m);
        }

        private static void PlayBlastHitEffects(BlastAttack blast, BlastAttack.HitPoint[] hits)
        {
            // Blasts with no impact effect produce no local feedback.
            if (blast.impactEffect == EffectIndex.Invalid) return;
            foreach (BlastAttack.HitPoint h in hits)
            {
                if (!h.hurtBox || !h.hurtBox.healthComponent) continue;
                // The effect faces back from the hit point toward the blast centre; the false
                // argument spawns it locally without transmitting it.
                Vector3 direction = h.hitPosition - blast.position;
                EffectManager.SpawnEffect(blast.impactEffect,
                    new EffectData { origin = h.hitPosition, rotation = Util.QuaternionSafeLookRotation(-direction) }, false);
            }
        }

        #endregion

        #region late delivery

        /// <summary>
        /// The forced hits are picked up by the first Fire prefix. Under the late scope,
        /// TryGetCurrentAttack fails, so no tracker is consulted, while the owner's connection
        /// becomes the excluded effect origin. Both the scope and the forced hits are cleared even
        /// if Fire throws.
        /// </summary>
        public static void ApplyLateBlast(NetworkConnection owner, BlastAttack blast, BlastAttack.HitPoint[] hits)
        {
            forcedBlastInjection = hits;
            EchoSuppression.EnterLateScope(owner);
            try { blast.Fire(); }
            finally
            {
                EchoSuppression.ExitOwnedScope();
                forcedBlastInjection = null;
            }
        }

        public static void ApplyLateOverlap(NetworkConnection owner, OverlapAttack attack, List<OverlapAttack.OverlapInfo> hits)
        {
            EchoSuppression.EnterLateScope(owner);
            // A null result list is passed because no caller here reads the hurt boxes back.
            try { ApplyOverlapHits(attack, hits, null); }
            finally { EchoSuppression.ExitOwnedScope(); }
        }

        #endregion // late delivery
    }

    /// <summary>
    /// Keeps a stack of scopes for attacks the server is running on a client's behalf. Tracker
    /// frames supply the hits to apply and late frames carry only the owning connection. Every
    /// Enter call that pushes must be matched by ExitOwnedScope.
    /// </summary>
    internal static class EchoSuppression
    {
        public struct OwnedFrame
        {
            public ClientOwnedProjectile tracker;
            public Component component;
            public NetworkConnection lateOwner;
        }
        private static readonly Stack<OwnedFrame> ownedScopes = new Stack<OwnedFrame>();

        /// <summary>
        /// While nonzero, TryGetCurrentAttack and CurrentExcludedConnection both report nothing,
        /// whatever the stack holds.
        /// </summary>
        public static int damageDepth;

        public static bool TryGetCurrent(out OwnedFrame frame)
        {
            if (ownedScopes.Count > 0)
            {
                frame = ownedScopes.Peek();
                // Only the top frame counts: late frames and frames whose tracker is gone or no
                // longer ClientDecides give false.
                return frame.lateOwner == null && frame.tracker && frame.tracker.ClientDecides;
            }
            frame = default;
            return false;
        }

        public static bool TryGetCurrentAttack(out OwnedFrame frame)
        {
            frame = default;
            return damageDepth == 0 && TryGetCurrent(out frame);
        }

        public static NetworkConnection CurrentExcludedConnection
        {
            get
            {
                // A late frame yields its stored owner; a tracker frame yields the tracker's Owner
                // only while the client still decides.
                if (damageDepth != 0 || ownedScopes.Count == 0) return null;
                OwnedFrame frame = ownedScopes.Peek();
                if (frame.lateOwner != null) return frame.lateOwner;
                if (!frame.tracker || !frame.tracker.ClientDecides) return null;
                return frame.tracker.Owner;
            }
        }

        /// <summary>
        /// Pushes only on success, so the caller should call ExitOwnedScope only when this returns
        /// true.
        /// </summary>
        public static bool TryEnterOwnedScope(Component component)
        {
            if (!ClientOwnedProjectile.TryFindForObject(component.gameObject, out ClientOwnedProjectile tracker) || !tracker.ClientDecides)
                return false;
            ownedScopes.Push(new OwnedFrame { tracker = tracker, component = component });
            return true;
        }

        /// <summary>
        /// Unlike TryEnterOwnedScope, pushes without checking the tracker; TryGetCurrent still
        /// filters it when read.
        /// </summary>
        public static void EnterOwnedScope(ClientOwnedProjectile tracker, Component component)
            => ownedScopes.Push(new OwnedFrame { tracker = tracker, component = component });

        public static void EnterLateScope(NetworkConnection owner)
            => ownedScopes.Push(new OwnedFrame { lateOwner = owner });

        public static void ExitOwnedScope()
        {
            // Popping an empty stack is a no-op rather than an exception.
            if (ownedScopes.Count > 0) ownedScopes.Pop();
        }

        public static void Reset()
        {
            ownedScopes.Clear();
            damageDepth = 0;
        }

        #region impact effects
        [HarmonyPatch(typeof(EffectManager), "TransmitEffect")]
        private static class TransmitEffectPatch
        {
            private static void Prefix(ref NetworkConnection netOrigin)
            {
                // Only an effect sent by the server with no origin given is changed; it takes the
                // current scope's connection, which stays null outside any scope.
                if (netOrigin == null && NetworkServer.active) netOrigin = CurrentExcludedConnection;
            }
        }
        #endregion
    }
}
