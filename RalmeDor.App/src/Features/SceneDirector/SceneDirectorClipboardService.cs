/*
 * Holds copies of Scene Director events and turns them into new events at a paste position.
 * CopyEvents must run first. It replaces the stored list with clones sorted by start time, stack
 * order and id, and it records the selected source event and a label. Each CreatePasteEvents call
 * clones the stored events again, so one copy can be pasted many times. Within one paste, event,
 * group and target ids are remapped through shared maps, so links between the pasted events still
 * hold. The private helpers each change one part of a clone, in the order the paste loop calls
 * them.
 */
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorClipboardService
{
    private readonly List<SceneDirectorEventBase> _events = new();
    private Guid _selectedSourceEventId;
    private string _sourceLabel = string.Empty;

    public bool HasContent => _events.Count > 0;
    public int Count => _events.Count;
    public string SourceLabel => _sourceLabel;

    public void CopyEvents(
        IEnumerable<SceneDirectorEventBase> events,
        Guid selectedSourceEventId,
        string sourceLabel)
    {
        _events.Clear();
        // Null entries are dropped. The sort fixes the order of the events that CreatePasteEvents
        // later returns, which also decides the fallback selection.
        _events.AddRange(events
            .Where(x => x is not null)
            .OrderBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.StackOrder)
            .ThenBy(x => x.EventId)
            .Select(SceneDirectorEventCloneUtility.Clone)!);
        _selectedSourceEventId = selectedSourceEventId;
        // A blank label falls back to a fixed display text, so SourceLabel is never empty after a
        // copy.
        _sourceLabel = string.IsNullOrWhiteSpace(sourceLabel) ? "Scene Director item" : sourceLabel;
    }

    public IReadOnlyList<SceneDirectorEventBase> CreatePasteEvents(
        double playheadSeconds,
        double totalDurationSeconds,
        string activeMediaUnitId,
        SceneDirectorStagePasteLocation? pasteLocation,
        out Guid selectedCloneEventId)
    {
        selectedCloneEventId = Guid.Empty;
        if (_events.Count == 0)
        {
            return Array.Empty<SceneDirectorEventBase>();
        }

        // Every stored event gets its new id before the loop. This lets behaviour constituent ids
        // be remapped even when a constituent comes later in the list. Duplicate event ids among
        // the stored events make ToDictionary throw.
        var eventIdMap = _events.ToDictionary(x => x.EventId, _ => Guid.NewGuid());
        // This map is filled as the loop runs, so pasted events that shared a target still share
        // one new target id.
        var targetIdMap = new Dictionary<Guid, Guid>();
        var groupIdMap = BuildGroupIdMap(_events);
        var minimumStart = _events.Min(x => x.StartTimeSeconds);
        // Each event counts as at least 0.2 s long. For events at 10–10.1 and 12–15, the first
        // adds 10.2 and the second 15, so maximumEnd is 15 and span is 5.
        var maximumEnd = _events.Max(x => Math.Max(x.EndTimeSeconds, x.StartTimeSeconds + 0.2d));
        var span = Math.Max(0.2d, maximumEnd - minimumStart);
        // The shift moves the whole group as one block. With a playhead of 30, a minimum start of
        // 10 and a total of 32, the block would end at 35. NormalizePasteStart pulls the start
        // back to 27, so the shift is 17.
        var shift = NormalizePasteStart(pasteLocation?.PlayheadSeconds ?? playheadSeconds, minimumStart, span, totalDurationSeconds) - minimumStart;
        var utcNow = DateTime.UtcNow;
        var result = new List<SceneDirectorEventBase>(_events.Count);

        foreach (var source in _events)
        {
            var clone = SceneDirectorEventCloneUtility.Clone(source);

            // The old id is captured before it is overwritten, because selection matching and
            // MarkClipboardOrigin both need it.
            var oldEventId = clone.EventId;
            clone.EventId = eventIdMap[oldEventId];
            clone.Label = BuildPastedLabel(clone.Label);
            clone.CreatedAtUtc = utcNow;
            clone.UpdatedAtUtc = utcNow;
            clone.MediaUnitId = string.IsNullOrWhiteSpace(activeMediaUnitId) ? clone.MediaUnitId : activeMediaUnitId;
            clone.Source = SceneDirectorEventSource.User;
            clone.LockState = SceneDirectorEventLockState.Unlocked;
            clone.OwnershipState = SceneDirectorOwnershipState.Manual;

            // Group ids with no entry in the map are left unchanged.
            if (!string.IsNullOrWhiteSpace(clone.GroupId) && groupIdMap.TryGetValue(clone.GroupId, out var remappedGroupId))
            {
                clone.GroupId = remappedGroupId;
            }

            RemapTargetId(clone, targetIdMap);
            RemapBehaviorConstituents(clone, eventIdMap);
            ShiftEventTime(clone, shift, totalDurationSeconds);
            ApplyPasteLocation(clone, pasteLocation);
            MarkClipboardOrigin(clone, oldEventId);

            if (oldEventId == _selectedSourceEventId)
            {
                selectedCloneEventId = clone.EventId;
            }

            result.Add(clone);
        }

        // If the selected source was not among the copied events, the first clone is selected.
        // Given the sort, that is the earliest one.
        if (selectedCloneEventId == Guid.Empty && result.Count > 0)
        {
            selectedCloneEventId = result[0].EventId;
        }

        return result;
    }

    private static Dictionary<string, string> BuildGroupIdMap(IEnumerable<SceneDirectorEventBase> events)
    {
        return events
            .Select(x => x.GroupId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x!, _ => Guid.NewGuid().ToString("D"), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A NaN or infinite playhead falls back to 0.15 s after the group's original start. When the
    /// total duration is over 0.2 s, the start is pulled back so the whole span fits. If the span
    /// is longer than the total, the start becomes 0.
    /// </summary>
    private static double NormalizePasteStart(double playheadSeconds, double fallbackStart, double span, double totalDurationSeconds)
    {
        var start = double.IsNaN(playheadSeconds) || double.IsInfinity(playheadSeconds)
            ? fallbackStart + 0.15d
            : Math.Max(0d, playheadSeconds);

        if (totalDurationSeconds > 0.2d && start + span > totalDurationSeconds)
        {
            start = Math.Max(0d, totalDurationSeconds - span);
        }

        return start;
    }

    private static string BuildPastedLabel(string? label)
    {
        var cleanLabel = string.IsNullOrWhiteSpace(label) ? "Toy" : label.Trim();
        // The suffix check ignores case, so pasting a pasted event does not stack another " copy".
        return cleanLabel.EndsWith("copy", StringComparison.OrdinalIgnoreCase)
            ? cleanLabel
            : cleanLabel + " copy";
    }

    /// <summary>
    /// Only local-effect and behaviour events carry a target binding. Bindings with an empty target
    /// id keep it.
    /// </summary>
    private static void RemapTargetId(SceneDirectorEventBase sceneEvent, IDictionary<Guid, Guid> targetIdMap)
    {
        var target = sceneEvent switch
        {
            SceneDirectorLocalEffectEvent localEffect => localEffect.TargetBinding,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding,
            _ => null
        };

        if (target is null || target.TargetId == Guid.Empty)
        {
            return;
        }

        if (!targetIdMap.TryGetValue(target.TargetId, out var remappedTargetId))
        {
            remappedTargetId = Guid.NewGuid();
            targetIdMap[target.TargetId] = remappedTargetId;
        }

        target.TargetId = remappedTargetId;
        target.Touch();
    }

    private static void RemapBehaviorConstituents(SceneDirectorEventBase sceneEvent, IReadOnlyDictionary<Guid, Guid> eventIdMap)
    {
        // Constituent ids that do not parse, or that point outside the copied set, are dropped. A
        // pasted behaviour therefore refers only to events pasted with it.
        if (sceneEvent is not SceneDirectorBehaviorEvent behavior || behavior.ConstituentEventIds.Count == 0)
        {
            return;
        }

        var remapped = new System.Collections.ObjectModel.ObservableCollection<string>();
        foreach (var rawId in behavior.ConstituentEventIds)
        {
            if (Guid.TryParse(rawId, out var oldId) && eventIdMap.TryGetValue(oldId, out var newId))
            {
                remapped.Add(newId.ToString("D"));
            }
        }

        behavior.ConstituentEventIds = remapped;
    }

    /// <summary>
    /// The duration is kept, with a minimum of 0.2 s. For an event at 5–5.1 with a shift of 20 and
    /// a total of 24, the start is 25 and the end 25.2. That overruns 24, so the end becomes 24 and
    /// the start 23.8.
    /// </summary>
    private static void ShiftEventTime(SceneDirectorEventBase sceneEvent, double shift, double totalDurationSeconds)
    {
        var duration = Math.Max(0.2d, sceneEvent.EndTimeSeconds - sceneEvent.StartTimeSeconds);
        var start = Math.Max(0d, sceneEvent.StartTimeSeconds + shift);
        var end = start + duration;

        if (totalDurationSeconds > 0.2d && end > totalDurationSeconds)
        {
            end = totalDurationSeconds;
            start = Math.Max(0d, end - duration);
        }

        sceneEvent.StartTimeSeconds = start;
        sceneEvent.EndTimeSeconds = Math.Max(start + 0.2d, end);
        sceneEvent.NormalizeTimeRange(0.2d);
    }

    private static void ApplyPasteLocation(SceneDirectorEventBase sceneEvent, SceneDirectorStagePasteLocation? pasteLocation)
    {
        // The stage position is applied only for a paste over the stage. Atmosphere-lane events
        // and events without a binding keep their position.
        if (pasteLocation?.IsOverStage != true)
        {
            return;
        }

        if (SceneDirectorAmbientLayerRules.IsAtmosphereLane(sceneEvent))
        {
            return;
        }

        var target = sceneEvent switch
        {
            SceneDirectorLocalEffectEvent localEffect => localEffect.TargetBinding,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding,
            _ => null
        };

        if (target is null)
        {
            return;
        }

        MoveTargetCenter(target, pasteLocation.XNorm, pasteLocation.YNorm);
        target.Touch();
    }

    private static void MoveTargetCenter(SceneDirectorTargetBinding target, double xNorm, double yNorm)
    {
        var centerX = SceneDirectorStagePasteLocation.Clamp01(xNorm);
        var centerY = SceneDirectorStagePasteLocation.Clamp01(yNorm);

        // A rectangle keeps its size, or 0.18 when the size is unset, and is centred on the point.
        // The width and height are then trimmed to stay inside the stage. For a centre of 0.95 and
        // a width of 0.2, XNorm is 0.85 and the width becomes 0.15.
        if (target.Kind == SceneDirectorTargetKind.NormalizedRect)
        {
            var width = Math.Clamp(target.WidthNorm > 0d ? target.WidthNorm : 0.18d, 0.01d, 1d);
            var height = Math.Clamp(target.HeightNorm > 0d ? target.HeightNorm : 0.18d, 0.01d, 1d);
            target.XNorm = SceneDirectorStagePasteLocation.Clamp01(centerX - width * 0.5d);
            target.YNorm = SceneDirectorStagePasteLocation.Clamp01(centerY - height * 0.5d);
            target.WidthNorm = Math.Min(width, 1d - target.XNorm);
            target.HeightNorm = Math.Min(height, 1d - target.YNorm);
            return;
        }

        // For other target kinds, the clamped point itself becomes the position.
        target.XNorm = centerX;
        target.YNorm = centerY;
    }

    private static void MarkClipboardOrigin(SceneDirectorEventBase sceneEvent, Guid oldEventId)
    {
        // The origin id links a clone back to the event it came from. The paste id is new for
        // every clone, even within one paste.
        sceneEvent.ProjectionStringMetadata["SceneDirectorClipboardOriginEventId"] = oldEventId.ToString("D");
        sceneEvent.ProjectionStringMetadata["SceneDirectorClipboardPasteId"] = Guid.NewGuid().ToString("D");

        if (sceneEvent is SceneDirectorLocalEffectEvent localEffect)
        {
            localEffect.StringParams["SceneDirectorClipboardOriginEventId"] = oldEventId.ToString("D");
            localEffect.StringParams["SceneDirectorClipboardPasted"] = "true";
        }
    }
}
