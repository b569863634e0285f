/*
 * Part of the Scene Director window that covers three jobs: refreshing the base motion preview in
 * the background and swapping it onto the live stage, running the close flow with a prompt about
 * unapplied changes, and offering, applying, resetting and undoing a creator recipe look. Preview
 * refreshes are tied to the shared counter _baseMotionPreviewRefreshVersion, read with
 * Interlocked, so only the newest selection may change the story's preview fields or the stage.
 * Begin, Complete and End keep the status pill, the stage status, the button look and the shell
 * status in step through _baseMotionPreviewRefreshActive. On close, _preparedDialogResult and
 * _allowImmediateClose let OnClosing cancel the first close, run the prompt, and then let
 * CompleteClose finish it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorWindow
    {
        /// <summary>
        /// Renders a base preview for the given mode, then drops the result unless it is still the
        /// newest request. The checks are the token, the version and the story's current mode, in
        /// that order. Only then does it hand off to ActivateBaseMotionPreviewAsync with fromCache
        /// false. Completion UI is shown only when the swap returns true.
        /// </summary>
        private async Task RefreshBaseMotionPreviewInBackgroundAsync(
            SceneDirectorBaseMotionMode mode,
            string inputFingerprint,
            long version,
            CancellationToken token)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured WPF dispatcher context. Everything
                // after this await touches _story, logging state and UI controls.
                string previewPath = await AppRenderEngineConnector.Instance.RenderSceneDirectorBasePreviewAsync(
                    _card,
                    _narrationAudioPath,
                    mode,
                    token).ConfigureAwait(true);

                // Stale-result guard. For example, if this run started as version 3 and a newer
                // selection has moved the counter to 4, the rendered file is ignored.
                // Interlocked.Read gives an atomic 64-bit read.
                if (token.IsCancellationRequested || version != Interlocked.Read(ref _baseMotionPreviewRefreshVersion))
                {
                    Log.Information(
                        "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_REFRESH_IGNORED] CardId={CardId} Mode={Mode} Version={Version} Reason=NewerSelectionWon",
                        _cardId,
                        mode,
                        version);
                    return;
                }

                // The version can still match while the story's mode has changed, so the stored
                // mode is normalized before comparing. The raw stored value is what gets logged.
                SceneDirectorBaseMotionMode currentMode = SceneDirectorBaseMotionModeHelper.Normalize(_story.SceneDirectorBaseMotionMode);
                if (currentMode != mode)
                {
                    Log.Information(
                        "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_REFRESH_IGNORED] CardId={CardId} Mode={Mode} Current={Current} Reason=ModeChangedDuringRefresh",
                        _cardId,
                        mode,
                        _story.SceneDirectorBaseMotionMode);
                    return;
                }

                // The timing map is derived from the preview path and can be null; that case is
                // logged as "<null>".
                string timingMap = SceneDirectorBasePreviewTimingMapService.ResolveTimingMapPath(previewPath);
                bool swapped = await ActivateBaseMotionPreviewAsync(previewPath, timingMap, mode, inputFingerprint, false, version).ConfigureAwait(true);
                // False covers a missing preview file, a newer version seen during the swap, or an
                // unconfirmed reload. The unconfirmed case has already switched the UI to the
                // failed state.
                if (!swapped)
                {
                    return;
                }

                // The fresh-render completion texts are used because this path never comes from
                // the cache.
                CompleteBaseMotionPreviewRefreshUi(mode, false);
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_READY] CardId={CardId} Mode={Mode} Version={Version} Preview={Preview} TimingMap={TimingMap}",
                    _cardId,
                    mode,
                    version,
                    previewPath,
                    timingMap ?? "<null>");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the expected result of a newer selection cancelling this token.
                // It is only logged, and the UI is left for the newer run to update.
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_REFRESH_CANCELED] CardId={CardId} Mode={Mode} Version={Version} Reason=LatestSelectionWins",
                    _cardId,
                    mode,
                    version);
            }
            catch (Exception ex)
            {
                // Any other failure leaves the current stage preview in place and moves the
                // refresh UI to the failed state, with a message saying the mode stays saved for
                // render.
                Log.Warning(
                    ex,
                    "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_REFRESH_FAIL] CardId={CardId} Mode={Mode} Version={Version} Action=KeepCurrentPreviewLive",
                    _cardId,
                    mode,
                    version);
                EndBaseMotionPreviewRefreshUi("Could not update the motion preview. Your " + SceneDirectorBaseMotionModeHelper.GetLabel(mode) + " setting is still saved for render.");
            }
        }

        // Makes the returned preview the live Scene Director stage surface.
        private async Task<bool> ActivateBaseMotionPreviewAsync(
            string previewPath,
            string? timingMapPath,
            SceneDirectorBaseMotionMode mode,
            string inputFingerprint,
            bool fromCache,
            long version)
        {
            // A missing or blank preview file returns false before the story or stage is touched.
            // The caller then skips the completion UI.
            if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath))
            {
                return false;
            }

            // First version check, made before any story field is written, so a superseded result
            // never replaces the preview fields.
            if (version != Interlocked.Read(ref _baseMotionPreviewRefreshVersion))
            {
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_VISIBLE_PREVIEW_SWAP_IGNORED] CardId={CardId} Mode={Mode} Version={Version} Reason=NewerSelectionWonBeforeStageSwap",
                    _cardId,
                    mode,
                    version);
                return false;
            }

            // Falls back to deriving the timing map when the caller passed none or the file is
            // missing; the result can still be null.
            if (string.IsNullOrWhiteSpace(timingMapPath) || !File.Exists(timingMapPath))
            {
                timingMapPath = SceneDirectorBasePreviewTimingMapService.ResolveTimingMapPath(previewPath);
            }

            // The story's preview fields are written before SceneDirectorMediaResolver.Resolve is
            // called with _story below. Fresh is true only when a timing map exists on disk. For
            // example, a preview file with no timing map gives Fresh false and is not remembered
            // in the cache.
            _story.SceneDirectorBasePreviewPath = previewPath;
            _story.SceneDirectorBasePreviewTimingMapPath = timingMapPath;
            _story.SceneDirectorBasePreviewFresh = !string.IsNullOrWhiteSpace(timingMapPath) && File.Exists(timingMapPath);
            _story.SceneDirectorBasePreviewInputFingerprint = inputFingerprint;
            // The fingerprint combines the mode, the input fingerprint and both paths, so a change
            // to any of them gives a different value.
            _story.SceneDirectorBasePreviewFingerprint = SceneDirectorBaseMotionModeHelper.BuildPreviewFingerprint(mode, inputFingerprint, previewPath, timingMapPath);
            // The summary records the mode label and whether this swap was a cache Hit or a Fresh
            // render.
            _story.SceneDirectorBasePreviewTimingSummary =
                $"HookMotionOnly; BaseMotionMode={SceneDirectorBaseMotionModeHelper.GetLabel(mode)}; PreviewCache={(fromCache ? "Hit" : "Fresh")}; HookEffects=Stripped; HookTransitions=Stripped; VisualOwner=SceneDirector";

            // Only previews with a timing map on disk are stored through RememberCachedPreview.
            if (_story.SceneDirectorBasePreviewFresh)
            {
                SceneDirectorBaseMotionModeHelper.RememberCachedPreview(
                    _story,
                    mode,
                    inputFingerprint,
                    previewPath,
                    timingMapPath,
                    _story.SceneDirectorBasePreviewTimingSummary);
            }

            _resolvedMediaSource = SceneDirectorMediaResolver.Resolve(_card, _story);

            Log.Information(
                "[SCENE_DIRECTOR_BASE_MOTION_VISIBLE_PREVIEW_SWAP_REQUESTED] CardId={CardId} Mode={Mode} FromCache={FromCache} Version={Version} Preview={Preview} TimingMap={TimingMap} ResolvedMedia={Media}",
                _cardId,
                mode,
                fromCache,
                version,
                previewPath,
                timingMapPath ?? "<null>",
                _resolvedMediaSource?.Path ?? "<none>");

            // The active token is read before the coordinator preview is cancelled. Both layer
            // resets, before and after the reload, then use the same token.
            string activeBaseMotionToken = _previewCoordinator.GetActiveBaseMotionPreviewTokenForStage();
            string modeLabel = SceneDirectorBaseMotionModeHelper.GetLabel(mode);
            // Swap order: cancel the coordinator's preview, reset the base motion layer, reload
            // the media source, then reset the layer again with a reason that reflects whether the
            // reload was confirmed.
            _previewCoordinator.CancelPreviewForBaseMotionSwap("Base motion preview swap to " + modeLabel);
            StageControl.ForceBaseMotionLayerResetForMotionSwap(
                activeBaseMotionToken,
                modeLabel,
                fromCache ? "Cached motion preview selected" : "Fresh motion preview ready");

            // confirmed carries the stage's report on whether the new media opened. The await
            // resumes on the UI context.
            bool confirmed = await StageControl.ReloadMediaSourceForMotionSwapAsync(
                _resolvedMediaSource,
                modeLabel,
                fromCache ? "Cached motion preview selected" : "Fresh motion preview ready").ConfigureAwait(true);

            StageControl.ForceBaseMotionLayerResetForMotionSwap(
                activeBaseMotionToken,
                modeLabel,
                confirmed ? "Confirmed motion preview media opened" : "Motion preview media did not confirm visible swap");

            // Second version check, because a newer selection may have bumped the counter while
            // the reload was awaited. In that case the clean-up and status updates below are left
            // to the newer run.
            if (version != Interlocked.Read(ref _baseMotionPreviewRefreshVersion))
            {
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_VISIBLE_PREVIEW_SWAP_IGNORED] CardId={CardId} Mode={Mode} Version={Version} Reason=NewerSelectionWonAfterStageSwap",
                    _cardId,
                    mode,
                    version);
                return false;
            }

            // Runs whether or not the reload was confirmed: it clears the rendered layer, syncs
            // the coordinator state, forces a media sync at the playhead and refreshes the
            // interactive views.
            StageControl.ClearRenderedPreviewLayerForMotionSwap("Base motion preview swapped to " + modeLabel);
            _previewCoordinator.SyncBaseMotionPreviewSwapState("Base motion preview swapped to " + modeLabel);
            StageControl.RefreshForPlayheadChange(forceMediaSync: true);
            RefreshInteractiveViews();

            // Unconfirmed reload: the failed state is shown with a saved-but-not-reloaded message,
            // and false is returned so the caller does not also show the ready state.
            if (!confirmed)
            {
                EndBaseMotionPreviewRefreshUi("Motion preview is saved for " + SceneDirectorBaseMotionModeHelper.GetLabel(mode) + ", but the live stage could not reload it yet.");
                Log.Warning(
                    "[SCENE_DIRECTOR_BASE_MOTION_VISIBLE_PREVIEW_SWAP_NOT_CONFIRMED] CardId={CardId} Mode={Mode} FromCache={FromCache} Version={Version} Preview={Preview} Media={Media}",
                    _cardId,
                    mode,
                    fromCache,
                    version,
                    previewPath,
                    _resolvedMediaSource?.Path ?? "<none>");
                return false;
            }

            Log.Information(
                "[SCENE_DIRECTOR_BASE_MOTION_VISIBLE_PREVIEW_SWAPPED] CardId={CardId} Mode={Mode} FromCache={FromCache} Version={Version} Preview={Preview} TimingMap={TimingMap} Media={Media} Confirmed=MediaOpened",
                _cardId,
                mode,
                fromCache,
                version,
                previewPath,
                timingMapPath ?? "<null>",
                _resolvedMediaSource?.Path ?? "<none>");
            return true;
        }

        /// <summary>
        /// Enters the preparing state. It sets the active flag and mode, tells the job manager,
        /// shows the pill and the stage status, then highlights the button. The flag must be set
        /// before ApplyBaseMotionButtonVisualState runs, because that method reads it.
        /// StageControl?. allows the stage to be absent.
        /// </summary>
        private void BeginBaseMotionPreviewRefreshUi(SceneDirectorBaseMotionMode mode)
        {
            _baseMotionPreviewRefreshActive = true;
            _baseMotionPreviewRefreshMode = mode;
            _backgroundPreviewJobManager.BeginPreparing(mode, "Preview render requested.");
            UpdateBaseMotionRefreshStatusPill("Preparing preview… You can keep editing.", true);
            StageControl?.SetBackgroundPreviewStatus(
                "Preparing preview…",
                "You can already place and edit effects. Obvovo will swap the live preview in when it is ready.",
                SceneDirectorStagePreviewStatusKind.Preparing);
            ApplyBaseMotionButtonVisualState();
            UpdateShellStatus("Preparing " + SceneDirectorBaseMotionModeHelper.GetLabel(mode) + " preview… You can keep editing while it updates.");
        }

        /// <summary>
        /// Clears the active flag before the button state is applied, so the highlight is removed.
        /// The ready text is shown, and then a fire-and-forget task hides the pill after 950 ms.
        /// </summary>
        private void CompleteBaseMotionPreviewRefreshUi(SceneDirectorBaseMotionMode mode, bool fromCache)
        {
            _baseMotionPreviewRefreshActive = false;
            _backgroundPreviewJobManager.MarkReady(fromCache ? "Cache hit" : "Fresh render ready");
            UpdateBaseMotionRefreshStatusPill(fromCache ? "Preview loaded from cache." : "Preview ready.", true);
            StageControl?.SetBackgroundPreviewStatus(
                fromCache ? "Preview loaded from cache" : "Preview ready",
                "The live Scene Director preview is ready. Your events stayed in place.",
                SceneDirectorStagePreviewStatusKind.Ready);
            ApplyBaseMotionButtonVisualState();
            UpdateShellStatus(fromCache ? "Preview loaded from cache." : "Preview ready.");
            _ = HideBaseMotionRefreshPillAfterDelayAsync(950);
        }

        /// <summary>
        /// After the delay, the pill is hidden only if no new refresh became active in the
        /// meantime. For example, a Begin call 500 ms later sets the flag, so its "Preparing" pill
        /// stays. Exceptions are swallowed because the task is discarded by its caller.
        /// </summary>
        private async Task HideBaseMotionRefreshPillAfterDelayAsync(int delayMs)
        {
            try
            {
                await Task.Delay(delayMs).ConfigureAwait(true);
                if (!_baseMotionPreviewRefreshActive)
                {
                    UpdateBaseMotionRefreshStatusPill(string.Empty, false);
                }
            }
            catch
            {
                // UI housekeeping only.
            }
        }

        /// <summary>
        /// Failure state: the flag is cleared, the job is marked failed and the pill is hidden at
        /// once. The stage shows the message, or a fallback text when the message is blank. The
        /// shell status receives the message as passed, even when it is empty.
        /// </summary>
        private void EndBaseMotionPreviewRefreshUi(string message)
        {
            _baseMotionPreviewRefreshActive = false;
            _backgroundPreviewJobManager.MarkFailed(message);
            UpdateBaseMotionRefreshStatusPill(string.Empty, false);
            StageControl?.SetBackgroundPreviewStatus(
                "Preview update failed",
                string.IsNullOrWhiteSpace(message)
                    ? "The last good stage surface was kept. Try again after changing fewer things at once."
                    : message,
                SceneDirectorStagePreviewStatusKind.Failed);
            ApplyBaseMotionButtonVisualState();
            UpdateShellStatus(message);
        }

        private void CancelBaseMotionPreviewRefresh(string reason)
        {
            // The current source is copied to a local first. The field is then cleared only if it
            // still refers to the source that was cancelled here. ObjectDisposedException from an
            // already disposed source is ignored.
            CancellationTokenSource cts = _baseMotionPreviewRefreshCts;
            if (cts is null)
            {
                return;
            }

            try
            {
                cts.Cancel();
                cts.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                if (ReferenceEquals(_baseMotionPreviewRefreshCts, cts))
                {
                    _baseMotionPreviewRefreshCts = null;
                }
            }

            // A null reason is logged as an empty string.
            Log.Debug(
                "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_REFRESH_CANCEL_REQUESTED] CardId={CardId} Reason={Reason}",
                _cardId,
                reason ?? string.Empty);
        }

        /// <summary>
        /// Does nothing when either named element is missing. Blank text is replaced with the
        /// default "Updating motion preview…" text, even when the pill is being collapsed.
        /// </summary>
        private void UpdateBaseMotionRefreshStatusPill(string text, bool visible)
        {
            if (BaseMotionRefreshStatusPill is null || BaseMotionRefreshStatusText is null)
            {
                return;
            }

            BaseMotionRefreshStatusText.Text = string.IsNullOrWhiteSpace(text)
                ? "Updating motion preview…"
                : text;
            BaseMotionRefreshStatusPill.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// While a refresh is active the button gets fixed fill and border brushes. Otherwise
        /// ClearValue returns both properties to their style or template values.
        /// </summary>
        private void ApplyBaseMotionButtonVisualState()
        {
            if (FinalBaseMotionButton is null)
            {
                return;
            }

            if (_baseMotionPreviewRefreshActive)
            {
                FinalBaseMotionButton.Background = new SolidColorBrush(Color.FromRgb(16, 30, 54));
                FinalBaseMotionButton.BorderBrush = new SolidColorBrush(Color.FromRgb(71, 222, 255));
            }
            else
            {
                FinalBaseMotionButton.ClearValue(Control.BackgroundProperty);
                FinalBaseMotionButton.ClearValue(Control.BorderBrushProperty);
            }
        }

        /// <summary>
        /// When true, CompleteClose never sets DialogResult. WPF only allows DialogResult on a
        /// window shown with ShowDialog.
        /// </summary>
        public bool OpenedModeless { get; set; }
        /// <summary>
        /// The result prepared by the close flow; it is null until one has been set.
        /// </summary>
        public bool? SceneDirectorCloseResult => _preparedDialogResult;

        /// <summary>
        /// Finishes a close. It stores the result and sets _allowImmediateClose so the next
        /// OnClosing goes straight to base. When called from OnClosing, it un-cancels the close
        /// already in progress instead of starting a new one. Otherwise, in modal mode with a
        /// value, setting DialogResult closes the window; in every other case Close() is called.
        /// </summary>
        private void CompleteClose(bool? closeResult, System.ComponentModel.CancelEventArgs? closingArgs = null)
        {
            _preparedDialogResult = closeResult;
            _allowImmediateClose = true;
            if (closingArgs is not null)
            {
                closingArgs.Cancel = false;
                if (!OpenedModeless && closeResult.HasValue)
                {
                    DialogResult = closeResult.Value;
                }
                return;
            }

            if (!OpenedModeless && closeResult.HasValue)
            {
                DialogResult = closeResult.Value;
                return;
            }

            Close();
        }

        /// <summary>
        /// The first close attempt is always cancelled. A result is chosen from the prepared value,
        /// or from BuildPassiveCloseDialogResult when none is set, and then the prompt runs.
        /// CompleteClose reads the field rather than the local, because TryPrepareCloseFlow may
        /// overwrite it: true after a save, false after a discard.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_allowImmediateClose)
            {
                base.OnClosing(e);
                return;
            }

            e.Cancel = true;
            bool closeResult = _preparedDialogResult ?? BuildPassiveCloseDialogResult();
            _preparedDialogResult = closeResult;

            if (!TryPrepareCloseFlow())
            {
                return;
            }

            CompleteClose(_preparedDialogResult, e);
        }

        /// <summary>
        /// Seeds the result for the no-changes case and then runs the same prompt. CompleteClose
        /// then sets DialogResult or calls Close, which re-enters OnClosing with
        /// _allowImmediateClose set.
        /// </summary>
        private void RequestWindowClose(bool dialogResultOnCleanClose)
        {
            _preparedDialogResult = dialogResultOnCleanClose;
            if (!TryPrepareCloseFlow())
            {
                return;
            }

            CompleteClose(_preparedDialogResult);
        }

        /// <summary>
        /// Skips TryPrepareCloseFlow, so pending changes are neither saved nor restored and no
        /// prompt is shown.
        /// </summary>
        private void ForceCloseWithoutPrompt(bool? dialogResult)
        {
            CompleteClose(dialogResult);
        }

        /// <summary>
        /// Returns true when the close may go ahead. _closeConfirmationActive rejects a second
        /// close attempt while the prompt is open. With no pending changes it returns true and
        /// leaves the prepared result unchanged. The finally block always clears the guard,
        /// including after an exception.
        /// </summary>
        private bool TryPrepareCloseFlow()
        {
            if (_closeConfirmationActive)
            {
                return false;
            }

            if (!HasPendingSceneDirectorChanges())
            {
                return true;
            }

            _closeConfirmationActive = true;

            try
            {
                // The last argument makes Cancel the default answer.
                MessageBoxResult result = MessageBox.Show(
                    this,
                    "You have Scene Director changes that are not applied yet.Yes = Apply the current Scene Director resultNo = Discard local changes and restore the last committed state Cancel = Keep editing",
                    "Scene Director",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Cancel);

                switch (result)
                {
                    case MessageBoxResult.Yes:
                    {
                        // Yes saves through _saveService. On a failed save a warning box is shown
                        // and the window stays open. On success the result is true.
                        SceneDirectorSaveResult saveResult = _saveService.Save(_story, _sessionController);
                        UpdateShellStatus(saveResult.Message);

                        if (!saveResult.Ok)
                        {
                            MessageBox.Show(this, saveResult.Message, "Scene Director", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return false;
                        }

                        _preparedDialogResult = true;
                        return true;
                    }

                    case MessageBoxResult.No:
                    {
                        // No needs a committed snapshot to restore to. Without one the discard is
                        // blocked and the window stays open.
                        SceneDirectorSnapshot? committedSnapshot = _sessionController.SessionState.CommittedSnapshot;
                        if (committedSnapshot is null)
                        {
                            Log.Warning("[SCENE_DIRECTOR_DISCARD_SKIPPED] CardId={CardId} Reason=Committed snapshot missing.", _cardId);
                            UpdateShellStatus("Discard was blocked because no committed Scene Director snapshot exists yet.");
                            return false;
                        }

                        // After the snapshot is restored, the coordinator is synced and the views
                        // are refreshed, so the window shows the restored state while it closes.
                        _saveService.RestoreSnapshot(_story, committedSnapshot, _sessionController);
                        _previewCoordinator.SyncTimelineMutationState("Discard to committed snapshot");
                        RefreshInteractiveViews();
                        UpdateShellStatus("Scene Director changes discarded. The last committed visual state was restored.");
                        _preparedDialogResult = false;
                        return true;
                    }

                    default:
                        // Cancel, Escape and any other answer keep the window open.
                        UpdateShellStatus("Close cancelled. The current Scene Director pass is still active.");
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the prompt, save or restore keeps the window open and is
                // logged.
                Log.Warning(ex, "[SCENE_DIRECTOR_CLOSE_FLOW_FAIL] CardId={CardId} Non-blocking.", _cardId);
                UpdateShellStatus("Close failed. Check logs for SCENE_DIRECTOR_CLOSE_FLOW_FAIL.");
                return false;
            }
            finally
            {
                _closeConfirmationActive = false;
            }
        }

        private bool HasPendingSceneDirectorChanges()
        {
            // Changes are pending if the session is dirty or the active timeline has unsaved
            // changes. A null timeline counts as no timeline changes.
            return _sessionController.SessionState.IsDirty || (_sessionController.ActiveTimeline?.HasUnsavedChanges ?? false);
        }

        private void ScheduleCreatorRecipeLookOffer()
        {
            try
            {
                // Keep the startup path lazy: the recipe summary is deferred
                // until the Recipe look panel or the apply pass needs it.
                CreatorRecipeDefinition? recipe = ResolveActiveCreatorRecipe();
                // The Recipe look button is always shown. The strength button is shown only when a
                // recipe resolves.
                if (RecipeLookButton is not null)
                {
                    RecipeLookButton.Visibility = Visibility.Visible;
                }

                if (RecipeLookStrengthButton is not null)
                {
                    RecipeLookStrengthButton.Visibility = recipe is null ? Visibility.Collapsed : Visibility.Visible;
                }

                Log.Information(
                    "[CREATOR_RECIPE_SD_LOOK_LAZY_STARTUP] CardId={CardId} Recipe={Recipe} Action=SummaryDeferredUntilPanelOrApply",
                    _cardId,
                    recipe?.Key ?? "<none>");

                // Let Scene Director render its first usable frame first. Then
                // decide whether to show a quiet “ready to apply” nudge.
                Dispatcher.BeginInvoke(new Action(TryOfferCreatorRecipeLookOnOpen), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level and never block opening.
                Log.Debug(ex, "[CREATOR_RECIPE_SD_LOOK_SCHEDULE_FAIL] CardId={CardId} NonBlocking=True", _cardId);
            }
        }

        private void TryOfferCreatorRecipeLookOnOpen()
        {
            try
            {
                // No recipe hides the panel. A recipe dismissed for the current recipe shows
                // nothing. Otherwise the offer is shown unless the look already counts as applied.
                CreatorRecipeDefinition? recipe = ResolveActiveCreatorRecipe();
                if (recipe is null)
                {
                    HideCreatorRecipeLookPanel();
                    return;
                }

                if (IsRecipeLookDismissedForCurrentRecipe(recipe))
                {
                    return;
                }

                bool hasRecipeAutoEvents = HasRecipeLookEvents(recipe.Key);
                string appliedRecipeKey = TryReadMetadata("creatorRecipeSceneDirectorLookAppliedKey");
                // Applied means both that auto events exist for the key and that the stored
                // applied key matches, ignoring case. For example, a matching key with every auto
                // event removed shows the offer again.
                bool recipeLookAlreadyApplied = hasRecipeAutoEvents &&
                                                string.Equals(appliedRecipeKey, recipe.Key, StringComparison.OrdinalIgnoreCase);

                if (!recipeLookAlreadyApplied)
                {
                    ShowCreatorRecipeLookOffer(recipe);
                    UpdateShellStatus(recipe.Title + " is ready. Apply the recipe look when you want Obvovo to place effects and transitions for this story.");
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[CREATOR_RECIPE_SD_LOOK_OFFER_FAIL] CardId={CardId} NonBlocking=True", _cardId);
            }
        }

        /// <summary>
        /// Opening the panel by hand clears the session dismissal and the from-offer flag, closes
        /// both flyouts, and fills the style selector using the active recipe key, which is null
        /// when there is no recipe.
        /// </summary>
        private void OnToggleRecipeLookPanelClick(object sender, RoutedEventArgs e)
        {
            _recipeLookDismissedThisSession = false;
            _recipeLookApplyStartedFromOffer = false;
            HideCreatorRecipeLookOffer(false);
            if (RecipeLookStrengthFlyout is not null)
            {
                RecipeLookStrengthFlyout.IsOpen = false;
            }
            if (BaseMotionFlyout is not null)
            {
                BaseMotionFlyout.IsOpen = false;
            }
            PopulateRecipeLookStyleSelector(ResolveActiveCreatorRecipe()?.Key);
            UpdateCreatorRecipeLookUi(true);
            SetCreatorRecipeLookPanelVisible(true);
            UpdateShellStatus("Choose a recipe look. Manual Scene Director edits stay protected.");
        }

        private void OnDismissRecipeLookClick(object sender, RoutedEventArgs e)
        {
            CreatorRecipeDefinition? recipe = ResolveActiveCreatorRecipe();
            // The dismissal is stored both for this session and in card metadata under the
            // recipe's key. The metadata dictionary is created with case-insensitive keys when it
            // is missing.
            _recipeLookDismissedThisSession = true;
            if (recipe is not null)
            {
                _card.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _card.Metadata["creatorRecipeSceneDirectorLookDismissedKey"] = recipe.Key;
            }

            HideCreatorRecipeLookOffer(false);
            HideCreatorRecipeLookPanel();
            UpdateShellStatus("Recipe look hidden. Use the Recipe look button any time to bring it back.");
        }

        private void OnApplyRecipeLookClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each early exit resets _recipeLookApplyStartedFromOffer and passes its inverse
                // as the adopt-default argument. For example, an apply started from the offer
                // refreshes the UI with adopt-default false.
                CreatorRecipeDefinition? recipe = ResolveActiveCreatorRecipe();
                if (recipe is null)
                {
                    bool adoptDefaultForRetry = !_recipeLookApplyStartedFromOffer;
                    _recipeLookApplyStartedFromOffer = false;
                    UpdateShellStatus("Pick a creator recipe from the Story Card first.");
                    UpdateCreatorRecipeLookUi(adoptDefaultForRetry);
                    return;
                }

                SceneDirectorTimeline? timeline = _sessionController.ActiveTimeline;
                if (timeline is null)
                {
                    bool adoptDefaultForRetry = !_recipeLookApplyStartedFromOffer;
                    _recipeLookApplyStartedFromOffer = false;
                    UpdateShellStatus("Scene Director is still opening. Try again in a moment.");
                    UpdateCreatorRecipeLookUi(adoptDefaultForRetry);
                    return;
                }

                // When the apply is queued until the preview is ready, it stops here and the
                // from-offer flag is left unchanged.
                if (ShouldQueueRecipeApplyUntilPreviewReady(recipe))
                {
                    return;
                }

                SceneDirectorRecipeLookOptions options = BuildRecipeLookOptions();
                // Undo is captured before earlier auto recipe events are removed, so an undo also
                // brings those rows back.
                CaptureRecipeLookUndo(recipe, "before applying recipe look");

                // Clear only previous recipe-generated rows before the apply pass.
                // Manual/user events remain protected.
                int removedRecipeEvents = RemoveAutoRecipeLookEvents(timeline);
                if (removedRecipeEvents > 0)
                {
                    Log.Information(
                        "[CREATOR_RECIPE_SD_LOOK_CLEAR_BEFORE_APPLY] CardId={CardId} Recipe={Recipe} RemovedAutoRecipeEvents={RemovedAutoRecipeEvents} UserEventsProtected=True",
                        _cardId,
                        recipe.Key,
                        removedRecipeEvents);
                }

                // The normalized mode is read before Apply so that a mode change made by the
                // composer can be detected afterwards.
                SceneDirectorBaseMotionMode beforeMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(_story.SceneDirectorBaseMotionMode);
                SceneDirectorRecipeLookResult result = _recipeLookComposer.Apply(
                    _card,
                    _story,
                    timeline,
                    _sessionController.SessionState.TotalDurationSeconds,
                    recipe,
                    options);

                // A failed apply returns after the earlier auto events have already been removed;
                // the undo captured above holds them.
                if (!result.Ok)
                {
                    bool adoptDefaultForRetry = !_recipeLookApplyStartedFromOffer;
                    _recipeLookApplyStartedFromOffer = false;
                    UpdateShellStatus(result.Message);
                    UpdateCreatorRecipeLookUi(adoptDefaultForRetry);
                    return;
                }

                _recipeLookDismissedThisSession = false;
                HideCreatorRecipeLookOffer(false);
                bool adoptRecipeDefaultAfterApply = false;
                _recipeLookApplyStartedFromOffer = false;
                RefreshAfterMutation("Creator recipe look", result.Message);
                UpdateCreatorRecipeLookUi(adoptRecipeDefaultAfterApply);
                // A base motion preview refresh is requested only when the recipe changed the
                // mode, and it is given both the new and the previous mode.
                if (beforeMotionMode != result.BaseMotionMode)
                {
                    RequestBaseMotionPreviewRefresh(result.BaseMotionMode, beforeMotionMode);
                }
                UpdateShellStatus(result.Message);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CREATOR_RECIPE_SD_LOOK_APPLY_CLICK_FAIL] CardId={CardId}", _cardId);
                bool adoptDefaultAfterException = !_recipeLookApplyStartedFromOffer;
                _recipeLookApplyStartedFromOffer = false;
                UpdateShellStatus("Recipe look could not be placed. Your current Scene Director edit was not intentionally changed.");
                UpdateCreatorRecipeLookUi(adoptDefaultAfterException);
            }
        }

        private void OnResetRecipeLookClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same guards as apply but without the from-offer bookkeeping. Undo is captured
                // first, result.Ok is not checked, and the message adds a hint about Undo.
                CreatorRecipeDefinition? recipe = ResolveActiveCreatorRecipe();
                if (recipe is null)
                {
                    UpdateShellStatus("Pick a creator recipe from the Story Card first.");
                    return;
                }

                SceneDirectorTimeline? timeline = _sessionController.ActiveTimeline;
                if (timeline is null)
                {
                    UpdateShellStatus("Scene Director is still opening. Try again in a moment.");
                    return;
                }

                CaptureRecipeLookUndo(recipe, "before resetting recipe look");
                SceneDirectorRecipeLookResult result = _recipeLookComposer.Reset(_card, _story, timeline, recipe);
                RefreshAfterMutation("Reset recipe look", result.Message);
                UpdateCreatorRecipeLookUi(true);
                UpdateShellStatus(result.Message + " Use Undo if you want it back.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CREATOR_RECIPE_SD_LOOK_RESET_CLICK_FAIL] CardId={CardId}", _cardId);
                UpdateShellStatus("Recipe look reset failed. Manual edits were not intentionally changed.");
                UpdateCreatorRecipeLookUi(true);
            }
        }

        private void OnUndoRecipeLookClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A single undo slot: it is null until a capture has been made and is cleared
                // after use, so a second undo reports that there is nothing to undo.
                if (_lastRecipeLookUndo is null)
                {
                    UpdateShellStatus("Nothing to undo for the recipe look yet.");
                    UpdateCreatorRecipeLookUi(true);
                    return;
                }

                // The saved timeline is cloned before it replaces the active one, so the active
                // timeline is a separate copy. The mode, the final-render flag and a
                // case-insensitive copy of the metadata are restored with it, and the edit time is
                // set in UTC.
                _sessionController.ReplaceActiveTimeline(SceneDirectorTimelineCloneUtility.Clone(_lastRecipeLookUndo.Timeline));
                _story.SceneDirectorBaseMotionMode = _lastRecipeLookUndo.BaseMotionMode;
                _story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled = _lastRecipeLookUndo.BaseMotionFinalRenderEnabled;
                _card.Metadata = new Dictionary<string, string>(_lastRecipeLookUndo.Metadata, StringComparer.OrdinalIgnoreCase);
                _card.LastEditedAt = DateTime.UtcNow;

                string message = "Recipe look undo restored the previous Scene Director layer. Manual edits are back exactly as they were.";
                _lastRecipeLookUndo = null;
                RefreshAfterMutation("Undo recipe look", message);
                UpdateCreatorRecipeLookUi(true);
                UpdateShellStatus(message);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CREATOR_RECIPE_SD_LOOK_UNDO_FAIL] CardId={CardId}", _cardId);
                UpdateShellStatus("Recipe look undo could not restore the previous layer.");
                UpdateCreatorRecipeLookUi(true);
            }
        }
    }
}
