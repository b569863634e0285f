using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.ObdemexCanvas.Views.Components.Guidance;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Creator flow, guide and ready-to-post wiring of the story card: the services build their
    /// state from the card, the two sync timers re-evaluate it while the card is shown.
    /// </summary>
    public partial class VideoStoryCardView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The window that currently hides the roadmap (e.g. "Scene Director"); empty when none.
        /// </summary>
        private string _creatorRoadmapSuppressedFor = string.Empty;

        private void InitializeCreatorFlowSync()
        {
            _wizardSyncTimer.Tick += (_, _) => RefreshCreatorFlow();
            // The signatures are cleared so the next refresh repaints even when the new data
            // context gives equal signatures. The recipe undo belongs to the previous card and is
            // dropped.
            DataContextChanged += (_, _) =>
            {
                _lastCreatorFlowSignature = string.Empty;
                _lastWizardSignature = string.Empty;
                _lastReadyToPostSignature = string.Empty;
                _lastCreatorRecipeUndo = null;
                RefreshCreatorFlow();
                RefreshReadyToPostCheck();
                SyncCaptionUi();
                RefreshNlrsInspector();
            };
        }

        /// <summary>
        /// Mode button toggles guided mode for this card; guide button runs the guide's primary
        /// action. Both persist through the wizard controller.
        /// </summary>
        private void InitializeWizardButtons()
        {
            if (WizardModeButton != null)
            {
                WizardModeButton.Click += (_, _) =>
                {
                    var card = Card;
                    if (card == null) return;
                    if (_wizardController.IsGuidedMode(card))
                        _wizardController.ExitGuidedMode(card);
                    else
                        _wizardController.EnterGuidedMode(card);
                    // Clearing the guide signature forces the refresh below to repaint even if the
                    // built state looks the same.
                    _lastWizardSignature = string.Empty;
                    RefreshCreatorFlow();
                };
            }

            if (WizardGuideButton != null)
            {
                WizardGuideButton.Click += (_, _) =>
                {
                    var card = Card;
                    if (card == null) return;
                    // "enter_guided" enters guided mode, "close" and an empty key only refresh,
                    // and any other key runs as a repair action.
                    var key = _wizardState.PrimaryActionKey ?? string.Empty;
                    if (string.Equals(key, "enter_guided", StringComparison.OrdinalIgnoreCase))
                    {
                        _wizardController.EnterGuidedMode(card);
                    }
                    else if (!string.IsNullOrWhiteSpace(key) && !string.Equals(key, "close", StringComparison.OrdinalIgnoreCase))
                    {
                        RunRepairAction(key, "Guide");
                    }
                    _lastWizardSignature = string.Empty;
                    RefreshCreatorFlow();
                };
            }
        }

        /// <summary>
        /// Visiting a workspace tab counts as working on the guide step of the same name.
        /// </summary>
        private void InitializeWorkspaceTabTracking()
        {
            if (CreatorWorkspaceTabs == null) return;
            CreatorWorkspaceTabs.SelectionChanged += (_, e) =>
            {
                // SelectionChanged bubbles up from selectors nested inside the tabs. Only a change
                // of the tab control itself counts as a visit.
                if (!ReferenceEquals(e.OriginalSource, CreatorWorkspaceTabs)) return;
                if (CreatorWorkspaceTabs.SelectedItem == StoryWorkspaceTab) AcknowledgeWizardUiInteraction("story");
                else if (CreatorWorkspaceTabs.SelectedItem == ImagesWorkspaceTab) AcknowledgeWizardUiInteraction("images");
                else if (CreatorWorkspaceTabs.SelectedItem == VoiceWorkspaceTab) AcknowledgeWizardUiInteraction("narration");
            };
        }

        private void InitializeReadyToPostCheck()
        {
            _readyToPostSyncTimer.Tick += (_, _) => RefreshReadyToPostCheck();
            if (ReadyToPostRenderButton != null)
            {
                ReadyToPostRenderButton.Click += (_, _) =>
                {
                    // The check is re-run so the click acts on the card as it is now. A blocked
                    // render runs the fix action instead, or does nothing when there is none.
                    RefreshReadyToPostCheck();
                    if (_readyToPostResult.BlocksRender)
                    {
                        if (!string.IsNullOrWhiteSpace(_readyToPostResult.PrimaryActionKey))
                            RunRepairAction(_readyToPostResult.PrimaryActionKey, "ReadyToPost");
                        return;
                    }
                    RunRepairAction("ready_render", "ReadyToPost");
                };
            }
        }

        /// <summary>
        /// Rebuilds the creator flow snapshot and the guide state from the card; the controls are
        /// only touched when either changed.
        /// </summary>
        private void RefreshCreatorFlow()
        {
            try
            {
                var card = Card;
                // Both the card and its story are required; without either, nothing is rebuilt or
                // repainted.
                if (card == null || Story == null) return;

                _creatorFlowSnapshot = _creatorFlowCoordinator.Build(card);
                _wizardState = _wizardController.Build(card);

                // Only these fields make up the signatures. A step that changes status while the
                // step count stays the same does not repaint until a listed field changes or a
                // signature is cleared.
                string flowSignature = string.Join("|",
                    _creatorFlowSnapshot.Headline,
                    _creatorFlowSnapshot.NextAction.ActionKey,
                    _creatorFlowSnapshot.CanRender,
                    _creatorFlowSnapshot.Steps.Count);
                string wizardSignature = string.Join("|",
                    _wizardState.Mode,
                    _wizardState.ActiveStepIndex,
                    _wizardState.Title,
                    _wizardState.PrimaryActionKey,
                    _wizardState.IsBlocked);
                // When both signatures match the last ones, the controls are left untouched.
                if (flowSignature == _lastCreatorFlowSignature && wizardSignature == _lastWizardSignature) return;
                _lastCreatorFlowSignature = flowSignature;
                _lastWizardSignature = wizardSignature;

                var preset = _creatorFlowPresetRegistry.Resolve(_creatorFlowSessions.GetPresetKey(card.Id));
                if (PresetButton != null)
                    PresetButton.ToolTip = preset?.Title ?? _creatorFlowSnapshot.NextAction.Title;
                if (WizardModeButton != null)
                    WizardModeButton.ToolTip = _wizardState.Header;
                if (WizardRail != null)
                    WizardRail.Items = _wizardState.Steps;
                if (WizardGuideButton != null)
                {
                    WizardGuideButton.Content = string.IsNullOrWhiteSpace(_wizardState.PrimaryButtonText) ? "Guide" : _wizardState.PrimaryButtonText;
                    WizardGuideButton.ToolTip = string.IsNullOrWhiteSpace(_wizardState.BlockReason)
                        ? $"{_wizardState.Title}\n{_wizardState.Detail}"
                        : $"{_wizardState.Title}\n{_wizardState.BlockReason}";
                }

                Log.Debug("[VS_UI][CREATOR_FLOW] Card={CardId} Headline={Headline} Next={Next} Mode={Mode} Step={Step}",
                    card.Id, _creatorFlowSnapshot.Headline, _creatorFlowSnapshot.NextAction.ActionKey, _wizardState.Mode, _wizardState.ActiveStepIndex);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][CREATOR_FLOW_REFRESH_FAIL]");
            }
        }

        private void RefreshReadyToPostCheck()
        {
            try
            {
                var card = Card;
                if (card == null) return;

                var result = _readyToPostCheckService.Evaluate(card);
                string signature = string.Join("|", result.Severity, result.Title, result.Summary, result.Issues.Count, result.PrimaryActionKey);
                // The result is stored before the signature check, so the render button always
                // acts on the latest evaluation even when nothing is repainted.
                _readyToPostResult = result;
                if (signature == _lastReadyToPostSignature) return;
                _lastReadyToPostSignature = signature;

                if (ReadyToPostRenderButton != null)
                {
                    // While render is blocked and a fix action has text, the button offers that
                    // fix in place of render.
                    ReadyToPostRenderButton.Content = result.BlocksRender && !string.IsNullOrWhiteSpace(result.PrimaryActionText)
                        ? result.PrimaryActionText
                        : result.RenderButtonText;
                }
                if (ReadyToPostPanel != null)
                    ReadyToPostPanel.ToolTip = $"{result.BadgeText}: {result.Title}\n{result.Summary}";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][READY_TO_POST_REFRESH_FAIL]");
            }
        }

        /// <summary>
        /// Records that the creator worked on a guide step in the card itself, so an exact step
        /// pin no longer holds the guide there.
        /// </summary>
        private void AcknowledgeWizardUiInteraction(string stepKey)
        {
            // The step key is stored even when there is no card.
            _wizardUiInteractionStepKey = stepKey ?? string.Empty;
            var card = Card;
            if (card == null) return;
            // The exact pin is cleared only when the visited step is the guide's active step.
            if (string.Equals(_wizardController.GetActiveStep(card)?.Key, _wizardUiInteractionStepKey, StringComparison.OrdinalIgnoreCase))
            {
                _wizardController.ClearExactPreference(card);
            }
            // No refresh runs here. The cleared signature makes the next timer tick or refresh
            // repaint.
            _lastWizardSignature = string.Empty;
        }

        /// <summary>
        /// A step chosen on the wizard rail becomes the guide's exact step.
        /// </summary>
        private void OnWizardRailStepRequested(object? sender, WizardProgressRailStepRequestedEventArgs e)
        {
            _wizardController.FocusStep(Card, e.Step.Key);
            _lastWizardSignature = string.Empty;
            RefreshCreatorFlow();
        }

        /// <summary>
        /// Opens the recipe menu under the clicked button: every creator recipe, the chosen one
        /// checked, and an undo entry while the last applied recipe can still be undone.
        /// </summary>
        private void OnOpenCreatorRecipes(object sender, RoutedEventArgs e)
        {
            var card = Card;
            if (card == null || sender is not Button button) return;

            var current = _creatorFlowSessions.GetPresetKey(card.Id);
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            foreach (var recipe in _creatorRecipeRegistry.GetAll())
            {
                var item = new MenuItem
                {
                    Header = recipe.Title,
                    ToolTip = recipe.Subtitle,
                    IsChecked = string.Equals(recipe.Key, current, StringComparison.OrdinalIgnoreCase)
                };
                item.Click += (_, _) => ApplyCreatorRecipe(recipe);
                menu.Items.Add(item);
            }

            if (_lastCreatorRecipeUndo is { } undo)
            {
                menu.Items.Add(new Separator());
                var undoItem = new MenuItem { Header = "Undo " + undo.RecipeTitle };
                undoItem.Click += (_, _) => UndoCreatorRecipe();
                menu.Items.Add(undoItem);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// The recipe becomes the card's style preset; its undo state is kept for the undo entry.
        /// </summary>
        private void ApplyCreatorRecipe(CreatorRecipeDefinition recipe)
        {
            var card = Card;
            if (card == null) return;

            // The current preset key is passed in so the undo state can bring it back.
            var result = _creatorRecipeApplyService.Apply(card, recipe, _creatorFlowSessions.GetPresetKey(card.Id));
            _creatorRecipeNotice = result.Message;
            // A failed apply keeps the previous preset and the previous undo entry, but its
            // message is still shown.
            if (result.Success)
            {
                _creatorFlowSessions.SetPresetKey(card.Id, recipe.Key);
                _lastCreatorRecipeUndo = result.UndoState;
            }
            Log.Information("[VS_UI][RECIPE_APPLY] Card={CardId} Recipe={Recipe} Success={Success}", card.Id, recipe.Key, result.Success);
            AfterCreatorRecipeChange();
        }

        private void UndoCreatorRecipe()
        {
            var card = Card;
            var undo = _lastCreatorRecipeUndo;
            // When there is no card or the undo is refused, nothing changes.
            if (card == null || !_creatorRecipeApplyService.Undo(card, undo)) return;

            _creatorFlowSessions.SetPresetKey(card.Id, undo!.PreviousPresetKey);
            _lastCreatorRecipeUndo = null;
            _creatorRecipeNotice = undo.RecipeTitle + " was undone.";
            Log.Information("[VS_UI][RECIPE_UNDO] Card={CardId} Recipe={Recipe}", card.Id, undo.RecipeTitle);
            AfterCreatorRecipeChange();
        }

        private void AfterCreatorRecipeChange()
        {
            if (RecipeSpotlightButton != null)
                RecipeSpotlightButton.ToolTip = _creatorRecipeNotice;
            SyncCaptionUi();
            // Clearing both signatures makes the two refreshes below repaint in any case.
            _lastCreatorFlowSignature = string.Empty;
            _lastReadyToPostSignature = string.Empty;
            RefreshCreatorFlow();
            RefreshReadyToPostCheck();
            RefreshNlrsInspector();
        }

        private void OnGuideStateLoaded(object sender, RoutedEventArgs e)
        {
            _lastCreatorFlowSignature = string.Empty;
            _lastWizardSignature = string.Empty;
            _lastReadyToPostSignature = string.Empty;
            RefreshCreatorFlow();
            RefreshReadyToPostCheck();
            // The sync timers only start while the card is visible and no other window hides the
            // roadmap.
            if (IsVisible && string.IsNullOrEmpty(_creatorRoadmapSuppressedFor))
                StartGuideSync();
        }

        private void OnGuideStateUnloaded(object sender, RoutedEventArgs e)
        {
            StopGuideSync();
        }

        private void OnCreatorRoadmapCardVisibilityChanged(bool visible)
        {
            if (visible && IsLoaded && string.IsNullOrEmpty(_creatorRoadmapSuppressedFor))
            {
                StartGuideSync();
                RefreshCreatorFlow();
                RefreshReadyToPostCheck();
                return;
            }
            // Becoming visible while hidden by a window or not yet loaded starts nothing. Becoming
            // hidden always stops the timers.
            if (!visible) StopGuideSync();
        }

        private void SuppressCreatorRoadmapForExternalWindow(string owner)
        {
            // A blank owner is stored as "external" so the field is never empty while suppressed,
            // since empty means no suppression.
            _creatorRoadmapSuppressedFor = string.IsNullOrWhiteSpace(owner) ? "external" : owner;
            StopGuideSync();
            Log.Debug("[VS_UI][ROADMAP_SUPPRESSED] Card={CardId} Owner={Owner}", Card?.Id, _creatorRoadmapSuppressedFor);
        }

        private void RestoreCreatorRoadmapAfterExternalWindow(string owner)
        {
            _creatorRoadmapSuppressedFor = string.Empty;
            Log.Debug("[VS_UI][ROADMAP_RESTORED] Card={CardId} Owner={Owner}", Card?.Id, owner);
            // Current visibility is re-applied, so syncing restarts only when the card is still
            // visible and loaded.
            OnCreatorRoadmapCardVisibilityChanged(IsVisible);
        }

        private void StartGuideSync()
        {
            _wizardSyncTimer.Start();
            _readyToPostSyncTimer.Start();
        }

        private void StopGuideSync()
        {
            _wizardSyncTimer.Stop();
            _readyToPostSyncTimer.Stop();
        }

        /// <summary>
        /// Shows the story beats on the Beat markers button: where beats 2 and 3 start, or that
        /// markers are not set yet.
        /// </summary>
        private void RefreshBeatMarkerQuickUi()
        {
            var story = Story;
            if (BeatMarkersButton == null) return;
            if (story == null || !story.BeatMarkersEnabled)
            {
                BeatMarkersButton.ToolTip = "Beat markers are off.";
                return;
            }

            // Invariant culture gives a dot as the separator whatever the locale: 12.34 shows as
            // "12.3s", null as "not set".
            string Format(double? seconds) => seconds.HasValue ? seconds.Value.ToString("0.0", CultureInfo.InvariantCulture) + "s" : "not set";
            string text = $"Beat 1 {Format(story.Beat1StartSeconds)} • Beat 2 {Format(story.Beat2StartSeconds)}";
            // The third beat appears only when the story requires one.
            if (story.RequiresThirdStoryBeat(allowMusicTimelineOverride: true))
                text += $" • Beat 3 {Format(story.Beat3StartSeconds)}";
            BeatMarkersButton.ToolTip = text;
        }

        /// <summary>
        /// Re-evaluates what depends on the story's beat requirement after Scene Director may have
        /// changed it.
        /// </summary>
        private void ApplyBeatRequirementSelection()
        {
            var story = Story;
            if (story == null) return;
            Log.Information("[VS_UI][BEAT_REQUIREMENT] Card={CardId} Mode={Mode} NeedsBeat3={NeedsBeat3}",
                Card?.Id, story.BeatRequirementMode, story.RequiresThirdStoryBeat(allowMusicTimelineOverride: true));
            _lastCreatorFlowSignature = string.Empty;
            _lastReadyToPostSignature = string.Empty;
            RefreshCreatorFlow();
            RefreshReadyToPostCheck();
            RefreshNlrsInspector();
        }

        /// <summary>
        /// Takes the narration length Scene Director opens with as the story's narration length;
        /// the story end is lengthened to it but never shortened.
        /// </summary>
        private void ApplySceneDirectorNarrationTruth(Guid cardId, VideoStoryCardData story, double durationSeconds, NarrationTimingMap? timing, string? audioPath)
        {
            // Durations of 0.05 s or less are ignored. With a story end of 30 s, a duration of
            // 32.5 s moves the end to 32.5 s, while 28 s leaves it at 30 s.
            if (story == null || durationSeconds <= 0.05) return;
            story.NarrationDurationSeconds = durationSeconds;
            story.StoryEndSeconds = Math.Max(story.StoryEndSeconds, durationSeconds);
            Log.Information("[SCENE_DIRECTOR_NARRATION_TRUTH] Card={CardId} Duration={Duration:F3}s Audio={Audio} Timing={HasTiming}",
                cardId, durationSeconds, string.IsNullOrWhiteSpace(audioPath) ? "<none>" : audioPath, timing != null);
        }

        /// <summary>
        /// Checks that the raw video the effect pass runs on is there and can be read; a missing or
        /// unreadable source is reported as an issue. Cards without raw video mode have nothing to
        /// check.
        /// </summary>
        private async Task EnsureCardVideoEffectPassSourceAsync(ObdemexCardData card, VideoStoryCardData story, string reason)
        {
            if (card == null || story == null || !story.RawVideoSourceEnabled) return;

            string? path = story.GetRawVideoSourcePath(requireFile: true);
            if (string.IsNullOrWhiteSpace(path))
            {
                Log.Warning("[VS_EFFECT_PASS_SOURCE_MISSING] Card={CardId} Reason={Reason}", card.Id, reason);
                AddIssue("VS_EFFECT_PASS_SOURCE_MISSING", "The main video file is missing.", "Choose Video 1 again or turn Raw Video Source off.");
                return;
            }

            // Resumes on the calling context, so the issue reporting below runs there.
            var info = await _rawProber.ProbeAsync(path, CancellationToken.None).ConfigureAwait(true);
            if (info == null || !info.HasVideo)
            {
                Log.Warning("[VS_EFFECT_PASS_SOURCE_UNREADABLE] Card={CardId} Reason={Reason} Path={Path}", card.Id, reason, path);
                AddIssue("VS_EFFECT_PASS_SOURCE_UNREADABLE", "The main video could not be read.", "Check that the file is a playable video.");
                return;
            }

            Log.Information("[VS_EFFECT_PASS_SOURCE_OK] Card={CardId} Reason={Reason} Path={Path} Duration={Duration:F3}s",
                card.Id, reason, path, info.DurationSeconds);
        }

        /// <summary>
        /// Picks playback up where it was left, instead of restarting the clip from its start.
        /// </summary>
        private async Task RunActionWarmTransitionAsync(string reason)
        {
            Log.Debug("[VS_UI][WARM_TRANSITION] Card={CardId} Reason={Reason} At={At:F3}s", Card?.Id, reason, _resumeSeconds);
            await RestartClipPlayerAtResumeAsync().ConfigureAwait(true);
        }
    }
}
