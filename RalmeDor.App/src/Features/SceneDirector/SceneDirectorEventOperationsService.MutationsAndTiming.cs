/*
 * Edits to the selected scene event, each applied as a copy and written back through the command
 * coordinator. Mutation variants come from the mutation service, and are tagged as previews,
 * committed singly, or all written at once. Direct controls change the toy, duration, time range,
 * intensity, a numeric local-effect parameter, the lock state or the transition style. Most edits
 * follow the same steps: resolve the selected visible event, clone it, change the clone, call
 * MarkEventAsUserEdited, fill in MediaUnitId, Touch, upsert, reselect by EventId and log. A
 * failure at any step returns false before the upsert, or before the reselect when the upsert
 * itself fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed partial class SceneDirectorEventOperationsService
{
    /// <summary>
    /// Returns preview copies of the mutations for the current selection, or an empty array when
    /// nothing is selected or the service yields null or nothing. It is not wrapped in
    /// ExecuteGuardedOperation and makes no upsert. The mutations are cloned, prepared and tagged,
    /// then handed to CommitMutationCandidate or MutateSelectedEvent.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> BuildMutationCandidatesForSelectedEvent()
    {
        SceneDirectorEventBase? source = ResolveSelectedVisibleEvent();
        if (source is null)
        {
            return Array.Empty<SceneDirectorEventBase>();
        }

        IReadOnlyList<SceneDirectorEventBase> mutations = _mutationService.BuildMutations(source);
        if (mutations is null || mutations.Count == 0)
        {
            return Array.Empty<SceneDirectorEventBase>();
        }

        List<SceneDirectorEventBase> candidates = new(mutations.Count);
        foreach (SceneDirectorEventBase mutation in mutations)
        {
            // Work on the clone, so the tags below land on the candidate and not on the object the
            // mutation service returned.
            SceneDirectorEventBase candidate = SceneDirectorEventCloneUtility.Clone(mutation);
            PrepareAppendedEvent(candidate);

            // Only two event kinds carry the link back to the source: local effects through
            // StringParams keys, and behavior events through text appended to Notes. Any other
            // kind is returned without a tag.
            if (candidate is SceneDirectorLocalEffectEvent localEffect)
            {
                localEffect.StringParams["MutationSourceEventId"] = source.EventId.ToString("D");
                localEffect.StringParams["MutationCommitMode"] = "PreviewOnly";
                localEffect.Touch();
            }
            else if (candidate is SceneDirectorBehaviorEvent behavior)
            {
                // Existing notes are kept and the tag is appended after a semicolon, so user text
                // is not lost.
                behavior.Notes = string.IsNullOrWhiteSpace(behavior.Notes)
                    ? $"MutationSourceEventId={source.EventId:D}; PreviewOnly"
                    : $"{behavior.Notes}; MutationSourceEventId={source.EventId:D}; PreviewOnly";
                behavior.Touch();
            }

            candidates.Add(candidate);
        }

        Log.Information(
            "[SCENE_DIRECTOR_EVENT_MUTATION_CANDIDATES] CardId={CardId} SourceEventId={SourceEventId} MutationCount={MutationCount}",
            _sessionController.SessionState.ActiveCardId ?? "<none>",
            source.EventId,
            candidates.Count);
        return candidates;
    }

    /// <summary>
    /// Writes one candidate back, either over the selected event (replaceSource true) or as a new
    /// event. A null candidate, no selection or a failed upsert returns false. The selection is
    /// read again here, so the source is whatever is selected at commit time, not necessarily the
    /// event the candidate was built from.
    /// </summary>
    public bool CommitMutationCandidate(SceneDirectorEventBase? candidate, bool replaceSource)
    {
        return ExecuteGuardedOperation(nameof(CommitMutationCandidate), () =>
        {
            if (candidate is null)
            {
                return false;
            }

            SceneDirectorEventBase? source = ResolveSelectedVisibleEvent();
            if (source is null)
            {
                return false;
            }

            SceneDirectorEventBase prepared = SceneDirectorEventCloneUtility.Clone(candidate);
            // The EventId decides the upsert's effect: reusing the source id targets the existing
            // event, while a fresh Guid adds a separate one.
            if (replaceSource)
            {
                prepared.EventId = source.EventId;
            }
            else
            {
                prepared.EventId = Guid.NewGuid();
            }

            // PrepareAppendedEvent runs after the id is chosen. In replace mode the lock, stack
            // order and ownership set below then override whatever preparation left.
            PrepareAppendedEvent(prepared);
            if (replaceSource)
            {
                prepared.LockState = source.LockState;
                prepared.StackOrder = source.StackOrder;
                // A Director-sourced event becomes CoupledWithAudio, and every other source
                // becomes DirectorOwned.
                prepared.OwnershipState = source.Source == SceneDirectorEventSource.Director
                    ? SceneDirectorOwnershipState.CoupledWithAudio
                    : SceneDirectorOwnershipState.DirectorOwned;
            }

            if (prepared is SceneDirectorLocalEffectEvent localEffect)
            {
                // The same keys as the preview tag are reused, so "PreviewOnly" is overwritten
                // with Replace or Duplicate.
                localEffect.StringParams["MutationSourceEventId"] = source.EventId.ToString("D");
                localEffect.StringParams["MutationCommitMode"] = replaceSource ? "Replace" : "Duplicate";
            }
            else if (prepared is SceneDirectorBehaviorEvent behavior)
            {
                // Notes are appended rather than replaced. A behavior candidate from
                // BuildMutationCandidatesForSelectedEvent therefore ends up with both the
                // PreviewOnly tag and the CommitMode tag.
                behavior.Notes = string.IsNullOrWhiteSpace(behavior.Notes)
                    ? $"MutationSourceEventId={source.EventId:D}; CommitMode={(replaceSource ? "Replace" : "Duplicate")}"
                    : $"{behavior.Notes}; MutationSourceEventId={source.EventId:D}; CommitMode={(replaceSource ? "Replace" : "Duplicate")}";
            }

            if (!_commandCoordinator.UpsertEvent(prepared, "Inspector", replaceSource ? $"Replace event with mutation {source.EventId:D}" : $"Duplicate mutation from {source.EventId:D}"))
            {
                return false;
            }

            // Selection moves to the committed event. In replace mode that is the source id, and
            // in duplicate mode it is the new id.
            _selectionService.SelectEvent(_sessionController.SessionState.Selection, prepared.EventId);
            Log.Information(
                "[SCENE_DIRECTOR_EVENT_MUTATION_COMMIT] CardId={CardId} SourceEventId={SourceEventId} MutationEventId={MutationEventId} Mode={Mode}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                source.EventId,
                prepared.EventId,
                replaceSource ? "Replace" : "Duplicate");
            return true;
        });
    }

    /// <summary>
    /// Upserts every preview candidate for the selection in order, and selects the last one
    /// written. The candidates still carry their PreviewOnly tags and the EventIds that preparation
    /// gave them.
    /// </summary>
    public bool MutateSelectedEvent()
    {
        return ExecuteGuardedOperation(nameof(MutateSelectedEvent), () =>
        {
            SceneDirectorEventBase? source = ResolveSelectedVisibleEvent();
            if (source is null)
            {
                return false;
            }

            // This call resolves the selection again on its own. The source above is used only for
            // labels and the log.
            IReadOnlyList<SceneDirectorEventBase> mutations = BuildMutationCandidatesForSelectedEvent();
            if (mutations.Count == 0)
            {
                return false;
            }

            Guid lastMutationId = Guid.Empty;
            foreach (SceneDirectorEventBase mutation in mutations)
            {
                // The first failed upsert returns false at once. Upserts already made in this loop
                // are not reverted here, and no selection change or log happens.
                if (!_commandCoordinator.UpsertEvent(mutation, "Inspector", $"Mutate event {source.EventId:D}"))
                {
                    return false;
                }

                lastMutationId = mutation.EventId;
            }

            // The loop always runs at least once because the count was checked above. This guard
            // only skips selecting when the last candidate's id is Guid.Empty.
            if (lastMutationId != Guid.Empty)
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, lastMutationId);
            }

            Log.Information(
                "[SCENE_DIRECTOR_EVENT_MUTATE] CardId={CardId} SourceEventId={SourceEventId} MutationCount={MutationCount}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                source.EventId,
                mutations.Count);
            return true;
        });
    }

    /// <summary>
    /// Swaps the toy on a selected local-effect event while keeping its intensity and duration. A
    /// blank toyId, a selection of another kind, or an id not found in the catalog returns false,
    /// and the catalog miss is logged as a warning.
    /// </summary>
    public bool ReplaceSelectedEventToy(string toyId)
    {
        return ExecuteGuardedOperation(nameof(ReplaceSelectedEventToy), () =>
        {
            if (string.IsNullOrWhiteSpace(toyId))
            {
                return false;
            }

            SceneDirectorLocalEffectEvent? localEffect = ResolveSelectedVisibleEvent() as SceneDirectorLocalEffectEvent;
            if (localEffect is null)
            {
                return false;
            }

            SceneToyDefinition? toy = _toyCatalog.Find(toyId);
            if (toy is null)
            {
                Log.Warning(
                    "[SCENE_DIRECTOR_DIRECT_REPLACE_TOY_MISSING] CardId={CardId} EventId={EventId} ToyId={ToyId}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    localEffect.EventId,
                    toyId);
                return false;
            }

            SceneDirectorLocalEffectEvent updated = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(localEffect);
            // Intensity and duration are read from the live event before Apply, because applying
            // the toy can overwrite both with the toy's own values. Duration is raised to at least
            // MinimumDirectEventDurationSeconds.
            double? originalIntensity = TryReadIntensity(localEffect, out double liveIntensity) ? liveIntensity : null;
            double preservedDuration = Math.Max(MinimumDirectEventDurationSeconds, localEffect.DurationSeconds);
            _toyCatalog.Apply(updated, toy);
            // Ambient toys get a full-field target that keeps the old binding's label and target
            // id, if any, and are then normalized as ambient. Beat effects are stamped as
            // full-frame instead. Other toys keep whatever target Apply left.
            if (SceneDirectorAmbientLayerRules.IsAmbientToy(toy))
            {
                updated.TargetBinding = SceneDirectorAmbientLayerRules.CreateFullFieldTarget(
                    updated.TargetBinding?.Label,
                    updated.TargetBinding?.TargetId);
                SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(updated);
            }
            else if (SceneDirectorEffectIds.IsSceneDirectorBeat(toy.EffectId))
            {
                StampBeatFullFrameSceneEvent(updated, toy.ToyId);
            }

            // The intensity is restored only when it could be read from the original. Otherwise
            // the toy's value stays.
            if (originalIntensity is double preservedIntensity)
            {
                updated.NumericParams["Intensity"] = Clamp01(preservedIntensity);
            }

            // Duration is applied after the toy so the preserved length wins, kept inside the
            // session by ApplyDurationInsideSession.
            ApplyDurationInsideSession(updated, preservedDuration);
            MarkEventAsUserEdited(updated);
            // MediaUnitId is filled from the session only when the event has none, so an existing
            // assignment is never changed.
            updated.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(updated, "DirectControl", $"Replace event toy {localEffect.EventId:D} -> {toy.ToyId}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            Log.Information(
                "[SCENE_DIRECTOR_DIRECT_REPLACE_TOY] CardId={CardId} EventId={EventId} ToyId={ToyId} EffectId={EffectId} Duration={Duration:F3} Intensity={Intensity:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                updated.ToyId ?? "<none>",
                updated.EffectId,
                updated.DurationSeconds,
                TryReadIntensity(updated, out double finalIntensity) ? finalIntensity : -1d);
            return true;
        });
    }

    /// <summary>
    /// Sets the selected event's length. The requested value goes to ApplyDurationInsideSession,
    /// which decides how it fits within the session.
    /// </summary>
    public bool SetSelectedEventDurationSeconds(double durationSeconds)
    {
        return ExecuteGuardedOperation(nameof(SetSelectedEventDurationSeconds), () =>
        {
            SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
            if (selected is null)
            {
                return false;
            }

            SceneDirectorEventBase updated = SceneDirectorEventCloneUtility.Clone(selected);
            ApplyDurationInsideSession(updated, durationSeconds);
            MarkEventAsUserEdited(updated);
            updated.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(updated, "DirectControl", $"Set event duration {selected.EventId:D}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            Log.Information(
                "[SCENE_DIRECTOR_DIRECT_DURATION_SET] CardId={CardId} EventId={EventId} Start={Start:F3} End={End:F3} Duration={Duration:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                updated.StartTimeSeconds,
                updated.EndTimeSeconds,
                updated.DurationSeconds);
            return true;
        });
    }

    /// <summary>
    /// Runs outside the guard and only computes the target. The guarded write happens in
    /// SetSelectedEventDurationSeconds.
    /// </summary>
    public bool NudgeSelectedEventDurationSeconds(double deltaSeconds)
    {
        SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
        if (selected is null)
        {
            return false;
        }

        // A zero or negative stored duration counts as 0.5 s. For example, a duration of 0 with
        // delta 0.25 requests 0.75 s, and a duration of 2 with delta -0.5 requests 1.5 s.
        double currentDuration = selected.DurationSeconds > 0.0d ? selected.DurationSeconds : 0.5d;
        return SetSelectedEventDurationSeconds(currentDuration + deltaSeconds);
    }

    /// <summary>
    /// Sets both ends of the selected event at once. The order of the arguments does not matter
    /// because ApplyTimeRangeInsideSession sorts them.
    /// </summary>
    public bool SetSelectedEventTimeRangeSeconds(double startTimeSeconds, double endTimeSeconds)
    {
        return ExecuteGuardedOperation(nameof(SetSelectedEventTimeRangeSeconds), () =>
        {
            SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
            if (selected is null)
            {
                return false;
            }

            SceneDirectorEventBase updated = SceneDirectorEventCloneUtility.Clone(selected);
            ApplyTimeRangeInsideSession(updated, startTimeSeconds, endTimeSeconds);
            MarkEventAsUserEdited(updated);
            updated.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(updated, "DirectControl", $"Set event time range {selected.EventId:D}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            Log.Information(
                "[SCENE_DIRECTOR_DIRECT_RANGE_SET] CardId={CardId} EventId={EventId} Start={Start:F3} End={End:F3} Duration={Duration:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                updated.StartTimeSeconds,
                updated.EndTimeSeconds,
                updated.DurationSeconds);
            return true;
        });
    }

    /// <summary>
    /// Fits a start and end into the session. It takes the smaller value as the start (not below 0)
    /// and the larger as the end, and enforces a gap of at least the minimum duration. Clamping to
    /// the session applies only when TotalDurationSeconds exceeds that minimum, so with an unknown
    /// or zero total, only the lower bound and the minimum gap hold.
    /// </summary>
    private void ApplyTimeRangeInsideSession(SceneDirectorEventBase sceneEvent, double startTimeSeconds, double endTimeSeconds)
    {
        double safeStart = Math.Max(0.0d, Math.Min(startTimeSeconds, endTimeSeconds));
        // Example: arguments 12 and 8 give safeStart 8 and safeEnd 12. With a 10 s session the end
        // is cut to 10, leaving 8 to 10 as long as the minimum is no more than 2 s.
        double safeEnd = Math.Max(safeStart + MinimumDirectEventDurationSeconds, Math.Max(startTimeSeconds, endTimeSeconds));
        double totalDuration = _sessionController.SessionState.TotalDurationSeconds;
        if (totalDuration > MinimumDirectEventDurationSeconds)
        {
            // The start is held back far enough that a minimum-length event still fits before the
            // session end.
            safeStart = Math.Min(safeStart, Math.Max(0.0d, totalDuration - MinimumDirectEventDurationSeconds));
            safeEnd = Math.Min(safeEnd, totalDuration);
            // This happens when the end was pulled in to the total after the start was already
            // near it. The start is then moved back from the end, not below 0.
            if (safeEnd - safeStart < MinimumDirectEventDurationSeconds)
            {
                safeStart = Math.Max(0.0d, safeEnd - MinimumDirectEventDurationSeconds);
            }
        }

        sceneEvent.StartTimeSeconds = safeStart;
        // The minimum gap is enforced once more before NormalizeTimeRange gets the final say.
        sceneEvent.EndTimeSeconds = Math.Max(safeStart + MinimumDirectEventDurationSeconds, safeEnd);
        sceneEvent.NormalizeTimeRange(MinimumDirectEventDurationSeconds);
    }

    /// <summary>
    /// Writes the passed value through Clamp01 into the selected event. Event kinds for which
    /// TryWriteIntensity fails are left untouched, and the method returns false.
    /// </summary>
    public bool SetSelectedEventIntensity(double intensity)
    {
        return ExecuteGuardedOperation(nameof(SetSelectedEventIntensity), () =>
        {
            SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
            if (selected is null)
            {
                return false;
            }

            SceneDirectorEventBase updated = SceneDirectorEventCloneUtility.Clone(selected);
            // The clone is written, so a failed write leaves nothing half-changed and nothing is
            // upserted.
            if (!TryWriteIntensity(updated, Clamp01(intensity)))
            {
                return false;
            }

            MarkEventAsUserEdited(updated);
            updated.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(updated, "DirectControl", $"Set event intensity {selected.EventId:D}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            Log.Information(
                "[SCENE_DIRECTOR_DIRECT_INTENSITY_SET] CardId={CardId} EventId={EventId} Intensity={Intensity:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                TryReadIntensity(updated, out double value) ? value : -1d);
            return true;
        });
    }

    /// <summary>
    /// Reads the current intensity and adds delta. Events without a readable intensity return false
    /// instead of starting from a default. The sum goes through SetSelectedEventIntensity, which
    /// clamps and writes it under the guard.
    /// </summary>
    public bool NudgeSelectedEventIntensity(double delta)
    {
        SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
        if (selected is null)
        {
            return false;
        }

        if (!TryReadIntensity(selected, out double currentIntensity))
        {
            return false;
        }

        return SetSelectedEventIntensity(currentIntensity + delta);
    }

    /// <summary>
    /// Adds delta to one numeric parameter of the selected local effect and clamps the result to
    /// [minimum, maximum]. A blank name is rejected before the guard runs, and the name is trimmed
    /// before use as the key.
    /// </summary>
    public bool NudgeSelectedLocalEffectParam(string parameterName, double delta, double fallback, double minimum, double maximum)
    {
        if (string.IsNullOrWhiteSpace(parameterName))
        {
            return false;
        }

        return ExecuteGuardedOperation(nameof(NudgeSelectedLocalEffectParam), () =>
        {
            SceneDirectorLocalEffectEvent? local = ResolveSelectedVisibleEvent() as SceneDirectorLocalEffectEvent;
            if (local is null)
            {
                return false;
            }

            SceneDirectorLocalEffectEvent updated = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(local);
            string knownName = parameterName.Trim();
            // A missing key, NaN or infinity starts from fallback. Example: with the key absent,
            // fallback 1, delta 0.5, minimum 0 and maximum 1.2, the stored value is 1.2.
            if (!updated.NumericParams.TryGetValue(knownName, out double current) || double.IsNaN(current) || double.IsInfinity(current))
            {
                current = fallback;
            }

            // Math.Clamp throws ArgumentException when minimum is greater than maximum, and that
            // happens inside the guarded operation.
            double next = Math.Clamp(current + delta, minimum, maximum);
            updated.NumericParams[knownName] = next;
            MarkEventAsUserEdited(updated);
            updated.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(
                    updated,
                    "DirectControl",
                    $"Nudge local effect parameter {local.EventId:D} {knownName}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            // Previous logs the starting value actually used, which is the fallback when the
            // parameter was absent or not finite.
            Log.Information(
                "[SCENE_DIRECTOR_DIRECT_LOCAL_PARAM_NUDGE] CardId={CardId} EventId={EventId} Param={Param} Previous={Previous:F3} Next={Next:F3} Toy={ToyId} Effect={EffectId}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                knownName,
                current,
                next,
                updated.ToyId ?? "<none>",
                updated.EffectId ?? "<none>");
            return true;
        });
    }

    /// <summary>
    /// Switches the selected event between locked and unlocked. Finalized events are refused and
    /// return false.
    /// </summary>
    public bool ToggleLockSelectedEvent()
    {
        return ExecuteGuardedOperation(nameof(ToggleLockSelectedEvent), () =>
        {
            SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
            if (selected is null)
            {
                return false;
            }

            if (selected.LockState == SceneDirectorEventLockState.Finalized)
            {
                return false;
            }

            SceneDirectorEventBase updated = SceneDirectorEventCloneUtility.Clone(selected);
            // Only Unlocked flips to UserLocked. Every other non-finalized lock state flips to
            // Unlocked.
            bool nextLocked = updated.LockState == SceneDirectorEventLockState.Unlocked;
            updated.LockState = nextLocked
                ? SceneDirectorEventLockState.UserLocked
                : SceneDirectorEventLockState.Unlocked;
            MarkEventAsUserEdited(updated);
            // Ownership is set after MarkEventAsUserEdited, so this value is the one stored. On
            // unlock it comes from ResolveUnlockedOwnershipState, which receives the original
            // event, not the edited copy.
            updated.OwnershipState = nextLocked
                ? SceneDirectorOwnershipState.UserLocked
                : ResolveUnlockedOwnershipState(selected);
            updated.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(updated, "DirectControl", $"Toggle event lock {selected.EventId:D}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            Log.Information(
                "[SCENE_DIRECTOR_DIRECT_LOCK_TOGGLE] CardId={CardId} EventId={EventId} LockState={LockState} OwnershipState={OwnershipState}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                updated.LockState,
                updated.OwnershipState);
            return true;
        });
    }

    /// <summary>
    /// Gives the selected transition one of the recognized styles, keeping its timing. The effect
    /// id is checked before the selection is looked at, so an unrecognized id returns false
    /// whatever is selected.
    /// </summary>
    public bool ReplaceSelectedTransitionEffect(string effectId)
    {
        return ExecuteGuardedOperation(nameof(ReplaceSelectedTransitionEffect), () =>
        {
            if (!TryResolveTransitionStyle(
                    effectId,
                    out string normalizedEffectId,
                    out string styleToken,
                    out string styleLabel))
            {
                return false;
            }

            SceneDirectorTransitionEvent? transition = ResolveSelectedVisibleEvent() as SceneDirectorTransitionEvent;
            if (transition is null)
            {
                return false;
            }

            SceneDirectorTransitionEvent updated = (SceneDirectorTransitionEvent)SceneDirectorEventCloneUtility.Clone(transition);
            updated.TransitionEffectId = normalizedEffectId;
            // The label is rebuilt from the style label and the transition's own DirectionalHint,
            // so a direction survives a style change.
            updated.Label = BuildTransitionStyleLabel(styleLabel, updated.DirectionalHint);
            // An override above the minimum is kept. Otherwise the current duration, raised to the
            // minimum, becomes the override, which pins the length in place.
            updated.DurationSecondsOverride = updated.DurationSecondsOverride > MinimumDirectEventDurationSeconds
                ? updated.DurationSecondsOverride
                : Math.Max(MinimumDirectEventDurationSeconds, updated.DurationSeconds);
            if (updated.Gesture is not null)
            {
                // StyleToken always takes the new style, but GestureToken is filled only when
                // blank, so an existing gesture token is kept.
                updated.Gesture.StyleToken = styleToken;
                updated.Gesture.GestureToken = string.IsNullOrWhiteSpace(updated.Gesture.GestureToken)
                    ? styleToken
                    : updated.Gesture.GestureToken;
                updated.Gesture.Normalize();
            }

            // The style and canonical effect id are also written to projection metadata under
            // fixed keys.
            updated.ProjectionStringMetadata["SceneDirectorTransitionStyle"] = styleToken;
            updated.ProjectionStringMetadata["SceneDirectorTransitionEffectId"] = normalizedEffectId;
            MarkEventAsUserEdited(updated);
            updated.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(updated, "DirectControl", $"Replace transition style {transition.EventId:D} -> {styleToken}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            Log.Information(
                "[SCENE_DIRECTOR_DIRECT_TRANSITION_REPLACE] CardId={CardId} EventId={EventId} EffectId={EffectId} Style={Style} Start={Start:F3}s End={End:F3}s Duration={Duration:F3}s Intensity={Intensity:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                updated.TransitionEffectId ?? "<none>",
                styleToken,
                updated.StartTimeSeconds,
                updated.EndTimeSeconds,
                updated.DurationSecondsOverride > 0.0d ? updated.DurationSecondsOverride : updated.DurationSeconds,
                updated.Intensity);
            return true;
        });
    }

    /// <summary>
    /// Maps an effect id to its canonical id, style token and display label. Input is trimmed and
    /// compared without regard to case, so " vs|transition.sd.gate " resolves to the canonical Gate
    /// id. Anything else, including null or blank, returns false.
    /// </summary>
    private static bool TryResolveTransitionStyle(
        string? effectId,
        out string normalizedEffectId,
        out string styleToken,
        out string styleLabel)
    {
        // The outs are cleared first so they hold empty strings on every false return.
        normalizedEffectId = string.Empty;
        styleToken = string.Empty;
        styleLabel = string.Empty;
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return false;
        }

        string candidate = effectId.Trim();
        if (string.Equals(candidate, "VS|Transition.SD.ForwardPush", StringComparison.OrdinalIgnoreCase))
        {
            normalizedEffectId = "VS|Transition.SD.ForwardPush";
            styleToken = "ForwardPush";
            styleLabel = "Forward push";
            return true;
        }

        if (string.Equals(candidate, "VS|Transition.SD.DiagonalTear", StringComparison.OrdinalIgnoreCase))
        {
            normalizedEffectId = "VS|Transition.SD.DiagonalTear";
            styleToken = "DiagonalTear";
            styleLabel = "Diagonal tear";
            return true;
        }

        if (string.Equals(candidate, "VS|Transition.SD.Gate", StringComparison.OrdinalIgnoreCase))
        {
            normalizedEffectId = "VS|Transition.SD.Gate";
            styleToken = "Gate";
            styleLabel = "Gate";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Adds a lower-case direction word to a style label. The hint is trimmed but matched by case,
    /// so "UpLeft" gives "Gate up-left", while "upleft", an unlisted hint or a blank hint leaves
    /// just "Gate".
    /// </summary>
    private static string BuildTransitionStyleLabel(string styleLabel, string? directionalHint)
    {
        if (string.IsNullOrWhiteSpace(directionalHint))
        {
            return styleLabel;
        }

        string directionLabel = directionalHint.Trim() switch
        {
            "UpRight" => "up-right",
            "DownRight" => "down-right",
            "UpLeft" => "up-left",
            "DownLeft" => "down-left",
            "Right" => "right",
            "Left" => "left",
            "Up" => "up",
            "Down" => "down",
            _ => string.Empty,
        };

        return string.IsNullOrWhiteSpace(directionLabel)
            ? styleLabel
            : $"{styleLabel} {directionLabel}";
    }
}
