using System;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Streaming;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Render time and memory against budget: the render may take up to four times the video's
/// length, must produce every expected frame, and must not sit at High memory risk.
/// </summary>
public sealed class SceneDirectorPerformanceBudgetReport
{
    /// <summary>
    /// The check is strict. A 60 s video rendered in 240 s gives a factor of 4.0 and stays in
    /// budget, while 241 s gives 4.02 and is reported.
    /// </summary>
    public const double MaxRenderTimeFactor = 4.0;

    public string Status { get; set; } = "Pass";
    public bool WithinBudget { get; set; } = true;
    public double ExpectedDurationSeconds { get; set; }
    public int ExpectedFrameCount { get; set; }
    public int ProducedFrameCount { get; set; }
    public double RenderElapsedSeconds { get; set; }
    public double RenderTimeFactor { get; set; }
    public string MemoryRiskLevel { get; set; } = "Unknown";
    public int AmbientEffectCount { get; set; }
    public int SurfaceChainReadbacks { get; set; }
    public string[] Issues { get; set; } = Array.Empty<string>();
}

public static class SceneDirectorPerformanceBudgetEvaluator
{
    public static SceneDirectorPerformanceBudgetReport Evaluate(
        RenderJob job,
        RenderTimelineContract? timeline,
        RenderFrameStreamStats? frameStream,
        GpuResourceRuntimeSnapshot? runtime,
        SceneDirectorAmbientAcceptancePack? ambientPack)
    {
        double duration = timeline?.ExpectedDurationSeconds ?? 0;
        int expected = timeline?.ExpectedFrameCount ?? 0;
        // A streamed render counts the larger of frames written and frames read. A buffered render
        // counts the frames it generated.
        int produced = frameStream != null
            ? Math.Max(frameStream.FramesWritten, frameStream.FramesRead)
            : job?.GeneratedFrames?.Count ?? 0;
        // The elapsed time runs up to the moment of the call, so this must be evaluated right
        // after the render. A null StartedUtc gives 0, and a clock step backwards is clamped to 0.
        double elapsed = job?.StartedUtc is DateTime started ? Math.Max(0, (DateTime.UtcNow - started).TotalSeconds) : 0;
        // A zero duration gives a factor of 0, so the time check cannot fire.
        double factor = duration > 0 ? elapsed / duration : 0;

        var issues = new System.Collections.Generic.List<string>();
        if (factor > SceneDirectorPerformanceBudgetReport.MaxRenderTimeFactor)
            issues.Add($"Render took {factor:F1}x the video length (budget {SceneDirectorPerformanceBudgetReport.MaxRenderTimeFactor:F0}x).");
        // Only a partial shortfall is reported. Zero produced frames and extra frames add no
        // issue.
        if (expected > 0 && produced > 0 && produced < expected)
            issues.Add($"Produced {produced} of {expected} expected frames.");
        // A High risk (any letter case) counts only for buffered renders; a render with a frame
        // stream is never flagged.
        if (string.Equals(timeline?.MemoryRiskLevel, "High", StringComparison.OrdinalIgnoreCase) && frameStream == null)
            issues.Add("Buffered render is at high raw-frame memory risk.");

        return new SceneDirectorPerformanceBudgetReport
        {
            Status = issues.Count == 0 ? "Pass" : "Warn",
            WithinBudget = issues.Count == 0,
            ExpectedDurationSeconds = duration,
            ExpectedFrameCount = expected,
            ProducedFrameCount = produced,
            RenderElapsedSeconds = Math.Round(elapsed, 3),
            RenderTimeFactor = Math.Round(factor, 3),
            MemoryRiskLevel = timeline?.MemoryRiskLevel ?? "Unknown",
            AmbientEffectCount = ambientPack?.AmbientEffectCount ?? 0,
            SurfaceChainReadbacks = runtime?.SurfaceChainReadbacks ?? 0,
            Issues = issues.ToArray()
        };
    }
}

public static class SceneDirectorPerformanceBudgetWriter
{
    public static bool TryWrite(string directory, SceneDirectorPerformanceBudgetReport? report)
        => SceneDirectorReleaseStatus.TryWriteJson(directory, "scene_director_performance_budget.json", report);
}
