/*
 * Handles look audition drag-and-drop onto the stage preview and drives preview media playback for
 * the Scene Director stage. Drag-over, leave and drop handlers check the payload, update the drag
 * HUD and footer hint, and on drop resolve a target, select it and raise LookAuditionLookDropped.
 * Playback methods keep PreviewMediaElement, the _playbackTimer ticks and the session playhead
 * aligned, with _isPlaying and _isMediaReady as shared flags. ConfigureMedia resets all of this
 * state before loading a new source; a video becomes ready only in OnPreviewMediaOpened. A motion
 * swap records pending state, reloads the media and waits up to five seconds for the pending task
 * to finish.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.LookAudition;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using MediaElement = System.Windows.Controls.MediaElement;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage : UserControl
{
    private static string DescribeTarget(SceneDirectorTargetBinding? target)
    {
        if (target is null)
        {
            return "<none>";
        }

        return target.Kind switch
        {
            SceneDirectorTargetKind.Point => $"Point@{target.XNorm:0.000},{target.YNorm:0.000}",
            SceneDirectorTargetKind.Circle => $"Circle@{target.XNorm:0.000},{target.YNorm:0.000} r={target.RadiusNorm:0.000}",
            SceneDirectorTargetKind.Rect => $"Rect@{target.XNorm:0.000},{target.YNorm:0.000} {target.WidthNorm:0.000}x{target.HeightNorm:0.000}",
            _ => target.Kind.ToString()
        };
    }

    /// <summary>
    /// Returns null instead of throwing when the contextual logger cannot be built, and every
    /// caller logs through ?. so a logging problem never stops a drop.
    /// </summary>
    private static ILogger? TryGetLookAuditionDropLog()
    {
        try
        {
            return Serilog.Log.Logger.ForContext("Component", LookAuditionDropComponent);
        }
        catch
        {
            return null;
        }
    }

    public event EventHandler<SceneDirectorLookAuditionStageDropEventArgs>? LookAuditionLookDropped;

    /// <summary>
    /// Runs on each drag-over. It decides Copy or None, updates the HUD and rewrites the footer
    /// hint. Payloads that are not look auditions return unhandled so other drag handlers still see
    /// them.
    /// </summary>
    private void OnLookAuditionPreviewDragOver(object sender, DragEventArgs e)
    {
        if (!SceneDirectorLookAuditionPayload.TryGet(e.Data, out var payload) || payload is null)
        {
            return;
        }

        // With no overlay the HUD is placed at the origin; CanAcceptLookAuditionDrop then reports
        // None for the same reason.
        var dropPoint = OverlayCanvas is null ? new Point(0, 0) : e.GetPosition(OverlayCanvas);
        var isAtmosphere = IsLookAuditionAtmospherePayload(payload);
        var isBeat = IsLookAuditionBeatPayload(payload);
        e.Effects = CanAcceptLookAuditionDrop(e) ? DragDropEffects.Copy : DragDropEffects.None;
        SetLookAuditionDragHud(payload, dropPoint, e.Effects == DragDropEffects.Copy);
        if (StageFooterHintText is not null)
        {
            // Beat is tested before atmosphere, so a payload that matches both gets the beat
            // wording.
            StageFooterHintText.Text = e.Effects == DragDropEffects.Copy
                ? isBeat
                    ? "Drop beat effect on this scene. Resize it in the timeline."
                    : isAtmosphere
                    ? "Drop atmosphere on this scene. It will cover the shot until the next transition."
                    : "Drop this look on a target to place it."
                : isBeat
                    ? "Preview is not ready for beat effects yet. Try again in a moment."
                : isAtmosphere
                    ? "Preview is not ready for atmosphere yet. Try again in a moment."
                    : "Drop needs an area. Select one first, or drop directly onto a visible area.";
        }

        // Marking the event handled keeps the Copy or None effect chosen here from being replaced
        // further along the route.
        e.Handled = true;
    }

    private void OnLookAuditionPreviewDragLeave(object sender, DragEventArgs e)
    {
        if (!SceneDirectorLookAuditionPayload.TryGet(e.Data, out _))
        {
            return;
        }

        // RefreshStageChrome runs after the HUD is cleared so the chrome redraws without the drag
        // overlay.
        ClearLookAuditionDragHud();
        RefreshStageChrome();
        e.Handled = true;
    }

    private void OnLookAuditionPreviewDrop(object sender, DragEventArgs e)
    {
        if (!SceneDirectorLookAuditionPayload.TryGet(e.Data, out var payload) || payload is null)
        {
            return;
        }

        // The event is claimed before any of the early returns below, so a drop that fails here is
        // not passed on to another handler.
        e.Handled = true;
        ClearLookAuditionDragHud();
        if (OverlayCanvas is null)
        {
            if (StageFooterHintText is not null)
            {
                StageFooterHintText.Text = "Preview surface is not ready yet. Try again in a moment.";
            }

            TryGetLookAuditionDropLog()?.Debug(
                "[SD_LOOK_AUDITION_DROP_SURFACE_NOT_READY] Look={LookId}",
                payload.LookId);
            return;
        }

        var isAtmosphere = IsLookAuditionAtmospherePayload(payload);
        var isBeat = IsLookAuditionBeatPayload(payload);
        // Atmosphere and beat payloads apply to the whole scene, so they skip hit-testing and keep
        // a null target.
        var target = isAtmosphere || isBeat
            ? null
            : ResolveLookAuditionDropTarget(e.GetPosition(OverlayCanvas));
        // A target miss is reported before the session-ready check below, so a drop that misses
        // gets the area hint even while the session is still starting.
        if (!isAtmosphere && !isBeat && target is null)
        {
            if (StageFooterHintText is not null)
            {
                StageFooterHintText.Text = "Drop missed the area. Select an area first, or drop directly onto one.";
            }

            TryGetLookAuditionDropLog()?.Debug(
                "[SD_LOOK_AUDITION_DROP_MISSED] CardId={CardId} Look={LookId}",
                _sessionController?.SessionState.ActiveCardId ?? "<none>",
                payload.LookId);
            return;
        }

        if (_sessionController is null || _selectionService is null)
        {
            if (StageFooterHintText is not null)
            {
                StageFooterHintText.Text = "Scene Director is still getting ready. Try again in a moment.";
            }

            TryGetLookAuditionDropLog()?.Debug(
                "[SD_LOOK_AUDITION_DROP_SESSION_NOT_READY] Look={LookId} Target={TargetId}",
                payload.LookId,
                target?.TargetId.ToString("D") ?? (isBeat ? "<beat>" : "<atmosphere>"));
            return;
        }

        // The target is selected, and the stage refreshed, before the event is raised, so handlers
        // already see it as the current selection. TouchSession passes isDirty false because a
        // selection change alone is not an edit.
        if (target is not null)
        {
            _selectionService.SelectTarget(_sessionController.SessionState.Selection, target.TargetId);
            _sessionController.TouchSession(isDirty: false);
            RefreshStage();
        }

        var result = new SceneDirectorLookAuditionStageDropEventArgs(
            payload,
            target?.TargetId,
            isAtmosphere,
            isBeat);
        // Handlers may fill StatusMessage and Applied on the shared args object; both are read
        // below after the invoke returns.
        LookAuditionLookDropped?.Invoke(this, result);
        if (StageFooterHintText is not null)
        {
            // A non-blank StatusMessage from a handler replaces the default wording chosen by
            // payload kind.
            StageFooterHintText.Text = string.IsNullOrWhiteSpace(result.StatusMessage)
                ? isBeat
                    ? $"{payload.DisplayName} added to the scene."
                    : isAtmosphere
                        ? $"{payload.DisplayName} added to the scene atmosphere."
                        : $"{payload.DisplayName} dropped on selected area."
                : result.StatusMessage;
        }

        // The undo toast appears only when a handler marked the drop as applied.
        if (result.Applied)
        {
            ShowLookAuditionAppliedToast(
                isBeat
                ? $"{payload.DisplayName} added"
                : isAtmosphere
                    ? $"{payload.DisplayName} added"
                    : $"{payload.DisplayName} placed",
                isBeat
                    ? "Full-screen beat effect added. Resize it in the timeline."
                    : isAtmosphere
                    ? "Atmosphere covers this scene until the next transition. Undo is available here or with Ctrl+Z."
                    : "Dropped on the area. Undo is available here or with Ctrl+Z.");
        }
    }

    /// <summary>
    /// Drop is refused while the session, selection service or overlay is missing, or while the
    /// overlay has no laid-out size, because a point cannot be mapped onto a surface with zero
    /// width or height.
    /// </summary>
    private bool CanAcceptLookAuditionDrop(DragEventArgs e)
    {
        if (_sessionController is null
            || _selectionService is null
            || OverlayCanvas is null)
        {
            return false;
        }

        if (OverlayCanvas.ActualWidth <= 0 || OverlayCanvas.ActualHeight <= 0)
        {
            return false;
        }

        // Whole-scene payloads are always accepted once these checks pass; other looks also need a
        // resolvable target at the cursor.
        return SceneDirectorLookAuditionPayload.TryGet(e.Data, out var payload)
               && (IsLookAuditionAtmospherePayload(payload)
                   || IsLookAuditionBeatPayload(payload)
                   || ResolveLookAuditionDropTarget(e.GetPosition(OverlayCanvas)) is not null);
    }

    /// <summary>
    /// A missing catalog or payload counts as not atmosphere. A null toy from Find is passed on to
    /// IsAmbientToy as it is.
    /// </summary>
    private bool IsLookAuditionAtmospherePayload(SceneDirectorLookAuditionPayload? payload)
    {
        if (payload is null || _toyCatalog is null)
        {
            return false;
        }

        var toy = _toyCatalog.Find(payload.ToyId);
        return SceneDirectorAmbientLayerRules.IsAmbientToy(toy);
    }

    /// <summary>
    /// Beat detection goes through the toy's EffectId, which is null when the catalog has no
    /// matching toy.
    /// </summary>
    private bool IsLookAuditionBeatPayload(SceneDirectorLookAuditionPayload? payload)
    {
        if (payload is null || _toyCatalog is null)
        {
            return false;
        }

        var toy = _toyCatalog.Find(payload.ToyId);
        return SceneDirectorEffectIds.IsSceneDirectorBeat(toy?.EffectId);
    }

    /// <summary>
    /// Picks the closest rendered target within a score of 0.085 of the normalized drop point. If
    /// none is that close, it falls back to the current selection as long as that selection is
    /// rendered. This is how a drop far from any area can still land on the selected one.
    /// </summary>
    private SceneDirectorTargetBinding? ResolveLookAuditionDropTarget(Point canvasPoint)
    {
        var timeline = GetTimeline();
        if (timeline is null)
        {
            return null;
        }

        var (xNorm, yNorm) = ClampToCanvas(canvasPoint.X, canvasPoint.Y);
        // OrderBy is stable, so targets with equal scores keep their timeline order and the first
        // one wins.
        var nearest = timeline.Targets
            .Where(ShouldRenderTarget)
            .Select(target => new
            {
                Target = target,
                Score = ScoreLookAuditionDropTarget(target, xNorm, yNorm)
            })
            .OrderBy(item => item.Score)
            .FirstOrDefault(item => item.Score <= 0.085d);
        if (nearest is not null)
        {
            return nearest.Target;
        }

        var selected = GetSelectedTarget();
        return selected is not null && ShouldRenderTarget(selected)
            ? selected
            : null;
    }

    /// <summary>
    /// Scores the distance from a point to a target's edge in normalized units, where 0 means
    /// inside. A rect's width and height are raised to at least 0.02, so a zero-size rect is still
    /// hittable. A circle's radius is raised to at least 0.035, and points use a fixed 0.045.
    /// Example: a point target with the drop 0.12 away scores 0.075 and is accepted at the 0.085
    /// limit; 0.14 away scores 0.095 and is rejected.
    /// </summary>
    private static double ScoreLookAuditionDropTarget(
        SceneDirectorTargetBinding target,
        double xNorm,
        double yNorm)
    {
        if (target.Kind == SceneDirectorTargetKind.Rect)
        {
            var left = target.XNorm;
            var right = target.XNorm + Math.Max(0.02d, target.WidthNorm);
            var top = target.YNorm;
            var bottom = target.YNorm + Math.Max(0.02d, target.HeightNorm);
            if (xNorm >= left && xNorm <= right && yNorm >= top && yNorm <= bottom)
            {
                return 0d;
            }

            // Each axis gap is measured to the nearest rect edge and is zero on an axis where the
            // point lies within the span.
            var dx = xNorm < left ? left - xNorm : xNorm > right ? xNorm - right : 0d;
            var dy = yNorm < top ? top - yNorm : yNorm > bottom ? yNorm - bottom : 0d;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        var centerX = target.XNorm;
        var centerY = target.YNorm;
        var radius = target.Kind == SceneDirectorTargetKind.Circle
            ? Math.Max(0.035d, target.RadiusNorm)
            : 0.045d;
        var distance = Math.Sqrt(Math.Pow(xNorm - centerX, 2) + Math.Pow(yNorm - centerY, 2));
        // Clamped at zero, so any point inside a circle ties with a point inside a rect.
        return Math.Max(0d, distance - radius);
    }

    public bool IsPlaying => _isPlaying;

    /// <summary>
    /// Returns false when there is no ready video, so callers skip the state-changed notification;
    /// otherwise it pauses or plays and returns true.
    /// </summary>
    public bool TogglePlayback()
    {
        if (_mediaSource?.IsVideo != true || !_isMediaReady)
        {
            return false;
        }

        if (_isPlaying)
        {
            PausePlayback();
        }
        else
        {
            try
            {
                // _isPlaying and the timer are set only after Play returns. If Play throws, the
                // stage stays in its paused state.
                PreviewMediaElement.Play();
                _isPlaying = true;
                _playbackTimer.Start();
                if (_sessionController is not null)
                {
                    _sessionController.SessionState.PlaybackState = SceneDirectorPlaybackState.Playing;
                    _sessionController.TouchSession(false);
                }
            }
            catch (Exception ex)
            {
                // Failures share _lastMediaDiagnosticTicks with the other media handlers, and
                // ShouldRaiseStateChanged with a millisecond window decides whether this one is
                // logged.
                if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 1500))
                {
                    Log.Debug(ex, "[SCENE_DIRECTOR_STAGE_PLAY_FAIL] CardId={CardId}", _sessionController?.SessionState.ActiveCardId);
                }

                return false;
            }
        }

        RefreshStageChrome();
        return true;
    }

    /// <summary>
    /// Seeks both the media element and the session playhead to zero and keeps the current play or
    /// pause state.
    /// </summary>
    public bool RestartPlayback()
    {
        if (_mediaSource?.IsVideo != true || !_isMediaReady)
        {
            return false;
        }

        try
        {
            PreviewMediaElement.Position = TimeSpan.Zero;
            if (_sessionController is not null)
            {
                _sessionController.SetPlayheadSeconds(0d, true);
            }

            // Play is issued again only when already playing, so a paused stage stays paused at
            // zero.
            if (_isPlaying)
            {
                PreviewMediaElement.Play();
            }

            RefreshStageChrome();
            return true;
        }
        catch (Exception ex)
        {
            if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 1500))
            {
                Log.Debug(ex, "[SCENE_DIRECTOR_STAGE_RESTART_FAIL] CardId={CardId}", _sessionController?.SessionState.ActiveCardId);
            }

            return false;
        }
    }

    /// <summary>
    /// Moves the media element to the session playhead. While playing it does nothing unless
    /// forced, because then the timer tick drives the session from the media and not the other way
    /// round.
    /// </summary>
    public void SyncMediaToSessionPlayhead(bool force = false)
    {
        if (_sessionController is null || _mediaSource?.IsVideo != true || !_isMediaReady)
        {
            return;
        }

        if (_isPlaying && !force)
        {
            return;
        }

        try
        {
            // A negative session playhead is clamped to zero before seeking.
            var target = TimeSpan.FromSeconds(Math.Max(0d, _sessionController.SessionState.PlayheadSeconds));
            var current = PreviewMediaElement.Position;
            var difference = Math.Abs((current - target).TotalMilliseconds);
            // Differences of 80 ms or less are ignored to avoid needless seeks. Example: media at
            // 10.05 s and session at 10.00 s differ by 50 ms, so no seek happens unless force is
            // set.
            if (force || difference > 80d)
            {
                PreviewMediaElement.Position = target;
            }
        }
        catch (Exception ex)
        {
            if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 2000))
            {
                Log.Debug(ex, "[SCENE_DIRECTOR_STAGE_SYNC_FAIL] CardId={CardId}", _sessionController.SessionState.ActiveCardId);
            }
        }
    }

    /// <summary>
    /// Observers are notified only when the toggle actually happened.
    /// </summary>
    private void OnPlayPauseClick(object sender, RoutedEventArgs e)
    {
        if (TogglePlayback())
        {
            NotifyStageStateChanged(false);
        }
    }

    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
        if (RestartPlayback())
        {
            NotifyStageStateChanged(false);
        }
    }

    /// <summary>
    /// Order matters: pausing first captures the playhead into the session, then rendered and
    /// transition previews are stopped, and any waiting motion swap is ended as failed so its
    /// awaiter does not keep waiting for a media event from an unloaded stage.
    /// </summary>
    private void OnStageUnloaded(object sender, RoutedEventArgs e)
    {
        PausePlayback();
        _renderedPreviewTimer.Stop();
        _renderedPreviewLoopStartTicks = 0;
        ClearTransitionPreviewFrame();
        CompletePendingMotionSwap(false, "Stage unloaded before the motion preview became visible.");
    }

    /// <summary>
    /// Missing or non-video sources take a plain forced reload, and the result reports only whether
    /// the source exists. For a video it returns true only when the pending swap ends successfully
    /// before a five-second timeout.
    /// </summary>
    public async Task<bool> ReloadMediaSourceForMotionSwapAsync(SceneDirectorMediaSource? mediaSource, string modeLabel, string reason)
    {
        if (mediaSource is null || !mediaSource.Exists() || !mediaSource.IsVideo)
        {
            ReloadMediaSource(mediaSource, forceReload: true);
            return mediaSource is not null && mediaSource.Exists();
        }

        var normalizedPath = NormalizeMediaPath(mediaSource.Path);
        // Playhead and resume intent are captured before ConfigureMedia, which clears _isPlaying
        // and rewinds the element.
        var playhead = ResolveMotionSwapPlayheadSeconds();
        var resumePlayback = ShouldResumePlaybackAfterMotionSwap();
        // Each swap gets a new version number, stored with the pending state below.
        var presentationVersion = Interlocked.Increment(ref _motionSwapPresentationVersion);

        StopRenderedPreviewTimer();
        ClearTransitionPreviewFrame();
        // Any earlier swap still waiting is ended as failed before its pending fields are
        // overwritten.
        CompletePendingMotionSwap(false, "A newer motion preview swap started.");

        // RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
        // whichever call completes it.
        _pendingMotionSwapTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A local copy is kept because a newer swap can replace the field while this call is
        // awaiting.
        var tcs = _pendingMotionSwapTcs;
        _pendingMotionSwapModeLabel = string.IsNullOrWhiteSpace(modeLabel) ? "Motion" : modeLabel.Trim();
        _pendingMotionSwapPath = normalizedPath;
        _pendingMotionSwapPlayheadSeconds = playhead;
        _pendingMotionSwapResumePlayback = resumePlayback;
        _pendingMotionSwapPresentationVersion = presentationVersion;

        Log.Information(
            "[SCENE_DIRECTOR_BASE_MOTION_STAGE_SWAP_REQUESTED] CardId={CardId} Mode={Mode} Reason={Reason} PreviousPath={PreviousPath} NewPath={NewPath} Playhead={Playhead:F3}s ResumePlayback={ResumePlayback}",
            _sessionController?.SessionState.ActiveCardId ?? "<none>",
            _pendingMotionSwapModeLabel,
            string.IsNullOrWhiteSpace(reason) ? "Motion preview updated" : reason.Trim(),
            _mediaSource?.Path ?? "<none>",
            normalizedPath,
            playhead,
            resumePlayback);

        ConfigureMedia(mediaSource);
        RefreshStage();

        var waitTask = tcs.Task;
        var delayTask = Task.Delay(TimeSpan.FromSeconds(5));
        // ConfigureAwait(true) resumes on the UI thread, which the stage refresh and media calls
        // after the wait require.
        var completedTask = await Task.WhenAny(waitTask, delayTask).ConfigureAwait(true);
        if (ReferenceEquals(completedTask, waitTask))
        {
            return await waitTask.ConfigureAwait(true);
        }

        // After the timeout the stage is left usable: the pending swap is ended as failed, the
        // media is forced to the session playhead, and the caller gets false.
        Log.Warning(
            "[SCENE_DIRECTOR_BASE_MOTION_STAGE_SWAP_TIMEOUT] CardId={CardId} Mode={Mode} Path={Path} Playhead={Playhead:F3}s Action=KeepStageUsableAndContinue",
            _sessionController?.SessionState.ActiveCardId ?? "<none>",
            _pendingMotionSwapModeLabel ?? modeLabel ?? "<none>",
            _pendingMotionSwapPath ?? normalizedPath,
            playhead);
        CompletePendingMotionSwap(false, "The motion preview media did not open before the timeout.");
        SyncMediaToSessionPlayhead(force: true);
        RefreshStage();
        return false;
    }

    /// <summary>
    /// Resets playback state and both preview surfaces, then loads the new source. A still image is
    /// ready at once, while a video stays not ready until OnPreviewMediaOpened runs. A missing
    /// source or an image that fails to load shows the empty-state overlay.
    /// </summary>
    private void ConfigureMedia(SceneDirectorMediaSource? mediaSource)
    {
        _mediaSource = mediaSource;
        _isMediaReady = false;
        _isPlaying = false;
        _playbackTimer.Stop();
        _renderedPreviewTimer.Stop();
        _renderedPreviewLoopStartTicks = 0;
        ClearTransitionPreviewFrame();

        try
        {
            // Stop can throw on an element in a bad state, and that error is logged without ending
            // the reset.
            PreviewMediaElement.Stop();
        }
        catch (Exception ex)
        {
            if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 2000))
            {
                Log.Debug(ex, "[SCENE_DIRECTOR_STAGE_STOP_FAIL] CardId={CardId}", _sessionController?.SessionState.ActiveCardId);
            }
        }

        PreviewMediaElement.Source = null;
        PreviewMediaElement.Visibility = Visibility.Collapsed;
        PreviewStillImage.Source = null;
        PreviewStillImage.Visibility = Visibility.Collapsed;

        if (_mediaSource is null || !_mediaSource.Exists())
        {
            MediaEmptyStateOverlay.Visibility = Visibility.Visible;
            MediaEmptyTitleText.Text = "No story preview is loaded yet";
            MediaEmptyHintText.Text = "Open a story preview or render the result first. Once a real image or video exists, you can mark points directly on top of it here.";
            MediaTagText.Text = "No media";
            MediaSummaryText.Text = "This view is ready, but it still needs a story preview, final video or image anchor to edit on top of.";
            return;
        }

        MediaEmptyStateOverlay.Visibility = Visibility.Collapsed;
        MediaTagText.Text = _mediaSource.IsVideo ? "Live video" : "Image view";
        MediaSummaryText.Text = "Working on " + _mediaSource.DisplayLabel + ". Place focus areas directly on the loaded media, then preview, time and refine the feeling of the scene.";

        if (_mediaSource.IsVideo)
        {
            // Setting Source starts opening the video; MediaOpened or MediaFailed reports the
            // outcome later.
            PreviewMediaElement.Source = new Uri(_mediaSource.Path, UriKind.Absolute);
            PreviewMediaElement.Position = TimeSpan.Zero;
            PreviewMediaElement.Visibility = Visibility.Visible;
            return;
        }

        if (TryLoadStillImage(_mediaSource.Path, out var bitmap))
        {
            PreviewStillImage.Source = bitmap;
            PreviewStillImage.Visibility = Visibility.Visible;
            _isMediaReady = true;
            return;
        }

        MediaEmptyStateOverlay.Visibility = Visibility.Visible;
        MediaEmptyTitleText.Text = "The story image could not be loaded";
        MediaEmptyHintText.Text = "The Scene Director found an image path, but WPF could not open it. Check the file path or replace the preview image.";
        MediaTagText.Text = "Preview failed";
        MediaSummaryText.Text = "A media file was found, but it could not be opened here.";
    }

    /// <summary>
    /// Loads the whole image with OnLoad caching so the decoded bitmap does not depend on the file
    /// after EndInit, then freezes it so it can no longer change. Any failure is logged and gives
    /// false with a null bitmap.
    /// </summary>
    private bool TryLoadStillImage(string path, out System.Windows.Media.Imaging.BitmapImage? bitmap)
    {
        bitmap = null;

        try
        {
            var loaded = new System.Windows.Media.Imaging.BitmapImage();
            loaded.BeginInit();
            loaded.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            loaded.UriSource = new Uri(path, UriKind.Absolute);
            loaded.EndInit();
            loaded.Freeze();
            bitmap = loaded;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SCENE_DIRECTOR_STAGE_IMAGE_LOAD_FAIL] CardId={CardId} Path={Path}",
                _sessionController?.SessionState.ActiveCardId,
                path);
            return false;
        }
    }

    /// <summary>
    /// Runs on each timer tick during playback and copies the media position into the session
    /// playhead.
    /// </summary>
    private void OnPlaybackTimerTick(object? sender, EventArgs e)
    {
        if (_sessionController is null || !_isPlaying || _mediaSource?.IsVideo != true || !_isMediaReady)
        {
            return;
        }

        try
        {
            var seconds = PreviewMediaElement.Position.TotalSeconds;
            // When loop playback is armed and the position reaches the loop end, the element is
            // sent back to the loop start, and that start value is reported instead of the
            // overshooting position.
            if (_sessionController.SessionState.IsLoopArmed
                && seconds >= _sessionController.SessionState.LoopEndSeconds)
            {
                PreviewMediaElement.Position = TimeSpan.FromSeconds(_sessionController.SessionState.LoopStartSeconds);
                seconds = _sessionController.SessionState.LoopStartSeconds;
            }

            // Stage chrome is refreshed only when UpdatePlaybackPlayhead reports a change. Raising
            // the stage event is also gated through ShouldRaiseStateChanged with a 48 ms window on
            // its own tick stamp.
            var lensChanged = _sessionController.UpdatePlaybackPlayhead(seconds);
            UpdateTransitionPreviewPlaybackFrame();
            if (lensChanged)
            {
                RefreshStageChrome();
                if (ShouldRaiseStateChanged(ref _lastPlaybackStageRaisedTicks, 48))
                {
                    RaiseStageStateChanged();
                }
            }
        }
        catch (Exception ex)
        {
            if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 1500))
            {
                Log.Debug(ex, "[SCENE_DIRECTOR_STAGE_TIMER_FAIL] CardId={CardId}", _sessionController.SessionState.ActiveCardId);
            }

            // Any error while ticking stops playback so the timer does not keep failing.
            PausePlayback();
        }
    }

    /// <summary>
    /// Pause errors are logged but do not stop the reset, so the timer, _isPlaying and the session
    /// state always end up paused.
    /// </summary>
    private void PausePlayback()
    {
        try
        {
            PreviewMediaElement.Pause();
        }
        catch (Exception ex)
        {
            if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 2000))
            {
                Log.Debug(ex, "[SCENE_DIRECTOR_STAGE_PAUSE_FAIL] CardId={CardId}", _sessionController?.SessionState.ActiveCardId);
            }
        }

        _playbackTimer.Stop();
        _isPlaying = false;

        if (_sessionController is not null)
        {
            _sessionController.SessionState.PlaybackState = SceneDirectorPlaybackState.Paused;
            try
            {
                // The paused media position is written back as the session playhead so both show
                // the same frame.
                _sessionController.SetPlayheadSeconds(PreviewMediaElement.Position.TotalSeconds, true);
            }
            catch (Exception ex)
            {
                if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 2000))
                {
                    Log.Debug(ex, "[SCENE_DIRECTOR_STAGE_CAPTURE_PLAYHEAD_FAIL] CardId={CardId}", _sessionController.SessionState.ActiveCardId);
                }
            }
        }
    }

    private void OnPreviewMediaOpened(object sender, RoutedEventArgs e)
    {
        _isMediaReady = true;
        if (_sessionController is not null)
        {
            // The session duration only grows, and only by more than 0.05 s. Example: a 12.3 s
            // clip against a 12.0 s session updates it, while 12.03 s does not.
            if (PreviewMediaElement.NaturalDuration.HasTimeSpan)
            {
                var naturalSeconds = PreviewMediaElement.NaturalDuration.TimeSpan.TotalSeconds;
                if (naturalSeconds > _sessionController.SessionState.TotalDurationSeconds + 0.05d)
                {
                    _sessionController.SessionState.TotalDurationSeconds = naturalSeconds;
                }
            }
        }
        // A forced sync seeks the newly opened media to the session playhead before the pending
        // swap is marked successful.
        SyncMediaToSessionPlayhead(force: true);
        CompletePendingMotionSwap(true, "MediaOpened");

        RefreshStage();
        NotifyStageStateChanged(false);
    }

    /// <summary>
    /// Clears readiness and playback, shows the failure overlay, and tries a proxy swap before
    /// ending any pending motion swap as failed.
    /// </summary>
    private void OnPreviewMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        _isMediaReady = false;
        _isPlaying = false;
        _playbackTimer.Stop();
        PreviewMediaElement.Source = null;
        PreviewMediaElement.Visibility = Visibility.Collapsed;
        MediaEmptyStateOverlay.Visibility = Visibility.Visible;
        MediaEmptyTitleText.Text = "The story preview could not be loaded";
        MediaEmptyHintText.Text = "The Scene Director found a media path, but WPF could not open it. Check the file path, codec support or preview output.";
        MediaTagText.Text = "Preview failed";
        MediaSummaryText.Text = "A media file was found, but it could not be opened here.";
        Log.Warning(e.ErrorException, "[SCENE_DIRECTOR_STAGE_MEDIA_FAIL] CardId={CardId} Path={Path} IsProxy={IsProxy}",
            _sessionController?.SessionState.ActiveCardId,
            _mediaSource?.Path ?? "<none>",
            _mediaSource?.IsPreviewProxy ?? false);
        BeginPlayableProxySwapIfNeeded(e.ErrorException);
        CompletePendingMotionSwap(false, "MediaFailed");
        RefreshStageChrome();
    }

    /// <summary>
    /// Returns the media position clamped to zero, or zero if reading it throws.
    /// </summary>
    private double SafeReadCurrentMediaSeconds()
    {
        try
        {
            return Math.Max(0d, PreviewMediaElement.Position.TotalSeconds);
        }
        catch
        {
            return 0d;
        }
    }

    /// <summary>
    /// Blank input gives an empty string; a path that GetFullPath rejects comes back trimmed but
    /// not expanded.
    /// </summary>
    private static string NormalizeMediaPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Prefers the live media position over the session playhead when a ready video is past 0.05 s
    /// and either differs from the session by more than 0.2 s or the session is still at zero.
    /// Example: session 0 and media 3.2 gives 3.2; session 3.1 and media 3.2 gives 3.1.
    /// </summary>
    private double ResolveMotionSwapPlayheadSeconds()
    {
        var sessionPlayhead = Math.Max(0d, _sessionController?.SessionState.PlayheadSeconds ?? 0d);
        var mediaPlayhead = SafeReadCurrentMediaSeconds();
        if (_mediaSource?.IsVideo == true
            && _isMediaReady
            && mediaPlayhead > 0.05d
            && (Math.Abs(mediaPlayhead - sessionPlayhead) > 0.2d || sessionPlayhead <= 0.01d))
        {
            return mediaPlayhead;
        }

        return sessionPlayhead;
    }

    /// <summary>
    /// Playback resumes if either the local flag or the session state says it is playing, so a
    /// session marked Playing still counts after the local flag was cleared.
    /// </summary>
    private bool ShouldResumePlaybackAfterMotionSwap()
    {
        return _isPlaying || _sessionController?.SessionState.PlaybackState == SceneDirectorPlaybackState.Playing;
    }
}
