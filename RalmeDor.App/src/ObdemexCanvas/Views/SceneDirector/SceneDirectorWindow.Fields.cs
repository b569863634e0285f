using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.DirectorPolish;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Features.SceneDirector.Workspace;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorWindow
{
    private readonly SceneDirectorSessionController _sessionController = new();
    private readonly SceneDirectorSelectionService _selectionService = new();
    private readonly SceneDirectorCommandCoordinator _commandCoordinator = new();
    private readonly SceneDirectorAuditionService _auditionService = new();
    private readonly SceneDirectorPreviewCache _previewCache = new();
    private readonly SceneDirectorBackgroundPreviewJobManager _backgroundPreviewJobManager = new();
    private readonly SceneToyCatalog _toyCatalog = new();
    private readonly StoryBehaviorCatalog _behaviorCatalog = new();
    private readonly SceneDirectorEchoPlanner _echoPlanner = new();
    private readonly SceneDirectorMutationService _mutationService = new();
    private readonly SceneDirectorClipboardService _clipboardService = new();
    private readonly SceneDirectorMoodPaintService _moodPaintService = new();
    private readonly SceneDirectorAttentionFieldService _attentionFieldService = new();
    private readonly SceneDirectorCompareService _compareService = new();
    private readonly SceneDirectorHintService _hintService = new();
    private readonly SceneDirectorDiagnosticsService _diagnosticsService = new();
    private readonly SceneDirectorParityVerifier _parityVerifier = new();
    private readonly SceneDirectorEventValidationService _eventValidationService = new();
    private readonly SceneDirectorSaveService _saveService = new();
    private readonly StoryCardRecoveryService _recoveryService = new();
    private readonly SceneDirectorDirectorStatusBuilder _directorStatusBuilder = new();
    private readonly CreatorRecipeRegistry _creatorRecipeRegistry = new();
    private readonly SceneDirectorRecipeLookComposer _recipeLookComposer = new();
    /// <summary>
    /// Keys that differ only in letter case share one cache entry.
    /// </summary>
    private readonly Dictionary<string, RecipeLookSessionCacheEntry> _recipeLookSessionCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly SceneDirectorWorkspaceLayoutStore _workspaceLayoutStore = new();
    private readonly SceneDirectorStartupProfiler _startupProfiler = new();

    private SceneDirectorWorkspaceLayoutState _workspaceLayoutState = new();
    private SceneDirectorRecipeLookStrength _selectedRecipeLookStrength = SceneDirectorRecipeLookStrength.Balanced;
    private SceneDirectorBaseMotionMode _baseMotionPreviewRefreshMode;
    private bool _onboardingDismissed;
    private double _lastInteractivePlayhead;
    private int _lastInteractiveRevision;
    private string? _lastRefreshTelemetryKey;
    private DateTime _lastRefreshTelemetryUtc;
    private DateTime _lastWorkspaceResizeLogUtc;

    public SceneDirectorWindow(
        ObdemexCardData card,
        Guid cardId,
        VideoStoryCardData story,
        string narrationAudioPath,
        double narrationDurationSeconds)
    {
        // A null card or story throws, but a null narration path is stored as an empty string.
        _card = card ?? throw new ArgumentNullException(nameof(card));
        _cardId = cardId;
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _narrationAudioPath = narrationAudioPath ?? string.Empty;
        _narrationDurationSeconds = narrationDurationSeconds;
        _previewCoordinator = new SceneDirectorPreviewCoordinator(_previewCache, new SceneDirectorPreviewInvalidationService());
        // The behavior expander takes the cause chain service, so that service has to be built
        // first.
        _causeChainService = new SceneDirectorCauseChainService(_toyCatalog);
        _behaviorExpander = new StoryBehaviorExpander(_behaviorCatalog, _toyCatalog, _causeChainService, _echoPlanner);
        InitializeComponent();
    }

    private void OnStageStateChanged(object? sender, EventArgs e) => HandleStageStateChanged();

    private void OnScrubStateChanged(object? sender, EventArgs e) => HandleScrubStateChanged();

    private void OnPreviewCoordinatorStateChanged(object? sender, string reason)
    {
        // The coordinator can raise this from another thread. The call is queued again on the UI
        // thread and this one returns, so the refresh runs once and only there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnPreviewCoordinatorStateChanged(sender, reason)));
            return;
        }

        RefreshPreviewSurface();
    }

    /// <summary>
    /// The request is dropped when there is no stage control.
    /// </summary>
    private void OnInspectorMoodStageAuthoringRequested(string moodId) => StageControl?.ArmMoodAuthoring(moodId);

    private void OnInspectorAttentionStageAuthoringRequested(string attentionId) => StageControl?.ArmAttentionAuthoring(attentionId);

    /// <summary>
    /// Redraws every view from the current session without syncing the preview coordinator.
    /// </summary>
    private void RefreshInteractiveViews()
    {
        StageControl.RefreshStage();
        ScrubRailControl.RefreshScrub();
        RefreshInspectorPanels();
        EventListControl?.RefreshList();
        RefreshLookAuditionSelectionState();
        RefreshDirectorStatusPanels();
        // The snapshot is taken last, after every view has been redrawn from the session.
        CaptureInteractiveSnapshot();
    }

    private void RefreshPreviewSurface()
    {
        StageControl?.RefreshRenderedPreviewLayerForCurrentState("Preview state changed");
        StageControl?.RefreshStage();
        ScrubRailControl?.RefreshScrub();
    }

    private void RefreshPreviewRuntimeState()
    {
        // Unlike RefreshPreviewSurface, this first brings the coordinator up to date and then
        // redraws.
        _previewCoordinator.SyncInteractiveState("Preview runtime refresh");
        RefreshPreviewSurface();
        UpdateShellStatus(null);
    }

    private void SyncTimelineAudioPreviewWithStagePlayback(bool forceImmediate)
    {
        // Only a forced call can start audio. Unforced calls act only while audio already follows
        // the stage, where they stop it once playback has ended.
        if (!_timelineAudioPreviewFollowsStage && !forceImmediate)
        {
            return;
        }

        // Sound starts from the playhead when playback starts and follows the stage until
        // playback stops.
        var playing = _sessionController.SessionState.PlaybackState == SceneDirectorPlaybackState.Playing;
        if (!playing)
        {
            ScrubRailControl?.StopTimelineAudioPreview();
        }
        else if (!_timelineAudioPreviewFollowsStage)
        {
            // Audio starts from the playhead only on the switch into following. While it already
            // follows, playback keeps going without a restart.
            ScrubRailControl?.PlayTimelineAudioFromPlayhead();
        }

        _timelineAudioPreviewFollowsStage = playing;
    }

    /// <summary>
    /// This is async void, so no caller awaits it. Every failure is caught and logged here instead
    /// of reaching the dispatcher.
    /// </summary>
    private async void RenderSelectedEventProbeAfterQualityChangeAsync(string reason, bool showStatus)
    {
        try
        {
            var selectedId = _sessionController.SessionState.Selection.SelectedEventId;
            var selected = selectedId.HasValue ? _sessionController.FindVisibleEvent(selectedId.Value) : null;
            // A probe is only rendered for a selected visible event under the Quality profile. Any
            // other case is a silent no-op.
            if (selected is null || _selectedPreviewQualityProfile != SceneDirectorPreviewQualityProfileKind.Quality)
            {
                return;
            }

            // ConfigureAwait(true) resumes on the UI thread, which the surface refresh and status
            // update below need.
            var started = await _previewCoordinator.StartEventAuditionAsync(selected).ConfigureAwait(true);
            RefreshPreviewSurface();
            if (showStatus)
            {
                UpdateShellStatus(started ? "Quality probe ready for the selected event." : "Quality probe is queued. " + reason);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SD_QUALITY_PROBE_FAILED] CardId={CardId} Reason={Reason}", _cardId, reason);
        }
    }

    /// <summary>
    /// Saves the Scene Director state, closes this window and opens the story's timing editor.
    /// </summary>
    private void OpenLegacyTimingEditorAndClose()
    {
        // State is saved before the window closes, so nothing made in this session is lost when
        // the editor takes over.
        SaveSceneDirectorState();
        // The owner is read before closing so that the editor gets the same owner.
        var owner = Owner;
        ForceCloseWithoutPrompt(true);
        var editor = new VideoStoryStoryEditorWindow(_story) { Owner = owner };
        // This blocks until the timing editor is closed.
        editor.ShowDialog();
    }

    private void OnSuggestionsToggleClick(object sender, RoutedEventArgs e)
    {
        var visible = _sessionController.ToggleSuggestionVisibility();
        StageControl.RefreshStage();
        ScrubRailControl.RefreshScrub();
        UpdateShellStatus(visible ? "Story suggestions are visible." : "Story suggestions hidden.");
    }

    /// <summary>
    /// Opens the base-motion choices, the current mode checked.
    /// </summary>
    private void OnFinalBaseMotionButtonClick(object sender, RoutedEventArgs e)
    {
        var current = SceneDirectorBaseMotionModeHelper.Resolve(_story);
        var options = new StackPanel { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x1F, 0x33)) };
        foreach (var mode in new[]
                 {
                     SceneDirectorBaseMotionMode.Off,
                     SceneDirectorBaseMotionMode.Smooth,
                     SceneDirectorBaseMotionMode.Cinematic,
                     SceneDirectorBaseMotionMode.MaxImpact,
                     SceneDirectorBaseMotionMode.DeepMotion
                 })
        {
            var check = new TextBlock { Text = "✓", Width = 16 };
            var option = new Button
            {
                Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { check, new TextBlock { Text = SceneDirectorBaseMotionModeHelper.GetLabel(mode) } } },
                ToolTip = SceneDirectorBaseMotionModeHelper.GetDescription(mode)
            };
            // The check mark follows the mode resolved from the story at the time of this click.
            // The list is rebuilt on every click.
            ApplyBaseMotionOptionVisual(option, check, mode == current);
            option.Click += (_, _) => SelectBaseMotionMode(mode);
            options.Children.Add(option);
        }

        // The strength flyout is closed so that only one flyout is open at a time. Setting the
        // base-motion flyout to the opposite state makes a second click close it.
        RecipeLookStrengthFlyout.IsOpen = false;
        BaseMotionFlyout.Child = options;
        BaseMotionFlyout.IsOpen = !BaseMotionFlyout.IsOpen;
    }

    private void SelectBaseMotionMode(SceneDirectorBaseMotionMode mode)
    {
        // The flyout closes even when the same mode is picked again; that choice changes nothing
        // else.
        BaseMotionFlyout.IsOpen = false;
        var previous = SceneDirectorBaseMotionModeHelper.Resolve(_story);
        if (previous == mode)
        {
            return;
        }

        // The story holds the new mode before the refresh request, which gets both the new and the
        // previous mode.
        _story.SceneDirectorBaseMotionMode = mode;
        RequestBaseMotionPreviewRefresh(mode, previous);
        FinalBaseMotionButton.Content = BuildBaseMotionButtonLabel(mode);
        ApplyBaseMotionButtonVisualState();
    }

    private static void ApplyBaseMotionOptionVisual(Button option, TextBlock check, bool selected)
    {
        // Hidden rather than Collapsed keeps the 16-pixel check column, so labels stay aligned
        // whether or not they are checked.
        check.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
        option.FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
    }
}
