/*
 * Writes one indented JSON file for each resolved target resolution into a diagnostics folder
 * under local application data. The file records the winner, the target's fields, the guard
 * snapshot and confidence counts from the profile. Null or unresolved resolutions write nothing.
 * Every failure, including a failure to create the folder or serialize, is swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal static class SharedTargetResolveDebugWriter
{
    /// <summary>
    /// The folder path is computed once per process from the user's LocalApplicationData folder.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeDor",
        "diagnostics",
        "evidence",
        "target_resolve");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void Write(
        SharedTargetResolution resolution,
        SharedTargetReliabilitySnapshot guard,
        MediaTargetEvidenceProfile? profile)
    {
        // Unresolved results, such as those from SharedTargetResolution.Unresolved, are skipped
        // entirely.
        if (resolution is null || !resolution.Resolved)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Root);
            var sourceName = string.IsNullOrWhiteSpace(resolution.SourcePath)
                ? "unknown"
                : Path.GetFileNameWithoutExtension(resolution.SourcePath);
            // Only letters, digits, '-' and '_' are kept, then underscores are trimmed from the
            // ends. For example, "my clip (1)" becomes "myclip1".
            var safeSource = new string((sourceName ?? "unknown").Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray()).Trim('_');
            // A name with no allowed characters still gets a usable file name.
            if (string.IsNullOrWhiteSpace(safeSource))
            {
                safeSource = "source";
            }

            // Names include the UTC time down to milliseconds; the payload's UtcNow is read
            // separately and can differ slightly.
            var path = Path.Combine(Root, $"target_resolve_{safeSource}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.json");
            var payload = new
            {
                UtcNow = DateTime.UtcNow,
                Context = resolution.Context,
                SourcePath = resolution.SourcePath,
                WinnerSource = resolution.WinnerSource,
                WinnerScore = resolution.WinnerScore,
                Confidence = resolution.Confidence,
                UsedFallback = resolution.UsedFallback,
                BadLightGuardApplied = resolution.BadLightGuardApplied,
                Stabilized = resolution.Stabilized,
                Target = new
                {
                    resolution.Target.Kind,
                    resolution.Target.SourceKind,
                    resolution.Target.SourceSystem,
                    resolution.Target.Label,
                    resolution.Target.XNorm,
                    resolution.Target.YNorm,
                    resolution.Target.WidthNorm,
                    resolution.Target.HeightNorm,
                    resolution.Target.RadiusNorm,
                    resolution.Target.Confidence,
                    resolution.Target.TemporalStability,
                    resolution.Target.Reason,
                    resolution.Target.Tags,
                    resolution.Target.NumericHints
                },
                Guard = guard,
                Profile = new
                {
                    TargetCount = profile?.Targets?.Count ?? 0,
                    EventCount = profile?.Events?.Count ?? 0,
                    HighConfidenceTargetCount = profile?.Targets?.Count(x => x.Confidence >= 0.72) ?? 0,
                    MediumConfidenceTargetCount = profile?.Targets?.Count(x => x.Confidence >= 0.42 && x.Confidence < 0.72) ?? 0
                },
                resolution.Diagnostics
            };

            File.WriteAllText(path, JsonSerializer.Serialize(payload, JsonOptions));
        }
        catch
        {
            // Shared target diagnostics are best-effort and must never affect render/export.
        }
    }
}
