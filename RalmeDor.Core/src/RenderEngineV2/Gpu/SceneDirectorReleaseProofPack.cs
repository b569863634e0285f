using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// What a release of this render rests on: the effects used and each report's verdict. Ready
/// only when no report failed.
/// </summary>
public sealed class SceneDirectorReleaseProofPack
{
    public Guid JobId { get; set; }
    public bool ReleaseReady { get; set; }
    public string Status { get; set; } = "Pass";
    public string DiagnosticGateStatus { get; set; } = "Pass";
    public string AmbientAcceptanceStatus { get; set; } = "Pass";
    public string RegressionGauntletStatus { get; set; } = "Pass";
    public string PerformanceBudgetStatus { get; set; } = "Pass";
    public int ExpectedFrameCount { get; set; }
    public string[] EffectIds { get; set; } = Array.Empty<string>();
    public string[] SceneDirectorLocalEffectIds { get; set; } = Array.Empty<string>();
    public int SurfaceChainReadbacks { get; set; }
}

public static class SceneDirectorReleaseProofPackBuilder
{
    public static SceneDirectorReleaseProofPack Build(
        RenderJob job,
        RenderTimelineContract? timeline,
        SceneDirectorDiagnosticGateReport? gate,
        SceneDirectorAmbientAcceptancePack? ambientPack,
        SceneDirectorRegressionGauntletReport? gauntlet,
        SceneDirectorPerformanceBudgetReport? performanceBudget,
        IReadOnlyList<SceneDirectorLocalEffectDiagnosticRecord>? localEffects,
        string[]? effectIds,
        GpuResourceRuntimeSnapshot? runtime)
    {
        // The worst of the four report statuses decides readiness. The timeline's frame count is
        // recorded but does not affect the status here.
        string status = SceneDirectorReleaseStatus.Worst(gate?.Status, ambientPack?.Status, gauntlet?.Status, performanceBudget?.Status);
        return new SceneDirectorReleaseProofPack
        {
            JobId = job?.JobId ?? Guid.Empty,
            ReleaseReady = status != "Fail",
            Status = status,
            DiagnosticGateStatus = gate?.Status ?? "Pass",
            AmbientAcceptanceStatus = ambientPack?.Status ?? "Pass",
            RegressionGauntletStatus = gauntlet?.Status ?? "Pass",
            PerformanceBudgetStatus = performanceBudget?.Status ?? "Pass",
            ExpectedFrameCount = timeline?.ExpectedFrameCount ?? 0,
            EffectIds = effectIds ?? Array.Empty<string>(),
            SceneDirectorLocalEffectIds = (localEffects ?? Array.Empty<SceneDirectorLocalEffectDiagnosticRecord>())
                .Where(x => x != null)
                .Select(x => x.EffectId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            SurfaceChainReadbacks = runtime?.SurfaceChainReadbacks ?? 0
        };
    }
}

public static class SceneDirectorReleaseProofPackWriter
{
    public static bool TryWrite(string directory, SceneDirectorReleaseProofPack? pack)
        => SceneDirectorReleaseStatus.TryWriteJson(directory, "scene_director_release_proof_pack.json", pack);
}
