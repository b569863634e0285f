using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed partial class SceneDirectorEventOperationsService
{
    /// <summary>
    /// Runs one editor operation. A throw is logged and reported as a failed operation, so a
    /// broken edit never takes the editor down.
    /// </summary>
    private bool ExecuteGuardedOperation(string operationName, Func<bool> operation)
    {
        try
        {
            return operation();
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "[SCENE_DIRECTOR_OPERATION_FAILED] CardId={CardId} Operation={Operation}",
                _sessionController?.SessionState?.ActiveCardId ?? "<none>",
                operationName);
            return false;
        }
    }

    private SceneDirectorEventBase? ResolveSelectedVisibleEvent()
    {
        Guid? eventId = _sessionController.SessionState.Selection.SelectedEventId;
        return eventId.HasValue ? _sessionController.FindVisibleEvent(eventId.Value) : null;
    }

    private SceneDirectorEventBase? ResolveSelectedCommittedEvent()
    {
        Guid? eventId = _sessionController.SessionState.Selection.SelectedEventId;
        return eventId.HasValue ? _sessionController.ActiveTimeline?.FindEvent(eventId.Value) : null;
    }

    /// <summary>
    /// Holds a time inside the session: never below 0, and never past the total duration when
    /// the duration is known.
    /// </summary>
    private double ClampToDuration(double timeSeconds)
    {
        double total = _sessionController.SessionState.TotalDurationSeconds;
        double value = double.IsFinite(timeSeconds) ? Math.Max(0d, timeSeconds) : 0d;
        return total > 0d ? Math.Min(value, total) : value;
    }

    private static double Clamp01(double value)
    {
        return double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0d;
    }

    private static bool IsEventBoundToTarget(SceneDirectorEventBase sceneEvent, Guid targetId)
    {
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent effect => effect.TargetBinding?.TargetId == targetId,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding?.TargetId == targetId,
            _ => false
        };
    }

    /// <summary>
    /// The next free stack slot on a target: one above the highest order in use, 0 for an empty
    /// target.
    /// </summary>
    private int ResolveNextStackOrder(Guid targetId)
    {
        var timeline = _sessionController.ActiveTimeline;
        if (timeline == null)
        {
            return 0;
        }

        var bound = timeline.Events.Where(x => IsEventBoundToTarget(x, targetId)).ToList();
        return bound.Count == 0 ? 0 : bound.Max(x => x.StackOrder) + 1;
    }

    /// <summary>
    /// Gets a new event ready to be added: it belongs to the active media unit, sits on the top
    /// of its target stack, counts as a user-created event and has a valid time range.
    /// </summary>
    private void PrepareAppendedEvent(SceneDirectorEventBase sceneEvent)
    {
        sceneEvent.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
        Guid? targetId = sceneEvent switch
        {
            SceneDirectorLocalEffectEvent effect => effect.TargetBinding?.TargetId,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding?.TargetId,
            _ => null
        };
        if (targetId.HasValue)
        {
            sceneEvent.StackOrder = ResolveNextStackOrder(targetId.Value);
        }

        EnsureUserControlled(sceneEvent, true);
        sceneEvent.CreatedAtUtc = DateTime.UtcNow;
        sceneEvent.NormalizeTimeRange(MinimumDirectEventDurationSeconds);
        sceneEvent.Touch();
    }

    /// <summary>
    /// Marks an event as one the creator chose, so automatic passes and recipes leave it alone.
    /// </summary>
    private static void EnsureUserControlled(SceneDirectorEventBase sceneEvent, bool userControlled)
    {
        if (!userControlled)
        {
            return;
        }

        if (sceneEvent.Source is SceneDirectorEventSource.Unknown or SceneDirectorEventSource.AutoSuggestion or SceneDirectorEventSource.AuditionPreview)
        {
            sceneEvent.Source = SceneDirectorEventSource.User;
        }

        if (sceneEvent.OwnershipState is SceneDirectorOwnershipState.None or SceneDirectorOwnershipState.AutoSuggested)
        {
            sceneEvent.OwnershipState = SceneDirectorOwnershipState.UserCreated;
        }

        sceneEvent.ProjectionNumericMetadata["sceneDirectorUserOwned"] = 1d;
    }

    /// <summary>
    /// Stamps a direct edit as the user's final word. With preserveTimelineWork the ownership and
    /// lock the event already had stay as they were.
    /// </summary>
    private static void MarkEventAsUserEdited(
        SceneDirectorEventBase sceneEvent,
        bool contentChanged = false,
        bool preserveTimelineWork = false)
    {
        var ownership = sceneEvent.OwnershipState;
        var lockState = sceneEvent.LockState;
        SceneDirectorUserAuthorityCore.StampUserFinalAuthority(sceneEvent, contentChanged ? "UserContentEdit" : "UserEdit");
        EnsureUserControlled(sceneEvent, true);
        if (preserveTimelineWork && ownership != SceneDirectorOwnershipState.None)
        {
            sceneEvent.OwnershipState = ownership;
            sceneEvent.LockState = lockState;
        }
    }

    private static SceneDirectorOwnershipState ResolveUnlockedOwnershipState(SceneDirectorEventBase original)
    {
        return original.Source is SceneDirectorEventSource.User or SceneDirectorEventSource.UserAuthored or SceneDirectorEventSource.UserDefined
            ? SceneDirectorOwnershipState.UserCreated
            : SceneDirectorOwnershipState.UserModifiedAuto;
    }

    /// <summary>
    /// The selected local effect on that target when there is one (edited as a copy), otherwise
    /// a fresh draft for the target.
    /// </summary>
    private SceneDirectorLocalEffectEvent? ResolveOrCreateLocalEvent(SceneDirectorTargetBinding target)
    {
        if (target == null || _sessionController.ActiveTimeline == null)
        {
            return null;
        }

        if (ResolveSelectedCommittedEvent() is SceneDirectorLocalEffectEvent selected &&
            selected.TargetBinding?.TargetId == target.TargetId &&
            !selected.IsLocked)
        {
            return (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(selected);
        }

        return _sessionController.BuildDraftEventForTarget(target);
    }

    private static bool TryReadIntensity(SceneDirectorEventBase sceneEvent, out double intensity)
    {
        switch (sceneEvent)
        {
            case SceneDirectorLocalEffectEvent local when local.NumericParams.TryGetValue("Intensity", out double value):
                intensity = value;
                return true;
            case SceneDirectorTransitionEvent transition:
                intensity = transition.Intensity;
                return true;
            default:
                intensity = 0d;
                return false;
        }
    }

    private static bool TryWriteIntensity(SceneDirectorEventBase sceneEvent, double intensity)
    {
        switch (sceneEvent)
        {
            case SceneDirectorLocalEffectEvent local:
                local.NumericParams["Intensity"] = intensity;
                return true;
            case SceneDirectorTransitionEvent transition:
                transition.Intensity = intensity;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Support effects placed together around a hero effect share a SupportClusterId.
    /// </summary>
    private static bool TryGetSupportCluster(SceneDirectorEventBase sceneEvent, out string clusterId, out string clusterKind)
    {
        clusterId = string.Empty;
        clusterKind = string.Empty;
        if (sceneEvent is not SceneDirectorLocalEffectEvent local ||
            !local.StringParams.TryGetValue("SupportClusterId", out string? rawId) ||
            string.IsNullOrWhiteSpace(rawId))
        {
            return false;
        }

        clusterId = rawId.Trim();
        clusterKind = local.StringParams.TryGetValue("SupportClusterKind", out string? rawKind) ? rawKind?.Trim() ?? string.Empty : string.Empty;
        return true;
    }

    private List<SceneDirectorLocalEffectEvent> ResolveSupportClusterMembers(SceneDirectorEventBase sceneEvent)
    {
        if (_sessionController.ActiveTimeline == null || !TryGetSupportCluster(sceneEvent, out string clusterId, out _))
        {
            return new List<SceneDirectorLocalEffectEvent>();
        }

        return _sessionController.ActiveTimeline.Events
            .OfType<SceneDirectorLocalEffectEvent>()
            .Where(x => TryGetSupportCluster(x, out string id, out _) && string.Equals(id, clusterId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.StackOrder)
            .ThenBy(x => x.StartTimeSeconds)
            .ToList();
    }

    /// <summary>
    /// Keeps the event's start and gives it the new length, held inside the session.
    /// </summary>
    private void ApplyDurationInsideSession(SceneDirectorEventBase sceneEvent, double durationSeconds)
    {
        double duration = Math.Max(MinimumDirectEventDurationSeconds, double.IsFinite(durationSeconds) ? durationSeconds : 0d);
        ApplyTimeRangeInsideSession(sceneEvent, sceneEvent.StartTimeSeconds, sceneEvent.StartTimeSeconds + duration);
    }

    /// <summary>
    /// The selected target, or else the target of the selected effect or behavior.
    /// </summary>
    private SceneDirectorTargetBinding? ResolveTarget()
    {
        var timeline = _sessionController.ActiveTimeline;
        if (timeline != null &&
            _sessionController.SessionState.Selection.SelectedTargetId is Guid targetId &&
            timeline.FindTarget(targetId) is { } selectedTarget)
        {
            return selectedTarget;
        }

        return ResolveSelectedVisibleEvent() switch
        {
            SceneDirectorLocalEffectEvent local => local.TargetBinding,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding,
            _ => null
        };
    }

    /// <summary>
    /// An event already on the timeline keeps its place in the stack; a new one goes on top.
    /// </summary>
    private int ResolveStackOrder(SceneDirectorEventBase sceneEvent, Guid targetId)
    {
        var existing = _sessionController.ActiveTimeline?.FindEvent(sceneEvent.EventId);
        return existing != null && IsEventBoundToTarget(existing, targetId)
            ? existing.StackOrder
            : ResolveNextStackOrder(targetId);
    }

    /// <summary>
    /// The look an echo repeats: the selected effect's own toy, a behavior's primary toy, or the
    /// reveal pulse that cause chains also fall back to. The third value is the accent colour.
    /// </summary>
    private (string EffectId, string ToyId, string AccentHex) ResolveEchoSeed(SceneDirectorEventBase selected)
    {
        SceneToyDefinition? toy = selected switch
        {
            SceneDirectorLocalEffectEvent local when !string.IsNullOrWhiteSpace(local.ToyId) => _toyCatalog.Find(local.ToyId),
            SceneDirectorBehaviorEvent behavior => _toyCatalog.Find(_behaviorCatalog.Find(behavior.BehaviorId)?.PrimaryToyId),
            _ => null
        };

        if (selected is SceneDirectorLocalEffectEvent selectedLocal && !string.IsNullOrWhiteSpace(selectedLocal.EffectId))
        {
            string accent = selectedLocal.StringParams.TryGetValue("AccentHex", out string? raw) && !string.IsNullOrWhiteSpace(raw)
                ? raw
                : toy?.AccentHex ?? "#47DEFF";
            return (selectedLocal.EffectId, selectedLocal.ToyId ?? toy?.ToyId ?? string.Empty, accent);
        }

        if (selected is SceneDirectorBehaviorEvent selectedBehavior && toy != null)
        {
            return (toy.EffectId, toy.ToyId, _behaviorCatalog.Find(selectedBehavior.BehaviorId)?.AccentHex ?? toy.AccentHex);
        }

        toy ??= _toyCatalog.Find("RevealPulse");
        return (toy?.EffectId ?? SceneDirectorEffectIds.LocalRevealPulse, toy?.ToyId ?? "RevealPulse", toy?.AccentHex ?? "#47DEFF");
    }

    /// <summary>
    /// A full-frame beat effect from the toy catalog, starting at the playhead and lasting the
    /// toy's beat length.
    /// </summary>
    private SceneDirectorLocalEffectEvent BuildBeatLocalEffect(string toyId)
    {
        SceneToyDefinition toy = _toyCatalog.Find(toyId)
                                 ?? throw new InvalidOperationException($"Unknown beat toy '{toyId}'.");
        double start = ClampToDuration(_sessionController.SessionState.PlayheadSeconds);
        var local = new SceneDirectorLocalEffectEvent
        {
            Label = toy.DefaultLabel,
            MediaUnitId = _sessionController.SessionState.ActiveMediaUnitId,
            StartTimeSeconds = start,
            EndTimeSeconds = start + ResolveBeatDurationSeconds(toy.NumericDefaults),
            StackOrder = ResolveNextBeatSceneStackOrder()
        };
        _toyCatalog.Apply(local, toy);
        StampBeatFullFrameSceneEvent(local, toy.ToyId);
        EnsureUserControlled(local, true);
        local.Touch();
        return local;
    }

    /// <summary>
    /// A beat placed on a raw-video segment belongs to the same media unit as that segment.
    /// </summary>
    private void MirrorPrimaryAssignment(SceneDirectorVideoEvent referenceVideo, SceneDirectorLocalEffectEvent local)
    {
        local.MediaUnitId = referenceVideo.MediaUnitId ?? _sessionController.SessionState.ActiveMediaUnitId;
    }

    private bool UpdateSelected(SceneDirectorEventBase replacement, string detail)
    {
        MarkEventAsUserEdited(replacement, contentChanged: true);
        replacement.Touch();
        if (!_commandCoordinator.UpsertEvent(replacement, "Inspector", detail + " " + replacement.EventId.ToString("D")))
        {
            return false;
        }

        _selectionService.SelectEvent(_sessionController.SessionState.Selection, replacement.EventId);
        return true;
    }

    /// <summary>
    /// Commits a set of new events as one undo step and selects the given one.
    /// </summary>
    private bool UpsertProductionEvents(IReadOnlyList<SceneDirectorEventBase> events, Guid selectedEventId, string source, string detail)
    {
        return events != null && events.Count > 0 &&
               _commandCoordinator.UpsertEvents(events, selectedEventId, source, detail);
    }
}
