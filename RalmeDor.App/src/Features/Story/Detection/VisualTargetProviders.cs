/*
 * Picks one still from a story based on the narrative zone and finds visual targets in it: faces,
 * eyes, mouths, reflections, light sources, doors or windows, and surface regions.
 * VisualTargetAvailabilityService passes each request to its VisualTargetProviderChain. The chain
 * resolves the image, then runs every provider in a fixed order, and all of them write into one
 * shared snapshot. After that it removes near-duplicate candidates and stores a copy of the result
 * in a static cache keyed by path, zone and last write time. Providers can add diagnostics to the
 * snapshot and set its ONNX flag, as well as return candidates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using Serilog;
using OpenCvSharp;
using RalmeDor.App.Features.Story.Detection.OpenCv;
using RalmeDor.App.Features.Story.Detection.Onnx;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;
using RalmeDor.Core.Media.Evidence;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.App.Features.MediaEvidence.Adapters;

namespace RalmeDor.App.Features.Story.Detection;

public sealed class VisualTargetAvailabilityService
{
    private readonly VisualTargetProviderChain _chain = new();
    /// <summary>
    /// The chain's cache is static, so this shared instance and any other instances reuse the same
    /// cached results.
    /// </summary>
    public static VisualTargetAvailabilityService Shared { get; } = new();

    public VisualTargetDetectionSnapshot Detect(VideoStoryCardData story, GmadResolvedAction resolution)
    {
        ArgumentNullException.ThrowIfNull(story);
        ArgumentNullException.ThrowIfNull(resolution);
        return _chain.Detect(story, resolution);
    }

    public MediaTargetEvidenceProfile DetectSharedTargetProfile(VideoStoryCardData story, GmadResolvedAction resolution)
    {
        return StoryVisualTargetEvidenceAdapter.FromSnapshot(Detect(story, resolution));
    }

    public IReadOnlyList<MediaTargetEvidence> DetectSharedTargets(VideoStoryCardData story, GmadResolvedAction resolution)
    {
        return DetectSharedTargetProfile(story, resolution).Targets;
    }

    /// <summary>
    /// LightSource maps to Highlight and SurfaceRegion maps to BackgroundRegion, so the names
    /// differ between the two enums. Any kind not listed maps to None.
    /// </summary>
    public static GmadTargetKind MapBack(VisualTargetKind target) => target switch
    {
        VisualTargetKind.Face => GmadTargetKind.Face,
        VisualTargetKind.Eyes => GmadTargetKind.Eyes,
        VisualTargetKind.Mouth => GmadTargetKind.Mouth,
        VisualTargetKind.Reflection => GmadTargetKind.Reflection,
        VisualTargetKind.LightSource => GmadTargetKind.Highlight,
        VisualTargetKind.DoorWindow => GmadTargetKind.DoorWindow,
        VisualTargetKind.SurfaceRegion => GmadTargetKind.BackgroundRegion,
        VisualTargetKind.TimerRegion => GmadTargetKind.TimerRegion,
        VisualTargetKind.ThreatRegion => GmadTargetKind.ThreatRegion,
        _ => GmadTargetKind.None
    };
}

public interface IVisualTargetProvider
{
    string Name { get; }
    /// <summary>
    /// The chain accepts a null result and skips null elements. It catches exceptions and records
    /// them, so one provider failing does not stop the providers after it.
    /// </summary>
    IReadOnlyList<VisualTargetCandidate> Detect(string imagePath, VideoStoryCardData story, VisualTargetDetectionSnapshot snapshot);
}

public sealed class VisualTargetProviderChain
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VisualTargetProviderChain>();
    /// <summary>
    /// The key is "path|zone|ticks". Entries are only ever added here, and each stored value is a
    /// clone that callers never receive directly.
    /// </summary>
    private static readonly ConcurrentDictionary<string, VisualTargetDetectionSnapshot> _snapshotCache = new(StringComparer.Ordinal);
    private readonly IVisualTargetProvider[] _providers;

    public VisualTargetProviderChain()
    {
        // Order matters for ties. Dedupe uses a stable descending sort, so when two candidates
        // have equal confidence, the one from the earlier provider is kept.
        _providers =
        [
            new FaceRegionProvider(),
            new ReflectionCandidateProvider(),
            new LightSourceCandidateProvider(),
            new DoorWindowCandidateProvider(),
            new SurfaceRegionProvider()
        ];
    }

    public VisualTargetDetectionSnapshot Detect(VideoStoryCardData story, GmadResolvedAction resolution)
    {
        var resolvedPick = ResolveImagePath(story, resolution.Zone);
        var imagePath = resolvedPick.ImagePath;
        var sourceLabel = resolvedPick.Label;
        var usedFallback = resolvedPick.UsedFallback;
        var snapshot = new VisualTargetDetectionSnapshot
        {
            SourceImagePath = imagePath ?? string.Empty,
            SourceLabel = sourceLabel,
            UsedFallbackImage = usedFallback
        };

        // This returns before any caching, so a missing image is looked up again on every call.
        // The snapshot still carries the resolved label and fallback flag.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            snapshot.Diagnostics.Add("Detection image missing.");
            return snapshot;
        }

        // The key includes the file's last write ticks, so a rewritten file misses the cache. The
        // old entry stays in the dictionary.
        var cacheKey = BuildCacheKey(imagePath, resolution.Zone);
        if (_snapshotCache.TryGetValue(cacheKey, out var cachedSnapshot))
        {
            // A clone is returned so the caller can change it without altering the cached copy.
            return CloneSnapshot(cachedSnapshot);
        }

        foreach (var provider in _providers)
        {
            try
            {
                // The snapshot is passed in so providers can add diagnostics or set
                // HasOnnxBackbone while they run.
                var candidates = provider.Detect(imagePath, story, snapshot);
                if (candidates is not null)
                {
                    snapshot.Candidates.AddRange(candidates.Where(x => x is not null));
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GMAD_DETECT_PROVIDER_FAIL] Provider={Provider} Image={ImagePath}", provider.Name, imagePath);
                snapshot.Diagnostics.Add($"{provider.Name} failed: {ex.Message}");
            }
        }

        // Deduplication runs once all providers finish, and the summary is added afterwards, so
        // the summary is built from the reduced list.
        snapshot.Candidates = Dedupe(snapshot.Candidates).ToList();
        snapshot.Diagnostics.Add(snapshot.BuildSummary());
        // The cache stores its own clone, which leaves the returned snapshot owned by the caller.
        _snapshotCache[cacheKey] = CloneSnapshot(snapshot);
        return snapshot;
    }

    private static string BuildCacheKey(string imagePath, GmadNarrativeZone zone)
    {
        var lastWrite = File.Exists(imagePath)
            ? File.GetLastWriteTimeUtc(imagePath).Ticks.ToString(CultureInfo.InvariantCulture)
            : "missing";
        return string.Join("|", imagePath, zone, lastWrite);
    }

    /// <summary>
    /// The middle index rounds half away from zero. With 4 stills, last is 3 and 1.5 rounds to 2.
    /// With 5 stills the middle is 2. Each zone prefers a different position and falls back to the
    /// other two; zones not listed use the Build order.
    /// </summary>
    private static (string? ImagePath, string Label, bool UsedFallback) ResolveImagePath(VideoStoryCardData story, GmadNarrativeZone zone)
    {
        var still = story.GetOrderedStillImagePaths(includeMotionPlayableAssets: true);
        if (still.Count == 0)
        {
            // With no stills, the result is a null path marked as a fallback. Detect then reports
            // the image as missing.
            return (null, "StoryNode.Missing", true);
        }

        var last = still.Count - 1;
        var mid = still.Count <= 1 ? 0 : (int)Math.Round(last * 0.5, MidpointRounding.AwayFromZero);

        return zone switch
        {
            GmadNarrativeZone.Hook => Pick("StoryNode.Hook", still.ElementAtOrDefault(0), still.ElementAtOrDefault(mid), still.ElementAtOrDefault(last)),
            GmadNarrativeZone.Build => Pick("StoryNode.Build", still.ElementAtOrDefault(mid), still.ElementAtOrDefault(0), still.ElementAtOrDefault(last)),
            GmadNarrativeZone.Reveal => Pick("StoryNode.Reveal", still.ElementAtOrDefault(mid), still.ElementAtOrDefault(last), still.ElementAtOrDefault(0)),
            GmadNarrativeZone.Payoff or GmadNarrativeZone.Impact or GmadNarrativeZone.AfterimageTail
                => Pick("StoryNode.Payoff", still.ElementAtOrDefault(last), still.ElementAtOrDefault(mid), still.ElementAtOrDefault(0)),
            _ => Pick("StoryNode.Build", still.ElementAtOrDefault(mid), still.ElementAtOrDefault(0), still.ElementAtOrDefault(last))
        };
    }

    /// <summary>
    /// This is a deep copy: the candidate, diagnostics and notes lists are all rebuilt, so the
    /// clone and the source share no lists.
    /// </summary>
    private static VisualTargetDetectionSnapshot CloneSnapshot(VisualTargetDetectionSnapshot source)
    {
        return new VisualTargetDetectionSnapshot
        {
            SourceImagePath = source.SourceImagePath,
            SourceLabel = source.SourceLabel,
            UsedFallbackImage = source.UsedFallbackImage,
            HasOnnxBackbone = source.HasOnnxBackbone,
            Candidates = source.Candidates.Select(CloneCandidate).ToList(),
            Diagnostics = source.Diagnostics.ToList()
        };
    }

    private static VisualTargetCandidate CloneCandidate(VisualTargetCandidate source)
    {
        return new VisualTargetCandidate
        {
            Kind = source.Kind,
            SourceProvider = source.SourceProvider,
            Confidence = source.Confidence,
            IsHeuristic = source.IsHeuristic,
            X = source.X,
            Y = source.Y,
            Width = source.Width,
            Height = source.Height,
            Notes = source.Notes.ToList()
        };
    }

    /// <summary>
    /// The first candidate that is non-blank and exists on disk wins. For example, in the Reveal
    /// zone with the middle file missing and the last file present, the label is
    /// "StoryNode.Reveal.Fallback1" and UsedFallback is true. With a single still, all three
    /// arguments are the same path.
    /// </summary>
    private static (string? ImagePath, string Label, bool UsedFallback) Pick(string preferredLabel, params string?[] candidates)
    {
        for (var i = 0; i < candidates.Length; i++)
        {
            var candidate = candidates[i];
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return (candidate, i == 0 ? preferredLabel : $"{preferredLabel}.Fallback{i}", i != 0);
            }
        }

        // If no candidate exists, the preferred label is kept, the path is null and the fallback
        // flag is set.
        return (null, preferredLabel, true);
    }

    /// <summary>
    /// This is greedy by confidence. A candidate is dropped when an already-kept candidate of the
    /// same kind lies less than 0.05 away on both CenterX and CenterY. For example, a Face at 0.9
    /// at (0.50, 0.40) keeps its place, and a Face at 0.7 at (0.53, 0.42) is dropped. A Mouth at
    /// that same point is still kept because its kind differs.
    /// </summary>
    private static IEnumerable<VisualTargetCandidate> Dedupe(IEnumerable<VisualTargetCandidate> candidates)
    {
        var list = new List<VisualTargetCandidate>();
        foreach (var candidate in candidates.OrderByDescending(x => x.Confidence))
        {
            if (list.Any(existing =>
                    existing.Kind == candidate.Kind
                    && Math.Abs(existing.CenterX - candidate.CenterX) < 0.05
                    && Math.Abs(existing.CenterY - candidate.CenterY) < 0.05))
            {
                continue;
            }

            list.Add(candidate);
        }

        return list;
    }
}

public sealed class FaceRegionProvider : IVisualTargetProvider
{
    private static readonly ILogger Log = Serilog.Log.ForContext<FaceRegionProvider>();

    private readonly OnnxFaceDetector _onnx = new();
    private readonly OpenCvRegionRefiner _refiner = new();

    public string Name => nameof(FaceRegionProvider);

    /// <summary>
    /// ONNX detections come first. A portrait heuristic supplies a face only when ONNX found none
    /// and the story guard allows it. Eye and mouth boxes are then derived from the primary face,
    /// but only for kinds the detector did not already return.
    /// </summary>
    public IReadOnlyList<VisualTargetCandidate> Detect(string imagePath, VideoStoryCardData story, VisualTargetDetectionSnapshot snapshot)
    {
        var detected = new List<VisualTargetCandidate>();
        if (!_refiner.TryLoad(imagePath, out var mat))
        {
            snapshot.Diagnostics.Add("Face provider could not open the image.");
            return detected;
        }

        using (mat)
        {
            var onnxCandidates = _onnx.Detect(imagePath);
            // The flag is combined with OR, so once any call reports a ready ONNX model it stays
            // true in this snapshot.
            snapshot.HasOnnxBackbone = _onnx.IsReady || snapshot.HasOnnxBackbone;
            snapshot.Diagnostics.Add(_onnx.StatusSummary);
            if (onnxCandidates.Count > 0)
            {
                detected.AddRange(onnxCandidates);
            }

            var allowPortraitHeuristic = ShouldAllowPortraitHeuristic(story);
            // The primary face is the first Face in the ONNX output order, not the most confident
            // one.
            var primaryFace = detected.FirstOrDefault(x => x.Kind == VisualTargetKind.Face);
            if (primaryFace is null && allowPortraitHeuristic)
            {
                primaryFace = _refiner.BuildPortraitHeuristic(mat);
                detected.Add(primaryFace);
                Log.Information("[GMAD_DETECT_FACE_HEURISTIC] Image={ImagePath}", imagePath);
            }
            else if (primaryFace is null)
            {
                // With no ONNX face and the heuristic blocked, no eye or mouth candidates are
                // produced either.
                snapshot.Diagnostics.Add("Face heuristic suppressed by ocean-threat guard.");
            }

            if (primaryFace is not null)
            {
                if (!detected.Any(x => x.Kind == VisualTargetKind.Eyes))
                {
                    detected.Add(_refiner.BuildEyeCandidate(primaryFace));
                }

                if (!detected.Any(x => x.Kind == VisualTargetKind.Mouth))
                {
                    detected.Add(_refiner.BuildMouthCandidate(primaryFace));
                }
            }

        }

        return detected;
    }

    private static bool ShouldAllowPortraitHeuristic(VideoStoryCardData story)
    {
        var oceanThreat = HookOceanThreatAnalyzer.IsOceanThreatStory(story, out var strength);
        // The heuristic is blocked only for ocean-threat stories with a strength of 0.56 or more.
        // For example, 0.60 blocks it and 0.50 allows it.
        return !oceanThreat || strength < 0.56;
    }
}

/// <summary>
/// Each of these four providers loads and decodes the image again by itself. A load failure returns
/// an empty list without adding a diagnostic, unlike the face provider.
/// </summary>
public sealed class ReflectionCandidateProvider : IVisualTargetProvider
{
    private readonly OpenCvRegionRefiner _refiner = new();

    public string Name => nameof(ReflectionCandidateProvider);

    public IReadOnlyList<VisualTargetCandidate> Detect(string imagePath, VideoStoryCardData story, VisualTargetDetectionSnapshot snapshot)
    {
        if (!_refiner.TryLoad(imagePath, out var mat))
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        using (mat)
        {
            // The using block disposes the loaded image as soon as the refiner's result has been
            // returned.
            return _refiner.DetectReflectionCandidates(mat);
        }
    }
}

public sealed class LightSourceCandidateProvider : IVisualTargetProvider
{
    private readonly OpenCvRegionRefiner _refiner = new();

    public string Name => nameof(LightSourceCandidateProvider);

    public IReadOnlyList<VisualTargetCandidate> Detect(string imagePath, VideoStoryCardData story, VisualTargetDetectionSnapshot snapshot)
    {
        if (!_refiner.TryLoad(imagePath, out var mat))
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        using (mat)
        {
            return _refiner.DetectLightSources(mat);
        }
    }
}

public sealed class DoorWindowCandidateProvider : IVisualTargetProvider
{
    private readonly OpenCvRegionRefiner _refiner = new();

    public string Name => nameof(DoorWindowCandidateProvider);

    public IReadOnlyList<VisualTargetCandidate> Detect(string imagePath, VideoStoryCardData story, VisualTargetDetectionSnapshot snapshot)
    {
        if (!_refiner.TryLoad(imagePath, out var mat))
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        using (mat)
        {
            return _refiner.DetectDoorWindowCandidates(mat);
        }
    }
}

public sealed class SurfaceRegionProvider : IVisualTargetProvider
{
    private readonly OpenCvRegionRefiner _refiner = new();

    public string Name => nameof(SurfaceRegionProvider);

    public IReadOnlyList<VisualTargetCandidate> Detect(string imagePath, VideoStoryCardData story, VisualTargetDetectionSnapshot snapshot)
    {
        if (!_refiner.TryLoad(imagePath, out var mat))
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        using (mat)
        {
            return _refiner.DetectSurfaceCandidates(mat);
        }
    }
}
