/*
 * Steers a projectile ghost each time Drive is called, using three modes. In Predicted mode the
 * ghost copies the local copy's transform. It also compares the host copy's position with where
 * the local copy was one estimated lag earlier. In Blending mode the ghost eases from a frozen
 * pose to the host copy over the blend time, then the driver removes itself. In Hidden mode the
 * ghost is pinned where the local copy ended, with its renderers, lights, trails and particle
 * emission switched off. PredictedProjectile creates the driver through Attach and reports the
 * local copy's end and any rejected impacts through OnPredictionEnded and OnImpactRejected.
 */
using System.Collections.Generic;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;

namespace ClientPredictedProjectiles;

/// <summary>
/// Keeps a projectile's ghost on the local predicted path, blends to the host's path when they disagree,
/// and hides it once the local copy has ended while the host copy still exists.
/// </summary>
internal sealed class PredictedGhostDriver : MonoBehaviour
{
    /// <summary>
    /// A correction needs five consecutive checks outside the envelope, so a single off sample does
    /// not start a blend.
    /// </summary>
    private const int DivergedFramesToCorrect = 5;
    /// <summary>
    /// For 0.1 s of fixed time after the host copy first appears, no divergence checks run, which
    /// lets its position settle.
    /// </summary>
    private const float AuthoritySettleTime = 0.1f;

    private ProjectileGhostController ghost;
    private PredictedProjectile predicted;
    /// <summary>
    /// Holds -1 until a host copy has been seen, which marks the settle clock as not yet started.
    /// </summary>
    private float authorityFirstSeen = -1f;

    private Mode mode;
    private readonly List<Renderer> hiddenRenderers = new();
    private readonly List<Light> hiddenLights = new();
    private readonly List<TrailRenderer> stoppedTrails = new();
    private readonly List<ParticleSystem> stoppedParticles = new();
    private bool simulatedLocally;
    private int divergedFrames;
    private float blendStart;
    private Vector3 blendFromPosition;
    private Quaternion blendFromRotation;
    private Vector3 hiddenPosition;
    private Quaternion hiddenRotation;

    private enum Mode
    {
        Predicted,
        Blending,
        Hidden,
    }

    public static PredictedGhostDriver Attach(ProjectileGhostController ghost, PredictedProjectile predicted)
    {
        // The old driver restores what it hid before it is removed. DestroyImmediate removes it
        // now instead of at frame end, so the ghost never carries two drivers.
        if (ghost.TryGetComponent(out PredictedGhostDriver existing))
        {
            existing.Restore(replayParticles: false);
            DestroyImmediate(existing);
        }

        var driver = ghost.gameObject.AddComponent<PredictedGhostDriver>();
        driver.ghost = ghost;
        driver.predicted = predicted;
        driver.mode = Mode.Predicted;
        // This decides which lag formula EstimateAuthorityLag uses.
        driver.simulatedLocally = Sandbox.IsSandboxed(predicted.gameObject) && NetProtocol.HostAllowsClientImpacts;
        return driver;
    }

    public bool Drive()
    {
        // Unity's bool conversion makes this false once the ghost is destroyed, and Drive then
        // reports it has nothing to drive.
        if (!ghost) return false;

        var authority = ghost.authorityTransform;
        var localCopy = predicted ? predicted.transform : null;
        if (!authority && !localCopy)
            return false;

        switch (mode)
        {
            case Mode.Hidden:
                transform.SetPositionAndRotation(hiddenPosition, hiddenRotation);
                return true;

            // The local copy is gone before any divergence was found, so blend from the current
            // pose. Authority must exist here because of the check above.
            case Mode.Predicted when !localCopy:
                StartBlend();
                break;

            case Mode.Predicted:
                if (authority)
                    CheckDivergence(authority);
                // CheckDivergence may have switched the mode to Blending during this same call.
                if (mode == Mode.Predicted)
                {
                    Access.GhostCopyTransform(ghost, localCopy);
                    return true;
                }
                break; // diverged this frame: blend below

            default:
                break; // Blending
        }

        if (!authority)
        {
            if (localCopy)
            {
                Access.GhostCopyTransform(ghost, localCopy);
                return true;
            }
            return false;
        }

        // The host pose is written first, so transform.position and transform.rotation below are
        // the blend target. The lerp then pulls the ghost part of the way back toward the frozen
        // start.
        Access.GhostCopyTransform(ghost, authority);
        var blend = PluginConfig.GhostBlendTime.Value;
        // Example: with a blend time of 0.15 s and 0.075 s elapsed, t is 0.5 and the smoothstep s
        // is 0.5. At t = 0.25, s is 0.15625. A blend time of 0 gives t = 1 and ends at once.
        var t = blend > 0f ? (Time.fixedTime - blendStart) / blend : 1f;
        if (t >= 1f)
        {
            // The ghost's predictionTransform is cleared and the driver removed, so it stops
            // steering the ghost.
            ghost.predictionTransform = null;
            Destroy(this);
            return true;
        }

        var s = t * t * (3f - 2f * t);
        transform.SetPositionAndRotation(
            Vector3.Lerp(blendFromPosition, transform.position, s),
            Quaternion.Slerp(blendFromRotation, transform.rotation, s));
        return true;
    }

