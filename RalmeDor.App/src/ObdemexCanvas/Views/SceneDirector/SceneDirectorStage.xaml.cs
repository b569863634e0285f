/*
 * Draws clickable hook-suggestion markers on the overlay canvas and handles the stage's pointer,
 * selection and resize input. Point, rectangle and circle markers, plus their pill labels, all
 * carry the event id in Tag and share one set of click and hover handlers. Pointer input is
 * staged: mouse-down records a start point in normalized coordinates and captures the mouse, move
 * updates either a target-edit preview or the drag end, and mouse-up commits a target or logs a
 * cancel. Selection clicks run one sequence: select through the selection service, touch the
 * session, refresh the stage, then notify unthrottled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Serilog;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using WpfPanel = System.Windows.Controls.Panel;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage : UserControl
{
	/// <summary>
	/// Draws a fixed-size point marker: a dashed ring of radius 26 and a dot of radius 8, both
	/// centred on the anchor. For an anchor at (100, 200), the ring goes at (74, 174), the dot at
	/// (92, 192), and the label is requested at (114, 170) before clamping.
	/// </summary>
	private void DrawClickableHookSuggestionPoint(Guid eventId, SceneDirectorTargetBinding target, Brush accent, Brush fill, string label)
	{
		WpfPoint anchor = MediaNormToCanvas(target.XNorm, target.YNorm);
		double left = anchor.X;
		double top = anchor.Y;
		Ellipse ellipse = new Ellipse
		{
			Width = 26.0 * 2.0,
			Height = 26.0 * 2.0,
			Stroke = accent,
			StrokeThickness = 2.1,
			StrokeDashArray = new DoubleCollection { 5.0, 4.0 },
			Fill = Brushes.Transparent,
			Cursor = System.Windows.Input.Cursors.Hand,
			Tag = eventId,
			ToolTip = label
		};
		// The ring, dot and label all get the same three handlers, so clicking or Ctrl-hovering
		// any part of the marker acts on the same event through its Tag.
		ellipse.MouseLeftButtonDown += OnHookSuggestionVisualMouseLeftButtonDown;
		ellipse.MouseEnter += OnHookSuggestionVisualMouseEnter;
		ellipse.MouseLeave += OnHookSuggestionVisualMouseLeave;
		// Canvas.Left/Top place the top-left corner, so subtracting the radius centres the ring on
		// the anchor.
		System.Windows.Controls.Canvas.SetLeft(ellipse, left - 26.0);
		System.Windows.Controls.Canvas.SetTop(ellipse, top - 26.0);
		ApplyPlacementPassthrough(ellipse);
		OverlayCanvas.Children.Add(ellipse);
		Ellipse dotEllipse = new Ellipse
		{
			Width = 8.0 * 2.0,
			Height = 8.0 * 2.0,
			Stroke = accent,
			StrokeThickness = 1.5,
			Fill = fill,
			Cursor = System.Windows.Input.Cursors.Hand,
			Tag = eventId,
			ToolTip = label
		};
		dotEllipse.MouseLeftButtonDown += OnHookSuggestionVisualMouseLeftButtonDown;
		dotEllipse.MouseEnter += OnHookSuggestionVisualMouseEnter;
		dotEllipse.MouseLeave += OnHookSuggestionVisualMouseLeave;
		System.Windows.Controls.Canvas.SetLeft(dotEllipse, left - 8.0);
		System.Windows.Controls.Canvas.SetTop(dotEllipse, top - 8.0);
		ApplyPlacementPassthrough(dotEllipse);
		OverlayCanvas.Children.Add(dotEllipse);
		// The label is requested to the right of and above the anchor; DrawHookSuggestionLabel
		// applies the stage clamps.
		DrawHookSuggestionLabel(left + 14.0, top - 30.0, eventId, label, accent);
	}

	private void DrawClickableHookSuggestionRect(Guid eventId, SceneDirectorTargetBinding target, Brush accent, Brush fill, string label)
	{
		// The canvas rect already gives the top-left corner, so unlike the point and circle
		// markers no centring offset is applied.
		Rect bounds = MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);
		double left = bounds.Left;
		double top = bounds.Top;
		double width = bounds.Width;
		double height = bounds.Height;
		Rectangle rectangle = new Rectangle
		{
			Width = width,
			Height = height,
			Stroke = accent,
			StrokeThickness = 2.0,
			StrokeDashArray = new DoubleCollection { 6.0, 4.0 },
			Fill = fill,
			RadiusX = 10.0,
			RadiusY = 10.0,
			Cursor = System.Windows.Input.Cursors.Hand,
			Tag = eventId,
			ToolTip = label
		};
		rectangle.MouseLeftButtonDown += OnHookSuggestionVisualMouseLeftButtonDown;
		rectangle.MouseEnter += OnHookSuggestionVisualMouseEnter;
		rectangle.MouseLeave += OnHookSuggestionVisualMouseLeave;
		System.Windows.Controls.Canvas.SetLeft(rectangle, left);
		System.Windows.Controls.Canvas.SetTop(rectangle, top);
		ApplyPlacementPassthrough(rectangle);
		OverlayCanvas.Children.Add(rectangle);
		// The label sits 30 pixels above the rectangle, floored at 10. A rect whose top is 25 gets
		// its label at 10, not at -5.
		DrawHookSuggestionLabel(left, Math.Max(10.0, top - 30.0), eventId, label, accent);
	}

	private void DrawClickableHookSuggestionCircle(Guid eventId, SceneDirectorTargetBinding target, Brush accent, Brush fill, string label)
	{
		// Centre and radius come back in canvas pixels. The ellipse is sized to the diameter and
		// shifted by the radius so its centre lands on the target.
		var (center, radius) = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
		double left = center.X;
		double top = center.Y;
		Ellipse ellipse = new Ellipse
		{
			Width = radius * 2.0,
			Height = radius * 2.0,
			Stroke = accent,
			StrokeThickness = 2.0,
			StrokeDashArray = new DoubleCollection { 6.0, 4.0 },
			Fill = fill,
			Cursor = System.Windows.Input.Cursors.Hand,
			Tag = eventId,
			ToolTip = label
		};
		ellipse.MouseLeftButtonDown += OnHookSuggestionVisualMouseLeftButtonDown;
		ellipse.MouseEnter += OnHookSuggestionVisualMouseEnter;
		ellipse.MouseLeave += OnHookSuggestionVisualMouseLeave;
		System.Windows.Controls.Canvas.SetLeft(ellipse, left - radius);
		System.Windows.Controls.Canvas.SetTop(ellipse, top - radius);
		ApplyPlacementPassthrough(ellipse);
		OverlayCanvas.Children.Add(ellipse);
		// For a centre of (300, 80) and radius 40, the label top is 80 - 40 - 30 = 10 and Math.Max
		// keeps it at 10. Its left is 280 before clamping.
		DrawHookSuggestionLabel(left - 20.0, Math.Max(10.0, top - radius - 30.0), eventId, label, accent);
	}

	/// <summary>
	/// Builds the pill label as a Border wrapping a TextBlock. It is tagged and wired like the
	/// shape, so clicking the label selects the same event.
	/// </summary>
	private void DrawHookSuggestionLabel(double left, double top, Guid eventId, string label, Brush accent)
	{
		Border border = new Border
		{
			Background = CreateBrush("#D7191331"),
			BorderBrush = accent,
			BorderThickness = new Thickness(1.0),
			CornerRadius = new CornerRadius(12.0),
			Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
			Cursor = System.Windows.Input.Cursors.Hand,
			Tag = eventId,
			ToolTip = label,
			Child = new TextBlock
			{
				Text = label,
				Foreground = CreateBrush("#F5EEFF"),
				FontWeight = FontWeights.SemiBold,
				FontSize = 11.0
			}
		};
		border.MouseLeftButtonDown += OnHookSuggestionVisualMouseLeftButtonDown;
		border.MouseEnter += OnHookSuggestionVisualMouseEnter;
		border.MouseLeave += OnHookSuggestionVisualMouseLeave;
		// Both coordinates go through the stage clamps, so the final position can differ from what
		// callers pass. The left clamp receives 190 as its second argument.
		System.Windows.Controls.Canvas.SetLeft(border, ClampLabelLeftToStage(left, 190.0));
		System.Windows.Controls.Canvas.SetTop(border, ClampLabelTopToStage(top));
		ApplyPlacementPassthrough(border);
		OverlayCanvas.Children.Add(border);
	}

	/// <summary>
	/// Recording the current size here means a later SizeChanged with the same dimensions does not
	/// trigger a second refresh. Media is force-synced to the session playhead before the first
	/// full refresh.
	/// </summary>
	private void OnStageLoaded(object? sender, RoutedEventArgs e)
	{
		_lastStageWidth = Math.Max(0.0, OverlayCanvas.ActualWidth);
		_lastStageHeight = Math.Max(0.0, OverlayCanvas.ActualHeight);
		SyncMediaToSessionPlayhead(force: true);
		RefreshStage();
	}

	private void OnStageSizeChanged(object sender, SizeChangedEventArgs e)
	{
		double width = Math.Max(0.0, OverlayCanvas.ActualWidth);
		double height = Math.Max(0.0, OverlayCanvas.ActualHeight);
		// A refresh runs only when a dimension moves by at least half a pixel. A width change from
		// 800 to 800.3 is ignored; a change to 801 refreshes and stores the new size.
		if (!(Math.Abs(width - _lastStageWidth) < 0.5) || !(Math.Abs(height - _lastStageHeight) < 0.5))
		{
			_lastStageWidth = width;
			_lastStageHeight = height;
			RefreshStage();
		}
	}

	private void OnPointModeClick(object sender, RoutedEventArgs e)
	{
		// Mode buttons only choose the shape kind and redraw the chrome. Whether a click actually
		// places a shape is decided separately by IsArmedForPlacement.
		_createMode = SceneDirectorStageCreateMode.Point;
		RefreshStageChrome();
	}

	private void OnRectModeClick(object sender, RoutedEventArgs e)
	{
		_createMode = SceneDirectorStageCreateMode.Rect;
		RefreshStageChrome();
	}

	private void OnCircleModeClick(object sender, RoutedEventArgs e)
	{
		_createMode = SceneDirectorStageCreateMode.Circle;
		RefreshStageChrome();
	}

	private void OnTransitionModeClick(object sender, RoutedEventArgs e)
	{
		_createMode = SceneDirectorStageCreateMode.Transition;
		RefreshStageChrome();
	}

	private void OnClearSelectionClick(object sender, RoutedEventArgs e)
	{
		// Pending placement is cancelled before the selection is cleared, and the chrome is
		// redrawn last to show both.
		CancelStagePlacement("Clear selection clicked.");
		ClearSelection();
		RefreshStageChrome();
	}

	private void OnOverlayMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// The guards run in order: services, editable surface, non-empty overlay, no active target
		// edit, armed placement. The first three return without setting e.Handled, so the event
		// keeps routing. Only the last two mark it handled.
		if (_sessionController == null || _selectionService == null)
		{
			LogStageInputWarning("SD_STAGE_INPUT_BLOCKED", "missing-services", "[SD_STAGE_INPUT_BLOCKED] CardId={CardId} Reason=MissingStageServices CreateMode={CreateMode} TargetEditMode={TargetEditMode}", StageLogCardId, _createMode, _targetEditMode);
			return;
		}
		if (!CanEditStageSurface())
		{
			LogStageInputWarning("SD_STAGE_INPUT_BLOCKED", $"surface-not-editable:{_createMode}", "[SD_STAGE_INPUT_BLOCKED] CardId={CardId} Reason=SurfaceNotEditable CreateMode={CreateMode} TargetEditMode={TargetEditMode} MediaReady={MediaReady}", StageLogCardId, _createMode, _targetEditMode, _isMediaReady);
			return;
		}
		if (OverlayCanvas.ActualWidth <= 0.0 || OverlayCanvas.ActualHeight <= 0.0)
		{
			LogStageInputWarning("SD_STAGE_INPUT_BLOCKED", "empty-overlay", "[SD_STAGE_INPUT_BLOCKED] CardId={CardId} Reason=EmptyOverlay Width={Width:F1} Height={Height:F1}", StageLogCardId, OverlayCanvas.ActualWidth, OverlayCanvas.ActualHeight);
			return;
		}
		if (_targetEditMode != 0)
		{
			LogStageInputDebug("SD_STAGE_INPUT_BLOCKED", $"target-edit-active:{_targetEditMode}", "[SD_STAGE_INPUT_BLOCKED] CardId={CardId} Reason=TargetEditAlreadyActive CreateMode={CreateMode} TargetEditMode={TargetEditMode}", StageLogCardId, _createMode, _targetEditMode);
			e.Handled = true;
			return;
		}
		// With nothing armed, a click on empty stage acts as a deselect.
		if (!IsArmedForPlacement())
		{
			ClearSelection();
			LogStageInputDebug("SD_STAGE_EMPTY_SELECT_COMMIT", $"{StageLogCardId}:{_createMode}", "[SD_STAGE_EMPTY_SELECT_COMMIT] CardId={CardId} Reason=NoPlacementArmed Action=ClearSelection", StageLogCardId);
			e.Handled = true;
			return;
		}
		WpfPoint position = e.GetPosition(OverlayCanvas);
		var (xn, yn) = CanvasToCurrentAuthoringNorm(position.X, position.Y);
		RememberStagePointerNorm(xn, yn);
		LogStageInputInfo("SD_STAGE_CREATE_START", $"{StageLogCardId}:{_createMode}:{xn:0.00}:{yn:0.00}", "[SD_STAGE_CREATE_START] CardId={CardId} Kind={Kind} StartX={StartX:F3} StartY={StartY:F3} PlacementArmed={PlacementArmed}", StageLogCardId, _createMode, xn, yn, _isPlacementArmed);
		// Start and current are set to the same point, so a click without movement has zero drag
		// extent. Mouse capture keeps move and up events on the overlay even if the pointer leaves
		// it.
		_isPointerDown = true;
		_isDraggingShape = false;
		_dragStartXNorm = xn;
		_dragStartYNorm = yn;
		_dragCurrentXNorm = xn;
		_dragCurrentYNorm = yn;
		OverlayCanvas.CaptureMouse();
		RefreshStageOverlay();
		e.Handled = true;
	}

	private void OnOverlayMouseMove(object sender, MouseEventArgs e)
	{
		if (OverlayCanvas.ActualWidth <= 0.0 || OverlayCanvas.ActualHeight <= 0.0)
		{
			return;
		}
		WpfPoint position = e.GetPosition(OverlayCanvas);
		var (pointerXNorm, pointerYNorm) = CanvasToCurrentAuthoringNorm(position.X, position.Y);
		// The pointer position is remembered on every move, even when no button is down.
		RememberStagePointerNorm(pointerXNorm, pointerYNorm);
		// A target edit works in clamped canvas pixels, while shape creation works in normalized
		// coordinates. ShouldRefreshDragOverlay decides in both cases whether this move is worth a
		// redraw.
		if (_targetEditMode != 0)
		{
			var (canvasX, canvasY) = ClampToCanvas(position.X, position.Y);
			if (ShouldRefreshDragOverlay(canvasX, canvasY))
			{
				UpdateTargetEditPreview(canvasX, canvasY);
				RefreshStageOverlay();
				RefreshStageChrome();
				e.Handled = true;
			}
		}
		else if (_isPointerDown)
		{
			var (dragXNorm, dragYNorm) = CanvasToCurrentAuthoringNorm(position.X, position.Y);
			if (ShouldRefreshDragOverlay(dragXNorm, dragYNorm))
			{
				_dragCurrentXNorm = dragXNorm;
				_dragCurrentYNorm = dragYNorm;
				// The drag flag is re-evaluated on each accepted move. Moving back near the start
				// can therefore turn a drag back into a click before release.
				_isDraggingShape = ShouldCommitShapeDrag(_dragStartXNorm, _dragStartYNorm, dragXNorm, dragYNorm);
				RefreshStageOverlay();
			}
		}
	}

	private void OnOverlayMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		// An active target edit takes priority over creation and is committed on release.
		if (_targetEditMode != 0)
		{
			CommitTargetEdit();
			e.Handled = true;
		}
		else if (_isPointerDown)
		{
			_isPointerDown = false;
			OverlayCanvas.ReleaseMouseCapture();
			bool committed = false;
			// In Point mode a release without a drag places a point at the press position. A drag
			// in Point mode matches neither branch, so it is logged as a cancel.
			if (_createMode == SceneDirectorStageCreateMode.Point && !_isDraggingShape)
			{
					LogStageInputInfo("SD_STAGE_CREATE_COMMIT", $"{StageLogCardId}:Point:{_dragStartXNorm:0.00}:{_dragStartYNorm:0.00}", "[SD_STAGE_CREATE_COMMIT] CardId={CardId} Kind=Point X={X:F3} Y={Y:F3} ToolMode=OneShot", StageLogCardId, _dragStartXNorm, _dragStartYNorm);
				CreatePointTarget(_dragStartXNorm, _dragStartYNorm);
				committed = true;
			}
			else if (_isDraggingShape)
			{
					LogStageInputInfo("SD_STAGE_CREATE_COMMIT", $"{StageLogCardId}:{_createMode}:{_dragStartXNorm:0.00}:{_dragStartYNorm:0.00}:{_dragCurrentXNorm:0.00}:{_dragCurrentYNorm:0.00}", "[SD_STAGE_CREATE_COMMIT] CardId={CardId} Kind={Kind} StartX={StartX:F3} StartY={StartY:F3} EndX={EndX:F3} EndY={EndY:F3} ToolMode=OneShot", StageLogCardId, _createMode, _dragStartXNorm, _dragStartYNorm, _dragCurrentXNorm, _dragCurrentYNorm);
				switch (_createMode)
				{
				case SceneDirectorStageCreateMode.Rect:
					CreateRectTarget(_dragStartXNorm, _dragStartYNorm, _dragCurrentXNorm, _dragCurrentYNorm);
					committed = true;
					break;
				case SceneDirectorStageCreateMode.Circle:
					CreateCircleTarget(_dragStartXNorm, _dragStartYNorm, _dragCurrentXNorm, _dragCurrentYNorm);
					committed = true;
					break;
				case SceneDirectorStageCreateMode.Transition:
					CreateGestureTransition(_dragStartXNorm, _dragStartYNorm, _dragCurrentXNorm, _dragCurrentYNorm);
					committed = true;
					break;
				}
			}
			if (!committed)
			{
				LogStageInputDebug("SD_STAGE_CREATE_CANCEL", $"{StageLogCardId}:{_createMode}:{_dragStartXNorm:0.00}:{_dragStartYNorm:0.00}", "[SD_STAGE_CREATE_CANCEL] CardId={CardId} Kind={Kind} Reason=InsufficientGesture StartX={StartX:F3} StartY={StartY:F3}", StageLogCardId, _createMode, _dragStartXNorm, _dragStartYNorm);
			}
			// The drag flag is cleared and the stage fully refreshed whether or not anything was
			// committed.
			_isDraggingShape = false;
			RefreshStage();
			e.Handled = true;
		}
	}

	private void OnStackChipClick(object sender, RoutedEventArgs e)
	{
		if (_sessionController != null && _selectionService != null)
		{
			// Only senders whose Tag is a Guid are handled; anything else returns without marking
			// the event handled.
			if (!(sender is FrameworkElement { Tag: Guid eventId }))
			{
				return;
			}
			_selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
			_sessionController.TouchSession(false);
			RefreshStage();
			NotifyStageStateChanged(allowThrottle: false);
			e.Handled = true;
		}
	}

	private void OnMoodFieldVisualMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// In placement passthrough mode, field clicks return without marking the event handled.
		if (IsPlacementPassthroughMode() || _sessionController == null || _selectionService == null)
		{
			return;
		}
		if (!(sender is FrameworkElement { Tag: Guid fieldId }))
		{
			return;
		}
		_selectionService.SelectMoodField(_sessionController.SessionState.Selection, fieldId);
		_sessionController.TouchSession(false);
		RefreshStage();
		NotifyStageStateChanged(allowThrottle: false);
		e.Handled = true;
	}

	private void OnAttentionFieldVisualMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (IsPlacementPassthroughMode() || _sessionController == null || _selectionService == null)
		{
			return;
		}
		if (!(sender is FrameworkElement { Tag: Guid fieldId }))
		{
			return;
		}
		_selectionService.SelectAttentionField(_sessionController.SessionState.Selection, fieldId);
		_sessionController.TouchSession(false);
		RefreshStage();
		NotifyStageStateChanged(allowThrottle: false);
		e.Handled = true;
	}

	private void OnHookSuggestionVisualMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (IsPlacementPassthroughMode() || _sessionController == null || _selectionService == null)
		{
			return;
		}
		if (!(sender is FrameworkElement { Tag: Guid eventId }))
		{
			return;
		}
		_selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
		_sessionController.TouchSession(false);
		RefreshStage();
		NotifyStageStateChanged(allowThrottle: false);
		e.Handled = true;
	}

	/// <summary>
	/// This is an async void handler, so the try/catch is what keeps audition failures from
	/// escaping. Ctrl must be held at the moment the pointer enters; pressing it afterwards starts
	/// nothing.
	/// </summary>
	private async void OnHookSuggestionVisualMouseEnter(object sender, MouseEventArgs e)
	{
		if (_sessionController == null || _previewCoordinator == null)
		{
			return;
		}
		if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
		{
			return;
		}
		if (!(sender is FrameworkElement { Tag: Guid eventId }))
		{
			return;
		}
		SceneDirectorEventBase sceneDirectorEventBase = _sessionController.FindVisibleEvent(eventId);
		if (sceneDirectorEventBase == null)
		{
			return;
		}
		try
		{
			// The hovered id is recorded only when the audition reports success. That lets the
			// leave handler tell whether it has something to stop.
			if (!(await _previewCoordinator.StartEventAuditionAsync(sceneDirectorEventBase).ConfigureAwait(continueOnCapturedContext: true)))
			{
				return;
			}
			_hookSuggestionHoverAuditionEventId = eventId;
			RefreshStage();
		}
		catch (Exception exception)
		{
			// The debug log is rate-limited through ShouldRaiseStateChanged, which shares
			// _lastMediaDiagnosticTicks with other media diagnostics.
			if (ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 1200))
			{
				Log.Debug(exception, "[SCENE_DIRECTOR_STAGE_HOOK_AUDITION_FAIL] CardId={CardId} EventId={EventId}", _sessionController.SessionState.ActiveCardId, eventId);
			}
		}
	}

	private void OnHookSuggestionVisualMouseLeave(object sender, MouseEventArgs e)
	{
		// The audition is stopped only if a successful Ctrl-hover recorded an id. The id is
		// cleared before StopAudition and the refresh.
		if (_previewCoordinator != null && _hookSuggestionHoverAuditionEventId.HasValue)
		{
			_hookSuggestionHoverAuditionEventId = null;
			_previewCoordinator.StopAudition("Preview cleared after Ctrl-hover suggestion ended.");
			RefreshStage();
		}
	}

	private void OnSuggestionVisualMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// _commandCoordinator is required here even though only UpsertAndSelectTarget runs below.
		if (IsPlacementPassthroughMode() || _sessionController == null || _selectionService == null || _commandCoordinator == null)
		{
			return;
		}
		if (!(sender is FrameworkElement { Tag: SceneDirectorTargetSuggestion tag }))
		{
			return;
		}
		// The suggestion's binding is cloned and given a fresh TargetId, so each click creates a
		// new target and the suggestion object itself is not modified.
		var targetBinding = tag.TargetBinding.Clone();
		targetBinding.TargetId = Guid.NewGuid();
		targetBinding.Label = tag.DisplayLabel;
		UpsertAndSelectTarget(targetBinding);
		NotifyStageStateChanged(allowThrottle: false);
		e.Handled = true;
	}

	/// <summary>
	/// True whenever Ctrl is among the held modifiers, so Ctrl+Shift also counts.
	/// </summary>
	private static bool IsCtrlEdgeResizeGesture()
	{
		return (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
	}

	/// <summary>
	/// Adds four invisible edge strips, each CtrlEdgeResizeHitPixels thick and centred on one edge,
	/// so half of each strip lies outside the bounds. With a hit size of 10 and a left edge at 100,
	/// the left strip spans x 95 to 105. Bounds of one pixel or less get no zones.
	/// </summary>
	private void DrawCtrlResizeHintZones(SceneDirectorTargetBinding? target, Rect bounds)
	{
		if (target == null || OverlayCanvas == null || bounds.Width <= 1.0 || bounds.Height <= 1.0)
		{
			return;
		}
		DrawCtrlResizeZone(target.TargetId, SceneDirectorStageTargetHandleKind.RectLeft, bounds.Left - CtrlEdgeResizeHitPixels / 2.0, bounds.Top, CtrlEdgeResizeHitPixels, bounds.Height, System.Windows.Input.Cursors.SizeWE);
		DrawCtrlResizeZone(target.TargetId, SceneDirectorStageTargetHandleKind.RectRight, bounds.Right - CtrlEdgeResizeHitPixels / 2.0, bounds.Top, CtrlEdgeResizeHitPixels, bounds.Height, System.Windows.Input.Cursors.SizeWE);
		DrawCtrlResizeZone(target.TargetId, SceneDirectorStageTargetHandleKind.RectTop, bounds.Left, bounds.Top - CtrlEdgeResizeHitPixels / 2.0, bounds.Width, CtrlEdgeResizeHitPixels, System.Windows.Input.Cursors.SizeNS);
		DrawCtrlResizeZone(target.TargetId, SceneDirectorStageTargetHandleKind.RectBottom, bounds.Left, bounds.Bottom - CtrlEdgeResizeHitPixels / 2.0, bounds.Width, CtrlEdgeResizeHitPixels, System.Windows.Input.Cursors.SizeNS);
	}

	/// <summary>
	/// Builds one ring zone for a circle's radius handle. The ellipse's outer radius is radius +
	/// hit/2, and its stroke is hit pixels thick and drawn inward. For radius 50 and hit 10, the
	/// width is 110 and the grabbable band runs from 45 to 55, centred on the outline.
	/// </summary>
	private void DrawCtrlResizeHintZones(SceneDirectorTargetBinding? target, double centerX, double centerY, double radius)
	{
		if (target == null || OverlayCanvas == null || radius <= 1.0)
		{
			return;
		}
		var ellipseZone = new Ellipse
		{
			Width = (radius + CtrlEdgeResizeHitPixels / 2.0) * 2.0,
			Height = (radius + CtrlEdgeResizeHitPixels / 2.0) * 2.0,
			Stroke = CreateBrush("#01000000"),
			StrokeThickness = CtrlEdgeResizeHitPixels,
			Fill = Brushes.Transparent,
			Tag = new SceneDirectorStageCtrlEdgeResizeTag(target.TargetId, SceneDirectorStageTargetHandleKind.CircleRadius),
			Cursor = System.Windows.Input.Cursors.SizeWE,
			ToolTip = null
		};
		ellipseZone.MouseLeftButtonDown += OnCtrlEdgeResizeMouseLeftButtonDown;
		System.Windows.Controls.Canvas.SetLeft(ellipseZone, centerX - ellipseZone.Width * 0.5);
		System.Windows.Controls.Canvas.SetTop(ellipseZone, centerY - ellipseZone.Height * 0.5);
		ApplyPlacementPassthrough(ellipseZone);
		// A z-index of 95 places the zone above overlay children with lower z-index values.
		WpfPanel.SetZIndex(ellipseZone, 95);
		OverlayCanvas.Children.Add(ellipseZone);
	}
}
