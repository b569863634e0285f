/*
 * Keeps the Scene Director window's status texts and its workspace grid layout in step with the
 * session. UpdateShellStatus reads counts and preview, merge and projection state, then writes
 * them into status text blocks and tooltips. The saved layout is loaded once the dispatcher
 * reaches Loaded priority. ApplyWorkspaceLayout pushes sanitized ratios and zoom into the grid
 * while _workspaceLayoutState, _workspaceLayoutReady and _workspaceApplyingLayout gate saving.
 * Preset picks, splitter drags, window resizes and Ctrl+wheel zoom go through a 750 ms debounce
 * timer to CaptureAndSaveWorkspaceLayout, which turns measured pixel sizes back into ratios; the
 * right inspector column is held at zero width throughout.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Features.SceneDirector.Workspace;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorWindow : Window
    {
        #region Commands

        /// <summary>
        /// Rebuilds every status line and tooltip from the current session; transientMessage is not
        /// written into any text here and is only passed on to RefreshReadinessCards.
        /// </summary>
        private void UpdateShellStatus(string transientMessage = null)
        {
            // The timeline may be null, so each count and the revision fall back to 0; session and
            // its Preview are dereferenced directly and must be non-null.
            var timeline = _sessionController.ActiveTimeline;
            var session = _sessionController.SessionState;
            var preview = session.Preview;
            var eventCount = timeline?.Events.Count ?? 0;
            var targetCount = timeline?.Targets.Count ?? 0;
            var moodCount = timeline?.MoodFields.Count ?? 0;
            var attentionCount = timeline?.AttentionFields.Count ?? 0;
            var revision = timeline?.Revision ?? 0;
            // StageControl may be null, and the placeholders "n/a" and "none" keep the status line
            // well formed.
            var mode = StageControl?.GetCreateModeSummary() ?? "n/a";
            var selection = StageControl?.GetSelectionSummary() ?? "none";
            var playhead = session.PlayheadSeconds;
            var duration = session.TotalDurationSeconds;
            var loopLabel = session.IsLoopArmed
                ? $"Loop {session.LoopStartSeconds:0.00}-{session.LoopEndSeconds:0.00}s"
                : "Loop off";
            var (undoCount, redoCount) = _commandCoordinator.GetHistoryState();
            var hasWorkingMedia = HasPreviewSurface();
            var diagnostics = _diagnosticsService.Build(_sessionController);
            var parity = _parityVerifier.Build(_sessionController);
            var mergeResult = session.MergeResult;
            // The projected plan prefers the session's live value, and the committed plan prefers
            // the committed snapshot; both fall back to the story's stored plan, so they can be
            // the same object.
            var projectedPlan = session.ProjectedPlan ?? _story.SceneDirectorProjectedPlan;
            var committedPlan = session.CommittedSnapshot?.CommittedProjectedPlan ?? _story.SceneDirectorProjectedPlan;

            SessionStateText.Text =
                $"Scene Director active · Card {_cardId} · Targets {targetCount} · Events {eventCount} · Mood {moodCount} · Attention {attentionCount} · Revision {revision} · Mode {mode} · Selection {selection} · Playhead {playhead:0.00}/{duration:0.00}s · {loopLabel}";

            HistoryStateText.Text = $"History: {undoCount} undo / {redoCount} redo";
            // Priority is busy, then visible preview, then stage media; the preview's own
            // StatusText wins whenever it is set, otherwise a fixed default for that state is
            // shown.
            PreviewStatusText.Text = preview.IsBusy
                ? preview.StatusText ?? "Preview is computing..."
                : preview.HasVisiblePreview
                    ? preview.StatusText ?? "Preview ready"
                    : hasWorkingMedia
                        ? "Stage media ready. Hover or play to surface a local preview."
                        : "No preview exists yet";
            // Without a visible preview the count comes from the window's own _previewCache rather
            // than the preview state's CacheEntryCount.
            PreviewCacheText.Text = preview.HasVisiblePreview
                ? $"Cache: {preview.CacheEntryCount} entries · {(preview.IsCacheHit ? "hit" : "fresh")} · {preview.ComputeDurationMs} ms"
                : $"Cache: {_previewCache.Count} entries";
            // The range label falls back from PreviewLabel to PreviewToyId to the word "Preview".
            PreviewRangeText.Text = preview.HasVisiblePreview
                ? $"Range: {preview.PreviewStartTimeSeconds:0.00}s → {preview.PreviewEndTimeSeconds:0.00}s · {preview.PreviewLabel ?? preview.PreviewToyId ?? "Preview"}"
                : hasWorkingMedia
                    ? $"Range: Playhead {playhead:0.00}s · waiting for a local preview request"
                    : "Range: no stage media yet";

            WaveStatusText.Text = diagnostics.Headline;
            SessionStateText.ToolTip = $"{diagnostics.Detail} · Flags: {diagnostics.Flags}";
            PreviewStatusText.ToolTip = parity.Summary;
            // Gate flags are appended whether or not a merge result exists; only the counts depend
            // on it.
            HookStateText.ToolTip = mergeResult == null
                ? $"No active merge summary yet. Gate: {diagnostics.GateFlags}."
                : $"Visible hook suggestions: {mergeResult.HookSuggestionCount}. Conflicts: {mergeResult.ConflictCount}. Gate: {diagnostics.GateFlags}.";
            ProjectionStateText.ToolTip = projectedPlan == null
                ? $"No committed projection exists yet. Gate: {diagnostics.GateFlags}."
                : $"Projected render events: {projectedPlan.RenderEventCount}. Manual/user events: {projectedPlan.UserEventCount}. Hook events: {projectedPlan.HookEventCount}. Committed render events: {committedPlan?.RenderEventCount ?? 0}. Gate: {diagnostics.GateFlags}.";

            RefreshReadinessCards(transientMessage);
        }
        #endregion


        #region WorkspaceLayout

        /// <summary>
        /// The timer is created first so ScheduleWorkspaceLayoutSave has one to restart. Loading
        /// runs later through the dispatcher at Loaded priority, and until it sets
        /// _workspaceLayoutReady, saves and resize requests are dropped.
        /// </summary>
        private void InitializeWorkspaceLayout()
        {
            // Because ScheduleWorkspaceLayoutSave restarts this timer, each call pushes the tick
            // 750 ms out, so a burst of changes yields one save.
            _workspaceSaveTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(750)
            };
            _workspaceSaveTimer.Tick += OnWorkspaceSaveTimerTick;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    _workspaceLayoutState = _workspaceLayoutStore.Load();
                    ApplyWorkspaceLayout(_workspaceLayoutState);
                    _workspaceLayoutReady = true;
                    UpdateWorkspaceButtonText();
                    Log.Information("[SD_WORKSPACE_LAYOUT_LOADED] CardId={CardId} Preset={Preset}", _cardId, _workspaceLayoutState.ActivePreset);
                }
                catch (Exception ex)
                {
                    // Any failure while loading or applying the stored state falls back to
                    // defaults, and the ready flag is still set, so later changes can be saved
                    // again.
                    _workspaceLayoutState = SceneDirectorWorkspaceLayoutState.CreateDefault();
                    ApplyWorkspaceLayout(_workspaceLayoutState);
                    _workspaceLayoutReady = true;
                    UpdateWorkspaceButtonText();
                    Log.Warning(ex, "[SD_WORKSPACE_LAYOUT_LOAD_FAIL] CardId={CardId} UsingDefault=true", _cardId);
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Cancels any pending debounced save and saves at once instead. A failure is only logged,
        /// so closing continues. The save is still skipped if the layout never loaded or the window
        /// has no size.
        /// </summary>
        private void ShutdownWorkspaceLayout()
        {
            try
            {
                _workspaceSaveTimer?.Stop();
                CaptureAndSaveWorkspaceLayout("Window closed.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SD_WORKSPACE_LAYOUT_SAVE_FAIL] CardId={CardId} Reason=WindowClosed", _cardId);
            }
        }

        /// <summary>
        /// _workspaceApplyingLayout stays true while the grid is rewritten, so saves scheduled or
        /// size changes raised during the writes are ignored; finally clears it even if a step
        /// throws. The sanitized copy replaces _workspaceLayoutState before any grid write, so
        /// ApplyWorkspaceZooms and UpdateWorkspaceButtonText read the sanitized value.
        /// </summary>
        private void ApplyWorkspaceLayout(SceneDirectorWorkspaceLayoutState state)
        {
            _workspaceApplyingLayout = true;
            try
            {
                var sanitized = SceneDirectorWorkspaceLayoutClamp.Sanitize(state);
                _workspaceLayoutState = sanitized;
                ApplyStageFirstWorkspaceVisibility();
                LeftWorkspaceColumn.Width = new GridLength(sanitized.LeftRatio, GridUnitType.Star);
                CenterWorkspaceColumn.Width = new GridLength(sanitized.CenterRatio, GridUnitType.Star);
                // The state's right ratio is not used; the right column is kept at 0 pixels.
                RightWorkspaceColumn.Width = new GridLength(0, GridUnitType.Pixel);
                MainWorkspaceRow.Height = new GridLength(sanitized.MainRatio, GridUnitType.Star);
                TimelineWorkspaceRow.Height = new GridLength(sanitized.TimelineRatio, GridUnitType.Star);
                ApplyWorkspaceZooms();
                UpdateWorkspaceButtonText();
            }
            finally
            {
                _workspaceApplyingLayout = false;
            }
        }


        /// <summary>
        /// Collapses the inspector pane, its splitter and both right columns to zero and turns off
        /// hit testing. Each null check lets this run before the named element is assigned.
        /// </summary>
        private void ApplyStageFirstWorkspaceVisibility()
        {
            if (RightWorkspaceColumn != null)
            {
                RightWorkspaceColumn.MinWidth = 0;
                RightWorkspaceColumn.Width = new GridLength(0, GridUnitType.Pixel);
            }
            if (RightWorkspaceSplitterColumn != null)
            {
                RightWorkspaceSplitterColumn.MinWidth = 0;
                RightWorkspaceSplitterColumn.Width = new GridLength(0, GridUnitType.Pixel);
            }
            if (RightWorkspaceSplitter != null)
            {
                RightWorkspaceSplitter.Visibility = Visibility.Collapsed;
                RightWorkspaceSplitter.IsHitTestVisible = false;
            }
            if (InspectorWorkspacePane != null)
            {
                InspectorWorkspacePane.Visibility = Visibility.Collapsed;
                InspectorWorkspacePane.IsHitTestVisible = false;
                InspectorWorkspacePane.MinWidth = 0;
                InspectorWorkspacePane.Width = 0;
            }
            if (StageWorkspacePane != null)
            {
                StageWorkspacePane.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// Skips saving until the layout has loaded, while a layout is being applied, or while the
        /// window has no measured size; otherwise the captured state also replaces the in-memory
        /// one before it is persisted.
        /// </summary>
        private void CaptureAndSaveWorkspaceLayout(string reason)
        {
            if (!_workspaceLayoutReady || _workspaceApplyingLayout || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }
            _workspaceLayoutState = CaptureWorkspaceLayoutState();
            _workspaceLayoutStore.Save(_workspaceLayoutState);
            Log.Information("[SD_WORKSPACE_LAYOUT_SAVED] CardId={CardId} Preset={Preset} Reason={Reason}", _cardId, _workspaceLayoutState.ActivePreset, reason);
        }

        /// <summary>
        /// Clones the current state so zoom and other fields carry over, then replaces the ratios
        /// with measured pixel shares. For example, left 300 px and center 900 px give a total of
        /// 1200, so LeftRatio is 0.25 and CenterRatio is 0.75. Math.Max(1, …) avoids dividing by
        /// zero when nothing is measured yet; the ratios then come out as 0 before Sanitize runs.
        /// </summary>
        private SceneDirectorWorkspaceLayoutState CaptureWorkspaceLayoutState()
        {
            var state = _workspaceLayoutState.Clone();
            var totalWidth = Math.Max(1, LeftWorkspaceColumn.ActualWidth + CenterWorkspaceColumn.ActualWidth);
            state.LeftRatio = LeftWorkspaceColumn.ActualWidth / totalWidth;
            state.CenterRatio = CenterWorkspaceColumn.ActualWidth / totalWidth;
            state.RightRatio = 0;
            var totalHeight = Math.Max(1, MainWorkspaceRow.ActualHeight + TimelineWorkspaceRow.ActualHeight);
            state.MainRatio = MainWorkspaceRow.ActualHeight / totalHeight;
            state.TimelineRatio = TimelineWorkspaceRow.ActualHeight / totalHeight;
            // Either branch yields the Custom name, so every captured state is labelled Custom.
            state.ActivePreset = state.ActivePreset == SceneDirectorWorkspacePreset.Custom.ToString()
                ? state.ActivePreset
                : SceneDirectorWorkspacePreset.Custom.ToString();
            return SceneDirectorWorkspaceLayoutClamp.Sanitize(state);
        }

        /// <summary>
        /// Stop followed by Start resets the countdown, and the reason goes into Tag, so only the
        /// last reason given within 750 ms reaches the tick.
        /// </summary>
        private void ScheduleWorkspaceLayoutSave(string reason)
        {
            if (!_workspaceLayoutReady || _workspaceApplyingLayout)
            {
                return;
            }
            if (_workspaceSaveTimer == null)
            {
                return;
            }
            _workspaceSaveTimer.Tag = reason;
            _workspaceSaveTimer.Stop();
            _workspaceSaveTimer.Start();
        }

        /// <summary>
        /// Stopping first makes each scheduled burst tick once. A missing or non-string Tag falls
        /// back to "Debounced save.", and failures are logged without rethrowing.
        /// </summary>
        private void OnWorkspaceSaveTimerTick(object sender, EventArgs e)
        {
            _workspaceSaveTimer?.Stop();
            var reason = _workspaceSaveTimer?.Tag as string ?? "Debounced save.";
            try
            {
                CaptureAndSaveWorkspaceLayout(reason);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SD_WORKSPACE_LAYOUT_SAVE_FAIL] CardId={CardId} Reason={Reason}", _cardId, reason);
            }
        }

        /// <summary>
        /// Size-changed events with neither dimension changed are ignored; real changes only
        /// restart the debounce timer.
        /// </summary>
        private void OnWorkspaceWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!_workspaceLayoutReady || _workspaceApplyingLayout)
            {
                return;
            }
            if (!e.WidthChanged && !e.HeightChanged)
            {
                return;
            }
            ScheduleWorkspaceLayoutSave("Window resized.");
        }

        /// <summary>
        /// Open flyouts are closed, then a new menu replaces the previous ContextMenu on every
        /// click and is opened under the button.
        /// </summary>
        private void OnWorkspaceLayoutButtonClick(object sender, RoutedEventArgs e)
        {
            CloseWorkspaceFlyouts();
            WorkspaceLayoutButton.ContextMenu = BuildWorkspaceContextMenu();
            WorkspaceLayoutButton.ContextMenu.PlacementTarget = WorkspaceLayoutButton;
            WorkspaceLayoutButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Four presets are offered; InspectorFocus and Custom have no menu item, and Custom is
        /// reached only through capture.
        /// </summary>
        private ContextMenu BuildWorkspaceContextMenu()
        {
            var menu = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x14, 0x22)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x47, 0xDE, 0xFF)),
                Foreground = Brushes.White
            };

            AddPresetItem(menu, "Balanced", SceneDirectorWorkspacePreset.Balanced);
            AddPresetItem(menu, "Look shelf focus", SceneDirectorWorkspacePreset.LookShelfFocus);
            AddPresetItem(menu, "Preview focus", SceneDirectorWorkspacePreset.PreviewFocus);
            AddPresetItem(menu, "Timeline focus", SceneDirectorWorkspacePreset.TimelineFocus);
            menu.Items.Add(new Separator());
            AddActionItem(menu, "Save current as custom", OnSaveWorkspaceCustomClick);
            AddActionItem(menu, "Reset layout", OnResetWorkspaceLayoutClick);
            return menu;
        }

        private void AddPresetItem(ContextMenu menu, string label, SceneDirectorWorkspacePreset preset)
        {
            var item = new MenuItem
            {
                Header = label,
                Tag = preset,
                Foreground = Brushes.White
            };
            item.Click += OnWorkspacePresetMenuItemClick;
            menu.Items.Add(item);
        }

        private void AddActionItem(ContextMenu menu, string label, RoutedEventHandler handler)
        {
            var item = new MenuItem
            {
                Header = label,
                Foreground = Brushes.White
            };
            item.Click += handler;
            menu.Items.Add(item);
        }

        /// <summary>
        /// Clicks from anything but a MenuItem tagged with a preset are ignored. The preset
        /// supplies new ratios, but the current zoom is cloned in, so picking a preset keeps
        /// per-pane zoom, and later zoom edits do not change the old state's object.
        /// </summary>
        private void OnWorkspacePresetMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not SceneDirectorWorkspacePreset preset)
            {
                return;
            }

            var nextLayout = SceneDirectorWorkspaceLayoutClamp.FromPreset(preset);
            nextLayout.Zoom = _workspaceLayoutState.Zoom.Clone();
            ApplyWorkspaceLayout(nextLayout);
            ScheduleWorkspaceLayoutSave($"Preset {preset} applied.");
            Log.Information("[SD_WORKSPACE_PRESET_APPLIED] CardId={CardId} Preset={Preset}", _cardId, preset);
            UpdateShellStatus($"Workspace preset applied: {BuildWorkspacePresetLabel(preset)}.");
        }

        /// <summary>
        /// Captures the measured sizes, reapplies them sanitized so the grid matches what will be
        /// stored, then schedules the save. This works because ApplyWorkspaceLayout has cleared its
        /// applying flag by the time ScheduleWorkspaceLayoutSave runs.
        /// </summary>
        private void OnSaveWorkspaceCustomClick(object sender, RoutedEventArgs e)
        {
            _workspaceLayoutState = CaptureWorkspaceLayoutState();
            _workspaceLayoutState.ActivePreset = SceneDirectorWorkspacePreset.Custom.ToString();
            ApplyWorkspaceLayout(_workspaceLayoutState);
            ScheduleWorkspaceLayoutSave("Custom layout saved.");
            UpdateShellStatus("Current workspace saved as your custom layout.");
        }

        /// <summary>
        /// The store is reset first, then the defaults are applied and saved again after the
        /// debounce. That save goes through capture, so it is labelled Custom.
        /// </summary>
        private void OnResetWorkspaceLayoutClick(object sender, RoutedEventArgs e)
        {
            _workspaceLayoutStore.Reset();
            ApplyWorkspaceLayout(SceneDirectorWorkspaceLayoutState.CreateDefault());
            ScheduleWorkspaceLayoutSave("Layout reset.");
            Log.Information("[SD_WORKSPACE_LAYOUT_RESET] CardId={CardId}", _cardId);
            UpdateShellStatus("Workspace layout reset to Balanced.");
        }

        /// <summary>
        /// The null check lets this run before the button exists; the label comes from the state's
        /// preset name string.
        /// </summary>
        private void UpdateWorkspaceButtonText()
        {
            if (WorkspaceLayoutButton == null)
            {
                return;
            }
            WorkspaceLayoutButton.Content = "Workspace: " + BuildWorkspacePresetLabel(_workspaceLayoutState.ActivePreset);
        }

        /// <summary>
        /// InspectorFocus shares the "Preview" label, and Balanced or any value not listed gives
        /// "Balanced".
        /// </summary>
        private static string BuildWorkspacePresetLabel(SceneDirectorWorkspacePreset preset) => preset switch
        {
            SceneDirectorWorkspacePreset.LookShelfFocus => "Look shelf",
            SceneDirectorWorkspacePreset.PreviewFocus => "Preview",
            SceneDirectorWorkspacePreset.InspectorFocus => "Preview",
            SceneDirectorWorkspacePreset.TimelineFocus => "Timeline",
            SceneDirectorWorkspacePreset.Custom => "Custom",
            _ => "Balanced"
        };

        /// <summary>
        /// A null or unparsable preset name gives "Balanced" instead of throwing.
        /// </summary>
        private static string BuildWorkspacePresetLabel(string preset)
        {
            return Enum.TryParse<SceneDirectorWorkspacePreset>(preset, out var parsed)
                ? BuildWorkspacePresetLabel(parsed)
                : "Balanced";
        }

        /// <summary>
        /// Marks the resize as active, closes flyouts and passes the state to the look rack; the
        /// debug log is throttled by ShouldLogWorkspaceResize.
        /// </summary>
        private void OnWorkspaceGridSplitterDragStarted(object sender, DragStartedEventArgs e)
        {
            _workspaceResizeActive = true;
            CloseWorkspaceFlyouts();
            LookAuditionRackControl?.SetWorkspaceResizeActive(true);
            if (ShouldLogWorkspaceResize())
            {
                Log.Debug("[SD_WORKSPACE_RESIZE_BEGIN] CardId={CardId}", _cardId);
            }
            UpdateShellStatus("Adjusting workspace. Previews pause while you resize.");
        }

        /// <summary>
        /// Releasing the splitter clears the resize state and schedules a save of the new column or
        /// row sizes.
        /// </summary>
        private void OnWorkspaceGridSplitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            _workspaceResizeActive = false;
            LookAuditionRackControl?.SetWorkspaceResizeActive(false);
            ScheduleWorkspaceLayoutSave("Splitter released.");
            if (ShouldLogWorkspaceResize())
            {
                Log.Debug("[SD_WORKSPACE_RESIZE_END] CardId={CardId}", _cardId);
            }
            UpdateShellStatus("Workspace adjusted. Your layout will be remembered.");
        }

        /// <summary>
        /// Each popup is closed only if it exists; the creator recipe offer and panel are hidden
        /// through their own helpers.
        /// </summary>
        private void CloseWorkspaceFlyouts()
        {
            if (BaseMotionFlyout != null)
            {
                BaseMotionFlyout.IsOpen = false;
            }
            HideCreatorRecipeLookOffer(false);
            SetCreatorRecipeLookPanelVisible(false);
            if (RecipeLookStrengthFlyout != null)
            {
                RecipeLookStrengthFlyout.IsOpen = false;
            }
            LookAuditionRackControl?.CloseOpenFlyouts();
        }

        /// <summary>
        /// Begin and end share one 8 second window, so at most one resize log is written per 8
        /// seconds. An end that follows its begin within that time is not logged.
        /// </summary>
        private bool ShouldLogWorkspaceResize()
        {
            var now = DateTime.UtcNow;
            if ((now - _lastWorkspaceResizeLogUtc).TotalSeconds < 8)
            {
                return false;
            }
            _lastWorkspaceResizeLogUtc = now;
            return true;
        }

        /// <summary>
        /// Acts only on Ctrl+wheel when focus is not in a text-editing control. Each notch moves
        /// zoom by 0.05 whatever the Delta size. A sender that is not a known pane returns without
        /// marking the event handled, so normal scrolling continues.
        /// </summary>
        private void OnWorkspacePanePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control || ShouldBypassWorkspaceZoom())
            {
                return;
            }

            var step = e.Delta > 0 ? 0.05 : -0.05;
            if (sender == LeftWorkspacePane)
            {
                _workspaceLayoutState.Zoom.LookAudition = AdjustWorkspaceZoom(_workspaceLayoutState.Zoom.LookAudition, step, "Look shelf");
            }
            else if (sender == StageWorkspacePane)
            {
                _workspaceLayoutState.Zoom.Stage = AdjustWorkspaceZoom(_workspaceLayoutState.Zoom.Stage, step, "Preview");
            }
            else if (sender == InspectorWorkspacePane)
            {
                _workspaceLayoutState.Zoom.Inspector = AdjustWorkspaceZoom(_workspaceLayoutState.Zoom.Inspector, step, "Inspector");
            }
            else if (sender == TimelineWorkspacePane)
            {
                _workspaceLayoutState.Zoom.Timeline = AdjustWorkspaceZoom(_workspaceLayoutState.Zoom.Timeline, step, "Timeline");
            }
            else
            {
                return;
            }

            ApplyWorkspaceZooms();
            ScheduleWorkspaceLayoutSave("Workspace zoom changed.");
            // Marking the preview event handled stops the pane from also scrolling on this wheel
            // step.
            e.Handled = true;
        }

        /// <summary>
        /// For example, current 1.00 with delta +0.05 clamps to 1.05 and is logged. At a clamp
        /// limit, next equals current, so nothing is logged or shown, but the clamped value is
        /// still returned.
        /// </summary>
        private double AdjustWorkspaceZoom(double current, double delta, string label)
        {
            var next = SceneDirectorWorkspaceLayoutClamp.ClampZoomValue(current + delta);
            if (Math.Abs(next - current) > 0.001)
            {
                Log.Information("[SD_WORKSPACE_ZOOM_CHANGED] CardId={CardId} Area={Area} Zoom={Zoom:F2}", _cardId, label, next);
                UpdateShellStatus($"{label} zoom: {next:P0}. Ctrl + mouse wheel changes this area.");
            }
            return next;
        }

        /// <summary>
        /// A null Zoom falls back to a new default zoom state. Each value is clamped again, and the
        /// same factor is written to ScaleX and ScaleY.
        /// </summary>
        private void ApplyWorkspaceZooms()
        {
            var zoom = _workspaceLayoutState.Zoom ?? new SceneDirectorWorkspaceZoomState();
            LookWorkspaceZoomTransform.ScaleX = LookWorkspaceZoomTransform.ScaleY = SceneDirectorWorkspaceLayoutClamp.ClampZoomValue(zoom.LookAudition);
            StageWorkspaceZoomTransform.ScaleX = StageWorkspaceZoomTransform.ScaleY = SceneDirectorWorkspaceLayoutClamp.ClampZoomValue(zoom.Stage);
            InspectorWorkspaceZoomTransform.ScaleX = InspectorWorkspaceZoomTransform.ScaleY = SceneDirectorWorkspaceLayoutClamp.ClampZoomValue(zoom.Inspector);
            TimelineWorkspaceZoomTransform.ScaleX = TimelineWorkspaceZoomTransform.ScaleY = SceneDirectorWorkspaceLayoutClamp.ClampZoomValue(zoom.Timeline);
        }

        /// <summary>
        /// Focus in a TextBoxBase, a PasswordBox or an editable ComboBox leaves Ctrl+wheel to that
        /// control.
        /// </summary>
        private static bool ShouldBypassWorkspaceZoom()
        {
            return Keyboard.FocusedElement is TextBoxBase
                || Keyboard.FocusedElement is PasswordBox
                || Keyboard.FocusedElement is RichTextBox
                || Keyboard.FocusedElement is ComboBox comboBox && comboBox.IsEditable;
        }

        #endregion

        /// <summary>
        /// Evaluated on every access, so each log call builds a context logger from whatever
        /// Serilog.Log.Logger is at that moment.
        /// </summary>
        private static Serilog.ILogger Log => Serilog.Log.Logger.ForContext<SceneDirectorWindow>();
    }
}
