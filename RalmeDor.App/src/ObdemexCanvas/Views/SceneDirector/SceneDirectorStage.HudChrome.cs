/*
 * Draws the director HUD layer on DirectorHudCanvas and handles the event context-menu quick
 * actions. The HUD shows a shot status summary, a caption for the selected target, look-audition
 * preview and drag hints with drop halos over renderable targets, and a timed toast with an Undo
 * button. Each Draw method builds new elements, adds them to DirectorHudCanvas, and returns early
 * when its driving state is absent. The drag hint reads the _directorDrag* fields, and the toast
 * reads the _directorToast* fields that the undo path writes. Every quick-action handler reads an
 * id from the clicked MenuItem's Tag, selects that event, calls _eventOperationsService, and
 * reports the outcome through FinalizeQuickAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaBrush = System.Windows.Media.Brush;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    // Director HUD bubbles, target drop halos and event quick-control menu handlers.
    public partial class SceneDirectorStage
    {
        /// <summary>
        /// Builds a one-line summary from the current timeline and pins it 14 px from the top-right
        /// corner; with no timeline nothing is drawn.
        /// </summary>
        private void DrawShotStatusHud()
        {
            SceneDirectorTimeline timeline = GetTimeline();
            if (timeline == null)
            {
                return;
            }

            int targetCount = timeline.Targets.Count;
            // Anything not sourced from Suggestion counts here, so Hybrid events are reported as
            // manual looks too.
            int manualLookCount = timeline.Events.Count(e => e.Source != SceneDirectorEventSource.Suggestion);
            // Counted independently of the manual count above, so a single event can appear in
            // both totals.
            int recipeMoveCount = timeline.Events.Count(IsRecipeGeneratedEvent);
            SceneDirectorPreviewState preview = _sessionController?.SessionState.Preview;
            // A visible preview takes precedence over a busy one; with no session controller or no
            // preview state both checks fail and the status reads "Ready".
            string state = preview?.HasVisiblePreview == true
                ? "Previewing"
                : preview?.IsBusy == true
                    ? "Preparing preview"
                    : "Ready";
            string text = $"Shot · {targetCount} targets · {manualLookCount} manual looks · {recipeMoveCount} recipe moves · {state}";
            Border hud = BuildDirectorHudBubble(
                text,
                "#DD0B1424",
                "#3547DEFF",
                "#DDEFFF",
                11.5,
                true);
            Canvas.SetRight(hud, 14);
            Canvas.SetTop(hud, 14);
            DirectorHudCanvas.Children.Add(hud);
        }

        /// <summary>
        /// Draws a caption next to the selected target, but only when a target resolves and passes
        /// the same ShouldRenderTarget filter the drop halos use.
        /// </summary>
        private void DrawSelectedTargetHud()
        {
            SceneDirectorTargetBinding target = ResolveSelectionTargetBinding();
            if (target == null || !ShouldRenderTarget(target))
            {
                return;
            }

            (double left, double top) = ResolveTargetAnchorCenter(target);
            // A missing session controller yields an empty list, which selects the "Drop or click
            // a look" subtitle instead of a count.
            List<SceneDirectorEventBase> effects = _sessionController?.GetStageVisibleEventsForTarget(target.TargetId).ToList()
                                                    ?? new List<SceneDirectorEventBase>();

            string eyebrow = string.IsNullOrWhiteSpace(target.Label) ? "Selected target" : target.Label.Trim();
            // Pluralises on the count: 1 gives "1 active look on this area.", 3 gives "3 active
            // looks on this area.".
            string subtitle = effects.Count > 0
                ? $"{effects.Count} active look{(effects.Count == 1 ? string.Empty : "s")} on this area."
                : "Drop or click a look to shape this area.";

            Border hud = new Border
            {
                Background = CreateBrush("#E60B1424"),
                BorderBrush = CreateBrush("#FFCB63"),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 7, 10, 7),
                IsHitTestVisible = false,
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = eyebrow,
                            Foreground = CreateBrush("#FFF1B4"),
                            FontWeight = FontWeights.Bold,
                            FontSize = 12
                        },
                        new TextBlock
                        {
                            Text = subtitle,
                            Foreground = CreateBrush("#DCE9FF"),
                            FontSize = 10.5,
                            Margin = new Thickness(0, 2, 0, 0)
                        }
                    }
                }
            };

            // Offsets the bubble right of the anchor by CtrlEdgeResizeHitPixels and 54 px above
            // it, then clamps using an assumed 220 x 64 size. For example, on an 800 px wide
            // canvas a desired left of 700 becomes 800 - 220 - 12 = 568.
            Canvas.SetLeft(hud, ClampHudLeft(left + CtrlEdgeResizeHitPixels, 220));
            Canvas.SetTop(hud, ClampHudTop(top - 54, 64));
            DirectorHudCanvas.Children.Add(hud);
        }

        /// <summary>
        /// Shows which look is being auditioned; it shares the 14 px inset with the status bubble
        /// but sits in the top-left corner instead of the top-right.
        /// </summary>
        private void DrawLookAuditionPreviewHud()
        {
            if (string.IsNullOrWhiteSpace(_directorPreviewLookName))
            {
                return;
            }

            string text = "Previewing " + _directorPreviewLookName;
            Border hud = BuildDirectorHudBubble(
                text,
                "#E6121B2D",
                "#6647DEFF",
                "#F2FBFF",
                12,
                true);
            Canvas.SetLeft(hud, 14);
            Canvas.SetTop(hud, 14);
            DirectorHudCanvas.Children.Add(hud);
        }

        /// <summary>
        /// Needs both a payload and a pointer position. The halos are added before the bubble, so
        /// the bubble, added later to the canvas, renders above them.
        /// </summary>
        private void DrawLookAuditionDragHud()
        {
            if (_directorDragPayload == null || !_directorDragPoint.HasValue)
            {
                return;
            }

            DrawDropTargetHighlights();
            // _directorDragCanDrop picks both the wording and the green versus amber colour pair
            // below.
            string text = _directorDragCanDrop
                ? "Drop " + _directorDragPayload.DisplayName + " to place it here."
                : "Drag " + _directorDragPayload.DisplayName + " onto a visible target.";
            Border hud = BuildDirectorHudBubble(
                text,
                _directorDragCanDrop ? "#E60D241F" : "#E6241A10",
                _directorDragCanDrop ? "#3FF1A3" : "#FFCB63",
                "#EEF7FF",
                11.5,
                true);
            // Places the hint 16 px right of the pointer and 46 px above it, clamped with an
            // assumed 260 x 44 size so it stays on screen near the edges.
            Canvas.SetLeft(hud, ClampHudLeft(_directorDragPoint.Value.X + 16, 260));
            Canvas.SetTop(hud, ClampHudTop(_directorDragPoint.Value.Y - 46, 44));
            DirectorHudCanvas.Children.Add(hud);
        }

        /// <summary>
        /// Draws a halo over every target that passes ShouldRenderTarget and highlights the one the
        /// drop would land on.
        /// </summary>
        private void DrawDropTargetHighlights()
        {
            SceneDirectorTimeline timeline = GetTimeline();
            if (timeline == null)
            {
                return;
            }

            // When no drag point is set, (-1, -1) is passed to the drop-target lookup.
            Point dragPoint = _directorDragPoint ?? new Point(-1, -1);
            SceneDirectorTargetBinding dropTarget = ResolveLookAuditionDropTarget(dragPoint);
            foreach (SceneDirectorTargetBinding target in timeline.Targets.Where(ShouldRenderTarget))
            {
                // Matches by TargetId; a null drop target makes every halo unhovered.
                bool hovered = dropTarget?.TargetId == target.TargetId;
                DrawTargetDropHalo(target, hovered);
            }
        }

        /// <summary>
        /// Shows the toast only while a title is set and the current UTC tick count is within
        /// _directorToastUntilTicks. Expiry is checked only when this method runs, so an expired
        /// toast disappears on the next redraw.
        /// </summary>
        private void DrawDirectorToastHud()
        {
            if (string.IsNullOrWhiteSpace(_directorToastTitle) || DateTime.UtcNow.Ticks > _directorToastUntilTicks)
            {
                return;
            }

            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A null body falls back to the generic placement message. An empty string is shown as
            // is because only null is replaced.
            content.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = _directorToastTitle,
                        Foreground = CreateBrush("#F4FFF8"),
                        FontWeight = FontWeights.Bold,
                        FontSize = 12.5
                    },
                    new TextBlock
                    {
                        Text = _directorToastBody ?? "Placed on the selected target.",
                        Foreground = CreateBrush("#CFE6FF"),
                        FontSize = 10.5,
                        Margin = new Thickness(0, 2, 12, 0)
                    }
                }
            });
            // The toast Border leaves hit testing on, unlike the other bubbles, so this Undo
            // button can receive clicks.
            content.Children.Add(BuildUndoToastButton());

            Border toast = new Border
            {
                Background = CreateBrush("#EA0E221C"),
                BorderBrush = CreateBrush("#3FF1A3"),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 8, 10, 8),
                Child = content
            };
            Canvas.SetLeft(toast, 14);
            Canvas.SetBottom(toast, 14);
            DirectorHudCanvas.Children.Add(toast);
        }

        private Button BuildUndoToastButton()
        {
            Button button = new Button
            {
                Content = "Undo",
                Padding = new Thickness(10, 5, 10, 5),
                MinWidth = 64,
                Style = GetChipButtonStyle(),
                Background = CreateBrush("#182E25"),
                BorderBrush = CreateBrush("#3FF1A3"),
                Foreground = CreateBrush("#F4FFF8"),
                Cursor = Cursors.Hand
            };
            button.Click += (_, _) => UndoLastDirectorHudAction();
            return button;
        }

        /// <summary>
        /// Shared factory for the non-interactive text bubbles; bold selects SemiBold rather than
        /// Bold.
        /// </summary>
        private Border BuildDirectorHudBubble(string text, string backgroundHex, string borderHex, string foregroundHex, double fontSize, bool bold)
        {
            // The text wraps at no less than 220 px, or 42% of the overlay width when that is
            // larger: a 1000 px overlay allows 420 px, and a 400 px overlay still allows 220 px.
            return new Border
            {
                Background = CreateBrush(backgroundHex),
                BorderBrush = CreateBrush(borderHex),
                BorderThickness = new Thickness(1.1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 6, 10, 6),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = CreateBrush(foregroundHex),
                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                    FontSize = fontSize,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = Math.Max(220, OverlayCanvas.ActualWidth * 0.42)
                }
            };
        }

        /// <summary>
        /// Hovered halos use a solid green accent and unhovered ones a translucent blue; target
        /// kinds other than Point, Rect and Circle draw no halo.
        /// </summary>
        private void DrawTargetDropHalo(SceneDirectorTargetBinding target, bool hovered)
        {
            MediaBrush accent = hovered ? CreateBrush("#3FF1A3") : CreateBrush("#3A47DEFF");
            switch (target.Kind)
            {
                case SceneDirectorTargetKind.Point:
                    DrawPointDropHalo(target, accent, hovered);
                    break;
                case SceneDirectorTargetKind.Rect:
                    DrawRectDropHalo(target, accent, hovered);
                    break;
                case SceneDirectorTargetKind.Circle:
                    DrawCircleDropHalo(target, accent, hovered);
                    break;
            }
        }

        private void DrawPointDropHalo(SceneDirectorTargetBinding target, MediaBrush accent, bool hovered)
        {
            // Points use only XNorm and YNorm, mapped from normalised media coordinates to canvas
            // pixels.
            Point anchor = MediaNormToCanvas(target.XNorm, target.YNorm);
            double left = anchor.X;
            double top = anchor.Y;
            // The ring grows from 48 to 64 px when hovered and stays centred on the anchor: an
            // anchor at (100, 100) gives a hovered ring whose top-left corner is at (68, 68).
            int size = hovered ? 64 : 48;
            Ellipse halo = new Ellipse
            {
                Width = size,
                Height = size,
                Stroke = accent,
                StrokeThickness = hovered ? 2.4 : 1.4,
                StrokeDashArray = hovered ? null : new DoubleCollection { 5, 4 },
                Fill = CreateBrush(hovered ? "#223FF1A3" : "#1047DEFF"),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(halo, left - size * 0.5);
            Canvas.SetTop(halo, top - size * 0.5);
            DirectorHudCanvas.Children.Add(halo);
        }

        private void DrawRectDropHalo(SceneDirectorTargetBinding target, MediaBrush accent, bool hovered)
        {
            Rect rect = MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);
            // Each side is at least 24 px so tiny targets remain visible. The top-left corner is
            // not moved, so an enlarged halo extends right and down from the target's corner.
            Rectangle halo = new Rectangle
            {
                Width = Math.Max(24, rect.Width),
                Height = Math.Max(24, rect.Height),
                Stroke = accent,
                StrokeThickness = hovered ? 2.4 : 1.4,
                StrokeDashArray = hovered ? null : new DoubleCollection { 7, 5 },
                RadiusX = 12,
                RadiusY = 12,
                Fill = CreateBrush(hovered ? "#203FF1A3" : "#0E47DEFF"),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(halo, rect.Left);
            Canvas.SetTop(halo, rect.Top);
            DirectorHudCanvas.Children.Add(halo);
        }

        private void DrawCircleDropHalo(SceneDirectorTargetBinding target, MediaBrush accent, bool hovered)
        {
            (Point center, double radius) = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
            // The radius is raised to at least CtrlEdgeResizeHitPixels so small circles still show
            // a usable halo; the ellipse is then positioned by its bounding square around the
            // centre.
            double visualRadius = Math.Max(CtrlEdgeResizeHitPixels, radius);
            Ellipse halo = new Ellipse
            {
                Width = visualRadius * 2,
                Height = visualRadius * 2,
                Stroke = accent,
                StrokeThickness = hovered ? 2.4 : 1.4,
                StrokeDashArray = hovered ? null : new DoubleCollection { 7, 5 },
                Fill = CreateBrush(hovered ? "#203FF1A3" : "#0E47DEFF"),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(halo, center.X - visualRadius);
            Canvas.SetTop(halo, center.Y - visualRadius);
            DirectorHudCanvas.Children.Add(halo);
        }

        /// <summary>
        /// Keeps a left coordinate between 8 and the canvas width minus the expected width minus
        /// 12. The upper bound never drops below 8, so on a canvas narrower than the bubble the
        /// result is pinned at 8.
        /// </summary>
        private double ClampHudLeft(double desiredLeft, double expectedWidth)
        {
            double maxLeft = Math.Max(8, OverlayCanvas.ActualWidth - expectedWidth - 12);
            return Math.Min(Math.Max(8, desiredLeft), maxLeft);
        }

        /// <summary>
        /// Same clamp vertically: with a 600 px tall canvas and expected height 64, a desired top
        /// of -20 becomes 8 and 590 becomes 524.
        /// </summary>
        private double ClampHudTop(double desiredTop, double expectedHeight)
        {
            double maxTop = Math.Max(8, OverlayCanvas.ActualHeight - expectedHeight - 12);
            return Math.Min(Math.Max(8, desiredTop), maxTop);
        }

        /// <summary>
        /// An event counts as recipe-generated when its string metadata holds any one of the three
        /// recipe keys; null metadata means it does not.
        /// </summary>
        private static bool IsRecipeGeneratedEvent(SceneDirectorEventBase sceneEvent)
        {
            return sceneEvent.ProjectionStringMetadata != null &&
                   (sceneEvent.ProjectionStringMetadata.ContainsKey("RecipeKey") ||
                    sceneEvent.ProjectionStringMetadata.ContainsKey("RecipeApplyId") ||
                    sceneEvent.ProjectionStringMetadata.ContainsKey("CreatedByRecipe"));
        }

        /// <summary>
        /// On failure or with no command coordinator, only a 2-second "Nothing to undo" toast is
        /// set and the HUD chrome is refreshed. On success the preview is resynced, a 3-second
        /// toast is set, the whole stage is refreshed and a state change is notified.
        /// </summary>
        private void UndoLastDirectorHudAction()
        {
            if (_commandCoordinator == null || !_commandCoordinator.Undo())
            {
                _directorToastTitle = "Nothing to undo";
                _directorToastBody = "The latest look is already safe.";
                // The expiry is an absolute UTC tick count, compared later in
                // DrawDirectorToastHud.
                _directorToastUntilTicks = DateTime.UtcNow.Ticks + TimeSpan.FromSeconds(2).Ticks;
                RefreshDirectorHudChrome();
                return;
            }

            // The preview is resynced before the stage refresh, so the redraw reflects the state
            // after the undo.
            _previewCoordinator?.SyncInteractiveState("Look audition undo");
            _directorToastTitle = "Last look undone";
            _directorToastBody = "Your shot is back to the previous state.";
            _directorToastUntilTicks = DateTime.UtcNow.Ticks + TimeSpan.FromSeconds(3).Ticks;
            RefreshStage();
            NotifyStageStateChanged(false);
        }

        /// <summary>
        /// Context-menu items carry the event id as a Guid Tag; any other sender or tag type is
        /// ignored. This item only selects the event and reports it.
        /// </summary>
        private void OnEventContextEditInInspectorClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            // Each handler stops silently when the event cannot be selected, because the
            // operations below act on the current selection rather than on an id.
            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            FinalizeQuickAction("Effect selected.");
        }

        private void OnEventContextDurationLongerClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Lengthens by a quarter second. A null service is treated as failure and produces the
            // "could not" message.
            bool ok = _eventOperationsService?.NudgeSelectedEventDurationSeconds(0.25) == true;
            FinalizeQuickAction(ok ? "Duration increased." : "Duration could not be increased.");
        }

        private void OnEventContextDurationShorterClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Shortens by a quarter second; the result flag alone picks the status text.
            bool ok = _eventOperationsService?.NudgeSelectedEventDurationSeconds(-0.25) == true;
            FinalizeQuickAction(ok ? "Duration reduced." : "Duration could not be reduced.");
        }

        private void OnEventContextIntensityStrongerClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Raises intensity by 0.1; on failure the message says strength cannot be changed
            // here.
            bool ok = _eventOperationsService?.NudgeSelectedEventIntensity(0.1) == true;
            FinalizeQuickAction(ok ? "Strength increased." : "Strength cannot be changed here.");
        }

        private void OnEventContextIntensitySofterClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            bool ok = _eventOperationsService?.NudgeSelectedEventIntensity(-0.1) == true;
            FinalizeQuickAction(ok ? "Strength reduced." : "Strength cannot be changed here.");
        }

        private void OnEventContextToggleLockClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Toggles the lock on the selected event rather than setting a fixed state, so
            // repeated clicks alternate.
            bool ok = _eventOperationsService?.ToggleLockSelectedEvent() == true;
            FinalizeQuickAction(ok ? "Lock changed." : "Lock could not be changed.");
        }

        /// <summary>
        /// Replacement items carry a SceneDirectorStageToyReplaceTag holding both the event id to
        /// select and the toy id to apply.
        /// </summary>
        private void OnEventContextReplaceToyClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: SceneDirectorStageToyReplaceTag tag })
            {
                return;
            }

            if (!SelectEventForQuickAction(tag.EventId))
            {
                return;
            }

            bool ok = _eventOperationsService?.ReplaceSelectedEventToy(tag.ToyId) == true;
            FinalizeQuickAction(ok ? "Effect changed." : "Effect could not be changed.");
        }

        /// <summary>
        /// async void handler: after a successful replacement it awaits the audition start on the
        /// UI context, so the final status message is reported only after that start completes.
        /// </summary>
        private async void OnEventContextReplaceTransitionClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: SceneDirectorStageTransitionReplaceTag tag })
            {
                return;
            }

            if (!SelectEventForQuickAction(tag.EventId))
            {
                return;
            }

            bool ok = _eventOperationsService?.ReplaceSelectedTransitionEffect(tag.EffectId) == true;
            if (ok && _previewCoordinator != null)
            {
                // The event is looked up again after the replacement, so the audition plays the
                // updated event.
                SceneDirectorEventBase auditionEvent = ResolveEventForStageQuickAction(tag.EventId);
                if (auditionEvent != null)
                {
                    await _previewCoordinator.StartEventAuditionAsync(auditionEvent).ConfigureAwait(true);
                }
            }

            FinalizeQuickAction(ok ? "Transition changed." : "Transition could not be changed.");
        }

        /// <summary>
        /// Prefers the session's visible event and falls back to the raw timeline lookup; with
        /// neither available the result is null.
        /// </summary>
        private SceneDirectorEventBase ResolveEventForStageQuickAction(Guid eventId)
        {
            return _sessionController?.FindVisibleEvent(eventId)
                   ?? GetTimeline()?.FindEvent(eventId);
        }

        /// <summary>
        /// Builds a non-clickable menu entry, usable as a header line.
        /// </summary>
        private static MenuItem CreateDisabledMenuItem(string header)
        {
            return new MenuItem
            {
                Header = header,
                IsEnabled = false
            };
        }

        /// <summary>
        /// Builds a label such as "Glow · Manual · 1.50s · locked"; a null event gives the generic
        /// "Event quick control".
        /// </summary>
        private string BuildEventContextHeader(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent == null)
            {
                return "Event quick control";
            }

            // Without a label, the first 8 characters of the "D"-formatted GUID are used, which is
            // its first hexadecimal group.
            string label = string.IsNullOrWhiteSpace(sceneEvent.Label)
                ? sceneEvent.EventId.ToString("D")[..8]
                : sceneEvent.Label.Trim();
            // Negative durations are shown as 0.00s.
            double duration = Math.Max(0, sceneEvent.DurationSeconds);
            // Any source other than Suggestion or Hybrid is labelled Manual, matching the manual
            // count in the status HUD.
            string source = sceneEvent.Source switch
            {
                SceneDirectorEventSource.Suggestion => "Suggestion",
                SceneDirectorEventSource.Hybrid => "Hybrid",
                _ => "Manual"
            };
            string lockBadge = sceneEvent.LockState switch
            {
                SceneDirectorEventLockState.Locked => " · locked",
                SceneDirectorEventLockState.Protected => " · protected",
                _ => string.Empty
            };

            return $"{label} · {source} · {duration:0.00}s{lockBadge}";
        }

        private void OnEventContextRadiusLargerClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Passes the parameter name "radius" exactly as written with a step of +0.05 plus
            // three further numeric arguments that the smaller-radius handler repeats unchanged.
            bool ok = _eventOperationsService?.NudgeSelectedLocalEffectParam("radius", +0.05, 0.18, 0.04, 0.86) == true;
            FinalizeQuickAction(ok ? "Size increased." : "Size cannot be changed here.");
        }

        private void OnEventContextRadiusSmallerClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Mirror of the larger-radius handler with the step negated.
            bool ok = _eventOperationsService?.NudgeSelectedLocalEffectParam("radius", -0.05, 0.18, 0.04, 0.86) == true;
            FinalizeQuickAction(ok ? "Size reduced." : "Size cannot be changed here.");
        }

        private void OnEventContextSpreadLargerClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // The "Spread" key is capitalised, unlike "radius", and is sent to the service as is,
            // with its own trailing arguments 0.30, 0 and 1.
            bool ok = _eventOperationsService?.NudgeSelectedLocalEffectParam("Spread", +0.05, 0.30, 0d, 1d) == true;
            FinalizeQuickAction(ok ? "Reach increased." : "Reach cannot be changed here.");
        }

        private void OnEventContextSpreadSmallerClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: Guid eventId })
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Mirror of the larger-spread handler with the step negated; the UI calls this setting
            // "Reach".
            bool ok = _eventOperationsService?.NudgeSelectedLocalEffectParam("Spread", -0.05, 0.30, 0d, 1d) == true;
            FinalizeQuickAction(ok ? "Reach reduced." : "Reach cannot be changed here.");
        }

    }
}
