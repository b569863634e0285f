using System.IO;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Cuts the atmosphere track into one bake segment per ambient range over the clean base
/// preview. Every segment reads the clean base from its own start, so its source offset is the
/// segment start.
/// </summary>
internal static class SceneDirectorAtmosphereSegmentPlanner
{
    /// <summary>
    /// Builds one segment per ambient range of the atmosphere track. With no base path, the base id
    /// is "base:none" and segments are still planned.
    /// </summary>
    public static SceneDirectorAtmosphereSegmentPlan Build(
        string? cleanBasePreviewPath,
        IEnumerable<SceneDirectorEventBase> events,
        double totalDurationSeconds,
        string qualityTier = "SharedPreviewFinalTruth")
    {
        var track = SceneDirectorAtmosphereTrackPlanner.Build(events, totalDurationSeconds);
        string basePath = cleanBasePreviewPath ?? string.Empty;
        string baseAssetId = BuildCleanBaseAssetId(basePath);

        var segments = new List<SceneDirectorAtmosphereSegment>();
        // Ordering by start, then by source event id, fixes the segment order no matter how the
        // events arrive. The plan hash depends on that order.
        foreach (var range in track.Ranges.OrderBy(x => x.StartSeconds).ThenBy(x => x.SourceEventId))
        {
            string segmentHash = SceneDirectorAmbientPlanHash.Build(
                "AtmosphereSegment",
                track.TrackHash,
                range.SourceEventId,
                range.EffectId,
                range.StartSeconds,
                range.EndSeconds,
                range.TargetHash,
                range.ParamHash,
                range.AmbientLayerPayloadHash);
            // The cache key ties a segment to the base file identity and the quality tier. The
            // same range over a rewritten base file gets a new key.
            string cacheKey = SceneDirectorAmbientPlanHash.Build(
                "AtmosphereSegmentCache",
                baseAssetId,
                segmentHash,
                qualityTier);
            segments.Add(new SceneDirectorAtmosphereSegment
            {
                EventId = range.SourceEventId,
                EffectId = range.EffectId,
                StartSeconds = range.StartSeconds,
                EndSeconds = range.EndSeconds,
                SourceOffsetSeconds = range.StartSeconds,
                SegmentHash = segmentHash,
                CacheKey = cacheKey,
                QualityTier = qualityTier,
                AmbientLayerPayloadHash = range.AmbientLayerPayloadHash,
                AmbientLayerPayload = range.AmbientLayerPayload
            });
        }

        // The plan hash covers every segment hash and cache key in order. Any change to a segment,
        // the base file, the tier or the duration changes it.
        var parts = new List<object?> { "AtmosphereSegmentPlan", track.TrackHash, baseAssetId, qualityTier, track.TotalDurationSeconds };
        foreach (var segment in segments)
        {
            parts.Add(segment.SegmentHash);
            parts.Add(segment.CacheKey);
        }

        return new SceneDirectorAtmosphereSegmentPlan
        {
            PlanHash = SceneDirectorAmbientPlanHash.Build(parts.ToArray()),
            TrackHash = track.TrackHash,
            CleanBasePreviewPath = basePath,
            CleanBaseAssetId = baseAssetId,
            QualityTier = qualityTier,
            TotalDurationSeconds = track.TotalDurationSeconds,
            TrackRanges = track.Ranges,
            Segments = segments
        };
    }

    /// <summary>
    /// The same file reached through different casing gives one id; a rewritten file gives a new
    /// one through its length and write time.
    /// </summary>
    private static string BuildCleanBaseAssetId(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // A null or blank path always maps to this fixed id, without touching the file system.
            return "base:none";
        }

        string fullPath;
        long length = 0;
        long writeTicks = 0;
        try
        {
            // The path is resolved to a full path before upper-casing, so relative and absolute
            // forms of one file match.
            fullPath = Path.GetFullPath(path).Trim().ToUpperInvariant();
            var info = new FileInfo(path);
            if (info.Exists)
            {
                length = info.Length;
                writeTicks = info.LastWriteTimeUtc.Ticks;
            }
        }
        catch
        {
            // If resolving the path throws, the raw trimmed path is used instead. Length and write
            // ticks stay 0 in that case.
            fullPath = path.Trim().ToUpperInvariant();
        }

        return "base:" + SceneDirectorAmbientPlanHash.Build("CleanBasePreview", fullPath, length, writeTicks);
    }
}
