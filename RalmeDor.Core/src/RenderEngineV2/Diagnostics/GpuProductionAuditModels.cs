/*
 * Turns GPU production checks into severity-tagged findings, rolls them up into a scored report
 * and writes that report to disk. Findings come from the GpuProductionAuditItem factory methods,
 * which turn null text into empty strings. GpuProductionAuditReport.FromItems counts the findings
 * per severity, works out a 0–100 score and an overall status, and builds a one-line summary.
 * GpuProductionAuditWriter.TryWrite then saves the report as indented JSON plus a plain-text
 * listing in the given folder, and swallows any error so a render is never interrupted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeDor.Core.RenderEngineV2.Diagnostics;

public sealed class GpuProductionAuditItem
{
    public string Category { get; set; } = string.Empty;
    public GpuProductionAuditSeverity Severity { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;

    /// <summary>
    /// Pass findings never carry a recommendation, and Info makes details and recommendation
    /// optional. Warning and Fail require both arguments, but null is still accepted and emptied by
    /// Create.
    /// </summary>
    public static GpuProductionAuditItem Pass(string category, string title, string details = "") => Create(category, GpuProductionAuditSeverity.Pass, title, details, string.Empty);
    public static GpuProductionAuditItem Info(string category, string title, string details = "", string recommendation = "") => Create(category, GpuProductionAuditSeverity.Info, title, details, recommendation);
    public static GpuProductionAuditItem Warning(string category, string title, string details, string recommendation) => Create(category, GpuProductionAuditSeverity.Warning, title, details, recommendation);
    public static GpuProductionAuditItem Fail(string category, string title, string details, string recommendation) => Create(category, GpuProductionAuditSeverity.Fail, title, details, recommendation);

    /// <summary>
    /// Every factory goes through here, so BuildText and serialization never see a null text field.
    /// </summary>
    private static GpuProductionAuditItem Create(string category, GpuProductionAuditSeverity severity, string title, string details, string recommendation)
        => new()
        {
            Category = category ?? string.Empty,
            Severity = severity,
            Title = title ?? string.Empty,
            Details = details ?? string.Empty,
            Recommendation = recommendation ?? string.Empty
        };
}

public sealed class GpuProductionAuditReport
{
    public System.DateTime CreatedUtc { get; set; } = System.DateTime.UtcNow;
    public string Scope { get; set; } = "GPU Native A-J + Hybrid Production Audit";
    public string OverallStatus { get; set; } = "Unknown";
    public int Score { get; set; }
    public string Summary { get; set; } = string.Empty;
    public int Passes { get; set; }
    public int Infos { get; set; }
    public int Warnings { get; set; }
    public int Failures { get; set; }
    public bool CrossVendorSafe { get; set; }
    public bool RuntimeConfirmed { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a report built without FromItems still enumerates safely.
    /// </summary>
    public IReadOnlyList<GpuProductionAuditItem> Items { get; set; } = System.Array.Empty<GpuProductionAuditItem>();

    public static GpuProductionAuditReport FromItems(IEnumerable<GpuProductionAuditItem> source, bool crossVendorSafe, bool runtimeConfirmed)
    {
        // A null source becomes an empty array, and materializing it once lets the four Count
        // passes reuse the same items.
        var items = (source ?? System.Array.Empty<GpuProductionAuditItem>()).ToArray();
        int fails = items.Count(x => x.Severity == GpuProductionAuditSeverity.Fail);
        int warns = items.Count(x => x.Severity == GpuProductionAuditSeverity.Warning);
        int infos = items.Count(x => x.Severity == GpuProductionAuditSeverity.Info);
        int passes = items.Count(x => x.Severity == GpuProductionAuditSeverity.Pass);
        // Each failure costs 22 points, each warning 7 and each info 2, while passes cost nothing.
        // Example: 1 fail, 2 warnings and 3 infos give 100-22-14-6 = 58, and five failures give
        // -10, which is clamped to 0.
        int score = System.Math.Clamp(100 - fails * 22 - warns * 7 - infos * 2, 0, 100);
        // The status comes from the worst severity present, not from the score: any failure wins,
        // then any warning, and infos alone still yield Pass. An empty list gives Pass with score
        // 100.
        string status = fails > 0 ? "Fail" : warns > 0 ? "Warning" : "Pass";
        return new GpuProductionAuditReport
        {
            CreatedUtc = System.DateTime.UtcNow,
            OverallStatus = status,
            Score = score,
            Passes = passes,
            Infos = infos,
            Warnings = warns,
            Failures = fails,
            CrossVendorSafe = crossVendorSafe,
            RuntimeConfirmed = runtimeConfirmed,
            Items = items,
            Summary = $"{status}: score {score}/100, pass/info/warn/fail {passes}/{infos}/{warns}/{fails}. CrossVendorSafe={crossVendorSafe}. RuntimeConfirmed={runtimeConfirmed}."
        };
    }
}

public static class GpuProductionAuditWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static void TryWrite(string directory, GpuProductionAuditReport report)
    {
        // A null report or a blank directory is skipped without writing anything.
        if (report == null || string.IsNullOrWhiteSpace(directory)) return;
        try
        {
            // Both files have fixed names and are overwritten, so each call replaces the previous
            // audit in that folder. If the JSON write throws, the text file is not written.
            System.IO.Directory.CreateDirectory(directory);
            string jsonPath = System.IO.Path.Combine(directory, "gpu_production_audit.json");
            string txtPath = System.IO.Path.Combine(directory, "gpu_production_audit.txt");
            System.IO.File.WriteAllText(jsonPath, JsonSerializer.Serialize(report, JsonOptions));
            System.IO.File.WriteAllText(txtPath, BuildText(report));
        }
        catch
        {
            // Diagnostics must never fail a render.
        }
    }

    /// <summary>
    /// The text starts with the scope line, the summary line and a blank line. Each item then gets
    /// a "[Severity] Category - Title" header, followed by an indented details line and a "Fix:"
    /// line only when those are non-blank.
    /// </summary>
    private static string BuildText(GpuProductionAuditReport report)
    {
        var lines = new List<string>
        {
            report.Scope,
            report.Summary,
            string.Empty
        };
        foreach (var item in report.Items ?? System.Array.Empty<GpuProductionAuditItem>())
        {
            lines.Add($"[{item.Severity}] {item.Category} - {item.Title}");
            if (!string.IsNullOrWhiteSpace(item.Details)) lines.Add("  " + item.Details);
            if (!string.IsNullOrWhiteSpace(item.Recommendation)) lines.Add("  Fix: " + item.Recommendation);
        }
        return string.Join(System.Environment.NewLine, lines);
    }
}
