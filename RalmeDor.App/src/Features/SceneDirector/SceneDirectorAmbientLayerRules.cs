using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Rules for the atmosphere (ambient) layer: which toys and events belong to it, the full-field
/// target it binds to, and the shot-long default duration it gets when placed.
/// </summary>
public static class SceneDirectorAmbientLayerRules
{
    private const string AtmosphereCategory = "Atmosphere";
    private const double MinimumAmbientDurationSeconds = 0.5d;

    public static bool IsAmbientEffectId(string? effectId)
    {
        return SceneDirectorEffectIds.IsSceneDirectorAmbient(effectId);
    }

    public static bool IsAmbientToy(SceneToyDefinition? toy)
    {
        return toy != null &&
               (IsAmbientEffectId(toy.EffectId) ||
                string.Equals(toy.Category, AtmosphereCategory, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsAmbientEvent(SceneDirectorEventBase? sceneEvent)
    {
        return sceneEvent is SceneDirectorLocalEffectEvent local && IsAmbientEffectId(local.EffectId);
    }

    /// <summary>
    /// Atmosphere events live on their own lane and are kept out of the target stacks.
    /// </summary>
    public static bool IsAtmosphereLane(SceneDirectorEventBase? sceneEvent)
    {
        return IsAmbientEvent(sceneEvent);
    }

    /// <summary>
    /// A rectangle over the whole frame; the id is kept when one is given.
    /// </summary>
    public static SceneDirectorTargetBinding CreateFullFieldTarget(string? label, Guid? targetId = null)
    {
        var target = new SceneDirectorTargetBinding
        {
            Kind = SceneDirectorTargetKind.Rect,
            Role = SceneDirectorTargetRole.SearchScope,
            XNorm = 0.5d,
            YNorm = 0.5d,
            WidthNorm = 1d,
            HeightNorm = 1d,
            Label = string.IsNullOrWhiteSpace(label) ? AtmosphereCategory : label
        };
        if (targetId.HasValue && targetId.Value != Guid.Empty)
        {
            target.TargetId = targetId.Value;
        }

        target.Normalize();
        return target;
    }

    /// <summary>
    /// An ambient event always covers the full field, whatever target it was dropped on.
    /// </summary>
    public static void NormalizeAmbientLocalEvent(SceneDirectorLocalEffectEvent? local)
    {
        if (local == null || !IsAmbientEvent(local))
        {
            return;
        }

        Guid? targetId = local.TargetBinding?.TargetId;
        local.TargetBinding = CreateFullFieldTarget(local.TargetBinding?.Label ?? local.Label, targetId);
    }

    /// <summary>
    /// An ambient event runs for the shot it starts in: the node of the base preview timing map
    /// around its start when the map can be read, else to the end of the timeline.
    /// </summary>
    public static void ApplyDefaultDuration(
        SceneDirectorLocalEffectEvent? local,
        SceneDirectorTimeline? timeline,
        double totalDurationSeconds,
        string? timingMapPath)
    {
        if (local == null || !IsAmbientEvent(local))
        {
            return;
        }

        double total = totalDurationSeconds > 0d ? totalDurationSeconds : timeline?.Events.Select(x => x.EndTimeSeconds).DefaultIfEmpty(0d).Max() ?? 0d;
        double start = Math.Max(0d, local.StartTimeSeconds);
        double end = total > 0d ? total : start + MinimumAmbientDurationSeconds;

        if (!string.IsNullOrWhiteSpace(timingMapPath) &&
            SceneDirectorBasePreviewTimingMapService.TryLoad(timingMapPath, out var map) &&
            map?.Nodes != null)
        {
            var node = map.Nodes.FirstOrDefault(x => start >= x.StartSeconds && start < x.EndSeconds);
            if (node != null)
            {
                start = node.StartSeconds;
                end = node.EndSeconds;
            }
        }

        if (total > 0d)
        {
            start = Math.Min(start, Math.Max(0d, total - MinimumAmbientDurationSeconds));
            end = Math.Min(end, total);
        }

        local.StartTimeSeconds = start;
        local.EndTimeSeconds = Math.Max(end, start + MinimumAmbientDurationSeconds);
    }
}
