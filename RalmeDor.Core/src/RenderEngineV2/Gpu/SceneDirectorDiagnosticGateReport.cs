using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// The combined Scene Director gate of one render: the HeroFX diagnostic summary and the ambient
/// quality gate over the same local effect records. Fail outranks Warn, Warn outranks Pass.
/// </summary>
public sealed class SceneDirectorDiagnosticGateReport
{
    public bool Passed { get; set; }
    public string Status { get; set; } = "Pass";
    public int LocalEffectCount { get; set; }
    public int HardFailureCount { get; set; }
    public int WarningCount { get; set; }
    public string[] FailureCodes { get; set; } = Array.Empty<string>();
    public string CreatorSummary { get; set; } = string.Empty;
    public SceneDirectorHeroFxDiagnosticSummary HeroFx { get; set; } = new();
    public SceneDirectorAmbientQualityGateReport AmbientQualityGate { get; set; } = SceneDirectorAmbientQualityGateReport.Empty();

    public static SceneDirectorDiagnosticGateReport Evaluate(IReadOnlyList<SceneDirectorLocalEffectDiagnosticRecord> records)
    {
        var rows = records ?? Array.Empty<SceneDirectorLocalEffectDiagnosticRecord>();
        var heroFx = SceneDirectorHeroFxDiagnosticCoordinator.Evaluate(rows);
        var ambient = SceneDirectorAmbientQualityGateEvaluator.Evaluate(rows);
        string status = SceneDirectorReleaseStatus.Worst(heroFx.Status, ambient.Status);
        return new SceneDirectorDiagnosticGateReport
        {
            Passed = status == "Pass",
            Status = status,
            LocalEffectCount = rows.Count(x => x != null),
            HardFailureCount = heroFx.HardFailureCount + ambient.HardFailureCount,
            WarningCount = heroFx.WarningCount + ambient.WarningCount,
            FailureCodes = heroFx.FailureCodes.Concat(ambient.FailureCodes).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            CreatorSummary = status == "Pass" ? "Scene Director effects passed their diagnostic gate." : heroFx.Status != "Pass" ? heroFx.CreatorSummary : ambient.CreatorSummary,
            HeroFx = heroFx,
            AmbientQualityGate = ambient
        };
    }
}

/// <summary>
/// Status ordering and file output shared by the Scene Director release reports.
/// </summary>
internal static class SceneDirectorReleaseStatus
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// "Fail" beats "Warn" beats "Pass"; anything else counts as "Warn".
    /// </summary>
    public static string Worst(params string?[] statuses)
    {
        int worst = 0;
        foreach (var s in statuses)
        {
            int rank = string.Equals(s, "Pass", StringComparison.OrdinalIgnoreCase) ? 0
                : string.Equals(s, "Fail", StringComparison.OrdinalIgnoreCase) ? 2
                : 1;
            worst = Math.Max(worst, rank);
        }
        return worst == 0 ? "Pass" : worst == 1 ? "Warn" : "Fail";
    }

    /// <summary>
    /// Writes the report as indented JSON; a null report, a blank folder or an IO failure writes
    /// nothing and returns false, so diagnostics never fail a render.
    /// </summary>
    public static bool TryWriteJson(string directory, string fileName, object? report)
    {
        if (report == null || string.IsNullOrWhiteSpace(directory)) return false;
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, fileName), JsonSerializer.Serialize(report, report.GetType(), JsonOptions));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
