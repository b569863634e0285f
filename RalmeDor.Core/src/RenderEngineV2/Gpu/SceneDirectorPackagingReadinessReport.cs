using System;
using System.Collections.Generic;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Whether the render can be packaged for posting: the proof pack must be release-ready, the
/// timeline must hold frames and the job must name an output file.
/// </summary>
public sealed class SceneDirectorPackagingReadinessReport
{
    public bool Ready { get; set; }
    public string Status { get; set; } = "Pass";
    public string OutputPath { get; set; } = string.Empty;
    public string[] Blockers { get; set; } = Array.Empty<string>();
    public string[] Warnings { get; set; } = Array.Empty<string>();
}

public static class SceneDirectorPackagingReadinessEvaluator
{
    /// <summary>
    /// Only three conditions block: a proof pack that is not release-ready, a timeline without
    /// frames, and an empty output path. The gate, the ambient pack and the budget add only
    /// warnings.
    /// </summary>
    public static SceneDirectorPackagingReadinessReport Evaluate(
        RenderJob job,
        RenderTimelineContract? timeline,
        SceneDirectorDiagnosticGateReport? gate,
        SceneDirectorAmbientAcceptancePack? ambientPack,
        SceneDirectorRegressionGauntletReport? gauntlet,
        SceneDirectorPerformanceBudgetReport? performanceBudget,
        SceneDirectorReleaseProofPack? proofPack,
        IReadOnlyList<SceneDirectorLocalEffectDiagnosticRecord>? localEffects,
        string[]? effectIds,
        GpuResourceRuntimeSnapshot? runtime)
    {
        var blockers = new List<string>();
        var warnings = new List<string>();
        string outputPath = job?.OutputSettings?.OutputPath ?? string.Empty;

        // A null proof pack does not block; only one that exists and is not ReleaseReady does.
        if (proofPack != null && !proofPack.ReleaseReady)
            blockers.Add("Release proof pack failed: " + proofPack.Status + ".");
        // A null timeline counts as zero frames and blocks.
        if ((timeline?.ExpectedFrameCount ?? 0) <= 0)
            blockers.Add("Timeline has no frames.");
        if (string.IsNullOrWhiteSpace(outputPath))
            blockers.Add("Output path is empty.");
        // Only the exact, case-sensitive status "Warn" is matched here.
        if (gate != null && gate.Status == "Warn")
            warnings.Add("Scene Director diagnostic gate has warnings.");
        if (ambientPack != null && ambientPack.Status == "Warn")
            warnings.Add("Ambient acceptance has warnings.");
        if (performanceBudget != null && !performanceBudget.WithinBudget)
            warnings.Add("Render is over its performance budget.");

        return new SceneDirectorPackagingReadinessReport
        {
            Ready = blockers.Count == 0,
            Status = blockers.Count > 0 ? "Fail" : warnings.Count > 0 ? "Warn" : "Pass",
            OutputPath = outputPath,
            Blockers = blockers.ToArray(),
            Warnings = warnings.ToArray()
        };
    }
}

public static class SceneDirectorPackagingReadinessWriter
{
    public static bool TryWrite(string directory, SceneDirectorPackagingReadinessReport? report)
        => SceneDirectorReleaseStatus.TryWriteJson(directory, "scene_director_packaging_readiness.json", report);
}
