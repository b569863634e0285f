/*
 * Builds an ambient render plan by pairing each segment of a segment plan with the earliest track
 * range that shares its event id, giving one item per segment. From those items it derives a chain
 * of hashes: event set, layer set, a clean-base asset id, a shared identity hash, preview and
 * final role hashes, a contract hash binding them, and the overall plan hash. Each later hash
 * takes earlier ones as inputs, so a change in any item field a hash reads changes every hash
 * built on it. A null track or segment plan is replaced by an empty one, giving a plan with no
 * items and HasAtmosphere false.
 */
using System.IO;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientRenderPlanBuilder
{
    public static SceneDirectorAmbientRenderPlan Build(
        string? cleanBasePreviewPath,
        SceneDirectorAtmosphereTrack track,
        SceneDirectorAtmosphereSegmentPlan segmentPlan,
        string qualityTier = "SharedPreviewFinalTruth")
    {
        track ??= new SceneDirectorAtmosphereTrack();
        segmentPlan ??= new SceneDirectorAtmosphereSegmentPlan();
        // Several ranges with the same SourceEventId collapse to the one with the smallest
        // StartSeconds, e.g. ranges starting at 4.0 and 1.5 for one event keep the 1.5 range;
        // OrderBy is stable, so on a tie the first in track order wins.
        var rangesById = track.Ranges
            .GroupBy(x => x.SourceEventId)
            .ToDictionary(x => x.Key, x => x.OrderBy(r => r.StartSeconds).First());

        var items = new List<SceneDirectorAmbientRenderPlanItem>();
        // Sorting by start time, then event id, fixes the item order, so the hashes below that
        // walk items in order do not depend on the input segment order.
        foreach (var segment in segmentPlan.Segments
            .OrderBy(x => x.StartSeconds)
            .ThenBy(x => x.EventId))
        {
            // A segment with no matching range leaves range null, and the item then gets empty
            // target and param hashes, UserOwned false and TimingSource "SceneDirector".
            rangesById.TryGetValue(segment.EventId, out var range);
            items.Add(new SceneDirectorAmbientRenderPlanItem
            {
                EventId = segment.EventId,
                EffectId = segment.EffectId,
                StartSeconds = segment.StartSeconds,
                EndSeconds = segment.EndSeconds,
                SourceOffsetSeconds = segment.SourceOffsetSeconds,
                TrackHash = track.TrackHash,
                SegmentHash = segment.SegmentHash,
                AmbientLayerPayloadHash = segment.AmbientLayerPayloadHash,
                AmbientLayerPayload = segment.AmbientLayerPayload,
                CacheKey = segment.CacheKey,
                ExpectedOutputPath = segment.OutputPath,
                BakeRequestId = SceneDirectorAmbientPlanHash.Build("AmbientBakeRequestSeed", segment.SegmentHash, segment.CacheKey, segment.OutputPath),
                BakeState = string.IsNullOrWhiteSpace(segment.OutputPath) ? "MissingOutputPath" : "Planned",
                TargetHash = range?.TargetHash ?? string.Empty,
                ParamHash = range?.ParamHash ?? string.Empty,
                UserOwned = range?.UserOwned ?? false,
                TimingSource = range?.TimingSource ?? "SceneDirector",
                QualityTier = qualityTier
            });
        }

        // Several segments can share one event id; Distinct collapses them, so EventIds can be
        // shorter than Items.
        var eventIds = items
            .Select(x => x.EventId)
            .Distinct()
            .OrderBy(x => x)
            .ToList();
        var eventSetHash = SceneDirectorAmbientPlanHash.BuildEventSetHash(eventIds);
        var layerSetHash = BuildLayerSetHash(items);
        var cleanBaseAssetId = BuildCleanBaseAssetId(cleanBasePreviewPath);
        var sharedIdentityHash = BuildSharedIdentityHash(
            track.TrackHash,
            segmentPlan.PlanHash,
            eventSetHash,
            layerSetHash,
            cleanBaseAssetId,
            items);
        // The preview and final role hashes differ only in the role label, so both change together
        // whenever the shared identity or quality tier changes.
        var previewPlanHash = BuildRolePlanHash(
            "PREVIEW",
            sharedIdentityHash,
            qualityTier);
        var finalPlanHash = BuildRolePlanHash(
            "FINAL",
            sharedIdentityHash,
            qualityTier);
        var previewFinalContractHash = SceneDirectorAmbientPlanHash.Build(
            "sd-ambient-preview-final-contract-v1",
            sharedIdentityHash,
            previewPlanHash,
            finalPlanHash,
            "MatchRequired");
        var planHash = BuildPlanHash(
            sharedIdentityHash,
            previewPlanHash,
            finalPlanHash,
            previewFinalContractHash,
            qualityTier,
            items);
        return new SceneDirectorAmbientRenderPlan
        {
            PlanHash = planHash,
            SharedPlanIdentityHash = sharedIdentityHash,
            PreviewPlanHash = previewPlanHash,
            FinalPlanHash = finalPlanHash,
            PreviewFinalContractHash = previewFinalContractHash,
            TrackHash = track.TrackHash,
            SegmentPlanHash = segmentPlan.PlanHash,
            EventSetHash = eventSetHash,
            LayerSetHash = layerSetHash,
            CleanBasePreviewPath = cleanBasePreviewPath ?? string.Empty,
            CleanBaseAssetId = cleanBaseAssetId,
            QualityTier = qualityTier,
            TotalDurationSeconds = Math.Max(track.TotalDurationSeconds, segmentPlan.TotalDurationSeconds),
            HasAtmosphere = items.Count > 0,
            RangeCount = track.Ranges.Count,
            SegmentCount = segmentPlan.Segments.Count,
            EventIds = eventIds,
            Items = items
        };
    }

    /// <summary>
    /// Hashes content identity only: no output path, bake request id or quality tier, so moving
    /// outputs or switching tier leaves it unchanged. Items are read in their existing order, so
    /// that order is part of the hash.
    /// </summary>
    private static string BuildSharedIdentityHash(
        string trackHash,
        string segmentPlanHash,
        string eventSetHash,
        string layerSetHash,
        string cleanBaseAssetId,
        IReadOnlyList<SceneDirectorAmbientRenderPlanItem> items)
    {
        var parts = new List<object>
        {
            "sd-ambient-truth-v1",
            "AmbientSharedPreviewFinalIdentity",
            trackHash,
            segmentPlanHash,
            eventSetHash,
            layerSetHash,
            cleanBaseAssetId
        };
        foreach (var item in items)
        {
            parts.Add(item.EventId);
            parts.Add(item.EffectId);
            parts.Add(item.StartSeconds);
            parts.Add(item.EndSeconds);
            parts.Add(item.SourceOffsetSeconds);
            parts.Add(item.SegmentHash);
            parts.Add(item.AmbientLayerPayloadHash);
            parts.Add(item.CacheKey);
            parts.Add(item.TargetHash);
            parts.Add(item.ParamHash);
            // UserOwned enters the hash as the label "user" or "auto".
            parts.Add(item.UserOwned ? "user" : "auto");
        }

        return SceneDirectorAmbientPlanHash.Build(parts.ToArray());
    }

    /// <summary>
    /// Sorts by start time and event id itself, so the hash does not depend on the order of the
    /// list passed in; timing values and cache key are not included.
    /// </summary>
    private static string BuildLayerSetHash(IReadOnlyList<SceneDirectorAmbientRenderPlanItem> items)
    {
        return SceneDirectorAmbientPlanHash.Build(items
            .OrderBy(x => x.StartSeconds)
            .ThenBy(x => x.EventId)
            .SelectMany(x => new object[]
            {
                x.EventId,
                x.EffectId,
                x.SegmentHash,
                x.AmbientLayerPayloadHash,
                x.TargetHash,
                x.ParamHash
            })
            .ToArray());
    }

    private static string BuildRolePlanHash(
        string role,
        string sharedIdentityHash,
        string qualityTier)
    {
        return SceneDirectorAmbientPlanHash.Build(
            "sd-ambient-preview-final-contract-v1",
            role,
            sharedIdentityHash,
            qualityTier,
            "IdentityMustMatch");
    }

    /// <summary>
    /// Unlike the shared identity, this also covers each item's expected output path and bake
    /// request id, so a changed output location changes the plan hash without changing the shared
    /// identity.
    /// </summary>
    private static string BuildPlanHash(
        string sharedIdentityHash,
        string previewPlanHash,
        string finalPlanHash,
        string contractHash,
        string qualityTier,
        IReadOnlyList<SceneDirectorAmbientRenderPlanItem> items)
    {
        var parts = new List<object>
        {
            "sd-ambient-truth-v1",
            "AmbientRenderPlan",
            sharedIdentityHash,
            previewPlanHash,
            finalPlanHash,
            contractHash,
            qualityTier
        };
        foreach (var item in items)
        {
            parts.Add(item.EventId);
            parts.Add(item.SegmentHash);
            parts.Add(item.AmbientLayerPayloadHash);
            parts.Add(item.ExpectedOutputPath);
            parts.Add(item.BakeRequestId);
        }

        return SceneDirectorAmbientPlanHash.Build(parts.ToArray());
    }

    private static string BuildCleanBaseAssetId(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "base:none";
        }

        // Full path in upper case, so paths differing only in letter case give the same id.
        var fullPath = Path.GetFullPath(path).Trim().ToUpperInvariant();
        long length = 0;
        long writeTicks = 0;
        // A missing file or a failed file query leaves size and write time at zero, so the id is
        // still built; after the file is rewritten, a new size or write time gives a new id.
        try
        {
            var info = new FileInfo(path);
            if (info.Exists)
            {
                length = info.Length;
                writeTicks = info.LastWriteTimeUtc.Ticks;
            }
        }
        catch
        {
        }

        return SceneDirectorAmbientPlanHash.Build("CleanBase", fullPath, length, writeTicks);
    }
}
