/*
 * Builds the stage's per-event quick controls and related overlays: context-menu entries that
 * nudge timing, intensity, size, reach and direction, toggle the lock and swap the toy or
 * transition style, plus a floating mini control bar beside the selected event. Click handlers
 * first call SelectEventForQuickAction so that _eventOperationsService works on the clicked event.
 * They then nudge a value and either pass a status message to FinalizeQuickAction or refresh the
 * stage and notify. Separately, an armed mood or attention id is applied to a clicked target as a
 * field plus an optional support event. Imported-hook events that are missing from the base
 * timeline are drawn as clickable suggestions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage : UserControl
{
    /// <summary>
    /// The event id comes from the menu item's Tag, which PopulateEventDirectControlMenu sets
    /// through the third CreateMenuItem argument. Anything else as sender is ignored.
    /// </summary>
    private void OnEventContextAngleForwardClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Guid eventId })
        {
            return;
        }

        // If the event cannot be made the current selection, nothing is nudged and no status
        // message is shown.
        if (!SelectEventForQuickAction(eventId))
        {
            return;
        }

        // The service acts on the selected event, so this relies on the selection step above. A
        // null service makes the `?.` yield null, which `== true` turns into false, so the user
        // sees the "cannot be changed" message.
        var changed = _eventOperationsService?.NudgeSelectedLocalEffectParam("Angle", 0.05d, 0.5d, 0d, 1d) == true;
        FinalizeQuickAction(changed ? "Direction moved forward." : "Direction cannot be changed here.");
    }

    private void OnEventContextAngleBackwardClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Guid eventId })
        {
            return;
        }

        if (!SelectEventForQuickAction(eventId))
        {
            return;
        }

        // Same call as the forward handler with the sign flipped: -0.05 matches the "Direction
        // -5%" menu label.
        var changed = _eventOperationsService?.NudgeSelectedLocalEffectParam("Angle", -0.05d, 0.5d, 0d, 1d) == true;
        FinalizeQuickAction(changed ? "Direction moved backward." : "Direction cannot be changed here.");
    }

    /// <summary>
    /// The four duration and intensity entries are added for every event, including a null one.
    /// Size, reach, direction and the creator submenus are added only for local effects. The lock
    /// entry and a replace submenu always come last.
    /// </summary>
    private void PopulateEventDirectControlMenu(ContextMenu menu, Guid eventId, SceneDirectorEventBase? sceneEvent)
    {
        menu.Items.Add(CreateMenuItem("Longer +0.25s", OnEventContextDurationLongerClick, eventId));
        menu.Items.Add(CreateMenuItem("Shorter -0.25s", OnEventContextDurationShorterClick, eventId));
        menu.Items.Add(CreateMenuItem("Stronger +10%", OnEventContextIntensityStrongerClick, eventId));
        menu.Items.Add(CreateMenuItem("Softer -10%", OnEventContextIntensitySofterClick, eventId));

        if (sceneEvent is SceneDirectorLocalEffectEvent localEffectEvent)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Size +5%", OnEventContextRadiusLargerClick, eventId));
            menu.Items.Add(CreateMenuItem("Size -5%", OnEventContextRadiusSmallerClick, eventId));
            menu.Items.Add(CreateMenuItem("Reach +5%", OnEventContextSpreadLargerClick, eventId));
            menu.Items.Add(CreateMenuItem("Reach -5%", OnEventContextSpreadSmallerClick, eventId));

            // The AttentionSweep check (case-insensitive) shows the direction entries even when
            // the event has no "Angle" key yet. In that case the nudge may still report that it
            // cannot change anything.
            if (localEffectEvent.NumericParams.ContainsKey("Angle") ||
                string.Equals(localEffectEvent.ToyId, "AttentionSweep", StringComparison.OrdinalIgnoreCase))
            {
                menu.Items.Add(CreateMenuItem("Direction +5%", OnEventContextAngleForwardClick, eventId));
                menu.Items.Add(CreateMenuItem("Direction -5%", OnEventContextAngleBackwardClick, eventId));
            }

            menu.Items.Add(new Separator());
            PopulateCreatorLookMenu(menu, eventId, localEffectEvent);
            PopulateCreatorControlMenu(menu, eventId, localEffectEvent);
        }

        // The label reads "Unlock effect" only for Locked. Protected, unlocked and null events all
        // read "Lock effect", and Protected additionally disables the item.
        var lockItem = CreateMenuItem(sceneEvent?.LockState == SceneDirectorEventLockState.Locked ? "Unlock effect" : "Lock effect", OnEventContextToggleLockClick, eventId);
        if (sceneEvent?.LockState == SceneDirectorEventLockState.Protected)
        {
            lockItem.IsEnabled = false;
            lockItem.ToolTip = "This effect is protected here.";
        }
        menu.Items.Add(lockItem);

        // Transition events get the fixed transition styles. Every other case, including null,
        // goes to the toy menu, which disables itself unless the event is a local effect.
        MenuItem replaceMenu = sceneEvent is SceneDirectorTransitionEvent
            ? BuildReplaceTransitionMenu(eventId, sceneEvent)
            : BuildReplaceToyMenu(eventId, sceneEvent);
        menu.Items.Add(replaceMenu);
    }

    /// <summary>
    /// Checks run in order: a non-local event disables the whole submenu; a missing catalog or an
    /// empty catalog keeps the submenu enabled but shows a single disabled explanatory child.
    /// Otherwise every catalog definition is listed, sorted case-insensitively by DisplayName.
    /// </summary>
    private MenuItem BuildReplaceToyMenu(Guid eventId, SceneDirectorEventBase? sceneEvent)
    {
        var root = new MenuItem { Header = "Change effect" };

        if (sceneEvent is not SceneDirectorLocalEffectEvent localEffectEvent)
        {
            root.IsEnabled = false;
            root.ToolTip = "Only placed effects can be changed here.";
            return root;
        }

        if (_toyCatalog is null)
        {
            root.Items.Add(CreateDisabledMenuItem("Effects are not ready yet."));
            return root;
        }

        var definitions = _toyCatalog.GetInspectorDefinitions()
            .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (definitions.Count == 0)
        {
            root.Items.Add(CreateDisabledMenuItem("No effects found."));
            return root;
        }

        foreach (var definition in definitions)
        {
            // The tag carries both the event id and the target toy id, so the replace handler
            // needs no other lookup.
            var item = CreateMenuItem(definition.DisplayName, OnEventContextReplaceToyClick, new SceneDirectorStageToyReplaceTag(eventId, definition.ToyId));
            if (string.Equals(localEffectEvent.ToyId, definition.ToyId, StringComparison.OrdinalIgnoreCase))
            {
                // Only the header changes for the current toy; the tag still carries the plain toy
                // id, so choosing the current toy again is still delivered to the handler.
                item.Header = "✓ " + definition.DisplayName;
            }

            root.Items.Add(item);
        }

        return root;
    }

    private MenuItem BuildReplaceTransitionMenu(Guid eventId, SceneDirectorEventBase? sceneEvent)
    {
        var root = new MenuItem { Header = "Change transition" };

        if (sceneEvent is not SceneDirectorTransitionEvent transitionEvent)
        {
            root.IsEnabled = false;
            root.ToolTip = "Only transition events can use transition styles.";
            return root;
        }

        // Three fixed styles are offered. The one matching the event's current TransitionEffectId,
        // compared case-insensitively, gets a check mark.
        AddTransitionReplaceItem(root, eventId, transitionEvent, "Forward push", "VS|Transition.SD.ForwardPush");
        AddTransitionReplaceItem(root, eventId, transitionEvent, "Diagonal tear", "VS|Transition.SD.DiagonalTear");
        AddTransitionReplaceItem(root, eventId, transitionEvent, "Gate", "VS|Transition.SD.Gate");

        return root;
    }

    private void AddTransitionReplaceItem(MenuItem parent, Guid eventId, SceneDirectorTransitionEvent transition, string label, string effectId)
    {
        var selected = string.Equals(transition.TransitionEffectId, effectId, StringComparison.OrdinalIgnoreCase);
        parent.Items.Add(CreateMenuItem(selected ? "✓ " + label : label, OnEventContextReplaceTransitionClick, new SceneDirectorStageTransitionReplaceTag(eventId, effectId)));
    }

    private static string BuildStackChipControlToolTipSuffix(SceneDirectorEventBase sceneEvent)
    {
        // The returned suffix starts with a separator so it can be appended to an existing
        // tooltip; unlocked events append nothing.
        return sceneEvent.LockState switch
        {
            SceneDirectorEventLockState.Locked => " · locked",
            SceneDirectorEventLockState.Protected => " · protected",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Local effects always succeed: the "Intensity" parameter is clamped, or 0.65 is used when the
    /// key is absent. Transitions clamp their Intensity property. Any other event type returns
    /// false with 0. For example, a raw value of 1.4 reads as 1, and -0.2 reads as 0.
    /// </summary>
    private static bool TryReadStageIntensity(SceneDirectorEventBase sceneEvent, out double intensity)
    {
        if (sceneEvent is SceneDirectorLocalEffectEvent localEffectEvent)
        {
            if (localEffectEvent.NumericParams.TryGetValue("Intensity", out var rawIntensity))
            {
                intensity = ClampStageIntensity(rawIntensity);
                return true;
            }

            intensity = 0.65d;
            return true;
        }

        if (sceneEvent is SceneDirectorTransitionEvent transitionEvent)
        {
            intensity = ClampStageIntensity(transitionEvent.Intensity);
            return true;
        }

        intensity = 0d;
        return false;
    }

    private static double ClampStageIntensity(double value)
    {
        // Non-finite values map to 0 rather than to the nearest bound, so positive infinity yields
        // 0, not 1.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0d;
        }

        if (value < 0d)
        {
            return 0d;
        }

        if (value > 1d)
        {
            return 1d;
        }

        return value;
    }


    /// <summary>
    /// Nothing is drawn without a non-empty selected event id that resolves to an event. The bar is
    /// a fixed-width rounded panel placed at the lane from ResolveMiniControlLane. It adds rows for
    /// time and strength, and a size row only for local effects.
    /// </summary>
    private void DrawSelectedEventMiniControlBar(SceneDirectorTargetBinding selectedTarget, Rect targetBounds, int stackCount)
    {
        var selectedEventId = _sessionController?.SessionState.Selection.SelectedEventId;
        if (selectedEventId is null || selectedEventId.Value == Guid.Empty)
        {
            return;
        }

        var sceneEvent = ResolveEventForStageQuickAction(selectedEventId.Value);
        if (sceneEvent is null)
        {
            return;
        }

        var lane = ResolveMiniControlLane(targetBounds);
        var left = lane.Left;
        var top = lane.Top;
        const double width = StageControlLaneWidth;

        var border = new Border
        {
            Background = CreateBrush("#E00B1220"),
            BorderBrush = CreateBrush("#65BFEFFF"),
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(14d),
            Padding = new Thickness(7d, 6d, 7d, 6d),
            ToolTip = "Quick controls for this look.",
            Width = width
        };

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical
        };

        stack.Children.Add(BuildMiniControlRow(
            BuildMiniControlButton(selectedEventId.Value, "duration-", "Time−"),
            BuildMiniControlButton(selectedEventId.Value, "duration+", "Time+")));

        stack.Children.Add(BuildMiniControlRow(
            BuildMiniControlButton(selectedEventId.Value, "soft", "Soft"),
            BuildMiniControlButton(selectedEventId.Value, "strong", "Punch")));

        if (sceneEvent is SceneDirectorLocalEffectEvent)
        {
            stack.Children.Add(BuildMiniControlRow(
                BuildMiniControlButton(selectedEventId.Value, "size-", "Size−"),
                BuildMiniControlButton(selectedEventId.Value, "size+", "Size+")));
        }

        border.Child = stack;
        Canvas.SetLeft(border, left);
        Canvas.SetTop(border, top);
        // Z-index 42 decides how the bar stacks against the other children of OverlayCanvas.
        Panel.SetZIndex(border, 42);
        OverlayCanvas.Children.Add(border);
    }

    private static StackPanel BuildMiniControlRow(params Button[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0d, 0d, 0d, 4d)
        };

        foreach (var button in buttons)
        {
            panel.Children.Add(button);
        }

        return panel;
    }

    /// <summary>
    /// Every button shares OnStageMiniControlClick and identifies itself through its tag's action
    /// string. The tooltip switch must use the same action strings as that handler's switch. Labels
    /// longer than two characters get a 48-pixel minimum width, so all current labels ("Soft" has
    /// four) get 48.
    /// </summary>
    private Button BuildMiniControlButton(Guid eventId, string action, string label)
    {
        var button = new Button
        {
            Content = label,
            Tag = new SceneDirectorStageMiniControlTag(eventId, action),
            Padding = new Thickness(6d, 3d, 6d, 3d),
            Margin = new Thickness(2d, 0d, 2d, 0d),
            MinWidth = label.Length > 2 ? 48d : 42d,
            FontSize = 10.5d,
            Cursor = Cursors.Hand,
            Style = GetChipButtonStyle(),
            Background = CreateBrush("#16213A"),
            BorderBrush = CreateBrush("#47DEFF")
        };
        button.ToolTip = action switch
        {
            "duration-" => "Show this for less time.",
            "duration+" => "Show this for more time.",
            "soft" => "Make this look softer.",
            "strong" => "Make this look stronger.",
            "size-" => "Make this look smaller.",
            "size+" => "Make this look wider.",
            _ => "Edit this look."
        };
        button.Click += OnStageMiniControlClick;
        return button;
    }

    /// <summary>
    /// If the tag is missing, the service is null or selection fails, the method returns without
    /// marking the event handled. Otherwise the click is always marked handled, even when nothing
    /// changed, so it does not bubble further.
    /// </summary>
    private void OnStageMiniControlClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: SceneDirectorStageMiniControlTag tag })
        {
            return;
        }

        if (_eventOperationsService is null)
        {
            return;
        }

        if (!SelectEventForQuickAction(tag.EventId))
        {
            return;
        }

        // Duration moves by 0.22 seconds and intensity by 0.1 per click. An unknown action yields
        // false, so the stage is left untouched.
        var changed = tag.Action switch
        {
            "duration-" => _eventOperationsService.NudgeSelectedEventDurationSeconds(-0.22d),
            "duration+" => _eventOperationsService.NudgeSelectedEventDurationSeconds(0.22d),
            "soft" => _eventOperationsService.NudgeSelectedEventIntensity(-0.1d),
            "strong" => _eventOperationsService.NudgeSelectedEventIntensity(0.1d),
            "size-" => NudgeSelectedLocalSize(-1d),
            "size+" => NudgeSelectedLocalSize(1d),
            _ => false
        };

        // The stage is redrawn and listeners are notified only when a value actually changed, and
        // the notification bypasses throttling so the edit shows at once.
        if (changed)
        {
            RefreshStage();
            NotifyStageStateChanged(allowThrottle: false);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Only the sign of direction matters. With -1, "radius" drops by 0.045 within 0.04–0.86 and
    /// "Spread" drops by 0.04 within 0–1. Both calls run before the results are combined, so a
    /// failure on one parameter does not skip the other. The result is true if either changed.
    /// </summary>
    private bool NudgeSelectedLocalSize(double direction)
    {
        if (_eventOperationsService is null)
        {
            return false;
        }

        var sign = direction < 0d ? -1d : 1d;
        var radiusChanged = _eventOperationsService.NudgeSelectedLocalEffectParam("radius", 0.045d * sign, 0.18d, 0.04d, 0.86d);
        var spreadChanged = _eventOperationsService.NudgeSelectedLocalEffectParam("Spread", 0.04d * sign, 0.3d, 0d, 1d);
        return radiusChanged || spreadChanged;
    }

    /// <summary>
    /// Keeps the element at least 12 pixels inside both canvas edges. With ActualWidth 300 and
    /// width 200, maxLeft is 88: a left of 150 becomes 88, and 5 becomes 12. If the canvas is too
    /// narrow, maxLeft floors at 12 and the element is pinned to the left margin.
    /// </summary>
    private double ClampStageLeft(double left, double width)
    {
        if (double.IsNaN(left) || double.IsInfinity(left))
        {
            return 12d;
        }

        var maxLeft = Math.Max(12d, OverlayCanvas.ActualWidth - width - 12d);
        return Math.Min(Math.Max(12d, left), maxLeft);
    }

    private double ClampStageTop(double top, double height)
    {
        if (double.IsNaN(top) || double.IsInfinity(top))
        {
            return 12d;
        }

        // Same rule vertically: a non-finite top becomes 12, and maxTop never falls below 12.
        var maxTop = Math.Max(12d, OverlayCanvas.ActualHeight - height - 12d);
        return Math.Min(Math.Max(12d, top), maxTop);
    }

    private void ApplyArmedFieldAuthoring(SceneDirectorTargetBinding target)
    {
        // All four services must be present. The toy catalog is needed by the apply methods, which
        // use it without their own null check.
        if (_sessionController is null || _selectionService is null || _commandCoordinator is null || _toyCatalog is null)
        {
            return;
        }

        // A mood takes priority over attention, so at most one field is placed per click. The
        // armed state is cleared only after a placement.
        if (!string.IsNullOrWhiteSpace(_armedMoodId))
        {
            ApplyMoodFieldToTarget(target, _armedMoodId);
            ClearArmedFieldAuthoring();
            return;
        }

        if (!string.IsNullOrWhiteSpace(_armedAttentionId))
        {
            ApplyAttentionFieldToTarget(target, _armedAttentionId);
            ClearArmedFieldAuthoring();
        }
    }

    /// <summary>
    /// An existing draft support event is reused when possible, and a new draft is built only
    /// otherwise. The field is always upserted, taking its start, end and media unit from that
    /// event so both cover the same span. A support event is written only when the mood definition
    /// names a fallback toy.
    /// </summary>
    private void ApplyMoodFieldToTarget(SceneDirectorTargetBinding target, string moodId)
    {
        if (_moodPaintService is null || _commandCoordinator is null || _selectionService is null || _sessionController is null)
        {
            return;
        }

        // A null definition still places the field; only the support event is skipped.
        var definition = _moodPaintService.Find(moodId);
        var workingEvent = ResolveDraftSupportEvent(target) ?? _sessionController.BuildDraftEventForTarget(target);
        var field = _moodPaintService.BuildField(target, moodId, 0d);
        field.StartTimeSeconds = workingEvent.StartTimeSeconds;
        field.EndTimeSeconds = workingEvent.EndTimeSeconds;
        field.MediaUnitId = workingEvent.MediaUnitId;

        _commandCoordinator.UpsertMoodField(field, "Stage", "Place mood " + moodId);

        if (definition is not null && !string.IsNullOrWhiteSpace(definition.FallbackToyId))
        {
            _toyCatalog.Apply(workingEvent, definition.FallbackToyId);
            workingEvent.Label = definition.DisplayName + " support";
            // The key is checked after applying the toy, so only toys that define Intensity get
            // it. For example, a DefaultIntensity of 0.8 becomes 0.6.
            if (workingEvent.NumericParams.ContainsKey("Intensity"))
            {
                workingEvent.NumericParams["Intensity"] = definition.DefaultIntensity * 0.75d;
            }

            _commandCoordinator.UpsertEvent(workingEvent, "Stage", "Place mood " + definition.MoodId);
        }

        // Selecting the target, marking the session dirty and rebuilding derived state run whether
        // or not a support event was written.
        _selectionService.SelectTarget(_sessionController.SessionState.Selection, target.TargetId);
        _sessionController.TouchSession(isDirty: true);
        _sessionController.RebuildDerivedState();
    }

    /// <summary>
    /// Mirrors the mood path but uses SuggestedToyId, and scales the attention DefaultWeight by 0.8
    /// into Intensity. For example, a weight of 0.5 gives 0.4.
    /// </summary>
    private void ApplyAttentionFieldToTarget(SceneDirectorTargetBinding target, string attentionId)
    {
        if (_attentionFieldService is null || _commandCoordinator is null || _selectionService is null || _sessionController is null)
        {
            return;
        }

        var definition = _attentionFieldService.Find(attentionId);
        var workingEvent = ResolveDraftSupportEvent(target) ?? _sessionController.BuildDraftEventForTarget(target);
        var field = _attentionFieldService.BuildField(target, attentionId, 0d);
        field.StartTimeSeconds = workingEvent.StartTimeSeconds;
        field.EndTimeSeconds = workingEvent.EndTimeSeconds;
        field.MediaUnitId = workingEvent.MediaUnitId;

        _commandCoordinator.UpsertAttentionField(field, "Stage", "Place attention " + attentionId);

        if (definition is not null && !string.IsNullOrWhiteSpace(definition.SuggestedToyId))
        {
            _toyCatalog.Apply(workingEvent, definition.SuggestedToyId);
            workingEvent.Label = definition.DisplayName + " support";
            if (workingEvent.NumericParams.ContainsKey("Intensity"))
            {
                workingEvent.NumericParams["Intensity"] = definition.DefaultWeight * 0.8d;
            }

            _commandCoordinator.UpsertEvent(workingEvent, "Stage", "Place attention " + definition.AttentionId);
        }

        _selectionService.SelectTarget(_sessionController.SessionState.Selection, target.TargetId);
        _sessionController.TouchSession(isDirty: true);
        _sessionController.RebuildDerivedState();
    }

    /// <summary>
    /// Prefers a local effect whose "Origin" string parameter equals "SceneDirectorDraft", compared
    /// case-insensitively. Failing that, it takes the local effect with the highest StackOrder,
    /// breaking ties by the latest start. It returns null when the target has none, and callers
    /// then build a fresh draft.
    /// </summary>
    private SceneDirectorLocalEffectEvent? ResolveDraftSupportEvent(SceneDirectorTargetBinding target)
    {
        if (_sessionController is null)
        {
            return null;
        }

        return _sessionController.GetEventsForTarget(target.TargetId)
            .OfType<SceneDirectorLocalEffectEvent>()
            .FirstOrDefault(x => x.StringParams is not null && x.StringParams.TryGetValue("Origin", out var origin) && string.Equals(origin, "SceneDirectorDraft", StringComparison.OrdinalIgnoreCase))
            ?? _sessionController.GetEventsForTarget(target.TargetId)
                .OfType<SceneDirectorLocalEffectEvent>()
                .OrderByDescending(x => x.StackOrder)
                .ThenByDescending(x => x.StartTimeSeconds)
                .FirstOrDefault();
    }

    /// <summary>
    /// Only ImportedHook events are considered. An event already found on the base timeline is
    /// skipped, so suggestions appear only for hooks not yet placed there. If there is no timeline,
    /// no event is skipped on that ground.
    /// </summary>
    private void DrawHookSuggestionOverlay()
    {
        if (_sessionController?.SessionState.MergeResult is null)
        {
            return;
        }

        var timeline = GetTimeline();
        foreach (var visibleEvent in _sessionController.SessionState.MergeResult.VisibleEvents)
        {
            if (visibleEvent.Source != SceneDirectorEventSource.ImportedHook)
            {
                continue;
            }

            var baseTimelineEvent = timeline?.FindEvent(visibleEvent.EventId);
            if (baseTimelineEvent is not null)
            {
                continue;
            }

            // Only local-effect and behavior events carry a target binding here; other event types
            // are never drawn.
            var target = visibleEvent switch
            {
                SceneDirectorLocalEffectEvent localEffectEvent => localEffectEvent.TargetBinding,
                SceneDirectorBehaviorEvent behaviorEvent => behaviorEvent.TargetBinding,
                _ => null
            };

            if (target is null || !ShouldRenderTarget(target))
            {
                continue;
            }

            DrawHookSuggestionTarget(visibleEvent, target, visibleEvent.Label);
        }
    }

    /// <summary>
    /// The selected suggestion uses lighter stroke and fill colours. The label gets a "Story
    /// suggestion" prefix, or shows that phrase alone when the event label is blank.
    /// </summary>
    private void DrawHookSuggestionTarget(SceneDirectorEventBase sceneEvent, SceneDirectorTargetBinding target, string label)
    {
        var stroke = CreateBrush(IsSelectedHookSuggestion(sceneEvent.EventId) ? "#D7B6FF" : "#A76BFF");
        var fill = CreateBrush(IsSelectedHookSuggestion(sceneEvent.EventId) ? "#28D7B6FF" : "#12A76BFF");
        var displayLabel = string.IsNullOrWhiteSpace(label)
            ? "Story suggestion"
            : "Story suggestion · " + label;

        // Only Joint, HueZone and Circle targets are drawn; any other kind produces nothing.
        switch (target.Kind)
        {
            case SceneDirectorTargetKind.Joint:
                DrawClickableHookSuggestionPoint(sceneEvent.EventId, target, stroke, fill, displayLabel);
                break;
            case SceneDirectorTargetKind.HueZone:
                DrawClickableHookSuggestionRect(sceneEvent.EventId, target, stroke, fill, displayLabel);
                break;
            case SceneDirectorTargetKind.Circle:
                DrawClickableHookSuggestionCircle(sceneEvent.EventId, target, stroke, fill, displayLabel);
                break;
        }
    }

    private bool IsSelectedHookSuggestion(Guid eventId)
    {
        // The nullable selected id is compared directly, so a missing controller or an empty
        // selection yields false.
        return _sessionController?.SessionState.Selection.SelectedEventId == eventId;
    }
}
