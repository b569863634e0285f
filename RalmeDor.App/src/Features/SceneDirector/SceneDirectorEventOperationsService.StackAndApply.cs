/*
 * Builds per-target event stacks, checks enabled events for time overlap and repeated toys, and
 * adds atmosphere and audio events to the active timeline. The two stack resolvers map a selected
 * event to its target id and return that target's events sorted by stack order, then by start
 * time. A new atmosphere event is passed through the duplicate check. When a matching enabled
 * local effect already covers about the same time window, the new event's settings are merged into
 * a clone of that existing event, which keeps its id, and the clone is committed instead. Audio
 * events skip that check and are committed directly through the command coordinator.
 */
using RalmeDor.App.Interop;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace RalmeDor.App.Features.SceneDirector;

public sealed partial class SceneDirectorEventOperationsService
{
    /// <summary>
    /// Reads from the active timeline's full event list. It returns an empty list when there is no
    /// timeline or when the selected event has no target binding.
    /// </summary>
    private System.Collections.Generic.List<SceneDirectorEventBase> ResolveOrderedCommittedStack(SceneDirectorEventBase selected)
    {
        if (_sessionController.ActiveTimeline is null)
            return new();

        var targetId = ResolveTargetId(selected);
        if (targetId is null)
            return new();

        // Sorting by stack order first and then by start time gives a stable order when several
        // events share a stack order.
        return _sessionController.ActiveTimeline.Events
            .Where(x => IsEventBoundToTarget(x, targetId.Value))
            .OrderBy(x => x.StackOrder)
            .ThenBy(x => x.StartTimeSeconds)
            .ToList();
    }

    /// <summary>
    /// Differs from the committed stack because it asks the session controller for the target's
    /// events instead of filtering the timeline, and it has no timeline null check of its own.
    /// </summary>
    private System.Collections.Generic.List<SceneDirectorEventBase> ResolveOrderedVisibleStack(SceneDirectorEventBase selected)
    {
        var targetId = ResolveTargetId(selected);
        if (targetId is null)
            return new();

        return _sessionController.GetEventsForTarget(targetId.Value)
            .OrderBy(x => x.StackOrder)
            .ThenBy(x => x.StartTimeSeconds)
            .ToList();
    }

