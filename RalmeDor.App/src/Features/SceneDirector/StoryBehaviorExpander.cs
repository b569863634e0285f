/*
 * Expands one catalog behavior into a group of timeline events placed around the playhead. The
 * group holds a parent behavior event, a primary local effect from the behavior's primary toy, an
 * optional support effect from its secondary toy, and optional cause-chain and echo events from
 * the injected services. Every returned event carries one fresh GroupId, and the parent lists each
 * child's EventId in ConstituentEventIds. An unknown behavior or toy id throws
 * InvalidOperationException. The returned list puts the parent first, followed by its children in
 * creation order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class StoryBehaviorExpander
{
    private readonly StoryBehaviorCatalog _behaviorCatalog;
    private readonly SceneToyCatalog _toyCatalog;
    private readonly SceneDirectorCauseChainService _causeChainService;
    private readonly SceneDirectorEchoPlanner _echoPlanner;

    public StoryBehaviorExpander(
        StoryBehaviorCatalog behaviorCatalog,
        SceneToyCatalog toyCatalog,
        SceneDirectorCauseChainService causeChainService,
        SceneDirectorEchoPlanner echoPlanner)
    {
        _behaviorCatalog = behaviorCatalog ?? throw new ArgumentNullException(nameof(behaviorCatalog));
        _toyCatalog = toyCatalog ?? throw new ArgumentNullException(nameof(toyCatalog));
        _causeChainService = causeChainService ?? throw new ArgumentNullException(nameof(causeChainService));
        _echoPlanner = echoPlanner ?? throw new ArgumentNullException(nameof(echoPlanner));
    }

    public IReadOnlyList<SceneDirectorEventBase> Expand(
        SceneDirectorTimeline timeline,
        SceneDirectorTargetBinding target,
        string behaviorId,
        double playheadSeconds,
        double totalDurationSeconds,
        string? mediaUnitId)
    {
        if (timeline is null)
            throw new ArgumentNullException(nameof(timeline));

        if (target is null)
            throw new ArgumentNullException(nameof(target));

        var definition = _behaviorCatalog.Find(behaviorId)
                         ?? throw new InvalidOperationException($"Unknown behavior '{behaviorId}'.");

        // One new GUID string ties the parent and every child together as a single group.
        var groupId = Guid.NewGuid().ToString("D");
        // The window starts 0.12 s before the playhead, never below 0, and ends 1.35 s after it,
        // capped at the total duration when that is positive. For example, playhead 10 with a
        // total of 10.5 gives 9.88 to 10.5.
        var start = Math.Max(0d, playheadSeconds - 0.12d);
        var end = totalDurationSeconds > 0d
            ? Math.Min(totalDurationSeconds, playheadSeconds + 1.35d)
            : playheadSeconds + 1.35d;
        // If capping leaves end at or before start, end becomes start plus 1.2. For example,
        // playhead 12 with a total of 10 gives 11.88 to 13.08.
        if (end <= start)
            end = start + 1.2d;

        // StackOrder is the timeline's current event count; the local effects built below take
        // this value plus one.
        var behaviorEvent = new SceneDirectorBehaviorEvent
        {
            Source = SceneDirectorEventSource.ToyListen,
            OwnershipState = SceneDirectorOwnershipState.UserAuthored,
            LockState = SceneDirectorEventLockState.None,
            StartTimeSeconds = start,
            EndTimeSeconds = end,
            StackOrder = timeline.Events.Count,
            Label = definition.DefaultLabel,
            Notes = definition.InspectorHint,
            MediaUnitId = mediaUnitId,
            GroupId = groupId,
            BehaviorId = definition.BehaviorId,
            Category = definition.Category,
            TargetBinding = target.Clone(),
            IsExpanded = true,
            UsesSimplifiedLivePreview = true
        };

        // Normalised before any child is created, because CreateLocalFromToy reads the parent's
        // StartTimeSeconds, EndTimeSeconds and StackOrder.
        behaviorEvent.NormalizeTimeRange(0.2d);

        var events = new List<SceneDirectorEventBase> { behaviorEvent };

        // The primary effect starts with the parent and keeps the toy's full default intensity.
        var primaryLocal = CreateLocalFromToy(
            definition,
            definition.PrimaryToyId,
            target,
            behaviorEvent,
            0d,
            1.0d,
            mediaUnitId,
            definition.DefaultLabel);
        events.Add(primaryLocal);
        behaviorEvent.ConstituentEventIds.Add(primaryLocal.EventId.ToString("D"));

        if (!string.IsNullOrWhiteSpace(definition.SecondaryToyId))
        {
            // The support effect starts 0.16 s after the parent and scales its intensity by 0.86.
            var supportLocal = CreateLocalFromToy(
                definition,
                definition.SecondaryToyId,
                target,
                behaviorEvent,
                0.16d,
                0.86d,
                mediaUnitId,
                definition.DefaultLabel + " support");
            events.Add(supportLocal);
            behaviorEvent.ConstituentEventIds.Add(supportLocal.EventId.ToString("D"));
        }

        if (definition.AddCauseChainByDefault)
        {
            // Uses SecondaryToyId unless it is null, asks for one follow-up event, and then
            // overwrites each event's GroupId so it joins this group.
            var causeEvents = _causeChainService.BuildFollowUpChain(
                target,
                behaviorEvent,
                definition.SecondaryToyId ?? definition.PrimaryToyId,
                definition.DisplayName,
                count: 1);
            foreach (var causeEvent in causeEvents)
            {
                causeEvent.GroupId = groupId;
                events.Add(causeEvent);
                behaviorEvent.ConstituentEventIds.Add(causeEvent.EventId.ToString("D"));
            }
        }

        if (definition.AddEchoByDefault)
        {
            // Echoes are planned from the primary local effect, with at most one requested, and
            // are regrouped in the same way as the cause events.
            var echoEvents = _echoPlanner.BuildEchoes(
                timeline,
                target,
                primaryLocal,
                primaryLocal.ToyId ?? definition.PrimaryToyId,
                primaryLocal.EffectId,
                definition.AccentHex,
                maxEchoCount: 1);
            foreach (var echoEvent in echoEvents)
            {
                echoEvent.GroupId = groupId;
                events.Add(echoEvent);
                behaviorEvent.ConstituentEventIds.Add(echoEvent.EventId.ToString("D"));
            }
        }

        return events;
    }

    /// <summary>
    /// Builds one local effect from a toy. It runs from the parent's start plus the offset to the
    /// parent's end and sits one stack level above the parent. The toy's default parameter
    /// dictionaries are copied into new dictionaries, so later edits to the event leave the
    /// catalog's defaults unchanged.
    /// </summary>
    private SceneDirectorLocalEffectEvent CreateLocalFromToy(
        StoryBehaviorDefinition definition,
        string toyId,
        SceneDirectorTargetBinding target,
        SceneDirectorBehaviorEvent behaviorEvent,
        double offsetSeconds,
        double intensityScale,
        string? mediaUnitId,
        string label)
    {
        var toy = _toyCatalog.Find(toyId)
                  ?? throw new InvalidOperationException($"Unknown toy '{toyId}'.");

        var localEvent = new SceneDirectorLocalEffectEvent
        {
            Source = SceneDirectorEventSource.ToyListen,
            OwnershipState = SceneDirectorOwnershipState.UserAuthored,
            LockState = SceneDirectorEventLockState.None,
            StartTimeSeconds = behaviorEvent.StartTimeSeconds + offsetSeconds,
            EndTimeSeconds = behaviorEvent.EndTimeSeconds,
            StackOrder = behaviorEvent.StackOrder + 1,
            Label = label,
            Notes = definition.InspectorHint,
            MediaUnitId = mediaUnitId,
            GroupId = behaviorEvent.GroupId,
            EffectId = toy.EffectId,
            ToyId = toy.ToyId,
            BehaviorId = definition.BehaviorId,
            TargetBinding = target.Clone(),
            PreviewMode = SceneDirectorPreviewQualityHint.UseSimplifiedLivePreview,
            UsesSimplifiedLivePreview = true,
            NumericParams = new Dictionary<string, double>(toy.NumericDefaults),
            StringParams = new Dictionary<string, string>(toy.StringDefaults)
        };

        // A missing Intensity defaults to 0.65, and the scaled value is capped at 1.0 but not
        // floored. For example, a default of 0.9 scaled by 0.86 gives 0.774.
        var intensity = localEvent.NumericParams.TryGetValue("Intensity", out var existing) ? existing : 0.65;
        localEvent.NumericParams["Intensity"] = Math.Min(1.0, intensity * intensityScale);
        // Behavior identity and accent colour are written into StringParams and overwrite any toy
        // defaults with the same key.
        localEvent.StringParams["BehaviorId"] = definition.BehaviorId;
        localEvent.StringParams["BehaviorDisplayName"] = definition.DisplayName;
        localEvent.StringParams["AccentHex"] = definition.AccentHex;

        // Normalised last, because the start offset may have pushed start close to or past the
        // parent's end.
        localEvent.NormalizeTimeRange(0.16d);
        return localEvent;
    }
}
