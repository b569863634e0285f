/*
 * Draws the scene director stage's overlay visuals onto OverlayCanvas and keeps its
 * rendered-preview frame layer in step with the session's preview state. Focus-area targets
 * (rectangles and circles) are mapped from their Norm coordinates into canvas pixels and drawn as
 * a body plus, when edit chrome applies, resize handles. Z-indexes stack unselected bodies (40)
 * below labels (45/85), selected bodies (70) and handles (120). Draft shapes follow the drag start
 * and current Norm positions during creation, and transition events become stacked badges. The
 * preview-layer methods share the active render key, frame index, loop start ticks and preview
 * timer, and each clears the rendered frame before any new sample is placed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorStage
    {
        /// <summary>
        /// Converts the target's Norm rectangle to canvas pixels, adds a Border body tagged with
        /// the target's Guid, and, when edit chrome applies, adds the corner handles and
        /// ctrl-resize hint zones on top. With chrome hidden the body drops to 0.20 opacity and
        /// shows no tooltip.
        /// </summary>
        private void DrawRectTarget(SceneDirectorTargetBinding target, bool selected)
        {
            var rect = MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);

            var left = rect.Left;
            var top = rect.Top;
            var width = rect.Width;
            var height = rect.Height;

            var border = new Border
            {
                ContextMenu = BuildTargetContextMenu(target.TargetId),
                Width = width,
                Height = height,
                Background = CreateBrush(selected ? "#220B292E" : "#180A1D28"),
                BorderBrush = selected ? CreateBrush("#47DEFF") : CreateBrush("#7A58FF"),
                BorderThickness = new Thickness(selected ? 2.2 : 1.4),
                CornerRadius = new CornerRadius(10),
                Tag = target.TargetId,
                Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
                ToolTip = ShouldShowTargetEditChrome(target, selected) ? "Drag to move focus area" : null,
                Opacity = ShouldShowTargetEditChrome(target, selected) ? 0.95 : 0.20
            };

            // Selected rect can be moved from anywhere inside the rectangle.
            // Keep this gesture below the edge/corner resize handles so resize still wins.
            border.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;

            // The body is positioned by its top-left corner. Selected bodies use z 70, so they sit
            // above unselected ones (40) but below handles (120), which keeps corner grabs ahead
            // of the move gesture.
            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);
            ApplyPlacementPassthrough(border);
            Panel.SetZIndex(border, selected ? 70 : 40);
            OverlayCanvas.Children.Add(border);

            // Handles are added after the body and carry a higher z-index, so a press on a corner
            // reaches the handle's handler rather than the body's move handler.
            if (ShouldShowTargetEditChrome(target, selected))
            {
                DrawCtrlResizeHintZones(target, rect);
                // Corners come from left/top plus width/height. For example, a rect at left 100,
                // top 50, width 200 and height 80 gets handles at (100,50), (300,50), (100,130)
                // and (300,130).
                DrawHandle(left, top, target.TargetId, SceneDirectorStageTargetHandleKind.RectTopLeft, selected);
                DrawHandle(left + width, top, target.TargetId, SceneDirectorStageTargetHandleKind.RectTopRight, selected);
                DrawHandle(left, top + height, target.TargetId, SceneDirectorStageTargetHandleKind.RectBottomLeft, selected);
                DrawHandle(left + width, top + height, target.TargetId, SceneDirectorStageTargetHandleKind.RectBottomRight, selected);
            }
        }

        /// <summary>
        /// MediaNormCircleToCanvas gives a pixel center and radius. The ellipse is sized to the
        /// diameter and offset by the radius so that its bounding box is centred on that point.
        /// </summary>
        private void DrawCircleTarget(SceneDirectorTargetBinding target, bool selected)
        {
            var result = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
            var center = result.Center;
            var radius = result.Radius;
            var centerX = center.X;
            var centerY = center.Y;
            var visualSize = radius * 2d;

            var ellipse = new Ellipse
            {
                ContextMenu = BuildTargetContextMenu(target.TargetId),
                Width = visualSize,
                Height = visualSize,
                Stroke = selected ? CreateBrush("#FFCB63") : CreateBrush("#7EF1FF"),
                StrokeThickness = selected ? 2.2 : 1.4,
                StrokeDashArray = selected ? new DoubleCollection { 6, 4 } : new DoubleCollection { 3, 4 },
                Fill = Brushes.Transparent,
                Tag = target.TargetId,
                Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
                ToolTip = ShouldShowTargetEditChrome(target, selected) ? "Drag to move focus area" : null,
                Opacity = ShouldShowTargetEditChrome(target, selected) ? 0.95 : 0.20
            };

            // Selected circle can be moved from anywhere inside the circle.
            // Resizing remains constrained to the right-edge radius handle.
            ellipse.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;

            // Worked case: center (320,180) and radius 40 give an 80x80 ellipse whose top-left is
            // at (280,140).
            Canvas.SetLeft(ellipse, centerX - radius);
            Canvas.SetTop(ellipse, centerY - radius);
            ApplyPlacementPassthrough(ellipse);
            Panel.SetZIndex(ellipse, selected ? 70 : 40);
            OverlayCanvas.Children.Add(ellipse);

            if (ShouldShowTargetEditChrome(target, selected))
            {
                DrawCtrlResizeHintZones(target, centerX, centerY, radius);
                // A circle has only one handle, placed at its rightmost point (centerX + radius,
                // centerY). This matches the horizontal SizeWE cursor that DrawHandle assigns to
                // CircleRadius.
                DrawHandle(centerX + radius, centerY, target.TargetId, SceneDirectorStageTargetHandleKind.CircleRadius, selected);
            }
        }

        /// <summary>
        /// The label text falls back to "Focus area" when Label is null or whitespace. The tooltip
        /// falls back to "Target" only when Label is null.
        /// </summary>
        private void DrawTargetLabel(SceneDirectorTargetBinding target, double left, double top, bool selected)
        {
            // Labels are compact affordance chrome, not the dominant stage object.
            var border = new Border
            {
                ContextMenu = BuildTargetContextMenu(target.TargetId),
                Background = CreateBrush(selected ? "#D1A528" : "#33B6CE"),
                BorderBrush = selected ? CreateBrush("#F4D56F") : CreateBrush("#7EF1FF"),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 4, 10, 4),
                Tag = target.TargetId,
                Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(target.Label) ? "Focus area" : target.Label,
                    Foreground = CreateBrush(selected ? "#10121C" : "#08101B"),
                    FontWeight = FontWeights.Bold,
                    FontSize = 12
                },
                ToolTip = target.Label ?? "Target"
            };

            border.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;

            // The caller's left/top are passed through the stage clamp helpers before use, so a
            // label near the media edge is moved rather than drawn where the helpers do not allow
            // it.
            Canvas.SetLeft(border, ClampLabelLeftToStage(left, 150));
            Canvas.SetTop(border, ClampLabelTopToStage(top));
            ApplyPlacementPassthrough(border);
            // Labels sit above target bodies in both states (45 over 40 unselected, 85 over 70
            // selected) but stay below handles at 120.
            Panel.SetZIndex(border, selected ? 85 : 45);
            OverlayCanvas.Children.Add(border);
        }

        /// <summary>
        /// Draws one round resize handle centred on the given point. Its Tag is a
        /// SceneDirectorStageTargetHandleTag carrying both the target id and the handle kind,
        /// unlike bodies and labels, which carry only the Guid, so
        /// OnTargetHandleMouseLeftButtonDown can tell which edge or corner was grabbed.
        /// </summary>
        private void DrawHandle(
            double centerX,
            double centerY,
            Guid targetId,
            SceneDirectorStageTargetHandleKind handleKind,
            bool selected)
        {
            // Diagonal corners pair up: TopLeft and BottomRight use NWSE, TopRight and BottomLeft
            // use NESW. Edge kinds use WE or NS, and any kind not listed falls back to the Hand
            // cursor.
            var cursor = handleKind switch
            {
                SceneDirectorStageTargetHandleKind.RectTopLeft => Cursors.SizeNWSE,
                SceneDirectorStageTargetHandleKind.RectBottomRight => Cursors.SizeNWSE,
                SceneDirectorStageTargetHandleKind.RectTopRight => Cursors.SizeNESW,
                SceneDirectorStageTargetHandleKind.RectBottomLeft => Cursors.SizeNESW,
                SceneDirectorStageTargetHandleKind.RectLeft => Cursors.SizeWE,
                SceneDirectorStageTargetHandleKind.RectRight => Cursors.SizeWE,
                SceneDirectorStageTargetHandleKind.RectTop => Cursors.SizeNS,
                SceneDirectorStageTargetHandleKind.RectBottom => Cursors.SizeNS,
                SceneDirectorStageTargetHandleKind.CircleRadius => Cursors.SizeWE,
                _ => Cursors.Hand
            };

            var toolTip = handleKind == SceneDirectorStageTargetHandleKind.CircleRadius
                ? "Drag to change radius"
                : "Drag to resize target";

            var handle = new Ellipse
            {
                Width = selected ? 14 : 12,
                Height = selected ? 14 : 12,
                Fill = CreateBrush("#0B1220"),
                Stroke = selected ? CreateBrush("#47DEFF") : CreateBrush("#7A58FF"),
                StrokeThickness = 2,
                Tag = new SceneDirectorStageTargetHandleTag(targetId, handleKind),
                Cursor = cursor,
                ToolTip = toolTip
            };

            handle.MouseLeftButtonDown += OnTargetHandleMouseLeftButtonDown;

            // Centering subtracts half the handle size. A selected 14 px handle at x = 300 gets
            // left 293, and an unselected 12 px one gets 294.
            Canvas.SetLeft(handle, centerX - (handle.Width * 0.5d));
            Canvas.SetTop(handle, centerY - (handle.Height * 0.5d));
            ApplyPlacementPassthrough(handle);
            Panel.SetZIndex(handle, 120);
            OverlayCanvas.Children.Add(handle);
        }

        /// <summary>
        /// Previews the shape being created from _dragStartXNorm/YNorm and _dragCurrentXNorm/YNorm
        /// according to _createMode. For any other mode nothing is drawn. Every draft visual has
        /// IsHitTestVisible false, so it never takes the mouse events of the drag that is producing
        /// it.
        /// </summary>
        private void DrawDraftShape()
        {
            if (_createMode == SceneDirectorStageCreateMode.Rect)
            {
                // Min and Abs make the rectangle valid for a drag in any direction. Start
                // (0.6,0.2) with current (0.4,0.5) gives left 0.4, top 0.2, width 0.2 and height
                // 0.3.
                var left = Math.Min(_dragStartXNorm, _dragCurrentXNorm);
                var top = Math.Min(_dragStartYNorm, _dragCurrentYNorm);
                var width = Math.Abs(_dragCurrentXNorm - _dragStartXNorm);
                var height = Math.Abs(_dragCurrentYNorm - _dragStartYNorm);
                var canvasRect = MediaNormRectToCanvas(left, top, width, height);

                var rect = new Rectangle
                {
                    Width = canvasRect.Width,
                    Height = canvasRect.Height,
                    Stroke = CreateBrush("#47DEFF"),
                    StrokeThickness = 1.6,
                    StrokeDashArray = new DoubleCollection { 5, 4 },
                    Fill = CreateBrush("#1200C8FF"),
                    IsHitTestVisible = false
                };

                // Draft shape also stays clipped to the actual source-media video rect.
                Canvas.SetLeft(rect, canvasRect.Left);
                Canvas.SetTop(rect, canvasRect.Top);
                OverlayCanvas.Children.Add(rect);
                return;
            }

            if (_createMode == SceneDirectorStageCreateMode.Circle)
            {
                // The circle is centred midway between start and current, and its radius is half
                // the larger of the two spans. Start (0.2,0.2) with current (0.5,0.3) gives center
                // (0.35,0.25) and radius 0.15.
                var centerX = (_dragStartXNorm + _dragCurrentXNorm) * 0.5d;
                var centerY = (_dragStartYNorm + _dragCurrentYNorm) * 0.5d;
                var radius = Math.Max(
                    Math.Abs(_dragCurrentXNorm - _dragStartXNorm),
                    Math.Abs(_dragCurrentYNorm - _dragStartYNorm)) * 0.5d;

                var circle = MediaNormCircleToCanvas(centerX, centerY, radius);
                var center = circle.Center;
                var radiusPixels = circle.Radius;

                var ellipse = new Ellipse
                {
                    Width = radiusPixels * 2d,
                    Height = radiusPixels * 2d,
                    Stroke = CreateBrush("#FFCB63"),
                    StrokeThickness = 1.6,
                    StrokeDashArray = new DoubleCollection { 5, 4 },
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false
                };

                // Draft circle preview follows the media rect, not the whole widget.
                Canvas.SetLeft(ellipse, center.X - radiusPixels);
                Canvas.SetTop(ellipse, center.Y - radiusPixels);
                OverlayCanvas.Children.Add(ellipse);
                return;
            }

            if (_createMode == SceneDirectorStageCreateMode.Transition)
            {
                // The transition line uses MediaNormToCanvasUnclamped rather than the rect/circle
                // converters used above, so its ends follow the pointer exactly as mapped.
                var start = MediaNormToCanvasUnclamped(_dragStartXNorm, _dragStartYNorm);
                var end = MediaNormToCanvasUnclamped(_dragCurrentXNorm, _dragCurrentYNorm);

                var line = new Line
                {
                    X1 = start.X,
                    Y1 = start.Y,
                    X2 = end.X,
                    Y2 = end.Y,
                    Stroke = CreateBrush("#FFCB63"),
                    StrokeThickness = 2.2,
                    StrokeDashArray = new DoubleCollection { 6, 4 },
                    IsHitTestVisible = false
                };

                OverlayCanvas.Children.Add(line);
                // The caption sits 8 px right of the line's end and 22 px above it, floored at y =
                // 8. An end at Y2 = 20 puts the caption at 8 instead of -2.
                DrawPreviewLabel(line.X2 + 8, Math.Max(8, line.Y2 - 22), "Transition gesture");
            }
        }

        /// <summary>
        /// Draws one badge per transition event from the session controller's visible events. A
        /// missing controller or a null list draws nothing, and events of other types are skipped.
        /// </summary>
        private void DrawTransitionBadges()
        {
            var visibleEvents = _sessionController?.GetStageVisibleEvents();
            if (visibleEvents == null)
            {
                return;
            }

            // offsetY counts only badges actually drawn, so badges stack without gaps at y = 16 +
            // 28·n. The third transition badge lands at y = 72.
            var offsetY = 0;
            foreach (var evt in visibleEvents)
            {
                if (evt is not SceneDirectorTransitionEvent transition)
                {
                    continue;
                }

                var border = new Border
                {
                    Background = CreateBrush("#D91B1620"),
                    BorderBrush = ResolveTransitionBadgeAccent(transition),
                    BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 4, 10, 4),
                    Child = new TextBlock
                    {
                        Text = BuildTransitionBadgeText(transition),
                        Foreground = CreateBrush("#FFF3D0"),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold
                    },
                    ToolTip = BuildTransitionBadgeToolTip(transition),
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(border, 16);
                Canvas.SetTop(border, 16 + (offsetY * 28));
                OverlayCanvas.Children.Add(border);
                offsetY++;
            }
        }

        /// <summary>
        /// Uses the same tests, in the same order, as ResolveTransitionFamilyLabel. The style token
        /// must match exactly, ignoring case, while the effect id only needs to contain the marker.
        /// A null token or id simply fails its test, and a transition matching both the tear and
        /// forward rules gets the tear accent.
        /// </summary>
        private Brush ResolveTransitionBadgeAccent(SceneDirectorTransitionEvent transition)
        {
            var style = transition.Gesture?.StyleToken;
            if (string.Equals(style, "DiagonalTear", StringComparison.OrdinalIgnoreCase)
                || transition.TransitionEffectId?.IndexOf("RevealTearMorph", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CreateBrush("#FF726A");
            }

            if (string.Equals(style, "ForwardPush", StringComparison.OrdinalIgnoreCase)
                || transition.TransitionEffectId?.IndexOf("CineForwardGate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CreateBrush("#47DEFF");
            }

            return CreateBrush("#FFCB63");
        }

        private static string BuildTransitionBadgeText(SceneDirectorTransitionEvent transition)
        {
            // The null-forgiving operator is sound here because the whitespace check has already
            // ruled out null.
            var label = string.IsNullOrWhiteSpace(transition.Label) ? "Transition" : transition.Label!;
            var family = ResolveTransitionFamilyLabel(transition);
            // With label "Intro", family "Tear" and a start of 3.456 s, the text reads "Intro ·
            // Tear · 3.46s".
            return $"{label} · {family} · {transition.StartTimeSeconds:0.00}s";
        }

        private static string BuildTransitionBadgeToolTip(SceneDirectorTransitionEvent transition)
        {
            // The style shows the gesture's StyleToken when it is non-blank and the family label
            // otherwise.
            var style = string.IsNullOrWhiteSpace(transition.Gesture?.StyleToken)
                ? ResolveTransitionFamilyLabel(transition)
                : transition.Gesture!.StyleToken!;
            // The direction prefers GestureToken, then DirectionalHint, then "Standard". Only null
            // falls through, so an empty string is shown as-is.
            var direction = transition.Gesture?.GestureToken ?? transition.DirectionalHint ?? "Standard";
            // The override counts only above 0.01 s. Otherwise the event's span is used, floored
            // at zero: start 2.0 and end 3.5 give 1.50s, and an end before the start gives 0.00s.
            var duration = transition.DurationSecondsOverride > 0.01
                ? transition.DurationSecondsOverride
                : Math.Max(0d, transition.EndTimeSeconds - transition.StartTimeSeconds);

            return $"Transition · {style} · {direction} · intensity {transition.Intensity:0.00} · {duration:0.00}s";
        }

        /// <summary>
        /// Tear is tested before Forward, so an event matching both reports "Tear". Anything
        /// matching neither is "Gate".
        /// </summary>
        private static string ResolveTransitionFamilyLabel(SceneDirectorTransitionEvent transition)
        {
            if (string.Equals(transition.Gesture?.StyleToken, "DiagonalTear", StringComparison.OrdinalIgnoreCase)
                || transition.TransitionEffectId?.IndexOf("RevealTearMorph", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Tear";
            }

            if (string.Equals(transition.Gesture?.StyleToken, "ForwardPush", StringComparison.OrdinalIgnoreCase)
                || transition.TransitionEffectId?.IndexOf("CineForwardGate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Forward";
            }

            return "Gate";
        }

        /// <summary>
        /// Stores the trimmed preview token, or null when it is blank, and records a deadline 900
        /// ms ahead in TickCount64 milliseconds. It then clears the rendered layer and resets the
        /// media presentation to the live MediaElement.
        /// </summary>
        public void ForceBaseMotionLayerResetForMotionSwap(string? baseMotionPreviewToken, string modeLabel, string reason)
        {
            _activeBaseMotionPreviewToken = string.IsNullOrWhiteSpace(baseMotionPreviewToken) ? null : baseMotionPreviewToken.Trim();
            _baseMotionRenderedPreviewSuppressUntilTicks = Environment.TickCount64 + 900;

            // The measured bullet-hole fault can happen when a stale sampled
            // rendered preview layer survives into a new Base Motion state.
            // Do not reset media playback, but clear the message-specific sampled
            // piece/background layer before the new preview boundary can sample it.
            StopRenderedPreviewTimer();
            // The timer is stopped before the frame is cleared, so that no tick of it is left
            // running against the cleared layer.
            ClearTransitionPreviewFrame();

            // Each named element is null-checked, so a missing one is skipped instead of throwing.
            // The still image's Source is released, not just hidden.
            if (PreviewMediaElement is not null)
            {
                PreviewMediaElement.Visibility = Visibility.Visible;
            }

            if (PreviewStillImage is not null)
            {
                PreviewStillImage.Source = null;
                PreviewStillImage.Visibility = Visibility.Collapsed;
            }

            if (MediaEmptyStateOverlay is not null)
            {
                MediaEmptyStateOverlay.Visibility = Visibility.Collapsed;
            }

            // The media tag is rewritten only for a non-blank mode label. Otherwise it keeps its
            // previous text.
            if (MediaTagText is not null && !string.IsNullOrWhiteSpace(modeLabel))
            {
                MediaTagText.Text = $"Live preview: {modeLabel.Trim()}";
            }

            Log.Information(
                "[SCENE_DIRECTOR_BASE_MOTION_LAYER_HARD_RESET] CardId={CardId} Mode={Mode} Reason={Reason} ActiveToken={ActiveToken} Media={Media} OverlayVisible={OverlayVisible}",
                _sessionController?.SessionState.ActiveCardId ?? "<none>",
                string.IsNullOrWhiteSpace(modeLabel) ? "<none>" : modeLabel.Trim(),
                string.IsNullOrWhiteSpace(reason) ? "Motion preview swapped" : reason.Trim(),
                _activeBaseMotionPreviewToken ?? "<none>",
                _mediaSource?.Path ?? "<none>",
                TransitionPreviewFrameImage?.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// A lighter reset than ForceBaseMotionLayerResetForMotionSwap. It only stops the timer and
        /// clears the frame, leaving the active token, the suppression deadline, the media element
        /// and the still image untouched.
        /// </summary>
        public void ClearRenderedPreviewLayerForMotionSwap(string reason)
        {
            StopRenderedPreviewTimer();
            ClearTransitionPreviewFrame();

            Log.Information(
                "[SCENE_DIRECTOR_BASE_MOTION_RENDERED_LAYER_CLEARED] CardId={CardId} Reason={Reason} Media={Media} ActiveToken={ActiveToken} PreviewVisible={PreviewVisible} PreviewBusy={PreviewBusy}",
                _sessionController?.SessionState.ActiveCardId ?? "<none>",
                string.IsNullOrWhiteSpace(reason) ? "Motion preview swapped" : reason.Trim(),
                _mediaSource?.Path ?? "<none>",
                _activeBaseMotionPreviewToken ?? "<none>",
                _sessionController?.SessionState.Preview.HasVisiblePreview ?? false,
                _sessionController?.SessionState.Preview.IsBusy ?? false);
        }

        public void RefreshRenderedPreviewLayerForCurrentState(string reason)
        {
            // Important lifecycle detail: this is a preview state surface, not a Canvas card.
            // When the stage is selected/deselected or the preview becomes ready later,
            // trigger one fresh sample from the current session state instead of waiting for
            // a rebuild-token change. Media position is never changed here.
            StopRenderedPreviewTimer();
            // The clear comes before the resample, so when UpdateTransitionPreviewPlaybackFrame
            // finds nothing allowed to show, the layer simply stays empty.
            ClearTransitionPreviewFrame();
            UpdateTransitionPreviewPlaybackFrame();

            LogStageInputDebug(
                "SD_RENDERED_PREVIEW_LAYER_RESYNC",
                $"{StageLogCardId}:{reason}:{_sessionController?.SessionState.Preview.HasVisiblePreview}:{_sessionController?.SessionState.Preview.IsBusy}",
                "[SD_RENDERED_PREVIEW_LAYER_RESYNC] CardId={CardId} Reason={Reason} PreviewVisible={PreviewVisible} PreviewBusy={PreviewBusy} RenderedLayerVisible={RenderedLayerVisible}",
                StageLogCardId,
                string.IsNullOrWhiteSpace(reason) ? "Preview state changed" : reason.Trim(),
                _sessionController?.SessionState.Preview.HasVisiblePreview ?? false,
                _sessionController?.SessionState.Preview.IsBusy ?? false,
                TransitionPreviewFrameImage?.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// Picks and shows the rendered frame for the current preview state through a chain of
        /// gates. No coordinator, a playhead outside the preview window, no resolvable frame set,
        /// or a render not allowed for the active Base Motion each stop the timer and clear the
        /// layer. Only the first and third of these log a skip.
        /// </summary>
        private void UpdateTransitionPreviewPlaybackFrame()
        {
            var preview = _sessionController?.SessionState.Preview;
            if (_previewCoordinator == null)
            {
                StopRenderedPreviewTimer();
                ClearTransitionPreviewFrame();
                LogTransitionPreviewPlaybackSkip(preview, "PreviewCoordinator is not attached to the stage.");
                return;
            }

            // Base Motion is message-indexed. A color/background preview may have a
            // wider rendered cache/range than the actual message text. While dragging
            // the stage playhead outside that text message, the stage must clear the
            // rendered layer instead of sampling a neighboring message's frame and mask.
            if (preview?.HasVisiblePreview == true && IsStagePlayheadOutsideRenderedPreviewWindow(preview))
            {
                // This exit is silent, unlike the missing-coordinator and unresolved-frame exits.
                StopRenderedPreviewTimer();
                ClearTransitionPreviewFrame();
                return;
            }

            // One call yields the ordered frames, the frame index for the playhead, and the render
            // key, kind, effect id, size, fps and status used by the checks and logs below.
            if (!TryResolveRenderedPreviewFrameSet(
                preview,
                out var orderedFrames,
                out var frameIndex,
                out var renderKey,
                out var kind,
                out var effectId,
                out var frames,
                out var width,
                out var height,
                out var fps,
                out var status))
            {
                StopRenderedPreviewTimer();
                ClearTransitionPreviewFrame();
                LogTransitionPreviewPlaybackSkip(preview, "Preview is not a rendered transition/local-effect preview yet.");
                return;
            }

            // A frame set that resolves but is not allowed for the active Base Motion preview is
            // cleared without logging.
            if (!IsRenderedPreviewFrameAllowedForActiveBaseMotion(preview, renderKey, kind))
            {
                StopRenderedPreviewTimer();
                ClearTransitionPreviewFrame();
                return;
            }

            // The timer keeps running only for a non-null preview that should both show and
            // animate as a local effect. Otherwise it is stopped, and the frame updates only when
            // this method is called again.
            if (preview is not null
                && ShouldShowRenderedLocalEffectPreview(preview)
                && ShouldAnimateRenderedLocalEffectPreview())
            {
                StartRenderedPreviewTimerIfNeeded();
            }
            else
            {
                StopRenderedPreviewTimer();
            }

            // _activeTransitionPreviewRenderKey still holds the previous render here, because it
            // is updated only after a frame is shown. Any new key, including the first after a
            // null one, therefore restarts the loop start ticks.
            if (!string.Equals(_activeTransitionPreviewRenderKey, renderKey, StringComparison.Ordinal))
            {
                _renderedPreviewLoopStartTicks = Environment.TickCount64;
            }

            // Cache hit: with the same key and index and an image already set, the bitmap is not
            // rebuilt. Visibility and the mask are still reapplied against the current preview.
            if (string.Equals(_activeTransitionPreviewRenderKey, renderKey, StringComparison.Ordinal)
                && _activeTransitionPreviewFrameIndex == frameIndex
                && TransitionPreviewFrameImage.Source is not null)
            {
                TransitionPreviewFrameImage.Visibility = Visibility.Visible;
                ApplyRenderedPreviewFrameMask(kind, preview);
                return;
            }

            // A null frame list is logged with a count of 0.
            if (orderedFrames is null || frameIndex < 0 || frameIndex >= orderedFrames.Count)
            {
                ClearTransitionPreviewFrame();
                LogTransitionPreviewPlaybackSkip(preview, $"Resolved frame index {frameIndex} outside available frame count {orderedFrames?.Count ?? 0}.");
                return;
            }

            // Conversion can return null. The layer is then cleared, and the warning is throttled
            // by ShouldRaiseStateChanged with a 5000 interval.
            var bitmap = CreateBitmapSourceFromFrame(orderedFrames[frameIndex]);
            if (bitmap is null)
            {
                ClearTransitionPreviewFrame();
                // _lastMediaDiagnosticTicks is shared with the lifecycle log below, so a decode
                // warning and a display log throttle each other.
                if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 5000))
                {
                    Log.Warning(
                        "[SD_RENDERED_PREVIEW_FRAME_DECODE_FAIL] CardId={CardId} Kind={Kind} Effect={EffectId} FrameIndex={FrameIndex} Frames={Frames} Width={Width} Height={Height} Status={Status} NextStep={NextStep}",
                        _sessionController?.SessionState.ActiveCardId ?? "<none>",
                        kind,
                        effectId,
                        frameIndex,
                        frames,
                        width,
                        height,
                        status ?? "<none>",
                        "Check RawFrame pixel format, byte length and WPF bitmap conversion.");
                }
                return;
            }

            // Key and index are recorded only after a frame is actually displayed. These are the
            // values the cache check above compares against on the next call.
            TransitionPreviewFrameImage.Source = bitmap;
            TransitionPreviewFrameImage.Visibility = Visibility.Visible;
            ApplyRenderedPreviewFrameMask(kind, preview);
            _activeTransitionPreviewRenderKey = renderKey;
            _activeTransitionPreviewFrameIndex = frameIndex;
            if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 5000))
            {
                // Preview lifecycle: this is the concrete render result being placed in the
                // stage.
                LogStageInputDebug(
                    "SD_PREVIEW_LIFECYCLE",
                    $"displayed:{StageLogCardId}:{kind}:{effectId}",
                    "[SD_PREVIEW_LIFECYCLE] Stage=Displayed CardId={CardId} Kind={Kind} Effect={EffectId} FrameIndex={FrameIndex} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} Playhead={Playhead:F3}s PreviewRange={Start:F3}s->{End:F3}s",
                    StageLogCardId,
                    kind,
                    effectId,
                    frameIndex,
                    frames,
                    width,
                    height,
                    fps,
                    _sessionController?.SessionState.PlayheadSeconds ?? 0,
                    preview?.PreviewStartTimeSeconds ?? 0,
                    preview?.PreviewEndTimeSeconds ?? 0);
            }
        }

        /// <summary>
        /// Allows 0.025 s of slack on both sides. For a window of 2.0–4.0 s, 1.98 and 4.02 count as
        /// inside, while 1.97 and 4.03 count as outside. Without a session controller the playhead
        /// defaults to the window start and so counts as inside.
        /// </summary>
        private bool IsStagePlayheadOutsideRenderedPreviewWindow(SceneDirectorPreviewState preview)
        {
            var playhead = _sessionController?.SessionState.PlayheadSeconds ?? preview.PreviewStartTimeSeconds;
            return playhead < preview.PreviewStartTimeSeconds - 0.025
                || playhead > preview.PreviewEndTimeSeconds + 0.025;
        }
    }
}
