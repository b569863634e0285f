/*
 * Creates a short run of auto-created follow-up local effect events that trail a source event,
 * grouped as one cause-chain cluster. The toy comes from the injected SceneToyCatalog, falling
 * back to RevealPulse. Each event copies the toy's defaults, is offset in time and stack order
 * after the source, and records the source's id, kind and label in its string params. No state
 * changes between calls.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorCauseChainService
{
    private readonly SceneToyCatalog _toyCatalog;

    public SceneDirectorCauseChainService(SceneToyCatalog toyCatalog)
    {
        _toyCatalog = toyCatalog ?? throw new ArgumentNullException(nameof(toyCatalog));
    }

    /// <summary>
    /// Throws on a null target or source. A count below 1 still yields one event. Example with
    /// source 2.0–3.0 s and count 2: the items span 2.18–3.20 and 2.28–3.30, with stack orders
    /// source+1 and source+2.
    /// </summary>
    public IReadOnlyList<SceneDirectorLocalEffectEvent> BuildFollowUpChain(
        SceneDirectorTargetBinding target,
        SceneDirectorEventBase sourceEvent,
        string toyId,
        string labelPrefix,
        int count = 1)
    {
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        if (sourceEvent is null)
        {
            throw new ArgumentNullException(nameof(sourceEvent));
        }

        // An unknown toyId falls back to the RevealPulse toy.
        var toy = _toyCatalog.Find(toyId) ?? _toyCatalog.Find("RevealPulse")!;
        // One new id per call is shared by every item in the chain. The source's own GroupId is
        // kept separately as ParentGroupId.
        var supportClusterId = Guid.NewGuid().ToString("D");
        var parentGroupId = sourceEvent.GroupId;
        // An unlabeled source is named by the first eight characters of its event id, which is its
        // first hex group.
        var rootLabel = string.IsNullOrWhiteSpace(sourceEvent.Label)
            ? sourceEvent.EventId.ToString("D").Substring(0, 8)
            : sourceEvent.Label!;
        var items = new List<SceneDirectorLocalEffectEvent>();
        for (var i = 0; i < Math.Max(1, count); i++)
        {
            var item = new SceneDirectorLocalEffectEvent
            {
                Source = SceneDirectorEventSource.WaveAuto,
                OwnershipState = SceneDirectorOwnershipState.AutoCreated,
                LockState = SceneDirectorEventLockState.Unlocked,
                StartTimeSeconds = sourceEvent.StartTimeSeconds + 0.18 + (i * 0.10),
                EndTimeSeconds = sourceEvent.EndTimeSeconds + 0.20 + (i * 0.10),
                StackOrder = sourceEvent.StackOrder + i + 1,
                Label = $"Chain {i + 1} · {toy.DefaultLabel}",
                Notes = "Follow-up look generated from the currently selected area or behavior.",
                EffectId = toy.EffectId,
                ToyId = toy.ToyId,
                BehaviorId = sourceEvent is SceneDirectorBehaviorEvent behavior
                    ? behavior.BehaviorId
                    : (sourceEvent as SceneDirectorLocalEffectEvent)?.BehaviorId,
                GroupId = supportClusterId,
                TargetBinding = target.Clone(),
                PreviewMode = SceneDirectorPreviewQualityHint.Degraded,
                UsesSimplifiedLivePreview = true,
                NumericParams = new Dictionary<string, double>(toy.NumericDefaults)
                {
                    ["Intensity"] = Math.Max(0.18, toy.NumericDefaults.TryGetValue("Intensity", out var baseIntensity) ? baseIntensity * 0.78 : 0.52),
                    ["ChainDelay"] = 0.18 + (i * 0.10)
                },
                StringParams = new Dictionary<string, string>(toy.StringDefaults)
                {
                    ["Origin"] = "Wave12CauseChain",
                    ["CauseSourceEventId"] = sourceEvent.EventId.ToString("D"),
                    ["SupportClusterId"] = supportClusterId,
                    ["SupportClusterKind"] = "CauseChain",
                    ["SupportClusterRootEventId"] = sourceEvent.EventId.ToString("D"),
                    ["SupportClusterRootKind"] = sourceEvent.Kind.ToString(),
                    ["SupportClusterRootLabel"] = rootLabel,
                    ["SupportClusterOrdinal"] = (i + 1).ToString()
                }
            };

            // ParentGroupId is added only when the source has a non-blank group.
            if (!string.IsNullOrWhiteSpace(parentGroupId))
            {
                item.StringParams["ParentGroupId"] = parentGroupId;
            }

            item.NormalizeTimeRange(0.12);
            items.Add(item);
        }

        return items;
    }
}
