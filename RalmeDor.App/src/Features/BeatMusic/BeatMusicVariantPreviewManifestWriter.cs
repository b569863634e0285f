/*
 * Defines the manifest records that BeatMusicVariantPreviewCacheManager serializes, and writes a
 * separate schema-tagged JSON manifest describing a card's variant previews. Write fills the card
 * defaults, creates the folder that BeatMusicVariantPreviewCacheLifecycle resolves for the card,
 * and serializes an anonymous object. That object combines the selected variant, music segment
 * timing, reroll seeds, favorites and per-variant preview states.
 */
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// The initializers keep string and array properties non-null when the property is absent from the
/// JSON being read.
/// </summary>
public sealed class BeatMusicVariantPreviewManifest
{
    public Guid CardId { get; set; }
    public string Fingerprint { get; set; } = string.Empty;
    public DateTime BuiltAtUtc { get; set; } = DateTime.UtcNow;
    public string SelectedVariant { get; set; } = string.Empty;
    public BeatMusicVariantPreviewManifestEntry[] Entries { get; set; } = Array.Empty<BeatMusicVariantPreviewManifestEntry>();
}

/// <summary>
/// A snapshot of one preview tile at the time WriteManifest ran.
/// </summary>
public sealed class BeatMusicVariantPreviewManifestEntry
{
    public string VariantName { get; set; } = string.Empty;
    public string Recipe { get; set; } = string.Empty;
    public string PreviewPath { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsReady { get; set; }
    public int AutoFxCount { get; set; }
    public string AutoFxSummary { get; set; } = string.Empty;
    public string ProductBadge { get; set; } = string.Empty;
    public string ProductSummary { get; set; } = string.Empty;
    public string EffectFamilySummary { get; set; } = string.Empty;
}

internal static class BeatMusicVariantPreviewManifestWriter
{
    /// <summary>
    /// Overwrites any existing file and returns its path.
    /// </summary>
    public static string Write(Guid cardId, BeatMusicCardData data)
    {
        data.EnsureFixDeckDefaults();
        string folder = BeatMusicVariantPreviewCacheLifecycle.ResolveCardPreviewFolder(cardId);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "beat_variant_preview_manifest.json");
        // With no naming policy, each property is written under its C# name. The explicit names
        // here are camelCase, while members taken directly from entries, such as Name, keep
        // PascalCase.
        var payload = new
        {
            schema = "RalmeDor.BeatMusic.VariantPreviewManifest",
            schemaVersion = 1,
            cardId,
            builtAtUtc = DateTime.UtcNow,
            selectedVariant = data.SelectedVariant,
            fingerprint = data.VariantPreviewSourceFingerprint,
            productPolish = BeatVariantProductPolishSummary.Build(data.SelectedVariant, string.Empty, data.EffectChips),
            dna = new { start = data.MusicSegmentStartSeconds, end = data.MusicSegmentEndSeconds, target = data.TargetShortDurationSeconds },
            exploration = new
            {
                generation = data.VariationGeneration,
                sceneSeed = data.SceneRerollSeed,
                effectSeed = data.EffectRerollSeed,
                rhythmSeed = data.RhythmRerollSeed,
                intent = data.VariationIntent,
                favoriteCount = data.FavoriteVariants.Count,
                favorites = data.FavoriteVariants.Select(f => new { f.FavoriteId, f.VariantName, f.Label, f.SavedAtUtc, f.VariationGeneration, f.VariationIntent }).ToArray(),
            },
            entries = data.VariantPreviewStates.Select(x => new
            {
                x.Name,
                x.Recipe,
                x.IsReady,
                x.IsBuilding,
                x.Status,
                x.PreviewPath,
                x.Fingerprint,
                x.CacheFolder,
                x.BuiltAtUtc,
                productPolish = BeatVariantProductPolishSummary.Build(x.Name, x.Recipe, data.EffectChips),
            }).ToArray(),
        };
        // Builds new indented options on every call, separate from the cache manager's shared
        // options.
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }
}
