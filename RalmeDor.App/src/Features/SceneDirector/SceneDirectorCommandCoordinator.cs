/*
 * Routes every scene director edit through an undoable command stack and then brings the session
 * and its selection back into line with the changed timeline. Attach must be called first to
 * supply the card id, session controller and selection service; until then, edits return false or
 * null. Each edit reads the active timeline, builds a command with context, the playhead and the
 * active media unit, and runs it on the current stack. It then moves the selection to the edited
 * item and calls FinalizeMutation. That step drops a selection whose item no longer exists, marks
 * the session touched and rebuilds derived state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Infrastructure.Commands;
using RalmeDor.Core.Infrastructure.Commands.SceneDirector;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector
{
    public sealed class SceneDirectorCommandCoordinator
    {
        /// <summary>
        /// Every entry from this class carries a Component property, so its logs can be filtered
        /// apart from other components.
        /// </summary>
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorCommandCoordinator", false);

        /// <summary>
        /// History for this instance alone, used only when the shared provider throws.
        /// GetCommandStack resolves the stack again on each call, so which stack holds a given
        /// command depends on whether the provider succeeded at that moment.
        /// </summary>
        private readonly CommandStack _fallbackStack = new CommandStack();

        private Guid _cardId;
        private SceneDirectorSessionController _sessionController;
        private SceneDirectorSelectionService _selectionService;

        /// <summary>
        /// Binds the coordinator to one card and its session. It may be called again to rebind,
        /// which replaces all three values. The card id is not checked and is stamped into every
        /// command context and undo/redo log entry.
        /// </summary>
        public void Attach(Guid cardId, SceneDirectorSessionController sessionController, SceneDirectorSelectionService selectionService)
        {
            _cardId = cardId;
            _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));
            _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        }

        /// <summary>
        /// Queries the stack on every read rather than caching, so the value follows any other code
        /// that pushes to or pops from the same stack.
        /// </summary>
        public bool CanUndo => GetHistoryState().UndoDepth > 0;

        public bool CanRedo => GetHistoryState().RedoDepth > 0;

        /// <summary>
        /// Returns the depths of whichever stack GetCommandStack resolves, including the fallback
        /// stack when the shared provider fails.
        /// </summary>
        public (int UndoDepth, int RedoDepth) GetHistoryState()
        {
            return GetCommandStack().GetStateInfo();
        }

        /// <summary>
        /// Creates a target with no draft event. The result is null when nothing is attached or
        /// when the target is not found on the timeline after the command runs.
        /// </summary>
        public SceneDirectorTargetBinding CreateTargetWithDraftEvent(SceneDirectorTargetBinding target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (!TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService))
            {
                return null;
            }

            var command = new CreateSceneDirectorTargetWithDraftEventCommand(
                timeline,
                target,
                draftEvent: null,
                BuildContext("Stage", $"Create target {target.Kind}"),
                sessionController.SessionState.PlayheadSeconds,
                sessionController.SessionState.ActiveMediaUnitId);
            GetCommandStack().ExecuteCommand(command);

            // The target is looked up again by id after execution, so the caller gets the instance
            // the timeline actually holds. If the command added nothing, selection, finalization
            // and logging are all skipped.
            SceneDirectorTargetBinding createdTarget = timeline.FindTarget(target.TargetId);
            if (createdTarget != null)
            {
                selectionService.SelectTarget(sessionController.SessionState.Selection, createdTarget.TargetId);
                FinalizeMutation(isDirty: true, sanitizeSelection: true);
                Log.Information("[SCENE_DIRECTOR_TARGET_ONLY_CREATE] CardId={CardId} TargetId={TargetId} Kind={Kind} Reason=NoDefaultEffect",
                    sessionController.SessionState.ActiveCardId ?? "<none>",
                    createdTarget.TargetId,
                    createdTarget.Kind);
            }

            return createdTarget;
        }

        /// <summary>
        /// Inserts or replaces a mood field by id and selects it. Returns false only when the
        /// coordinator is not attached.
        /// </summary>
        public bool UpsertMoodField(SceneDirectorMoodField replacement, string source, string detail)
        {
            if (replacement == null)
            {
                throw new ArgumentNullException(nameof(replacement));
            }

            if (!TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService))
            {
                return false;
            }

            // The current field, or null when the id is new, is handed to the command together
            // with the replacement.
            SceneDirectorMoodField previous = timeline.FindMoodField(replacement.MoodFieldId);
            var command = new UpsertSceneDirectorMoodFieldCommand(
                timeline,
                replacement,
                previous,
                BuildContext((source), (detail)),
                sessionController.SessionState.PlayheadSeconds,
                sessionController.SessionState.ActiveMediaUnitId);
            GetCommandStack().ExecuteCommand(command);
            // Selecting the field before FinalizeMutation lets the sanitize pass keep the
            // selection, because the field exists on the timeline by then.
            selectionService.SelectMoodField(sessionController.SessionState.Selection, replacement.MoodFieldId);
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            return true;
        }

        /// <summary>
        /// Works the same way as UpsertMoodField, but for attention fields keyed by
        /// AttentionFieldId.
        /// </summary>
        public bool UpsertAttentionField(SceneDirectorAttentionField replacement, string source, string detail)
        {
            if (replacement == null)
            {
                throw new ArgumentNullException(nameof(replacement));
            }

            if (!TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService))
            {
                return false;
            }

            SceneDirectorAttentionField previous = timeline.FindAttentionField(replacement.AttentionFieldId);
            var command = new UpsertSceneDirectorAttentionFieldCommand(
                timeline,
                replacement,
                previous,
                BuildContext((source), (detail)),
                sessionController.SessionState.PlayheadSeconds,
                sessionController.SessionState.ActiveMediaUnitId);
            GetCommandStack().ExecuteCommand(command);
            selectionService.SelectAttentionField(sessionController.SessionState.Selection, replacement.AttentionFieldId);
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            return true;
        }

        /// <summary>
        /// Inserts or replaces one event by id, passes it through the authority gate, and selects
        /// it.
        /// </summary>
        public bool UpsertEvent(SceneDirectorEventBase replacement, string source, string detail)
        {
            if (replacement == null)
            {
                throw new ArgumentNullException(nameof(replacement));
            }

            if (!TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService))
            {
                return false;
            }

            SceneDirectorEventBase previous = timeline.FindEvent(replacement.EventId);
            // The gate runs on the replacement before the command is built, so whatever it changes
            // on the event is part of what the command applies.
            SceneDirectorUserAuthorityGate.PrepareForCommandUpsert(replacement, previous, source, detail, sessionController.SessionState.ActiveCardId);
            var command = new UpsertSceneDirectorEventCommand(
                timeline,
                replacement,
                previous,
                BuildContext((source), (detail)),
                sessionController.SessionState.PlayheadSeconds,
                sessionController.SessionState.ActiveMediaUnitId);
            GetCommandStack().ExecuteCommand(command);
            selectionService.SelectEvent(sessionController.SessionState.Selection, replacement.EventId);
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            return true;
        }

        /// <summary>
        /// Applies several event upserts as one edit, typically a paste. Null entries are skipped,
        /// and an empty or all-null list returns false without touching the stack.
        /// </summary>
        public bool UpsertEvents(IReadOnlyList<SceneDirectorEventBase> replacements, Guid selectedEventId, string source, string detail)
        {
            if (replacements == null || replacements.Count == 0)
            {
                return false;
            }

            if (!TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService))
            {
                return false;
            }

            var commands = new List<ICommand>(replacements.Count);
            foreach (SceneDirectorEventBase replacement in replacements.Where(static x => x != null))
            {
                // Each previous version is read before any command runs, so every lookup sees the
                // timeline as it was before the paste. Two entries sharing an EventId would both
                // receive the same previous version.
                SceneDirectorEventBase previous = timeline.FindEvent(replacement.EventId);
                SceneDirectorUserAuthorityGate.PrepareForCommandUpsert(replacement, previous, source, detail, sessionController.SessionState.ActiveCardId);
                commands.Add(new UpsertSceneDirectorEventCommand(
                    timeline,
                    replacement,
                    previous,
                    BuildContext(source, detail),
                    sessionController.SessionState.PlayheadSeconds,
                    sessionController.SessionState.ActiveMediaUnitId));
            }

            if (commands.Count == 0)
            {
                return false;
            }

            // One command runs on its own. Two or more are wrapped in a CompositeCommand so that a
            // single undo reverts the whole batch.
            if (commands.Count == 1)
            {
                GetCommandStack().ExecuteCommand(commands[0]);
            }
            else
            {
                GetCommandStack().ExecuteCommand(new CompositeCommand(commands, "SceneDirector.PasteEvents", source, detail));
            }
            // With no explicit selection the last non-null replacement in the input list is
            // selected. The lookup relies on at least one command having been built.
            Guid selectionTarget = selectedEventId != Guid.Empty ? selectedEventId : replacements.Last(static x => x != null).EventId;
            selectionService.SelectEvent(sessionController.SessionState.Selection, selectionTarget);
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            return true;
        }

        /// <summary>
        /// Moves an event to a new time range. The bounds may arrive in either order and are
        /// clamped so the event is at least 0.05 s long and stays inside the session duration when
        /// one is known.
        /// </summary>
        public bool UpdateEventTimeRange(Guid eventId, double startTimeSeconds, double endTimeSeconds, string source, string detail)
        {
            if (!TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService))
            {
                return false;
            }

            // An unknown id returns false before anything is cloned or executed.
            SceneDirectorEventBase previous = timeline.FindEvent(eventId);
            if (previous == null)
            {
                return false;
            }

            // The smaller bound becomes the start and the larger the end, with the start floored
            // at 0 and the end held at least 0.05 past the start. Example: start 5 and end 3 give
            // 3 and 5.
            double clampedStart = Math.Max(0.0, Math.Min(startTimeSeconds, endTimeSeconds));
            double clampedEnd = Math.Max(clampedStart + 0.05, Math.Max(startTimeSeconds, endTimeSeconds));
            double totalDuration = sessionController.SessionState.TotalDurationSeconds;
            // A total duration of 0.05 or less counts as unknown and leaves the upper end
            // unclamped. Example with total 10: start 12 and end 12.01 first become 12 and 12.05,
            // then end 10 and start 9.95.
            if (totalDuration > 0.05)
            {
                clampedEnd = Math.Min(clampedEnd, totalDuration);
                clampedStart = Math.Min(clampedStart, Math.Max(0.0, totalDuration - 0.05));
                if (clampedEnd - clampedStart < 0.05)
                {
                    clampedStart = Math.Max(0.0, clampedEnd - 0.05);
                }
            }

            // Refuses any range that did not come out with the end past the start, leaving the
            // timeline unchanged.
            if (clampedEnd <= clampedStart)
            {
                return false;
            }

            // Edits a clone rather than the stored event, so the stored one can still be passed as
            // the previous version.
            SceneDirectorEventBase replacement = SceneDirectorEventCloneUtility.Clone(previous);
            replacement.StartTimeSeconds = clampedStart;
            replacement.EndTimeSeconds = clampedEnd;
            replacement.NormalizeTimeRange(0.05);
            SceneDirectorUserAuthorityGate.PrepareForCommandUpsert(replacement, previous, source, detail, sessionController.SessionState.ActiveCardId);
            var command = new UpsertSceneDirectorEventCommand(
                timeline,
                replacement,
                previous,
                BuildContext(source, detail),
                sessionController.SessionState.PlayheadSeconds,
                sessionController.SessionState.ActiveMediaUnitId);
            GetCommandStack().ExecuteCommand(command);
            selectionService.SelectEvent(sessionController.SessionState.Selection, replacement.EventId);
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            return true;
        }

        /// <summary>
        /// Marks the session dirty after undoing, because the timeline now differs from the state
        /// it was in before the undo.
        /// </summary>
        public bool Undo()
        {
            CommandStack stack = GetCommandStack();
            if (stack.GetStateInfo().UndoDepth <= 0)
            {
                return false;
            }

            // Undo and redo need no attachment check. If nothing is attached, FinalizeMutation
            // returns early and only the stack changes.
            stack.Undo();
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            Log.Debug("[SCENE_DIRECTOR_UNDO] CardId={CardId}", _cardId);
            return true;
        }

        public bool Redo()
        {
            CommandStack stack = GetCommandStack();
            if (stack.GetStateInfo().RedoDepth <= 0)
            {
                return false;
            }

            stack.Redo();
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            Log.Debug("[SCENE_DIRECTOR_REDO] CardId={CardId}", _cardId);
            return true;
        }

        /// <summary>
        /// Captures the attached collaborators into locals for a single operation. On failure all
        /// three outputs are null, and callers must return without using them.
        /// </summary>
        private bool TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService)
        {
            timeline = null;
            sessionController = null;
            selectionService = null;
            if (_sessionController?.ActiveTimeline == null || _selectionService == null)
            {
                return false;
            }

            timeline = _sessionController.ActiveTimeline;
            sessionController = _sessionController;
            selectionService = _selectionService;
            return true;
        }

        /// <summary>
        /// Every command context carries the card id given to Attach, even when the session reports
        /// a different active card.
        /// </summary>
        private EngineCommandContext BuildContext(string source, string detail)
        {
            return new EngineCommandContext(_cardId, source, detail);
        }

        /// <summary>
        /// Any exception from the shared provider is logged as a warning and replaced by this
        /// instance's private stack rather than thrown.
        /// </summary>
        private CommandStack GetCommandStack()
        {
            try
            {
                return CommandStackProvider.Get();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SCENE_DIRECTOR_COMMAND_STACK_FALLBACK] CardId={CardId}", _cardId);
                return _fallbackStack;
            }
        }

        /// <summary>
        /// Deletes whatever is selected, checking kinds in a fixed order: target, mood field,
        /// attention field, event. Only the first kind with both its flag and its id set is
        /// handled.
        /// </summary>
        public bool DeleteSelection()
        {
            if (!TryGetAttachedTimeline(out SceneDirectorTimeline timeline, out SceneDirectorSessionController sessionController, out SceneDirectorSelectionService selectionService))
            {
                return false;
            }

            SceneDirectorSelectionState selection = sessionController.SessionState.Selection;
            if (selection.HasTargetSelection && selection.SelectedTargetId.HasValue)
            {
                SceneDirectorTargetBinding target = timeline.FindTarget(selection.SelectedTargetId.Value);
                // A selection that points at something no longer on the timeline is cleared, and
                // false is returned because nothing was deleted.
                if (target == null)
                {
                    selectionService.Clear(selection);
                    return false;
                }

                // The events bound to the target are collected before the delete and handed to the
                // command along with the target.
                var command = new DeleteSceneDirectorTargetCommand(
                    timeline,
                    target,
                    timeline.GetEventsBoundToTarget(target.TargetId),
                    BuildContext("Keyboard", $"Delete target {target.TargetId:D}"),
                    sessionController.SessionState.PlayheadSeconds,
                    sessionController.SessionState.ActiveMediaUnitId);
                GetCommandStack().ExecuteCommand(command);
                selectionService.Clear(selection);
                FinalizeMutation(isDirty: true, sanitizeSelection: true);
                return true;
            }

            if (selection.HasMoodFieldSelection && selection.SelectedMoodFieldId.HasValue)
            {
                SceneDirectorMoodField moodField = timeline.FindMoodField(selection.SelectedMoodFieldId.Value);
                if (moodField == null)
                {
                    selectionService.Clear(selection);
                    return false;
                }

                var command = new DeleteSceneDirectorMoodFieldCommand(
                    timeline,
                    moodField,
                    BuildContext("Keyboard", $"Delete mood field {moodField.MoodFieldId:D}"),
                    sessionController.SessionState.PlayheadSeconds,
                    sessionController.SessionState.ActiveMediaUnitId);
                GetCommandStack().ExecuteCommand(command);
                selectionService.Clear(selection);
                FinalizeMutation(isDirty: true, sanitizeSelection: true);
                return true;
            }

            if (selection.HasAttentionFieldSelection && selection.SelectedAttentionFieldId.HasValue)
            {
                SceneDirectorAttentionField attentionField = timeline.FindAttentionField(selection.SelectedAttentionFieldId.Value);
                if (attentionField == null)
                {
                    selectionService.Clear(selection);
                    return false;
                }

                var command = new DeleteSceneDirectorAttentionFieldCommand(
                    timeline,
                    attentionField,
                    BuildContext("Keyboard", $"Delete attention field {attentionField.AttentionFieldId:D}"),
                    sessionController.SessionState.PlayheadSeconds,
                    sessionController.SessionState.ActiveMediaUnitId);
                GetCommandStack().ExecuteCommand(command);
                selectionService.Clear(selection);
                FinalizeMutation(isDirty: true, sanitizeSelection: true);
                return true;
            }

            if (selection.HasEventSelection && selection.SelectedEventId.HasValue)
            {
                SceneDirectorEventBase sceneEvent = timeline.FindEvent(selection.SelectedEventId.Value);
                if (sceneEvent != null)
                {
                    // A behavior event deletes its whole group instead. If that returns false, the
                    // code falls back to deleting the single event.
                    if (sceneEvent is SceneDirectorBehaviorEvent behaviorEvent
                        && DeleteBehaviorGroupSelection(timeline, sessionController, selectionService, behaviorEvent))
                    {
                        return true;
                    }

                    var command = new DeleteSceneDirectorEventCommand(
                        timeline,
                        sceneEvent,
                        BuildContext("Keyboard", $"Delete event {sceneEvent.EventId:D}"),
                        sessionController.SessionState.PlayheadSeconds,
                        sessionController.SessionState.ActiveMediaUnitId);
                    GetCommandStack().ExecuteCommand(command);
                    selectionService.Clear(selection);
                    FinalizeMutation(isDirty: true, sanitizeSelection: true);
                    return true;
                }

                // An id missing from the timeline may belong to a hook suggestion. Dismissing it
                // bypasses the command stack, so it cannot be undone, and the session is touched
                // with isDirty false.
                if (sessionController.DismissHookSuggestion(selection.SelectedEventId.Value))
                {
                    selectionService.Clear(selection);
                    sessionController.TouchSession(isDirty: false);
                    sessionController.RebuildDerivedState();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes a behavior and its related events. Each event goes through its own command, so
        /// each needs a separate undo to restore.
        /// </summary>
        private bool DeleteBehaviorGroupSelection(
            SceneDirectorTimeline timeline,
            SceneDirectorSessionController sessionController,
            SceneDirectorSelectionService selectionService,
            SceneDirectorBehaviorEvent behavior)
        {
            List<SceneDirectorEventBase> constituentEvents = ResolveBehaviorGroupEvents(timeline, behavior);
            if (constituentEvents.Count == 0)
            {
                return false;
            }

            // Events are deleted non-transition first, then highest StackOrder first, then latest
            // start first.
            foreach (SceneDirectorEventBase sceneEvent in constituentEvents
                .OrderBy(static x => x.Kind == SceneDirectorEventKind.Transition ? 1 : 0)
                .ThenByDescending(static x => x.StackOrder)
                .ThenByDescending(static x => x.StartTimeSeconds))
            {
                var command = new DeleteSceneDirectorEventCommand(
                    timeline,
                    sceneEvent,
                    BuildContext("Keyboard", $"Delete behavior group {behavior.BehaviorId} · {sceneEvent.EventId:D}"),
                    sessionController.SessionState.PlayheadSeconds,
                    sessionController.SessionState.ActiveMediaUnitId);
                GetCommandStack().ExecuteCommand(command);
            }

            selectionService.Clear(sessionController.SessionState.Selection);
            FinalizeMutation(isDirty: true, sanitizeSelection: true);
            return true;
        }

        /// <summary>
        /// Collects the events in a behavior's group without duplicates, keyed by EventId. The
        /// behavior comes first, then timeline events whose GroupId matches it ignoring case,
        /// ordered by StackOrder and then start time.
        /// </summary>
        private static List<SceneDirectorEventBase> ResolveBehaviorGroupEvents(SceneDirectorTimeline timeline, SceneDirectorBehaviorEvent behavior)
        {
            var result = new List<SceneDirectorEventBase>();
            var seen = new HashSet<Guid>();

            void AddUnique(SceneDirectorEventBase sceneEvent)
            {
                if (sceneEvent == null)
                {
                    return;
                }

                if (seen.Add(sceneEvent.EventId))
                {
                    result.Add(sceneEvent);
                }
            }

            AddUnique(behavior);

            // A blank or whitespace GroupId skips the group scan, so only the behavior and its
            // listed constituents are collected.
            if (!string.IsNullOrWhiteSpace(behavior.GroupId))
            {
                foreach (SceneDirectorEventBase candidate in timeline.Events
                    .Where(x => string.Equals(x.GroupId, behavior.GroupId, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(static x => x.StackOrder)
                    .ThenBy(static x => x.StartTimeSeconds))
                {
                    AddUnique(candidate);
                }
            }

            // Constituent ids are stored as strings. Ones that do not parse as a Guid are skipped,
            // and parsed ids missing from the timeline arrive as null, which AddUnique ignores.
            foreach (string rawId in behavior.ConstituentEventIds)
            {
                if (Guid.TryParse(rawId, out Guid eventId))
                {
                    AddUnique(timeline.FindEvent(eventId));
                }
            }

            return result;
        }

        /// <summary>
        /// Common tail for every edit. The selection is sanitized before the touch and rebuild, so
        /// derived state is rebuilt against a selection that points at existing items.
        /// </summary>
        private void FinalizeMutation(bool isDirty, bool sanitizeSelection)
        {
            if (_sessionController == null)
            {
                return;
            }

            if (sanitizeSelection)
            {
                SanitizeSelection();
            }

            _sessionController.TouchSession(isDirty);
            _sessionController.RebuildDerivedState();
        }

        /// <summary>
        /// Clears the selection when the item it points at is gone. Checks run in the same kind
        /// order as DeleteSelection and stop at the first dangling kind.
        /// </summary>
        private void SanitizeSelection()
        {
            if (_sessionController?.ActiveTimeline == null || _selectionService == null)
            {
                return;
            }

            SceneDirectorTimeline timeline = _sessionController.ActiveTimeline;
            SceneDirectorSelectionState selection = _sessionController.SessionState.Selection;
            if (selection.HasTargetSelection && selection.SelectedTargetId.HasValue && timeline.FindTarget(selection.SelectedTargetId.Value) == null)
            {
                _selectionService.Clear(selection);
                return;
            }

            if (selection.HasMoodFieldSelection && selection.SelectedMoodFieldId.HasValue && timeline.FindMoodField(selection.SelectedMoodFieldId.Value) == null)
            {
                _selectionService.Clear(selection);
                return;
            }

            if (selection.HasAttentionFieldSelection && selection.SelectedAttentionFieldId.HasValue && timeline.FindAttentionField(selection.SelectedAttentionFieldId.Value) == null)
            {
                _selectionService.Clear(selection);
                return;
            }

            // An event selection is kept if the id matches either a timeline event or a visible
            // event from the session controller, so selected suggestions survive.
            if (selection.HasEventSelection && selection.SelectedEventId.HasValue)
            {
                bool eventExists = timeline.FindEvent(selection.SelectedEventId.Value) != null;
                bool suggestionExists = _sessionController.FindVisibleEvent(selection.SelectedEventId.Value) != null;
                if (!eventExists && !suggestionExists)
                {
                    _selectionService.Clear(selection);
                }
            }
        }
    }
}
