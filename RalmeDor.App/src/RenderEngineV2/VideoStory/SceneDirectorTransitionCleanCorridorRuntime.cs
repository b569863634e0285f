using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Keeps transitions clean at render time: Scene Director visual layers stacked on other
/// segments are cut out of each transition's corridor (the transition window padded 0.08 s
/// before and 0.48 s after), and transition segments are hardened to one progress curve.
/// Layers the user owns keep their span.
/// </summary>
internal static class SceneDirectorTransitionCleanCorridorRuntime
{
    /// <summary>
    /// A transition from 2.00 to 2.50 s gives the corridor 1.92 to 2.98 s.
    /// </summary>
    private const double CorridorPaddingBeforeSeconds = 0.08;
    private const double CorridorPaddingAfterSeconds = 0.48;
    /// <summary>
    /// Trimmed pieces shorter than this are dropped, and a transition at least twice this long
    /// counts as split-ready.
    /// </summary>
    private const double MinimumLayerSeconds = 0.16;
    private const double EpsilonSeconds = 0.001;

    /// <summary>
    /// Every transition gets the single-progress guard, no fade-out and a protected window. The
    /// report counts only the segments each step had to change. A null plan gives an empty report.
    /// </summary>
    public static SceneDirectorTransitionOrderCommitReport HardenTransitionSegments(VideoStoryEffectPlan? plan)
    {
        var report = new SceneDirectorTransitionOrderCommitReport();
        if (plan == null)
            return report;

        foreach (VideoStoryEffectSegment segment in plan.Segments.Where(IsTransitionSegment))
        {
            report.Transitions++;
            segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // A guard below 1.0 counts as missing, the same threshold Flag uses.
            if (!segment.EffectParams.TryGetValue("sceneDirectorTransitionSingleProgressTruth", out double guard) || guard < 1.0)
            {
                report.MissingProgressGuard++;
                segment.EffectParams["sceneDirectorTransitionSingleProgressTruth"] = 1.0;
            }

            if (segment.FadeOutSeconds > 0)
            {
                segment.FadeOutSeconds = 0;
                report.FadeOutDisabled++;
            }

            if (!segment.ProtectTransitionWindow)
            {
                segment.ProtectTransitionWindow = true;
                report.Hardened++;
            }

            // That is 0.32 s or longer.
            if (segment.DurationSeconds >= MinimumLayerSeconds * 2)
                report.SplitReady++;
        }

        return report;
    }

    /// <summary>
    /// Trims the layers of the non-transition segments in place. The counts in the report add up
    /// across all segments.
    /// </summary>
    public static SceneDirectorTransitionCleanCorridorReport SanitizePlanCarrierLayers(VideoStoryEffectPlan? plan)
    {
        var report = new SceneDirectorTransitionCleanCorridorReport();
        if (plan == null)
            return report;

        List<(double Start, double End)> zones = ResolveZones(plan);
        report.Zones = zones.Count;
        if (zones.Count > 0)
        {
            report.FirstZoneStartSeconds = zones[0].Start;
            report.FirstZoneEndSeconds = zones[0].End;
        }

        foreach (VideoStoryEffectSegment segment in plan.Segments.Where(x => x != null && !IsTransitionSegment(x)))
            CleanLayers(segment, segment.StartSeconds, segment.EndSeconds, zones, report);

        return report;
    }

    /// <summary>
    /// A copy of the segment whose Scene Director visual layers avoid the corridors inside the
    /// instance window; null when there is no segment.
    /// </summary>
    public static VideoStoryEffectSegment? SanitizeForInstance(
        VideoStoryEffectPlan? plan,
        VideoStoryEffectSegment? segment,
        double instanceStartSeconds,
        double instanceDurationSeconds,
        out SceneDirectorTransitionCleanCorridorReport report)
    {
        // A negative duration is treated as zero, so the instance window is never inverted.
        double instanceEnd = instanceStartSeconds + Math.Max(0, instanceDurationSeconds);
        report = new SceneDirectorTransitionCleanCorridorReport
        {
            SegmentId = segment?.Id ?? string.Empty,
            EffectId = segment?.EffectId ?? string.Empty,
            InstanceStartSeconds = instanceStartSeconds,
            InstanceEndSeconds = instanceEnd
        };
        if (segment == null)
            return null;

        // Clipping to its own bounds gives a deep copy, so trimming never touches the plan's
        // segment or its layers.
        VideoStoryEffectSegment copy = segment.CloneClipped(segment.StartSeconds, segment.EndSeconds);
        // Transitions and a missing plan are returned untrimmed, with input and output layer
        // counts equal.
        if (plan == null || IsTransitionSegment(segment))
        {
            report.OriginalLayers = report.OutputLayers = copy.EffectLayers.Count;
            return copy;
        }

        // Only corridors that strictly overlap the instance window are used; one that only touches
        // an edge is left out.
        List<(double Start, double End)> zones = ResolveZones(plan)
            .Where(z => z.End > instanceStartSeconds && z.Start < instanceEnd)
            .ToList();
        report.Zones = zones.Count;
        if (zones.Count > 0)
        {
            report.FirstZoneStartSeconds = zones[0].Start;
            report.FirstZoneEndSeconds = zones[0].End;
        }

        CleanLayers(copy, segment.StartSeconds, segment.EndSeconds, zones, report);
        return copy;
    }

