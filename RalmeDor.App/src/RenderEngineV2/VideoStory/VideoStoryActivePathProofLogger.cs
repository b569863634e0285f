using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// One log line per step of the video-story active path (Scene Director commit, overlay merge,
/// final render contract, render block), so a render can be traced from the editor to the gate.
/// </summary>
public static class VideoStoryActivePathProofLogger
{
    /// <summary>
    /// Every line from this logger carries Component so the active path can be filtered.
    /// </summary>
    private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", "VideoStoryActivePath");

    /// <summary>
    /// Null inputs log zeros, so the step is still recorded.
    /// </summary>
    public static void LogSceneDirectorEventsCommitted(SceneDirectorProjectedPlan? projectedPlan, SceneDirectorTimeline? timeline, string source)
    {
        Log.Information(
            "[VS_ACTIVE_PATH_SD_COMMITTED] Source={Source} TimelineRevision={Revision} TimelineEvents={TimelineEvents} RenderEvents={RenderEvents} User={User} Hook={Hook} Hybrid={Hybrid}",
            source,
            timeline?.Revision ?? 0,
            timeline?.Events.Count ?? 0,
            projectedPlan?.RenderEventCount ?? 0,
            projectedPlan?.UserEventCount ?? 0,
            projectedPlan?.HookEventCount ?? 0,
            projectedPlan?.HybridEventCount ?? 0);
    }

    public static void LogSceneDirectorOverlayMergeResult(
        VideoStoryEffectPlan? plan,
        string mode,
        string authority,
        int renderEventCount,
        int injectedCount,
        int removedInjected,
        int removedHookOwned,
        int removedConflicts,
        int timelineRevision)
    {
        Log.Information(
            "[VS_ACTIVE_PATH_SD_OVERLAY] Mode={Mode} Authority={Authority} Revision={Revision} RenderEvents={RenderEvents} Injected={Injected} RemovedInjected={RemovedInjected} RemovedHookOwned={RemovedHookOwned} RemovedConflicts={RemovedConflicts} Segments={Segments} PlanSource={PlanSource}",
            mode,
            authority,
            timelineRevision,
            renderEventCount,
            injectedCount,
            removedInjected,
            removedHookOwned,
            removedConflicts,
            plan?.Segments.Count ?? 0,
            plan?.PlanSource ?? "<none>");
    }

    /// <summary>
    /// A null contract writes no line.
    /// </summary>
    public static void LogFinalRenderContract(VideoStoryRenderContract? contract)
    {
        if (contract == null)
            return;

        Log.Information(
            "[FINAL_RENDER_CONTRACT] Card={CardId} Mode={Mode} Stage={Stage} Total={Total:F3} Segments={Segments} Transitions={Transitions} SdVisuals={SdVisuals} Carriers={Carriers} Boundaries={Boundaries} PlanSource={PlanSource}",
            contract.CardId,
            contract.Mode,
            contract.Stage,
            contract.TotalDurationSeconds,
            contract.Segments.Count,
            contract.TransitionCount,
            contract.SceneDirectorVisualCount,
            contract.StructureCarrierCount,
            contract.Boundaries.Count,
            contract.PlanSource);
    }

    public static void LogRenderBlockReason(VideoStoryRenderGateReport? report, VideoStoryRenderContract? contract)
    {
        if (report == null)
            return;

        // Detail lists only issues whose severity is "Error" in any case; warnings are left out.
        string errors = string.Join(" | ", report.Issues
            .Where(x => string.Equals(x.Severity, "Error", StringComparison.OrdinalIgnoreCase))
            .Select(x => $"{x.Code}: {x.Message}"));
        Log.Error(
            "[RENDER_BLOCK_REASON] Card={CardId} Mode={Mode} Errors={ErrorCount} Segments={Segments} Detail={Detail}",
            report.CardId,
            report.Mode,
            report.ErrorCount,
            contract?.Segments.Count ?? 0,
            errors);
    }
}

/// <summary>
/// Release checks on the final render contract: no inverted segment and none outside the
/// timeline; each failure is an error on the gate report.
/// </summary>
public static class VideoStoryActivePathReleaseGate
{
    /// <summary>
    /// A 2 ms tolerance: on a 10 s timeline, an end at 10.0015 s passes and an end at 10.003 s
    /// fails.
    /// </summary>
    private const double EpsilonSeconds = 0.002d;
    private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", "VideoStoryActivePathReleaseGate");

    public static void Validate(VideoStoryRenderContract? contract, VideoStoryRenderGateReport? report)
    {
        // With either argument null, nothing is checked.
        if (contract == null || report == null)
            return;

        double total = contract.TotalDurationSeconds;
        foreach (VideoStoryRenderContractSegment segment in contract.Segments)
        {
            // The two checks are independent, so one segment can add two errors.
            if (segment.EndSeconds < segment.StartSeconds - EpsilonSeconds)
                AddError(report, "RELEASE_SEGMENT_INVERTED", $"Segment {segment.Id} ({segment.EffectId}) ends at {segment.EndSeconds:F3}s before it starts at {segment.StartSeconds:F3}s.");

            // The range check is skipped when the total is zero or negative.
            if (total > 0 && (segment.StartSeconds < -EpsilonSeconds || segment.EndSeconds > total + EpsilonSeconds))
                AddError(report, "RELEASE_SEGMENT_OUT_OF_RANGE", $"Segment {segment.Id} ({segment.EffectId}) {segment.StartSeconds:F3}-{segment.EndSeconds:F3}s lies outside 0-{total:F3}s.");
        }
    }

    private static void AddError(VideoStoryRenderGateReport report, string code, string message)
    {
        // The issue is recorded as an error, but the log line is written at Warning level.
        report.Issues.Add(new VideoStoryRenderGateIssue { Severity = "Error", Code = code, Message = message });
        Log.Warning("[ACTIVE_PATH_RELEASE_GATE] Card={CardId} Code={Code} Message={Message}", report.CardId, code, message);
    }
}
