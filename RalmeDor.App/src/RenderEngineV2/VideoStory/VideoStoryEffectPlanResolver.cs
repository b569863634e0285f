using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Reads a built plan at render time: which segment owns a time window and the params an
/// instance of that segment runs with.
/// </summary>
public static class VideoStoryEffectPlanResolver
{
    /// <summary>
    /// A segment whose params mark it as a Scene Director visual owner; a structure-only carrier
    /// never counts, even when its owner flag is set.
    /// </summary>
    public static bool IsSceneDirectorVisualSegment(VideoStoryEffectSegment? segment)
    {
        return segment?.EffectParams != null
               && segment.EffectParams.TryGetValue("sceneDirectorVisualOwner", out double owner)
               && owner >= 1.0
               && !IsStructureOnlyCarrier(segment);
    }

    public static bool IsStructureOnlyCarrier(VideoStoryEffectSegment? segment)
    {
        return segment?.EffectParams != null
               && segment.EffectParams.TryGetValue("structureOnlyCarrier", out double carrier)
               && carrier >= 1.0;
    }

    /// <summary>
    /// The segment that wins [start, end): transitions first, then the other roles, structure
    /// carriers last; within a rank the larger overlap, then the later start, then the higher
    /// execution order. Null when nothing overlaps.
    /// </summary>
    public static VideoStoryEffectSegment? FindWinningSegment(VideoStoryEffectPlan? plan, double startSeconds, double endSeconds)
        => FindWinner(plan, startSeconds, endSeconds, preferSceneDirector: false);

    /// <summary>
    /// As FindWinningSegment, with Scene Director visual segments ranked above every other one.
    /// </summary>
    public static VideoStoryEffectSegment? FindWinningSegmentForSceneDirectorOverride(VideoStoryEffectPlan? plan, double startSeconds, double endSeconds)
        => FindWinner(plan, startSeconds, endSeconds, preferSceneDirector: true);

    /// <summary>
    /// Copy of the segment params with the instance window stamped on it: where the instance
    /// starts and ends inside the segment (normalized) and its own length. Null for a null
    /// segment.
    /// </summary>
    public static Dictionary<string, double>? BuildLocalEffectParams(VideoStoryEffectSegment? segment, double instanceStartSeconds, double instanceDurationSeconds)
    {
        if (segment == null)
            return null;

        var result = segment.EffectParams == null
            ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, double>(segment.EffectParams, StringComparer.OrdinalIgnoreCase);

        double segmentDuration = Math.Max(0.0001, segment.EndSeconds - segment.StartSeconds);
        double instanceDuration = Math.Max(0.0, instanceDurationSeconds);
        result["segmentStartSeconds"] = segment.StartSeconds;
        result["segmentEndSeconds"] = segment.EndSeconds;
        result["segmentDurationSeconds"] = segmentDuration;
        result["instanceStartSeconds"] = instanceStartSeconds;
        result["instanceDurationSeconds"] = instanceDuration;
        result["segmentLocalStartNormalized"] = Math.Clamp((instanceStartSeconds - segment.StartSeconds) / segmentDuration, 0.0, 1.0);
        result["segmentLocalEndNormalized"] = Math.Clamp((instanceStartSeconds + instanceDuration - segment.StartSeconds) / segmentDuration, 0.0, 1.0);
        return result;
    }

    private static VideoStoryEffectSegment? FindWinner(VideoStoryEffectPlan? plan, double startSeconds, double endSeconds, bool preferSceneDirector)
    {
        if (plan?.Segments == null || plan.Segments.Count == 0)
            return null;

        double start = Math.Min(startSeconds, endSeconds);
        double end = Math.Max(startSeconds, endSeconds);
        bool point = end - start < 0.0001;

        return plan.Segments
            .Where(x => x != null)
            .Select(x => (Segment: x, Overlap: point
                ? (x.StartSeconds <= start && start < x.EndSeconds ? 1.0 : 0.0)
                : Math.Min(end, x.EndSeconds) - Math.Max(start, x.StartSeconds)))
            .Where(x => x.Overlap > 0)
            .OrderByDescending(x => Rank(x.Segment, preferSceneDirector))
            .ThenByDescending(x => x.Overlap)
            .ThenByDescending(x => x.Segment.StartSeconds)
            .ThenByDescending(x => x.Segment.ExecutionOrder)
            .Select(x => x.Segment)
            .FirstOrDefault();
    }

    private static int Rank(VideoStoryEffectSegment segment, bool preferSceneDirector)
    {
        if (preferSceneDirector && IsSceneDirectorVisualSegment(segment))
            return 3;
        if (IsStructureOnlyCarrier(segment))
            return 0;
        if (segment.Role == VideoStoryEffectRole.Transition || VideoStoryEffectCatalog.IsTransition(segment.EffectId))
            return 2;
        return 1;
    }
}
