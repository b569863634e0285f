/*
 * Builds follow-up "echo" local-effect events for a source event, one on each of the targets
 * closest to the source target. The echoes are returned to the caller, not added to the timeline.
 * They share a fresh group id, start at staggered offsets, fade in intensity with each ordinal,
 * and carry string params that point back to the source event as the root of a support cluster.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorEchoPlanner
{
    /// <summary>
    /// A maxEchoCount below 1 still asks for one echo. Fewer echoes come back when the timeline has
    /// fewer other targets, and an empty list when it has none.
    /// </summary>
    public IReadOnlyList<SceneDirectorLocalEffectEvent> BuildEchoes(
        SceneDirectorTimeline timeline,
        SceneDirectorTargetBinding sourceTarget,
        SceneDirectorEventBase sourceEvent,
        string toyId,
        string effectId,
        string accentHex,
        int maxEchoCount = 2)
    {
        if (timeline == null) throw new ArgumentNullException(nameof(timeline));
        if (sourceTarget == null) throw new ArgumentNullException(nameof(sourceTarget));
        if (sourceEvent == null) throw new ArgumentNullException(nameof(sourceEvent));

        // Only local-effect events supply Intensity and Spread here; every other kind uses 0.65
        // and 0.30.
        var sourceIntensity = ResolveIntensity(sourceEvent, 0.65);
        var sourceSpread = ResolveSpread(sourceEvent, 0.30);
        // One new id is generated per call and shared by all the echoes. The source's own group,
        // if any, is kept separately as ParentGroupId.
        var echoGroupId = Guid.NewGuid().ToString("D");
        var parentGroupId = sourceEvent.GroupId;
        // An unlabelled source falls back to the first 8 characters of its "D"-format id, such as
        // the leading hex block.
        var parentLabel = string.IsNullOrWhiteSpace(sourceEvent.Label)
            ? sourceEvent.EventId.ToString("D")[..8]
            : sourceEvent.Label!;
        // Targets sharing the source's TargetId are excluded, and the rest are ranked by squared
        // normalized distance, which orders them the same as true distance. Ties keep timeline
        // order because OrderBy is stable.
        var nearbyTargets = timeline.Targets
            .Where(x => x.TargetId != sourceTarget.TargetId)
            .OrderBy(x => DistanceSquared(sourceTarget, x))
            .Take(Math.Max(1, maxEchoCount))
            .ToList();

        var echoes = new List<SceneDirectorLocalEffectEvent>();
        for (var i = 0; i < nearbyTargets.Count; i++)
        {
            var target = nearbyTargets[i];
            var echo = new SceneDirectorLocalEffectEvent
            {
                Label = $"Echo {i + 1} · {sourceEvent.Label ?? toyId}",
                Notes = "Follow-up look derived from the selected look or behavior.",
                Source = SceneDirectorEventSource.Generated,
                OwnershipState = SceneDirectorOwnershipState.ManualOverride,
                LockState = SceneDirectorEventLockState.Unlocked,
                EffectId = effectId,
                ToyId = toyId,
                BehaviorId = sourceEvent is SceneDirectorBehaviorEvent behavior ? behavior.BehaviorId : (sourceEvent as SceneDirectorLocalEffectEvent)?.BehaviorId,
                GroupId = echoGroupId,
                TargetBinding = target.Clone(),
                StartTimeSeconds = sourceEvent.StartTimeSeconds + (0.10 * (i + 1)),
                EndTimeSeconds = sourceEvent.EndTimeSeconds + (0.10 * (i + 1)),
                StackOrder = sourceEvent.StackOrder + i + 1,
                PreviewMode = SceneDirectorPreviewQualityHint.Simplified,
                UsesSimplifiedLivePreview = true,
                NumericParams = new Dictionary<string, double>
                {
                    ["Intensity"] = Math.Max(0.12, sourceIntensity * (0.55 - (i * 0.08))),
                    ["Spread"] = Math.Min(0.90, sourceSpread + 0.08),
                    ["EchoStrength"] = Math.Max(0.18, 0.55 - (i * 0.10))
                },
                StringParams = new Dictionary<string, string>
                {
                    ["Origin"] = "Wave12Echo",
                    ["AccentHex"] = accentHex,
                    ["EchoSourceEventId"] = sourceEvent.EventId.ToString("D"),
                    ["SupportClusterId"] = echoGroupId,
                    ["SupportClusterKind"] = "Echo",
                    ["SupportClusterRootEventId"] = sourceEvent.EventId.ToString("D"),
                    ["SupportClusterRootKind"] = sourceEvent.Kind.ToString(),
                    ["SupportClusterRootLabel"] = parentLabel,
                    ["SupportClusterOrdinal"] = (i + 1).ToString()
                }
            };

            if (!string.IsNullOrWhiteSpace(parentGroupId))
            {
                echo.StringParams["ParentGroupId"] = parentGroupId!;
            }

            // This runs after the offsets are set, with 0.12 as its argument.
            echo.NormalizeTimeRange(0.12);
            echoes.Add(echo);
        }

        return echoes;
    }

    /// <summary>
    /// Compares only the normalized X/Y coordinates of the two bindings.
    /// </summary>
    private static double DistanceSquared(SceneDirectorTargetBinding left, SceneDirectorTargetBinding right)
    {
        var dx = left.XNorm - right.XNorm;
        var dy = left.YNorm - right.YNorm;
        return (dx * dx) + (dy * dy);
    }

    private static double ResolveIntensity(SceneDirectorEventBase sourceEvent, double fallback)
    {
        return sourceEvent is SceneDirectorLocalEffectEvent local && local.NumericParams.TryGetValue("Intensity", out var value)
            ? value
            : fallback;
    }

    private static double ResolveSpread(SceneDirectorEventBase sourceEvent, double fallback)
    {
        return sourceEvent is SceneDirectorLocalEffectEvent local && local.NumericParams.TryGetValue("Spread", out var value)
            ? value
            : fallback;
    }
}
