/*
 * Runs the Scene Director window's load sequence and the inspector wiring helpers. OnWindowLoaded
 * marks the story as Scene Director enabled, resolves the media source, opens the session with a
 * resolved duration and rebuilds derived state. It then attaches services and controls in order:
 * preview coordinator, stage, scrub rail, inspectors, event list and status-panel handlers. Raw
 * video sources get guards, a timeline video track, an original-audio track and a background audio
 * proxy in place of the base-motion preview. The look-audition rack, the status panels and the
 * recipe offer are deferred to idle dispatcher work. Any exception is logged and shown in an error
 * box, and the window then closes without a prompt.
 */
namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

using System;
using System.Windows;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.DirectorPolish;
using RalmeDor.App.Features.SceneDirector.LookAudition;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

public partial class SceneDirectorWindow
{
    /// <summary>
    /// Builds one status snapshot from the session and the story. It pushes the snapshot to the
    /// panel and passes its beat zones and transition slots to the scrub rail. When the panel is
    /// absent nothing runs, so the scrub rail is not updated either. The caption visual contract is
    /// cleared with null.
    /// </summary>
    void RefreshDirectorStatusPanels()
    {
        if (DirectorStatusPanel is null)
        {
            return;
        }

        var snapshot = _directorStatusBuilder.Build(_sessionController, _story);
        DirectorStatusPanel.Apply(snapshot);
        ScrubRailControl?.ApplyScriptBeatZones(snapshot.ScriptBeats.Zones);
        ScrubRailControl?.ApplyTransitionBrainSlots(snapshot.TransitionBrain.Slots);
        StageControl?.ApplyCaptionVisualContract(null);
    }

    void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _startupProfiler.Start(_cardId);
            // When this board is being opened, enable Scene Director for this card.
            _story.SceneDirectorEnabled = true;
            _resolvedMediaSource = SceneDirectorMediaResolver.Resolve(_card, _story);
            var isRawVideoSource = IsRawVideoSourceSceneDirectorSession();
            if (isRawVideoSource)
            {
                ApplyRawVideoSourceSceneDirectorGuards();
            }

            var requestedBaseMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(_story.SceneDirectorBaseMotionMode);
            // The base preview is ensured automatically only for non-raw sources, and only when
            // the mode is not Off, the preview is stale, a preview path is stored, or the
            // committed snapshot reports a fresh preview. For example, mode Off with a fresh
            // preview, no path and no committed snapshot gives false.
            var shouldAutoEnsureBasePreview = !isRawVideoSource
                && (requestedBaseMotionMode != SceneDirectorBaseMotionMode.Off
                    || !_story.SceneDirectorBasePreviewFresh
                    || !string.IsNullOrWhiteSpace(_story.SceneDirectorBasePreviewPath)
                    || _story.SceneDirectorCommittedSnapshot?.BasePreviewFresh == true);
            var resolvedOpenDurationSeconds = ResolveSceneDirectorOpenDurationSeconds(_resolvedMediaSource);
            _sessionController.Open(_story, _cardId.ToString("D"), null, resolvedOpenDurationSeconds);
            // Rebuild derived state from the opened session only. Raw video-source original-audio proxy
            // preparation is visual/cache work and must not block opening this window.
            _sessionController.RebuildDerivedState();
            // The video track and the original-audio track use the same duration that was passed
            // to Open.
            if (isRawVideoSource)
            {
                EnsureRawVideoSourceTimelineVideoTrack(resolvedOpenDurationSeconds);
            }

            // The returned audio event is kept for the proxy step after the scrub rail attaches.
            // It is always null for non-raw sources.
            var rawVideoOriginalAudioTimelineEvent = isRawVideoSource
                ? EnsureRawVideoOriginalAudioTimelineTrack(resolvedOpenDurationSeconds)
                : null;

            // Selection and audition are reset before the coordinators attach, so they start from
            // an empty state.
            _selectionService.Clear(_sessionController.SessionState.Selection);
            _auditionService.Stop(_sessionController.SessionState.Audition);
            _commandCoordinator.Attach(_cardId, _sessionController, _selectionService);
            _previewCoordinator.Attach(_sessionController, _auditionService);
            _previewCoordinator.PreviewStateChanged += OnPreviewCoordinatorStateChanged;
            _backgroundPreviewJobManager.StateChanged += OnBackgroundPreviewStateChanged;
            _startupProfiler.Step("Preview coordinator attached");
            // These services are created after the command coordinator is attached. The event
            // operations service must exist before the stage, scrub rail, inspectors and event
            // list, which all receive it.
            _timePaintController = new SceneDirectorTimePaintController(_sessionController, _commandCoordinator);
            _dragEvolveService = new SceneDirectorDragEvolveService(_commandCoordinator);
            _eventOperationsService = new SceneDirectorEventOperationsService(
                _sessionController,
                _selectionService,
                _commandCoordinator,
                _toyCatalog,
                _behaviorCatalog,
                _behaviorExpander,
                _causeChainService,
                _echoPlanner,
                _mutationService,
                _clipboardService);

