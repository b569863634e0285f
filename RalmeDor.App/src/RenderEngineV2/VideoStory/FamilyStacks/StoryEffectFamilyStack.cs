using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.RenderEngineV2.VideoStory.FamilyStacks;

/// <summary>
/// Layers that one base-motion family stacks on a motion segment, in execution order.
/// </summary>
public sealed class StoryEffectFamilyStack
{
    public BaseMotionFamily Family { get; init; }
    public BaseMotionFamily LegacyOwnerFamily { get; init; }
    public List<VideoStoryEffectLayer> Layers { get; init; } = new();
    public bool HasLayers => Layers != null && Layers.Count > 0;
    public IReadOnlyList<VideoStoryEffectLayer> OrderedLayers =>
        (Layers ?? new List<VideoStoryEffectLayer>()).Where(x => x != null).OrderBy(x => x.ExecutionOrder).ToList();
    public string Summary { get; init; } = string.Empty;
}

/// <summary>
/// Builds the family stack of a motion segment from the base-motion selection: the selected
/// effect as the base layer, carrying the segment timing keys that the plan stamps back.
/// </summary>
public static class StoryEffectFamilyStackFactory
{
    public static StoryEffectFamilyStack CreateForMotionSegment(
        BaseMotionSelection selection,
        VideoStoryScenePhase phase,
        Dictionary<string, double> effectParams,
        string resolvedEffectId,
        double start,
        double end,
        double totalDurationSeconds)
    {
        BaseMotionFamily family = selection?.PrimaryFamily ?? BaseMotionFamily.None;
        BaseMotionFamily legacyOwner = BaseMotionFamilySemantics.ResolveLegacyOwnerFamily(family, phase);
        // A blank effect id yields a stack with no layers, so HasLayers is false.
        if (string.IsNullOrWhiteSpace(resolvedEffectId))
        {
            return new StoryEffectFamilyStack { Family = family, LegacyOwnerFamily = legacyOwner };
        }

        // The total is floored at 1 ms so the ratios below never divide by zero.
        double total = Math.Max(0.001, totalDurationSeconds);
        double duration = Math.Max(0.0, end - start);
        // Example: a segment from 2 s to 5 s of 10 s gives coverage 0.3, end 0.5 and a duration of
        // 3 s.
        double endNormalized = Math.Clamp(end / total, 0.0, 1.0);
        // This copies the caller's parameters into a case-insensitive map, and the four layer keys
        // overwrite any same-named entries. Keys that differ only by case make this copy throw.
        var layerParams = new Dictionary<string, double>(effectParams ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase)
        {
            ["layerSegmentCoverageNormalized"] = Math.Clamp(duration / total, 0.0, 1.0),
            ["layerTailUrgencyNormalized"] = endNormalized,
            ["layerSegmentEndNormalized"] = endNormalized,
            ["layerSegmentDurationSeconds"] = duration
        };

        var baseLayer = new VideoStoryEffectLayer
        {
            Role = StoryEffectFamilyRole.Base,
            EffectId = resolvedEffectId,
            EffectParams = layerParams,
            StartOffsetNormalized = 0.0,
            EndOffsetNormalized = 1.0,
            IntensityWeight = Math.Clamp(selection?.Intensity ?? 1.0, 0.0, 1.0),
            ExecutionOrder = 0,
            AllowSuppression = false,
            IsSafetyLayer = false,
            Notes = $"FamilyStack {family} base"
        };

        return new StoryEffectFamilyStack
        {
            Family = family,
            LegacyOwnerFamily = legacyOwner,
            Layers = new List<VideoStoryEffectLayer> { baseLayer },
            Summary = $"{family}:{resolvedEffectId}"
        };
    }
}