    private static List<(double Start, double End)> ResolveZones(VideoStoryEffectPlan plan)
    {
        // The start is clamped at 0, and corridors shorter than the epsilon are dropped.
        // Overlapping corridors are not merged. Sorting by start makes the reported first zone the
        // earliest one.
        return plan.Segments
            .Where(IsTransitionSegment)
            .Select(x => (Start: Math.Max(0, x.StartSeconds - CorridorPaddingBeforeSeconds), End: x.EndSeconds + CorridorPaddingAfterSeconds))
            .Where(x => x.End > x.Start + EpsilonSeconds)
            .OrderBy(x => x.Start)
            .ToList();
    }

    private static void CleanLayers(
        VideoStoryEffectSegment segment,
        double segmentStart,
        double segmentEnd,
        List<(double Start, double End)> zones,
        SceneDirectorTransitionCleanCorridorReport report)
    {
        // A null layer list counts as empty and is replaced by an empty list. Null layers are
        // counted as original but never reach the output.
        List<VideoStoryEffectLayer> layers = segment.EffectLayers ?? new List<VideoStoryEffectLayer>();
        report.OriginalLayers += layers.Count;
        // The 1 ms floor keeps the offset division finite on a zero-length segment.
        double duration = Math.Max(EpsilonSeconds, segmentEnd - segmentStart);
        var output = new List<VideoStoryEffectLayer>(layers.Count);

        foreach (VideoStoryEffectLayer layer in layers)
        {
            if (layer == null)
                continue;

            if (zones.Count == 0 || !IsSceneDirectorVisualLayer(layer))
            {
                output.Add(layer);
                continue;
            }

            // On a 10 to 14 s segment, offsets 0.25 to 0.5 give 11 to 12 s.
            double start = segmentStart + Math.Clamp(layer.StartOffsetNormalized, 0, 1) * duration;
            double end = segmentStart + Math.Clamp(layer.EndOffsetNormalized, 0, 1) * duration;
            // A layer that only touches a corridor edge is not an overlap and is kept whole.
            bool overlaps = zones.Any(z => z.End > start && z.Start < end);
            if (!overlaps)
            {
                output.Add(layer);
                continue;
            }

            // A user-owned layer keeps its full span inside the corridor. It is marked and counted
            // as a violation that remains.
            if (Flag(layer.EffectParams, "sceneDirectorUserOwned"))
            {
                layer.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                layer.EffectParams["sceneDirectorTransitionCleanZoneUserPreserved"] = 1.0;
                report.ViolationsAfterTrim++;
                output.Add(layer);
                continue;
            }

            // The longest part of the layer window left outside every corridor is kept.
            var pieces = new List<(double Start, double End)> { (start, end) };
            // Each corridor splits the pieces left by the previous one. Layer 1.0 to 3.0 s against
            // corridor 1.92 to 2.98 s leaves 1.0 to 1.92 s; the 0.02 s tail is dropped.
            foreach (var zone in zones)
            {
                var next = new List<(double Start, double End)>();
                foreach (var piece in pieces)
                {
                    if (zone.End <= piece.Start || zone.Start >= piece.End) { next.Add(piece); continue; }
                    if (zone.Start - piece.Start >= MinimumLayerSeconds) next.Add((piece.Start, zone.Start));
                    if (piece.End - zone.End >= MinimumLayerSeconds) next.Add((zone.End, piece.End));
                }

                pieces = next;
            }

            // With no piece of at least 0.16 s left, the layer is removed.
            if (pieces.Count == 0)
            {
                report.RemovedLayers++;
                continue;
            }

            // The sort is stable, so on equal lengths the earlier piece wins.
            var kept = pieces.OrderByDescending(p => p.End - p.Start).First();
            VideoStoryEffectLayer trimmed = layer.Clone();
            // The piece is mapped back to offsets of the same segment: 1.0 to 1.92 s on a 0 to 4 s
            // segment gives 0.25 to 0.48.
            trimmed.StartOffsetNormalized = Math.Clamp((kept.Start - segmentStart) / duration, 0, 1);
            trimmed.EndOffsetNormalized = Math.Clamp((kept.End - segmentStart) / duration, 0, 1);
            trimmed.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            trimmed.EffectParams["sceneDirectorTransitionCleanZoneTrimmed"] = 1.0;
            report.TrimmedLayers++;
            output.Add(trimmed);
        }

        segment.EffectLayers = output;
        report.OutputLayers += output.Count;
    }

    /// <summary>
    /// Either the role or the catalog id marks a transition. A null segment never does.
    /// </summary>
    private static bool IsTransitionSegment(VideoStoryEffectSegment? segment)
    {
        return segment != null
            && (segment.Role == VideoStoryEffectRole.Transition || VideoStoryEffectCatalog.IsTransition(segment.EffectId));
    }

    private static bool IsSceneDirectorVisualLayer(VideoStoryEffectLayer layer)
        => Flag(layer.EffectParams, "sceneDirectorVisualOwner");

    /// <summary>
    /// Only a value of 1.0 or more sets the flag; a missing key or a null dictionary reads as
    /// false.
    /// </summary>
    private static bool Flag(Dictionary<string, double>? values, string key)
        => values != null && values.TryGetValue(key, out double value) && value >= 1.0;
}