            StageControl.Attach(_sessionController, _selectionService, _commandCoordinator, _eventOperationsService, _previewCoordinator, _toyCatalog, _moodPaintService, _attentionFieldService, _resolvedMediaSource);
            StageControl.StageStateChanged += OnStageStateChanged;
            StageControl.LookAuditionLookDropped += OnLookAuditionStageDrop;
            StageControl.RefreshStage();
            _startupProfiler.Step("Stage attached and refreshed");
            // ApplicationIdle priority runs the rack attachment after the dispatcher's
            // higher-priority work, such as layout and rendering.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AttachLookAuditionRack();
                Log.Information("[SD_STARTUP_STEP] Card={CardId} Step=LazyLookAuditionRackAttached", _cardId);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            if (isRawVideoSource)
            {
                Log.Information(
                    "[SD_RAW_VIDEO_BASE_PREVIEW_SKIPPED] CardId={CardId} Reason=RawVideoSourceUsesPlayableProxyNotBaseMotionPreview",
                    _cardId);
            }
            else
            {
                EnsureBasePreviewAvailableAfterOpen(requestedBaseMotionMode, shouldAutoEnsureBasePreview);
            }

            _startupProfiler.Step("Background preview ensure queued");

            ScrubRailControl.Attach(_sessionController, _selectionService, _commandCoordinator, _timePaintController, _previewCoordinator, _eventOperationsService);
            ScrubRailControl.ScrubStateChanged += OnScrubStateChanged;
            ScrubRailControl.RefreshScrub();
            // The proxy is started only when a raw-video audio event was created above.
            if (rawVideoOriginalAudioTimelineEvent is not null)
            {
                // Original path remains the editable SSOT. Prepare a MediaElement-safe proxy in the
                // background for preview/final playback without probing/converting the source on UI thread.
                EnsureRawVideoOriginalAudioProxyAsync(rawVideoOriginalAudioTimelineEvent);
            }

            _startupProfiler.Step("Timeline attached");

            // The create panel and the inspector get identical wiring and handlers.
            AttachInspectorControl(CreatePanelControl);
            AttachInspectorControl(InspectorControl);

            EventListControl.Attach(_sessionController, _compareService, _hintService, _selectionService, _commandCoordinator, _eventOperationsService);
            EventListControl.EventChosen += OnEventListEventChosen;
            EventListControl.EventListStatusChanged += OnEventListStatusChanged;
            EventListControl.RefreshList();
            _startupProfiler.Step("Event list attached");

            if (OnboardingOverlayControl is not null)
            {
                OnboardingOverlayControl.DismissRequested += OnOnboardingOverlayDismissRequested;
            }

            if (DirectorStatusPanel is not null)
            {
                DirectorStatusPanel.ScriptBeatSelected += OnDirectorStatusScriptBeatSelected;
                DirectorStatusPanel.TransitionBoundarySelected += OnDirectorStatusTransitionBoundarySelected;
            }
            // The snapshot and the onboarding and button states are set only after every control
            // has been attached.
            CaptureInteractiveSnapshot();
            RefreshOnboardingOverlay();
            ApplyBaseMotionButtonVisualState();
            UpdatePreviewQualityButton();
            UpdateShellStatus(null);
            InitializeWorkspaceLayout();
            _startupProfiler.Step("Workspace layout initialized");
            // Status panels and the recipe offer wait for idle as well, so they run after the
            // visible load path has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshDirectorStatusPanels();
                ScheduleCreatorRecipeLookOffer();
                Log.Information("[SD_STARTUP_STEP] Card={CardId} Step=LazyStatusAndRecipeOffer", _cardId);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            _startupProfiler.Complete("Window loaded visible path complete");
            Log.Information("[SCENE_DIRECTOR_WINDOW_LOADED] CardId={CardId} DurationSeconds={DurationSeconds:F3} RawVideoSource={RawVideoSource}", _cardId, resolvedOpenDurationSeconds, isRawVideoSource);
        }
        catch (Exception ex)
        {
            // Any failure in the load sequence lands here. After the message, the window is
            // force-closed without a prompt.
            Log.Error(ex, "[SCENE_DIRECTOR_WINDOW_LOAD_FAIL] CardId={CardId} Fix=Check Scene Director session initialization.", _cardId);
            MessageBox.Show(this, "Scene Director failed to initialize. Check logs for SCENE_DIRECTOR_WINDOW_LOAD_FAIL.", "Scene Director", MessageBoxButton.OK, MessageBoxImage.Error);
            ForceCloseWithoutPrompt(false);
        }
    }

    /// <summary>
    /// Attaches the inspector to the shared services, subscribes the three handlers, then refreshes
    /// so the inspector shows the current session.
    /// </summary>
    void AttachInspectorControl(SceneDirectorInspector inspector)
    {
        inspector.Attach(_sessionController, _selectionService, _commandCoordinator, _eventOperationsService, _previewCoordinator, _toyCatalog, _behaviorCatalog, _moodPaintService, _attentionFieldService, _dragEvolveService, _diagnosticsService, _recoveryService, _parityVerifier);
        inspector.InspectorStatusChanged += HandleInspectorStatusChanged;
        inspector.MoodStageAuthoringRequested += OnInspectorMoodStageAuthoringRequested;
        inspector.AttentionStageAuthoringRequested += OnInspectorAttentionStageAuthoringRequested;
        inspector.RefreshInspector();
    }

    /// <summary>
    /// Unsubscribes the three handlers that AttachInspectorControl added. It does not detach the
    /// inspector from its services.
    /// </summary>
    void DetachInspectorControl(SceneDirectorInspector inspector)
    {
        inspector.InspectorStatusChanged -= HandleInspectorStatusChanged;
        inspector.MoodStageAuthoringRequested -= OnInspectorMoodStageAuthoringRequested;
        inspector.AttentionStageAuthoringRequested -= OnInspectorAttentionStageAuthoringRequested;
    }
}
