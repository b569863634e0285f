/*
 * Drives the preview side of the scene director stage. It finishes a pending motion swap by
 * seeking the media element and scheduling a version-checked frame presentation, and it handles
 * end-of-media looping. It records the pointer position used to build paste locations, draws the
 * dashed preview overlays on OverlayCanvas, and builds the quick-control slider rows for event
 * context menus. Swap state is handed over through the _pendingMotionSwap* fields and the Task
 * completion source in _pendingMotionSwapTcs. Each frame presentation is checked against
 * _motionSwapPresentationVersion, so a newer swap makes any earlier queued presentation step do
 * nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage : UserControl
{
    /// <summary>
    /// Runs as async void, so every exception has to be caught here and logged rather than reaching
    /// a caller. A presentationVersion of zero or less means no presentation was requested, and the
    /// method returns at once.
    /// </summary>
    private async void ScheduleMotionSwapFramePresentation(double playheadSeconds, bool resumePlayback, string mode, string path, long presentationVersion)
    {
        if (presentationVersion <= 0)
            return;

        try
        {
            // A negative playhead is clamped, so -1.5 seeks to 0 s. The same TimeSpan is reused by
            // both dispatcher steps, so the pause step returns to exactly the position the first
            // step set.
            var target = TimeSpan.FromSeconds(Math.Max(0d, playheadSeconds));
            await Dispatcher.InvokeAsync(() =>
            {
                // Interlocked.Read gives a full 64-bit read of the current version. If another
                // swap has bumped the version since this one was queued, this step is skipped and
                // leaves that newer presentation alone.
                if (presentationVersion != Interlocked.Read(ref _motionSwapPresentationVersion))
                    return;

                // Shows the video surface and hides the still image and the empty-state overlay
                // before seeking, so the swapped media is what the stage displays.
                PreviewMediaElement.Visibility = Visibility.Visible;
                PreviewStillImage.Source = null;
                PreviewStillImage.Visibility = Visibility.Collapsed;
                MediaEmptyStateOverlay.Visibility = Visibility.Collapsed;
                PreviewMediaElement.Position = target;
                // Play is called on both branches. When resuming, the stage's playing flag, the
                // playback timer and the session state are switched to Playing. Otherwise the
                // element only runs briefly and is paused by the follow-up step below.
                if (resumePlayback)
                {
                    PreviewMediaElement.Play();
                    _isPlaying = true;
                    _playbackTimer.Start();
                    if (_sessionController != null)
                    {
                        _sessionController.SessionState.PlaybackState = SceneDirectorPlaybackState.Playing;
                        _sessionController.TouchSession(false);
                    }
                }
                else
                {
                    PreviewMediaElement.Play();
                }
                UpdateTransitionPreviewPlaybackFrame();
                RefreshStage();
                NotifyStageStateChanged();
            }, DispatcherPriority.Loaded);

            // Non-resuming path: after 80 ms, a second dispatcher step pauses the element, seeks
            // back to the target and marks the session Paused at that playhead. It does the same
            // version check first.
            if (!resumePlayback)
            {
                await Task.Delay(80).ConfigureAwait(true);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (presentationVersion != Interlocked.Read(ref _motionSwapPresentationVersion))
                        return;

                    PreviewMediaElement.Pause();
                    PreviewMediaElement.Position = target;
                    _isPlaying = false;
                    _playbackTimer.Stop();
                    if (_sessionController != null)
                    {
                        _sessionController.SetPlayheadSeconds(target.TotalSeconds, true);
                        _sessionController.SessionState.PlaybackState = SceneDirectorPlaybackState.Paused;
                        _sessionController.TouchSession(false);
                    }
                    UpdateTransitionPreviewPlaybackFrame();
                    RefreshStage();
                    NotifyStageStateChanged();
                }, DispatcherPriority.Render);
            }

            Log.Information("[SCENE_DIRECTOR_BASE_MOTION_STAGE_FRAME_PRESENTED] CardId={CardId} Mode={Mode} Path={Path} Playhead={Playhead:F3}s ResumePlayback={ResumePlayback} Version={Version}",
                _sessionController?.SessionState.ActiveCardId ?? "<none>",
                mode,
                path,
                Math.Max(0d, playheadSeconds),
                resumePlayback,
                presentationVersion);
        }
        catch (Exception presentationEx)
        {
            // Debug logging of failures is gated by ShouldRaiseStateChanged against the shared
            // _lastMediaDiagnosticTicks stamp with a 2000 value, so a failure is logged only when
            // that call returns true.
            if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 2000))
            {
                Log.Debug(presentationEx,
                    "[SCENE_DIRECTOR_BASE_MOTION_STAGE_FRAME_PRESENT_FAIL] CardId={CardId} Mode={Mode} Path={Path} Playhead={Playhead:F3}s ResumePlayback={ResumePlayback}",
                    _sessionController?.SessionState.ActiveCardId ?? "<none>",
                    mode,
                    path,
                    Math.Max(0d, playheadSeconds),
                    resumePlayback);
            }
        }
    }

    /// <summary>
    /// Completes the swap whose completion source is in _pendingMotionSwapTcs. With no pending swap
    /// it does nothing, so repeated calls after the first are harmless.
    /// </summary>
    private void CompletePendingMotionSwap(bool success, string reason)
    {
        var pending = _pendingMotionSwapTcs;
        if (pending == null)
            return;

        var mode = _pendingMotionSwapModeLabel ?? "Motion";
        var path = _pendingMotionSwapPath ?? _mediaSource?.Path ?? "<none>";
        var playheadSeconds = Math.Max(0d, _pendingMotionSwapPlayheadSeconds);
        var resumePlayback = _pendingMotionSwapResumePlayback;

        if (success)
        {
            // A failed seek or Play on success is only logged. Execution still continues to
            // schedule the presentation and log the open.
            try
            {
                PreviewMediaElement.Position = TimeSpan.FromSeconds(playheadSeconds);
                if (resumePlayback)
                {
                    PreviewMediaElement.Play();
                    _isPlaying = true;
                    _playbackTimer.Start();
                    if (_sessionController != null)
                        _sessionController.SessionState.PlaybackState = SceneDirectorPlaybackState.Playing;
                }
            }
            catch (Exception seekEx)
            {
                if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 2000))
                {
                    Log.Debug(seekEx,
                        "[SCENE_DIRECTOR_BASE_MOTION_STAGE_SWAP_POSITION_FAIL] CardId={CardId} Mode={Mode} Path={Path} Playhead={Playhead:F3}s",
                        _sessionController?.SessionState.ActiveCardId ?? "<none>",
                        mode,
                        path,
                        playheadSeconds);
                }
            }

            // The presentation version is read here, before it is reset to 0 further down. The
            // call runs synchronously up to its first await, so it has already captured the real
            // version when the reset happens.
            ScheduleMotionSwapFramePresentation(playheadSeconds, resumePlayback, mode, path, _pendingMotionSwapPresentationVersion);

            Log.Information("[SCENE_DIRECTOR_BASE_MOTION_STAGE_MEDIA_OPENED] CardId={CardId} Mode={Mode} Path={Path} Playhead={Playhead:F3}s ResumePlayback={ResumePlayback}",
                _sessionController?.SessionState.ActiveCardId ?? "<none>",
                mode,
                path,
                playheadSeconds,
                resumePlayback);
        }
        else
        {
            // A blank or whitespace reason is logged as "Unknown", and any other reason is
            // trimmed.
            Log.Warning("[SCENE_DIRECTOR_BASE_MOTION_STAGE_SWAP_NOT_VISIBLE] CardId={CardId} Mode={Mode} Path={Path} Reason={Reason}",
                _sessionController?.SessionState.ActiveCardId ?? "<none>",
                mode,
                path,
                string.IsNullOrWhiteSpace(reason) ? "Unknown" : reason.Trim());
        }

        // All pending swap state is cleared before the task is completed. A continuation that runs
        // inline from TrySetResult therefore finds no pending swap.
        _pendingMotionSwapTcs = null;
        _pendingMotionSwapModeLabel = null;
        _pendingMotionSwapPath = null;
        _pendingMotionSwapPlayheadSeconds = 0d;
        _pendingMotionSwapResumePlayback = false;
        _pendingMotionSwapPresentationVersion = 0;

        // TrySetResult does not throw if the task was already completed elsewhere.
        pending.TrySetResult(success);
    }

    /// <summary>
    /// With the session loop armed, playback jumps back to LoopStartSeconds and keeps playing, then
    /// returns early. If that restart throws, or no loop is armed, it falls through to pause,
    /// notify listeners and call RestartPlayback.
    /// </summary>
    private void OnPreviewMediaEnded(object sender, RoutedEventArgs e)
    {
        if (_sessionController?.SessionState.IsLoopArmed == true)
        {
            try
            {
                PreviewMediaElement.Position = TimeSpan.FromSeconds(_sessionController.SessionState.LoopStartSeconds);
                PreviewMediaElement.Play();
                _isPlaying = true;
                _playbackTimer.Start();
                RefreshStageChrome();
                return;
            }
            catch (Exception loopEx)
            {
                // Loop-restart failures use the same shared diagnostic stamp, here with a 1500
                // value.
                if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 1500))
                {
                    Log.Debug(loopEx,
                        "[SCENE_DIRECTOR_STAGE_LOOP_RESTART_FAIL] CardId={CardId}",
                        _sessionController.SessionState.ActiveCardId);
                }
            }
        }

        PausePlayback();
        NotifyStageStateChanged();
        RestartPlayback();
    }

    /// <summary>
    /// Both coordinates go through Clamp01 before being stored. The flag records that a position
    /// exists, so TryBuildCurrentPasteLocation can fall back to it once the pointer has left the
    /// surface.
    /// </summary>
    private void RememberStagePointerNorm(double xNorm, double yNorm)
    {
        _lastStagePointerXNorm = SceneDirectorStagePasteLocation.Clamp01(xNorm);
        _lastStagePointerYNorm = SceneDirectorStagePasteLocation.Clamp01(yNorm);
        _hasLastStagePointerNorm = true;
    }

    /// <summary>
    /// Returns null when there is no interaction surface. While the mouse is over the surface, the
    /// live pointer is converted to media-normalised coordinates and also remembered. Otherwise the
    /// last remembered position is used, still marked isOverStage, and null is returned only if
    /// none was ever stored. The playhead is 0 when there is no session controller.
    /// </summary>
    public SceneDirectorStagePasteLocation? TryBuildCurrentPasteLocation()
    {
        if (InteractionSurface == null)
            return null;

        if (InteractionSurface.IsMouseOver)
        {
            var position = Mouse.GetPosition(InteractionSurface);
            var (xNorm, yNorm) = CanvasToMediaNorm(position.X, position.Y);
            RememberStagePointerNorm(xNorm, yNorm);
            return new SceneDirectorStagePasteLocation(
                xNorm,
                yNorm,
                isOverStage: true,
                playheadSeconds: _sessionController?.SessionState.PlayheadSeconds ?? 0d);
        }

        if (_hasLastStagePointerNorm)
        {
            return new SceneDirectorStagePasteLocation(
                _lastStagePointerXNorm,
                _lastStagePointerYNorm,
                isOverStage: true,
                playheadSeconds: _sessionController?.SessionState.PlayheadSeconds ?? 0d);
        }

        return null;
    }
    /// <summary>
    /// Draws nothing unless a visible preview with a target binding exists. Atmosphere previews are
    /// excluded first. Transition previews take their own path before the binding kind is
    /// considered. Only the Point, Rect and Circle kinds draw anything.
    /// </summary>
    private void DrawPreviewOverlay()
    {
        var preview = _sessionController?.SessionState.Preview;
        if (preview == null || !preview.HasVisiblePreview || preview.PreviewTargetBinding == null)
            return;

        if (IsAtmospherePreview(preview))
            return;

        var binding = preview.PreviewTargetBinding;
        // The accent falls back to a default colour when AccentHex is null. The fill is picked by
        // exact, case-sensitive string comparison of AccentHex against two specific values, with a
        // third value for every other accent.
        var accent = CreateBrush(preview.AccentHex ?? "#47DEFF");
        var fill = CreateBrush(preview.AccentHex == "#FFCB63"
            ? "#19FFCB63"
            : preview.AccentHex == "#A76BFF"
                ? "#1CA76BFF"
                : "#1647DEFF");

        if (IsTransitionPreview(preview))
        {
            DrawTransitionPreviewOverlay(accent, preview);
            return;
        }

        switch (binding.Kind)
        {
            case SceneDirectorTargetKind.Point:
                DrawPreviewPoint(binding, accent, fill, preview);
                break;
            case SceneDirectorTargetKind.Rect:
                DrawPreviewRect(binding, accent, fill, preview);
                break;
            case SceneDirectorTargetKind.Circle:
                DrawPreviewCircle(binding, accent, fill, preview);
                break;
        }
    }

    /// <summary>
    /// True if either effect id is an ambient effect, or if the support hint or label contains
    /// "atmosphere" in any letter case. Any single signal is enough.
    /// </summary>
    private static bool IsAtmospherePreview(SceneDirectorPreviewState preview)
    {
        return SceneDirectorAmbientLayerRules.IsAmbientEffectId(preview.PreviewEffectId)
               || SceneDirectorAmbientLayerRules.IsAmbientEffectId(preview.RenderedPreviewEffectId)
               || (!string.IsNullOrWhiteSpace(preview.PreviewSupportHint)
                   && preview.PreviewSupportHint.Contains("atmosphere", StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(preview.PreviewLabel)
                   && preview.PreviewLabel.Contains("atmosphere", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True if the explicit IsTransitionPreview flag is set, if the toy id contains "Transition",
    /// or if the hint or label contains "transition". All text matches ignore case.
    /// </summary>
    private static bool IsTransitionPreview(SceneDirectorPreviewState preview)
    {
        return preview.IsTransitionPreview
               || (!string.IsNullOrWhiteSpace(preview.PreviewToyId)
                   && preview.PreviewToyId.Contains("Transition", StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(preview.PreviewSupportHint)
                   && preview.PreviewSupportHint.Contains("transition", StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(preview.PreviewLabel)
                   && preview.PreviewLabel.Contains("transition", StringComparison.OrdinalIgnoreCase));
    }

    private void DrawTransitionPreviewOverlay(Brush accent, SceneDirectorPreviewState preview)
    {
        // Everything is laid out inside the visible media rectangle. A rectangle of 1 px or less
        // in either dimension draws nothing.
        var mediaRect = ResolveVisibleMediaRect();
        var overlayWidth = mediaRect.Width;
        var overlayHeight = mediaRect.Height;

        if (overlayWidth <= 1d || overlayHeight <= 1d)
        {
            return;
        }

        // Once a rendered transition preview exists, only its badge is drawn, replacing the guide
        // frame, diagonals and meta badge.
        if (preview.HasRenderedTransitionPreview)
        {
            DrawRenderedTransitionPreviewBadge(accent, preview);
            return;
        }

        // Every shape here sets IsHitTestVisible to false, so pointer input passes through the
        // overlay to the interaction surface beneath it.
        var guideRect = new Rectangle
        {
            Width = overlayWidth,
            Height = overlayHeight,
            Fill = CreateBrush("#33FFCB63"),
            Stroke = accent,
            StrokeThickness = 3,
            StrokeDashArray = new DoubleCollection { 10, 6 },
            RadiusX = 18,
            RadiusY = 18,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(guideRect, mediaRect.Left);
        Canvas.SetTop(guideRect, mediaRect.Top);
        OverlayCanvas.Children.Add(guideRect);

        // The first diagonal runs from 12%/88% to 88%/12% of the media rectangle. For a 1000×500
        // rectangle at the origin, that is (120,440) to (880,60).
        var diagonalA = new Line
        {
            X1 = mediaRect.Left + (overlayWidth * 0.12d),
            Y1 = mediaRect.Top + (overlayHeight * 0.88d),
            X2 = mediaRect.Left + (overlayWidth * 0.88d),
            Y2 = mediaRect.Top + (overlayHeight * 0.12d),
            Stroke = accent,
            StrokeThickness = 5,
            StrokeDashArray = new DoubleCollection { 14, 8 },
            IsHitTestVisible = false
        };
        OverlayCanvas.Children.Add(diagonalA);

        // The second diagonal is the same line shifted by 6% along both axes, which gives
        // (180,470) to (940,90) in the same example.
        var diagonalB = new Line
        {
            X1 = mediaRect.Left + (overlayWidth * 0.18d),
            Y1 = mediaRect.Top + (overlayHeight * 0.94d),
            X2 = mediaRect.Left + (overlayWidth * 0.94d),
            Y2 = mediaRect.Top + (overlayHeight * 0.18d),
            Stroke = CreateBrush("#99FFFFFF"),
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 7, 9 },
            IsHitTestVisible = false
        };
        OverlayCanvas.Children.Add(diagonalB);

        var badge = new Border
        {
            Background = CreateBrush("#E11C1406"),
            BorderBrush = accent,
            BorderThickness = new Thickness(1.4),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 7, 12, 7),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "TRANSITION PREVIEW",
                        Foreground = CreateBrush("#FFF2C46A"),
                        FontWeight = FontWeights.Bold,
                        FontSize = 13
                    },
                    new TextBlock
                    {
                        Text = BuildPreviewMetaLine(preview),
                        Foreground = CreateBrush("#EAF4FF"),
                        FontSize = 11
                    }
                }
            },
            IsHitTestVisible = false
        };
        // The badge is inset from the media rectangle's top-left corner by CtrlEdgeResizeHitPixels
        // on both axes.
        Canvas.SetLeft(badge, mediaRect.Left + CtrlEdgeResizeHitPixels);
        Canvas.SetTop(badge, mediaRect.Top + CtrlEdgeResizeHitPixels);
        OverlayCanvas.Children.Add(badge);
    }

    /// <summary>
    /// Draws two concentric circles around the projected point. Each shape is offset by half its
    /// size, 34 for the 68 px ring and 12 for the 24 px dot, so both are centred on the target.
    /// </summary>
    private void DrawPreviewPoint(SceneDirectorTargetBinding target, Brush accent, Brush fill, SceneDirectorPreviewState preview)
    {
        var point = MediaNormToCanvas(target.XNorm, target.YNorm);
        var x = point.X;
        var y = point.Y;

        var ring = new Ellipse
        {
            Width = 68,
            Height = 68,
            Stroke = accent,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 5, 4 },
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(ring, x - 34);
        Canvas.SetTop(ring, y - 34);
        OverlayCanvas.Children.Add(ring);

        var dot = new Ellipse
        {
            Width = 24,
            Height = 24,
            Stroke = accent,
            StrokeThickness = 1.6,
            Fill = fill,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(dot, x - 12);
        Canvas.SetTop(dot, y - 12);
        OverlayCanvas.Children.Add(dot);

        // The label anchor sits CtrlEdgeResizeHitPixels to the right of the point and 44 px above
        // it.
        DrawPreviewLabel(x + CtrlEdgeResizeHitPixels, y - 44, preview);
    }

    /// <summary>
    /// The rectangle comes from projecting the normalised binding into canvas space. The label
    /// anchor is 36 px above the rectangle but never higher than 10 px from the canvas top, so a
    /// top of 20 gives 10 rather than -16.
    /// </summary>
    private void DrawPreviewRect(SceneDirectorTargetBinding target, Brush accent, Brush fill, SceneDirectorPreviewState preview)
    {
        var rect = MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);
        var left = rect.Left;
        var top = rect.Top;
        var width = rect.Width;
        var height = rect.Height;

        var rectangle = new Rectangle
        {
            Width = width,
            Height = height,
            Stroke = accent,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            Fill = fill,
            RadiusX = 12,
            RadiusY = 12,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rectangle, left);
        Canvas.SetTop(rectangle, top);
        OverlayCanvas.Children.Add(rectangle);

        DrawPreviewLabel(left, Math.Max(10, top - 36), preview);
    }

    private void DrawPreviewCircle(SceneDirectorTargetBinding target, Brush accent, Brush fill, SceneDirectorPreviewState preview)
    {
        // Item1 of the projection is the centre point and Item2 is the radius in canvas pixels.
        // The ellipse is 2r wide and tall and offset by r, so it is centred on the target.
        var projected = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
        var circleCenter = projected.Item1;
        var circleRadius = projected.Item2;
        var centerX = circleCenter.X;
        var centerY = circleCenter.Y;

        var ellipse = new Ellipse
        {
            Width = circleRadius * 2,
            Height = circleRadius * 2,
            Stroke = accent,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            Fill = fill,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(ellipse, centerX - circleRadius);
        Canvas.SetTop(ellipse, centerY - circleRadius);
        OverlayCanvas.Children.Add(ellipse);

        // The label anchor is 20 px left of the centre and 34 px above the circle's top edge,
        // clamped to at least 10.
        DrawPreviewLabel(centerX - 20, Math.Max(10, centerY - circleRadius - 34), preview);
    }

    private void DrawPreviewLabel(double left, double top, string label)
    {
    }

    private void DrawPreviewLabel(double left, double top, SceneDirectorPreviewState preview)
    {
    }
    /// <summary>
    /// A blank label becomes "Preview". A label equal to "preview" in any case also becomes
    /// "Preview". Any other label is prefixed, so "Glow" gives "Preview · Glow".
    /// </summary>
    private static string BuildPreviewLabelText(SceneDirectorPreviewState preview)
    {
        var labelText = !string.IsNullOrWhiteSpace(preview.PreviewLabel)
            ? preview.PreviewLabel
            : "Preview";
        return string.Equals(labelText, "Preview", StringComparison.OrdinalIgnoreCase)
            ? "Preview"
            : $"Preview · {labelText}";
    }

    /// <summary>
    /// The timing hint is used when present. Otherwise the start and end seconds are formatted with
    /// two decimals, for example "1.50s → 3.25s". Direction and spread hints are then appended,
    /// each after " · ", whenever they are not blank.
    /// </summary>
    private static string BuildPreviewMetaLine(SceneDirectorPreviewState preview)
    {
        var timingText = string.IsNullOrWhiteSpace(preview.PreviewTimingHint)
            ? $"{preview.PreviewStartTimeSeconds:0.00}s → {preview.PreviewEndTimeSeconds:0.00}s"
            : preview.PreviewTimingHint;

        if (!string.IsNullOrWhiteSpace(preview.PreviewDirectionHint))
            timingText += $" · {preview.PreviewDirectionHint}";
        if (!string.IsNullOrWhiteSpace(preview.PreviewSpreadHint))
            timingText += $" · {preview.PreviewSpreadHint}";
        return timingText;
    }

    /// <summary>
    /// Adds the Strength, Size and Reach sliders under a "Quick controls" submenu. Reads fall back
    /// from one parameter key to another before using the default. Size reads "radius", then
    /// "Radius", then 0.18. Reach reads "Spread", then "Reach", then 0.35. Writes always go to the
    /// first key.
    /// </summary>
    private void AddStageQuickSliderControls(MenuItem menu, Guid eventId, SceneDirectorLocalEffectEvent localEffect)
    {
        var sliderSection = new MenuItem { Header = "Quick controls" };
        SceneDirectorContextMenuStyler.PrepareItem(this, sliderSection);

        // Each apply callback returns false when there is no event operations service, so the
        // stage is not resynced or notified in that case.
        AddStageSlider(sliderSection, eventId, "Strength", ReadStageParam(localEffect, "Intensity", 0.65d), 0d, 1d, "0%",
            value => _eventOperationsService?.SetSelectedLocalEffectParam("Intensity", value, 0, 1) ?? false);
        // Size has a floor of 0.03 both in the slider range and in the limits passed to the
        // service. Strength and Reach use 0 to 1.
        AddStageSlider(sliderSection, eventId, "Size", ReadStageParam(localEffect, "radius", ReadStageParam(localEffect, "Radius", 0.18d)), 0.03d, 1d, "0%",
            value => _eventOperationsService?.SetSelectedLocalEffectParam("radius", value, 0.03, 1) ?? false);
        AddStageSlider(sliderSection, eventId, "Reach", ReadStageParam(localEffect, "Spread", ReadStageParam(localEffect, "Reach", 0.35d)), 0d, 1d, "0%",
            value => _eventOperationsService?.SetSelectedLocalEffectParam("Spread", value, 0, 1) ?? false);

        sliderSection.Items.Add(new Separator());
        sliderSection.Items.Add(CreateStyledMenuItem("Reset controls", OnEventContextResetQuickControlsClick, eventId));
        menu.Items.Add(sliderSection);
    }

    /// <summary>
    /// Builds one menu row with a label, a slider, a value readout and a reset button. The initial
    /// value is clamped into [min, max], so 1.4 with a max of 1 starts the slider at 1.
    /// </summary>
    private void AddStageSlider(MenuItem parent, Guid eventId, string label, double value, double min, double max, string format, Func<double, bool> apply)
    {
        var valueText = new TextBlock
        {
            Width = 48,
            Foreground = new SolidColorBrush(Color.FromRgb(221, 248, 255)),
            FontSize = 11,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Text = FormatStageQuickValue(value, format)
        };

        // Value is set in the initializer, before the ValueChanged handler is attached, so
        // building the slider never calls apply.
        var slider = new Slider
        {
            Width = 150,
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(value, min, max),
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Each change first reselects the owning event and is dropped if that fails. The readout
        // updates even if apply then reports failure. Only a successful apply triggers a
        // coordinator sync and a stage-state notification.
        slider.ValueChanged += (_, args) =>
        {
            if (!SelectEventForQuickAction(eventId))
                return;

            valueText.Text = FormatStageQuickValue(args.NewValue, format);

            if (apply(args.NewValue))
            {
                _previewCoordinator?.SyncInteractiveState("Stage quick slider changed");
                NotifyStageStateChanged();
            }
        };

        var resetButton = new Button
        {
            Content = "↺",
            Width = 24,
            Height = 22,
            Padding = new Thickness(0),
            ToolTip = $"Reset {label.ToLowerInvariant()}",
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 203, 99)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(90, 59, 22))
        };

        // The reset button calls ResetSelectedQuickControls for the whole selected event, not just
        // this row's parameter. It reports the result through FinalizeQuickAction.
        resetButton.Click += (_, _) =>
        {
            if (!SelectEventForQuickAction(eventId))
                return;

            var reset = _eventOperationsService?.ResetSelectedQuickControls() == true;
            FinalizeQuickAction(reset ? "Controls reset." : "Controls could not be reset.");
        };

        var row = new DockPanel
        {
            LastChildFill = false,
            MinWidth = 280
        };
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = 70,
            Foreground = new SolidColorBrush(Color.FromRgb(169, 215, 234)),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(slider);
        row.Children.Add(valueText);
        row.Children.Add(resetButton);

        // StaysOpenOnClick keeps the context menu open while the row is being used.
        parent.Items.Add(new MenuItem { Header = row, StaysOpenOnClick = true });
    }

    private void OnEventContextResetQuickControlsClick(object sender, RoutedEventArgs e)
    {
        // Acts only when the sender is a MenuItem whose Tag is a Guid and that event can be
        // selected. Otherwise the click does nothing.
        if (sender is not MenuItem { Tag: Guid id }) return;
        if (!SelectEventForQuickAction(id)) return;

        var reset = _eventOperationsService?.ResetSelectedQuickControls() == true;
        FinalizeQuickAction(reset ? "Controls reset." : "Controls could not be reset.");
    }

    private void OnEventContextApplyToSimilarClick(object sender, RoutedEventArgs e)
    {
        // Uses the same Tag and selection guard as the reset handler. It copies the selected
        // event's quick controls to similar effects and reports whether any matching effect was
        // updated.
        if (sender is not MenuItem { Tag: Guid id }) return;
        if (!SelectEventForQuickAction(id)) return;

        var applied = _eventOperationsService?.ApplySelectedQuickControlsToSimilar() == true;
        FinalizeQuickAction(applied ? "Matching effects updated." : "No matching editable effects found.");
    }
}
