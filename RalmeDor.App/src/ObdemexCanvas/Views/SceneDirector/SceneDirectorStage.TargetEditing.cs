/*
 * Handles mouse editing of scene targets on the stage overlay. Mouse-down handlers on target
 * visuals, resize handles and ctrl edge zones all work the same way. Each one selects the target
 * and remembers a restore event. When the stage surface is editable, it also starts a move or
 * resize: it stores origin and preview clones of the target and captures the mouse on
 * OverlayCanvas. UpdateTargetEditPreview rebuilds the preview from the origin for each pointer
 * position. CommitTargetEdit upserts the preview, restores the selection and clears the shared
 * edit fields, while CancelStagePointerOperation drops the edit without saving. The preview and
 * commit steps rely on fields set by BeginTargetMove or BeginTargetResize. Helper methods decide
 * whether a pointer hits a target edge and where the letterboxed media sits inside the canvas.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage
{
    /// <summary>
    /// Builds an invisible hit zone along a target edge. The fill has a nonzero alpha, so WPF still
    /// hit-tests it, and its size is floored at 1 pixel so a zero or negative size still gives a
    /// clickable area. The tag carries the target id and the handle kind for the click handler.
    /// </summary>
    private void DrawCtrlResizeZone(
        Guid targetId,
        SceneDirectorStageTargetHandleKind handleKind,
        double left,
        double top,
        double width,
        double height,
        Cursor cursor)
    {
        var zone = new Rectangle
        {
            Width = Math.Max(1, width),
            Height = Math.Max(1, height),
            Fill = CreateBrush("#01000000"),
            StrokeThickness = 0,
            Tag = new SceneDirectorStageCtrlEdgeResizeTag(targetId, handleKind),
            Cursor = cursor,
            ToolTip = null
        };

        zone.MouseLeftButtonDown += OnCtrlEdgeResizeMouseLeftButtonDown;
        Canvas.SetLeft(zone, left);
        Canvas.SetTop(zone, top);
        ApplyPlacementPassthrough(zone);
        // A z-index of 95 decides how this zone stacks against other overlay children when hits
        // overlap.
        Panel.SetZIndex(zone, 95);
        OverlayCanvas.Children.Add(zone);
    }

    /// <summary>
    /// An armed placement tool is cancelled first, so the click edits the target instead of placing
    /// a new one.
    /// </summary>
    private void OnCtrlEdgeResizeMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_isPlacementArmed)
            CancelStagePlacement("Target edge hit while placement tool was armed; edit interaction wins.");

        if (_sessionController is null || _selectionService is null) return;
        if (sender is not FrameworkElement zone ||
            zone.Tag is not SceneDirectorStageCtrlEdgeResizeTag tag)
            return;

        var target = GetTimeline()?.FindTarget(tag.TargetId);
        if (target is null) return;

        // The restore event is resolved before SelectTarget replaces the selection.
        // CommitTargetEdit reselects that event later if it still references the edited target.
        _targetEditRestoreEventId = ResolveTargetEditRestoreEventId(tag.TargetId);
        _selectionService.SelectTarget(_sessionController.SessionState.Selection, tag.TargetId);
        _sessionController.TouchSession(false);

        if (CanEditStageSurface())
        {
            var pointer = e.GetPosition(OverlayCanvas);
            var (nx, ny) = ClampToCanvas(pointer.X, pointer.Y);
            // If the ctrl gesture is no longer active at click time, the zone's handle kind is
            // ignored and the target is moved instead.
            if (IsCtrlEdgeResizeGesture())
                BeginTargetResize(target, tag.HandleKind, nx, ny);
            else
                BeginTargetMove(target, nx, ny);
        }

        RefreshStage();
        NotifyStageStateChanged();
        // Marking the event handled stops later routed handlers, unless they ask for handled
        // events, from treating this press as a separate canvas click.
        e.Handled = true;
    }

    /// <summary>
    /// Maps a canvas pointer to a resize handle when it lies within CtrlEdgeResizeHitPixels of a
    /// rect edge or a circle outline. For example, with a rect spanning Left=100, Right=200,
    /// Top=50, Bottom=150 and a hit distance of 6, the pointer (103,52) gives left=3 and top=2, so
    /// the result is RectTopLeft. The pointer (150,148) gives bottom=2 and resolves to RectBottom.
    /// The pointer (150,100) is 50 from every edge and fails.
    /// </summary>
    private bool TryResolveCtrlEdgeResizeHandle(
        SceneDirectorTargetBinding target,
        Point pointer,
        out SceneDirectorStageTargetHandleKind handleKind)
    {
        handleKind = SceneDirectorStageTargetHandleKind.None;
        if (target is null) return false;

        if (target.Kind == SceneDirectorTargetKind.Rect)
        {
            var visualRect = MediaNormRectToCanvas(
                target.XNorm,
                target.YNorm,
                target.WidthNorm,
                target.HeightNorm);

            // A quick rejection for pointers outside the rectangle grown by the hit distance on
            // every side.
            if (pointer.X < visualRect.Left - CtrlEdgeResizeHitPixels ||
                pointer.X > visualRect.Right + CtrlEdgeResizeHitPixels ||
                pointer.Y < visualRect.Top - CtrlEdgeResizeHitPixels ||
                pointer.Y > visualRect.Bottom + CtrlEdgeResizeHitPixels)
                return false;

            var left = Math.Abs(pointer.X - visualRect.Left);
            var right = Math.Abs(pointer.X - visualRect.Right);
            var top = Math.Abs(pointer.Y - visualRect.Top);
            var bottom = Math.Abs(pointer.Y - visualRect.Bottom);
            // Pointers well inside the rect are far from all four edges, so they are rejected here
            // and left for a move.
            var minDistance = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
            if (minDistance > CtrlEdgeResizeHitPixels)
                return false;

            var nearLeft = left <= CtrlEdgeResizeHitPixels;
            var nearRight = right <= CtrlEdgeResizeHitPixels;
            var nearTop = top <= CtrlEdgeResizeHitPixels;
            var nearBottom = bottom <= CtrlEdgeResizeHitPixels;

            // Corners are tested before single edges, so a pointer near two adjacent edges picks
            // the corner. For an edge, the code finds which distance equals the minimum, within
            // 0.001 to allow for floating point, and ties go left, right, top, then bottom.
            if (nearLeft && nearTop)
                handleKind = SceneDirectorStageTargetHandleKind.RectTopLeft;
            else if (nearRight && nearTop)
                handleKind = SceneDirectorStageTargetHandleKind.RectTopRight;
            else if (nearLeft && nearBottom)
                handleKind = SceneDirectorStageTargetHandleKind.RectBottomLeft;
            else if (nearRight && nearBottom)
                handleKind = SceneDirectorStageTargetHandleKind.RectBottomRight;
            else if (Math.Abs(minDistance - left) < 0.001)
                handleKind = SceneDirectorStageTargetHandleKind.RectLeft;
            else if (Math.Abs(minDistance - right) < 0.001)
                handleKind = SceneDirectorStageTargetHandleKind.RectRight;
            else if (Math.Abs(minDistance - top) < 0.001)
                handleKind = SceneDirectorStageTargetHandleKind.RectTop;
            else
                handleKind = SceneDirectorStageTargetHandleKind.RectBottom;

            return true;
        }

        if (target.Kind == SceneDirectorTargetKind.Circle)
        {
            var (center, visualRadius) = MediaNormCircleToCanvas(
                target.XNorm,
                target.YNorm,
                target.RadiusNorm);

            var dx = pointer.X - center.X;
            var dy = pointer.Y - center.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            // The hit band is a ring around the outline, inside or outside it. With a radius of 40
            // and a hit distance of 6, any pointer 34 to 46 from the center hits.
            if (Math.Abs(distance - visualRadius) > CtrlEdgeResizeHitPixels)
                return false;

            handleKind = SceneDirectorStageTargetHandleKind.CircleRadius;
            return true;
        }

        // Point targets, and any other kind, have no resizable edge.
        return false;
    }

    /// <summary>
    /// Click on a target's main visual. The element's Tag must be the target Guid. A Guid with no
    /// binding in the timeline only logs a warning keyed by that id.
    /// </summary>
    private void OnTargetVisualMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_isPlacementArmed)
            CancelStagePlacement("Existing target hit while placement tool was armed; target interaction wins.");

        if (_sessionController is null || _selectionService is null) return;
        if (sender is not FrameworkElement element ||
            element.Tag is not Guid targetId)
            return;

        var target = GetTimeline()?.FindTarget(targetId);
        if (target is null)
        {
            LogStageInputWarning(
                "SD_STAGE_TARGET_HIT_MISSING",
                targetId.ToString("N"),
                "[SD_STAGE_TARGET_HIT_MISSING] CardId={CardId} TargetId={TargetId} Reason=TargetBindingNotFound",
                StageLogCardId,
                targetId);
            return;
        }

        // A target that collapses to an anchor is not edited. The click selects the anchor's
        // restore event and moves the playhead to that event's start, or selects the target itself
        // when there is no anchor event. No drag starts and the mouse is not captured.
        if (_sessionController.ShouldCollapseTargetToAnchor(targetId))
        {
            var anchorEvent = _sessionController.FindAnchorRestoreEventForTarget(targetId);
            if (anchorEvent is not null)
            {
                _selectionService.SelectEvent(
                    _sessionController.SessionState.Selection,
                    anchorEvent.EventId);
                _sessionController.SetPlayheadSeconds(anchorEvent.StartTimeSeconds, true);
            }
            else
            {
                _selectionService.SelectTarget(_sessionController.SessionState.Selection, targetId);
            }

            _sessionController.TouchSession(false);
            RefreshStage();
            NotifyStageStateChanged();
            e.Handled = true;
            return;
        }

        _targetEditRestoreEventId = ResolveTargetEditRestoreEventId(targetId);
        _selectionService.SelectTarget(_sessionController.SessionState.Selection, targetId);
        _sessionController.TouchSession(false);

        if (CanEditStageSurface())
        {
            var pointer = e.GetPosition(OverlayCanvas);
            var (nx, ny) = ClampToCanvas(pointer.X, pointer.Y);
            // With the ctrl gesture active, a resize starts only if the pointer is actually near
            // an edge. Otherwise it falls through to a move.
            if (IsCtrlEdgeResizeGesture() &&
                TryResolveCtrlEdgeResizeHandle(target, pointer, out var ctrlHandle))
            {
                BeginTargetResize(target, ctrlHandle, nx, ny);
                RefreshStage();
                NotifyStageStateChanged();
                e.Handled = true;
                return;
            }

            BeginTargetMove(target, nx, ny);
        }

        RefreshStage();
        NotifyStageStateChanged();
        e.Handled = true;
    }

    /// <summary>
    /// Click on an explicit resize handle. Unlike the visual click, this always resizes, using the
    /// handle kind stored in the element's tag.
    /// </summary>
    private void OnTargetHandleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_isPlacementArmed)
            CancelStagePlacement("Target handle hit while placement tool was armed; resize interaction wins.");

        if (_sessionController is null || _selectionService is null) return;
        if (sender is not FrameworkElement element ||
            element.Tag is not SceneDirectorStageTargetHandleTag handleTag)
            return;

        var target = GetTimeline()?.FindTarget(handleTag.TargetId);
        if (target is null) return;

        _targetEditRestoreEventId = ResolveTargetEditRestoreEventId(handleTag.TargetId);
        _selectionService.SelectTarget(_sessionController.SessionState.Selection, handleTag.TargetId);
        _sessionController.TouchSession(false);

        if (CanEditStageSurface())
        {
            var pointer = e.GetPosition(OverlayCanvas);
            var (nx, ny) = ClampToCanvas(pointer.X, pointer.Y);
            BeginTargetResize(target, handleTag.HandleKind, nx, ny);
        }

        RefreshStage();
        NotifyStageStateChanged();
        e.Handled = true;
    }

    /// <summary>
    /// Starts a move. The origin and preview are separate clones, so dragging never changes the
    /// timeline binding before commit. The start coordinates become the reference point for deltas
    /// in UpdateTargetEditPreview.
    /// </summary>
    private void BeginTargetMove(SceneDirectorTargetBinding target, double xNorm, double yNorm)
    {
        _targetEditMode = SceneDirectorStageTargetEditMode.Move;
        _targetEditHandleKind = SceneDirectorStageTargetHandleKind.None;
        _targetEditTargetId = target.TargetId;
        _targetEditOrigin = target.Clone();
        _targetEditPreview = target.Clone();
        _targetEditStartXNorm = xNorm;
        _targetEditStartYNorm = yNorm;
        _dragCurrentXNorm = xNorm;
        _dragCurrentYNorm = yNorm;

        // Capturing the mouse on the overlay keeps move and release events coming while the
        // pointer leaves the canvas.
        OverlayCanvas.CaptureMouse();

        LogStageInputInfo(
            "SD_STAGE_TARGET_MOVE_START",
            $"{StageLogCardId}:{target.TargetId:N}",
            "[SD_STAGE_TARGET_MOVE_START] CardId={CardId} TargetId={TargetId} Target={Target} PointerX={PointerX:F3} PointerY={PointerY:F3} RestoreEvent={RestoreEvent}",
            StageLogCardId,
            target.TargetId,
            DescribeTarget(target),
            xNorm,
            yNorm,
            _targetEditRestoreEventId?.ToString("D") ?? "<none>");

        RefreshStageChrome();
        RefreshStageOverlay();
    }

    /// <summary>
    /// Same setup as BeginTargetMove, but it also records the handle that decides which edges
    /// UpdateTargetEditPreview moves.
    /// </summary>
    private void BeginTargetResize(
        SceneDirectorTargetBinding target,
        SceneDirectorStageTargetHandleKind handleKind,
        double xNorm,
        double yNorm)
    {
        _targetEditMode = SceneDirectorStageTargetEditMode.Resize;
        _targetEditHandleKind = handleKind;
        _targetEditTargetId = target.TargetId;
        _targetEditOrigin = target.Clone();
        _targetEditPreview = target.Clone();
        _targetEditStartXNorm = xNorm;
        _targetEditStartYNorm = yNorm;
        _dragCurrentXNorm = xNorm;
        _dragCurrentYNorm = yNorm;

        OverlayCanvas.CaptureMouse();

        LogStageInputInfo(
            "SD_STAGE_TARGET_RESIZE_START",
            $"{StageLogCardId}:{target.TargetId:N}:{handleKind}",
            "[SD_STAGE_TARGET_RESIZE_START] CardId={CardId} TargetId={TargetId} Handle={Handle} Target={Target} PointerX={PointerX:F3} PointerY={PointerY:F3} RestoreEvent={RestoreEvent}",
            StageLogCardId,
            target.TargetId,
            handleKind,
            DescribeTarget(target),
            xNorm,
            yNorm,
            _targetEditRestoreEventId?.ToString("D") ?? "<none>");

        RefreshStageChrome();
        RefreshStageOverlay();
    }

    /// <summary>
    /// Rebuilds the preview from a fresh origin clone each time rather than adjusting the last
    /// preview, so rounding and clamping never build up over a drag. The xNorm and yNorm values are
    /// absolute pointer positions, not deltas. The method returns without changes when no edit has
    /// been started.
    /// </summary>
    private void UpdateTargetEditPreview(double xNorm, double yNorm)
    {
        if (_targetEditOrigin is null) return;
        var next = _targetEditOrigin.Clone();

        if (_targetEditMode == SceneDirectorStageTargetEditMode.Move)
        {
            var deltaX = xNorm - _targetEditStartXNorm;
            var deltaY = yNorm - _targetEditStartYNorm;

            switch (next.Kind)
            {
                case SceneDirectorTargetKind.Point:
                    next.XNorm = Math.Clamp(_targetEditOrigin.XNorm + deltaX, 0, 1);
                    next.YNorm = Math.Clamp(_targetEditOrigin.YNorm + deltaY, 0, 1);
                    break;
                // A rect's top-left corner is kept within [0, 1 - size], so the whole rect stays
                // inside. For example, with width 0.3, origin x 0.6 and delta +0.2, x becomes 0.8
                // and is clamped to 0.7. Math.Max(0, ...) keeps the upper bound from dropping
                // below 0, which would make Math.Clamp throw.
                case SceneDirectorTargetKind.Rect:
                    next.XNorm = Math.Clamp(
                        _targetEditOrigin.XNorm + deltaX,
                        0,
                        Math.Max(0, 1 - _targetEditOrigin.WidthNorm));
                    next.YNorm = Math.Clamp(
                        _targetEditOrigin.YNorm + deltaY,
                        0,
                        Math.Max(0, 1 - _targetEditOrigin.HeightNorm));
                    break;
                case SceneDirectorTargetKind.Circle:
                    // The circle's center is kept at least one radius from every border. The
                    // radius is floored at 0.01 for this bound, and Math.Max(radius, 1 - radius)
                    // keeps min at or below max when the radius exceeds 0.5.
                    var radius = Math.Max(0.01, _targetEditOrigin.RadiusNorm);
                    next.XNorm = Math.Clamp(_targetEditOrigin.XNorm + deltaX, radius, Math.Max(radius, 1 - radius));
                    next.YNorm = Math.Clamp(_targetEditOrigin.YNorm + deltaY, radius, Math.Max(radius, 1 - radius));
                    break;
            }
        }
        else if (_targetEditMode == SceneDirectorStageTargetEditMode.Resize)
        {
            // Only the edges named by the handle follow the pointer. Each stays at least 0.02 from
            // the opposite edge and is clamped to [0,1]. For example, with origin x 0.2 and width
            // 0.3 (right 0.5), dragging RectLeft to 0.6 gives min(0.6, 0.48) = 0.48 and a width of
            // 0.02.
            if (next.Kind == SceneDirectorTargetKind.Rect)
            {
                var left = _targetEditOrigin.XNorm;
                var top = _targetEditOrigin.YNorm;
                var right = _targetEditOrigin.XNorm + _targetEditOrigin.WidthNorm;
                var bottom = _targetEditOrigin.YNorm + _targetEditOrigin.HeightNorm;

                switch (_targetEditHandleKind)
                {
                    case SceneDirectorStageTargetHandleKind.RectTopLeft:
                        left = Math.Clamp(Math.Min(xNorm, right - 0.02), 0, 1);
                        top = Math.Clamp(Math.Min(yNorm, bottom - 0.02), 0, 1);
                        break;
                    case SceneDirectorStageTargetHandleKind.RectTopRight:
                        right = Math.Clamp(Math.Max(xNorm, left + 0.02), 0, 1);
                        top = Math.Clamp(Math.Min(yNorm, bottom - 0.02), 0, 1);
                        break;
                    case SceneDirectorStageTargetHandleKind.RectBottomLeft:
                        left = Math.Clamp(Math.Min(xNorm, right - 0.02), 0, 1);
                        bottom = Math.Clamp(Math.Max(yNorm, top + 0.02), 0, 1);
                        break;
                    case SceneDirectorStageTargetHandleKind.RectBottomRight:
                        right = Math.Clamp(Math.Max(xNorm, left + 0.02), 0, 1);
                        bottom = Math.Clamp(Math.Max(yNorm, top + 0.02), 0, 1);
                        break;
                    case SceneDirectorStageTargetHandleKind.RectLeft:
                        left = Math.Clamp(Math.Min(xNorm, right - 0.02), 0, 1);
                        break;
                    case SceneDirectorStageTargetHandleKind.RectTop:
                        top = Math.Clamp(Math.Min(yNorm, bottom - 0.02), 0, 1);
                        break;
                    case SceneDirectorStageTargetHandleKind.RectRight:
                        right = Math.Clamp(Math.Max(xNorm, left + 0.02), 0, 1);
                        break;
                    case SceneDirectorStageTargetHandleKind.RectBottom:
                        bottom = Math.Clamp(Math.Max(yNorm, top + 0.02), 0, 1);
                        break;
                }

                next.XNorm = left;
                next.YNorm = top;
                // The 0.02 floor is applied again because the [0,1] clamp can undo the gap. A
                // right edge below 0.02, for instance, pulls left - 0.02 up to 0.
                next.WidthNorm = Math.Max(0.02, right - left);
                next.HeightNorm = Math.Max(0.02, bottom - top);
            }
            else if (next.Kind == SceneDirectorTargetKind.Circle)
            {
                // The radius is the larger axis distance from the original center to the pointer,
                // capped at the center's distance to the nearest border and floored at 0.01. For
                // example, center (0.3, 0.5) caps the radius at 0.3, and pointer (0.45, 0.6) gives
                // a radius of 0.15. Point targets in Resize mode are left unchanged.
                var maxRadius = Math.Min(
                    Math.Min(_targetEditOrigin.XNorm, 1 - _targetEditOrigin.XNorm),
                    Math.Min(_targetEditOrigin.YNorm, 1 - _targetEditOrigin.YNorm));
                var distance = Math.Max(
                    Math.Abs(xNorm - _targetEditOrigin.XNorm),
                    Math.Abs(yNorm - _targetEditOrigin.YNorm));
                next.RadiusNorm = Math.Clamp(
                    distance,
                    0.01,
                    Math.Max(0.01, maxRadius));
            }
        }

        next.Normalize();
        _targetEditPreview = next;
        _dragCurrentXNorm = xNorm;
        _dragCurrentYNorm = yNorm;
        // The dragging flag is set only once a preview has been computed, so a click with no
        // pointer movement leaves it false.
        _isDraggingShape = true;
    }

    /// <summary>
    /// Finishes a move or resize. Mouse capture is released first, whether or not the commit
    /// succeeds. The edit state and pointer flags are then cleared on both paths, so the stage
    /// always returns to idle.
    /// </summary>
    private void CommitTargetEdit()
    {
        OverlayCanvas.ReleaseMouseCapture();

        if (_sessionController is not null &&
            _selectionService is not null &&
            _targetEditPreview is not null)
        {
            // Selection and logging use the binding that UpsertTarget returns, not the preview.
            var committed = _sessionController.UpsertTarget(_targetEditPreview);
            if (_targetEditRestoreEventId is { } restoreEventId)
            {
                // The remembered event is selected again only if it is still visible and still
                // references the committed target. In every other case the target itself ends up
                // selected.
                var restoreEvent = _sessionController.FindVisibleEvent(restoreEventId);
                if (restoreEvent is not null && EventReferencesTarget(restoreEvent, committed.TargetId))
                    _selectionService.SelectEvent(_sessionController.SessionState.Selection, restoreEvent.EventId);
                else
                    _selectionService.SelectTarget(_sessionController.SessionState.Selection, committed.TargetId);
            }
            else
            {
                _selectionService.SelectTarget(_sessionController.SessionState.Selection, committed.TargetId);
            }

            LogStageInputInfo(
                "SD_STAGE_TARGET_EDIT_COMMIT",
                $"{StageLogCardId}:{committed.TargetId:N}:{_targetEditMode}",
                "[SD_STAGE_TARGET_EDIT_COMMIT] CardId={CardId} TargetId={TargetId} Mode={Mode} Target={Target} RestoreEvent={RestoreEvent}",
                StageLogCardId,
                committed.TargetId,
                _targetEditMode,
                DescribeTarget(committed),
                _targetEditRestoreEventId?.ToString("D") ?? "<none>");

            NotifyStageStateChanged();
        }
        else
        {
            // Without a controller, a selection service or a preview, nothing is saved and only a
            // warning is logged.
            LogStageInputWarning(
                "SD_STAGE_TARGET_EDIT_COMMIT_SKIPPED",
                $"{StageLogCardId}:{_targetEditMode}:{_targetEditTargetId}",
                "[SD_STAGE_TARGET_EDIT_COMMIT_SKIPPED] CardId={CardId} Mode={Mode} TargetId={TargetId} Reason=MissingControllerOrPreview",
                StageLogCardId,
                _targetEditMode,
                _targetEditTargetId?.ToString("D") ?? "<none>");
        }

        _targetEditMode = SceneDirectorStageTargetEditMode.None;
        _targetEditHandleKind = SceneDirectorStageTargetHandleKind.None;
        _targetEditTargetId = null;
        _targetEditRestoreEventId = null;
        _targetEditOrigin = null;
        _targetEditPreview = null;
        _isPointerDown = false;
        _isDraggingShape = false;

        RefreshStage();
    }

    /// <summary>
    /// Only local effect and behavior events are checked for a target binding; every other event
    /// kind returns false. An empty Guid never matches, even against a binding whose id is empty.
    /// </summary>
    private static bool EventReferencesTarget(SceneDirectorEventBase sceneEvent, Guid targetId)
    {
        if (sceneEvent is null || targetId == Guid.Empty) return false;

        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent effectEvent => effectEvent.TargetBinding?.TargetId == targetId,
            SceneDirectorBehaviorEvent behaviorEvent => behaviorEvent.TargetBinding?.TargetId == targetId,
            _ => false
        };
    }

    /// <summary>
    /// Disarms the placement tool. Mouse capture is released only when no target edit is in
    /// progress, so a running move or resize keeps its capture. The log line is written only when
    /// the tool really was armed.
    /// </summary>
    private void CancelStagePlacement(string reason)
    {
        var wasArmed = _isPlacementArmed;
        _isPlacementArmed = false;
        _isPointerDown = false;
        _isDraggingShape = false;

        if (OverlayCanvas?.IsMouseCaptured == true && _targetEditMode == SceneDirectorStageTargetEditMode.None)
            OverlayCanvas.ReleaseMouseCapture();

        if (wasArmed)
        {
            LogStageInputInfo(
                "SD_STAGE_TOOL_RETURNED_TO_SELECT",
                $"{StageLogCardId}:{_createMode}:{reason}",
                "[SD_STAGE_TOOL_RETURNED_TO_SELECT] CardId={CardId} Tool={Tool} Reason={Reason}",
                StageLogCardId,
                _createMode,
                reason);
        }
    }

    private void CancelStagePointerOperation(string reason)
    {
        // Whether anything was active is recorded before the fields are reset, because the reset
        // would otherwise hide it from the log check below.
        var hadActiveInteraction = _isPointerDown ||
                                    _isDraggingShape ||
                                    _targetEditMode != SceneDirectorStageTargetEditMode.None ||
                                    _isPlacementArmed;

        // An in-progress edit is dropped without calling UpsertTarget, so the timeline binding
        // keeps its pre-drag values.
        if (_targetEditMode != SceneDirectorStageTargetEditMode.None)
        {
            _targetEditMode = SceneDirectorStageTargetEditMode.None;
            _targetEditHandleKind = SceneDirectorStageTargetHandleKind.None;
            _targetEditTargetId = null;
            _targetEditRestoreEventId = null;
            _targetEditOrigin = null;
            _targetEditPreview = null;
        }

        _isPointerDown = false;
        _isDraggingShape = false;
        _dragStartXNorm = 0;
        _dragStartYNorm = 0;
        _dragCurrentXNorm = 0;
        _dragCurrentYNorm = 0;

        // Capture is released here without checking the edit mode, because that mode has already
        // been cleared above.
        if (OverlayCanvas?.IsMouseCaptured == true)
            OverlayCanvas.ReleaseMouseCapture();

        // By this point the edit mode is None, so CancelStagePlacement's own capture check cannot
        // hold capture back.
        CancelStagePlacement(reason);
        RefreshStage();

        if (hadActiveInteraction)
        {
            LogStageInputInfo(
                "SD_STAGE_POINTER_CANCELLED",
                StageLogCardId + ":" + reason,
                "[SD_STAGE_POINTER_CANCELLED] CardId={CardId} Reason={Reason} ReturnedTo=SelectMove",
                StageLogCardId,
                reason);
        }
    }

    /// <summary>
    /// An armed placement tool yields to a target edit that is already running.
    /// </summary>
    private bool IsArmedForPlacement()
    {
        return _isPlacementArmed && _targetEditMode == SceneDirectorStageTargetEditMode.None;
    }

    /// <summary>
    /// A drag becomes a shape when either extent reaches 0.008. A drag of 0.005 by 0.01 counts,
    /// while 0.005 by 0.005 is treated as a click.
    /// </summary>
    private bool ShouldCommitShapeDrag(
        double startX,
        double startY,
        double endX,
        double endY)
    {
        var width = Math.Abs(endX - startX);
        var height = Math.Abs(endY - startY);
        return width >= 0.008 ||
               height >= 0.008;
    }

    public void SetDirectorScrubActive(bool isActive)
    {
        // Chrome is refreshed only when the scrub state actually changes.
        if (_directorScrubActive == isActive) return;

        _directorScrubActive = isActive;
        RefreshStageChrome();
    }

    /// <summary>
    /// Editor chrome is hidden during director scrubbing, playback or a busy preview. While a
    /// target edit is running it stays visible regardless.
    /// </summary>
    private bool ShouldSuppressStageEditorChrome()
    {
        if (_targetEditMode != SceneDirectorStageTargetEditMode.None)
            return false;

        var preview = _sessionController?.SessionState.Preview;
        return _directorScrubActive || _isPlaying || preview?.IsBusy == true;
    }

    private bool IsInsideVisibleMediaRect(Point canvasPoint)
    {
        var mediaRect = ResolveVisibleMediaRect();
        return mediaRect.Contains(canvasPoint);
    }

    /// <summary>
    /// Always returns false.
    /// </summary>
    private bool IsPlacementPassthroughMode()
    {
        return false;
    }

    /// <summary>
    /// Finds the media's fitted rectangle inside the canvas, with bars on the sides or on the top
    /// and bottom. Canvas sizes are floored at 1 so the aspect division works before layout. An
    /// unknown aspect, or one within 0.015 of the canvas aspect, uses the whole canvas. For
    /// example, a 1000x500 canvas showing 16:9 media gives a visible width of about 888.9 at x ≈
    /// 55.6.
    /// </summary>
    private Rect ResolveVisibleMediaRect()
    {
        var canvasWidth = Math.Max(1, OverlayCanvas.ActualWidth);
        var canvasHeight = Math.Max(1, OverlayCanvas.ActualHeight);
        if (!TryResolveMediaAspect(out var mediaAspect) || mediaAspect <= 0.01)
            return new Rect(0, 0, canvasWidth, canvasHeight);

        var canvasAspect = canvasWidth / canvasHeight;
        if (Math.Abs(canvasAspect - mediaAspect) < 0.015)
            return new Rect(0, 0, canvasWidth, canvasHeight);

        if (canvasAspect > mediaAspect)
        {
            var visibleWidth = canvasHeight * mediaAspect;
            return new Rect((canvasWidth - visibleWidth) * 0.5, 0, visibleWidth, canvasHeight);
        }

        var visibleHeight = canvasWidth / mediaAspect;
        return new Rect(0, (canvasHeight - visibleHeight) * 0.5, canvasWidth, visibleHeight);
    }

    /// <summary>
    /// A still image's pixel size takes priority over the video's natural size. The method returns
    /// false when neither one has positive dimensions.
    /// </summary>
    private bool TryResolveMediaAspect(out double aspect)
    {
        aspect = 0;

        if (PreviewStillImage?.Source is System.Windows.Media.Imaging.BitmapSource bitmap &&
            bitmap.PixelWidth > 0 &&
            bitmap.PixelHeight > 0)
        {
            aspect = (double)bitmap.PixelWidth / bitmap.PixelHeight;
            return true;
        }

        if (PreviewMediaElement is not null &&
            PreviewMediaElement.NaturalVideoWidth > 0 &&
            PreviewMediaElement.NaturalVideoHeight > 0)
        {
            aspect = (double)PreviewMediaElement.NaturalVideoWidth / PreviewMediaElement.NaturalVideoHeight;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Editor chrome is drawn only when _mediaSource is non-null and its Exists() call returns
    /// true.
    /// </summary>
    private bool CanRenderStageEditorChrome()
    {
        return _mediaSource?.Exists() == true;
    }
}
