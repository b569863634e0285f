using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Effects;

/// <summary>
/// Keeps a segment's own effect params and the layers stacked on it in step, so the layered
/// renderer and the single-effect path read the same values. Layers whose params were locked keep
/// them.
/// </summary>
public static class VideoStoryEffectLayerParity
{
    private const string LockKey = "layerParamsLocked";
    private const string InheritBaseKey = "layerInheritBase";
    private const string InheritBuildKey = "layerInheritBuild";

    /// <summary>
    /// Copies every param into the segment's layers of the given roles. Without identity fields,
    /// keys that a layer owns itself (those starting with "layer") are left alone.
    /// </summary>
    public static int MergeSegmentParamsIntoLayers(
        VideoStoryEffectSegment segment,
        IReadOnlyDictionary<string, double>? parameters,
        bool includeIdentityFields,
        params StoryEffectFamilyRole[] roles)
    {
        if (segment?.EffectLayers == null || parameters == null || parameters.Count == 0)
            return 0;

        var merged = 0;
        foreach (var layer in segment.EffectLayers)
        {
            if (layer == null || IsLocked(layer) || (roles is { Length: > 0 } && !roles.Contains(layer.Role)))
                continue;

            layer.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in parameters)
            {
                if (!includeIdentityFields && pair.Key.StartsWith("layer", StringComparison.OrdinalIgnoreCase))
                    continue;

                layer.EffectParams[pair.Key] = pair.Value;
            }

            merged++;
        }

        return merged;
    }

    /// <summary>
    /// Puts the effect on the segment's layer of that role, creating the layer when the segment has
    /// none. The layer takes a copy of the params plus its inherit weights; a locked layer keeps
    /// those params through later merges.
    /// </summary>
    public static VideoStoryEffectLayer UpsertLayer(
        VideoStoryEffectSegment segment,
        StoryEffectFamilyRole role,
        string effectId,
        IReadOnlyDictionary<string, double>? parameters,
        int executionOrder,
        double inheritBase,
        double inheritBuild,
        double intensityWeight,
        bool allowSuppress,
        bool lockParams,
        string? lockReason)
    {
        if (segment == null)
            throw new ArgumentNullException(nameof(segment));

        segment.EnsureLayerModel();
        var layer = segment.EffectLayers.FirstOrDefault(x => x != null && x.Role == role);
        if (layer == null)
        {
            layer = new VideoStoryEffectLayer { Role = role, StartOffsetNormalized = 0.0, EndOffsetNormalized = 1.0 };
            segment.EffectLayers.Add(layer);
        }

        layer.EffectId = effectId ?? string.Empty;
        layer.ExecutionOrder = executionOrder;
        layer.IntensityWeight = intensityWeight;
        layer.AllowSuppression = allowSuppress;
        layer.EffectParams = parameters == null
            ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, double>(parameters, StringComparer.OrdinalIgnoreCase);
        layer.EffectParams[InheritBaseKey] = inheritBase;
        layer.EffectParams[InheritBuildKey] = inheritBuild;
        if (lockParams)
        {
            layer.EffectParams[LockKey] = 1.0;
            layer.Notes = lockReason;
        }

        return layer;
    }

    /// <summary>
    /// Gives every segment its layer model and fills params missing from its unlocked base layer
    /// from the segment. Returns how many segments changed.
    /// </summary>
    public static int EnsurePlan(VideoStoryEffectPlan? plan)
    {
        if (plan?.Segments == null)
            return 0;

        var changed = 0;
        foreach (var segment in plan.Segments)
        {
            if (segment == null)
                continue;

            var hadLayers = segment.HasEffectLayers;
            segment.EnsureLayerModel();
            var segmentChanged = !hadLayers && segment.HasEffectLayers;
            var baseLayer = segment.EffectLayers.FirstOrDefault(x => x != null && x.Role == StoryEffectFamilyRole.Base);
            if (baseLayer != null && !IsLocked(baseLayer) && segment.EffectParams != null)
            {
                baseLayer.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in segment.EffectParams)
                {
                    if (baseLayer.EffectParams.ContainsKey(pair.Key))
                        continue;

                    baseLayer.EffectParams[pair.Key] = pair.Value;
                    segmentChanged = true;
                }
            }

            if (segmentChanged)
                changed++;
        }

        return changed;
    }

    private static bool IsLocked(VideoStoryEffectLayer layer)
        => layer.EffectParams != null && layer.EffectParams.TryGetValue(LockKey, out var locked) && locked > 0.5;
}
