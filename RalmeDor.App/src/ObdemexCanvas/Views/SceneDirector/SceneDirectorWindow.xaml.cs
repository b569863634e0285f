/*
 * Drives the Scene Director window's background previews. It builds whole-scene atmosphere
 * previews for timeline or look-audition events, and it makes sure a base motion preview is
 * available after the window opens or the motion mode changes. An atmosphere preview runs an
 * optional ambient bake on the thread pool, then starts an audition in the preview coordinator;
 * stage status text is set before and after, and a delayed dispatcher callback clears it. Base
 * motion requests first try a cached preview for the normalized mode and input fingerprint. On a
 * miss they cancel the older refresh, bump a shared version counter and start a background render,
 * with status reported through StageControl, the shell status line and the log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using Serilog;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.LookAudition;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.ObdemexCanvas.Views.SceneDirector.LookAudition;
using RalmeDor.Core.Config;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using UserControl = System.Windows.Controls.UserControl;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorWindow : Window
    {
        /// <summary>
        /// Guard flag that is only ever 0 or 1. It is swapped with Interlocked.Exchange, so at most
        /// one post-open preview ensure sits queued on the dispatcher at a time, and the queued
        /// callback's finally block resets it to 0.
        /// </summary>
        private int _startupBasePreviewEnsureQueued = 0;
        /// <summary>
        /// Token source for the newest in-flight base motion refresh. Each cache miss replaces it,
        /// and CancelBaseMotionPreviewRefresh cancels it when a newer request or a cached
        /// activation arrives.
        /// </summary>
        private CancellationTokenSource? _baseMotionPreviewRefreshCts;
        /// <summary>
        /// Incremented with Interlocked by every refresh and every cache activation request, and
        /// the new value is passed along with that request.
        /// </summary>
        private long _baseMotionPreviewRefreshVersion;
        /// <summary>
        /// Read by BuildBaseMotionButtonLabel, which appends the refresh marker to the motion
        /// button text while this is true.
        /// </summary>
        private bool _baseMotionPreviewRefreshActive;
        private bool _allowImmediateClose;
        private bool _closeConfirmationActive;
        private bool? _preparedDialogResult;
        private bool _recipeLookDismissedThisSession;
        private RecipeLookUndoSnapshot? _lastRecipeLookUndo;
        private bool _suppressRecipeLookStyleSelection;
        private bool _recipeLookApplyStartedFromOffer;
        private string? _activeLookAuditionPreviewId;
        private PendingRecipeLookApply? _pendingRecipeLookApply;
        private bool _resumingPendingRecipeLookApply;
        private SceneDirectorPreviewQualityProfileKind _selectedPreviewQualityProfile;
        private int _previewQualityModeToastVersion;

        private const string RawVideoOriginalAudioFlag = "RawVideoOriginalAudio";

        private Guid? _lastSelectedTargetId;
        private Guid? _lastSelectedEventId;

        private DispatcherTimer? _workspaceSaveTimer;
        private bool _workspaceLayoutReady = false;
        private bool _workspaceApplyingLayout = false;
        private bool _workspaceResizeActive = false;

        private readonly ObdemexCardData _card;
        private readonly Guid _cardId;
        private readonly VideoStoryCardData _story;
        private readonly string _narrationAudioPath;
        private readonly double _narrationDurationSeconds;
        private readonly SceneDirectorPreviewCoordinator _previewCoordinator;
        private readonly SceneDirectorCauseChainService _causeChainService;
        private readonly StoryBehaviorExpander _behaviorExpander;
        private string? _hoverAuditionToyId;
        private Guid? _hoverAuditionTargetId;
        private SceneDirectorDragEvolveService? _dragEvolveService;
        private SceneDirectorTimePaintController? _timePaintController;
        private SceneDirectorEventOperationsService? _eventOperationsService;
        private SceneDirectorMediaSource? _resolvedMediaSource;
        private bool _timelineAudioPreviewFollowsStage;

        /// <summary>
        /// Shared by timeline atmospheres and look auditions. A null event does nothing. Any
        /// exception from the bake or the audition start is logged, and the stage then shows a
        /// failed status instead of the exception propagating to the caller.
        /// </summary>
        private async Task StartAtmospherePreviewForEventAsync(SceneDirectorLocalEffectEvent? atmosphere, string reason)
        {
            if (atmosphere == null) return;

            try
            {
                StageControl?.SetBackgroundPreviewStatus(
                    "Building atmosphere preview…",
                    "The original motion preview stays untouched while Obvovo prepares this scene look.",
                    SceneDirectorStagePreviewStatusKind.Preparing);

                // The bake only runs when the ambient runtime flag is on; otherwise a Skipped
                // result carrying the flag's disabled reason stands in, and the audition below
                // starts either way.
                var bakeResult = SceneDirectorAmbientRuntimeFlags.EnableAmbientSegmentBakeRuntime
                    ? await EnsureAmbientBakedForCurrentTimelineAsync(atmosphere, reason).ConfigureAwait(true)
                    : SceneDirectorAmbientBakeRuntimeResult.Skipped(SceneDirectorAmbientRuntimeFlags.DisabledReason);
                var started = await _previewCoordinator.StartEventAuditionAsync(atmosphere).ConfigureAwait(true);

                StageControl?.RefreshRenderedPreviewLayerForCurrentState(reason);
                StageControl?.SetBackgroundPreviewStatus(
                    started ? "Atmosphere preview ready" : "Atmosphere preview is queued",
                    started ? "Scene look is ready. The clean motion preview stayed untouched." : "You can still edit the atmosphere in the timeline.",
                    started ? SceneDirectorStagePreviewStatusKind.Ready : SceneDirectorStagePreviewStatusKind.Outdated);
                // Not awaited, so this method returns at once. Ready status clears after 2400 ms,
                // while the queued message gets 3200 ms to stay readable longer.
                ClearAtmospherePreviewStatusAfterDelayAsync(started ? 2400 : 3200, reason);
                UpdateShellStatus(started
                    ? "Atmosphere preview ready. Clean motion is still kept for comparison."
                    : "Atmosphere was added. Preview stays editable from the timeline.");
            }
            catch (Exception ex)
            {
                // The fallback text only covers a null reason in the log; the caller's reason is
                // kept as given for the delayed status clear.
                LookAuditionApplyLog.Warning(ex,
                    "[SD_ATMOSPHERE_PREVIEW_BUILD_FAILED] CardId={CardId} EventId={EventId} Reason={Reason}",
                    _cardId,
                    atmosphere.EventId,
                    reason ?? "Atmosphere preview");
                StageControl?.SetBackgroundPreviewStatus(
                    "Atmosphere preview failed",
                    "The atmosphere is still on the timeline. Save or adjust it there.",
                    SceneDirectorStagePreviewStatusKind.Failed);
                ClearAtmospherePreviewStatusAfterDelayAsync(4200, reason);
            }
        }


        private async Task<SceneDirectorAmbientBakeRuntimeResult> EnsureAmbientBakedForCurrentTimelineAsync(
            SceneDirectorLocalEffectEvent atmosphere,
            string reason)
        {
            try
            {
                // EnsureBaked runs on the thread pool to keep the UI thread free.
                // ConfigureAwait(true) resumes on the window's context, which the caller needs for
                // its StageControl calls. A blank reason becomes "Atmosphere preview".
                return await Task.Run(() => SceneDirectorAmbientBakeRuntimeCoordinator.EnsureBaked(
                    _cardId,
                    _story.SceneDirectorBasePreviewPath,
                    _sessionController.GetVisibleEvents(),
                    ResolveAmbientBakeDurationSeconds(),
                    string.IsNullOrWhiteSpace(reason) ? "Atmosphere preview" : reason,
                    atmosphere.EventId)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LookAuditionApplyLog.Warning(ex,
                    "[SD_AMBIENT_BAKE_TRIGGER_FAILED] CardId={CardId} EventId={EventId} Reason={Reason}",
                    _cardId,
                    atmosphere.EventId,
                    reason ?? "Atmosphere preview");
                // Failures become a Blocked result carrying the message instead of an exception,
                // so the caller still goes on to start the audition.
                return SceneDirectorAmbientBakeRuntimeResult.Blocked(ex.Message);
            }
        }

        private double ResolveAmbientBakeDurationSeconds()
        {
            var sessionDuration = _sessionController.SessionState.TotalDurationSeconds;
            var storyDuration = _story.GetTotalTimelineDurationSeconds();
            // If either duration is meaningful, the longer one wins. For example, a session
            // duration of 0 and a story duration of 12.5 give 12.5.
            if (sessionDuration > 0.05 || storyDuration > 0.05) return Math.Max(sessionDuration, storyDuration);

            var visible = _sessionController.GetVisibleEvents();
            // Fallback is the latest event end, with each event counted as lasting at least 0.05
            // s. An event starting at 3 and ending at 2 contributes 3.05. With no visible events
            // the result is 0.
            return visible.Count == 0 ? 0 : visible.Max(x => Math.Max(x.EndTimeSeconds, x.StartTimeSeconds + 0.05));
        }

        private async Task ClearAtmospherePreviewStatusAfterDelayAsync(int delayMilliseconds, string reason)
        {
            await Task.Delay(delayMilliseconds).ConfigureAwait(true);
            // If an audition is active when the delay ends, its status is left alone rather than
            // overwritten with the baked-ready text.
            if (_previewCoordinator.HasActivePreview) return;

            // Posted at Background priority, so pending UI work runs first. The fallback detail
            // text is used only when reason is null.
            Dispatcher?.BeginInvoke(new Action(() =>
            {
                StageControl?.SetBackgroundPreviewStatus(
                    "Baked preview is ready",
                    reason ?? "Base motion and scene look are ready in one preview.",
                    allowWhilePreviewActive: false);
                RefreshPreviewRuntimeState();
            }), DispatcherPriority.Background);
        }

        private async Task StartAtmosphereLookAuditionPreviewAsync(SceneDirectorLookAuditionItem item)
        {
            var atmosphere = BuildTransientAtmosphereEvent(item);
            // A null result means the toy is not an ambient toy, so the user gets a hint to drop
            // it on the preview instead.
            if (atmosphere == null)
            {
                UpdateShellStatus("Drop this atmosphere on the preview to add it to the scene.");
                return;
            }

            // Records which look is being auditioned before the preview starts.
            _activeLookAuditionPreviewId = item.LookId;
            StageControl?.ShowLookAuditionPreviewHud(item.DisplayName, "Previewing atmosphere on the whole scene. Move away to return to the clean base.");
            await StartAtmospherePreviewForEventAsync(atmosphere, "Look audition atmosphere preview").ConfigureAwait(true);
        }

        private SceneDirectorLocalEffectEvent? BuildTransientAtmosphereEvent(SceneDirectorLookAuditionItem item)
        {
            var definition = _toyCatalog.Find(item.ToyId);
            // Only ambient toys get a whole-scene preview. Anything else returns null for the
            // caller to handle.
            if (!SceneDirectorAmbientLayerRules.IsAmbientToy(definition)) return null;

            var target = SceneDirectorAmbientLayerRules.CreateFullFieldTarget(definition.DefaultLabel);
            // A negative playhead is clamped to 0, so the event never starts before the timeline.
            var playhead = Math.Max(0, _sessionController.SessionState.PlayheadSeconds);
            // The one-second span and the preview-only string params are only initial values. The
            // steps below apply the definition, normalize the event and set its default duration
            // against the active timeline.
            var atmosphere = new SceneDirectorLocalEffectEvent
            {
                EventId = Guid.NewGuid(),
                Source = SceneDirectorEventSource.UserAccepted,
                OwnershipState = SceneDirectorOwnershipState.UserOwned,
                LockState = SceneDirectorEventLockState.Unlocked,
                StartTimeSeconds = playhead,
                EndTimeSeconds = playhead + 1.0,
                StackOrder = 0,
                IsEnabled = true,
                MediaUnitId = _sessionController.SessionState.ActiveMediaUnitId,
                TargetBinding = target,
                PreviewMode = SceneDirectorPreviewQualityHint.Full,
                UsesSimplifiedLivePreview = false,
                NumericParams = new Dictionary<string, double>(),
                StringParams = new Dictionary<string, string>
                {
                    ["Origin"] = "AtmosphereLookAudition",
                    ["PreviewOnly"] = "true",
                    ["EditSurface"] = "TimelineOnly",
                    ["PreviewPresentation"] = "BakedSceneLook"
                }
            };

            // The definition is applied after the event is built, so the catalog sees the full
            // initial event; ambient normalization and the default duration then run on the
            // result.
            _toyCatalog.Apply(atmosphere, definition);
            SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(atmosphere);
            SceneDirectorAmbientLayerRules.ApplyDefaultDuration(
                atmosphere,
                _sessionController.ActiveTimeline,
                _sessionController.SessionState.TotalDurationSeconds,
                _sessionController.ActiveStoryData?.SceneDirectorBasePreviewTimingMapPath);
            // Tags the projection metadata as preview-only, with the audition as its source.
            atmosphere.ProjectionStringMetadata["SceneDirectorPreviewOnly"] = "true";
            atmosphere.ProjectionStringMetadata["SceneDirectorPreviewSource"] = "AtmosphereLookAudition";
            return atmosphere;
        }
        private void EnsureBasePreviewAvailableAfterOpen(SceneDirectorBaseMotionMode mode, bool hadAnyPreviewClueOnOpen)
        {
            var normalized = SceneDirectorBaseMotionModeHelper.Normalize(mode);
            var inputFingerprint = SceneDirectorBaseMotionModeHelper.BuildPreviewInputFingerprint(_story, _narrationAudioPath);
            // Fast path: a fresh preview for the current mode already exists, so the job is marked
            // ready and the status is hidden after 900 ms. No refresh is queued.
            if (SceneDirectorBaseMotionModeHelper.HasCurrentFreshPreviewForMode(_story))
            {
                _backgroundPreviewJobManager.MarkReady("Fresh preview already present at Scene Director open.");
                StageControl?.SetBackgroundPreviewStatus(
                    "Preview ready",
                    "Using the current cached Scene Director preview.",
                    SceneDirectorStagePreviewStatusKind.Ready);
                _ = HideBackgroundPreviewStatusAfterDelayAsync(900);
                Log.Information(
                    "[SD_BACKGROUND_PREVIEW_OPEN_READY] CardId={CardId} Mode={Mode} Preview={Preview}",
                    _cardId,
                    normalized,
                    _story.SceneDirectorBasePreviewPath ?? "<null>");
                return;
            }

            // Do not gate the Window from opening on the hidden preview surface.
            // SceneDirectorStage owns a full-size hidden background preview element;
            // awaiting it here made the overlay window disappear until the video/uncached
            // path finished or failed. The window should open immediately, keep the
            // existing visible background and let the preview become ready in the
            // background.
            if (System.Threading.Interlocked.Exchange(ref _startupBasePreviewEnsureQueued, 1) == 1)
            {
                // Another ensure is already queued, and its finally block clears the flag once it
                // has run.
                return;
            }

            // The cache lookup only picks the wording and status kind here, and the entry itself
            // is discarded. RequestBaseMotionPreviewRefresh repeats the lookup and does the
            // activation.
            var cacheHit = SceneDirectorBaseMotionModeHelper.TryResolveCachedPreview(
                _story,
                normalized,
                inputFingerprint,
                out _);
            // Names the surface the user keeps seeing while the preview is prepared, for the
            // status text below.
            var previousVisibleLabel = ResolveVisibleFallbackLabel();

            _backgroundPreviewJobManager.BeginPreparing(
                normalized,
                cacheHit ? "Cached preview will be activated after the UI is visible." : "Base preview will be rendered in the background.");
            StageControl?.SetBackgroundPreviewStatus(
                cacheHit ? "Loading cached preview…" : "Preparing preview…",
                previousVisibleLabel + " stays usable while the live preview is prepared. You can already apply recipes and edit events.",
                cacheHit ? SceneDirectorStagePreviewStatusKind.Outdated : SceneDirectorStagePreviewStatusKind.Preparing);
            UpdateBaseMotionRefreshStatusPill(cacheHit ? "Loading preview cache…" : "Preparing preview…", visible: true);
            UpdateShellStatus(cacheHit
                ? "Loading the cached Scene Director preview. You can keep editing."
                : "Preparing the Scene Director preview in the background. You can keep editing.");

            Log.Information(
                "[SD_BACKGROUND_PREVIEW_ENSURE_QUEUED] CardId={CardId} Mode={Mode} CacheHit={CacheHit} HadAnyPreviewClue={HadAnyPreviewClue} CurrentPreview={Preview} Fallback={Fallback}",
                _cardId,
                normalized,
                cacheHit,
                hadAnyPreviewClueOnOpen,
                _story.SceneDirectorBasePreviewPath ?? "<null>",
                _resolvedMediaSource?.Path ?? "<none>");

            // ContextIdle priority lets the window finish showing before the refresh begins. The
            // same mode is passed as both current and previous, because this is no change of mode.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    Log.Information(
                        "[SD_BACKGROUND_PREVIEW_ENSURE_STARTED] CardId={CardId} Mode={Mode} CacheHit={CacheHit}",
                        _cardId,
                        normalized,
                        cacheHit);

                    RequestBaseMotionPreviewRefresh(normalized, normalized);
                }
                catch (Exception ex)
                {
                    // Only exceptions thrown synchronously by the request land here. The
                    // background render and cache activation are started fire-and-forget inside
                    // it.
                    _backgroundPreviewJobManager.MarkFailed(ex.Message);
                    StageControl?.SetBackgroundPreviewStatus(
                        "Preview update failed",
                        "The Stage remains editable. Check logs for SD_BACKGROUND_PREVIEW_ENSURE_FAIL.",
                        SceneDirectorStagePreviewStatusKind.Failed);
                    Log.Warning(ex,
                        "[SD_BACKGROUND_PREVIEW_ENSURE_FAIL] CardId={CardId} Mode={Mode}",
                        _cardId,
                        normalized);
                }
                finally
                {
                    // Always resets the guard, even after a failure, so a later open can queue
                    // another ensure.
                    System.Threading.Interlocked.Exchange(ref _startupBasePreviewEnsureQueued, 0);
                }
            }), DispatcherPriority.ContextIdle);
        }

        private string ResolveVisibleFallbackLabel()
        {
            // A missing or nonexistent media source falls back to naming the Stage shell;
            // otherwise the label depends on whether the source is a video.
            if (_resolvedMediaSource == null || !_resolvedMediaSource.Exists())
            {
                return "The Stage shell";
            }

            return _resolvedMediaSource.IsVideo
                ? "The last available video surface"
                : "The current image/poster surface";
        }

        private async Task HideBackgroundPreviewStatusAfterDelayAsync(int delayMs)
        {
            try
            {
                // A negative delay is clamped to 0, because Task.Delay rejects negative values
                // other than -1.
                await Task.Delay(Math.Max(0, delayMs)).ConfigureAwait(true);
            }
            catch
            {
                // Best-effort UI status cleanup only.
            }

            // Unlike the atmosphere clear, this hides the status without checking for an active
            // preview.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StageControl?.HideBackgroundPreviewStatus();
            }), DispatcherPriority.Background);
        }

        private string BuildBaseMotionButtonLabel(SceneDirectorBaseMotionMode mode)
        {
            var label = SceneDirectorBaseMotionModeHelper.GetLabel(mode);
            // For example, a mode whose label is X gives "Motion: X  ↻" while a refresh is active
            // and "Motion: X" otherwise.
            if (_baseMotionPreviewRefreshActive)
            {
                return "Motion: " + label + "  ↻";
            }

            return "Motion: " + label;
        }

        private void RequestBaseMotionPreviewRefresh(
            SceneDirectorBaseMotionMode mode,
            SceneDirectorBaseMotionMode previous)
        {
            var normalizedMode = SceneDirectorBaseMotionModeHelper.Normalize(mode);
            var inputFingerprint = SceneDirectorBaseMotionModeHelper.BuildPreviewInputFingerprint(
                _story,
                _narrationAudioPath);

            // A cache hit swaps the preview in from disk and skips the cancel-and-render path
            // below.
            if (TryActivateCachedBaseMotionPreview(normalizedMode, inputFingerprint))
            {
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_CACHE_HIT] CardId={CardId} Mode={Mode} Previous={Previous} Action=SwapVisiblePreviewFromCache",
                    _cardId,
                    normalizedMode,
                    previous);
                return;
            }

            // Latest-wins: cancel only an older in-flight refresh. The current visible preview,
            // base layer, timeline, and stage remain untouched until the new background render succeeds.
            CancelBaseMotionPreviewRefresh("New motion mode selected.");
            // The new token source is stored before the render starts, so the next request can
            // cancel it.
            var cts = new CancellationTokenSource();
            _baseMotionPreviewRefreshCts = cts;
            // Each request gets a fresh version number. A later request increments the counter
            // again and cancels this token.
            var version = Interlocked.Increment(ref _baseMotionPreviewRefreshVersion);
            _baseMotionPreviewRefreshMode = normalizedMode;

            BeginBaseMotionPreviewRefreshUi(normalizedMode);
            Log.Information(
                "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_REFRESH_REQUESTED] CardId={CardId} Previous={Previous} Mode={Mode} Cache=Miss Policy=KeepCurrentPreviewLive LatestWinsVersion={Version}",
                _cardId,
                previous,
                normalizedMode,
                version);

            // Fire-and-forget: the method returns while the render runs with this version and
            // token.
            _ = RefreshBaseMotionPreviewInBackgroundAsync(
                normalizedMode,
                inputFingerprint,
                version,
                cts.Token);
        }

        private bool TryActivateCachedBaseMotionPreview(
            SceneDirectorBaseMotionMode mode,
            string inputFingerprint)
        {
            // On a cache miss it returns false with no side effects, leaving the running refresh
            // and the version untouched.
            if (!SceneDirectorBaseMotionModeHelper.TryResolveCachedPreview(
                    _story,
                    mode,
                    inputFingerprint,
                    out var cacheEntry))
            {
                return false;
            }

            // A cache hit still cancels any in-flight render and bumps the version, so an older
            // render does not stay tied to the newest request. No new token source is created
            // here.
            CancelBaseMotionPreviewRefresh("Cached motion preview selected.");
            var version = Interlocked.Increment(ref _baseMotionPreviewRefreshVersion);
            _baseMotionPreviewRefreshMode = mode;
            BeginBaseMotionPreviewRefreshUi(mode);

            // Returns true as soon as activation has started, not when it finishes.
            _ = ActivateCachedBaseMotionPreviewAsync(
                cacheEntry.PreviewPath,
                cacheEntry.TimingMapPath,
                mode,
                inputFingerprint,
                version);

            return true;
        }

        private async Task ActivateCachedBaseMotionPreviewAsync(
            string previewPath,
            string timingMapPath,
            SceneDirectorBaseMotionMode mode,
            string inputFingerprint,
            long version)
        {
            // fromCache is true so the shared activation path knows the files came from the cache.
            // The version ties the activation to its request.
            var activated = await ActivateBaseMotionPreviewAsync(
                    previewPath,
                    timingMapPath,
                    mode,
                    inputFingerprint,
                    fromCache: true,
                    version: version)
                .ConfigureAwait(true);

            // If activation fails, the refresh UI started earlier is not completed here.
            if (!activated)
            {
                return;
            }

            // Only a successful activation completes the refresh UI, passing true.
            CompleteBaseMotionPreviewRefreshUi(mode, true);
        }
    }
}
