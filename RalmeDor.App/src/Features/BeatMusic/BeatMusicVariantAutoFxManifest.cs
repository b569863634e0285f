/*
 * Saves a beat-music variant's auto-FX plan as a JSON sidecar next to its preview file and reads
 * it back. Write turns each plan effect into a manifest entry with rounded timings and a resolved
 * target and family. It also adds a polish summary and saves the result beside the preview.
 * TryRead loads that sidecar. HasUsableManifest accepts it only when the version, the variant name
 * and the effect counts agree, so a stale or partial file counts as absent.
 */
using System.IO;
using System.Text.Json;

namespace RalmeDor.App.Features.BeatMusic;

internal sealed class BeatMusicVariantAutoFxManifest
{
    /// <summary>
    /// HasUsableManifest compares against this same literal, so a manifest built with the default
    /// passes that check. Changing one without the other makes every saved manifest unusable.
    /// </summary>
    public string Version { get; set; } = "VariantDirectorV8FourVariantLowResCompositeSafety";
    public Guid CardId { get; set; }
    public string VariantName { get; set; } = string.Empty;
    public string StrategyLabel { get; set; } = string.Empty;
    public string PreviewPath { get; set; } = string.Empty;
    public DateTime BuiltAtUtc { get; set; } = DateTime.UtcNow;
    public string Summary { get; set; } = string.Empty;
    public string ProductBadge { get; set; } = string.Empty;
    public string ProductSummary { get; set; } = string.Empty;
    public string EffectFamilySummary { get; set; } = string.Empty;
    public BeatVariantProductPolishProof ProductProof { get; set; } = new();
    /// <summary>
    /// EffectCount is stored apart from Effects so that a reader can spot an entry list that does
    /// not match the plan's count.
    /// </summary>
    public int EffectCount { get; set; }
    public List<BeatMusicVariantAutoFxManifestEntry> Effects { get; set; } = new();
}

internal sealed class BeatMusicVariantAutoFxManifestEntry
{
    public double TimeSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public double Intensity { get; set; }
    public string Name { get; set; } = string.Empty;
    public string EffectId { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string TriggerMode { get; set; } = string.Empty;
    public string RenderScope { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
    public bool VerifiedFirstClass { get; set; }
    public bool LegacyAlias { get; set; }
    public string Reason { get; set; } = string.Empty;
}

internal static class BeatMusicVariantAutoFxManifestStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Returns false in any of these cases: the file is missing or unreadable, the version differs,
    /// the stored variant name differs ordinally from the normalized requested name, there are no
    /// effects, or the entry count disagrees with EffectCount.
    /// </summary>
    public static bool HasUsableManifest(string previewPath, string variantName)
    {
        return TryRead(previewPath, out var manifest) &&
               string.Equals(manifest.Version, "VariantDirectorV8FourVariantLowResCompositeSafety", StringComparison.Ordinal) &&
               string.Equals(manifest.VariantName, BeatMusicVariantStrategy.Normalize(variantName), StringComparison.Ordinal) &&
               manifest.EffectCount > 0 &&
               manifest.Effects.Count == manifest.EffectCount;
    }

    public static void Write(Guid cardId, string previewPath, BeatMusicVariantAutoFxPlan plan)
    {
        // With no preview path there is nowhere to put the sidecar, so nothing is written and no
        // error is raised.
        if (string.IsNullOrWhiteSpace(previewPath))
        {
            return;
        }

        // Times, durations and intensities are rounded to three decimals, so 1.23456 s becomes
        // 1.235. Target falls back to the dance target region when the anchor target is blank or
        // whitespace.
        var entries = plan.Effects
            .Select(chip => new BeatMusicVariantAutoFxManifestEntry
            {
                Name = chip.Name,
                EffectId = chip.EffectId,
                TimeSeconds = Math.Round(chip.TimeSeconds, 3),
                DurationSeconds = Math.Round(chip.DurationSeconds, 3),
                Intensity = Math.Round(chip.Intensity, 3),
                Target = string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget) ? chip.DanceTargetRegion : chip.BeatLabAnchorTarget,
                TriggerMode = chip.BeatLabTriggerMode,
                RenderScope = chip.BeatLabRenderScope,
                Family = BeatVariantProductPolishSummary.ResolveFamily(chip.EffectId, chip.Name, chip.EffectFitFamily),
                VerifiedFirstClass = BeatVariantProductPolishSummary.IsVerifiedFirstClass(chip.EffectId, chip.Name),
                LegacyAlias = BeatVariantProductPolishSummary.IsLegacyAlias(chip.EffectId, chip.Name),
                Reason = chip.EffectFitReason
            })
            .ToList();

        var polishProof = BeatVariantProductPolishSummary.Build(plan.VariantName, plan.StrategyLabel, plan.Effects);

        var manifest = new BeatMusicVariantAutoFxManifest
        {
            CardId = cardId,
            VariantName = plan.VariantName,
            StrategyLabel = plan.StrategyLabel,
            PreviewPath = previewPath,
            BuiltAtUtc = DateTime.UtcNow,
            EffectCount = plan.Effects.Count,
            Summary = plan.Summary,
            ProductBadge = polishProof.ProductBadge,
            ProductSummary = polishProof.ProductSummary,
            EffectFamilySummary = polishProof.EffectFamilySummary,
            ProductProof = polishProof,
            Effects = entries
        };

        // Creates the preview's folder if needed so the write does not fail. An existing sidecar
        // is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(GetManifestPath(previewPath))!);
        File.WriteAllText(GetManifestPath(previewPath), JsonSerializer.Serialize(manifest, JsonOptions));
    }

    public static bool TryRead(string previewPath, out BeatMusicVariantAutoFxManifest manifest)
    {
        // The out value gets a default object before any early return, so callers never receive
        // null, even when the method returns false.
        manifest = new BeatMusicVariantAutoFxManifest();
        if (string.IsNullOrWhiteSpace(previewPath))
        {
            return false;
        }

        var manifestPath = GetManifestPath(previewPath);
        if (!File.Exists(manifestPath))
        {
            return false;
        }

        // Any read or parse failure returns false instead of throwing. A JSON null still returns
        // true with a default manifest, which HasUsableManifest then rejects because its
        // EffectCount is zero.
        try
        {
            manifest = JsonSerializer.Deserialize<BeatMusicVariantAutoFxManifest>(File.ReadAllText(manifestPath), JsonOptions) ?? new BeatMusicVariantAutoFxManifest();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string GetManifestPath(string previewPath)
    {
        // When GetDirectoryName yields null, the app's base directory is used. For example,
        // C:\clips\take1.mp4 maps to C:\clips\take1.auto_fx.json.
        var directory = Path.GetDirectoryName(previewPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        var baseName = Path.GetFileNameWithoutExtension(previewPath);
        return Path.Combine(directory, baseName + ".auto_fx.json");
    }
}