    private void CheckDivergence(Transform authority)
    {
        if (authorityFirstSeen < 0f)
            authorityFirstSeen = Time.fixedTime;
        if (Time.fixedTime - authorityFirstSeen < AuthoritySettleTime)
            return;

        // The host's position is roughly one lag old, so it is compared with the local position
        // one lag ago. If the history does not reach that far back, the check is skipped and
        // divergedFrames is left unchanged.
        if (!predicted.TrySamplePosition(Time.fixedTime - EstimateAuthorityLag(authority), out var localPosition))
            return;

        // Example: at 100 m/s the envelope is 1.5 + 6 = 7.5 m. Comparing squared lengths avoids a
        // square root.
        var allowedEnvelope = 1.5f + predicted.Speed * 0.06f;
        if ((authority.position - localPosition).sqrMagnitude > allowedEnvelope * allowedEnvelope)
        {
            if (++divergedFrames >= DivergedFramesToCorrect)
                StartBlend();
        }
        else
        {
            divergedFrames = 0;
        }
    }

    private float EstimateAuthorityLag(Transform authority)
    {
        // This 1/30 s is the default when the host copy has no ProjectileNetworkTransform.
        var transmitInterval = 1f / 30f;
        if (authority.TryGetComponent(out ProjectileNetworkTransform netTransform))
        {
            // When it checks for local player authority, a lag of 0 is returned.
            if (netTransform.checkForLocalPlayerAuthority)
                return 0f; // server and client are simulating their own copies of this motion
            transmitInterval = netTransform.positionTransmitInterval * netTransform.interpolationFactor;
        }

        var networkManager = NetworkManagerSystem.singleton;
        // With no network manager the round-trip time counts as 0.
        var rtt = networkManager ? networkManager.filteredClientRttFixed : 0f;

        // The host replays these copies later by its report buffer. Example: an rtt of 0.1 s, a
        // buffer of 0.06 s and an interval of 1/30 s give about 0.193 s.
        if (simulatedLocally)
            return rtt + NetProtocol.HostReportBuffer + transmitInterval;

        // The host fast-forwards by half the rtt, capped at its maximum. Example: an rtt of 0.1 s
        // gives 0.05 s, so the lag is 0.05 + 1/30, about 0.083 s. Max keeps the lag from going
        // negative.
        var fastForward = NetProtocol.HostFastForwards
            ? Mathf.Min(rtt * 0.5f, NetProtocol.HostMaxFastForward)
            : 0f;
        return Mathf.Max(0f, rtt - fastForward) + transmitInterval;
    }

    private void StartBlend()
    {
        // The pose at this moment becomes the fixed start point of the blend.
        mode = Mode.Blending;
        blendStart = Time.fixedTime;
        blendFromPosition = transform.position;
        blendFromRotation = transform.rotation;
    }

    /// <summary>
    /// If no host copy exists yet, or the ghost is already blending to it, the ghost is left alone and
    /// keeps following whatever drives it.
    /// </summary>
    public void OnPredictionEnded(Vector3 position, Quaternion rotation)
    {
        // Calls made while Hidden or Blending do nothing, so repeated end notices are harmless.
        if (mode != Mode.Predicted || !ghost)
            return;

        if (!ghost.authorityTransform)
        {
            return;
        }

        // The ghost is pinned at the end pose and hidden, so the still-flying host copy is not
        // seen carrying on past where the local copy ended.
        mode = Mode.Hidden;
        hiddenPosition = position;
        hiddenRotation = rotation;
        transform.SetPositionAndRotation(position, rotation);
        Hide();
    }

    public void OnImpactRejected()
    {
        // A rejection while hidden brings the visuals back, with particles replayed, and then
        // blends to the host copy. Blending that has already started is left to run.
        if (mode == Mode.Hidden)
            Restore(replayParticles: true);
        if (mode != Mode.Blending)
            StartBlend();
    }

    /// <summary>
    /// Only components that this call actually switched off are recorded, so Restore never turns on
    /// anything that was already off.
    /// </summary>
    private void Hide()
    {
        foreach (var trail in GetComponentsInChildren<TrailRenderer>())
            if (trail.emitting)
            {
                trail.emitting = false;
                stoppedTrails.Add(trail);
            }
        foreach (var ps in GetComponentsInChildren<ParticleSystem>())
            if (ps.isEmitting)
            {
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                stoppedParticles.Add(ps);
            }
        foreach (var renderer in GetComponentsInChildren<Renderer>())
            if (renderer.enabled && renderer is not TrailRenderer && renderer is not ParticleSystemRenderer)
            {
                renderer.enabled = false;
                hiddenRenderers.Add(renderer);
            }
        foreach (var light in GetComponentsInChildren<Light>())
            if (light.enabled)
            {
                light.enabled = false;
                hiddenLights.Add(light);
            }
    }

    private void Restore(bool replayParticles)
    {
        foreach (var renderer in hiddenRenderers)
            if (renderer)
                renderer.enabled = true;
        foreach (var light in hiddenLights)
            if (light)
                light.enabled = true;
        foreach (var trail in stoppedTrails)
            if (trail)
                trail.emitting = true;
        // Particles are replayed only on an impact rejection. Attach and OnDisable restore without
        // replaying them.
        if (replayParticles)
            foreach (var ps in stoppedParticles)
                if (ps)
                    ps.Play(false);
        // Clearing the lists makes a second Restore do nothing.
        hiddenRenderers.Clear();
        hiddenLights.Clear();
        stoppedTrails.Clear();
        stoppedParticles.Clear();
    }

    private void OnDisable()
    {
        // When this component or the ghost is disabled, the ghost's visuals are restored and the
        // driver removed.
        Restore(replayParticles: false);
        Destroy(this);
    }
}
