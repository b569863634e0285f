/*
 * Draws mood and attention fields on the overlay canvas as clickable shapes, styles and labels
 * event stack chips, gates overlay mouse input behind one-shot placement tools, and works out what
 * is currently selected. Each field draw picks brushes from its selection state, then dispatches
 * on the target kind to a point, circle or rect renderer that adds shapes tagged with the field
 * id. Toolbar handlers set _createMode, and ArmStagePlacement sets _isPlacementArmed. The overlay
 * mouse-down handler checks that flag before passing the click on, and mouse-up clears it once the
 * inner handler has handled the gesture. Selection getters read GetSelectionState and resolve ids
 * against the timeline or session controller.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorStage : UserControl
    {
        /// <summary>
        /// A selected field replaces its own accent with a fixed highlight accent and fill, and a
        /// blank label falls back to plain "Mood". For example, Label "Calm" gives the tooltip
        /// "Mood · Calm".
        /// </summary>
        private void DrawMoodField(SceneDirectorMoodField field, bool isSelected)
        {
            Brush accent = CreateBrush(isSelected ? "#B8FFD7" : field.AccentHex);
            Brush fill = CreateBrush(isSelected ? "#2286E8C1" : "#141B2E");
            string label = string.IsNullOrWhiteSpace(field.Label) ? "Mood" : $"Mood · {field.Label}";
            DrawInteractiveField(field.MoodFieldId, field.TargetBinding, accent, fill, label, OnMoodFieldVisualMouseLeftButtonDown);
        }

        /// <summary>
        /// Follows the same pattern as the mood field, with attention-specific colors and the
        /// "Attention" label prefix, so both kinds share one set of renderers.
        /// </summary>
        private void DrawAttentionField(SceneDirectorAttentionField field, bool isSelected)
        {
            Brush accent = CreateBrush(isSelected ? "#FFE8A3" : field.AccentHex);
            Brush fill = CreateBrush(isSelected ? "#18FFCB63" : "#06000000");
            string label = string.IsNullOrWhiteSpace(field.Label) ? "Attention" : $"Attention · {field.Label}";
            DrawInteractiveField(field.AttentionFieldId, field.TargetBinding, accent, fill, label, OnAttentionFieldVisualMouseLeftButtonDown);
        }

        /// <summary>
        /// Target kinds other than Point, Circle and Rect match no case, so no shape is added for
        /// them.
        /// </summary>
        private void DrawInteractiveField(Guid fieldId, SceneDirectorTargetBinding target, Brush accent, Brush fill, string label, MouseButtonEventHandler clickHandler)
        {
            switch (target.Kind)
            {
                case SceneDirectorTargetKind.Point:
                    DrawInteractiveFieldPoint(fieldId, target, accent, fill, label, clickHandler);
                    break;
                case SceneDirectorTargetKind.Circle:
                    DrawInteractiveFieldCircle(fieldId, target, accent, fill, label, clickHandler);
                    break;
                case SceneDirectorTargetKind.Rect:
                    DrawInteractiveFieldRect(fieldId, target, accent, fill, label, clickHandler);
                    break;
            }
        }

        /// <summary>
        /// A point target becomes two shapes that share the same Tag and click handler, so clicking
        /// either one selects the same field. The halo's Transparent fill still takes hits in WPF,
        /// unlike a null fill, so the whole 58 px disc is clickable.
        /// </summary>
        private void DrawInteractiveFieldPoint(Guid fieldId, SceneDirectorTargetBinding target, Brush accent, Brush fill, string label, MouseButtonEventHandler clickHandler)
        {
            Point point = MediaNormToCanvas(target.XNorm, target.YNorm);
            double left = point.X;
            double top = point.Y;

            var haloShape = new Ellipse
            {
                Width = 58,
                Height = 58,
                Stroke = accent,
                StrokeThickness = 2.0,
                StrokeDashArray = new DoubleCollection { 5, 4 },
                Fill = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = fieldId,
                ToolTip = label
            };
            haloShape.MouseLeftButtonDown += clickHandler;
            // Subtracting half the halo's 58 px size centers it on the point. For example, a point
            // at (300, 200) puts the halo's top-left at (271, 171).
            Canvas.SetLeft(haloShape, left - 29);
            Canvas.SetTop(haloShape, top - 29);
            // Every shape goes through ApplyPlacementPassthrough before it joins the canvas, so
            // field visuals get the same placement-time input treatment as other overlay shapes.
            ApplyPlacementPassthrough(haloShape);
            OverlayCanvas.Children.Add(haloShape);

            var dotShape = new Ellipse
            {
                Width = CtrlEdgeResizeHitPixels,
                Height = CtrlEdgeResizeHitPixels,
                Stroke = accent,
                StrokeThickness = 1.5,
                Fill = fill,
                Cursor = Cursors.Hand,
                Tag = fieldId,
                ToolTip = label
            };
            dotShape.MouseLeftButtonDown += clickHandler;
            Canvas.SetLeft(dotShape, left - 9);
            Canvas.SetTop(dotShape, top - 9);
            ApplyPlacementPassthrough(dotShape);
            OverlayCanvas.Children.Add(dotShape);
        }

        /// <summary>
        /// The normalized rect is converted to canvas pixels once, and the rounded rectangle is
        /// placed at its top-left. Tag carries the field id, which the shared click handler uses to
        /// identify which field was hit.
        /// </summary>
        private void DrawInteractiveFieldRect(Guid fieldId, SceneDirectorTargetBinding target, Brush accent, Brush fill, string label, MouseButtonEventHandler clickHandler)
        {
            Rect area = MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);
            double left = area.Left;
            double top = area.Top;
            double width = area.Width;
            double height = area.Height;
            var shape = new System.Windows.Shapes.Rectangle
            {
                Width = width,
                Height = height,
                Stroke = accent,
                StrokeThickness = 2.0,
                StrokeDashArray = new DoubleCollection { 6, 4 },
                Fill = fill,
                RadiusX = 10,
                RadiusY = 10,
                Cursor = Cursors.Hand,
                Tag = fieldId,
                ToolTip = label
            };
            shape.MouseLeftButtonDown += clickHandler;
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            ApplyPlacementPassthrough(shape);
            OverlayCanvas.Children.Add(shape);
        }

        private void DrawInteractiveFieldCircle(Guid fieldId, SceneDirectorTargetBinding target, Brush accent, Brush fill, string label, MouseButtonEventHandler clickHandler)
        {
            // The ellipse is placed by its bounding box, not its center. For example, center (200,
            // 150) with radius 40 gives left 160, top 110 and an 80 × 80 size.
            var (center, radius) = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
            double left = center.X - radius;
            double top = center.Y - radius;
            var shape = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Stroke = accent,
                StrokeThickness = 2.0,
                StrokeDashArray = new DoubleCollection { 6, 4 },
                Fill = fill,
                Cursor = Cursors.Hand,
                Tag = fieldId,
                ToolTip = label
            };
            shape.MouseLeftButtonDown += clickHandler;
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            ApplyPlacementPassthrough(shape);
            OverlayCanvas.Children.Add(shape);
        }

        /// <summary>
        /// Builds a rounded text badge anchored by its top-left corner. It carries the same Tag,
        /// tooltip and click handler as the field shapes, so clicking the badge acts like clicking
        /// the field itself.
        /// </summary>
        private void DrawInteractiveFieldLabel(double left, double top, Guid fieldId, string label, Brush accent, MouseButtonEventHandler clickHandler)
        {
            var badge = new Border
            {
                Background = CreateBrush("#D70E1828"),
                BorderBrush = accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 3, 8, 3),
                Cursor = Cursors.Hand,
                Tag = fieldId,
                ToolTip = label,
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = CreateBrush("#EAF4FF"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11
                }
            };
            badge.MouseLeftButtonDown += clickHandler;
            Canvas.SetLeft(badge, left);
            Canvas.SetTop(badge, top);
            ApplyPlacementPassthrough(badge);
            OverlayCanvas.Children.Add(badge);
        }

        /// <summary>
        /// Returns 0 for behavior events, 2 for local effects that carry a support-cluster kind,
        /// and 1 for every other event.
        /// </summary>
        private int GetStageChipSortRank(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is SceneDirectorBehaviorEvent)
            {
                return 0;
            }

            return TryGetSupportClusterInfo(sceneEvent, out _, out _) ? 2 : 1;
        }

        /// <summary>
        /// The checks run in priority order, so a disabled event always gets the disabled pair even
        /// when it is an echo or a system event. Among enabled support clusters, only the kind
        /// "Echo" (matched case-insensitively) gets the echo pair, and any other kind gets the
        /// chain pair.
        /// </summary>
        private (Brush Background, Brush Border) ResolveStackChipBrushes(SceneDirectorEventBase sceneEvent)
        {
            if (!sceneEvent.IsEnabled)
            {
                return (CreateBrush("#261A1A"), CreateBrush("#FF726A"));
            }

            if (TryGetSupportClusterInfo(sceneEvent, out string supportKind, out _))
            {
                return string.Equals(supportKind, "Echo", StringComparison.OrdinalIgnoreCase)
                    ? (CreateBrush("#10243A"), CreateBrush("#69C6FF"))
                    : (CreateBrush("#1D192A"), CreateBrush("#C18BFF"));
            }

            if (sceneEvent.Source == SceneDirectorEventSource.System)
            {
                return (CreateBrush("#231B2E"), CreateBrush("#A76BFF"));
            }

            if (sceneEvent.Kind == SceneDirectorEventKind.AudioDispatch)
            {
                return (CreateBrush("#2A1717"), CreateBrush("#FF726A"));
            }

            return (CreateBrush("#10233A"), CreateBrush("#47DEFF"));
        }

        private string BuildStackChipToolTip(SceneDirectorEventBase sceneEvent)
        {
            // Without a label, the first 8 characters of the hyphenated GUID are used, which is
            // its first group. For example, "3f2a9c1e-…" becomes "3f2a9c1e".
            string label = sceneEvent.Label ?? sceneEvent.EventId.ToString("D")[..8];
            string state = sceneEvent.IsEnabled ? "enabled" : "bypassed";
            string contractSuffix = BuildStackChipControlToolTipSuffix(sceneEvent);
            return $"{label} · {state}{contractSuffix}";
        }

        /// <summary>
        /// Returns false unless the event is a local effect with a non-blank SupportClusterKind,
        /// and both outputs are empty strings in that case. On success, the root label comes from
        /// the first source that works, in order: an explicit root label, the label of the root
        /// event found in the active timeline, that event id's 8-character prefix, and finally
        /// "source".
        /// </summary>
        private bool TryGetSupportClusterInfo(SceneDirectorEventBase sceneEvent, out string clusterKind, out string rootLabel)
        {
            clusterKind = string.Empty;
            rootLabel = string.Empty;
            if (sceneEvent is not SceneDirectorLocalEffectEvent localEvent ||
                localEvent.StringParams == null ||
                !localEvent.StringParams.TryGetValue("SupportClusterKind", out string? rawKind) ||
                string.IsNullOrWhiteSpace(rawKind))
            {
                return false;
            }

            clusterKind = rawKind.Trim();
            if (localEvent.StringParams.TryGetValue("SupportClusterRootLabel", out string? rawRootLabel) &&
                !string.IsNullOrWhiteSpace(rawRootLabel))
            {
                rootLabel = rawRootLabel.Trim();
                return true;
            }

            // An id that is missing or does not parse as a Guid skips this branch and falls
            // through to the "source" label. An event that is found but has no label still shows
            // the short id.
            if (localEvent.StringParams.TryGetValue("SupportClusterRootEventId", out string? rawRootEventId) &&
                Guid.TryParse(rawRootEventId, out Guid rootEventId))
            {
                rootLabel = _sessionController?.ActiveTimeline?.FindEvent(rootEventId)?.Label
                    ?? rootEventId.ToString("D")[..8];
                return true;
            }

            rootLabel = "source";
            return true;
        }

        /// <summary>
        /// Being static, this cannot call TryGetSupportClusterInfo, so it repeats the cluster-kind
        /// lookup itself. Any kind other than "Echo" is shown as "Chain".
        /// </summary>
        private static string BuildStackChipText(SceneDirectorEventBase sceneEvent)
        {
            string label = sceneEvent.Label ?? sceneEvent.EventId.ToString("D")[..8];
            string bypassSuffix = sceneEvent.IsEnabled ? string.Empty : " · off";
            if (sceneEvent is SceneDirectorBehaviorEvent behaviorEvent)
            {
                // Math.Max keeps the count at least 1, so a behavior with no constituents shows "1
                // parts". For example, a disabled behavior "Walk" with 3 constituents reads
                // "Behavior · Walk · 3 parts · off".
                return $"Behavior · {label} · {Math.Max(1, behaviorEvent.ConstituentEventIds.Count)} parts{bypassSuffix}";
            }

            if (sceneEvent is SceneDirectorLocalEffectEvent localEvent)
            {
                if (localEvent.StringParams != null &&
                    localEvent.StringParams.TryGetValue("SupportClusterKind", out string? supportKind) &&
                    !string.IsNullOrWhiteSpace(supportKind))
                {
                    string normalizedKind = string.Equals(supportKind, "Echo", StringComparison.OrdinalIgnoreCase) ? "Echo" : "Chain";
                    return $"{normalizedKind} · {label}{bypassSuffix}";
                }

                // A local effect with no cluster kind but a non-blank BehaviorId is labeled as a
                // member of a behavior. Other local effects fall through to the plain label.
                if (!string.IsNullOrWhiteSpace(localEvent.BehaviorId))
                {
                    return $"Member · {label}{bypassSuffix}";
                }
            }

            return $"{label}{bypassSuffix}";
        }

        /// <summary>
        /// Returning to select/move cancels any armed placement and clears armed field authoring.
        /// It refreshes only the chrome and leaves _createMode unchanged.
        /// </summary>
        private void OnSafeSelectModeClick(object? sender, RoutedEventArgs e)
        {
            CancelStagePlacement("Toolbar select/move activated.");
            ClearArmedFieldAuthoring();
            RefreshStageChrome();
        }

        private void OnSafePointModeClick(object? sender, RoutedEventArgs e)
        {
            // _createMode must be set before arming, because ArmStagePlacement logs the current
            // tool and the mouse handlers read it to decide the gesture.
            _createMode = SceneDirectorStageCreateMode.Point;
            ArmStagePlacement("Point placement armed", "Click empty space inside the video frame once. Existing areas still select or move first.");
        }

        private void OnSafeRectModeClick(object? sender, RoutedEventArgs e)
        {
            _createMode = SceneDirectorStageCreateMode.Rect;
            ArmStagePlacement("Rect placement armed", "Drag empty space inside the video frame. Existing areas stay editable.");
        }

        private void OnSafeCircleModeClick(object? sender, RoutedEventArgs e)
        {
            _createMode = SceneDirectorStageCreateMode.Circle;
            ArmStagePlacement("Circle placement armed", "Drag empty space inside the video frame. Existing areas stay editable.");
        }

        private void OnSafeTransitionModeClick(object? sender, RoutedEventArgs e)
        {
            _createMode = SceneDirectorStageCreateMode.Transition;
            ArmStagePlacement("Transition gesture armed", "Drag the transition direction. It is one-shot and returns to Select afterwards.");
        }

        /// <summary>
        /// Taking keyboard focus lets key input such as Escape reach this control while a tool is
        /// armed. The log key combines the card and the tool, and both the overlay and the chrome
        /// are refreshed so the armed state shows right away.
        /// </summary>
        private void ArmStagePlacement(string title, string body)
        {
            _isPlacementArmed = true;
            Focus();
            LogStageInputInfo(
                "SD_STAGE_TOOL_ARMED",
                $"{StageLogCardId}:{_createMode}",
                "[SD_STAGE_TOOL_ARMED] CardId={CardId} Tool={Tool} OneShot=true HitPriority=ExistingTargetsFirst",
                StageLogCardId,
                _createMode);
            ShowLookAuditionAppliedToast(title, body);
            RefreshStageOverlay();
            RefreshStageChrome();
        }

        /// <summary>
        /// An active target edit bypasses all tool gating and goes straight to the inner handler.
        /// </summary>
        private void OnSafeOverlayMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (_targetEditMode != SceneDirectorStageTargetEditMode.None)
            {
                OnOverlayMouseLeftButtonDown(sender, e);
                return;
            }

            Point point = e.GetPosition(OverlayCanvas);
            bool transitionArmed = _createMode == SceneDirectorStageCreateMode.Transition;
            bool insideMedia = IsInsideVisibleMediaRect(point);
            // With no tool armed, a click that reaches this handler clears the selection and is
            // marked handled, so the inner handler never starts a creation gesture.
            if (!_isPlacementArmed)
            {
                ClearSelection();
                LogStageInputDebug(
                    "SD_STAGE_SELECT_EMPTY",
                    $"{StageLogCardId}:{point.X:0}:{point.Y:0}",
                    "[SD_STAGE_SELECT_EMPTY] CardId={CardId} Action=ClearSelection Reason=DefaultSelectMode X={X:F1} Y={Y:F1}",
                    StageLogCardId,
                    point.X,
                    point.Y);
                e.Handled = true;
                return;
            }

            // Only the transition tool may start outside the visible media rect, since it is a
            // direction drag. Other tools are blocked with a toast and a warning, and the tool
            // stays armed.
            if (!transitionArmed && !insideMedia)
            {
                ShowLookAuditionAppliedToast("Stay inside the video", "Areas can only be placed on the visible shot. Existing areas are still selectable while a tool is armed.");
                LogStageInputWarning(
                    "SD_STAGE_INPUT_BLOCKED",
                    $"outside-media:{_createMode}",
                    "[SD_STAGE_INPUT_BLOCKED] CardId={CardId} Reason=OutsideVisibleMediaRect Tool={Tool} X={X:F1} Y={Y:F1}",
                    StageLogCardId,
                    _createMode,
                    point.X,
                    point.Y);
                e.Handled = true;
                return;
            }

            OnOverlayMouseLeftButtonDown(sender, e);
        }

        private void OnSafeOverlayMouseMove(object? sender, MouseEventArgs e)
        {
            OnOverlayMouseMove(sender, e);
        }

        /// <summary>
        /// The armed flag is captured before delegating, because the inner handler may change
        /// placement state. The tool is disarmed only when the inner handler marked the release as
        /// handled, so an unconsumed release keeps the tool armed for another try.
        /// </summary>
        private void OnSafeOverlayMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            bool placementWasArmed = _isPlacementArmed;
            OnOverlayMouseLeftButtonUp(sender, e);
            if (placementWasArmed && e.Handled)
            {
                CancelStagePlacement("One-shot placement consumed.");
                LogStageInputInfo(
                    "SD_STAGE_TOOL_CONSUMED",
                    $"{StageLogCardId}:{_createMode}",
                    "[SD_STAGE_TOOL_CONSUMED] CardId={CardId} Tool={Tool} ReturnedTo=SelectMove",
                    StageLogCardId,
                    _createMode);
            }
        }

        /// <summary>
        /// Escape cancels whatever pointer operation is in progress and is marked handled so it is
        /// not processed further.
        /// </summary>
        private void OnStagePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelStagePointerOperation("Escape pressed.");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns null when nothing is selected, when no timeline is available, or when the id is
        /// no longer in the timeline.
        /// </summary>
        private SceneDirectorTargetBinding? GetSelectedTarget()
        {
            SceneDirectorSelectionState? selection = GetSelectionState();
            if (selection?.SelectedTargetId == null)
            {
                return null;
            }

            return GetTimeline()?.FindTarget(selection.SelectedTargetId.Value);
        }

        /// <summary>
        /// Only non-ambient local effects and behavior events yield an inline target. The
        /// timeline's copy of the target is preferred so that edits made there are reflected, and
        /// the inline binding is used when the timeline has no entry with that id.
        /// </summary>
        private SceneDirectorTargetBinding? GetSelectedEventTarget()
        {
            SceneDirectorEventBase? sceneEvent = GetSelectedEvent();
            SceneDirectorTargetBinding? inlineTarget = sceneEvent is SceneDirectorLocalEffectEvent localEvent && !SceneDirectorAmbientLayerRules.IsAmbientEvent(localEvent)
                ? localEvent.TargetBinding
                : sceneEvent is SceneDirectorBehaviorEvent behaviorEvent
                    ? behaviorEvent.TargetBinding
                    : null;
            if (inlineTarget == null)
            {
                return null;
            }

            return GetTimeline()?.FindTarget(inlineTarget.TargetId) ?? inlineTarget;
        }

        private Guid? GetSelectedEventTargetId()
        {
            return GetSelectedEventTarget()?.TargetId;
        }

        /// <summary>
        /// Returns the selected event's id only when that event's target is the given target, so it
        /// can be restored after a target edit. An empty id or no event selection gives null.
        /// </summary>
        private Guid? ResolveTargetEditRestoreEventId(Guid targetId)
        {
            if (targetId == Guid.Empty)
            {
                return null;
            }

            var selection = GetSelectionState();
            if (selection?.HasEventSelection != true || !selection.SelectedEventId.HasValue)
            {
                return null;
            }

            return GetSelectedEventTargetId() == targetId ? selection.SelectedEventId : null;
        }

        private SceneDirectorMoodField? GetSelectedMoodField()
        {
            SceneDirectorSelectionState? selection = GetSelectionState();
            if (selection?.SelectedMoodFieldId == null)
            {
                return null;
            }

            return GetTimeline()?.FindMoodField(selection.SelectedMoodFieldId.Value);
        }

        private SceneDirectorAttentionField? GetSelectedAttentionField()
        {
            SceneDirectorSelectionState? selection = GetSelectionState();
            if (selection?.SelectedAttentionFieldId == null)
            {
                return null;
            }

            return GetTimeline()?.FindAttentionField(selection.SelectedAttentionFieldId.Value);
        }

        private SceneDirectorEventBase? GetSelectedEvent()
        {
            SceneDirectorSelectionState? selection = GetSelectionState();
            if (selection?.SelectedEventId == null)
            {
                return null;
            }

            return _sessionController?.FindVisibleEvent(selection.SelectedEventId.Value);
        }

        /// <summary>
        /// Priority order is an explicitly selected target, then the mood field's binding, then the
        /// attention field's binding, and last the selected event's target.
        /// </summary>
        private SceneDirectorTargetBinding? ResolveSelectionTargetBinding()
        {
            SceneDirectorTargetBinding? selectedTarget = GetSelectedTarget();
            if (selectedTarget != null)
            {
                return selectedTarget;
            }

            SceneDirectorMoodField? selectedMoodField = GetSelectedMoodField();
            if (selectedMoodField?.TargetBinding != null)
            {
                return selectedMoodField.TargetBinding;
            }

            SceneDirectorAttentionField? selectedAttentionField = GetSelectedAttentionField();
            if (selectedAttentionField?.TargetBinding != null)
            {
                return selectedAttentionField.TargetBinding;
            }

            return GetSelectedEventTarget();
        }

        /// <summary>
        /// A target counts as selected when it is being edited, when it is explicitly selected, or
        /// when it is the selected event's target. Guid.Empty never counts.
        /// </summary>
        private bool IsSelectedTarget(Guid targetId)
        {
            if (targetId == Guid.Empty)
            {
                return false;
            }

            if (_targetEditTargetId == targetId)
            {
                return true;
            }

            var selection = GetSelectionState();
            if (selection?.SelectedTargetId == targetId)
            {
                return true;
            }

            return GetSelectedEventTargetId() == targetId;
        }

        /// <summary>
        /// A null selection state returns false. The nullable id compares false against any
        /// concrete id when it has no value.
        /// </summary>
        private bool IsSelectedMoodField(Guid moodFieldId)
        {
            SceneDirectorSelectionState? selection = GetSelectionState();
            return selection != null && selection.SelectedMoodFieldId == moodFieldId;
        }

        private bool IsSelectedAttentionField(Guid attentionFieldId)
        {
            SceneDirectorSelectionState? selection = GetSelectionState();
            return selection != null && selection.SelectedAttentionFieldId == attentionFieldId;
        }

        /// <summary>
        /// Atmosphere targets are never drawn. Without a session controller every other target is
        /// drawn. In compare mode with a resolvable selection, only the selected target is drawn;
        /// otherwise the session controller decides.
        /// </summary>
        private bool ShouldRenderTarget(SceneDirectorTargetBinding target)
        {
            if (IsAtmosphereTarget(target.TargetId))
            {
                return false;
            }

            if (_sessionController == null)
            {
                return true;
            }

            if (_sessionController.SessionState.IsCompareMode)
            {
                SceneDirectorTargetBinding? selectedTarget = ResolveSelectionTargetBinding();
                if (selectedTarget != null)
                {
                    return selectedTarget.TargetId == target.TargetId;
                }
            }

            return _sessionController.ShouldRenderTargetInStage(target.TargetId);
        }

        /// <summary>
        /// A target is treated as atmosphere when any ambient local effect binds to it. This scans
        /// all timeline events on every call, and ShouldRenderTarget runs it once per target.
        /// </summary>
        private bool IsAtmosphereTarget(Guid targetId)
        {
            var timeline = GetTimeline();
            if (timeline?.Events == null)
            {
                return false;
            }

            return timeline.Events.OfType<SceneDirectorLocalEffectEvent>()
                .Any(sceneEvent => sceneEvent.TargetBinding?.TargetId == targetId && SceneDirectorAmbientLayerRules.IsAmbientEvent(sceneEvent));
        }

        /// <summary>
        /// Follows the same priority as ResolveSelectionTargetBinding for targets and fields, then
        /// describes the selected event itself rather than its target. System-sourced events are
        /// labeled as story suggestions.
        /// </summary>
        private string BuildSelectionText()
        {
            SceneDirectorTargetBinding? target = GetSelectedTarget();
            if (target != null)
            {
                return $"Selection: {target.Label ?? target.TargetId.ToString("D")[..8]} · {BuildTargetKindText(target.Kind)}";
            }

            SceneDirectorMoodField? moodField = GetSelectedMoodField();
            if (moodField != null)
            {
                return $"Selection: mood · {moodField.Label}";
            }

            SceneDirectorAttentionField? attentionField = GetSelectedAttentionField();
            if (attentionField != null)
            {
                return $"Selection: attention · {attentionField.Label}";
            }

            SceneDirectorEventBase? sceneEvent = GetSelectedEvent();
            if (sceneEvent is SceneDirectorTransitionEvent transition)
            {
                return $"Selection: {transition.Label ?? "transition"}";
            }

            return sceneEvent != null
                ? sceneEvent.Source == SceneDirectorEventSource.System
                    ? $"Selection: story suggestion · {sceneEvent.Label ?? sceneEvent.EventId.ToString("D")[..8]}"
                    : $"Selection: {sceneEvent.Label ?? sceneEvent.EventId.ToString("D")[..8]}"
                : "Selection: none";
        }

    }
}
