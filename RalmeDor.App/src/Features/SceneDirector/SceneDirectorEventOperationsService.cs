/*
 * Runs editing commands on the selected event of the active scene timeline. The commands duplicate
 * single events or whole behavior groups, bypass an event or its support cluster, strip
 * support-cluster links, toggle solo, reorder events within a target stack, and summarize stack
 * health. Each command except the summary runs inside ExecuteGuardedOperation. Each one resolves
 * the current selection and edits clones instead of the live events. It commits every change
 * through _commandCoordinator.UpsertEvent with a source tag and a description, then reselects the
 * result and logs it. A command returns false at the first step that finds nothing to do or fails
 * to commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector
{
    public sealed partial class SceneDirectorEventOperationsService
    {
        private const double DefaultBeatSceneEventDurationSeconds = 1.2d;
        private const double MinimumBeatSceneEventDurationSeconds = 0.12d;

        /// <summary>
        /// Supplies the shared session state (selection, solo id, active card) and the active
        /// timeline, and is told to touch the session and rebuild derived state after changes that
        /// affect playback or ordering.
        /// </summary>
        private readonly SceneDirectorSessionController _sessionController;
        private readonly SceneDirectorSelectionService _selectionService;
        /// <summary>
        /// Single write path for event changes; every mutation in this class goes through its
        /// UpsertEvent, whose false result aborts the command.
        /// </summary>
        private readonly SceneDirectorCommandCoordinator _commandCoordinator;
        private readonly SceneToyCatalog _toyCatalog;
        private readonly StoryBehaviorCatalog _behaviorCatalog;
        private readonly StoryBehaviorExpander _behaviorExpander;
        private readonly SceneDirectorCauseChainService _causeChainService;
        private readonly SceneDirectorEchoPlanner _echoPlanner;
        private readonly SceneDirectorMutationService _mutationService;
        private readonly SceneDirectorClipboardService _clipboardService;
        private const double MinimumDirectEventDurationSeconds = 0.05d;

        public bool DuplicateSelectedEvent()
        {
            // The selection must resolve to a visible event; a behavior event is routed to the
            // group duplicator so its children are copied with it.
            return ExecuteGuardedOperation(nameof(DuplicateSelectedEvent), () =>
            {
                var selectedEvent = ResolveSelectedVisibleEvent();
                if (selectedEvent is null)
                {
                    return false;
                }

                if (selectedEvent is SceneDirectorBehaviorEvent selectedBehavior)
                {
                    return DuplicateBehaviorGroup(selectedBehavior);
                }

                // The clone gets a fresh id so the upsert adds a new event instead of replacing
                // the source. It is shifted 0.15 s later so it does not sit exactly on the
                // original.
                var clone = SceneDirectorEventCloneUtility.Clone(selectedEvent);
                clone.EventId = Guid.NewGuid();
                clone.Label = string.IsNullOrWhiteSpace(clone.Label) ? "Copy" : $"{clone.Label} copy";
                clone.StartTimeSeconds = ClampToDuration(clone.StartTimeSeconds + 0.15d);
                // End is computed from the already clamped start, so a clone always ends at least
                // 0.2 s after its start unless clamping cuts it. Example: start 1.0, end 1.0 gives
                // start 1.15 and end max(1.35, 1.15) = 1.35; start 2.0, end 3.0 gives 2.15 and
                // 3.15.
                clone.EndTimeSeconds = ClampToDuration(Math.Max(clone.StartTimeSeconds + 0.2d, clone.EndTimeSeconds + 0.15d));
                PrepareAppendedEvent(clone);

                if (!_commandCoordinator.UpsertEvent(clone, "Inspector", $"Duplicate event {selectedEvent.EventId:D}"))
                {
                    return false;
                }

                // Selecting the clone makes follow-up commands act on the copy rather than the
                // source.
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
                Log.Information(
                    "[SCENE_DIRECTOR_EVENT_DUPLICATE] CardId={CardId} SourceEventId={SourceEventId} CloneEventId={CloneEventId}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    selectedEvent.EventId,
                    clone.EventId);
                return true;
            });
        }

        /// <summary>
        /// Copies the selected behavior together with its group members and constituents under one
        /// new group id, remapping the selected behavior's child links to the copies.
        /// </summary>
        private bool DuplicateBehaviorGroup(SceneDirectorBehaviorEvent selected)
        {
            // Never empty while a timeline exists, because the selected behavior itself is always
            // included; an empty result means there is no active timeline.
            var groupEvents = ResolveBehaviorGroupEvents(selected);
            if (groupEvents.Count == 0)
            {
                return false;
            }

            var cloneGroupId = Guid.NewGuid().ToString("D");
            var cloneLookup = new Dictionary<Guid, SceneDirectorEventBase>();

            foreach (var original in groupEvents)
            {
                var clone = SceneDirectorEventCloneUtility.Clone(original);
                // Read before the id is replaced, so the lookup is keyed by the id the clone
                // carried over from its source; the child remapping below depends on that key.
                var originalId = clone.EventId;
                clone.EventId = Guid.NewGuid();
                clone.GroupId = cloneGroupId;
                clone.Label = string.IsNullOrWhiteSpace(clone.Label) ? "Copy" : $"{clone.Label} copy";
                clone.StartTimeSeconds = ClampToDuration(clone.StartTimeSeconds + 0.15d);
                clone.EndTimeSeconds = ClampToDuration(Math.Max(clone.StartTimeSeconds + 0.2d, clone.EndTimeSeconds + 0.15d));

                // Constituent ids copied from the source would still point at the original
                // children, so they are cleared here and rebuilt from the lookup.
                if (clone is SceneDirectorBehaviorEvent clonedBehavior)
                {
                    clonedBehavior.ConstituentEventIds.Clear();
                }

                PrepareAppendedEvent(clone);
                cloneLookup[originalId] = clone;
            }

            // Only the clone of the selected behavior gets its child list rebuilt; any other
            // behavior in the group keeps the empty list left by the clearing step.
            foreach (var entry in cloneLookup)
            {
                if (entry.Key != selected.EventId)
                {
                    continue;
                }

                if (entry.Value is not SceneDirectorBehaviorEvent clonedBehavior)
                {
                    continue;
                }

                foreach (var childIdText in selected.ConstituentEventIds)
                {
                    // Child ids that do not parse or were not gathered into the group are dropped
                    // from the clone's list instead of pointing back at originals.
                    if (!Guid.TryParse(childIdText, out var childId) ||
                        !cloneLookup.TryGetValue(childId, out var clonedChild))
                    {
                        continue;
                    }

                    clonedBehavior.ConstituentEventIds.Add(clonedChild.EventId.ToString("D"));
                }
            }

            Guid duplicatedRootId = Guid.Empty;
            // Non-behavior events sort first (key 0), so the child copies are upserted before the
            // behavior that lists them. If an upsert fails midway, the method returns false and
            // the copies already committed stay in place.
            foreach (var event_ in cloneLookup.Values
                         .OrderBy(x => x.Kind == SceneDirectorEventKind.Behavior ? 1 : 0)
                         .ThenBy(x => x.StackOrder)
                         .ThenBy(x => x.StartTimeSeconds))
            {
                if (!_commandCoordinator.UpsertEvent(event_, "Inspector", $"Duplicate behavior group {selected.EventId:D}"))
                {
                    return false;
                }

                if (event_ is SceneDirectorBehaviorEvent)
                {
                    // With several behaviors in the group, the last one upserted (highest stack
                    // order, then latest start) becomes the selected root.
                    duplicatedRootId = event_.EventId;
                }
            }

            if (duplicatedRootId != Guid.Empty)
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, duplicatedRootId);
            }

            Log.Information(
                "[SCENE_DIRECTOR_BEHAVIOR_GROUP_DUPLICATE] CardId={CardId} SourceEventId={SourceEventId} CloneEventId={CloneEventId} CloneCount={CloneCount}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                selected.EventId,
                duplicatedRootId,
                cloneLookup.Count);
            return true;
        }

        /// <summary>
        /// Gathers the behavior itself, every timeline event sharing its GroupId (ordinal compare),
        /// and every constituent id found in the timeline. A HashSet of ids keeps each event once
        /// even when it matches by group and by constituent link.
        /// </summary>
        private List<SceneDirectorEventBase> ResolveBehaviorGroupEvents(SceneDirectorBehaviorEvent behavior)
        {
            var result = new List<SceneDirectorEventBase>();
            if (_sessionController.ActiveTimeline is null)
            {
                return result;
            }

            var seen = new HashSet<Guid>();
            void AddIfPresent(SceneDirectorEventBase? candidate)
            {
                if (candidate is null || !seen.Add(candidate.EventId))
                {
                    return;
                }

                result.Add(candidate);
            }

            // Added first and unconditionally, so the selected behavior is part of the result even
            // if the timeline lookup would not return it.
            AddIfPresent(behavior);

            if (!string.IsNullOrWhiteSpace(behavior.GroupId))
            {
                foreach (var related in _sessionController.ActiveTimeline.Events
                             .Where(x => string.Equals(x.GroupId, behavior.GroupId, StringComparison.Ordinal))
                             .OrderBy(x => x.StackOrder)
                             .ThenBy(x => x.StartTimeSeconds))
                {
                    AddIfPresent(related);
                }
            }

            foreach (var childText in behavior.ConstituentEventIds)
            {
                if (!Guid.TryParse(childText, out var childId))
                {
                    continue;
                }

                // Constituent ids that fail to parse or are not in the timeline are skipped;
                // FindEvent's null result is filtered by AddIfPresent.
                AddIfPresent(_sessionController.ActiveTimeline.FindEvent(childId));
            }

            // Behaviors sort first here, unlike the duplicator's commit order, which puts
            // behaviors last.
            return result
                .OrderBy(x => x.Kind == SceneDirectorEventKind.Behavior ? 0 : 1)
                .ThenBy(x => x.StackOrder)
                .ThenBy(x => x.StartTimeSeconds)
                .ToList();
        }

        /// <summary>
        /// Flips IsEnabled on the selected committed event and keeps its ownership state consistent
        /// with that flag.
        /// </summary>
        public bool ToggleBypassSelectedEvent()
        {
            return ExecuteGuardedOperation(nameof(ToggleBypassSelectedEvent), () =>
            {
                var selectedEvent = ResolveSelectedCommittedEvent();
                if (selectedEvent is null)
                {
                    // When no committed event matches, the selected id may belong to a hook
                    // suggestion. Dismissing that suggestion counts as a successful bypass.
                    if (_sessionController.SessionState.Selection.SelectedEventId is Guid hookSuggestionId &&
                        _sessionController.DismissHookSuggestion(hookSuggestionId))
                    {
                        Log.Information(
                            "[SCENE_DIRECTOR_HOOK_SUGGESTION_HIDE_VIA_BYPASS] CardId={CardId} EventId={EventId}",
                            _sessionController.SessionState.ActiveCardId ?? "<none>",
                            hookSuggestionId);
                        return true;
                    }

                    return false;
                }

                // The clone is edited and the original is left untouched, so the command can still
                // compare against selectedEvent.IsEnabled and the event id.
                var updated = SceneDirectorEventCloneUtility.Clone(selectedEvent);
                updated.IsEnabled = !selectedEvent.IsEnabled;
                // Disabling a user-authored event marks it Suppressed. Re-enabling a suppressed
                // event restores UserLocked for user-authored events and Regenerable for others.
                // Disabling a non-user event leaves its ownership state unchanged.
                if (!updated.IsEnabled && updated.Source == SceneDirectorEventSource.UserAuthored)
                {
                    updated.OwnershipState = SceneDirectorOwnershipState.Suppressed;
                }
                else if (updated.IsEnabled && updated.OwnershipState == SceneDirectorOwnershipState.Suppressed)
                {
                    updated.OwnershipState = updated.Source == SceneDirectorEventSource.UserAuthored
                        ? SceneDirectorOwnershipState.UserLocked
                        : SceneDirectorOwnershipState.Regenerable;
                }

                updated.Touch();

                if (!_commandCoordinator.UpsertEvent(updated, "Inspector", $"Toggle bypass {selectedEvent.EventId:D}"))
                {
                    return false;
                }

                _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
                Log.Information(
                    "[SCENE_DIRECTOR_EVENT_BYPASS_TOGGLE] CardId={CardId} EventId={EventId} IsEnabled={IsEnabled}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    updated.EventId,
                    updated.IsEnabled);
                return true;
            });
        }

        /// <summary>
        /// Bypasses or restores every member of the selected event's support cluster together, with
        /// the same ownership rules as single-event bypass.
        /// </summary>
        public bool ToggleBypassSelectedSupportCluster()
        {
            return ExecuteGuardedOperation(nameof(ToggleBypassSelectedSupportCluster), () =>
            {
                var selectedEvent = ResolveSelectedCommittedEvent();
                if (selectedEvent is null || !TryGetSupportCluster(
                        selectedEvent,
                        out var clusterId,
                        out var clusterKind))
                {
                    return false;
                }

                var clusterMembers = ResolveSupportClusterMembers(selectedEvent);
                if (clusterMembers.Count == 0)
                {
                    return false;
                }

                // The cluster is enabled only when no member is currently enabled. For example,
                // with 3 members of which 1 is enabled, all 3 become disabled.
                var nextEnabled = !clusterMembers.Any(x => x.IsEnabled);
                foreach (var member in clusterMembers)
                {
                    // The cast requires every cluster member to be a local effect event.
                    var updated = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(member);
                    updated.IsEnabled = nextEnabled;
                    if (!updated.IsEnabled && updated.Source == SceneDirectorEventSource.UserAuthored)
                    {
                        updated.OwnershipState = SceneDirectorOwnershipState.Suppressed;
                    }
                    else if (updated.IsEnabled && updated.OwnershipState == SceneDirectorOwnershipState.Suppressed)
                    {
                        updated.OwnershipState = updated.Source == SceneDirectorEventSource.UserAuthored
                            ? SceneDirectorOwnershipState.UserLocked
                            : SceneDirectorOwnershipState.Regenerable;
                    }

                    updated.Touch();
                    // Members are committed one at a time; a failure returns false with earlier
                    // members already updated.
                    if (!_commandCoordinator.UpsertEvent(updated, "Inspector", $"Toggle support cluster bypass {member.EventId:D}"))
                    {
                        return false;
                    }
                }

                _selectionService.SelectEvent(_sessionController.SessionState.Selection, selectedEvent.EventId);
                Log.Information(
                    "[SCENE_DIRECTOR_SUPPORT_CLUSTER_BYPASS_TOGGLE] CardId={CardId} ClusterId={ClusterId} ClusterKind={ClusterKind} MemberCount={MemberCount} IsEnabled={IsEnabled}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    clusterId,
                    string.IsNullOrWhiteSpace(clusterKind) ? "<unknown>" : clusterKind,
                    clusterMembers.Count,
                    nextEnabled);
                return true;
            });
        }

        /// <summary>
        /// Detaches every member of the selected support cluster by removing the six SupportCluster
        /// string parameters from each one. The events themselves are kept.
        /// </summary>
        public bool BreakSelectedSupportClusterLink()
        {
            return ExecuteGuardedOperation(nameof(BreakSelectedSupportClusterLink), () =>
            {
                var selectedEvent = ResolveSelectedCommittedEvent();
                if (selectedEvent is null || !TryGetSupportCluster(
                        selectedEvent,
                        out var clusterId,
                        out var clusterKind))
                {
                    return false;
                }

                var clusterMembers = ResolveSupportClusterMembers(selectedEvent);
                if (clusterMembers.Count == 0)
                {
                    return false;
                }

                foreach (var member in clusterMembers)
                {
                    var updated = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(member);
                    updated.StringParams.Remove("SupportClusterId");
                    updated.StringParams.Remove("SupportClusterKind");
                    updated.StringParams.Remove("SupportClusterRootEventId");
                    updated.StringParams.Remove("SupportClusterRootKind");
                    updated.StringParams.Remove("SupportClusterRootLabel");
                    updated.StringParams.Remove("SupportClusterOrdinal");

                    updated.Touch();
                    if (!_commandCoordinator.UpsertEvent(updated, "Inspector", $"Break support cluster {member.EventId:D}"))
                    {
                        return false;
                    }
                }

                _selectionService.SelectEvent(_sessionController.SessionState.Selection, selectedEvent.EventId);
                Log.Information(
                    "[SCENE_DIRECTOR_SUPPORT_CLUSTER_BREAK] CardId={CardId} ClusterId={ClusterId} ClusterKind={ClusterKind} MemberCount={MemberCount}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    clusterId,
                    string.IsNullOrWhiteSpace(clusterKind) ? "<unknown>" : clusterKind,
                    clusterMembers.Count);
                return true;
            });
        }

        /// <summary>
        /// Solo is session state rather than an event edit, so nothing goes through the command
        /// coordinator.
        /// </summary>
        public bool ToggleSoloSelectedEvent()
        {
            return ExecuteGuardedOperation(nameof(ToggleSoloSelectedEvent), () =>
            {
                var selectedEvent = ResolveSelectedVisibleEvent();
                if (selectedEvent is null)
                {
                    return false;
                }

                // Choosing the event that is already soloed clears solo (null); choosing any other
                // event moves solo to it.
                _sessionController.SessionState.SoloEventId =
                    _sessionController.SessionState.SoloEventId == selectedEvent.EventId
                        ? null
                        : selectedEvent.EventId;
                // The session is touched without flagging it dirty, and derived state is rebuilt
                // so the new solo choice takes effect.
                _sessionController.TouchSession(isDirty: false);
                _sessionController.RebuildDerivedState();
                Log.Information(
                    "[SCENE_DIRECTOR_SOLO_TOGGLE] CardId={CardId} EventId={EventId} SoloEventId={SoloEventId}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    selectedEvent.EventId,
                    _sessionController.SessionState.SoloEventId?.ToString("D") ?? "<none>");
                return true;
            });
        }

        /// <summary>
        /// Swaps the selected event with its predecessor in the ordered committed stack for the
        /// same target.
        /// </summary>
        public bool MoveSelectedEventEarlierInStack()
        {
            return ExecuteGuardedOperation(nameof(MoveSelectedEventEarlierInStack), () =>
            {
                var selected = ResolveSelectedCommittedEvent();
                if (selected is null)
                {
                    return false;
                }

                var ordered = ResolveOrderedCommittedStack(selected);
                if (ordered.Count < 2)
                {
                    return false;
                }

                var index = ordered.FindIndex(x => x.EventId == selected.EventId);
                // A result of -1 (not found) and 0 (already first) both mean there is no earlier
                // neighbor.
                if (index <= 0)
                {
                    return false;
                }

                return SwapStackOrder(ordered[index], ordered[index - 1], "Stack", $"Move event earlier {selected.EventId:D}");
            });
        }

        /// <summary>
        /// Mirror of the earlier move: swaps with the next event in the ordered stack.
        /// </summary>
        public bool MoveSelectedEventLaterInStack()
        {
            return ExecuteGuardedOperation(nameof(MoveSelectedEventLaterInStack), () =>
            {
                var selected = ResolveSelectedCommittedEvent();
                if (selected is null)
                {
                    return false;
                }

                var ordered = ResolveOrderedCommittedStack(selected);
                if (ordered.Count < 2)
                {
                    return false;
                }

                var index = ordered.FindIndex(x => x.EventId == selected.EventId);
                // Rejects both not found and already last, so index + 1 is always a valid
                // neighbor.
                if (index < 0 || index >= ordered.Count - 1)
                {
                    return false;
                }

                return SwapStackOrder(ordered[index], ordered[index + 1], "Stack", $"Move event later {selected.EventId:D}");
            });
        }

        /// <summary>
        /// Returns a short status line for the selected visible event's target stack. It checks, in
        /// order, for no selection, no target, one visible event, at most one enabled event, and
        /// then warnings.
        /// </summary>
        public string BuildCurrentStackConflictSummary()
        {
            var selectedEvent = ResolveSelectedVisibleEvent();
            if (selectedEvent is null)
            {
                return "Select an event to inspect stack health.";
            }

            // Events without a target id have no stack to inspect; transitions get their own
            // message.
            var targetId = ResolveTargetId(selectedEvent);
            if (!targetId.HasValue)
            {
                return selectedEvent.Kind == SceneDirectorEventKind.Transition
                    ? "Transitions do not use target stack ordering."
                    : "This event does not use target stack ordering.";
            }

            var orderedVisible = ResolveOrderedVisibleStack(selectedEvent);
            if (orderedVisible.Count <= 1)
            {
                return "Stack is clean.";
            }

            // Disabled events are ignored for the warnings, so a crowded stack with at most one
            // enabled event still reports as calm.
            var enabledVisible = orderedVisible.Where(x => x.IsEnabled).ToList();
            if (enabledVisible.Count <= 1)
            {
                return $"Stack is calm. Enabled events: {enabledVisible.Count}.";
            }

            var warnings = new List<string>();
            // Four or more enabled events count as dense. For example, 4 enabled events that also
            // overlap produce "Warning: dense stack, overlap.".
            if (enabledVisible.Count >= 4)
            {
                warnings.Add("dense stack");
            }

            if (HasEnabledOverlap(enabledVisible))
            {
                warnings.Add("overlap");
            }

            if (HasRepeatedToyFamily(enabledVisible))
            {
                warnings.Add("duplicate toy family");
            }

            return warnings.Count == 0
                ? $"Stack order ready. Enabled events: {enabledVisible.Count}."
                : "Warning: " + string.Join(", ", warnings) + ".";
        }

        /// <summary>
        /// Exchanges the StackOrder values of two events through two upserts and undoes the first
        /// upsert if the second fails. For example, with selected at 3 and sibling at 2, selected
        /// becomes 2 and sibling becomes 3. Equal orders leave both values unchanged.
        /// </summary>
        private bool SwapStackOrder(
            SceneDirectorEventBase selected,
            SceneDirectorEventBase sibling,
            string source,
            string detail)
        {
            var updatedSelected = SceneDirectorEventCloneUtility.Clone(selected);
            var updatedSibling = SceneDirectorEventCloneUtility.Clone(sibling);

            // The original values are captured before they are overwritten, for the swap and for
            // the rollback.
            var selectedOrder = updatedSelected.StackOrder;
            var siblingOrder = updatedSibling.StackOrder;

            updatedSelected.StackOrder = siblingOrder;
            updatedSibling.StackOrder = selectedOrder;
            updatedSelected.Touch();
            updatedSibling.Touch();

            // The sibling is committed first; if that fails, nothing has changed and the method
            // stops.
            if (!_commandCoordinator.UpsertEvent(updatedSibling, source, $"{detail} · sibling"))
            {
                return false;
            }

            if (!_commandCoordinator.UpsertEvent(updatedSelected, source, detail))
            {
                // The rollback restores the sibling's captured order (2 in the example above). Its
                // own upsert result is not checked.
                var rollback = SceneDirectorEventCloneUtility.Clone(updatedSibling);
                rollback.StackOrder = siblingOrder;
                rollback.Touch();
                _commandCoordinator.UpsertEvent(rollback, source, $"Rollback stack reorder {selected.EventId:D}");
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updatedSelected.EventId);
            // Unlike solo, a reorder changes the scene, so the session is flagged dirty and
            // derived state is rebuilt.
            _sessionController.TouchSession(isDirty: true);
            _sessionController.RebuildDerivedState();
            Log.Information(
                "[SCENE_DIRECTOR_STACK_REORDER] CardId={CardId} EventId={EventId} SiblingId={SiblingId} NewStackOrder={NewStackOrder}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updatedSelected.EventId,
                updatedSibling.EventId,
                updatedSelected.StackOrder);
            return true;
        }
    }
}
