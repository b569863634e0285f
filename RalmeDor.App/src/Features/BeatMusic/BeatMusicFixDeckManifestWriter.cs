/*
 * Snapshots a beat-music card's Fix Deck state as indented JSON. Write fills defaults, creates the
 * card's preview folder, and overwrites one fixed-name file on each call. It then stores that
 * file's path back on the card data and returns it.
 */
using System.IO;
using System.Text.Json;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Persistent sidecar for Fix Deck state — survives preview cache regeneration and helps diagnostics/prune.
/// </summary>
internal static class BeatMusicFixDeckManifestWriter
{
    /// <summary>
    /// Exceptions from creating the folder or writing the file are not caught here. The card data
    /// is left unchanged if the write fails, except that defaults have already been applied.
    /// </summary>
    public static string Write(Guid cardId, BeatMusicCardData data, string? activePreviewPath, string reason)
    {
        // Runs first so the fields and collections read into the payload are in their
        // default-filled state.
        data.EnsureFixDeckDefaults();
        var folder = BeatMusicVariantPreviewCacheLifecycle.ResolveCardPreviewFolder(cardId);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "beat_fix_deck_manifest.json");

        // Anonymous members take their property names from the source members. ActivePreviewPath
        // falls back from the argument to LastPreviewPath and then to an empty string.
        var payload = new
        {
            Schema = "RalmeDor.BeatMusic.FixDeckManifest",
            Version = 1,
            CardId = cardId,
            UpdatedAtUtc = DateTime.UtcNow,
            Reason = reason ?? string.Empty,
            data.SelectedVariant,
            ActivePreviewPath = activePreviewPath ?? data.LastPreviewPath ?? string.Empty,
            Segment = new
            {
                data.MusicSegmentStartSeconds,
                data.MusicSegmentEndSeconds,
                data.TargetShortDurationSeconds
            },
            Rerolls = new
            {
                data.VariationGeneration,
                data.SceneRerollSeed,
                data.EffectRerollSeed,
                data.RhythmRerollSeed,
                data.VariationIntent,
                data.SelectedFavoriteId,
                FavoriteCount = data.FavoriteVariants.Count
            },
            Variants = data.VariantPreviewStates.Select(v => new
            {
                v.Name,
                v.Recipe,
                v.IsReady,
                v.Status,
                v.PreviewPath,
                v.Fingerprint,
                v.CacheFolder,
                v.BuiltAtUtc
            }).ToArray(),
            Favorites = data.FavoriteVariants.Select(f => new
            {
                f.FavoriteId,
                f.VariantName,
                f.Label,
                f.PreviewPath,
                f.SavedAtUtc,
                f.VariationGeneration,
                f.VariationIntent
            }).ToArray()
        };

        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        data.BeatFixDeckManifestPath = path;
        return path;
    }
}
