using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.DirectorPolish;
using RalmeDor.App.Features.SceneDirector.LookAudition;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

// Media-space geometry, stage-drawn target creation, HUD state and the styled quick menus.
public partial class SceneDirectorStage
{
    private const double GestureTransitionDurationSeconds = 0.5d;
    private const string GestureTransitionEffectId = "VS|Transition.SD.ForwardPush";

    /// <summary>
    /// Maps a canvas point to 0..1 coordinates of the visible media rect, and points outside clamp
    /// to the nearest edge. Width and height are floored at one pixel, so a collapsed rect cannot
    /// divide by zero. Example: Left 100, Width 400, canvasX 300 gives 0.5.
    /// </summary>
    private (double XNorm, double YNorm) CanvasToMediaNorm(double canvasX, double canvasY)
    {
        var rect = ResolveVisibleMediaRect();
        return (Clamp01((canvasX - rect.Left) / Math.Max(1d, rect.Width)),
                Clamp01((canvasY - rect.Top) / Math.Max(1d, rect.Height)));
    }

    private (double XNorm, double YNorm) CanvasToCurrentAuthoringNorm(double canvasX, double canvasY)
        => CanvasToMediaNorm(canvasX, canvasY);

    /// <summary>
    /// Limits the point to the overlay canvas first. CanvasToMediaNorm then clamps again against
    /// the media rect, which can be smaller than the canvas.
    /// </summary>
    private (double XNorm, double YNorm) ClampToCanvas(double canvasX, double canvasY)
    {
        var x = Math.Min(Math.Max(0d, canvasX), Math.Max(0d, OverlayCanvas.ActualWidth));
        var y = Math.Min(Math.Max(0d, canvasY), Math.Max(0d, OverlayCanvas.ActualHeight));
        return CanvasToMediaNorm(x, y);
    }

    /// <summary>
    /// Values outside 0..1 land outside the media rect here. MediaNormToCanvas clamps first.
    /// </summary>
    private Point MediaNormToCanvasUnclamped(double xNorm, double yNorm)
    {
        var rect = ResolveVisibleMediaRect();
        return new Point(rect.Left + xNorm * rect.Width, rect.Top + yNorm * rect.Height);
    }

    private Point MediaNormToCanvas(double xNorm, double yNorm)
        => MediaNormToCanvasUnclamped(Clamp01(xNorm), Clamp01(yNorm));

    /// <summary>
    /// The position is not clamped. Only negative sizes are floored at zero.
    /// </summary>
    private Rect MediaNormRectToCanvas(double xNorm, double yNorm, double widthNorm, double heightNorm)
    {
        var rect = ResolveVisibleMediaRect();
        return new Rect(
            rect.Left + xNorm * rect.Width,
            rect.Top + yNorm * rect.Height,
            Math.Max(0d, widthNorm * rect.Width),
            Math.Max(0d, heightNorm * rect.Height));
    }

    /// <summary>
    /// The radius scales with the shorter media side, so a circle stays round on non-square media.
    /// Example: an 800x450 rect with radiusNorm 0.2 gives 90 pixels. The center is clamped and the
    /// radius is not.
    /// </summary>
    private (Point Center, double Radius) MediaNormCircleToCanvas(double xNorm, double yNorm, double radiusNorm)
    {
        var rect = ResolveVisibleMediaRect();
        var shortSide = Math.Min(rect.Width, rect.Height);
        return (MediaNormToCanvas(xNorm, yNorm), Math.Max(0d, radiusNorm * shortSide));
    }

    private double ClampLabelLeftToStage(double left, double width) => ClampStageLeft(left, width);

    private double ClampLabelTopToStage(double top) => ClampStageTop(top, 28d);

    private bool ShouldShowTargetEditChrome(SceneDirectorTargetBinding target, bool selected)
        => selected && CanRenderStageEditorChrome() && !ShouldSuppressStageEditorChrome();

    /// <summary>
    /// NaN and infinities fall back to 0.5, the center, and not to an edge. Example: -0.3 gives 0,
    /// 1.7 gives 1, NaN gives 0.5.
    /// </summary>
    private static double Clamp01(double value)
        => double.IsFinite(value) ? Math.Min(1d, Math.Max(0d, value)) : 0.5d;

