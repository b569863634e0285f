/*
 * Turns an ambient segment bake manifest into a playback playlist. Each bake request becomes one
 * item in timeline order, and an item is marked as baked only when its expected output file exists
 * on disk at build time. The playlist copies the manifest's plan hashes and counts its baked
 * items. Its hash is built from the manifest hashes plus every item's hashes, paths, flags and
 * offsets, so rebuilding after outputs appear on disk yields a different PlaylistHash. The
 * playback policy is fixed to StrictBaked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace RalmeDor.App.Features.SceneDirector;
internal static class SceneDirectorAmbientSegmentPlaylistBuilder
{
    public static SceneDirectorAmbientSegmentPlaylist Build(SceneDirectorAmbientSegmentBakeManifest? manifest)
    {
        // A null manifest is replaced by a default one, so the reads of Requests and the manifest
        // hashes below need no null checks.
        manifest ??= new SceneDirectorAmbientSegmentBakeManifest();
        var items = new List<SceneDirectorAmbientSegmentPlaylistItem>();
        // Ordering by start time, then by EventId, fixes the item order, which matters because
        // BuildPlaylistHash feeds items in list order. For example, two requests that both start
        // at 4.0 s are ordered by EventId.
        foreach (var request in manifest.Requests.OrderBy(x => x.SegmentStartSeconds).ThenBy(x => x.EventId))
        {
            // Both a non-blank path and an existing file are required, so a request whose bake has
            // not run yet keeps an empty PlaybackSourcePath and UsesBakedOutput false.
            var hasBaked = !string.IsNullOrWhiteSpace(request.ExpectedOutputPath) && File.Exists(request.ExpectedOutputPath);
            var proofFolder = SceneDirectorAmbientSegmentBakeArtifacts.ResolveProofFolder(manifest.CleanBasePreviewPath, request);
            items.Add(new SceneDirectorAmbientSegmentPlaylistItem
            {
                RequestId = request.RequestId,
                EventId = request.EventId,
                EffectId = request.EffectId,
                SegmentHash = request.SegmentHash,
                AmbientLayerPayloadHash = request.AmbientLayerPayloadHash,
                MaterialBindingProofHash = request.MaterialBindingProofHash,
                MaterialVersionHash = request.MaterialVersionHash,
                MapVersionHash = request.MapVersionHash,
                DepthMapHash = request.DepthMapHash,
                SupportMapHash = request.SupportMapHash,
                ProtectionMapHash = request.ProtectionMapHash,
                PlaybackSourcePath = hasBaked ? request.ExpectedOutputPath : string.Empty,
                MaterializedInputPath = request.MaterializedInputPath,
                ExpectedBakedOutputPath = request.ExpectedOutputPath,
                UsesMaterializedInput = false,
                UsesBakedOutput = hasBaked,
                TimelineStartSeconds = request.SegmentStartSeconds,
                TimelineEndSeconds = request.SegmentEndSeconds,
                SourceOffsetSeconds = request.SourceOffsetSeconds,
                PlaybackOffsetSeconds = 0.0,
                ProofSummaryPath = string.IsNullOrWhiteSpace(proofFolder) ? string.Empty : Path.Combine(proofFolder, "proof_summary.json")
            });
        }
        // AllItemsUseBakedOutput is false for an empty list, because All alone would be true on no
        // items. MaterializedInputCount is always 0, because every item sets UsesMaterializedInput
        // to false.
        return new SceneDirectorAmbientSegmentPlaylist
        {
            PlaylistHash = BuildPlaylistHash(manifest, items),
            ManifestHash = manifest.ManifestHash,
            RenderPlanHash = manifest.RenderPlanHash,
            SegmentPlanHash = manifest.SegmentPlanHash,
            CleanBasePreviewPath = manifest.CleanBasePreviewPath,
            PlaybackPolicy = "StrictBaked",
            TotalDurationSeconds = manifest.TotalDurationSeconds,
            ItemCount = items.Count,
            MaterializedInputCount = items.Count(x => x.UsesMaterializedInput),
            BakedOutputCount = items.Count(x => x.UsesBakedOutput),
            AllItemsUseBakedOutput = items.Count > 0 && items.All(x => x.UsesBakedOutput),
            Items = items
        };
    }

    /// <summary>
    /// Collects ordered tokens for SceneDirectorAmbientPlanHash.Build: two fixed labels, the
    /// manifest hashes and clean base asset id, then seventeen fields per item. Changing the
    /// labels, the token order or the item order changes the hash. Fields not added here, such as
    /// the timeline bounds, EventId and EffectId, leave it unchanged.
    /// </summary>
    private static string BuildPlaylistHash(
        SceneDirectorAmbientSegmentBakeManifest manifest,
        IReadOnlyList<SceneDirectorAmbientSegmentPlaylistItem> items)
    {
        var tokens = new List<object?>
        {
            "sd-ambient-truth-v1",
            "AmbientSegmentPlaylistV2",
            manifest.ManifestHash,
            manifest.RenderPlanHash,
            manifest.SegmentPlanHash,
            manifest.CleanBaseAssetId
        };
        foreach (var item in items)
        {
            tokens.Add(item.RequestId);
            tokens.Add(item.SegmentHash);
            tokens.Add(item.AmbientLayerPayloadHash);
            tokens.Add(item.MaterialBindingProofHash);
            tokens.Add(item.MaterialVersionHash);
            tokens.Add(item.MapVersionHash);
            tokens.Add(item.DepthMapHash);
            tokens.Add(item.SupportMapHash);
            tokens.Add(item.ProtectionMapHash);
            tokens.Add(item.PlaybackSourcePath);
            tokens.Add(item.MaterializedInputPath);
            tokens.Add(item.ExpectedBakedOutputPath);
            tokens.Add(item.UsesMaterializedInput);
            tokens.Add(item.UsesBakedOutput);
            tokens.Add(item.SourceOffsetSeconds);
            tokens.Add(item.PlaybackOffsetSeconds);
            tokens.Add(item.ProofSummaryPath);
        }
        return SceneDirectorAmbientPlanHash.Build(tokens.ToArray());
    }
}
