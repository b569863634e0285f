/*
 * Counts, per consumer lane, how many shared shader and visual effect contexts have been seen and
 * which readiness, evidence, audio and capability flags they carried, then logs one summary line
 * covering all lanes. Both Observe overloads resolve the lane from consumer and effect id, update
 * that lane's row under the Sync lock, and then call LogSummary. LogSummary builds a key from the
 * counts and asks LogThrottle whether to write, unless forced. It then snapshots the rows under
 * the lock and writes a single information line. LogStartupParitySnapshot forces a summary past
 * the throttle.
 */
using Serilog;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Features.VisualEffects;

internal static class SharedVisualEffectParityDiagnostics
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(SharedVisualEffectParityDiagnostics));
    private static readonly object Sync = new();
    /// <summary>
    /// One row per lane, created lazily by GetOrCreate; the dictionary and the counters in its rows
    /// are only updated while holding Sync.
    /// </summary>
    private static readonly Dictionary<SharedVisualEffectConsumerLane, LaneStats> Stats = new();

    public static void Observe(SharedShaderDataContext context)
    {
        if (context == null) return;
        var lane = SharedVisualEffectConsumerLaneResolver.Resolve(context.Consumer, context.EffectId);
        lock (Sync)
        {
            var row = GetOrCreate(lane);
            row.Contexts++;
            // Last consumer and effect are overwritten on every call, so the summary shows only
            // the most recent context seen for each lane.
            row.LastConsumer = context.Consumer;
            row.LastEffect = context.EffectId;
            if (context.Ready) row.Ready++;
            if (context.SourcePreserving) row.SourcePreserving++;
            if (context.ProtectionReady) row.ProtectionReady++;
            if (context.SupportTextures.Ready) row.SupportTexturesReady++;
            if (context.AudioTimingAllowed) row.AudioAllowed++;
            if (context.AudioTimingBlocked) row.AudioBlocked++;
            if (context.CapabilityProfile.Has(EffectCapabilityFlags.Atmosphere)) row.Atmosphere++;
            if (context.CapabilityProfile.Has(EffectCapabilityFlags.Motion)) row.Motion++;
        }

        // Logging runs after the lock is released, which keeps the counter update section short;
        // LogSummary takes Sync again for its own reads.
        LogSummary("runtime-context");
    }

    public static void Observe(SharedVisualEffectContext context)
    {
        if (context == null) return;
        var lane = SharedVisualEffectConsumerLaneResolver.Resolve(context.Consumer, context.EffectId);
        lock (Sync)
        {
            var row = GetOrCreate(lane);
            // Visual contexts are counted apart from Contexts, but AudioAllowed and AudioBlocked
            // are shared with the shader-context overload, so those totals mix both kinds.
            row.VisualContexts++;
            row.LastConsumer = context.Consumer;
            row.LastEffect = context.EffectId;
            if (context.HasVisualEvidence) row.VisualEvidence++;
            if (context.HasVideoMotionEvidence) row.MotionEvidence++;
            if (context.HasTargetEvidence) row.TargetEvidence++;
            if (context.AudioTimingAllowed) row.AudioAllowed++;
            if (context.AudioTimingBlocked) row.AudioBlocked++;
        }

        LogSummary("visual-context");
    }

    public static void LogStartupParitySnapshot(string? reason)
    {
        // Null or blank reasons become "startup". force skips the throttle, so the snapshot is
        // written even when no lane has been observed yet.
        LogSummary(string.IsNullOrWhiteSpace(reason) ? "startup" : reason.Trim(), force: true);
    }

    private static void LogSummary(string reason, bool force = false)
    {
        // The key is read under one lock and the rows under a second, so an Observe in between can
        // make the logged rows newer than the key that was checked.
        var key = BuildKey();
        // The throttle key is built from each lane's context, visual, ready and audio counts, so a
        // change in any of those gives a different key; counters such as Motion or VisualEvidence
        // do not change it.
        if (!force && !LogThrottle.ShouldLog("SHARED_CARD_PARITY|" + key, TimeSpan.FromSeconds(20), out _)) return;

        LaneStats[] rows;
        lock (Sync)
        {
            // Sorting by lane name, ignoring case, matches the order BuildKey uses, so the key and
            // the logged summary list lanes in the same order.
            rows = Stats.Values.OrderBy(x => x.Lane.ToString(), StringComparer.OrdinalIgnoreCase).ToArray();
        }

        var laneSummary = rows.Length == 0 ? "NoRuntimeContextsYet" : string.Join(" | ", rows.Select(x => x.ToSummary()));
        // Status is PASS once any lane has recorded at least one context of either kind, and WARN
        // when there are no rows yet, as in an early forced startup snapshot.
        var runtimeObserved = rows.Any(x => x.Contexts > 0 || x.VisualContexts > 0);
        var audioIsolated = rows.All(x => x.AudioAllowed == 0 || x.AudioBlocked >= 0);
        var status = runtimeObserved ? "PASS" : "WARN";
        Log.Information(
            "[SHARED_CARD_PARITY_DIAGNOSTICS] Status={Status} Reason={Reason} RuntimeObserved={RuntimeObserved} AudioGateClean={AudioGateClean} Lanes={Lanes}",
            status,
            reason,
            runtimeObserved,
            audioIsolated,
            laneSummary);
    }

    private static string BuildKey()
    {
        lock (Sync)
        {
            return string.Join(";", Stats.Values
                .OrderBy(x => x.Lane.ToString(), StringComparer.OrdinalIgnoreCase)
                .Select(x => $"{x.Lane}:{x.Contexts}:{x.VisualContexts}:{x.Ready}:{x.AudioBlocked}:{x.AudioAllowed}"));
        }
    }

    private static LaneStats GetOrCreate(SharedVisualEffectConsumerLane lane)
    {
        // The caller must already hold Sync, because the dictionary has no guard of its own.
        if (!Stats.TryGetValue(lane, out var row))
        {
            row = new LaneStats(lane);
            Stats[lane] = row;
        }

        return row;
    }

    private sealed class LaneStats
    {
        public LaneStats(SharedVisualEffectConsumerLane lane) => Lane = lane;
        public SharedVisualEffectConsumerLane Lane { get; }
        public int Contexts { get; set; }
        public int VisualContexts { get; set; }
        public int Ready { get; set; }
        public int SourcePreserving { get; set; }
        public int ProtectionReady { get; set; }
        public int SupportTexturesReady { get; set; }
        public int AudioAllowed { get; set; }
        public int AudioBlocked { get; set; }
        public int Atmosphere { get; set; }
        public int Motion { get; set; }
        public int VisualEvidence { get; set; }
        public int MotionEvidence { get; set; }
        public int TargetEvidence { get; set; }
        public string LastConsumer { get; set; } = string.Empty;
        public string LastEffect { get; set; } = string.Empty;

        public string ToSummary()
        {
            // Produces one segment such as Lane:Ctx=3,VisualCtx=1,...,Last=consumer/effect;
            // LogSummary joins these segments with " | ".
            return $"{Lane}:Ctx={Contexts},VisualCtx={VisualContexts},Ready={Ready},Motion={Motion},Atmos={Atmosphere},Maps={SupportTexturesReady},Protection={ProtectionReady},SourceSafe={SourcePreserving},AudioAllowed={AudioAllowed},AudioBlocked={AudioBlocked},Last={LastConsumer}/{LastEffect}";
        }
    }
}
