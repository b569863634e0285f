/*
 * Builds the stage's guidance and summary strings, refreshes the stage chrome, draws the chips for
 * stacked events beside the selected target, and turns a right-click on the overlay into a context
 * menu. Every method reads the timeline and session state held by _sessionController, and each one
 * copes with a null controller or timeline by falling back to defaults. RefreshStageChrome pushes
 * the text builders' output into the named text blocks and updates the button highlights.
 * DrawTargetStackChips and the lane resolvers add elements straight into OverlayCanvas, so the
 * canvas must already have its ActualWidth and ActualHeight. Right-click handling resolves a
 * target first and then chooses a menu based on how many of its events are visible on the stage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

/// <summary>
/// <c>SceneDirectorStage</c> is the central visual surface of the Scene Director shell.
///
/// The stage does not simply preview media; it turns decomposed media into an editable
/// directing canvas where authored events can be visualized, selected and refined.
///
/// Primary responsibilities:
/// - host the selected image or video preview
/// - expose stage mode switching between select/move and point/rect/circle/transition creation
/// - render existing stage-visible events as overlay geometry or stage chips
/// - translate stage pointer interactions into selection, movement and event creation requests
/// - coordinate stage editing with timeline setup through the session controller
///
/// This stage is the main spatial authoring surface for the first director workspace.
/// </summary>
public partial class SceneDirectorStage : UserControl
{
    /// <summary>
    /// Returns guidance text tuned to the current preview, selection, placement and mood state.
    /// </summary>
    private string BuildHintText()
    {
        // The checks run in priority order and the first match wins. Stage editability comes
        // before everything else, so a stage without a real preview never shows the armed or
        // selection hints.
        if (!CanEditStageSurface())
            return "This stage needs a real story preview before you can place areas. " +
                   "Create or load an image or video first, then direct the scene on top of it.";

        // The preview label falls back to the toy id and then to the literal "Toy", so the message
        // never contains an empty name.
        var preview = _sessionController?.SessionState.Preview;
        if (preview?.HasVisiblePreview == true)
            return $"Preview active: {preview.PreviewLabel ?? preview.PreviewToyId ?? "Toy"}. " +
                   "Hover another toy to replace it or move away to clear it.";

        // An active move or resize drag outranks an armed mood or attention placement, because the
        // drag is what the pointer is doing at that moment.
        if (_targetEditMode == SceneDirectorStageTargetEditMode.Move)
            return "Drag the selected area to move it. Release to keep the new position.";

        if (_targetEditMode == SceneDirectorStageTargetEditMode.Resize)
            return "Drag the edge to resize this area. Release to keep the new shape.";

        // Mood is checked before attention, so if both ids are armed the user sees only the mood
        // message.
        if (!string.IsNullOrWhiteSpace(_armedMoodId))
            return "Mood placement is armed. Use the current Point, Rect or Circle mode on the real stage surface " +
                   "to place the guided zone directly in the shot.";

        if (!string.IsNullOrWhiteSpace(_armedAttentionId))
            return "Attention placement is armed. Use the current Point, Rect or Circle mode on the real stage surface " +
                   "to mark where the viewer should look.";

        if (_sessionController?.SessionState.IsCompareMode == true)
            return "Compare mode is active. The stage isolates the current selection so you can judge one moment " +
                   "without the rest of the scene fighting for attention.";

        // The timeline counts as empty only when all four collections are empty. A null timeline
        // also counts as empty, because each count falls back to 0.
        var timeline = GetTimeline();
        if ((timeline?.Targets.Count ?? 0) == 0 &&
            (timeline?.Events.Count ?? 0) == 0 &&
            (timeline?.MoodFields.Count ?? 0) == 0 &&
            (timeline?.AttentionFields.Count ?? 0) == 0)
        {
            return "Nothing is selected yet. Place a focus area first, then use toys, behaviors, mood, " +
                   "or attention to shape the shot.";
        }

        // A selected mood field takes precedence over a selected attention field when both
        // resolve.
        if (GetSelectedMoodField() != null)
            return "The selected mood field guides the emotional tone around this area. Adjust it from the inspector " +
                   "or clear it if it no longer helps the shot.";

        if (GetSelectedAttentionField() != null)
            return "The selected attention field pulls viewer focus toward this area. Use it as guidance, " +
                   "not as a replacement for concrete events.";

        // When no placement is armed the stage is in Select/Move, so the create-mode text below is
        // reached only while a tool is armed.
        if (!_isPlacementArmed)
            return "Select/Move is active. Click areas or look chips to edit them, drag selected areas to move them, " +
                   "right-click for quick actions. Add tools are one-shot.";

        // Any create mode not listed here falls through to the generic prompt.
        return _createMode switch
        {
            SceneDirectorStageCreateMode.Point => "Point tool armed. Click empty image space once. Existing areas still select/move first.",
            SceneDirectorStageCreateMode.Rect => "Rectangle tool armed. Drag empty image space. Existing areas stay editable.",
            SceneDirectorStageCreateMode.Circle => "Circle tool armed. Drag empty image space. Press Esc to cancel.",
            SceneDirectorStageCreateMode.Transition => "Transition tool armed. Drag a clean gesture near the intended scene change. Press Esc to cancel.",
            _ => "Select a stage mode to begin."
        };
    }

    /// <summary>
    /// Builds the compact count summary shown inside the on-stage overlay card.
    /// </summary>
    private string BuildOverlaySummaryText()
    {
        // Every count falls back to 0 and the playhead falls back to 0.0, so the summary always
        // renders even before a session is attached.
        var timeline = GetTimeline();
        var preview = _sessionController?.SessionState.Preview;
        var sessionState = _sessionController?.SessionState;
        var targetCount = timeline?.Targets.Count ?? 0;
        var eventCount = timeline?.Events.Count ?? 0;
        var moodCount = timeline?.MoodFields.Count ?? 0;
        var attentionCount = timeline?.AttentionFields.Count ?? 0;
        // Only merged visible events whose Source is Suggested are counted. Authored events on the
        // timeline are counted separately in eventCount.
        var suggestionCount = sessionState?.MergeResult?.VisibleEvents?.Count(x => x.Source == SceneDirectorEventSource.Suggested) ?? 0;
        var playhead = sessionState?.PlayheadSeconds ?? 0d;
        var selectedTarget = ResolveSelectionTargetBinding();
        // Stack is the number of stage-visible events on the selected target, and it is 0 when
        // nothing is selected. For example, a target with three stage-visible events shows "Stack
        // 3".
        var stackCount = selectedTarget == null ? 0 : _sessionController?.GetStageVisibleEventsForTarget(selectedTarget.TargetId)?.Count ?? 0;
        // A visible preview outranks a busy preview, so a preview that is both visible and busy
        // reads as "Preview <label>".
        var previewSummary = preview?.HasVisiblePreview == true
            ? $"Preview {preview.PreviewLabel ?? preview.PreviewToyId ?? "Toy"}"
            : preview?.IsBusy == true
                ? "Preview busy"
                : "Preview idle";

        // The playhead is formatted to two decimals, so 3.456 seconds appears as "3.46s".
        return $"Targets {targetCount} · Events {eventCount} · Stack {stackCount} · Mood {moodCount} · Attention {attentionCount} · Suggestions {suggestionCount} · {previewSummary} · {playhead:0.00}s";
    }

    private string BuildFooterHintText()
    {
        // Editability is checked first, then active playback, then an armed loop, and the
        // linked-tools tip is the fallback.
        if (!CanEditStageSurface())
            return "The stage is ready, but it is waiting for a real story preview before manual directing starts.";

        if (_isPlaying)
            return "Playback is running. Pause to place or compare precise edits, or keep playing to judge rhythm and timing in motion.";

        if (_sessionController?.SessionState.IsLoopArmed == true)
            return "Loop preview is armed. Small playback sections repeat so you can judge local timing without scrubbing the whole story.";

        return "Tip: stage selection, right-click quick actions, inspector tools and the event list stay linked " +
               "so you can keep shaping the same shot without losing focus.";
    }

    private string BuildPlaybackHintText()
    {
        // Both a null media source and a source that reports it does not exist produce the
        // create-or-load tip.
        if (_mediaSource == null || !_mediaSource.Exists())
            return "Tip: create or load a story preview first, then direct the scene on top of the real image or video.";

        // Video sources get tips that depend on whether playback is running. Any other existing
        // media gets the image-oriented tip.
        if (_mediaSource.IsVideo)
        {
            if (!_isPlaying)
                return "Tip: choose a spot, preview a move, then paint the timing below.";

            return "Tip: pause to place precise areas, or let it play to judge the rhythm of your changes in motion.";
        }

        return "Tip: pick a focus area, preview a move, then refine the feeling of the shot from the inspector.";
    }

    private void RefreshStageChrome()
    {
        // When editor chrome is suppressed, the overlay is hidden and also stops receiving hit
        // tests, so its chips and handles cannot be clicked while they are invisible.
        var suppressStageEditorChrome = ShouldSuppressStageEditorChrome();
        OverlayCanvas.Opacity = suppressStageEditorChrome ? 0d : 1d;
        OverlayCanvas.IsHitTestVisible = !suppressStageEditorChrome;
        CreateModeText.Text = _isPlacementArmed
            ? $"Tool armed: {GetCreateModeSummary()} · one-shot"
            : "Mode: Select / Move";
        SelectionText.Text = BuildSelectionText();
        StageHintText.Text = string.Empty;
        StageOverlaySummaryText.Text = BuildOverlaySummaryText();
        StageFooterHintText.Text = string.Empty;
        PlaybackHintText.Text = BuildPlaybackHintText();
        RefreshDirectorHudChrome();
        // The Select button is lit whenever no tool is armed. Otherwise only the button matching
        // _createMode is lit, and with an unlisted create mode none of the add buttons is lit.
        ApplyModeButtonState(SelectModeButton, !_isPlacementArmed);
        ApplyModeButtonState(PointModeButton, _isPlacementArmed && _createMode == SceneDirectorStageCreateMode.Point);
        ApplyModeButtonState(RectModeButton, _isPlacementArmed && _createMode == SceneDirectorStageCreateMode.Rect);
        ApplyModeButtonState(CircleModeButton, _isPlacementArmed && _createMode == SceneDirectorStageCreateMode.Circle);
        ApplyModeButtonState(TransitionModeButton, _isPlacementArmed && _createMode == SceneDirectorStageCreateMode.Transition);
        // Clear Selection is enabled only when the selection state reports a selection. A null
        // selection state disables it.
        ClearSelectionButton.IsEnabled = GetSelectionState()?.HasSelection == true;
        // Play/Pause and Restart require video media that has finished loading, so they stay
        // disabled for still images.
        PlayPauseButton.IsEnabled = _mediaSource?.IsVideo == true && _isMediaReady;
        RestartButton.IsEnabled = _mediaSource?.IsVideo == true && _isMediaReady;
        PlayPauseButton.Content = _isPlaying ? "Pause" : "Play";
        // The playback highlight is applied after the content swap, so the Pause label carries the
        // active colours while the media plays.
        ApplyPlaybackButtonState(PlayPauseButton, _isPlaying);
        UpdateTransitionPreviewPlaybackFrame();
    }

    /// <summary>
    /// Converts target kind into compact chip/inspector language.
    /// </summary>
    private static string BuildTargetKindText(SceneDirectorTargetKind kind)
    {
        // Any kind not listed here is shown as the generic word "target".
        return kind switch
        {
            SceneDirectorTargetKind.Point => "point",
            SceneDirectorTargetKind.Rect => "rect",
            SceneDirectorTargetKind.Circle => "circle",
            _ => "target"
        };
    }

    /// <summary>
    /// Applies the stage playback highlight without rebuilding the whole mode-button state.
    /// </summary>
    private static void ApplyPlaybackButtonState(Button button, bool isActive)
    {
        // The active state assigns new local brushes on each call. The inactive state removes them
        // with ClearValue instead of setting fixed colours, so the button returns to whatever its
        // style provides.
        if (isActive)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(255, 176, 82));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 209, 138));
            button.Foreground = new SolidColorBrush(Color.FromRgb(24, 16, 6));
            return;
        }

        button.ClearValue(Button.BackgroundProperty);
        button.ClearValue(Button.BorderBrushProperty);
        button.ClearValue(Button.ForegroundProperty);
    }

    /// <summary>
    /// Applies the fixed select/add mode highlight.
    /// </summary>
    private static void ApplyModeButtonState(Button button, bool isActive)
    {
        // The active mode colour is used for both the background and the border, which makes the
        // lit button read as a single block. The inactive path clears the same three properties
        // that the active path sets.
        if (isActive)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(109, 92, 255));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(109, 92, 255));
            button.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            return;
        }

        button.ClearValue(Button.BackgroundProperty);
        button.ClearValue(Button.BorderBrushProperty);
        button.ClearValue(Button.ForegroundProperty);
    }
    /// <summary>
    /// Draws the stacked-event chips beside the selected target, up to five at a time.
    /// </summary>
    private void DrawTargetStackChips()
    {
        // Chips are drawn only for a resolved selected target with a controller present. They are
        // skipped while a move or resize is active, while the pointer is down, during a ctrl-edge
        // resize gesture, and when the controller collapses the target to its anchor.
        var selectedTarget = ResolveSelectionTargetBinding();
        if (selectedTarget == null || _sessionController == null)
            return;

        if (_targetEditMode != SceneDirectorStageTargetEditMode.None)
            return;
        if (_isPointerDown)
            return;
        if (IsCtrlEdgeResizeGesture())
            return;

        if (_sessionController.ShouldCollapseTargetToAnchor(selectedTarget.TargetId))
            return;

        // Events are sorted by chip rank, then by start time, then by event id. The final id key
        // gives ties a stable order across redraws.
        var events = _sessionController.GetStageVisibleEventsForTarget(selectedTarget.TargetId)
            .OrderBy(GetStageChipSortRank)
            .ThenBy(sceneEvent => sceneEvent.StartTimeSeconds)
            .ThenBy(sceneEvent => sceneEvent.EventId)
            .ToList();
        if (events.Count == 0)
            return;

        var bounds = ResolveTargetCanvasBounds(selectedTarget);
        // The lane is sized from the full event count. ResolveStackChipInfoLane caps that count at
        // five, matching the number of chips drawn below.
        var (left, top) = ResolveStackChipInfoLane(bounds, events.Count);

        // At most five chips are drawn, with each row 25 px below the previous one.
        var maxVisibleStack = 5;
        for (var i = 0; i < Math.Min(events.Count, maxVisibleStack); i++)
        {
            var sceneEvent = events[i];
            var chip = BuildStageInfoChip(sceneEvent);
            Canvas.SetLeft(chip, left);
            // Each row's top is limited to 34 px above the canvas bottom, but never less than 12
            // px. For example, with top 100, i = 2 and a canvas height of 160, the raw value 150
            // is clamped to 126.
            Canvas.SetTop(chip, Math.Min(top + (i * 25), Math.Max(12d, OverlayCanvas.ActualHeight - 34d)));
            Panel.SetZIndex(chip, 24);
            OverlayCanvas.Children.Add(chip);
        }

        // The mini control bar receives the number of chips actually drawn, not the full event
        // count.
        DrawSelectedEventMiniControlBar(selectedTarget, bounds, Math.Min(events.Count, maxVisibleStack));
    }

    private FrameworkElement BuildStageInfoChip(SceneDirectorEventBase sceneEvent)
    {
        var (brush, borderBrush) = ResolveStackChipBrushes(sceneEvent);
        var card = new Border
        {
            Background = brush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 3, 3, 3),
            MaxWidth = 190,
            Opacity = 0.84d,
            IsHitTestVisible = true
        };

        // The grid has a fixed width of 190: a star-sized text column plus a 24 px column for the
        // menu button.
        var layout = new Grid { Width = 190 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });

        // The text block does not take hit tests, so clicks on it fall through to the card
        // beneath.
        var text = new TextBlock
        {
            Text = BuildStackChipText(sceneEvent),
            Foreground = Brushes.White,
            FontSize = 10.5d,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        Grid.SetColumn(text, 0);
        layout.Children.Add(text);

        // The button's Tag carries the EventId so OnStackChipClick can tell which event was
        // clicked. The button also gets its own context menu and tooltip instances.
        var menuButton = new Button
        {
            Content = "⋮",
            Tag = sceneEvent.EventId,
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            FontSize = 12d,
            Cursor = Cursors.Hand,
            Style = GetChipButtonStyle(),
            ContextMenu = BuildStyledEventChipContextMenu(sceneEvent.EventId),
            Background = CreateBrush("#22182636"),
            BorderBrush = CreateBrush("#3868DFFF"),
            ToolTip = BuildStackChipToolTip(sceneEvent)
        };
        menuButton.Click += OnStackChipClick;
        Grid.SetColumn(menuButton, 1);
        layout.Children.Add(menuButton);

        card.Child = layout;
        // The card is tagged with the same EventId. Its right-click handler uses the Preview
        // event, so it runs before child elements handle the press.
        card.Tag = sceneEvent.EventId;
        card.ContextMenu = BuildStyledEventChipContextMenu(sceneEvent.EventId);
        card.PreviewMouseRightButtonDown += OnStageEventChipRightClick;
        ToolTipService.SetToolTip(card, BuildStackChipToolTip(sceneEvent));
        return card;
    }

    private (double Left, double Top) ResolveStackChipInfoLane(Rect bounds, int stackCount)
    {
        // The lane height is 25 px per chip, with the count clamped to between 1 and 5. For
        // example, 3 events give 75, 8 give 125 and 0 give 25.
        var laneHeight = Math.Min(5, Math.Max(1, stackCount)) * 25d;
        // The lane prefers the left side, then above, then below, and falls back to the top-left
        // corner. Each fit test reserves an extra CtrlEdgeResizeHitPixels margin beyond the
        // target's bounds.
        var fitsLeft = (bounds.Left - StageInfoLaneWidth - CtrlEdgeResizeHitPixels) >= 0;
        var fitsTop = (bounds.Top - laneHeight - CtrlEdgeResizeHitPixels) >= 0;
        var fitsBottom = (bounds.Bottom + laneHeight + CtrlEdgeResizeHitPixels) <= OverlayCanvas.ActualHeight;

        double left;
        double top;
        if (fitsLeft)
        {
            // The lane ends 14 px to the left of the target and starts level with the target's
            // top.
            left = bounds.Left - StageInfoLaneWidth - 14d;
            top = bounds.Top;
        }
        else if (fitsTop)
        {
            // The lane is aligned with the target's left edge but kept between 12 px and the
            // canvas width minus the lane width minus 12. Its top sits 12 px above the lane
            // height.
            left = Math.Min(Math.Max(12d, bounds.Left), Math.Max(12d, OverlayCanvas.ActualWidth - StageInfoLaneWidth - 12d));
            top = bounds.Top - laneHeight - 12d;
        }
        else if (fitsBottom)
        {
            left = Math.Min(Math.Max(12d, bounds.Left), Math.Max(12d, OverlayCanvas.ActualWidth - StageInfoLaneWidth - 12d));
            top = bounds.Bottom + 12d;
        }
        else
        {
            left = 12d;
            top = 12d;
        }

        // Both coordinates pass through the stage clamps, using this lane's width and height.
        return (ClampStageLeft(left, StageInfoLaneWidth), ClampStageTop(top, laneHeight));
    }

    private (double Left, double Top) ResolveMiniControlLane(Rect bounds)
    {
        // The control lane uses a fixed height of 92 px. It prefers the right side, then below,
        // then above, and falls back to the top-right corner.
        var fitsRight = (bounds.Right + StageControlLaneWidth + CtrlEdgeResizeHitPixels) <= OverlayCanvas.ActualWidth;
        var fitsBottom = (bounds.Bottom + 92d + CtrlEdgeResizeHitPixels) <= OverlayCanvas.ActualHeight;
        var fitsTop = (bounds.Top - 92d - CtrlEdgeResizeHitPixels) >= 0;

        double left;
        double top;
        if (fitsRight)
        {
            left = bounds.Right + 14d;
            top = bounds.Top;
        }
        else if (fitsBottom)
        {
            // Here the lane is right-aligned with the target's right edge, within the same 12 px
            // horizontal limits used by the info lane.
            left = Math.Min(Math.Max(12d, bounds.Right - StageControlLaneWidth), Math.Max(12d, OverlayCanvas.ActualWidth - StageControlLaneWidth - 12d));
            top = bounds.Bottom + 12d;
        }
        else if (fitsTop)
        {
            left = Math.Min(Math.Max(12d, bounds.Right - StageControlLaneWidth), Math.Max(12d, OverlayCanvas.ActualWidth - StageControlLaneWidth - 12d));
            // The top is set so the full 92 px lane ends 12 px above the target.
            top = bounds.Top - 92d - 12d;
        }
        else
        {
            // The fallback pins the lane to the top-right corner, 12 px in from the edges.
            left = Math.Max(12d, OverlayCanvas.ActualWidth - StageControlLaneWidth - 12d);
            top = 12d;
        }

        return (ClampStageLeft(left, StageControlLaneWidth), ClampStageTop(top, 92d));
    }

    private Rect ResolveTargetCanvasBounds(SceneDirectorTargetBinding? target)
    {
        // A null target yields a 1×1 rectangle at (12, 12), so callers always receive valid
        // bounds.
        if (target == null)
            return new Rect(12d, 12d, 1d, 1d);

        // Rect targets map their normalized box directly. Circle targets become the bounding
        // square of centre ± radius in canvas pixels.
        if (target.Kind == SceneDirectorTargetKind.Rect)
            return MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);

        if (target.Kind == SceneDirectorTargetKind.Circle)
        {
            var (center, radiusPixels) = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
            return new Rect(center.X - radiusPixels, center.Y - radiusPixels, radiusPixels * 2d, radiusPixels * 2d);
        }

        // Point targets get a fixed 36 px square whose top-left corner is offset from the point by
        // CtrlEdgeResizeHitPixels on each axis.
        var point = MediaNormToCanvas(target.XNorm, target.YNorm);
        return new Rect(point.X - CtrlEdgeResizeHitPixels, point.Y - CtrlEdgeResizeHitPixels, 36d, 36d);
    }

    /// <summary>
    /// Shows the context actions of the target under the pointer on right-click without starting a placement drag.
    /// </summary>
    private void OnStageSurfacePreviewRightClick(object sender, MouseButtonEventArgs e)
    {
        if (_sessionController == null || OverlayCanvas == null)
            return;

        var point = e.GetPosition(OverlayCanvas);
        // When no target resolves, the event is left unhandled and normal right-click processing
        // continues.
        if (!TryResolveRightClickTarget(point, out var targetId))
            return;

        // Events nearest the playhead come first, with ties broken by stack order and then id. For
        // example, with the playhead at 4.0, an event starting at 3.5 (distance 0.5) is listed
        // before one starting at 6.0 (distance 2.0).
        var sameTimeEvents = _sessionController.GetStageVisibleEventsForTarget(targetId)
            .OrderBy(sceneEvent => Math.Abs(sceneEvent.StartTimeSeconds - _sessionController.SessionState.PlayheadSeconds))
            .ThenBy(sceneEvent => sceneEvent.StackOrder)
            .ThenBy(sceneEvent => sceneEvent.EventId)
            .ToList();

        // No events opens the target menu, one event opens that event's chip menu, and two or more
        // open the stacked menu.
        var menu = sameTimeEvents.Count switch
        {
            0 => BuildTargetContextMenu(targetId),
            1 => BuildStyledEventChipContextMenu(sameTimeEvents[0].EventId),
            _ => BuildStackedStageContextMenu(targetId, sameTimeEvents)
        };

        // The menu is styled and anchored before it opens. Marking the event handled keeps the
        // right-click from reaching placement handling.
        SceneDirectorContextMenuStyler.Apply(this, menu);
        menu.PlacementTarget = InteractionSurface;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private bool TryResolveRightClickTarget(Point point, out Guid targetId)
    {
        // targetId is Guid.Empty whenever the method returns false.
        targetId = Guid.Empty;
        var timeline = GetTimeline();
        if (timeline == null || timeline.Targets.Count == 0)
            return false;

        var selectedTarget = ResolveSelectionTargetBinding();
        // The selected target wins whenever the point falls inside its bounds inflated by
        // CtrlEdgeResizeHitPixels, even if another target overlaps that spot.
        if (selectedTarget != null && ContainsInflated(ResolveTargetCanvasBounds(selectedTarget), point, CtrlEdgeResizeHitPixels))
        {
            targetId = selectedTarget.TargetId;
            return true;
        }

        // Otherwise, among the targets the controller renders on the stage whose bounds, inflated
        // by 16 px, contain the point, the one with the smallest area is chosen. For example, a
        // point inside both a 100×100 rect and a 36×36 point square resolves to the point square.
        var nearest = timeline.Targets
            .Where(target => _sessionController?.ShouldRenderTargetInStage(target.TargetId) == true)
            .Select(target => new { Target = target, Bounds = ResolveTargetCanvasBounds(target) })
            .Where(x => ContainsInflated(x.Bounds, point, 16d))
            .OrderBy(x => x.Bounds.Width * x.Bounds.Height)
            .FirstOrDefault();
        if (nearest == null)
            return false;

        targetId = nearest.Target.TargetId;
        return true;
    }
}
