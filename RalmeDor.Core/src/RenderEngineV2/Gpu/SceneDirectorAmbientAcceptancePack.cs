using System;
using System.Linq;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// One acceptance row per ambient effect, copied field by field from the matching ambient gate
/// item.
/// </summary>
public sealed class SceneDirectorAmbientAcceptanceItem
{
    public string EffectId { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string State { get; set; } = string.Empty;
    public string FirstFailureCode { get; set; } = string.Empty;
    public double OverallScore { get; set; }
}

/// <summary>
/// Acceptance view of the ambient quality gate: one line per ambient effect and the verdict.
/// </summary>
public sealed class SceneDirectorAmbientAcceptancePack
{
    public bool Accepted { get; set; }
    public string Status { get; set; } = "Pass";
    public int AmbientEffectCount { get; set; }
    public int HardFailureCount { get; set; }
    public string[] FailureCodes { get; set; } = Array.Empty<string>();
    public string CreatorSummary { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public SceneDirectorAmbientAcceptanceItem[] Items { get; set; } = Array.Empty<SceneDirectorAmbientAcceptanceItem>();

    /// <summary>
    /// A render without an ambient layer counts as accepted with status "Pass", so it never blocks
    /// the reports built on this pack.
    /// </summary>
    public static SceneDirectorAmbientAcceptancePack Empty() => new()
    {
        Accepted = true,
        Status = "Pass",
        CreatorSummary = "No Ambient layer was present in this render.",
        Recommendation = "No action required for this render."
    };
}

public static class SceneDirectorAmbientAcceptancePackBuilder
{
    public static SceneDirectorAmbientAcceptancePack Build(SceneDirectorDiagnosticGateReport? gate)
    {
        var ambient = gate?.AmbientQualityGate;
        // A null gate, a missing ambient gate and a zero effect count all give the Empty pack,
        // whatever ambient.Passed says.
        if (ambient == null || ambient.AmbientEffectCount == 0)
            return SceneDirectorAmbientAcceptancePack.Empty();

        return new SceneDirectorAmbientAcceptancePack
        {
            Accepted = ambient.Passed,
            Status = ambient.Status,
            AmbientEffectCount = ambient.AmbientEffectCount,
            HardFailureCount = ambient.HardFailureCount,
            FailureCodes = ambient.FailureCodes,
            CreatorSummary = ambient.CreatorSummary,
            Recommendation = ambient.Recommendation,
            Items = ambient.Items.Select(x => new SceneDirectorAmbientAcceptanceItem
            {
                EffectId = x.EffectId,
                EventId = x.EventId,
                StartSeconds = x.StartSeconds,
                EndSeconds = x.EndSeconds,
                State = x.State,
                FirstFailureCode = x.FirstFailureCode,
                OverallScore = x.OverallScore
            }).ToArray()
        };
    }
}

public static class SceneDirectorAmbientAcceptancePackWriter
{
    public static bool TryWrite(string directory, SceneDirectorAmbientAcceptancePack? pack)
        => SceneDirectorReleaseStatus.TryWriteJson(directory, "scene_director_ambient_acceptance_pack.json", pack);
}