    private void CreatePointTarget(double xNorm, double yNorm)
    {
        UpsertAndSelectTarget(new SceneDirectorTargetBinding
        {
            Kind = SceneDirectorTargetKind.Point,
            XNorm = Clamp01(xNorm),
            YNorm = Clamp01(yNorm),
            Label = "Point"
        });
    }

    /// <summary>
    /// Drag corners may arrive in any order. Min and max, applied after clamping, keep width and
    /// height non-negative and inside the media. Example: start 0.8 and end 1.3 give left 0.8 and
    /// width 0.2.
    /// </summary>
    private void CreateRectTarget(double startXNorm, double startYNorm, double endXNorm, double endYNorm)
    {
        var left = Clamp01(Math.Min(startXNorm, endXNorm));
        var top = Clamp01(Math.Min(startYNorm, endYNorm));
        UpsertAndSelectTarget(new SceneDirectorTargetBinding
        {
            Kind = SceneDirectorTargetKind.Rect,
            XNorm = left,
            YNorm = top,
            WidthNorm = Clamp01(Math.Max(startXNorm, endXNorm)) - left,
            HeightNorm = Clamp01(Math.Max(startYNorm, endYNorm)) - top,
            Label = "Area"
        });
    }

    /// <summary>
    /// The radius is measured in pixels and divided by the short side, which matches
    /// MediaNormCircleToCanvas. The edge point and RadiusNorm are left unclamped, so the radius can
    /// exceed 1. Example: 800x450, center 0.5, edge 0.6 on X gives dx 80 and a radius of about
    /// 0.178.
    /// </summary>
    private void CreateCircleTarget(double centerXNorm, double centerYNorm, double edgeXNorm, double edgeYNorm)
    {
        var rect = ResolveVisibleMediaRect();
        // The one-pixel floor avoids division by zero when the media rect collapses.
        var shortSide = Math.Max(1d, Math.Min(rect.Width, rect.Height));
        var dx = (edgeXNorm - centerXNorm) * rect.Width;
        var dy = (edgeYNorm - centerYNorm) * rect.Height;
        UpsertAndSelectTarget(new SceneDirectorTargetBinding
        {
            Kind = SceneDirectorTargetKind.Circle,
            XNorm = Clamp01(centerXNorm),
            YNorm = Clamp01(centerYNorm),
            RadiusNorm = Math.Sqrt(dx * dx + dy * dy) / shortSide,
            Label = "Circle"
        });
    }

    private void UpsertAndSelectTarget(SceneDirectorTargetBinding target)
    {
        var created = _commandCoordinator?.CreateTargetWithDraftEvent(target);
        // With no coordinator, or a null result, nothing is refreshed or announced.
        if (created is null)
        {
            return;
        }

        // Armed field authoring is applied before the redraw, so the refresh already shows it.
        ApplyArmedFieldAuthoring(created);
        RefreshStage();
        NotifyStageStateChanged(allowThrottle: false);
    }

    /// <summary>
    /// A drag in Transition mode places a transition at the playhead whose gesture runs from the
    /// drag start to its end.
    /// </summary>
    private void CreateGestureTransition(double startXNorm, double startYNorm, double endXNorm, double endYNorm)
    {
        if (_sessionController is null || _commandCoordinator is null)
        {
            return;
        }

        // The transition starts at the playhead and lasts half a second. Example: playhead 12.0
        // gives 12.0 to 12.5.
        var start = _sessionController.SessionState.PlayheadSeconds;
        // The angle uses the unclamped drag points in normalized units. On non-square media it
        // therefore differs from the on-screen angle. Y grows downward, so positive angles point
        // down and 0 points right, with a range of -180 to 180.
        var transition = new SceneDirectorTransitionEvent
        {
            EventId = Guid.NewGuid(),
            Source = SceneDirectorEventSource.Manual,
            IsEnabled = true,
            StartTimeSeconds = start,
            EndTimeSeconds = start + GestureTransitionDurationSeconds,
            Label = "Gesture transition",
            TransitionEffectId = GestureTransitionEffectId,
            Gesture = new SceneDirectorTransitionGesture
            {
                StartXNorm = Clamp01(startXNorm),
                StartYNorm = Clamp01(startYNorm),
                EndXNorm = Clamp01(endXNorm),
                EndYNorm = Clamp01(endYNorm),
                AngleDegrees = Math.Atan2(endYNorm - startYNorm, endXNorm - startXNorm) * 180d / Math.PI
            }
        };

        // The event is selected only when the upsert succeeds. The stage refreshes and notifies
        // either way.
        if (_commandCoordinator.UpsertEvent(transition, "Stage", "Create gesture transition"))
        {
            _selectionService?.SelectEvent(_sessionController.SessionState.Selection, transition.EventId);
        }

        RefreshStage();
        NotifyStageStateChanged(allowThrottle: false);
    }

