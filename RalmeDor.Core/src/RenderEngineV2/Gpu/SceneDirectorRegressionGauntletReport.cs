using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public sealed class SceneDirectorRegressionCheck
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = "Pass";
    public string Detail { get; set; } = string.Empty;
}

/// <summary>
/// Fixed list of release checks for a Scene Director render; its status is the worst check.
/// </summary>
public sealed class SceneDirectorRegressionGauntletReport
{
    public string Status { get; set; } = "Pass";
    public bool Passed { get; set; } = true;
    public SceneDirectorRegressionCheck[] Checks { get; set; } = Array.Empty<SceneDirectorRegressionCheck>();
}

public static class SceneDirectorRegressionGauntletEvaluator
{
    /// <summary>
    /// A missing input makes its check pass, except the timeline, which fails when it has no
    /// frames.
    /// </summary>
    public static SceneDirectorRegressionGauntletReport Evaluate(
        RenderJob job,
        RenderTimelineContract? timeline,
        RenderExecutionMode mode,
        SceneDirectorDiagnosticGateReport? gate,
        SceneDirectorAmbientAcceptancePack? ambientPack,
        IReadOnlyList<SceneDirectorLocalEffectDiagnosticRecord>? localEffects,
        string[]? effectIds,
        SceneDirectorPerformanceBudgetReport? performanceBudget)
    {
        int localCount = localEffects?.Count ?? 0;
        // This order is the order the checks appear in the report.
        var checks = new List<SceneDirectorRegressionCheck>
        {
            Check("DiagnosticGate", gate?.Status ?? "Pass", gate?.CreatorSummary ?? "No Scene Director gate was evaluated."),
            Check("AmbientAcceptance", ambientPack?.Status ?? "Pass", ambientPack?.CreatorSummary ?? string.Empty),
            Check("PerformanceBudget", performanceBudget?.Status ?? "Pass", string.Join(" ", performanceBudget?.Issues ?? Array.Empty<string>())),
            Check("Timeline",
                (timeline?.ExpectedFrameCount ?? 0) > 0 ? "Pass" : "Fail",
                $"ExpectedFrames={timeline?.ExpectedFrameCount ?? 0}"),
            Check("ExecutionMode",
                localCount > 0 && mode == RenderExecutionMode.CpuFallback ? "Warn" : "Pass",
                $"Mode={mode}; LocalEffects={localCount}"),
            Check("EffectIds",
                (effectIds ?? Array.Empty<string>()).Any(string.IsNullOrWhiteSpace) ? "Warn" : "Pass",
                string.Join(",", effectIds ?? Array.Empty<string>()))
        };

        // The report status is the worst check. A "Warn" still counts as Passed; only "Fail" does
        // not.
        string status = SceneDirectorReleaseStatus.Worst(checks.Select(x => x.Status).ToArray());
        return new SceneDirectorRegressionGauntletReport
        {
            Status = status,
            Passed = status != "Fail",
            Checks = checks.ToArray()
        };
    }

    /// <summary>
    /// Each status goes through the same Worst call as the aggregate, and a null detail becomes
    /// empty.
    /// </summary>
    private static SceneDirectorRegressionCheck Check(string name, string status, string detail)
        => new() { Name = name, Status = SceneDirectorReleaseStatus.Worst(status), Detail = detail ?? string.Empty };
}

public static class SceneDirectorRegressionGauntletWriter
{
    public static bool TryWrite(string directory, SceneDirectorRegressionGauntletReport? report)
        => SceneDirectorReleaseStatus.TryWriteJson(directory, "scene_director_regression_gauntlet.json", report);
}
