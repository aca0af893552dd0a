/*
 * Tracks projectiles this client fired locally, keyed by their nonzero predictionId in a static
 * record table. FixedUpdate fills a 64-slot ring buffer of positions that TrySamplePosition
 * interpolates, and PredictedGhostDriver uses it to compare paths. When the host's copy reaches
 * this client, TryPairHostCopy matches it by id, catalog index and owner, then moves the local
 * ghost onto it. Records end in four ways: when their paired host copy is destroyed, when their id
 * is released, in Tick ten seconds after an unpaired local copy dies, or through ClearAll.
 * ReportImpact sends hits found locally to the host.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles;

/// <summary>
/// A projectile this client fired and therefore gets to see instantly. It also remembers recent
/// positions so the matching host copy, which arrives roughly one ping later, can be compared against
/// this client's own path instead of snapping from one to the other.
/// </summary>
internal sealed class PredictedProjectile : MonoBehaviour
{
    /// <summary>
    /// For example, at a 0.02 s fixed step the buffer covers 1.28 s. Older samples are overwritten.
    /// </summary>
    private const int HistorySize = 64;
    /// <summary>
    /// Measured in unscaled time, starting from the record's diedAt.
    /// </summary>
    private const float UnmatchedRecordTimeout = 10f;

    private Rigidbody rb;
    private ushort predictionId;
    private PredictedGhostDriver ghostDriver;
    private float age;
    private float maxLifetime;

    public ProjectileController Controller { get; private set; }
    public float Speed { get; private set; }

    public static void Attach(ProjectileController controller)
    {
        var id = controller.predictionId;
        if (id == 0) // no per-prediction key, so nothing to match the host copy against
            return;

        var predicted = controller.gameObject.AddComponent<PredictedProjectile>();
        predicted.Controller = controller;
        predicted.rb = controller.GetComponent<Rigidbody>();
        predicted.predictionId = id;
        predicted.maxLifetime = EstimateLifetime(controller);
        // One position is recorded now so TrySamplePosition has data before the first FixedUpdate.
        predicted.RecordPosition();

        // The indexer replaces any existing record with the same id.
        records[id] = new Record
        {
            predictionId = id,
            catalogIndex = controller.catalogIndex,
            owner = controller.owner,
            live = predicted,
        };

        if (PluginConfig.PredictedGhosts.Value && controller.ghost)
            predicted.ghostDriver = PredictedGhostDriver.Attach(controller.ghost, predicted);

        // A simulating notice is sent only for sandboxed copies whose prefab is not disabled.
        if (Sandbox.IsSandboxed(controller.gameObject) && !Sandbox.IsPrefabDisabled(controller.catalogIndex))
            NetProtocol.SendSimulating(id, Sandbox.GetShot(controller.gameObject));
    }

    private void OnDestroy()
    {
        // The record is cleared only if it still points at this component. diedAt starts Tick's
        // timeout.
        if (records.TryGetValue(predictionId, out var record) && record.live == this)
        {
            record.live = null;
            record.diedAt = Time.unscaledTime;
        }
        if (ghostDriver)
            ghostDriver.OnPredictionEnded(transform.position, transform.rotation);
    }

    private void FixedUpdate()
    {
        RecordPosition();
        age += Time.fixedDeltaTime;
        // This is a backstop. Example: an estimated lifetime of 3 s destroys the object after 11 s
        // of age.
        if (age > maxLifetime * 2f + 5f)
            Destroy(gameObject);
    }

    private static float EstimateLifetime(ProjectileController controller)
    {
        var lifetime = 0f;
        if (controller.TryGetComponent(out ProjectileSimple simple))
            lifetime = Mathf.Max(lifetime, simple.lifetime);
        // Example: a lifetime of 2 s with a 1 s timer after impact gives 3 s. If nothing is found,
        // 15 s is used.
        foreach (var explosion in controller.GetComponents<ProjectileImpactExplosion>())
            lifetime = Mathf.Max(lifetime, explosion.lifetime + (explosion.timerAfterImpact ? explosion.lifetimeAfterImpact : 0f));
        return lifetime > 0f ? lifetime : 15f;
    }

    // ---- position history -------------------------------------------------------------------------------

    private readonly float[] historyTime = new float[HistorySize];
    private readonly Vector3[] historyPosition = new Vector3[HistorySize];
    private int historyCount;
    private int historyHead;

    private void RecordPosition()
    {
        // The sample is written at the head and the head advances. Once the count reaches 64, the
        // oldest slot is overwritten.
        historyTime[historyHead] = Time.fixedTime;
        historyPosition[historyHead] = transform.position;
        historyHead = (historyHead + 1) % HistorySize;
        historyCount = Mathf.Min(historyCount + 1, HistorySize);
        // Without a Rigidbody, Speed keeps its last value, which starts at 0.
        if (rb)
            Speed = rb.velocity.magnitude;
    }

    public bool TrySamplePosition(float time, out Vector3 position)
    {
        position = default;
        if (historyCount == 0)
            return false;
        // Example: with a head of 5 and a count of 64, the newest slot is 4 and the oldest is 5.
        var newest = (historyHead - 1 + HistorySize) % HistorySize;
        var oldest = (historyHead - historyCount + HistorySize) % HistorySize;
        // Times later than the newest sample clamp to it without extrapolating. Times at or before
        // the oldest sample fail.
        if (time >= historyTime[newest])
        {
            position = historyPosition[newest];
            return true;
        }
        if (time <= historyTime[oldest])
            return false;

        // Adjacent pairs are walked backwards from the newest sample. Example: samples at 1.00 and
        // 1.02 queried at 1.005 give f = 0.25.
        for (var i = 0; i < historyCount - 1; i++)
        {
            var a = (newest - i - 1 + HistorySize) % HistorySize;
            var b = (a + 1) % HistorySize;
            if (historyTime[a] <= time && time <= historyTime[b])
            {
                var span = historyTime[b] - historyTime[a];
                var f = span > 0f ? (time - historyTime[a]) / span : 1f;
                position = Vector3.Lerp(historyPosition[a], historyPosition[b], f);
                return true;
            }
        }
        return false;
    }

    // ---- impact reports (client -> host) ----------------------------------------------------------------

    /// <summary>A local projectile decided it hit something; tell the host so it happens there too.</summary>
    public static void ReportImpact(ProjectileController controller, in ProjectileImpactInfo info)
    {
        // No report is sent unless the host allows client impacts, the id is nonzero and a
        // collider was hit.
        if (!NetProtocol.HostAllowsClientImpacts || controller.predictionId == 0 || !info.collider)
            return;

        var tr = controller.transform;
        var rb = controller.GetComponent<Rigidbody>();
        var message = new ImpactReportMessage
        {
            predictionId = controller.predictionId,
            age = Sandbox.Current.controller == controller ? Sandbox.Current.Age : 0f,
            shot = Sandbox.GetShot(controller.gameObject),
            normal = info.estimatedImpactNormal,
            rotation = tr.rotation,
            velocity = rb ? rb.velocity : Vector3.zero,
        };

        // For a hurtbox hit, both points are stored in the hurtbox's local space so they can be
        // placed on that hurtbox wherever the host has it. Other hits use world space.
        if (info.collider.TryGetComponent(out HurtBox hurtBox))
        {
            message.hitHurtBox = true;
            message.hurtBox = HurtBoxReference.FromHurtBox(hurtBox);
            message.center = hurtBox.transform.InverseTransformPoint(tr.position);
            message.point = hurtBox.transform.InverseTransformPoint(info.estimatedPointOfImpact);
        }
        else
        {
            message.center = tr.position;
            message.point = info.estimatedPointOfImpact;
        }

        NetProtocol.SendImpactReport(message);
    }

    public static void OnImpactRejected(ushort predictionId)
    {
        if (!records.TryGetValue(predictionId, out var record))
            return;
        if (PluginConfig.VerboseLogging.Value)
            Plugin.Log.LogDebug($"Host rejected an impact of prediction {predictionId}; following host copy");
        PredictedGhostDriver driver = null;
        // Once the local copy is gone, its driver lives on the ghost that TryPairHostCopy moved to
        // the host copy.
        if (record.live)
            driver = record.live.ghostDriver;
        else if (record.hostCopy && record.hostCopy.ghost)
            record.hostCopy.ghost.TryGetComponent(out driver);
        if (driver)
            driver.OnImpactRejected();
    }

    // ---- host copy pairing ------------------------------------------------------------------------------

    private static bool TryFindRecordFor(ProjectileController hostCopy, out Record record)
    {
        record = null;
        // No pairing happens on the server, for prediction copies or for id 0. A record already
        // holding a host copy is not paired again, and the owner must exist and match.
        if (NetworkServer.active || !hostCopy || hostCopy.isPrediction || hostCopy.predictionId == 0)
            return false;
        return records.TryGetValue(hostCopy.predictionId, out record)
            && record.hostCopy == null
            && record.catalogIndex == hostCopy.catalogIndex
            && record.owner && record.owner == hostCopy.owner;
    }

    public static bool ActsAsOwnedHostCopy(ProjectileController hostCopy)
    {
        return hostCopy.hasAuthority || TryFindRecordFor(hostCopy, out _);
    }

    /// <summary>Pairs a host copy arriving on the shooter's client with the local prediction it belongs to.</summary>
    public static bool TryPairHostCopy(ProjectileController hostCopy)
    {
        // A copy with authority counts as paired when its nonzero id has a record, and no ghost is
        // moved.
        if (hostCopy.hasAuthority)
            return records.ContainsKey(hostCopy.predictionId) && hostCopy.predictionId != 0;

        if (!TryFindRecordFor(hostCopy, out var record))
            return false;

        record.hostCopy = hostCopy;

        var live = record.live;
        if (live && live.Controller)
        {
            // Reuse the ghost the player is already watching.
            var ghost = live.Controller.ghost;
            if (ghost)
            {
                // Nulling the local controller's ghost keeps it from claiming the ghost later.
                // Pointing authorityTransform at the host copy lets the driver compare against it.
                hostCopy.ghost = ghost;
                live.Controller.ghost = null;
                ghost.authorityTransform = hostCopy.transform;
            }
        }

        hostCopy.DispatchOnInitialized();
        return true;
    }

    /// <summary>
    /// Tracks a host copy that took over through the vanilla prediction path.
    /// </summary>
    public static void OnVanillaHandoff(ProjectileController hostCopy)
    {
        if (records.TryGetValue(hostCopy.predictionId, out var record))
        {
            record.hostCopy = hostCopy;
            // Marking the handoff makes OnHostCopyDestroyed leave this record in place.
            record.vanillaHandoff = true;
        }
    }

    public static void OnHostCopyDestroyed(ProjectileController hostCopy)
    {
        if (hostCopy.isPrediction || hostCopy.predictionId == 0
            || !records.TryGetValue(hostCopy.predictionId, out var record))
            return;

        if (record.hostCopy != hostCopy || record.vanillaHandoff)
            return; // Only release the record once its own paired copy is gone.

        // The id is handed back to PredictionManagerAccess before the record is dropped.
        PredictionManagerAccess.Release(record.predictionId);
        records.Remove(record.predictionId);
    }

    public static void OnPredictionIdReleased(ushort predictionId)
        => records.Remove(predictionId);

    public static void Tick()
    {
        if (records.Count == 0)
            return;
        var now = Time.unscaledTime;
        foreach (var (id, record) in records)
            if (record.hostCopy == null && !record.live && record.diedAt >= 0f && now - record.diedAt > UnmatchedRecordTimeout)
                expired.Add(id);
        foreach (var id in expired)
        {
            // The id exists only for prediction matching; once its client record goes away no projectile
            // can ever match it again, so give it back rather than leak it for the whole session.
            PredictionManagerAccess.Release(id);
            records.Remove(id);
        }
        expired.Clear();
    }

    /// <summary>
    /// Records are dropped here without releasing their ids.
    /// </summary>
    public static void ClearAll() => records.Clear();

    /// <summary>
    /// There is one record per predictionId. A later Attach with the same id replaces the earlier
    /// record.
    /// </summary>
    private static readonly Dictionary<ushort, Record> records = new();
    private static readonly List<ushort> expired = new();

    private sealed class Record
    {
        public ushort predictionId;
        public int catalogIndex;
        public GameObject owner;
        public PredictedProjectile live;
        public ProjectileController hostCopy;
        public bool vanillaHandoff;
        /// <summary>
        /// This stays at -1 while the local copy is alive, which keeps Tick from expiring the
        /// record.
        /// </summary>
        public float diedAt = -1f;
    }
}