    public void ShowLookAuditionPreviewHud(string title, string body)
    {
        _directorPreviewLookName = title;
        RefreshDirectorHudChrome();
    }

    private void SetLookAuditionDragHud(SceneDirectorLookAuditionPayload payload, Point dropPoint, bool canDrop)
    {
        _directorDragPayload = payload;
        _directorDragPoint = dropPoint;
        _directorDragCanDrop = canDrop;
        RefreshDirectorHudChrome();
    }

    private void ClearLookAuditionDragHud()
    {
        _directorDragPayload = null;
        _directorDragPoint = null;
        _directorDragCanDrop = false;
        RefreshDirectorHudChrome();
    }

    public void ShowLookAuditionAppliedToast(string title, string body)
    {
        _directorToastTitle = title;
        _directorToastBody = body;
        // The deadline is an absolute UTC tick value three seconds ahead. A new toast replaces the
        // title, body and deadline of any earlier one.
        _directorToastUntilTicks = DateTime.UtcNow.Ticks + TimeSpan.FromSeconds(3).Ticks;
        RefreshDirectorHudChrome();
    }

    private void RefreshDirectorHudChrome()
    {
        if (DirectorHudCanvas is null)
        {
            return;
        }

        // Every refresh clears and rebuilds the whole HUD, so each setter only updates its fields
        // and calls here. Draw order is z-order: later bubbles paint over earlier ones, and the
        // caption band is drawn last.
        DirectorHudCanvas.Children.Clear();
        DrawShotStatusHud();
        DrawSelectedTargetHud();
        DrawLookAuditionPreviewHud();
        DrawLookAuditionDragHud();
        DrawDirectorToastHud();
        DrawBackgroundPreviewStatusHud();
        DrawCaptionBandHud();
    }

    public void ClearLookAuditionPreviewHud(string? reason)
    {
        _directorPreviewLookName = null;
        RefreshDirectorHudChrome();
    }

    /// <summary>
    /// Shows the background preview state in the stage's lower-left corner. With
    /// allowWhilePreviewActive false the message is dropped while a preview is being prepared.
    /// </summary>
    public void SetBackgroundPreviewStatus(
        string title,
        string body,
        SceneDirectorStagePreviewStatusKind kind = SceneDirectorStagePreviewStatusKind.Ready,
        bool allowWhilePreviewActive = true)
    {
        // A dropped message leaves any status already on screen unchanged.
        if (!allowWhilePreviewActive && _previewCoordinator?.HasActivePreview == true)
        {
            return;
        }

        _backgroundPreviewStatusTitle = title;
        _backgroundPreviewStatusBody = body;
        _backgroundPreviewStatusKind = kind;
        RefreshDirectorHudChrome();
    }

    public void ClearBackgroundPreviewStatus()
    {
        // The kind is kept and only title and body reset. A title that is empty or only whitespace
        // hides the bubble.
        _backgroundPreviewStatusTitle = null;
        _backgroundPreviewStatusBody = null;
        RefreshDirectorHudChrome();
    }

    public void HideBackgroundPreviewStatus() => ClearBackgroundPreviewStatus();

