/*
 * Runs the look audition rack of the scene director window: it wires the rack's click, hover and
 * end-of-hover events and the stage's drop event, and turns a chosen look into a beat effect, an
 * atmosphere layer or a target look through the event operations service. Each apply or selection
 * change rebuilds a guard context from the session state, so the rack always judges looks against
 * the current timeline, selection and playhead. A recipe look apply that arrives before the base
 * preview is ready is parked in a single pending slot and replayed when the background preview job
 * manager reports Ready. The file also tears down all subscriptions and preview work when the
 * window closes, and switches the preview quality profile with its button, badge and toast.
 */
using System;
using Serilog;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Diagnostics;
using RalmeDor.App.Features.SceneDirector.LookAudition;
using RalmeDor.App.Features.SceneDirector.LookAudition.Guards;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Interaction logic for SceneDirectorWindow.xaml.
    /// </summary>
    public partial class SceneDirectorWindow : System.Windows.Window
    {
        /// <summary>
        /// Detaches every handler first and only then cancels preview jobs and auditions, so any
        /// state-change events those calls raise no longer reach this window's handlers. The
        /// session controller is closed last because the audition stop and selection clear before
        /// it still read its SessionState.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            // The whole teardown shares one try block, so a throw at any step skips all remaining
            // steps; the failure is only logged as a warning and the close itself is not blocked.
            try
            {
                _previewCoordinator.PreviewStateChanged -= OnPreviewCoordinatorStateChanged;
                _backgroundPreviewJobManager.StateChanged -= OnBackgroundPreviewStateChanged;
                StageControl.StageStateChanged -= OnStageStateChanged;
                StageControl.LookAuditionLookDropped -= OnLookAuditionStageDrop;
                ScrubRailControl.ScrubStateChanged -= OnScrubStateChanged;
                DetachInspectorControl(CreatePanelControl);
                DetachInspectorControl(InspectorControl);
                EventListControl.EventChosen -= OnEventListEventChosen;
                EventListControl.EventListStatusChanged -= OnEventListStatusChanged;
                // These two controls are null-checked while the ones above are not; when one is
                // null there is nothing to detach.
                if (OnboardingOverlayControl != null)
                {
                    OnboardingOverlayControl.DismissRequested -= OnOnboardingOverlayDismissRequested;
                }
                if (DirectorStatusPanel != null)
                {
                    DirectorStatusPanel.ScriptBeatSelected -= OnDirectorStatusScriptBeatSelected;
                    DirectorStatusPanel.TransitionBoundarySelected -= OnDirectorStatusTransitionBoundarySelected;
                }
                DetachLookAuditionRack();
                ShutdownWorkspaceLayout();
                // Hover ids are cleared so no stale hover audition target outlives the window.
                _hoverAuditionToyId = null;
                _hoverAuditionTargetId = null;
                CancelBaseMotionPreviewRefresh("Window closed.");
                _backgroundPreviewJobManager.Cancel("Window closed.");
                _previewCoordinator.StopAudition("Window closed.");
                _auditionService.Stop(_sessionController.SessionState.Audition);
                _selectionService.Clear(_sessionController.SessionState.Selection);
                _sessionController.Close();
                Log.Information("[SCENE_DIRECTOR_WINDOW_CLOSED] CardId={CardId}", _cardId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SCENE_DIRECTOR_WINDOW_CLOSE_FAIL] CardId={CardId} Non-blocking.", _cardId);
            }
        }

        /// <summary>
        /// Each handler is removed before it is added. Removing a delegate that is not subscribed
        /// is a no-op, so calling this method twice leaves each handler subscribed once instead of
        /// twice, which would otherwise apply a clicked look twice.
        /// </summary>
        private void AttachLookAuditionRack()
        {
            if (LookAuditionRackControl == null)
            {
                return;
            }

            LookAuditionRackControl.LookRequested -= OnLookAuditionLookRequested;
            LookAuditionRackControl.LookPreviewRequested -= OnLookAuditionPreviewRequested;
            LookAuditionRackControl.LookPreviewEnded -= OnLookAuditionPreviewEnded;
            LookAuditionRackControl.LookRequested += OnLookAuditionLookRequested;
            LookAuditionRackControl.LookPreviewRequested += OnLookAuditionPreviewRequested;
            LookAuditionRackControl.LookPreviewEnded += OnLookAuditionPreviewEnded;
            // The rack gets the catalog, story and resolved media source before the guard context
            // and selected target are pushed to it.
            LookAuditionRackControl.Attach(_toyCatalog, _story, _resolvedMediaSource);
            RefreshLookAuditionGuardContext();
            RefreshLookAuditionSelectionState();
        }

        /// <summary>
        /// Undoes only the event subscriptions made by AttachLookAuditionRack; the data passed to
        /// Attach is left in place.
        /// </summary>
        private void DetachLookAuditionRack()
        {
            if (LookAuditionRackControl == null)
            {
                return;
            }

            LookAuditionRackControl.LookRequested -= OnLookAuditionLookRequested;
            LookAuditionRackControl.LookPreviewRequested -= OnLookAuditionPreviewRequested;
            LookAuditionRackControl.LookPreviewEnded -= OnLookAuditionPreviewEnded;
        }

        /// <summary>
        /// Used when the resolved media source changes. The guard context is built twice on this
        /// path, once here and again inside RefreshLookAuditionSelectionState, and the second build
        /// is the one the rack keeps.
        /// </summary>
        private void RefreshLookAuditionRack()
        {
            if (LookAuditionRackControl == null)
            {
                return;
            }

            LookAuditionRackControl.RefreshSource(_resolvedMediaSource);
            RefreshLookAuditionGuardContext();
            RefreshLookAuditionSelectionState();
        }

        /// <summary>
        /// Resolves the selected target from the session selection and pushes it to the rack, then
        /// rebuilds the guard context so its SelectedTarget matches what the rack was just given.
        /// </summary>
        private void RefreshLookAuditionSelectionState()
        {
            if (LookAuditionRackControl == null)
            {
                return;
            }

            SceneDirectorSelectionState selection = _sessionController.SessionState.Selection;
            SceneDirectorTargetBinding target = ResolveLookAuditionSelectedTarget(
                selection.SelectedTargetId,
                selection.SelectedEventId);
            LookAuditionRackControl.SetSelectedTargetState(target);
            RefreshLookAuditionGuardContext();
        }

        private void RefreshLookAuditionGuardContext()
        {
            if (LookAuditionRackControl == null)
            {
                return;
            }

            LookAuditionRackControl.UpdateGuardContext(BuildLookAuditionGuardContext());
        }

        /// <summary>
        /// Builds a fresh snapshot of timeline, selected target, story, playhead, total duration
        /// and active media unit on every call. The rack holds only the values from the last call,
        /// so any code that changes these must call RefreshLookAuditionGuardContext afterwards.
        /// </summary>
        private SceneDirectorLookAuditionGuardContext BuildLookAuditionGuardContext()
        {
            SceneDirectorSelectionState selection = _sessionController.SessionState.Selection;
            return new SceneDirectorLookAuditionGuardContext
            {
                Timeline = _sessionController.ActiveTimeline,
                SelectedTarget = ResolveLookAuditionSelectedTarget(selection.SelectedTargetId, selection.SelectedEventId),
                Story = _story,
                PlayheadSeconds = _sessionController.SessionState.PlayheadSeconds,
                TotalDurationSeconds = _sessionController.SessionState.TotalDurationSeconds,
                ActiveMediaUnitId = _sessionController.SessionState.ActiveMediaUnitId
            };
        }

        /// <summary>
        /// A null item is never a beat. For an item whose toy is not in the catalog, the
        /// null-conditional passes a null effect id on to IsSceneDirectorBeat.
        /// </summary>
        private bool IsLookAuditionBeatItem(SceneDirectorLookAuditionItem item)
        {
            return item != null && SceneDirectorEffectIds.IsSceneDirectorBeat(_toyCatalog.Find(item.ToyId)?.EffectId);
        }

        /// <summary>
        /// A selected target id wins over a selected event id. If the target id is set but the
        /// timeline has no such target, the result is null and the event id is not tried. From an
        /// event, only a local-effect or behavior event with a non-null binding yields a target,
        /// and the result is the binding's Clone() rather than the event's own instance; e.g. a
        /// behavior event with a null binding falls to default and returns null.
        /// </summary>
        private SceneDirectorTargetBinding ResolveLookAuditionSelectedTarget(Guid? selectedTargetId, Guid? selectedEventId)
        {
            if (selectedTargetId.HasValue)
            {
                return _sessionController.ActiveTimeline?.FindTarget(selectedTargetId.Value)?.Clone();
            }

            if (selectedEventId.HasValue)
            {
                SceneDirectorEventBase visibleEvent = _sessionController.FindVisibleEvent(selectedEventId.Value);
                switch (visibleEvent)
                {
                    case SceneDirectorLocalEffectEvent localEvent when localEvent.TargetBinding != null:
                        return localEvent.TargetBinding.Clone();
                    case SceneDirectorBehaviorEvent behaviorEvent when behaviorEvent.TargetBinding != null:
                        return behaviorEvent.TargetBinding.Clone();
                    default:
                        return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Click path from the rack. Beat toys go to the whole scene, every other toy goes to the
        /// current selection, and the user gets status text, a HUD or toast, and a log entry for
        /// either outcome.
        /// </summary>
        private void OnLookAuditionLookRequested(object sender, SceneDirectorLookAuditionItem item)
        {
            try
            {
                // The hover preview is stopped before anything else, so it ends even when the
                // service is not ready or the apply fails.
                StopLookAuditionStagePreview("Look placed from rack.");

                if (_eventOperationsService == null)
                {
                    UpdateShellStatus("Scene Director is still getting ready. Try again in a moment.");
                    return;
                }

                LookAuditionRackControl?.EvaluateGuard(item);
                bool applyBeat = IsLookAuditionBeatItem(item);
                // The beat check picks the service call: a toy whose catalog effect id is a scene
                // director beat uses ApplyBeatEffectToScene and needs no target, otherwise
                // ApplyToyToSelection is used, and a false result there is reported as a missing
                // target.
                bool applied = applyBeat
                    ? _eventOperationsService.ApplyBeatEffectToScene(item.ToyId)
                    : _eventOperationsService.ApplyToyToSelection(item.ToyId);
                if (!applied)
                {
                    UpdateShellStatus(applyBeat
                        ? "That beat effect could not be added. Try again on the preview."
                        : "Pick a target on the shot first, then click the look again.");
                    StageControl?.ShowLookAuditionPreviewHud(
                        applyBeat ? "Try again" : "Select a target",
                        applyBeat ? "Drop the beat effect on the preview or click it again." : "Pick a focus area, then click this look again.");
                    // After a failed apply the rack's selected target and guard are resynced so
                    // its state matches the unchanged session.
                    RefreshLookAuditionSelectionState();
                    return;
                }

                // Views are refreshed before the guard context is rebuilt, so the guard reads the
                // timeline after the apply. The beat preview then reads the selected event; it
                // only starts if the selection points at a visible beat event at that moment.
                RefreshInteractiveViews();
                RefreshLookAuditionGuardContext();
                if (applyBeat)
                {
                    StartSelectedBeatPreviewNonBlocking("Beat effect placed from rack");
                }
                UpdateShellStatus(applyBeat
                    ? item.DisplayName + " added to the scene. Drag its timeline edges to choose how long it runs."
                    : item.DisplayName + " placed on the selected target. Undo is available with Ctrl+Z.");
                StageControl?.ShowLookAuditionAppliedToast(
                    applyBeat ? item.DisplayName + " added" : item.DisplayName + " placed",
                    applyBeat ? "Full-screen beat effect added. Resize it in the timeline." : "Selected target updated. Undo is available here or with Ctrl+Z.");
                LookAuditionLog.Information(
                    "[SD_LOOK_AUDITION_APPLY] CardId={CardId} Look={LookId} ToyId={ToyId}",
                    _cardId,
                    item.LookId,
                    item.ToyId);
            }
            catch (Exception ex)
            {
                // A throw anywhere in the apply path, including the refresh and toast steps after
                // a successful apply, ends here with a warning log and a failure message.
                LookAuditionLog.Warning(
                    ex,
                    "[SD_LOOK_AUDITION_APPLY_FAILED] CardId={CardId} Look={LookId} ToyId={ToyId}",
                    _cardId,
                    item.LookId,
                    item.ToyId);
                UpdateShellStatus("That look could not be placed. Your scene was not changed.");
                StageControl?.ShowLookAuditionAppliedToast("Look was not placed", "Your scene was not changed. Select a target and try again.");
            }
        }

        /// <summary>
        /// async void is the form an event handler needs to await; ConfigureAwait(true) resumes on
        /// the UI thread after the preview starts.
        /// </summary>
        private async void OnLookAuditionPreviewRequested(object sender, SceneDirectorLookAuditionItem item)
        {
            await StartLookAuditionStagePreviewAsync(item).ConfigureAwait(true);
        }

        /// <summary>
        /// The rack's reason is forwarded as is; the stop is a no-op when no look preview is
        /// active.
        /// </summary>
        private void OnLookAuditionPreviewEnded(object sender, string reason)
        {
            StopLookAuditionStagePreview(reason);
        }

        /// <summary>
        /// Drop path from the stage. The outcome is handed back to the stage through e.Applied and
        /// e.StatusMessage, and the session is updated as in the click path. The beat check comes
        /// first, so an atmosphere drop of a beat toy still goes to ApplyBeatEffectToScene; only
        /// non-beat atmosphere drops use ApplyAtmosphereToCurrentShot, and all other drops use
        /// ApplyToyToSelection.
        /// </summary>
        private void OnLookAuditionStageDrop(object sender, SceneDirectorLookAuditionStageDropEventArgs e)
        {
            try
            {
                if (_eventOperationsService == null)
                {
                    e.StatusMessage = "Scene Director is still getting ready. Try again in a moment.";
                    return;
                }

                // The guard context is rebuilt before the guard is evaluated, because a drop can
                // arrive without any prior selection refresh.
                RefreshLookAuditionGuardContext();
                // The payload is turned into a stand-alone rack item only so the guard can
                // evaluate it; a null payload yields null and guard evaluation is skipped.
                SceneDirectorLookAuditionItem item = FindLookAuditionItemForPayload(e.Payload);
                if (item != null)
                {
                    LookAuditionRackControl?.EvaluateGuard(item);
                }
                bool applyBeat = IsLookAuditionBeatPayload(e.Payload);
                bool applied = applyBeat
                    ? _eventOperationsService.ApplyBeatEffectToScene(e.Payload.ToyId)
                    : e.IsAtmosphereDrop
                        ? _eventOperationsService.ApplyAtmosphereToCurrentShot(e.Payload.ToyId)
                        : _eventOperationsService.ApplyToyToSelection(e.Payload.ToyId);
                e.Applied = applied;
                e.StatusMessage = applied
                    ? (applyBeat
                        ? e.Payload.DisplayName + " added to the scene. Drag its timeline edges to choose how long it runs."
                        : e.IsAtmosphereDrop
                        ? e.Payload.DisplayName + " added as scene atmosphere. Undo is available with Ctrl+Z."
                        : e.Payload.DisplayName + " placed on the dropped target. Undo is available with Ctrl+Z.")
                    : (applyBeat
                        ? "That beat effect could not be added. Try again on the preview."
                        : e.IsAtmosphereDrop
                        ? "That atmosphere could not be added. Try again on the preview."
                        : "That look could not be placed. Select a target and try again.");
                if (applied)
                {
                    // On success the sequence matches the click path: views, then guard context,
                    // then shell status with the same message the stage receives.
                    RefreshInteractiveViews();
                    RefreshLookAuditionGuardContext();
                    UpdateShellStatus(e.StatusMessage);
                    if (applyBeat)
                    {
                        StartSelectedBeatPreviewNonBlocking("Beat effect dropped on preview");
                    }

                    // An atmosphere preview starts only when every link holds: an atmosphere drop,
                    // not a beat, a selected event id, that event visible as a local-effect event,
                    // and that event ambient by SceneDirectorAmbientLayerRules. It depends on the
                    // selection pointing at the new event after the apply.
                    if (e.IsAtmosphereDrop &&
                        !applyBeat &&
                        _sessionController.SessionState.Selection.SelectedEventId.HasValue &&
                        _sessionController.FindVisibleEvent(_sessionController.SessionState.Selection.SelectedEventId.Value)
                            is SceneDirectorLocalEffectEvent ambientEvent &&
                        SceneDirectorAmbientLayerRules.IsAmbientEvent(ambientEvent))
                    {
                        StartAtmospherePreviewForEventAsync(ambientEvent, "Atmosphere dropped on preview");
                    }
                }

                LookAuditionApplyLog.Information(
                    "[SD_LOOK_AUDITION_DROP_APPLY] CardId={CardId} Look={LookId} ToyId={ToyId} TargetId={TargetId} Atmosphere={Atmosphere} Beat={Beat} Applied={Applied}",
                    _cardId,
                    e.Payload.LookId,
                    e.Payload.ToyId,
                    e.TargetId?.ToString("D") ?? "<none>",
                    e.IsAtmosphereDrop,
                    applyBeat,
                    applied);
            }
            catch (Exception ex)
            {
                // Any throw overrides the result already written to the event args, so the stage
                // sees a failure even if the service call itself had returned true.
                e.Applied = false;
                e.StatusMessage = "That dropped look could not be placed. Your scene was not changed.";
                LookAuditionApplyLog.Warning(
                    ex,
                    "[SD_LOOK_AUDITION_DROP_APPLY_FAILED] CardId={CardId} Look={LookId} ToyId={ToyId}",
                    _cardId,
                    e.Payload.LookId,
                    e.Payload.ToyId);
            }
        }

        /// <summary>
        /// Starts a preview only when the selected event is a visible local-effect event whose
        /// effect id is a beat; otherwise it returns quietly. The start call is not awaited, so the
        /// method returns at once, and only exceptions thrown before that call returns are caught
        /// and logged at warning level.
        /// </summary>
        private void StartSelectedBeatPreviewNonBlocking(string reason)
        {
            try
            {
                Guid? selectedEventId = _sessionController.SessionState.Selection.SelectedEventId;
                if (!selectedEventId.HasValue)
                {
                    return;
                }

                SceneDirectorLocalEffectEvent beatEvent = _sessionController.FindVisibleEvent(selectedEventId.Value) as SceneDirectorLocalEffectEvent;
                if (beatEvent == null || !SceneDirectorEffectIds.IsSceneDirectorBeat(beatEvent.EffectId))
                {
                    return;
                }

                _previewCoordinator.StartEventAuditionAsync(beatEvent);
                LookAuditionApplyLog.Information(
                    "[SD_BEAT_PREVIEW_REQUESTED_AFTER_APPLY] CardId={CardId} EventId={EventId} Effect={EffectId} Reason={Reason}",
                    _cardId,
                    beatEvent.EventId,
                    beatEvent.EffectId ?? "<none>",
                    reason ?? string.Empty);
            }
            catch (Exception ex)
            {
                LookAuditionApplyLog.Warning(ex, "[SD_BEAT_PREVIEW_REQUEST_AFTER_APPLY_FAILED] CardId={CardId}", _cardId);
            }
        }

        /// <summary>
        /// Every other constructor argument is a fixed literal, so the resulting item carries only
        /// the payload's look id, display name, scope label and toy id.
        /// </summary>
        private static SceneDirectorLookAuditionItem FindLookAuditionItemForPayload(SceneDirectorLookAuditionPayload payload)
        {
            if (payload == null)
            {
                return null;
            }

            return new SceneDirectorLookAuditionItem(
                payload.LookId,
                payload.DisplayName,
                "Target Looks",
                "Dropped from Look Audition.",
                "#47DEFF",
                payload.ScopeLabel,
                "short hit",
                payload.ToyId,
                false);
        }

        /// <summary>
        /// The active preview id is the guard: with none set, the call does nothing, so the click
        /// path and the rack's PreviewEnded event can both call it safely one after the other. The
        /// id is cleared before the coordinator is told to stop, so a nested stop call reaching
        /// this method returns early.
        /// </summary>
        private void StopLookAuditionStagePreview(string reason)
        {
            if (string.IsNullOrWhiteSpace(_activeLookAuditionPreviewId))
            {
                return;
            }

            _activeLookAuditionPreviewId = null;
            // A blank reason is replaced by a default only for the coordinator; the HUD clear
            // receives the reason unchanged.
            _previewCoordinator.StopAudition(string.IsNullOrWhiteSpace(reason)
                ? "Look audition hover ended."
                : reason);
            StageControl?.ClearLookAuditionPreviewHud(reason);
            StageControl?.ClearBackgroundPreviewStatus();
            RefreshPreviewSurface();
            UpdateShellStatus(null);
        }

        /// <summary>
        /// Unlike the beat helpers, this one does no null check on item.
        /// </summary>
        private bool IsLookAuditionAtmosphereItem(SceneDirectorLookAuditionItem item)
        {
            return SceneDirectorAmbientLayerRules.IsAmbientToy(_toyCatalog.Find(item.ToyId));
        }

        private bool IsLookAuditionBeatPayload(SceneDirectorLookAuditionPayload payload)
        {
            return payload != null && SceneDirectorEffectIds.IsSceneDirectorBeat(_toyCatalog.Find(payload.ToyId)?.EffectId);
        }

        /// <summary>
        /// Follows the same precedence as ResolveLookAuditionSelectedTarget, but the target-id
        /// branch returns FindTarget's result directly, without the Clone call that the event
        /// branches use.
        /// </summary>
        private SceneDirectorTargetBinding ResolveLookAuditionTargetForPreview()
        {
            SceneDirectorSelectionState selection = _sessionController.SessionState.Selection;
            if (selection.SelectedTargetId.HasValue)
            {
                return _sessionController.ActiveTimeline?.FindTarget(selection.SelectedTargetId.Value);
            }

            if (selection.SelectedEventId.HasValue)
            {
                switch (_sessionController.FindVisibleEvent(selection.SelectedEventId.Value))
                {
                    case SceneDirectorLocalEffectEvent localEvent when localEvent.TargetBinding != null:
                        return localEvent.TargetBinding.Clone();
                    case SceneDirectorBehaviorEvent behaviorEvent when behaviorEvent.TargetBinding != null:
                        return behaviorEvent.TargetBinding.Clone();
                    default:
                        return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Rate-limited per look and outcome: the gate key is the look id, "|" and the bool, e.g.
        /// "lookA|True", with an 8-second window. Hovering the same look ten times within 8 seconds
        /// with successful previews writes one debug entry; the next entry that passes is preceded
        /// by a summary of how many were suppressed.
        /// </summary>
        private static void LogLookAuditionPreview(SceneDirectorLookAuditionItem item, bool ok)
        {
            const string tag = "SD_LOOK_AUDITION_STAGE_PREVIEW";
            string detail = item.LookId + "|" + ok;
            if (!SceneDirectorLogGate.ShouldLog(tag, detail, TimeSpan.FromSeconds(8.0), out int suppressedCount))
            {
                return;
            }

            SceneDirectorLogGate.WriteSuppressedSummary(LookAuditionApplyLog, tag, detail, suppressedCount, TimeSpan.FromSeconds(8.0));
            LookAuditionApplyLog.Debug(
                "[{Tag}] Look={LookId} ToyId={ToyId} PreviewStarted={PreviewStarted}",
                tag,
                item.LookId,
                item.ToyId,
                ok);
        }

        /// <summary>
        /// Returns true when the apply must wait, and stores a pending record of recipe key,
        /// strength, fill-empty flag, offer flag and queue time. While TryRunPendingRecipeLookApply
        /// is replaying, the resume flag makes this return false, so a replay that reaches this
        /// check runs instead of queuing again. There is one pending slot, so a second queued
        /// recipe replaces the first.
        /// </summary>
        private bool ShouldQueueRecipeApplyUntilPreviewReady(CreatorRecipeDefinition recipe)
        {
            if (_resumingPendingRecipeLookApply || recipe == null)
            {
                return false;
            }

            if (IsBasePreviewReadyForRecipeApply())
            {
                return false;
            }

            _pendingRecipeLookApply = new PendingRecipeLookApply(
                recipe.Key,
                _selectedRecipeLookStrength,
                RecipeLookFillEmptyOnlyCheckBox?.IsChecked != false,
                _recipeLookApplyStartedFromOffer,
                DateTime.UtcNow);
            // The offer flag is moved into the pending record and reset, so it does not leak into
            // later applies.
            _recipeLookApplyStartedFromOffer = false;
            HideCreatorRecipeLookOffer(false);
            UpdatePendingRecipeLookApplyUi();
            Log.Information(
                "[SD_RECIPE_APPLY_QUEUED_UNTIL_PREVIEW_READY] CardId={CardId} Recipe={Recipe} PreviewState={PreviewState} Strength={Strength}",
                _cardId,
                recipe.Key,
                _backgroundPreviewJobManager.Snapshot.State,
                _pendingRecipeLookApply.Strength);
            return true;
        }

        /// <summary>
        /// Ready means the background job manager is ready, or the story already has a fresh
        /// preview for its base motion mode. An Empty state with no base motion refresh active also
        /// counts as ready, so an apply is not held back when no preview work is under way.
        /// </summary>
        private bool IsBasePreviewReadyForRecipeApply()
        {
            if (_backgroundPreviewJobManager.IsReady)
            {
                return true;
            }

            if (SceneDirectorBaseMotionModeHelper.HasCurrentFreshPreviewForMode(_story))
            {
                return true;
            }

            return _backgroundPreviewJobManager.Snapshot.State == SceneDirectorBackgroundPreviewState.Empty &&
                   !_baseMotionPreviewRefreshActive;
        }

        /// <summary>
        /// The state change is handled through the dispatcher at ContextIdle priority, so the UI
        /// update and any replay run on the UI thread after pending input and layout work. The
        /// catch covers only scheduling; exceptions inside the lambda are not caught here.
        /// </summary>
        private void OnBackgroundPreviewStateChanged(object sender, SceneDirectorBackgroundPreviewSnapshot snapshot)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdatePendingRecipeLookApplyUi();
                    if (snapshot.State == SceneDirectorBackgroundPreviewState.Ready)
                    {
                        TryRunPendingRecipeLookApply("Background preview ready.");
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[SD_RECIPE_PENDING_PREVIEW_STATE_HANDLER_FAIL] CardId={CardId}", _cardId);
            }
        }

        /// <summary>
        /// The slot is cleared before the replay, so a replay that throws is not retried. The
        /// stored key, strength, checkbox state and offer flag are written back into the UI,
        /// replacing any edits made since queuing, and the normal apply click handler is invoked
        /// with a fresh RoutedEventArgs.
        /// </summary>
        private void TryRunPendingRecipeLookApply(string reason)
        {
            if (_pendingRecipeLookApply == null || _resumingPendingRecipeLookApply)
            {
                return;
            }

            if (!IsBasePreviewReadyForRecipeApply())
            {
                return;
            }

            PendingRecipeLookApply pending = _pendingRecipeLookApply;
            _pendingRecipeLookApply = null;
            Log.Information(
                "[SD_RECIPE_PENDING_APPLY_RESUME] CardId={CardId} Recipe={Recipe} Reason={Reason} QueuedAgeMs={QueuedAgeMs:F0}",
                _cardId,
                pending.RecipeKey,
                reason ?? string.Empty,
                (DateTime.UtcNow - pending.QueuedUtc).TotalMilliseconds);

            _resumingPendingRecipeLookApply = true;
            try
            {
                SelectRecipeLookStyleKey(pending.RecipeKey);
                _selectedRecipeLookStrength = pending.Strength;
                if (RecipeLookFillEmptyOnlyCheckBox != null)
                {
                    RecipeLookFillEmptyOnlyCheckBox.IsChecked = pending.FillEmptySpotsOnly;
                }

                _recipeLookApplyStartedFromOffer = pending.StartedFromOffer;
                OnApplyRecipeLookClick(this, new System.Windows.RoutedEventArgs());
            }
            finally
            {
                _resumingPendingRecipeLookApply = false;
                _recipeLookApplyStartedFromOffer = false;
                UpdatePendingRecipeLookApplyUi();
            }
        }

        /// <summary>
        /// While a recipe is queued, the apply button shows a waiting label and is disabled, and
        /// the stage shows a preparing status. The else branch only re-enables the button; its
        /// label, the status text and the stage status are left as they were.
        /// </summary>
        private void UpdatePendingRecipeLookApplyUi()
        {
            if (RecipeLookApplyButton == null)
            {
                return;
            }

            if (_pendingRecipeLookApply != null)
            {
                RecipeLookApplyButton.Content = "Queued · waiting preview";
                RecipeLookApplyButton.IsEnabled = false;
                if (RecipeLookStatusText != null)
                {
                    RecipeLookStatusText.Text = "Recipe is queued and will apply automatically when the Scene Director preview is ready.";
                }
                StageControl?.SetBackgroundPreviewStatus(
                    "Recipe queued",
                    "Obvovo will apply the recipe look as soon as the base preview is ready.",
                    SceneDirectorStagePreviewStatusKind.Preparing);
            }
            else
            {
                RecipeLookApplyButton.IsEnabled = true;
            }
        }

        private void OnTogglePreviewQualityClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Fast switches to Quality; any other profile switches to Fast.
            SceneDirectorPreviewQualityProfileKind next = _selectedPreviewQualityProfile == SceneDirectorPreviewQualityProfileKind.Fast
                ? SceneDirectorPreviewQualityProfileKind.Quality
                : SceneDirectorPreviewQualityProfileKind.Fast;
            ApplyPreviewQualityProfile(next, "User toggled preview quality.");
        }

        /// <summary>
        /// The field is set first because the button, badge and probe helpers all read
        /// _selectedPreviewQualityProfile. The probe render is started without being awaited.
        /// </summary>
        private void ApplyPreviewQualityProfile(SceneDirectorPreviewQualityProfileKind kind, string reason)
        {
            _selectedPreviewQualityProfile = kind;
            _previewCoordinator.SetQualityProfile(kind, reason);
            UpdatePreviewQualityButton();
            UpdatePreviewQualityStageBadge("Profile changed.");
            RenderSelectedEventProbeAfterQualityChangeAsync(reason, showStatus: true);
        }

        private void UpdatePreviewQualityButton()
        {
            if (PreviewQualityButton == null)
            {
                return;
            }

            // The resolved profile is used here only for its UserLabel in the log entry.
            SceneDirectorPreviewQualityProfile profile = SceneDirectorPreviewQualityProfile.Resolve(_selectedPreviewQualityProfile);
            PreviewQualityButton.Content = _selectedPreviewQualityProfile == SceneDirectorPreviewQualityProfileKind.Quality
                ? "Preview: Quality"
                : "Preview: Fast";
            PreviewQualityButton.ToolTip = _selectedPreviewQualityProfile == SceneDirectorPreviewQualityProfileKind.Quality
                ? "Quality mode renders the selected event as a higher fidelity probe. It is slower but closer to final render."
                : "Fast mode keeps Scene Director responsive with lightweight proxy previews.";
            Log.Information(
                "[SD_PREVIEW_QUALITY_BUTTON_STATE] CardId={CardId} Profile={Profile}",
                _cardId,
                profile.UserLabel);
        }

        /// <summary>
        /// Every call shows a toast and rewrites the shell status as the profile label, " active. "
        /// and the reason.
        /// </summary>
        private void UpdatePreviewQualityStageBadge(string reason)
        {
            SceneDirectorPreviewQualityProfile profile = SceneDirectorPreviewQualityProfile.Resolve(_selectedPreviewQualityProfile);
            string text = _selectedPreviewQualityProfile == SceneDirectorPreviewQualityProfileKind.Quality
                ? "Quality preview enabled"
                : "Fast preview enabled";
            ShowPreviewQualityModeToast(text);
            UpdateShellStatus(profile.UserLabel + " active. " + reason);
        }

        private void ShowPreviewQualityModeToast(string message)
        {
            try
            {
                if (PreviewQualityModeToastHost == null || PreviewQualityModeToast == null)
                {
                    return;
                }

                // Each show is tagged with its own number for the delayed hide, e.g. two quick
                // shows pass 1 and then 2 to separate hide calls. The hide is started without
                // being awaited.
                int version = ++_previewQualityModeToastVersion;
                PreviewQualityModeToast.Text = message;
                PreviewQualityModeToastHost.Visibility = System.Windows.Visibility.Visible;
                HidePreviewQualityModeToastAfterDelayAsync(version);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[SD_PREVIEW_QUALITY_TOAST_SHOW_FAIL] CardId={CardId}", _cardId);
            }
        }
    }
}
