/*
 * Builds the stage's right-click menus for stacked effects and draws the overlay shapes for
 * detection suggestions and targets onto OverlayCanvas. The drawing methods convert normalized
 * media coordinates to canvas pixels, create WPF shapes, tag them with the suggestion or the
 * target id, attach a left-click handler and add them to the overlay. Every shape drawn here goes
 * through ApplyPlacementPassthrough first, which removes hit testing and tooltips while placement
 * passthrough mode is on. DrawTarget picks a collapsed anchor, a recipe smart shape or a
 * kind-specific drawing, in that order of priority. The menu builders nest one submenu per effect,
 * and each leaf item carries the event id to its click handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorStage
    {
        /// <summary>
        /// Builds the menu for a target area where several effects overlap. It shows at most eight
        /// per-effect submenus, in stack order. For example, a stack of 11 gives the header "11
        /// effects in this area", eight submenus and a disabled "+ 3 more effects" line.
        /// </summary>
        private ContextMenu BuildStackedStageContextMenu(Guid targetId, IReadOnlyList<SceneDirectorEventBase> stack)
        {
            var menu = new ContextMenu();
            // The target is selected only when the menu actually opens, not when it is built. This
            // ensures that quick actions invoked from it apply to this target.
            menu.Opened += (_, _) => SelectTargetForQuickAction(targetId);

            menu.Items.Add(CreateStyledDisabledMenuItem($"{stack.Count} effects in this area"));
            menu.Items.Add(new Separator());

            foreach (var sceneEvent in stack.Take(8))
            {
                menu.Items.Add(BuildStackedEffectSubMenu(sceneEvent));
            }
            // The overflow line appears only for stacks larger than eight. With exactly eight
            // effects, every effect is listed and no extra line is added.
            if (stack.Count > 8)
            {
                menu.Items.Add(CreateStyledDisabledMenuItem($"+ {stack.Count - 8} more effects"));
            }

            return menu;
        }

        /// <summary>
        /// Each effect's submenu is headed by its context header. It groups focus, the direct
        /// controls, duplicate, bypass, solo and delete, all bound to this event's id.
        /// </summary>
        private MenuItem BuildStackedEffectSubMenu(SceneDirectorEventBase sceneEvent)
        {
            var item = new MenuItem
            {
                Header = BuildEventContextHeader(sceneEvent)
            };
            SceneDirectorContextMenuStyler.PrepareItem(this, item);
            item.Items.Add(CreateStyledMenuItem("Focus this effect", OnEventContextFocusClick, sceneEvent.EventId));
            item.Items.Add(new Separator());
            PopulateEventDirectControlMenu(item, sceneEvent.EventId, sceneEvent);
            item.Items.Add(new Separator());
            item.Items.Add(CreateStyledMenuItem("Duplicate", OnEventContextDuplicateClick, sceneEvent.EventId));
            item.Items.Add(CreateStyledMenuItem("Hide / show effect", OnEventContextToggleBypassClick, sceneEvent.EventId));
            item.Items.Add(CreateStyledMenuItem("Show only this", OnEventContextToggleSoloClick, sceneEvent.EventId));
            item.Items.Add(new Separator());
            item.Items.Add(CreateStyledMenuItem("Delete", OnEventContextDeleteClick, sceneEvent.EventId));
            return item;
        }

        /// <summary>
        /// Appends the direct-control items for one event into the given menu. Every event gets the
        /// duration and intensity steps, then lock, apply-to-similar and a replace submenu. Local
        /// effect events also get size, reach, colour, motion, creator controls and restore-look
        /// items between those two groups.
        /// </summary>
        private void PopulateEventDirectControlMenu(MenuItem menu, Guid eventId, SceneDirectorEventBase sceneEvent)
        {
            menu.Items.Add(CreateStyledMenuItem("Longer +0.25s", OnEventContextDurationLongerClick, eventId));
            menu.Items.Add(CreateStyledMenuItem("Shorter -0.25s", OnEventContextDurationShorterClick, eventId));
            menu.Items.Add(CreateStyledMenuItem("Stronger +10%", OnEventContextIntensityStrongerClick, eventId));
            menu.Items.Add(CreateStyledMenuItem("Softer -10%", OnEventContextIntensitySofterClick, eventId));

            if (sceneEvent is SceneDirectorLocalEffectEvent localEvent)
            {
                // An event counts as ambient if either rule matches. Ambient events skip only the
                // quick sliders and still get the size, reach and colour items below.
                var isAmbientEvent = SceneDirectorAmbientLayerRules.IsAmbientEvent(localEvent) ||
                                     SceneDirectorAmbientLayerRules.IsAtmosphereLane(localEvent);
                if (!isAmbientEvent)
                {
                    menu.Items.Add(new Separator());
                    AddStageQuickSliderControls(menu, eventId, localEvent);
                }

                menu.Items.Add(new Separator());
                menu.Items.Add(CreateStyledMenuItem("Size +5%", OnEventContextRadiusLargerClick, eventId));
                menu.Items.Add(CreateStyledMenuItem("Size -5%", OnEventContextRadiusSmallerClick, eventId));
                menu.Items.Add(CreateStyledMenuItem("Reach +5%", OnEventContextSpreadLargerClick, eventId));
                menu.Items.Add(CreateStyledMenuItem("Reach -5%", OnEventContextSpreadSmallerClick, eventId));

                // Direction steps appear when the event has an "Angle" parameter, or when its toy
                // is AttentionSweep. The ToyId comparison ignores case, while the key lookup uses
                // whatever comparer the dictionary has.
                if (localEvent.NumericParams.ContainsKey("Angle") ||
                    string.Equals(localEvent.ToyId, "AttentionSweep", StringComparison.OrdinalIgnoreCase))
                {
                    menu.Items.Add(CreateStyledMenuItem("Direction +5%", OnEventContextAngleForwardClick, eventId));
                    menu.Items.Add(CreateStyledMenuItem("Direction -5%", OnEventContextAngleBackwardClick, eventId));
                }

                menu.Items.Add(new Separator());
                // Both submenus are built and styled before insertion, so they are added after the
                // size and reach items in a fixed order.
                var colorMenu = BuildStageColorMenu(eventId, localEvent);
                var motionMenu = BuildStageMotionMenu(eventId, localEvent);
                SceneDirectorContextMenuStyler.PrepareItem(this, colorMenu);
                SceneDirectorContextMenuStyler.PrepareItem(this, motionMenu);
                menu.Items.Add(colorMenu);
                menu.Items.Add(motionMenu);
                AddStyledCreatorControlMenus(menu, eventId, localEvent);
                menu.Items.Add(CreateStyledMenuItem("Restore story look", OnEventContextRestoreStoryLookClick, eventId));
            }

            // The null-conditional access makes a null event show "Lock effect". Only an event
            // whose state is exactly Locked shows "Unlock effect".
            menu.Items.Add(CreateStyledMenuItem(sceneEvent?.LockState == SceneDirectorEventLockState.Locked ? "Unlock effect" : "Lock effect", OnEventContextToggleLockClick, eventId));
            menu.Items.Add(CreateStyledMenuItem("Apply to similar", OnEventContextApplyToSimilarClick, eventId));
            // Transition events get the transition replacement submenu. Any other event, including
            // one that is not a local effect, gets the toy replacement submenu.
            var replaceMenu = sceneEvent is SceneDirectorTransitionEvent replaceTransitionEvent
                ? BuildReplaceTransitionMenu(eventId, replaceTransitionEvent)
                : BuildReplaceToyMenu(eventId, sceneEvent);
            SceneDirectorContextMenuStyler.PrepareItem(this, replaceMenu);
            menu.Items.Add(replaceMenu);
        }

        /// <summary>
        /// Rect is a struct, so Inflate changes only this method's copy and the caller's bounds
        /// stay as they were. For example, bounds (0,0,10,10) inflated by 4 become (-4,-4,18,18),
        /// which contains the point (12,5). A negative value shrinks the rectangle instead.
        /// </summary>
        private static bool ContainsInflated(Rect bounds, Point point, double inflate)
        {
            bounds.Inflate(inflate, inflate);
            return bounds.Contains(point);
        }

        /// <summary>
        /// Draws nothing when there is no session controller or state, or when suggestions are
        /// switched off. Otherwise it draws each suggestion in list order.
        /// </summary>
        private void DrawTargetSuggestions()
        {
            var sessionState = _sessionController?.SessionState;
            if (sessionState is null || !sessionState.DetectionSuggestionsVisible)
            {
                return;
            }

            foreach (var suggestion in sessionState.TargetSuggestions)
            {
                DrawTargetSuggestion(suggestion);
            }
        }

        /// <summary>
        /// The accent brush comes from the suggestion's own hex colour, and the fill is a fixed
        /// dark colour. A target kind other than Point, Rect or Circle draws nothing.
        /// </summary>
        private void DrawTargetSuggestion(SceneDirectorTargetSuggestion suggestion)
        {
            var target = suggestion.TargetBinding;
            var accentBrush = CreateBrush(suggestion.AccentHex);
            var fillBrush = CreateBrush("#102E2A");

            switch (target.Kind)
            {
                case SceneDirectorTargetKind.Point:
                    DrawSuggestionPoint(target, suggestion, accentBrush, fillBrush);
                    break;
                case SceneDirectorTargetKind.Rect:
                    DrawSuggestionRect(target, suggestion, accentBrush, fillBrush);
                    break;
                case SceneDirectorTargetKind.Circle:
                    DrawSuggestionCircle(target, suggestion, accentBrush, fillBrush);
                    break;
            }
        }

        /// <summary>
        /// Draws a 44 px dashed ring and a 12 px core, both centred on the point, with a label 12
        /// px to the right and 28 px above.
        /// </summary>
        private void DrawSuggestionPoint(SceneDirectorTargetBinding target, SceneDirectorTargetSuggestion suggestion, Brush accentBrush, Brush fillBrush)
        {
            var point = MediaNormToCanvas(target.XNorm, target.YNorm);
            var x = point.X;
            var y = point.Y;

            var ring = new Ellipse
            {
                Width = 44,
                Height = 44,
                Stroke = accentBrush,
                StrokeThickness = 1.8,
                StrokeDashArray = new DoubleCollection { 4, 4 },
                Fill = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = suggestion,
                ToolTip = suggestion.Summary
            };
            ring.MouseLeftButtonDown += OnSuggestionVisualMouseLeftButtonDown;
            // Canvas.SetLeft and SetTop place the element's top-left corner, so half the size (22
            // here, 6 for the core) is subtracted to centre it.
            Canvas.SetLeft(ring, x - 22);
            Canvas.SetTop(ring, y - 22);
            ApplyPlacementPassthrough(ring);
            OverlayCanvas.Children.Add(ring);

            var core = new Ellipse
            {
                Width = 12,
                Height = 12,
                Stroke = accentBrush,
                StrokeThickness = 1.2,
                Fill = fillBrush,
                Cursor = Cursors.Hand,
                Tag = suggestion,
                ToolTip = suggestion.Summary
            };
            core.MouseLeftButtonDown += OnSuggestionVisualMouseLeftButtonDown;
            Canvas.SetLeft(core, x - 6);
            Canvas.SetTop(core, y - 6);
            ApplyPlacementPassthrough(core);
            OverlayCanvas.Children.Add(core);

            DrawSuggestionLabel(x + 12, y - 28, suggestion);
        }

        private void DrawSuggestionRect(SceneDirectorTargetBinding target, SceneDirectorTargetSuggestion suggestion, Brush accentBrush, Brush fillBrush)
        {
            // The rectangle is drawn at its converted canvas bounds, with 10 px rounded corners
            // and a 6-on, 4-off dash.
            var rect = MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);
            var left = rect.Left;
            var top = rect.Top;
            var width = rect.Width;
            var height = rect.Height;
            var shape = new Rectangle
            {
                Width = width,
                Height = height,
                Stroke = accentBrush,
                StrokeThickness = 1.8,
                StrokeDashArray = new DoubleCollection { 6, 4 },
                Fill = fillBrush,
                RadiusX = 10,
                RadiusY = 10,
                Cursor = Cursors.Hand,
                Tag = suggestion,
                ToolTip = suggestion.Summary
            };
            shape.MouseLeftButtonDown += OnSuggestionVisualMouseLeftButtonDown;
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            ApplyPlacementPassthrough(shape);
            OverlayCanvas.Children.Add(shape);
            // The label sits 30 px above the rectangle but never higher than 10. For example, a
            // rectangle at top 25 gets its label at 10, not -5.
            DrawSuggestionLabel(left, Math.Max(10, top - 30), suggestion);
        }

        private void DrawSuggestionCircle(SceneDirectorTargetBinding target, SceneDirectorTargetSuggestion suggestion, Brush accentBrush, Brush fillBrush)
        {
            // The shape's width and height are twice the converted radius r. Its top-left corner
            // is the centre minus r on both axes.
            var (center, r) = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
            var x = center.X;
            var y = center.Y;

            var ring = new Ellipse
            {
                Width = r * 2,
                Height = r * 2,
                Stroke = accentBrush,
                StrokeThickness = 1.8,
                StrokeDashArray = new DoubleCollection { 6, 4 },
                Fill = fillBrush,
                Cursor = Cursors.Hand,
                Tag = suggestion,
                ToolTip = suggestion.Summary
            };
            ring.MouseLeftButtonDown += OnSuggestionVisualMouseLeftButtonDown;
            Canvas.SetLeft(ring, x - r);
            Canvas.SetTop(ring, y - r);
            ApplyPlacementPassthrough(ring);
            OverlayCanvas.Children.Add(ring);
            // The label starts 20 px left of centre and 30 px above the circle's top edge, with
            // the same floor of 10.
            DrawSuggestionLabel(x - 20, Math.Max(10, y - r - 30), suggestion);
        }

        /// <summary>
        /// Draws a pill-shaped label reading the display label and the confidence, rounded to two
        /// decimals (0.876 shows as "0.88"). It shares the suggestion tag and click handler with
        /// the shape, so clicking the label acts like clicking the shape. Both coordinates are
        /// passed through the stage clamping helpers before placement.
        /// </summary>
        private void DrawSuggestionLabel(double left, double top, SceneDirectorTargetSuggestion suggestion)
        {
            var border = new Border
            {
                Background = CreateBrush("#D70E1C18"),
                BorderBrush = CreateBrush(suggestion.AccentHex),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 3, 8, 3),
                Cursor = Cursors.Hand,
                Tag = suggestion,
                ToolTip = suggestion.Summary
            };

            border.Child = new TextBlock
            {
                Text = $"{suggestion.DisplayLabel} · {suggestion.Confidence:0.00}",
                Foreground = CreateBrush("#EAF4FF"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11
            };
            border.MouseLeftButtonDown += OnSuggestionVisualMouseLeftButtonDown;
            Canvas.SetLeft(border, ClampLabelLeftToStage(left, 190));
            Canvas.SetTop(border, ClampLabelTopToStage(top));
            ApplyPlacementPassthrough(border);
            OverlayCanvas.Children.Add(border);
        }

        private bool CanTargetChromeReceiveInput()
        {
            return !IsPlacementPassthroughMode();
        }

        /// <summary>
        /// This method only ever turns input off, and new elements start hit-testable. In
        /// passthrough mode the element ignores mouse hits, so input reaches whatever lies beneath
        /// the overlay, and its tooltip is dropped.
        /// </summary>
        private void ApplyPlacementPassthrough(FrameworkElement element)
        {
            if (!CanTargetChromeReceiveInput())
            {
                element.IsHitTestVisible = false;
                element.ToolTip = null;
            }
        }

        /// <summary>
        /// The checks run in priority order. First, collapse to an anchor, unless this is the
        /// target being edited. Second, a recipe smart shape. Third, the plain kind-specific
        /// drawing.
        /// </summary>
        private void DrawTarget(SceneDirectorTargetBinding target)
        {
            var isSelected = IsSelectedTarget(target.TargetId);
            // The ids are compared as strings. When no target is being edited, the
            // null-conditional gives null, which never equals an id, so the collapse check runs.
            // The "is true" test treats a missing session controller as "do not collapse".
            if (!string.Equals(_targetEditTargetId?.ToString(), target.TargetId.ToString()) &&
                _sessionController?.ShouldCollapseTargetToAnchor(target.TargetId) is true)
            {
                DrawCollapsedTargetAnchor(target, isSelected);
                return;
            }

            // A recipe shape is used only when resolution succeeds and yields something other than
            // None. Otherwise, drawing falls through to the kind switch.
            if (TryResolveRecipeSmartShape(target.TargetId, out var recipeShape, out var recipeLabel) &&
                recipeShape != SceneDirectorRecipeSmartTargetShape.None)
            {
                DrawRecipeSmartTarget(target, isSelected, recipeShape, recipeLabel);
                return;
            }

            switch (target.Kind)
            {
                case SceneDirectorTargetKind.Point:
                    DrawPointTarget(target, isSelected);
                    break;
                case SceneDirectorTargetKind.Rect:
                    DrawRectTarget(target, isSelected);
                    break;
                case SceneDirectorTargetKind.Circle:
                    DrawCircleTarget(target, isSelected);
                    break;
            }
        }

        /// <summary>
        /// Draws a 22 px dashed ring and an 8 px dot at the anchor centre. Gold colours mark the
        /// selected target and cyan marks the others, and each element gets its own context menu.
        /// </summary>
        private void DrawCollapsedTargetAnchor(SceneDirectorTargetBinding target, bool selected)
        {
            var (anchorX, anchorY) = ResolveTargetAnchorCenter(target);
            var outerDiameter = 22;

            var outer = new Ellipse
            {
                ContextMenu = BuildTargetContextMenu(target.TargetId),
                Width = outerDiameter,
                Height = outerDiameter,
                Stroke = selected ? CreateBrush("#FFCB63") : CreateBrush("#7EF1FF"),
                StrokeThickness = selected ? 1.8 : 1.3,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                Fill = CreateBrush("#160E1828"),
                Tag = target.TargetId,
                Cursor = Cursors.Hand,
                ToolTip = (string.IsNullOrWhiteSpace(target.Label) ? "Target" : target.Label) + " · anchor · click to jump back to its timing window."
            };
            outer.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
            Canvas.SetLeft(outer, anchorX - outer.Width * 0.5);
            Canvas.SetTop(outer, anchorY - outer.Height * 0.5);
            // Passthrough runs here before the dot is created. In passthrough mode the ring's
            // tooltip is therefore already null when the dot copies it.
            ApplyPlacementPassthrough(outer);
            OverlayCanvas.Children.Add(outer);

            var dot = new Ellipse
            {
                ContextMenu = BuildTargetContextMenu(target.TargetId),
                Width = 8,
                Height = 8,
                Fill = selected ? CreateBrush("#F4D56F") : CreateBrush("#47DEFF"),
                Stroke = selected ? CreateBrush("#FFF2BE") : CreateBrush("#B8F7FF"),
                StrokeThickness = 1,
                Tag = target.TargetId,
                Cursor = Cursors.Hand,
                ToolTip = outer.ToolTip
            };
            dot.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
            Canvas.SetLeft(dot, anchorX - dot.Width * 0.5);
            Canvas.SetTop(dot, anchorY - dot.Height * 0.5);
            ApplyPlacementPassthrough(dot);
            OverlayCanvas.Children.Add(dot);
        }

        /// <summary>
        /// Point and circle targets use XNorm and YNorm directly as the centre. Rect targets use
        /// the middle of the box: for example, XNorm 0.2 with WidthNorm 0.4 gives 0.4 before
        /// conversion. Unknown kinds fall back to XNorm and YNorm.
        /// </summary>
        private (double X, double Y) ResolveTargetAnchorCenter(SceneDirectorTargetBinding target)
        {
            var point = target.Kind switch
            {
                SceneDirectorTargetKind.Circle => MediaNormToCanvas(target.XNorm, target.YNorm),
                SceneDirectorTargetKind.Rect => MediaNormToCanvas(target.XNorm + target.WidthNorm * 0.5, target.YNorm + target.HeightNorm * 0.5),
                _ => MediaNormToCanvas(target.XNorm, target.YNorm)
            };

            return (point.X, point.Y);
        }

        /// <summary>
        /// Draws a ring and a dot centred on the point. With edit chrome shown, they are 44 px and
        /// 16 px at 0.95 opacity. Without it, they are 28 px and 10 px, at 0.22 and 0.18 opacity,
        /// so unselected markers stay faint.
        /// </summary>
        private void DrawPointTarget(SceneDirectorTargetBinding target, bool selected)
        {
            var point = MediaNormToCanvas(target.XNorm, target.YNorm);
            var x = point.X;
            var y = point.Y;

            var ring = new Ellipse
            {
                ContextMenu = BuildTargetContextMenu(target.TargetId),
                Width = ShouldShowTargetEditChrome(target, selected) ? 44 : 28,
                Height = ShouldShowTargetEditChrome(target, selected) ? 44 : 28,
                Stroke = selected ? CreateBrush("#FFCB63") : CreateBrush("#7EF1FF"),
                StrokeThickness = ShouldShowTargetEditChrome(target, selected) ? 2.2 : 1.0,
                Fill = Brushes.Transparent,
                Tag = target.TargetId,
                Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
                ToolTip = selected ? target.Label ?? "Focus area" : null,
                Opacity = ShouldShowTargetEditChrome(target, selected) ? 0.95 : 0.22
            };
            ring.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
            // The offset uses the width chosen just above, so the ring stays centred whichever
            // size the edit-chrome check picked.
            Canvas.SetLeft(ring, x - ring.Width * 0.5);
            Canvas.SetTop(ring, y - ring.Height * 0.5);
            ApplyPlacementPassthrough(ring);
            OverlayCanvas.Children.Add(ring);

            // The dot is a Border with corner radius 8. This is fully round at 16 px, and at 10 px
            // it also renders round, because WPF limits the radius to half the side.
            var dot = new Border
            {
                ContextMenu = BuildTargetContextMenu(target.TargetId),
                Width = ShouldShowTargetEditChrome(target, selected) ? 16 : 10,
                Height = ShouldShowTargetEditChrome(target, selected) ? 16 : 10,
                CornerRadius = new CornerRadius(8),
                Background = selected ? CreateBrush("#F4D56F") : CreateBrush("#47DEFF"),
                BorderBrush = selected ? CreateBrush("#FFF2BE") : CreateBrush("#B8F7FF"),
                BorderThickness = new Thickness(1.2),
                Tag = target.TargetId,
                Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
                ToolTip = selected ? target.Label ?? "Focus area" : null,
                Opacity = ShouldShowTargetEditChrome(target, selected) ? 0.95 : 0.18
            };
            dot.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
            Canvas.SetLeft(dot, x - dot.Width * 0.5);
            Canvas.SetTop(dot, y - dot.Height * 0.5);
            ApplyPlacementPassthrough(dot);
            OverlayCanvas.Children.Add(dot);

        }
    }
}