    /// <summary>
    /// Only local effect and behavior events with a non-null binding yield a target. Any other
    /// event type, or a missing binding, gives null, so both stack resolvers return an empty list.
    /// </summary>
    private Guid? ResolveTargetId(SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent is SceneDirectorLocalEffectEvent local && local.TargetBinding is not null)
            return local.TargetBinding.TargetId;
        if (sceneEvent is SceneDirectorBehaviorEvent behavior && behavior.TargetBinding is not null)
            return behavior.TargetBinding.TargetId;
        return null;
    }

    /// <summary>
    /// Compares every pair, O(n²), using half-open intervals. For [0,2) and [2,3), the test 0&lt;3
    /// holds but 2&lt;2 fails, so events that only touch are not counted as overlapping.
    /// </summary>
    private static bool HasEnabledOverlap(System.Collections.Generic.IReadOnlyList<SceneDirectorEventBase> enabledEvents)
    {
        for (var i = 0; i < enabledEvents.Count; i++)
        {
            for (var j = i + 1; j < enabledEvents.Count; j++)
            {
                if (enabledEvents[i].StartTimeSeconds < enabledEvents[j].EndTimeSeconds &&
                    enabledEvents[j].StartTimeSeconds < enabledEvents[i].EndTimeSeconds)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only local effect events with a non-blank toy id count. Ids are grouped case-insensitively,
    /// so "Rain" and "rain" make a repeated family.
    /// </summary>
    private static bool HasRepeatedToyFamily(System.Collections.Generic.IReadOnlyList<SceneDirectorEventBase> enabledEvents)
    {
        return enabledEvents.OfType<SceneDirectorLocalEffectEvent>()
            .Where(x => !string.IsNullOrWhiteSpace(x.ToyId))
            .GroupBy(x => x.ToyId, StringComparer.OrdinalIgnoreCase)
            .Any(x => x.Count() > 1);
    }

    /// <summary>
    /// The out id is set even for a null candidate, which gives Guid.Empty, so callers always get a
    /// value. When a duplicate exists, the candidate itself is never stored. Its fields are copied
    /// onto a clone of the existing event, so the reported id is the existing event's id.
    /// </summary>
    private bool UpsertLocalEventAbsorbingDuplicate(SceneDirectorLocalEffectEvent candidate, string source, string undoLabel, out Guid selectedEventId)
    {
        selectedEventId = candidate?.EventId ?? Guid.Empty;
        if (candidate is null)
            return false;

        if (TryFindDuplicateLocalApply(candidate, out var existing) && existing is not null)
        {
            var updated = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(existing);
            MergeLocalApplyCandidate(updated, candidate);
            selectedEventId = updated.EventId;
            // The suffix on the undo label marks that an existing event was overwritten rather
            // than a new one added.
            var committed = _commandCoordinator.UpsertEvent(updated, source, undoLabel + " (update existing)");
            if (committed)
            {
                Log.Information(
                    "[SCENE_DIRECTOR_DUPLICATE_APPLY_ABSORBED] CardId={CardId} ExistingEventId={ExistingEventId} CandidateEventId={CandidateEventId} Effect={EffectId} Toy={ToyId} Start={Start:F3} End={End:F3}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    existing.EventId,
                    candidate.EventId,
                    candidate.EffectId ?? "<none>",
                    candidate.ToyId ?? "<none>",
                    updated.StartTimeSeconds,
                    updated.EndTimeSeconds);
            }
            return committed;
        }

        // No duplicate was found, so the candidate is stored as-is under its own id.
        selectedEventId = candidate.EventId;
        return _commandCoordinator.UpsertEvent(candidate, source, undoLabel);
    }

    /// <summary>
    /// A match must be enabled and not the candidate itself. It must share the candidate's ambient
    /// status and effect or toy, and it must fall in the same time window. Non-ambient matches must
    /// also share the target. When several match, the most recently updated one wins.
    /// </summary>
    private bool TryFindDuplicateLocalApply(SceneDirectorLocalEffectEvent candidate, out SceneDirectorLocalEffectEvent? existing)
    {
        existing = null;
        var timeline = _sessionController.ActiveTimeline;
        if (timeline is null || candidate is null)
            return false;

        var candidateEffect = NormalizeApplyToken(candidate.EffectId);
        var candidateToy = NormalizeApplyToken(candidate.ToyId);
        var candidateIsAmbient = SceneDirectorAmbientLayerRules.IsAmbientEvent(candidate);
        // Non-ambient beat or full-frame effects are never absorbed, so each such apply adds its
        // own event.
        if (!candidateIsAmbient && IsBeatOrFullFrameSceneEffect(candidate, candidateEffect))
        {
            return false;
        }

        // A missing binding becomes Guid.Empty, so two unbound non-ambient events count as the
        // same target.
        var candidateTargetId = candidate.TargetBinding?.TargetId ?? Guid.Empty;
        existing = timeline.Events
            .OfType<SceneDirectorLocalEffectEvent>()
            .Where(x => x.IsEnabled && x.EventId != candidate.EventId)
            .Where(x => SceneDirectorAmbientLayerRules.IsAmbientEvent(x) == candidateIsAmbient)
            .Where(x => SameApplyEffect(x, candidateEffect, candidateToy))
            .Where(x => candidateIsAmbient || (x.TargetBinding?.TargetId ?? Guid.Empty) == candidateTargetId)
            .Where(x => IsSameApplyWindow(x, candidate))
            .OrderByDescending(x => x.UpdatedAtUtc)
            .FirstOrDefault();
        return existing is not null;
    }

    /// <summary>
    /// A match on either effect or toy is enough. A blank candidate token never matches, so two
    /// events that both have an empty effect id are not paired on that basis.
    /// </summary>
    private static bool SameApplyEffect(SceneDirectorLocalEffectEvent existing, string candidateEffect, string candidateToy)
    {
        var existingEffect = NormalizeApplyToken(existing.EffectId);
        var existingToy = NormalizeApplyToken(existing.ToyId);
        if (!string.IsNullOrWhiteSpace(candidateEffect) &&
            string.Equals(existingEffect, candidateEffect, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.IsNullOrWhiteSpace(candidateToy) &&
            string.Equals(existingToy, candidateToy, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Ambient events need the start within 0.35 s and the end within 0.75 s. Other events need the
    /// start within 0.35 s and an overlap of at least 72% of the shorter event. For existing 10–12
    /// and candidate 10.3–15, the overlap is 1.7 and the shorter length is 2, giving 0.85, which
    /// matches.
    /// </summary>
    private static bool IsSameApplyWindow(SceneDirectorLocalEffectEvent existing, SceneDirectorLocalEffectEvent candidate)
    {
        if (SceneDirectorAmbientLayerRules.IsAmbientEvent(candidate))
        {
            return Math.Abs(existing.StartTimeSeconds - candidate.StartTimeSeconds) <= 0.35 &&
                   Math.Abs(existing.EndTimeSeconds - candidate.EndTimeSeconds) <= 0.75;
        }

        var overlapStart = Math.Max(existing.StartTimeSeconds, candidate.StartTimeSeconds);
        var overlapEnd = Math.Min(existing.EndTimeSeconds, candidate.EndTimeSeconds);
        var overlap = Math.Max(0, overlapEnd - overlapStart);
        // The 0.001 floor keeps a zero-length event from causing division by zero.
        var denominator = Math.Max(0.001, Math.Min(existing.EndTimeSeconds - existing.StartTimeSeconds, candidate.EndTimeSeconds - candidate.StartTimeSeconds));
        return Math.Abs(existing.StartTimeSeconds - candidate.StartTimeSeconds) <= 0.35 &&
               overlap / denominator >= 0.72;
    }

    /// <summary>
    /// Copies everything that defines the effect and its timing, but not the event id or stack
    /// order, so the merged event keeps its place in the stack. The parameter dictionaries are
    /// rebuilt with case-insensitive keys, and a null source dictionary becomes an empty one. As a
    /// result, the target shares no dictionary or binding instance with the candidate.
    /// </summary>
    private static void MergeLocalApplyCandidate(SceneDirectorLocalEffectEvent target, SceneDirectorLocalEffectEvent candidate)
    {
        target.EffectId = candidate.EffectId;
        target.ToyId = candidate.ToyId;
        target.BehaviorId = candidate.BehaviorId;
        target.Label = candidate.Label;
        target.Notes = candidate.Notes;
        target.Source = candidate.Source;
        target.OwnershipState = candidate.OwnershipState;
        target.LockState = candidate.LockState;
        target.IsEnabled = candidate.IsEnabled;
        target.StartTimeSeconds = candidate.StartTimeSeconds;
        target.EndTimeSeconds = candidate.EndTimeSeconds;
        target.MediaUnitId = candidate.MediaUnitId;
        target.PreviewMode = candidate.PreviewMode;
        target.UsesSimplifiedLivePreview = candidate.UsesSimplifiedLivePreview;
        target.TargetBinding = candidate.TargetBinding?.Clone();
        target.NumericParams = new Dictionary<string, double>(candidate.NumericParams ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);
        target.StringParams = new Dictionary<string, string>(candidate.StringParams ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        target.Touch();
    }

    /// <summary>
    /// Any one of three signs is enough: the effect-id prefix, a full-frame numeric flag of 0.5 or
    /// more, or a stage presentation of "FullFrame" in any case.
    /// </summary>
    private static bool IsBeatOrFullFrameSceneEffect(SceneDirectorLocalEffectEvent candidate, string normalizedEffectId)
    {
        if (!string.IsNullOrWhiteSpace(normalizedEffectId) &&
            normalizedEffectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase))
            return true;
        if (candidate.NumericParams is not null &&
            candidate.NumericParams.TryGetValue("sceneDirectorFullFrame", out var fullFrame) &&
            fullFrame >= 0.5)
            return true;
        if (candidate.StringParams is not null &&
            candidate.StringParams.TryGetValue("StagePresentation", out var presentation) &&
            string.Equals(presentation, "FullFrame", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Null and whitespace-only values both become empty, and other values lose surrounding spaces,
    /// so the comparisons above ignore padding.
    /// </summary>
    private static string NormalizeApplyToken(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Returns false without changes when there is no timeline or when the catalog toy does not
    /// pass the ambient-toy rule. The body runs inside the guarded-operation wrapper under the
    /// given name.
    /// </summary>
    public bool ApplyAtmosphereToCurrentShot(string toyId)
    {
        return ExecuteGuardedOperation("ApplyAtmosphereToCurrentShot", () =>
        {
            if (_sessionController.ActiveTimeline is null)
                return false;

            var toy = _toyCatalog.Find(toyId);
            if (!SceneDirectorAmbientLayerRules.IsAmbientToy(toy))
                return false;

            // A negative playhead starts the event at 0. The one-second end is only a first value,
            // because the default-duration rule below may replace it.
            var time = Math.Max(0d, _sessionController.SessionState.PlayheadSeconds);
            var target = SceneDirectorAmbientLayerRules.CreateFullFieldTarget(toy.DefaultLabel);
            var sceneEvent = new SceneDirectorLocalEffectEvent
            {
                EventId = Guid.NewGuid(),
                Source = SceneDirectorEventSource.User,
                OwnershipState = SceneDirectorOwnershipState.UserOwned,
                LockState = SceneDirectorEventLockState.Editable,
                StartTimeSeconds = ClampToDuration(time),
                EndTimeSeconds = ClampToDuration(time + 1d),
                StackOrder = ResolveNextStackOrder(target.TargetId),
                MediaUnitId = _sessionController.SessionState.ActiveMediaUnitId,
                TargetBinding = target,
                PreviewMode = SceneDirectorPreviewQualityHint.SimplifiedLocalPreview,
                UsesSimplifiedLivePreview = false,
                NumericParams = new Dictionary<string, double>(),
                StringParams = new Dictionary<string, string>
                {
                    ["Origin"] = "AtmosphereSurfaceDrop",
                    ["CreatedFrom"] = "PreviewSurface",
                    ["EditSurface"] = "TimelineOnly",
                    ["PreviewPresentation"] = "BakedSceneLook"
                }
            };

            // The order matters: catalog settings come first, then ambient normalization, default
            // duration, user control and touch. The duplicate check then sees the final effect,
            // toy and window.
            _toyCatalog.Apply(sceneEvent, toy);
            SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(sceneEvent);
            // The timing map path comes from the active story data and is null when there is none.
            SceneDirectorAmbientLayerRules.ApplyDefaultDuration(sceneEvent, _sessionController.ActiveTimeline, _sessionController.SessionState.TotalDurationSeconds, _sessionController.ActiveStoryData?.SceneDirectorBasePreviewTimingMapPath);
            EnsureUserControlled(sceneEvent, true);
            sceneEvent.Touch();

            if (!UpsertLocalEventAbsorbingDuplicate(sceneEvent, "Stage", "Add atmosphere " + toy.ToyId, out var selectedEventId))
                return false;

            // Selects the id returned by the upsert, which is the existing event's id when the new
            // atmosphere was absorbed.
            _selectionService.SelectEvent(_sessionController.SessionState.Selection, selectedEventId);
            // Marks the session dirty only after a successful commit.
            _sessionController.TouchSession(isDirty: true);
            Log.Information(
                "[SCENE_DIRECTOR_ATMOSPHERE_APPLY] CardId={CardId} EventId={EventId} ToyId={ToyId} Start={Start:F3} End={End:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                sceneEvent.EventId,
                toy.ToyId,
                sceneEvent.StartTimeSeconds,
                sceneEvent.EndTimeSeconds);
            return true;
        });
    }

    /// <summary>
    /// Rejects a blank or missing path and files that fail the audio-extension check before probing
    /// the file.
    /// </summary>
    public bool AddAudioEventToTimeline(string sourcePath, double startTimeSeconds)
    {
        return ExecuteGuardedOperation("AddAudioEventToTimeline", () =>
        {
            if (_sessionController.ActiveTimeline is null)
                return false;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath) || !MediaExtensions.IsAudio(sourcePath))
                return false;

            var totalDuration = _sessionController.SessionState.TotalDurationSeconds;
            var sourceDuration = ProbeAudioDurationSeconds(sourcePath);
            // A probe result of 0.01 s or less falls back to a two-second clip.
            if (sourceDuration <= 0.01)
                sourceDuration = 2.0;

            var start = ClampToDuration(startTimeSeconds);
            // The end is capped at the timeline length only when that length exceeds the minimum
            // event duration. With no usable length, the clip runs for its full source duration.
            var end = totalDuration > MinimumDirectEventDurationSeconds
                ? Math.Min(totalDuration, start + sourceDuration)
                : start + sourceDuration;
            // Handles a start at or near the end of the timeline. With total 30, a start clamped
            // to 30 and a 5 s source, the capped end is 30, so the end becomes 30 + 2 = 32. That
            // length comes from the source duration held between 0.5 and 2 s, so the event can
            // extend past the timeline.
            if (end <= start + MinimumDirectEventDurationSeconds)
                end = start + Math.Min(Math.Max(sourceDuration, 0.5), 2.0);

            var audioEvent = new SceneDirectorAudioEvent
            {
                EventId = Guid.NewGuid(),
                Source = SceneDirectorEventSource.User,
                OwnershipState = SceneDirectorOwnershipState.UserOwned,
                LockState = SceneDirectorEventLockState.Editable,
                IsEnabled = true,
                StartTimeSeconds = start,
                EndTimeSeconds = end,
                SourcePath = Path.GetFullPath(sourcePath),
                SourceInSeconds = 0d,
                SourceOutSeconds = Math.Max(MinimumDirectEventDurationSeconds, Math.Min(sourceDuration, end - start)),
                SourceDurationSeconds = sourceDuration,
                GainDb = -3d,
                FadeInSeconds = 0.02,
                FadeOutSeconds = MinimumDirectEventDurationSeconds,
                LoopEnabled = false,
                Mute = false,
                TrackIndex = 0,
                Role = GuessAudioRole(sourcePath),
                Label = Path.GetFileNameWithoutExtension(sourcePath),
                MediaUnitId = _sessionController.SessionState.ActiveMediaUnitId
            };
            // Normalization and append preparation both run before the commit, so the stored event
            // already has its adjusted values.
            audioEvent.NormalizeAudio();
            PrepareAppendedEvent(audioEvent);

            // Audio is committed directly with no duplicate absorption, so repeated drops of one
            // file each add a new event.
            if (!_commandCoordinator.UpsertEvent(audioEvent, "SoundTimeline", "Add sound " + audioEvent.Label))
                return false;

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, audioEvent.EventId);
            Log.Information(
                "[SD_AUDIO_EVENT_ADD] CardId={CardId} EventId={EventId} Path={Path} Start={Start:F3} End={End:F3} SourceOut={SourceOut:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                audioEvent.EventId,
                audioEvent.SourcePath,
                audioEvent.StartTimeSeconds,
                audioEvent.EndTimeSeconds,
                audioEvent.SourceOutSeconds);
            return true;
        });
    }
}
