/*
 * Routes change notifications from the stage, scrub rail, inspector, status panels and event list
 * into refresh passes of differing scope, and owns the window-wide keyboard shortcuts. Each
 * Handle*Changed callback asks the mutation checks in a fixed order: timeline, then playhead, then
 * selection. The first one that answers true picks the refresh, and a plain stage redraw is the
 * fallback. Shortcuts act on shared state through the session controller, command coordinator and
 * event operations service, then re-sync the preview coordinator and redraw. The onboarding
 * overlay is rebuilt from diagnostics and validation whenever F1 flips the dismissed flag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.DirectorPolish;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.App.ObdemexCanvas.Views.SceneDirector.LookAudition;
using MessageBox = System.Windows.MessageBox;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorWindow
{
    // ============================================================
    // Phase callback methods
    // ============================================================

    private void RefreshAfterPlayhead(string reason, string? shellMessage = null)
    {
        // The stopwatch wraps every refresh step, so the telemetry figure is the cost of the whole
        // pass, not of any one control.
        var sw = Stopwatch.StartNew();
        // The preview coordinator is synced before any control redraws, so the stage and scrub
        // rail redraw after the coordinator has seen the new playhead.
        _previewCoordinator.SyncPlayheadState(reason);
        StageControl.RefreshForPlayheadChange(true);
        ScrubRailControl.RefreshScrub();
        RefreshLookAuditionSelectionState();
        RefreshDirectorStatusPanels();
        // The snapshot is taken only after all views and panels have refreshed, so it reflects the
        // finished state of this pass.
        CaptureInteractiveSnapshot();
        UpdateShellStatus(shellMessage);
        // The category passed here is "Playhead"; combined with the reason it forms the telemetry
        // key.
        TryLogRefreshTelemetry("Playhead", reason, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// This is a lighter pass than RefreshAfterPlayhead: it does not sync the preview coordinator
    /// or the scrub rail. It redraws only the stage plus the selection and status panels.
    /// </summary>
    private void RefreshStageSurfaceOnly(string reason, string? shellMessage = null)
    {
        var sw = Stopwatch.StartNew();
        StageControl.RefreshStage();
        RefreshLookAuditionSelectionState();
        RefreshDirectorStatusPanels();
        CaptureInteractiveSnapshot();
        UpdateShellStatus(shellMessage);
        TryLogRefreshTelemetry("StageOnly", reason, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Both panels are null-conditional, so this is a no-op for whichever panel is not present.
    /// </summary>
    private void RefreshInspectorPanels()
    {
        CreatePanelControl?.RefreshInspector();
        InspectorControl?.RefreshInspector();
    }

    /// <summary>
    /// Logging is rate-limited. An entry is written when a pass takes 80 ms or more, or when
    /// RefreshTelemetryInterval has passed since the last written entry. For example, with a 30 ms
    /// pass shortly after a log, nothing is written; a 120 ms pass is always written.
    /// </summary>
    private void TryLogRefreshTelemetry(string category, string reason, long durationMs)
    {
        var key = category + ":" + reason;
        var utcNow = DateTime.UtcNow;
        // The interval is measured from the last logged entry, not the last refresh. Each slow
        // pass therefore also restarts the interval clock.
        var shouldLog =
            durationMs >= 80 ||
            utcNow - _lastRefreshTelemetryUtc >= RefreshTelemetryInterval;

        if (!shouldLog)
            return;

        // Both fields are updated only when an entry is written; suppressed passes leave them
        // untouched.
        _lastRefreshTelemetryKey = key;
        _lastRefreshTelemetryUtc = utcNow;

        Log.Verbose(
            "[SCENE_DIRECTOR_REFRESH] CardId={CardId} Category={Category} Reason={Reason} DurationMs={DurationMs}",
            _cardId,
            category,
            reason,
            durationMs);
    }

    // ------------------------------------------------------------
    // StageControl callbacks
    // ------------------------------------------------------------

    private void HandleStageStateChanged()
    {
        // Audio preview follows stage playback on every stage change. The immediate path is forced
        // only while the session is in the Playing state.
        SyncTimelineAudioPreviewWithStagePlayback(
            forceImmediate: _sessionController.SessionState.PlaybackState == SceneDirectorPlaybackState.Playing);

        // The checks run in this order, and the first match returns, so a change that counts as
        // both a timeline and a playhead mutation gets only the mutation refresh.
        if (HasTimelineMutation())
        {
            RefreshAfterMutation("Stage mutation");
            return;
        }

        if (HasPlayheadMutation())
        {
            RefreshAfterPlayhead("Stage playhead");
            return;
        }

        if (HasSelectionMutation())
        {
            RefreshAfterSelection("Stage selection");
            return;
        }

        // Reached only when no timeline, playhead or selection change is reported.
        RefreshStageSurfaceOnly("Stage visual update");
    }

    // ------------------------------------------------------------
    // ScrubRailControl callbacks
    // ------------------------------------------------------------

    private void HandleScrubStateChanged()
    {
        // Same ladder as the stage callback but without the audio preview sync, since the scrub
        // rail handles its own audio preview.
        if (HasTimelineMutation())
        {
            RefreshAfterMutation("Scrub mutation");
            return;
        }

        if (HasPlayheadMutation())
        {
            RefreshAfterPlayhead("Scrub playhead");
            return;
        }

        if (HasSelectionMutation())
        {
            RefreshAfterSelection("Scrub selection");
            return;
        }

        // This fallback covers scrub changes that altered neither timeline, playhead nor
        // selection.
        RefreshStageSurfaceOnly("Scrub visual update");
    }
    // ------------------------------------------------------------
    // InspectorControl callbacks
    // ------------------------------------------------------------

    private void HandleInspectorStatusChanged(string message)
    {
        // Inspector changes skip the playhead check entirely. The inspector's message is passed
        // through as the shell status for each refresh path.
        if (HasTimelineMutation())
        {
            RefreshAfterMutation("Inspector mutation", message);
            return;
        }

        if (HasSelectionMutation())
        {
            RefreshAfterSelection("Inspector selection", message);
            return;
        }

        // When nothing was mutated, only the status line changes and no view is refreshed.
        UpdateShellStatus(message);
    }


    private void OnDirectorStatusScriptBeatSelected(
        object? sender,
        SceneDirectorScriptBeatZone zone)
    {
        // The playhead lands slightly inside the beat, never past it: the offset is 0.12 s, or a
        // quarter of the zone when that is smaller. For example, a zone at 4.0 s lasting 0.2 s
        // gives min(0.12, 0.05) and lands at 4.05 s; a 2 s zone lands at 4.12 s.
        var startSeconds = zone.StartSeconds + Math.Min(0.12, zone.DurationSeconds * 0.25);
        // The value returned by the controller is the clamped one, so the status message shows
        // where the playhead actually ended up.
        var clampedSeconds = _sessionController.SetPlayheadSeconds(startSeconds);

        RefreshAfterPlayhead(
            "Script beat jump",
            $"Jumped to {zone.RoleLabel} at {clampedSeconds:0.00}s.");
    }

    private void OnDirectorStatusTransitionBoundarySelected(
        object? sender,
        SceneDirectorTransitionBrainSlot slot)
    {
        // The playhead goes 40 ms before the boundary so the outgoing side is on screen. It is
        // floored at zero, so a boundary at 0.02 s gives 0.0 s.
        var seconds = Math.Max(
            0.0,
            slot.BoundaryTimeSeconds - 0.040);

        // The clamped return value is not used here; the message names the boundary label instead
        // of a time.
        _sessionController.SetPlayheadSeconds(
            seconds);

        RefreshAfterPlayhead(
            "Transition boundary jump",
            $"Jumped to {slot.BoundaryLabel}. Suggested: {slot.RecommendationLabel}, {slot.DirectionHint}, {slot.DurationLabel}.");
    }

    /// <summary>
    /// Cycles the selection through the active timeline's targets in a stable spatial order. The
    /// result is false, with nothing changed, when there is no timeline or it has no targets.
    /// </summary>
    private bool TrySelectSiblingTargetShortcut(int direction)
    {
        var timeline = _sessionController.ActiveTimeline;
        if (timeline == null || timeline.Targets.Count == 0)
            return false;

        // Targets are sorted by ascending YNorm, then XNorm, with creation time as the final
        // tie-breaker. This keeps the order deterministic when targets share a position.
        var orderedTargets = timeline.Targets
            .OrderBy(x => x.YNorm)
            .ThenBy(x => x.XNorm)
            .ThenBy(x => x.CreatedAtUtc)
            .ToList();

        var currentId = ResolveShortcutTargetId();
        // An id that is not in the ordered list gets FindIndex -1 and is treated the same as
        // having no current target.
        var currentIndex = currentId.HasValue
            ? orderedTargets.FindIndex(x => x.TargetId == currentId.Value)
            : -1;

        // With no current target, forward starts at the first target and backward at the last.
        // Otherwise the index wraps around, and Count is added before the modulo so that a step
        // back from 0 stays non-negative. For example, with 3 targets, index 0 and direction -1
        // gives (0 - 1 + 3) % 3 = 2.
        var nextIndex = currentIndex < 0
            ? (direction >= 0 ? 0 : orderedTargets.Count - 1)
            : (currentIndex + direction + orderedTargets.Count) % orderedTargets.Count;

        var target = orderedTargets[nextIndex];
        _selectionService.SelectTarget(_sessionController.SessionState.Selection, target.TargetId);
        _sessionController.TouchSession(false);

        RefreshAfterSelection(
            "Shortcut target navigation",
            $"Selected target: {BuildShortcutTargetName(target)}.");

        return true;
    }

    /// <summary>
    /// The current target comes from the selected target first. Failing that, it comes from the
    /// target bound to the selected local effect or behavior event.
    /// </summary>
    private Guid? ResolveShortcutTargetId()
    {
        var selection = _sessionController.SessionState.Selection;
        if (selection.SelectedTargetId.HasValue)
            return selection.SelectedTargetId.Value;

        // Event types other than local effect and behavior, an unbound event, or an event the
        // controller cannot find all yield null. Tab navigation then starts from an end of the
        // list.
        if (selection.SelectedEventId.HasValue)
        {
            var evt = _sessionController.FindVisibleEvent(selection.SelectedEventId.Value);
            return evt switch
            {
                SceneDirectorLocalEffectEvent localEffectEvent => localEffectEvent.TargetBinding?.TargetId,
                SceneDirectorBehaviorEvent behaviorEvent => behaviorEvent.TargetBinding?.TargetId,
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// A blank or whitespace label falls back to the target kind's enum name; a non-blank label is
    /// shown trimmed.
    /// </summary>
    private static string BuildShortcutTargetName(SceneDirectorTargetBinding target)
        => String.IsNullOrWhiteSpace(target.Label) ? target.Kind.ToString() : target.Label.Trim();

    /// <summary>
    /// Runs on the tunnelling PreviewKeyDown, so it sees keys before the focused child control. A
    /// branch sets e.Handled only when it claims the key, and any exception is logged as a warning
    /// and swallowed so a failing shortcut cannot crash the window.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // Keys already handled, or typed into a text-entry control, pass through untouched.
            // Only Ctrl+S is exempted from the text-entry rule.
            if (e.Handled || ShouldBypassGlobalShortcutHandling(e))
                return;

            if (e.Key == Key.F1)
            {
                e.Handled = true;
                _onboardingDismissed = !_onboardingDismissed;
                RefreshOnboardingOverlay();
                UpdateShellStatus(_onboardingDismissed
                    ? "Guide hidden. Press F1 to reopen it."
                    : "Guide reopened. Use it as a quick reminder while shaping the shot.");
                return;
            }

            // Delete claims the key only when something was actually deleted. Otherwise the key
            // stays unhandled and can reach other controls.
            if (e.Key == Key.Delete)
            {
                if (_commandCoordinator.DeleteSelection())
                {
                    _previewCoordinator.SyncInteractiveState("Delete selection");
                    e.Handled = true;
                    RefreshInteractiveViews();
                    UpdateShellStatus("Selection deleted.");
                }
                return;
            }

            // The modifiers must match exactly: no modifier or Shift only. Ctrl+Tab and Alt+Tab
            // are therefore not captured.
            var isPlainTabShortcut = e.Key == Key.Tab && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift;
            if (isPlainTabShortcut)
            {
                e.Handled = true;
                var direction = Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1;
                if (!TrySelectSiblingTargetShortcut(direction))
                    UpdateShellStatus("Add a target first, then Tab can jump between them.");
                return;
            }

            // Each Esc press peels off only the topmost open layer, in this order: motion flyout,
            // recipe offer, recipe panel, strength flyout, audition rack flyouts, active or busy
            // preview, then selection. Only when none of these apply does Esc close the window.
            if (e.Key == Key.Escape)
            {
                if (BaseMotionFlyout?.IsOpen == true)
                {
                    BaseMotionFlyout.IsOpen = false;
                    e.Handled = true;
                    UpdateShellStatus("Motion menu closed.");
                    return;
                }

                if (RecipeLookOpenOffer?.Visibility == Visibility.Visible)
                {
                    HideCreatorRecipeLookOffer(true);
                    e.Handled = true;
                    UpdateShellStatus("Recipe look prompt closed.");
                    return;
                }

                if (IsCreatorRecipeLookPanelOpen())
                {
                    SetCreatorRecipeLookPanelVisible(false);
                    e.Handled = true;
                    UpdateShellStatus("Recipe look menu closed.");
                    return;
                }

                if (RecipeLookStrengthFlyout?.IsOpen == true)
                {
                    RecipeLookStrengthFlyout.IsOpen = false;
                    e.Handled = true;
                    UpdateShellStatus("Recipe strength menu closed.");
                    return;
                }

                if (LookAuditionRackControl?.CloseOpenFlyouts() == true)
                {
                    e.Handled = true;
                    UpdateShellStatus("Preview source menu closed.");
                    return;
                }

                // A preview that is still busy is cleared too. Both hover-audition ids are reset
                // first, so a lingering hover cannot restart the audition.
                if (_sessionController.SessionState.Preview.HasVisiblePreview ||
                    _sessionController.SessionState.Preview.IsBusy)
                {
                    _hoverAuditionToyId = null;
                    _hoverAuditionTargetId = null;
                    _previewCoordinator.StopAudition("Preview cleared by Esc.");
                    RefreshPreviewSurface();
                    UpdateShellStatus(null);
                    e.Handled = true;
                    return;
                }

                // ClearSelection returning false means there was nothing to clear, and control
                // falls through to closing the window.
                if (StageControl.ClearSelection())
                {
                    e.Handled = true;
                    _previewCoordinator.SyncSelectionState("Selection cleared by Esc");
                    RefreshInteractiveViews();
                    UpdateShellStatus("Selection cleared.");
                    return;
                }

                // Esc is the close shortcut only as the last resort, once every overlay, preview
                // and selection is already gone.
                e.Handled = true;
                RequestWindowClose(BuildPassiveCloseDialogResult());
                return;
            }

            // Each arrow press moves the playhead by a fixed 0.10 s and runs the full playhead
            // refresh.
            if (e.Key == Key.Left)
            {
                e.Handled = true;
                _sessionController.NudgePlayhead(-0.10);
                RefreshAfterPlayhead("Shortcut nudge left", "Playhead nudged left by 0.10s.");
                return;
            }

            if (e.Key == Key.Right)
            {
                e.Handled = true;
                _sessionController.NudgePlayhead(0.10);
                RefreshAfterPlayhead("Shortcut nudge right", "Playhead nudged right by 0.10s.");
                return;
            }

            // Space is always claimed, even when nothing can play. Audio is resynced immediately
            // only when the stage reports that the toggle succeeded.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                if (StageControl.TogglePlayback())
                {
                    SyncTimelineAudioPreviewWithStagePlayback(forceImmediate: true);
                    ScrubRailControl.RefreshScrub();
                    UpdateShellStatus("Playback toggled.");
                }
                else
                    UpdateShellStatus("No playable preview is loaded yet.");
                return;
            }

            // Q and W act only with no modifiers and a selected audio event; otherwise they fall
            // through and stay unhandled. On a successful trim, the timeline audio preview is
            // stopped before redrawing.
            if (Keyboard.Modifiers == ModifierKeys.None &&
                HasSelectedAudioEvent() &&
                e.Key == Key.Q)
            {
                e.Handled = true;
                var trimmed = _eventOperationsService?.TrimSelectedAudioLeftToPlayhead() == true;
                if (trimmed)
                {
                    ScrubRailControl.StopTimelineAudioPreview();
                    RefreshInteractiveViews();
                }
                UpdateShellStatus(trimmed ? "Sound trimmed from the left." : "Move the playhead inside the selected sound first.");
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None &&
                HasSelectedAudioEvent() &&
                e.Key == Key.W)
            {
                e.Handled = true;
                var trimmed = _eventOperationsService?.TrimSelectedAudioRightToPlayhead() == true;
                if (trimmed)
                {
                    ScrubRailControl.StopTimelineAudioPreview();
                    RefreshInteractiveViews();
                }
                UpdateShellStatus(trimmed ? "Sound trimmed from the right." : "Move the playhead inside the selected sound first.");
                return;
            }

            // Unmodified C, T, H, O, B and S are checked before the Control block. Their Ctrl
            // variants (Ctrl+C, Ctrl+S) are kept apart by the exact ModifierKeys.None test.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.C)
            {
                e.Handled = true;
                var enabled = _sessionController.ToggleCompareMode();
                RefreshInteractiveViews();
                UpdateShellStatus(enabled ? "Compare mode enabled." : "Compare mode disabled.");
                return;
            }

            // Time paint state lives on the session and is only drawn by the scrub rail, so only
            // that control is refreshed.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.T)
            {
                e.Handled = true;
                _sessionController.SessionState.IsTimePaintArmed = !_sessionController.SessionState.IsTimePaintArmed;
                ScrubRailControl.RefreshScrub();
                UpdateShellStatus(_sessionController.SessionState.IsTimePaintArmed ? "Time paint armed." : "Time paint disarmed.");
                return;
            }

            // Helper-target visibility changes only what the stage draws, so the scrub rail is not
            // refreshed here. Overlay mode on O refreshes both controls.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.H)
            {
                e.Handled = true;
                var visible = _sessionController.ToggleDetectionSuggestionVisibility();
                StageControl.RefreshStage();
                UpdateShellStatus(visible
                    ? "Helper targets visible."
                    : "Helper targets hidden.");
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.O)
            {
                e.Handled = true;
                _sessionController.CycleOverlayVisibilityMode();
                StageControl.RefreshStage();
                ScrubRailControl.RefreshScrub();
                UpdateShellStatus($"Overlay visibility set to {_sessionController.GetOverlayVisibilitySummary()}.");
                return;
            }

            // B and S redraw the interactive views even when the service reports no change or the
            // service is null.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.B)
            {
                e.Handled = true;
                var changed = _eventOperationsService?.ToggleBypassSelectedEvent() == true;
                RefreshInteractiveViews();
                UpdateShellStatus(changed ? "Selected event bypass state updated." : "Select a committed event first.");
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.S)
            {
                e.Handled = true;
                var changed = _eventOperationsService?.ToggleSoloSelectedEvent() == true;
                RefreshInteractiveViews();
                UpdateShellStatus(changed ? "Solo state updated." : "Select an event first.");
                return;
            }

            // HasFlag means extra modifiers do not block these: Ctrl+Shift+Z still undoes.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.Z)
                {
                    e.Handled = true;
                    if (_commandCoordinator.Undo())
                    {
                        _previewCoordinator.SyncInteractiveState("Undo");
                        RefreshInteractiveViews();
                        UpdateShellStatus("Undo completed.");
                    }
                    else
                        UpdateShellStatus("Nothing to undo.");
                    return;
                }

                if (e.Key == Key.Y)
                {
                    e.Handled = true;
                    if (_commandCoordinator.Redo())
                    {
                        _previewCoordinator.SyncInteractiveState("Redo");
                        RefreshInteractiveViews();
                        UpdateShellStatus("Redo completed.");
                    }
                    else
                        UpdateShellStatus("Nothing to redo.");
                    return;
                }

                if (e.Key == Key.C)
                {
                    e.Handled = true;
                    var copied = _eventOperationsService?.CopySelectedEventToClipboard() == true;
                    UpdateShellStatus(copied ? "Toy copied. Move the playhead and press Ctrl+V to paste." : "Select a toy or recipe stack first.");
                    return;
                }

                // The paste location is taken from the stage before pasting. A null stage or
                // service makes the paste count as failed.
                if (e.Key == Key.V)
                {
                    e.Handled = true;
                    var pasteLocation = StageControl?.TryBuildCurrentPasteLocation();
                    var pasted = _eventOperationsService?.PasteClipboard(pasteLocation) == true;
                    if (pasted)
                    {
                        _previewCoordinator.SyncInteractiveState("Paste Scene Director toy");
                        RefreshInteractiveViews();
                    }
                    // The message depends on where the paste went: mouse position when the
                    // location reports being over the stage, otherwise the playhead.
                    UpdateShellStatus(pasted
                        ? pasteLocation?.IsOverStage == true
                            ? "Toy pasted at mouse position."
                            : "Toy pasted at playhead."
                        : "Copy a toy first with Ctrl+C.");
                    return;
                }

                if (e.Key == Key.D)
                {
                    e.Handled = true;
                    var cloned = _eventOperationsService?.DuplicateSelectedEvent() == true;
                    RefreshInteractiveViews();
                    UpdateShellStatus(cloned ? "Selected event duplicated." : "Select an event first.");
                    return;
                }

                if (e.Key == Key.L)
                {
                    e.Handled = true;
                    OpenLegacyTimingEditorAndClose();
                    return;
                }

                if (e.Key == Key.K)
                {
                    e.Handled = true;
                    var cut = _eventOperationsService?.SplitSelectedTimelineMediaAtPlayhead() == true;
                    if (cut)
                    {
                        ScrubRailControl.StopTimelineAudioPreview();
                        RefreshInteractiveViews();
                    }
                    UpdateShellStatus(cut ? "Clip cut at playhead." : "Select a video or sound clip and place the playhead inside it first.");
                    return;
                }

                // Ctrl+S sets no status itself; SaveSceneDirectorState reports the outcome.
                if (e.Key == Key.S)
                {
                    e.Handled = true;
                    SaveSceneDirectorState();
                }
            }
        }
        catch (Exception ex)
        {
            // Warning level, because the shortcut failure is treated as non-blocking.
            Log.Warning(ex, "[SCENE_DIRECTOR_SHORTCUT_FAIL] CardId={CardId} Non-blocking.", _cardId);
        }
    }

    /// <summary>
    /// True only when the selected event id resolves to a visible event of the audio type.
    /// </summary>
    private bool HasSelectedAudioEvent()
    {
        var selectedEventId = _sessionController.SessionState.Selection.SelectedEventId;
        return selectedEventId.HasValue &&
               _sessionController.FindVisibleEvent(selectedEventId.Value) is SceneDirectorAudioEvent;
    }

    /// <summary>
    /// Returns true while keyboard focus is in a text box, password box, rich text box or editable
    /// combo box, so typed letters are not taken as shortcuts.
    /// </summary>
    private static bool ShouldBypassGlobalShortcutHandling(KeyEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.S)
            return false;

        // Ctrl+S is excluded above, so saving still works while a text field has focus.
        return Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
               Keyboard.FocusedElement is System.Windows.Controls.PasswordBox ||
               Keyboard.FocusedElement is System.Windows.Controls.RichTextBox ||
               (Keyboard.FocusedElement is System.Windows.Controls.ComboBox comboBox && comboBox.IsEditable);
    }

    /// <summary>
    /// The save result's message always becomes the shell status. A warning dialog appears on a
    /// failed result or an exception; an exception is logged and shown in a dialog but does not
    /// update the status line.
    /// </summary>
    private void SaveSceneDirectorState()
    {
        try
        {
            var result = _saveService.Save(_story, _sessionController);
            UpdateShellStatus(result.Message);
            // A successful save only updates the status line; the dialog is reserved for results
            // where Ok is false.
            if (!result.Ok)
                MessageBox.Show(this, result.Message, "Scene Director", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[SCENE_DIRECTOR_SAVE_FAIL] CardId={CardId}", _cardId);
            MessageBox.Show(this,
                "Scene Director could not save the current state. Check logs for SCENE_DIRECTOR_SAVE_FAIL.",
                "Scene Director",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns null when no target is selected, when there is no active timeline, or when the
    /// timeline cannot find the id.
    /// </summary>
    private SceneDirectorTargetBinding? GetSelectedTargetForAudition()
    {
        var selectedTargetId = _sessionController.SessionState.Selection.SelectedTargetId;
        if (!selectedTargetId.HasValue)
            return null;

        return _sessionController.ActiveTimeline?.FindTarget(selectedTargetId.Value);
    }
    /// <summary>
    /// The selection service is updated before the views refresh, so the redraw shows the newly
    /// chosen event.
    /// </summary>
    private void OnEventListEventChosen(object sender, Guid eventId)
    {
        _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
        RefreshInteractiveViews();
        UpdateShellStatus("Selected event from the event list.");
    }

    private void OnEventListStatusChanged(object sender, string message)
    {
        RefreshInteractiveViews();
        UpdateShellStatus(message);
    }

    /// <summary>
    /// The overlay content is rebuilt on every call, even when it will be hidden. Visibility is
    /// passed as a flag, the inverse of _onboardingDismissed.
    /// </summary>
    private void RefreshOnboardingOverlay()
    {
        if (OnboardingOverlayControl == null)
            return;

        // Diagnostics feed both the summary hint and the quick-start steps; validation only
        // chooses which of the two footers is shown.
        var diagnostics = _diagnosticsService.Build(_sessionController);
        var validation = _eventValidationService.Build(_sessionController.ActiveTimeline);
        var summary = _hintService.BuildOnboarding(diagnostics);
        var quickStart = BuildOnboardingQuickStart(diagnostics);
        var shortcutGuide = BuildOnboardingShortcutGuide();
        var footer = validation.IsValid
            ? "Tipps sind bereit. Drücke F1, wenn du diese Hilfe wieder öffnen willst."
            : "Ein paar Dinge fehlen noch. Du kannst trotzdem weiter platzieren und testen.";
        var title = "Scene Director Hilfe";
        // F1 toggles _onboardingDismissed and then calls this method, so the same flag drives both
        // hiding and reopening.
        var show = !_onboardingDismissed;
        OnboardingOverlayControl.UpdateState(show, title, summary, quickStart, shortcutGuide, footer);
    }

    /// <summary>
    /// This sets the dismissed flag and collapses the control directly, without going through
    /// UpdateState. A later F1 press flips the flag back.
    /// </summary>
    private void OnOnboardingOverlayDismissRequested(object sender, EventArgs e)
    {
        _onboardingDismissed = true;
        if (OnboardingOverlayControl != null)
            OnboardingOverlayControl.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Picks one of four step lists from the current state: no preview surface, nothing selected, a
    /// target without an event, or an event selection. The first matching case wins.
    /// </summary>
    private string BuildOnboardingQuickStart(SceneDirectorDiagnosticsSummary diagnostics)
    {
        if (!diagnostics.HasPreviewSurface)
            return "1. Load a preview surface. 2. Place a target. 3. Apply a toy or transition. 4. Save when the shot feels right.";

        var selection = _sessionController.SessionState.Selection;
        // The preview surface check comes first, so the selection state is consulted only once a
        // surface exists.
        if (!selection.HasTargetSelection && !selection.HasEventSelection)
            return "1. Pick a shot area. 2. Apply a toy or transition. 3. Refine the stack. 4. Save when the scene feels right.";

        if (selection.HasTargetSelection && !selection.HasEventSelection)
            return "1. Apply a toy or transition. 2. Check the stack. 3. Compare if needed. 4. Save once the shot reads cleanly.";

        // Reached for any event selection, whether or not a target is also selected.
        return "1. Refine the active event. 2. Reorder or compare if needed. 3. Save when the scene feels stable.";
    }

    /// <summary>
    /// The text is fixed and has to be kept in step with OnWindowPreviewKeyDown by hand. Keys such
    /// as Tab, Delete, Q, W, B, S and Esc are handled there but not listed here.
    /// </summary>
    private static string BuildOnboardingShortcutGuide()
    {
        return "Space play/pause \u00b7 Ctrl+S save \u00b7 Ctrl+Z / Ctrl+Y undo/redo \u00b7 C compare \u00b7 T time paint \u00b7 H helper targets \u00b7 O overlay mode \u00b7 F1 help";
    }
}