    public void ApplyCaptionVisualContract(SceneDirectorCaptionVisualContract? contract)
    {
        _captionVisualContract = contract;
        RefreshDirectorHudChrome();
    }

    private void DrawBackgroundPreviewStatusHud()
    {
        if (string.IsNullOrWhiteSpace(_backgroundPreviewStatusTitle))
        {
            return;
        }

        // Ready and any unlisted kind use the green accent.
        var accent = _backgroundPreviewStatusKind switch
        {
            SceneDirectorStagePreviewStatusKind.Failed => "#FF6B6B",
            SceneDirectorStagePreviewStatusKind.Preparing => "#FFCB63",
            SceneDirectorStagePreviewStatusKind.Outdated => "#FFB052",
            _ => "#3FF1A3"
        };
        var text = string.IsNullOrWhiteSpace(_backgroundPreviewStatusBody)
            ? _backgroundPreviewStatusTitle
            : _backgroundPreviewStatusTitle + " · " + _backgroundPreviewStatusBody;
        Border hud = BuildDirectorHudBubble(text, "#E60B1424", accent, "#EEF7FF", 11, false);
        Canvas.SetLeft(hud, 14);
        // The bubble sits 58 pixels above the canvas bottom.
        Canvas.SetTop(hud, ClampHudTop(OverlayCanvas.ActualHeight - 58, 44));
        DirectorHudCanvas.Children.Add(hud);
    }

    private void DrawCaptionBandHud()
    {
        if (_captionVisualContract is not { IsEnabled: true } contract)
        {
            return;
        }

        var media = ResolveVisibleMediaRect();
        // Band edges may come in either order. Min and Abs keep the height non-negative. Example:
        // media top 50, height 400, band 0.9 and 0.8 gives top 370 and height 40.
        var top = media.Top + Math.Min(contract.BandTopNorm, contract.BandBottomNorm) * media.Height;
        var height = Math.Abs(contract.BandBottomNorm - contract.BandTopNorm) * media.Height;
        // The band spans the media width only, not the whole canvas.
        var band = new System.Windows.Shapes.Rectangle
        {
            Width = media.Width,
            Height = height,
            Stroke = CreateBrush(contract.AccentHex),
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
            IsHitTestVisible = false
        };
        Canvas.SetLeft(band, media.Left);
        Canvas.SetTop(band, top);
        DirectorHudCanvas.Children.Add(band);
    }

    private MenuItem CreateStyledMenuItem(string header, RoutedEventHandler handler, object tag)
        => SceneDirectorContextMenuStyler.PrepareItem(this, CreateMenuItem(header, handler, tag));

    private MenuItem CreateStyledDisabledMenuItem(string header)
        => SceneDirectorContextMenuStyler.PrepareItem(this, CreateDisabledMenuItem(header));

    private ContextMenu BuildStyledEventChipContextMenu(Guid eventId)
    {
        var menu = BuildEventChipContextMenu(eventId);
        SceneDirectorContextMenuStyler.Apply(this, menu);
        return menu;
    }

    private void OnStageEventChipRightClick(object sender, MouseButtonEventArgs e)
    {
        // State is announced only when the chip's event could be selected.
        if (sender is FrameworkElement { Tag: Guid eventId } && SelectEventForQuickAction(eventId))
        {
            NotifyStageStateChanged(allowThrottle: false);
        }
    }

    private MenuItem BuildStageColorMenu(Guid eventId, SceneDirectorLocalEffectEvent localEvent)
    {
        var root = new MenuItem { Header = "Color" };
        foreach (var preset in SceneDirectorProEffectStyleCatalog.All)
        {
            root.Items.Add(CreateStyledMenuItem(preset.Label, OnEventContextStyleClick, new SceneDirectorStageLookTag(eventId, preset.Id)));
        }

        return root;
    }

    private MenuItem BuildStageMotionMenu(Guid eventId, SceneDirectorLocalEffectEvent localEvent)
    {
        var root = new MenuItem { Header = "Motion" };
        foreach (var variant in SceneDirectorProEffectVariantCatalog.ResolveAll(localEvent.EffectId))
        {
            root.Items.Add(CreateStyledMenuItem(variant.Label, OnEventContextVariantClick, new SceneDirectorStageLookTag(eventId, variant.Id)));
        }

        return root;
    }

