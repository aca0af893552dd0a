/*
 * Host-side tracker attached to the host's copy of a projectile that a client predicted. Static
 * dictionaries find the tracker by a key built from connection and prediction id, and by the
 * instance id of any child object. While ClientDecides holds, FixedUpdate replays the owner's
 * queued impact reports once the host copy's age reaches each report's age, checks its distance,
 * and teleports the copy before PerformImpact. Blast and overlap hits come from matching attack
 * reports, either at once or later through recentAttacks. Failed checks call Desync, which hands
 * the projectile to the host's own simulation for good.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    /// <summary>
    /// Tracks the host's copy of a projectile a client predicted. While the owner simulates it and stays
    /// in sync, the owner's reported impacts and hits decide its fate; otherwise the host's own
    /// simulation does.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    sealed class ClientOwnedProjectile : MonoBehaviour
    {
        /// <summary>
        /// A shared budget for impact and attack reports together; reportCount counts both, and the
        /// 513th report triggers Desync.
        /// </summary>
        const int MaxReportsPerProjectile = 512;

        ushort predictionId;
        /// <summary>
        /// Built by MakeKey from Owner and predictionId, and used as the key in byPrediction and
        /// finished.
        /// </summary>
        long key;
        /// <summary>
        /// The instance ids registered in byObject by this tracker, so OnDestroy removes exactly
        /// those entries.
        /// </summary>
        readonly List<int> objectIds = new List<int>();
        ProjectileProfile profile;
        ProjectileController controller;
        Rigidbody rb;
        float spawnTime;
        int reportCount;
        /// <summary>
        /// Starts true and is set false only by Desync; nothing sets it back, so a host takeover is
        /// permanent.
        /// </summary>
        bool inSync = true;
        /// <summary>
        /// Set only by ConfirmOwnerSimulating, and only before decisionMade is set.
        /// </summary>
        bool ownerConfirmed;
        /// <summary>
        /// Stays 0 until the owner confirms; impact and attack reports are accepted only when their
        /// shot equals this value.
        /// </summary>
        uint shot;
        /// <summary>
        /// Set at the end of Attach, which freezes ownerConfirmed for the rest of the tracker's
        /// life.
        /// </summary>
        bool decisionMade;

        // impacts awaiting their moment, ordered by the owner's age at the time
        readonly List<ImpactReportMessage> pendingImpacts = new List<ImpactReportMessage>();
        /// <summary>
        /// Attack reports that have not yet matched a host attack, kept sorted by age.
        /// </summary>
        readonly List<AttackReportMessage> pendingAttacks = new List<AttackReportMessage>();

        // attacks the host already detected by itself, by the owner's age
        readonly List<RecentAttack> recentAttacks = new List<RecentAttack>();

        /// <summary>
        /// A struct, so a code path that changes one must write the copy back into the list, as
        /// ApplyToRecentAttack does.
        /// </summary>
        struct RecentAttack
        {
            public AttackKind kind;
            public int key;
            public float age;
            /// <summary>
            /// Holds the BlastAttack or OverlapAttack instance; ApplyLate picks its path by this
            /// runtime type.
            /// </summary>
            public object attack;
            public bool filled;     // hits already rebuilt from a report
            /// <summary>
            /// The attack's center and range when it ran, kept so that late hits get the same reach
            /// check.
            /// </summary>
            public Vector3 center;
            public float range;
        }

        /// <summary>
        /// A newer tracker with the same key overwrites the older entry, which is why OnDestroy
        /// checks identity before removing.
        /// </summary>
        static readonly Dictionary<long, ClientOwnedProjectile> byPrediction = new Dictionary<long, ClientOwnedProjectile>();
        /// <summary>
        /// Maps every child object of the projectile, inactive ones included, to its tracker.
        /// </summary>
        static readonly Dictionary<int, ClientOwnedProjectile> byObject = new Dictionary<int, ClientOwnedProjectile>();

        // projectiles on the host already released but whose hits are still arriving from the owner
        static readonly Dictionary<long, ClientOwnedProjectile> finished = new Dictionary<long, ClientOwnedProjectile>();
        /// <summary>
        /// The fixedTime at OnDestroy; entries in finished expire RecentAttackMemory seconds after
        /// it.
        /// </summary>
        float destroyedAt;

        /// <summary>
        /// In seconds: how long pending and recent attacks are kept, and how long a finished
        /// tracker accepts late reports.
        /// </summary>
        const float RecentAttackMemory = 1f;

        // connection of the client that fired the shot
        public NetworkConnection Owner { get; private set; }

        // lifetime age of the shot, on the same clock the owner stamps its reports with
        public float Age => Time.fixedTime - spawnTime;
        static float Tick => Time.fixedDeltaTime;

        /// <summary>
        /// Registration comes before DeliverEarlyReports, so reports routed by key can reach this
        /// tracker. decisionMade is set only afterwards, so a ConfirmOwnerSimulating call made
        /// during that delivery still counts, while any call after Attach returns is ignored.
        /// </summary>
        public static ClientOwnedProjectile Attach(ProjectileController controller, ProjectileProfile profile,
            NetworkConnection owner, ushort predictionId)
        {
            ClientOwnedProjectile tracker = controller.gameObject.AddComponent<ClientOwnedProjectile>();
            tracker.controller = controller;
            tracker.profile = profile;
            tracker.Owner = owner;
            tracker.predictionId = predictionId;
            tracker.rb = controller.GetComponent<Rigidbody>();
            tracker.spawnTime = Time.fixedTime;
            tracker.key = MakeKey(owner, predictionId);

            byPrediction[tracker.key] = tracker;
            // GetComponentsInChildren includes the root and, with true, inactive children.
            foreach (Transform child in controller.GetComponentsInChildren<Transform>(true))
            {
                int id = child.gameObject.GetInstanceID();
                byObject[id] = tracker;
                tracker.objectIds.Add(id);
            }

            finished.Remove(tracker.key);   // the owner reused the prediction id before the old shot finished

            // reports may already be waiting for a shot the host simulated later than this copy appeared
            NetProtocol.DeliverEarlyReports(tracker, owner, predictionId);
            tracker.decisionMade = true;

            if (!tracker.ownerConfirmed && PluginConfig.VerboseLogging.Value)
            {
                Plugin.Log.LogDebug($"[{profile.name}#{predictionId}] owner did not confirm simulating this shot; host decides its hits");
            }
            return tracker;
        }

        public static bool TryGet(NetworkConnection conn, ushort predictionId, out ClientOwnedProjectile tracker)
        {
            // The && on a Unity object is false for a destroyed component still left in the
            // dictionary, so a stale entry reads as not found.
            return byPrediction.TryGetValue(MakeKey(conn, predictionId), out tracker) && tracker;
        }

        public static bool TryFindForObject(GameObject obj, out ClientOwnedProjectile tracker)
        {
            tracker = null;
            // A null or destroyed object gives false with tracker left null.
            return obj && byObject.TryGetValue(obj.GetInstanceID(), out tracker) && tracker;
        }

        public static long MakeKey(NetworkConnection conn, ushort predictionId)
        {
            // The connection id sits above the 16-bit prediction id: connection 3 with id 5 gives
            // (3 << 16) | 5 = 196613.
            return ((long)conn.connectionId << 16) | predictionId;
        }

        /// <summary>
        /// Entries are removed only when they still point to this tracker, because a reused
        /// prediction id may already have replaced them.
        /// </summary>
        void OnDestroy()
        {
            if (byPrediction.TryGetValue(key, out ClientOwnedProjectile current) && current == this)
            {
                byPrediction.Remove(key);
            }
            foreach (int id in objectIds)
            {
                if (byObject.TryGetValue(id, out ClientOwnedProjectile owner) && owner == this)
                {
                    byObject.Remove(id);
                }
            }

            // The tracker stays in finished only when the owner was deciding and some recorded
            // attack still lacks its report.
            if (ClientDecides && recentAttacks.Exists(a => !a.filled))
            {
                destroyedAt = Time.fixedTime;
                finished[key] = this;       // keep screening late hit reports
            }

            if (PluginConfig.VerboseLogging.Value && inSync && (pendingImpacts.Count > 0 || pendingAttacks.Count > 0))
            {
                Plugin.Log.LogDebug($"[{profile.name}#{predictionId}] ended with {pendingImpacts.Count} impact / "
                    + $"{pendingAttacks.Count} hit reports unused");
            }
        }

        /// <summary>
        /// False when there is no owner or the owner has disconnected; otherwise NetProtocol
        /// decides for this projectile type.
        /// </summary>
        bool OwnerSimulates => Owner != null && Owner.isConnected && NetProtocol.ClientSimulates(Owner, controller.catalogIndex);

        /// <summary>Is this projectile's real fate decided by its owner at the moment?</summary>
        public bool ClientDecides => inSync && ownerConfirmed && PluginConfig.ClientImpacts.Value && OwnerSimulates;

        /// <summary>
        /// A shot of 0 never confirms, so a 0 in shot means the owner has not confirmed.
        /// </summary>
        public void ConfirmOwnerSimulating(uint ownerShot)
        {
            if (!decisionMade && ownerShot != 0)
            {
                ownerConfirmed = true;
                shot = ownerShot;
            }
        }

        /// <summary>A hit report can still arrive after both copies are gone; screen it quietly.</summary>
        public static bool TryApplyToFinished(NetworkConnection conn, AttackReportMessage report)
        {
            long key = MakeKey(conn, report.predictionId);
            if (!finished.TryGetValue(key, out ClientOwnedProjectile tracker) || tracker.shot != report.shot)
            {
                return false;
            }
            // For example, a tracker destroyed at 10.0 gets a report at 11.2; 1.2 is greater than
            // 1, so the report is dropped.
            if (Time.fixedTime - tracker.destroyedAt > RecentAttackMemory)
            {
                finished.Remove(key);
                return false;
            }
            tracker.ApplyToRecentAttack(report, tracker.Age);
            return true;
        }

        /// <summary>
        /// Expired keys are collected first because removing from a Dictionary while enumerating it
        /// throws.
        /// </summary>
        public static void PruneFinished()
        {
            if (finished.Count == 0)
            {
                return;
            }
            List<long> expired = new List<long>();
            foreach (KeyValuePair<long, ClientOwnedProjectile> entry in finished)
            {
                if (Time.fixedTime - entry.Value.destroyedAt > RecentAttackMemory)
                {
                    expired.Add(entry.Key);
                }
            }
            foreach (long key in expired)
            {
                finished.Remove(key);
            }
        }

        /// <summary>
        /// Returns whether the host's own impact may go ahead, which is false whenever the owner
        /// decides.
        /// </summary>
        public bool OnHostImpact(in ProjectileImpactInfo info)
        {
            // The host's own detection is what produced this impact. The reports it was waiting for may
            // still be on the way, and taking its hits now would settle that moment a second way.
            return !ClientDecides;
        }

        /// <summary>
        /// Returns at once when already out of sync, so queues are cleared and the rejection is
        /// sent to the owner only once.
        /// </summary>
        void Desync(string reason)
        {
            if (!inSync)
            {
                return;
            }
            inSync = false;
            pendingImpacts.Clear();
            pendingAttacks.Clear();
            recentAttacks.Clear();

            if (PluginConfig.VerboseLogging.Value)
            {
                Plugin.Log.LogDebug($"[{profile.name}#{predictionId}] host takes over: {reason}");
            }
            NetProtocol.SendImpactRejected(Owner, predictionId);
        }

        /// <summary>
        /// While the owner does not decide, the only work here is to desync if the owner has
        /// stopped simulating; if ClientDecides is false for a config reason, the tracker stays in
        /// sync.
        /// </summary>
        void FixedUpdate()
        {
            if (!ClientDecides)
            {
                if (inSync && !OwnerSimulates)
                {
                    Desync("owner no longer simulates it");
                }
                return;
            }

            float age = Age;
            // Half a tick of slack applies a report on the nearest step: with a step of 0.02, a
            // report at age 0.51 applies when Age is 0.50, because 0.51 <= 0.50 + 0.01.
            while (pendingImpacts.Count > 0 && pendingImpacts[0].age <= age + Tick * 0.5f)
            {
                ImpactReportMessage report = pendingImpacts[0];
                pendingImpacts.RemoveAt(0);
                // False means Desync has already run and cleared the queue, so the loop must stop.
                if (!TryApplyImpact(report))
                {
                    return;
                }
                // performing an impact can kill the projectile (hit cap reached)
                if (!this || !inSync)
                {
                    return;
                }
            }

            // Anything older than RecentAttackMemory relative to the current age is dropped.
            recentAttacks.RemoveAll(a => age - a.age > RecentAttackMemory);
            pendingAttacks.RemoveAll(a => age - a.age > RecentAttackMemory);
        }

        /// <summary>
        /// Reports arrive out of order. Insertion before the first strictly older-aged entry keeps
        /// the list sorted, and equal ages keep their arrival order: ages [0.1, 0.3] plus 0.2 gives
        /// insertion at index 1.
        /// </summary>
        public void EnqueueImpact(ImpactReportMessage report)
        {
            if (!ClientDecides || report.shot != shot)
            {
                return;
            }
            if (++reportCount > MaxReportsPerProjectile)
            {
                Desync("too many reports for one projectile");
                return;
            }

            int index = pendingImpacts.FindIndex(r => r.age > report.age);
            pendingImpacts.Insert(index < 0 ? pendingImpacts.Count : index, report);
        }

        /// <summary>
        /// A hurt-box impact carries its points in the hurt box's local space, while a world impact
        /// carries world points and must find a collider near them. Returns false only after
        /// Desync.
        /// </summary>
        bool TryApplyImpact(ImpactReportMessage report)
        {
            float rtt = RttManager.GetConnectionFixedSmoothedRtt(Owner);
            float targetSpeed = 0f;
            Collider collider;
            Vector3 hostReference;
            Vector3 estimated;

            if (report.hitHurtBox)
            {
                HurtBox hurtBox = report.hurtBox.ResolveHurtBox();
                if (!hurtBox || !hurtBox.collider)
                {
                    // A target that is gone drops this report but keeps the projectile in sync.
                    return true;
                }
                collider = hurtBox.collider;
                Transform t = hurtBox.transform;
                // Converting from local space makes the reported points move with the target as it
                // stands on the host.
                hostReference = t.TransformPoint(report.center);
                estimated = t.TransformPoint(report.point);
                targetSpeed = GetSpeed(hurtBox.healthComponent);
            }
            else
            {
                hostReference = report.center;
                estimated = report.point;
                collider = FindWorldCollider(estimated, report.normal);
                if (!collider)
                {
                    Desync("nothing to hit at a reported impact point");
                    return false;
                }
            }

            float speed = Mathf.Max(rb ? rb.velocity.magnitude : 0f, report.velocity.magnitude);
            // For example, with speed 40 m/s, target speed 10 m/s and rtt 0.1 s: 40 × 0.25 = 10
            // and 10 × (0.1 + 0.3) = 4, so the tolerance is ImpactTolerance + 14 m.
            float tolerance = PluginConfig.ImpactTolerance.Value + speed * 0.25f + targetSpeed * (rtt + 0.3f);
            float correction = Vector3.Distance(hostReference, transform.position);
            if (correction > tolerance)
            {
                Desync($"reported impact {correction:0.0}m from host copy (tolerance {tolerance:0.0}m)");
                return false;
            }

            // The host copy is moved to where the owner saw the impact before PerformImpact runs,
            // so the impact happens from that pose.
            Teleport(hostReference, report.rotation, report.velocity);
            if (PluginConfig.VerboseLogging.Value)
            {
                Plugin.Log.LogDebug($"[{profile.name}#{predictionId}] owner impact on {collider.name} at age {report.age:0.000} ({correction:0.0}m correction)");
            }

            ProjectileImpactInfo info = new ProjectileImpactInfo
            {
                collider = collider,
                estimatedPointOfImpact = estimated,
                estimatedImpactNormal = report.normal
            };

            // The scope is exited in finally, so an exception from PerformImpact cannot leave it
            // open.
            EchoSuppression.EnterOwnedScope(this, controller);
            try
            {
                controller.PerformImpact(info);
            }
            finally
            {
                EchoSuppression.ExitOwnedScope();
            }
            return true;
        }

        public void OnAttackReport(AttackReportMessage report)
        {
            if (!ClientDecides || report.shot != shot)
            {
                return;
            }
            if (++reportCount > MaxReportsPerProjectile)
            {
                Desync("too many reports for one projectile");
                return;
            }

            float age = Age;
            // A report more than two ticks behind means the host has already run that attack. With
            // a step of 0.02 and Age 1.00, a report at 0.95 is below 0.96 and goes to
            // ApplyToRecentAttack.
            if (report.age < age - Tick * 2f)
            {
                ApplyToRecentAttack(report, age);
                return;
            }
            // Same age-sorted insertion as EnqueueImpact.
            int index = pendingAttacks.FindIndex(r => r.age > report.age);
            pendingAttacks.Insert(index < 0 ? pendingAttacks.Count : index, report);
        }

        /// <summary>
        /// Fills the first unfilled recent attack with the same kind and key within three ticks of
        /// age. Marking it filled stops a second report from applying hits to the same attack
        /// twice.
        /// </summary>
        void ApplyToRecentAttack(AttackReportMessage report, float age)
        {
            for (int i = 0; i < recentAttacks.Count; i++)
            {
                RecentAttack recent = recentAttacks[i];
                if (!recent.filled && recent.kind == report.kind && recent.key == report.key &&
                    Mathf.Abs(recent.age - report.age) <= Tick * 3f)
                {
                    recent.filled = true;
                    recentAttacks[i] = recent;
                    ApplyLate(recent, report);
                    return;
                }
            }

            // With no match the report is only logged and then dropped.
            if (PluginConfig.VerboseLogging.Value)
            {
                Plugin.Log.LogDebug($"[{profile.name}#{predictionId}] hit report for age {report.age:0.000} arrived at {age:0.000} "
                    + "with no matching host attack; consider a larger report buffer");
            }
        }

        /// <summary>
        /// Scans pending reports in age order, stops at the first one more than two ticks ahead,
        /// and takes the first with the same kind and key. Every call records the attack in
        /// recentAttacks, marked filled only when a report matched, so a later report can still
        /// complete it.
        /// </summary>
        AttackReportMessage TakeAttackReport(AttackKind kind, int attackKey, object attack, Vector3 center, float range)
        {
            float age = Age;
            AttackReportMessage matched = null;
            for (int i = 0; i < pendingAttacks.Count; i++)
            {
                AttackReportMessage report = pendingAttacks[i];
                if (report.age > age + Tick * 2f)
                {
                    break;
                }
                if (report.kind == kind && report.key == attackKey)
                {
                    matched = report;
                    pendingAttacks.RemoveAt(i);
                    break;
                }
            }

            recentAttacks.Add(new RecentAttack
            {
                kind = kind,
                key = attackKey,
                age = age,
                attack = attack,
                filled = matched != null,
                center = center,
                range = range
            });

            return matched;
        }

        /// <summary>
        /// Hit points the owner reported for this blast; empty when no report has matched it yet.
        /// </summary>
        public BlastAttack.HitPoint[] TakeBlastHits(BlastAttack blast, int attackKey)
        {
            // With no matching report this is an empty array; the blast is still remembered for a
            // late report.
            AttackReportMessage report = TakeAttackReport(AttackKind.Blast, attackKey, blast, blast.position, blast.radius);
            return ToBlastHits(report, blast.position, blast.radius);
        }

        public List<OverlapAttack.OverlapInfo> TakeOverlapHits(OverlapAttack attack, int attackKey)
        {
            // The overlap has no single center, so one is derived from its hit boxes.
            GetOverlapBounds(attack, out Vector3 center, out float range);
            AttackReportMessage report = TakeAttackReport(AttackKind.Overlap, attackKey, attack, center, range);
            return ToOverlapHits(report, center, range);
        }

        void ApplyLate(RecentAttack recent, AttackReportMessage report)
        {
            // Each branch skips the late apply when range checks removed every hit.
            if (recent.attack is BlastAttack blast)
            {
                BlastAttack.HitPoint[] hits = ToBlastHits(report, recent.center, recent.range);
                if (hits.Length > 0)
                {
                    Detection.ApplyLateBlast(Owner, blast, hits);
                }
            }
            else if (recent.attack is OverlapAttack overlap)
            {
                List<OverlapAttack.OverlapInfo> hits = ToOverlapHits(report, recent.center, recent.range);
                if (hits.Count > 0)
                {
                    Detection.ApplyLateOverlap(Owner, overlap, hits);
                }
            }
        }

        BlastAttack.HitPoint[] ToBlastHits(AttackReportMessage report, Vector3 center, float radius)
        {
            // A null report is the unmatched case from TakeAttackReport.
            if (report == null || report.hits.Count == 0)
            {
                return Array.Empty<BlastAttack.HitPoint>();
            }

            List<BlastAttack.HitPoint> hits = new List<BlastAttack.HitPoint>(report.hits.Count);
            foreach (HitRecord record in report.hits)
            {
                // Records whose target is dead, missing or out of reach are dropped without
                // notice.
                HurtBox hurtBox = ResolveHit(record, center, radius, out Vector3 worldPosition);
                if (!hurtBox)
                {
                    continue;
                }
                hits.Add(new BlastAttack.HitPoint
                {
                    hurtBox = hurtBox,
                    hitPosition = worldPosition,
                    hitNormal = record.direction,
                    hitOrigin = record.hitOrigin,
                    distanceSqr = record.distanceSqr
                });
            }
            return hits.ToArray();
        }

        List<OverlapAttack.OverlapInfo> ToOverlapHits(AttackReportMessage report, Vector3 center, float range)
        {
            List<OverlapAttack.OverlapInfo> hits = new List<OverlapAttack.OverlapInfo>();
            if (report == null || report.hits.Count == 0)
            {
                return hits;
            }

            foreach (HitRecord record in report.hits)
            {
                HurtBox hurtBox = ResolveHit(record, center, range, out Vector3 worldPosition);
                if (!hurtBox)
                {
                    continue;
                }
                hits.Add(new OverlapAttack.OverlapInfo
                {
                    hurtBox = hurtBox,
                    hitPosition = worldPosition,
                    pushDirection = record.direction,
                    hitOrigin = record.hitOrigin
                });
            }
            return hits;
        }

        /// <summary>
        /// Returns null, with worldPosition left at default, for a missing or dead target or one
        /// beyond reach. Squared distances are compared so no square root is needed.
        /// </summary>
        HurtBox ResolveHit(HitRecord record, Vector3 attackCenter, float attackRange, out Vector3 worldPosition)
        {
            worldPosition = default;
            HurtBox hurtBox = record.hurtBox.ResolveHurtBox();
            if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive)
            {
                return null;
            }

            // The hit point is stored relative to the hurt box and rebuilt on the host's transform
            // of that hurt box.
            worldPosition = hurtBox.transform.TransformPoint(record.localPosition);
            float rtt = RttManager.GetConnectionFixedSmoothedRtt(Owner);
            // For example, range 5, target speed 8 m/s and rtt 0.2 s give 5 + ImpactTolerance + 8
            // × 0.5 = ImpactTolerance + 9 m.
            float reach = attackRange + PluginConfig.ImpactTolerance.Value + GetSpeed(hurtBox.healthComponent) * (rtt + 0.3f);
            if ((hurtBox.transform.position - attackCenter).sqrMagnitude > reach * reach)
            {
                if (PluginConfig.VerboseLogging.Value)
                {
                    Plugin.Log.LogDebug($"[{profile.name}#{predictionId}] ignored reported hit on {hurtBox.healthComponent.name}: too far from the attack on the host");
                }
                return null;
            }
            return hurtBox;
        }

        void GetOverlapBounds(OverlapAttack attack, out Vector3 center, out float range)
        {
            // The first usable hit box gives the attack's center and reach.
            center = transform.position;
            // This fallback of 5 stays when no hit box is usable. Otherwise the range is the
            // largest absolute scale component: a scale of (2, -6, 3) gives 6.
            range = 5f;
            if (attack.hitBoxGroup && attack.hitBoxGroup.hitBoxes != null)
            {
                foreach (HitBox hitBox in attack.hitBoxGroup.hitBoxes)
                {
                    if (hitBox && hitBox.transform)
                    {
                        Vector3 scale = hitBox.transform.lossyScale;
                        center = hitBox.transform.position;
                        range = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Sets both the transform and the rigidbody pose. A null velocity keeps the current
        /// velocity, and a kinematic body never gets one.
        /// </summary>
        void Teleport(Vector3 position, Quaternion rotation, Vector3? velocity)
        {
            transform.SetPositionAndRotation(position, rotation);
            if (rb)
            {
                rb.position = position;
                rb.rotation = rotation;
                if (velocity.HasValue && !rb.isKinematic)
                {
                    rb.velocity = velocity.Value;
                }
            }
        }

        /// <summary>
        /// The motor's velocity is preferred over the rigidbody's; no body gives 0.
        /// </summary>
        static float GetSpeed(HealthComponent health)
        {
            if (!health || !health.body)
            {
                return 0f;
            }
            CharacterBody body = health.body;
            if (body.characterMotor)
            {
                return body.characterMotor.velocity.magnitude;
            }
            return body.rigidbody ? body.rigidbody.velocity.magnitude : 0f;
        }

        Collider FindWorldCollider(Vector3 point, Vector3 normal)
        {
            // Only what the projectile would stop on; hurt boxes go through the hit report.
            int mask = PhysicsUtil.CollisionMask(gameObject.layer) & ~LayerIndex.entityPrecise.mask.value;

            // A normal with squared length of 0.01 or less (length 0.1 or less) is too short to
            // aim along, so only the sphere search runs. The ray starts 0.5 m out along the normal
            // and covers 1.5 m, reaching 1 m behind the point, and ignores the projectile's own
            // colliders.
            if (normal.sqrMagnitude > 0.01f)
            {
                normal.Normalize();
                if (Physics.Raycast(point + normal * 0.5f, -normal, out RaycastHit hit, 1.5f, mask, QueryTriggerInteraction.Collide)
                    && !hit.collider.transform.IsChildOf(transform))
                {
                    return hit.collider;
                }
            }

            // As a fallback, the nearest non-hurt-box collider within 0.75 m is picked, measured
            // from its closest point to the reported point.
            Collider[] overlaps = Physics.OverlapSphere(point, 0.75f, mask, QueryTriggerInteraction.Collide);
            Collider best = null;
            float bestDistance = float.MaxValue;
            foreach (Collider candidate in overlaps)
            {
                if (!candidate || candidate.transform.IsChildOf(transform) || candidate.TryGetComponent<HurtBox>(out _))
                {
                    continue;
                }
                float distance = (candidate.ClosestPoint(point) - point).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }
    }
}
