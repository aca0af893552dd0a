/*
 * Registers the mod's settings in the BepInEx config file under Host, Client and Advanced sections
 * and exposes each entry as a static field that the rest of the mod reads through its Value. Bind
 * must run before any field is read, since every field is null until then. Bind also parses the
 * exclusion string into a set. That set is rebuilt only when Bind runs, so later edits to the
 * string do not reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ClientPredictedProjectiles;

/// <summary>
/// Host settings are authoritative: clients get them from the host.
/// Client settings only affect that client's own presentation.
/// </summary>
internal static class PluginConfig
{
    public static ConfigEntry<bool> ClientImpacts;
    public static ConfigEntry<bool> ServerFastForward;
    public static ConfigEntry<float> MaxFastForward;
    public static ConfigEntry<float> ReportBuffer;
    public static ConfigEntry<float> ImpactTolerance;
    public static ConfigEntry<bool> PredictAll;
    public static ConfigEntry<bool> SimulateLocally;
    public static ConfigEntry<bool> PredictedGhosts;
    public static ConfigEntry<float> GhostBlendTime;
    public static ConfigEntry<bool> ExtrapolateOthers;
    public static ConfigEntry<float> MaxExtrapolation;
    public static ConfigEntry<string> ExcludedProjectiles;
    public static ConfigEntry<bool> LogProjectileReport;
    public static ConfigEntry<bool> VerboseLogging;

    /// <summary>Parsed ExcludedProjectiles.</summary>
    public static HashSet<string> ExcludedProjectileSet = new();

    /// <summary>
    /// Each cfg.Bind call either creates the entry with its default or loads the value already
    /// saved under the same section and key. Renaming a section or key therefore leaves the saved
    /// value behind and starts from the default again.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        ClientImpacts = cfg.Bind(
            "Host", "Client Owned Hit Detection", true,
            "HOST SETTING. The shooter's own copy of a projectile decides everything it hits: collisions, " +
            "explosion radius hits and piercing/overlap hits, against enemies where the shooter saw them. " +
            "The host applies those hits (damage, procs, debuffs) after sanity checks.");
        // The AcceptableValueRange keeps the value between 0 and 0.3 seconds, so a larger value
        // written into the file is not used as is.
        ReportBuffer = cfg.Bind(
            "Host", "Client Report Buffer Seconds", 0.06f,
            new ConfigDescription(
                "HOST SETTING. The host replays a client's projectile this much later than it arrives, so the " +
                "client's hit reports are always there in time even with some network jitter. Raise it if the " +
                "log shows late reports; it only delays what *other* players see of that projectile. 0 turns " +
                "client hit detection off (the host then decides all hits).",
                new AcceptableValueRange<float>(0f, 0.3f)));
        ServerFastForward = cfg.Bind(
            "Host", "Fast Forward Client Projectiles", true,
            "HOST SETTING. For client projectiles the client does NOT simulate (vehicles, or when local " +
            "simulation is off/failed): advance them by the client's one-way latency. Vanilla computes this " +
            "value but never uses it.");
        // Limited to 0 to 0.5 seconds. The default of 0.2 sits below the upper limit.
        MaxFastForward = cfg.Bind(
            "Host", "Max Fast Forward Seconds", 0.2f,
            new ConfigDescription(
                "HOST SETTING. Cap on how far (in seconds) such a projectile may be fast-forwarded.",
                new AcceptableValueRange<float>(0f, 0.5f)));
        // The allowed base tolerance runs from 1 to 50 meters. The description says speed and ping
        // terms are added to it elsewhere.
        ImpactTolerance = cfg.Bind(
            "Host", "Hit Distance Tolerance", 6f,
            new ConfigDescription(
                "HOST SETTING. Base distance (meters) a client-reported hit may differ from the host's view. " +
                "Projectile speed, target speed and ping are added on top.",
                new AcceptableValueRange<float>(1f, 50f)));

        PredictAll = cfg.Bind(
            "Client", "Predict All Projectiles", true,
            "Show every projectile you fire instantly, including the ones vanilla never predicts. Requires the " +
            "host to have the mod.");
        SimulateLocally = cfg.Bind(
            "Client", "Simulate Projectiles Locally", true,
            "Run your projectiles' full behaviour (homing, sticking, bouncing, fuses, explosions) on your machine " +
            "so they react instantly. Damage and anything that affects other players is never done locally; the " +
            "host applies it from your impact reports. Requires the host to have the mod.");
        PredictedGhosts = cfg.Bind(
            "Client", "Predicted Projectile Visuals", true,
            "Keep showing your projectiles on your local path instead of snapping back to the delayed host copy. " +
            "Blends to the host's path if they really disagree.");
        GhostBlendTime = cfg.Bind(
            "Client", "Correction Blend Seconds", 0.15f,
            new ConfigDescription("How long to blend a projectile's visual from your local path to the host's path when they disagree.",
                new AcceptableValueRange<float>(0f, 1f)));
        ExtrapolateOthers = cfg.Bind(
            "Client", "Show Other Projectiles Where The Host Has Them", true,
            "Push the visuals of projectiles you didn't fire (enemies, other players) forward by your latency, " +
            "so what you dodge is where the host actually has it.");
        MaxExtrapolation = cfg.Bind(
            "Client", "Max Extrapolation Seconds", 0.2f,
            new ConfigDescription("Cap on how far ahead other projectiles' visuals are pushed.",
                new AcceptableValueRange<float>(0f, 0.5f)));

        // The default is an empty string, which parses to an empty set, so no projectile is
        // excluded.
        ExcludedProjectiles = cfg.Bind(
            "Advanced", "Excluded Projectiles", "",
            "Comma separated projectile prefab names to leave completely vanilla. Use 'Log Projectile Report' to see the names.");
        LogProjectileReport = cfg.Bind(
            "Advanced", "Log Projectile Report", false,
            "Log every projectile and how it is handled when the game finishes loading.");
        VerboseLogging = cfg.Bind(
            "Advanced", "Verbose Logging", false,
            "Log every client impact report and how the host resolved it, and every sandbox block. Noisy; for debugging.");

        // Parsing example: "A, B;;C " splits on commas and semicolons, and RemoveEmptyEntries
        // drops the gap in ";;". This leaves "A", " B" and "C ", which trim to {A, B, C}. An entry
        // made only of spaces trims to "" and is removed by the Where. The ordinal comparer makes
        // matching case-sensitive. A null value is treated as empty.
        ExcludedProjectileSet = new HashSet<string>(
            (ExcludedProjectiles.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                             .Select(s => s.Trim())
                                             .Where(s => s.Length > 0),
            StringComparer.Ordinal);
    }
}
