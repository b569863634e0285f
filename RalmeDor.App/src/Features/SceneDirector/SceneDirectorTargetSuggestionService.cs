/*
 * Builds up to six on-screen target suggestions for a story. It asks the shared target-evidence
 * analyzer about four narrative zones in turn and keeps each zone's three most confident targets.
 * It then drops near-duplicates and keeps the six most confident that remain. Each target becomes
 * a suggestion with a label and accent colour chosen by its kind, plus a binding whose shape comes
 * from its clamped size. Results are memoised in a static cache keyed by media unit, duration and
 * the story's ordered still images, and both the cache and each caller receive Clone() results
 * rather than the same instances.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Serilog;
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorTargetSuggestionService
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorTargetSuggestionService");
    /// <summary>
    /// Static, so every instance shares it. This class only adds or overwrites entries and never
    /// removes them, and when two calls compute the same key at once, the later indexer write wins.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SceneDirectorTargetSuggestion[]> _cache = new(StringComparer.Ordinal);

    public IReadOnlyList<SceneDirectorTargetSuggestion> Build(
        VideoStoryCardData story,
        string? activeMediaUnitId,
        double totalDurationSeconds)
    {
        if (story == null) throw new ArgumentNullException(nameof(story));

        string cacheKey = BuildCacheKey(story, activeMediaUnitId, totalDurationSeconds);
        // A hit skips analysis entirely, so only the parts of the story folded into the key decide
        // whether earlier suggestions are reused.
        if (_cache.TryGetValue(cacheKey, out SceneDirectorTargetSuggestion[]? cached))
        {
            Log.Information(
                "[SCENE_DIRECTOR_TARGET_SUGGESTIONS_CACHE_HIT] ActiveMediaUnitId={ActiveMediaUnitId} Duration={Duration:F3} Count={Count}",
                activeMediaUnitId ?? "<none>",
                totalDurationSeconds,
                cached.Length);
            return cached.Select(x => x.Clone()).ToList();
        }

        var results = new List<SceneDirectorTargetSuggestion>(8);
        // Zones are visited in this fixed order, which is also the order Dedupe sees candidates
        // in; at most 4 × 3 = 12 candidates reach it.
        foreach (GmadNarrativeZone zone in new[]
                 {
                     GmadNarrativeZone.Hook,
                     GmadNarrativeZone.EssenceAndHistory,
                     GmadNarrativeZone.Country,
                     GmadNarrativeZone.Culmination
                 })
        {
            // Failures are caught per zone: a throw logs a warning, keeps whatever that zone had
            // already added, and lets the remaining zones run.
            try
            {
                // Only Zone is set on the action; every other member keeps its default.
                var action = new GmadResolvedAction
                {
                    Zone = zone
                };
                MediaTargetEvidenceProfile profile = SharedTargetEvidenceService.Shared.AnalyzeStoryTargets(story, action);
                // Covers both a null profile and one without usable targets; such a zone adds
                // nothing.
                if (profile?.HasUsableTargets != true)
                {
                    continue;
                }

                // Only the three most confident targets of each zone are considered.
                foreach (MediaTargetEvidence target in profile.Targets
                             .OrderByDescending(static x => x.Confidence)
                             .Take(3))
                {
                    results.Add(new SceneDirectorTargetSuggestion
                    {
                        ProviderName = string.IsNullOrWhiteSpace(target.SourceSystem) ? "SharedTargetEvidence" : target.SourceSystem,
                        Confidence = target.Confidence,
                        IsHeuristic = target.IsFallback,
                        DisplayLabel = BuildDisplayLabel(target.Kind),
                        Summary = string.IsNullOrWhiteSpace(target.Reason)
                            ? $"Shared target {target.Kind} @ ({target.XNorm:0.00},{target.YNorm:0.00})"
                            : target.Reason,
                        AccentHex = PickAccent(target.Kind),
                        SourceZone = zone.ToString(),
                        TargetBinding = BuildTarget(target, zone)
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "[SCENE_DIRECTOR_TARGET_SUGGESTIONS_FAIL] Zone={Zone} ActiveMediaUnitId={ActiveMediaUnitId} Duration={Duration:F3}",
                    zone,
                    activeMediaUnitId ?? "<none>",
                    totalDurationSeconds);
            }
        }

        // Dedupe runs before the confidence sort, so among near-duplicates the first one in zone
        // order survives even if a later zone scored that spot higher. Only then are the six best
        // kept.
        var computed = Dedupe(results)
            .OrderByDescending(static x => x.Confidence)
            .Take(6)
            .Select(static x => x.Clone())
            .ToArray();

        // The cache gets its own set of clones, separate from the returned list, so the caller's
        // items and the cached items are different instances.
        _cache[cacheKey] = computed.Select(static x => x.Clone()).ToArray();
        return computed.Select(static x => x.Clone()).ToList();
    }

    private static string BuildCacheKey(VideoStoryCardData story, string? activeMediaUnitId, double totalDurationSeconds)
    {
        IReadOnlyList<string> stillImages = story.GetOrderedStillImagePaths(includeFallback: false);
        return string.Join(
            "|",
            activeMediaUnitId ?? "<none>",
            totalDurationSeconds.ToString("F3", CultureInfo.InvariantCulture),
            stillImages.Count,
            string.Join(";", stillImages));
    }

    /// <summary>
    /// Width and height are clamped to [0.05, 0.90] before the shape is chosen. If both are under
    /// 0.10 the shape is Point; otherwise, if they differ by under 0.06 it is Circle, else Region.
    /// Example: 0.30 × 0.33 gives Circle, 0.08 × 0.20 gives Region, and a zero-size target is
    /// raised to 0.05 × 0.05 and becomes Point.
    /// </summary>
    private static SceneDirectorTargetBinding BuildTarget(MediaTargetEvidence target, GmadNarrativeZone zone)
    {
        double widthNorm = Math.Clamp(target.WidthNorm, 0.05, 0.90);
        double heightNorm = Math.Clamp(target.HeightNorm, 0.05, 0.90);

        var binding = new SceneDirectorTargetBinding
        {
            Kind = widthNorm < 0.10 && heightNorm < 0.10
                ? SceneDirectorTargetKind.Point
                : Math.Abs(widthNorm - heightNorm) < 0.06
                    ? SceneDirectorTargetKind.Circle
                    : SceneDirectorTargetKind.Region,
            XNorm = Math.Clamp(target.XNorm, 0d, 1d),
            YNorm = Math.Clamp(target.YNorm, 0d, 1d),
            WidthNorm = widthNorm,
            HeightNorm = heightNorm,
            RadiusNorm = Math.Clamp(target.RadiusNorm, 0.05, 0.45),
            Label = $"{zone}:{target.Kind}",
            SuggestedSemanticTag = target.Kind.ToString()
        };
        binding.Normalize();
        return binding;
    }

    private static string BuildDisplayLabel(MediaTargetEvidenceKind kind)
    {
        // Several kinds share one label; any kind not listed here gets "Target suggestion".
        return kind switch
        {
            MediaTargetEvidenceKind.Eyes => "Light suggestion",
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Mouth or MediaTargetEvidenceKind.MouthCenter or MediaTargetEvidenceKind.NoseTip => "Face suggestion",
            MediaTargetEvidenceKind.Reflection => "Reflection suggestion",
            MediaTargetEvidenceKind.Window => "Window / door suggestion",
            MediaTargetEvidenceKind.FishBowl or MediaTargetEvidenceKind.Footprints => "Foot / floor suggestion",
            MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.Wrist => "Hand / arm suggestion",
            MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Shoulders or MediaTargetEvidenceKind.Torso => "Body suggestion",
            MediaTargetEvidenceKind.Silhouette => "Background suggestion",
            MediaTargetEvidenceKind.Ground or MediaTargetEvidenceKind.GroundLine or MediaTargetEvidenceKind.Horizon => "Surface suggestion",
            _ => "Target suggestion"
        };
    }

    private static string PickAccent(MediaTargetEvidenceKind kind)
    {
        // Kinds not listed, including Torso and the ground kinds, take the default colour.
        return kind switch
        {
            MediaTargetEvidenceKind.Eyes => "#FFCB63",
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Mouth or MediaTargetEvidenceKind.MouthCenter or MediaTargetEvidenceKind.NoseTip => "#47DEFF",
            MediaTargetEvidenceKind.Reflection => "#A76BFF",
            MediaTargetEvidenceKind.Window => "#86E8C1",
            MediaTargetEvidenceKind.FishBowl or MediaTargetEvidenceKind.Footprints => "#FFCB63",
            MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.Wrist => "#FF72D2",
            MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Shoulders => "#00DFFF",
            MediaTargetEvidenceKind.Silhouette => "#7550C8",
            _ => "#86E8C1"
        };
    }

    /// <summary>
    /// Keeps items greedily in input order and drops any item with the same binding Kind whose X
    /// and Y are each within 0.06 of an already kept item. Example: with (0.50, 0.40) Circle kept,
    /// (0.54, 0.43) Circle is dropped but (0.54, 0.43) Region is kept.
    /// </summary>
    private static IReadOnlyList<SceneDirectorTargetSuggestion> Dedupe(IEnumerable<SceneDirectorTargetSuggestion> source)
    {
        var results = new List<SceneDirectorTargetSuggestion>();
        foreach (SceneDirectorTargetSuggestion item in source)
        {
            SceneDirectorTargetBinding? target = item.TargetBinding;
            if (results.Any(existing =>
                    Math.Abs(existing.TargetBinding.XNorm - target.XNorm) < 0.06 &&
                    Math.Abs(existing.TargetBinding.YNorm - target.YNorm) < 0.06 &&
                    existing.TargetBinding.Kind == target.Kind))
            {
                continue;
            }

            results.Add(item);
        }

        return results;
    }
}