    private void PopulateCreatorLookMenu(ContextMenu menu, Guid eventId, SceneDirectorLocalEffectEvent localEvent)
    {
        menu.Items.Add(BuildStageColorMenu(eventId, localEvent));
        menu.Items.Add(BuildStageMotionMenu(eventId, localEvent));
        menu.Items.Add(CreateMenuItem("Restore story look", OnEventContextRestoreStoryLookClick, eventId));
    }

    private void PopulateCreatorControlMenu(ContextMenu menu, Guid eventId, SceneDirectorLocalEffectEvent localEvent)
    {
        menu.Items.Add(BuildCreatorControlMenu(eventId, false));
    }

    private void AddStyledCreatorControlMenus(MenuItem menu, Guid eventId, SceneDirectorLocalEffectEvent localEvent)
    {
        menu.Items.Add(SceneDirectorContextMenuStyler.PrepareItem(this, BuildCreatorControlMenu(eventId, true)));
    }

    /// <summary>
    /// Builds two entries per control kind that nudge by plus or minus 0.1, labelled as 10%. The
    /// styled flag decides whether items go through the context menu styler.
    /// </summary>
    private MenuItem BuildCreatorControlMenu(Guid eventId, bool styled)
    {
        var root = new MenuItem { Header = "Creator controls" };
        foreach (SceneDirectorCreatorControlKind kind in Enum.GetValues(typeof(SceneDirectorCreatorControlKind)))
        {
            var more = new SceneDirectorStageCreatorControlTag(eventId, kind, 0.1d);
            var less = new SceneDirectorStageCreatorControlTag(eventId, kind, -0.1d);
            root.Items.Add(styled ? CreateStyledMenuItem(kind + " +10%", OnEventContextCreatorControlClick, more) : CreateMenuItem(kind + " +10%", OnEventContextCreatorControlClick, more));
            root.Items.Add(styled ? CreateStyledMenuItem(kind + " -10%", OnEventContextCreatorControlClick, less) : CreateMenuItem(kind + " -10%", OnEventContextCreatorControlClick, less));
        }

        return root;
    }

    private void OnEventContextStyleClick(object sender, RoutedEventArgs e)
    {
        // The handler returns silently when the tag has another type or the event cannot be
        // selected. Selection must come first because the operation acts on the selected event.
        if (sender is not MenuItem { Tag: SceneDirectorStageLookTag tag } || !SelectEventForQuickAction(tag.EventId))
        {
            return;
        }

        // A missing service counts as failure, so the "cannot be changed" message is shown.
        bool ok = _eventOperationsService?.SetSelectedLocalEffectStyle(tag.Value) == true;
        FinalizeQuickAction(ok ? "Color changed." : "Color cannot be changed here.");
    }

    private void OnEventContextVariantClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SceneDirectorStageLookTag tag } || !SelectEventForQuickAction(tag.EventId))
        {
            return;
        }

        bool ok = _eventOperationsService?.SetSelectedLocalEffectVariant(tag.Value) == true;
        FinalizeQuickAction(ok ? "Motion changed." : "Motion cannot be changed here.");
    }

    private void OnEventContextCreatorControlClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: SceneDirectorStageCreatorControlTag tag } || !SelectEventForQuickAction(tag.EventId))
        {
            return;
        }

        bool ok = _eventOperationsService?.NudgeSelectedCreatorControl(tag.Kind, tag.Delta) == true;
        FinalizeQuickAction(ok ? tag.Kind + " changed." : tag.Kind + " cannot be changed here.");
    }

    private void OnEventContextRestoreStoryLookClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Guid eventId } || !SelectEventForQuickAction(eventId))
        {
            return;
        }

        bool ok = _eventOperationsService?.ResetSelectedLocalEffectStoryLook() == true;
        FinalizeQuickAction(ok ? "Story look restored." : "Story look cannot be restored here.");
    }
}
