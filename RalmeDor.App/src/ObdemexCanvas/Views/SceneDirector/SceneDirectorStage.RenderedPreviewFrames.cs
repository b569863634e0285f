/*
 * Part of the stage control that plays pre-rendered preview frames and also hosts its wiring,
 * status summaries and right-click quick actions. TryResolveRenderedPreviewFrameSet picks either a
 * transition or a local-effect frame set from the preview coordinator and chooses a frame index.
 * Transition sets follow the session playhead; local-effect sets loop on wall-clock time while a
 * background timer keeps ticking. IsRenderedPreviewFrameAllowedForActiveBaseMotion can veto a
 * frame after a base-motion swap, and CreateBitmapSourceFromFrame turns raw pixel buffers into
 * frozen BGRA bitmaps. Context-menu handlers first select their target or event, then run an
 * operation on the selection, then call FinalizeQuickAction to refresh, notify and log.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Serilog;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Frames;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorStage : UserControl
    {
        public event EventHandler? StageStateChanged;

        private double _lastStagePointerXNorm = 0.5;
        private double _lastStagePointerYNorm = 0.5;
        /// <summary>
        /// -1 means no transition preview frame is on screen; ClearTransitionPreviewFrame puts it
        /// back to -1.
        /// </summary>
        private int _activeTransitionPreviewFrameIndex = -1;

        /// <summary>
        /// Builds both timers but starts neither. Playback ticking is driven elsewhere, and the
        /// rendered-preview timer is only started through StartRenderedPreviewTimerIfNeeded.
        /// </summary>
        public SceneDirectorStage()
        {
            InitializeComponent();

            // Background priority makes ticks run on the UI dispatcher below input and rendering
            // work, so preview updates yield to user interaction. 125 ms is roughly 8 updates per
            // second.
            _playbackTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(125)
            };
            _playbackTimer.Tick += OnPlaybackTimerTick;

            // Has the same interval and priority as the playback timer. It is used only to advance
            // looping local-effect frames.
            _renderedPreviewTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(125)
            };
            _renderedPreviewTimer.Tick += OnRenderedPreviewTimerTick;
        }

        /// <summary>
        /// Returns true with every out value filled from one rendered preview, or false with
        /// placeholder values. On false, frames and renderStatus are null, so callers must check
        /// the result before using them.
        /// </summary>
        private bool TryResolveRenderedPreviewFrameSet(
            SceneDirectorPreviewState preview,
            out IReadOnlyList<FrameContainer> frames,
            out int frameIndex,
            out string renderKey,
            out string previewKind,
            out string effectId,
            out int frameCount,
            out int width,
            out int height,
            out double frameRate,
            out string renderStatus)
        {
            frames = null!;
            frameIndex = -1;
            renderKey = string.Empty;
            previewKind = "None";
            effectId = "<none>";
            frameCount = 0;
            width = 0;
            height = 0;
            frameRate = 0;
            renderStatus = null!;

            // No visible preview means nothing to draw, even if rendered frames exist in the
            // coordinator.
            if (preview == null || !preview.HasVisiblePreview)
            {
                return false;
            }

            // Transition frames are tried first. The two Should checks test IsTransitionPreview in
            // opposite ways, so at most one branch can match for a given preview state.
            if (ShouldShowRenderedTransitionPreview(preview) &&
                _previewCoordinator != null &&
                _previewCoordinator.TryGetRenderedTransitionPreview(preview, out SceneDirectorRenderedTransitionPreview transitionPreview) &&
                transitionPreview != null)
            {
                frames = transitionPreview.Frames;
                // Transition frames always follow the timeline playhead and never loop on their
                // own.
                frameIndex = ResolveTimelineMappedFrameIndex(preview, transitionPreview.FrameCount);
                renderKey = transitionPreview.RenderKey;
                previewKind = "Transition";
                effectId = transitionPreview.EffectId;
                frameCount = transitionPreview.FrameCount;
                width = transitionPreview.Width;
                height = transitionPreview.Height;
                frameRate = transitionPreview.FrameRate;
                // The status comes from the preview state, not the rendered object, so it reflects
                // the session's view of the render.
                renderStatus = preview.TransitionPreviewRenderStatus;
                return true;
            }

            if (ShouldShowRenderedLocalEffectPreview(preview) &&
                _previewCoordinator != null &&
                _previewCoordinator.TryGetRenderedLocalEffectPreview(preview, out SceneDirectorRenderedLocalEffectPreview localPreview) &&
                localPreview != null)
            {
                frames = localPreview.Frames;
                // This index may loop on wall-clock time or follow the playhead, depending on
                // ShouldAnimateRenderedLocalEffectPreview.
                frameIndex = ResolveLocalEffectPreviewFrameIndex(preview, localPreview);
                renderKey = localPreview.RenderKey;
                previewKind = "LocalEffect";
                effectId = localPreview.EffectId;
                frameCount = localPreview.FrameCount;
                width = localPreview.Width;
                height = localPreview.Height;
                frameRate = localPreview.FrameRate;
                renderStatus = preview.RenderedPreviewRenderStatus;
                return true;
            }

            // This path is reached when the preview kind is not "LocalEffect", when no frame count
            // is recorded, or when the coordinator has no rendered set yet.
            return false;
        }

        /// <summary>
        /// Gate applied after a base-motion swap, so that frames rendered for the previous motion
        /// are not drawn. With no active token every frame passes. Otherwise the render key must
        /// contain the token, and the suppression deadline must have passed. Each rejection is
        /// reported through the throttled skip logger.
        /// </summary>
        private bool IsRenderedPreviewFrameAllowedForActiveBaseMotion(
            SceneDirectorPreviewState preview,
            string renderKey,
            string previewKind)
        {
            string activeToken = _activeBaseMotionPreviewToken;
            if (string.IsNullOrWhiteSpace(activeToken))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(renderKey))
            {
                LogTransitionPreviewPlaybackSkip(
                    preview,
                    "Rendered " + previewKind + " frame rejected because it has no render key after a motion swap.");
                return false;
            }

            // This is an ordinal substring test, not an equality test. For example, with token
            // "m42" the key "fx:m42:7" passes and "fx:m41:7" is rejected.
            if (renderKey.IndexOf(activeToken, StringComparison.Ordinal) < 0)
            {
                LogTransitionPreviewPlaybackSkip(
                    preview,
                    $"Rendered {previewKind} frame rejected because its render key belongs to an old base motion. ActiveToken={activeToken}; RenderKey={renderKey}");
                return false;
            }

            // This check runs after the key checks, so a matching key can still be held back until
            // TickCount64 reaches the stored deadline.
            if (Environment.TickCount64 < _baseMotionRenderedPreviewSuppressUntilTicks)
            {
                LogTransitionPreviewPlaybackSkip(
                    preview,
                    "Rendered " + previewKind + " frame suppressed for one stage tick after base-motion swap. RenderKey=" + renderKey);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every condition must hold, including a positive frame count. A rendered flag alone with
        /// zero frames does not qualify.
        /// </summary>
        private bool ShouldShowRenderedTransitionPreview(SceneDirectorPreviewState? preview)
        {
            return preview != null &&
                   preview.HasVisiblePreview &&
                   preview.IsTransitionPreview &&
                   preview.HasRenderedTransitionPreview &&
                   preview.TransitionPreviewFrameCount > 0;
        }

        /// <summary>
        /// The kind comparison ignores case, so "localeffect" also qualifies. Non-transition
        /// previews of any other rendered kind are not shown by this path.
        /// </summary>
        private bool ShouldShowRenderedLocalEffectPreview(SceneDirectorPreviewState? preview)
        {
            return preview != null &&
                   preview.HasVisiblePreview &&
                   !preview.IsTransitionPreview &&
                   preview.HasRenderedPreview &&
                   string.Equals(preview.RenderedPreviewKind, "LocalEffect", StringComparison.OrdinalIgnoreCase) &&
                   preview.RenderedPreviewFrameCount > 0;
        }

        /// <summary>
        /// Uses the same throttle helper as NotifyStageStateChanged but with its own timestamp
        /// field and interval argument 15000. A burst of skips therefore logs at most once per
        /// window, and reasons raised inside the window are dropped.
        /// </summary>
        private void LogTransitionPreviewPlaybackSkip(SceneDirectorPreviewState? preview, string reason)
        {
            if (!ShouldRaiseStateChanged(ref _lastMediaDiagnosticTicks, 15000))
            {
                return;
            }

            LogStageInputDebug(
                "SD_PREVIEW_LIFECYCLE",
                $"skip:{StageLogCardId}:{preview?.HasVisiblePreview}:{preview?.IsTransitionPreview}:{preview?.HasRenderedPreview}:{preview?.HasRenderedTransitionPreview}",
                "[SD_PREVIEW_LIFECYCLE] Stage=Skip CardId={CardId} Reason={Reason} HasPreview={HasPreview} Visible={Visible} IsTransition={IsTransition} HasTransitionRendered={HasTransitionRendered} HasGenericRendered={HasGenericRendered} FrameCount={FrameCount} RenderStatus={RenderStatus}",
                StageLogCardId,
                reason,
                preview != null,
                preview?.HasVisiblePreview == true,
                preview?.IsTransitionPreview == true,
                preview?.HasRenderedTransitionPreview == true,
                preview?.HasRenderedPreview == true,
                preview?.IsTransitionPreview == true ? preview?.TransitionPreviewFrameCount ?? 0 : preview?.RenderedPreviewFrameCount ?? 0,
                preview?.IsTransitionPreview == true ? preview?.TransitionPreviewRenderStatus ?? "<none>" : preview?.RenderedPreviewRenderStatus ?? "<none>");
        }

        /// <summary>
        /// Hides the overlay image and forgets which render key and frame it showed. Zeroing the
        /// loop start makes the next looping local-effect preview begin again from frame 0.
        /// </summary>
        private void ClearTransitionPreviewFrame()
        {
            // Returns without resetting any state when the image element is not available.
            if (TransitionPreviewFrameImage == null)
            {
                return;
            }

            TransitionPreviewFrameImage.Source = null;
            TransitionPreviewFrameImage.Visibility = Visibility.Collapsed;
            TransitionPreviewFrameImage.Clip = null;
            _activeTransitionPreviewRenderKey = null;
            _activeTransitionPreviewFrameIndex = -1;
            _renderedPreviewLoopStartTicks = 0;
        }

        /// <summary>
        /// Maps the playhead's position inside the preview window onto frame indices. Example:
        /// start 2 s, end 4 s, playhead 3 s gives normalized 0.5; with 9 frames the last index is
        /// 8, so the result is Round(4.0) = 4.
        /// </summary>
        private int ResolveTimelineMappedFrameIndex(SceneDirectorPreviewState preview, int frameCount)
        {
            // A single frame, or none, always maps to index 0.
            if (frameCount <= 1)
            {
                return 0;
            }

            double timelineStart = preview.PreviewStartTimeSeconds;
            double timelineEnd = preview.PreviewEndTimeSeconds;
            // The 1 ms floor keeps the division finite when the end is not after the start.
            double duration = Math.Max(0.001d, timelineEnd - timelineStart);
            // Without a session the playhead is taken as the window start, which yields frame 0.
            double playhead = _sessionController?.SessionState.PlayheadSeconds ?? timelineStart;
            double normalized = Math.Clamp((playhead - timelineStart) / duration, 0d, 1d);

            int lastFrameIndex = Math.Max(0, frameCount - 1);
            // Math.Round uses banker's rounding by default, so a midpoint such as 2.5 becomes 2.
            // Clamping to [0, 1] first keeps a playhead outside the window on the first or last
            // frame.
            return Math.Clamp((int)Math.Round(normalized * lastFrameIndex), 0, lastFrameIndex);
        }

        /// <summary>
        /// Loops the local-effect frames on wall-clock time while animating, otherwise follows the
        /// playhead. Example: 12 frames at 24 fps give a 0.5 s loop; 1.3 s elapsed leaves 0.3 s,
        /// normalized 0.6, and Floor(7.2) = 7.
        /// </summary>
        private int ResolveLocalEffectPreviewFrameIndex(SceneDirectorPreviewState preview, SceneDirectorRenderedLocalEffectPreview renderedPreview)
        {
            if (renderedPreview.FrameCount <= 1)
            {
                return 0;
            }

            if (!ShouldAnimateRenderedLocalEffectPreview())
            {
                // Clearing the loop start here means that when animation resumes the loop restarts
                // at frame 0 rather than jumping to a mid-loop frame.
                _renderedPreviewLoopStartTicks = 0;
                return ResolveTimelineMappedFrameIndex(preview, renderedPreview.FrameCount);
            }

            // Lazily seeds the loop clock on the first animated call, unless
            // StartRenderedPreviewTimerIfNeeded already did.
            if (_renderedPreviewLoopStartTicks <= 0)
            {
                _renderedPreviewLoopStartTicks = Environment.TickCount64;
            }

            double elapsedSeconds = Math.Max(0d, (Environment.TickCount64 - _renderedPreviewLoopStartTicks) / 1000.0);
            // A frame rate below 1 is treated as 1 fps, so a missing rate gives one second per
            // frame. The tolerance constant puts a lower bound on the loop length before it is
            // used as a divisor.
            double loopDurationSeconds = Math.Max(
                TransitionAuthoringExactToleranceSeconds,
                renderedPreview.FrameCount / Math.Max(1d, renderedPreview.FrameRate));
            double normalized = (elapsedSeconds % loopDurationSeconds) / loopDurationSeconds;

            int lastFrameIndex = Math.Max(0, renderedPreview.FrameCount - 1);
            // Floor gives each frame an equal slice of the loop. The clamp catches floating-point
            // results that would reach FrameCount itself.
            return Math.Clamp((int)Math.Floor(normalized * renderedPreview.FrameCount), 0, lastFrameIndex);
        }

        /// <summary>
        /// Animation runs while this control is playing, or while the session reports the Paused
        /// playback state. Without a session and with local playback off, it returns false.
        /// </summary>
        private bool ShouldAnimateRenderedLocalEffectPreview()
        {
            if (_isPlaying)
            {
                return true;
            }

            SceneDirectorSessionController? session = _sessionController;
            if (session == null)
            {
                return false;
            }

            return session.SessionState.PlaybackState == SceneDirectorPlaybackState.Paused;
        }

        /// <summary>
        /// Does nothing if the timer is already running, so repeated calls neither restart it nor
        /// reset the loop clock.
        /// </summary>
        private void StartRenderedPreviewTimerIfNeeded()
        {
            if (_renderedPreviewTimer.IsEnabled)
            {
                return;
            }

            if (_renderedPreviewLoopStartTicks <= 0)
            {
                _renderedPreviewLoopStartTicks = Environment.TickCount64;
            }

            _renderedPreviewTimer.Start();
        }

        private void StopRenderedPreviewTimer()
        {
            if (_renderedPreviewTimer.IsEnabled)
            {
                _renderedPreviewTimer.Stop();
            }
        }

        /// <summary>
        /// The timer stops itself once the preview is no longer a local-effect preview or animation
        /// is no longer allowed. Callers therefore never need to pair each start with an explicit
        /// stop.
        /// </summary>
        private void OnRenderedPreviewTimerTick(object? sender, EventArgs e)
        {
            SceneDirectorPreviewState? preview = _sessionController?.SessionState.Preview;
            if (!ShouldShowRenderedLocalEffectPreview(preview) || !ShouldAnimateRenderedLocalEffectPreview())
            {
                StopRenderedPreviewTimer();
                return;
            }

            UpdateTransitionPreviewPlaybackFrame();
        }

        /// <summary>
        /// Converts one raw frame into a WPF bitmap in Bgra32 order. It returns null for a missing
        /// frame, non-positive size, empty data, or data shorter than width × height × 4 bytes.
        /// </summary>
        private static BitmapSource? CreateBitmapSourceFromFrame(FrameContainer? container)
        {
            RawFrame? frame = container?.Frame;
            if (frame == null || frame.Width <= 0 || frame.Height <= 0 || frame.Data == null || frame.Data.Length == 0)
            {
                return null;
            }

            int width = frame.Width;
            int height = frame.Height;
            // Four bytes per pixel is assumed for every accepted format. Extra trailing bytes in
            // Data are ignored.
            int byteCount = width * height * 4;
            if (frame.Data.Length < byteCount)
            {
                return null;
            }

            byte[] pixels = new byte[byteCount];
            // A missing format is treated as "rgba". Trimming and lowercasing let values such as "
            // BGRA " match.
            string pixelFormat = frame.PixelFormat?.Trim().ToLowerInvariant() ?? "rgba";

            if (string.Equals(pixelFormat, "bgra", StringComparison.OrdinalIgnoreCase))
            {
                // BGRA already matches the target layout, so the bytes are copied unchanged.
                Buffer.BlockCopy(frame.Data, 0, pixels, 0, byteCount);
            }
            else if (string.Equals(pixelFormat, "argb", StringComparison.OrdinalIgnoreCase))
            {
                // ARGB source bytes A,R,G,B are written as B,G,R,A by reversing each 4-byte group.
                for (int i = 0; i < byteCount; i += 4)
                {
                    pixels[i] = frame.Data[i + 3];
                    pixels[i + 1] = frame.Data[i + 2];
                    pixels[i + 2] = frame.Data[i + 1];
                    pixels[i + 3] = frame.Data[i];
                }
            }
            else
            {
                // Any format other than bgra or argb is read as R,G,B,A. Red and blue are swapped
                // and alpha stays in place.
                for (int i = 0; i < byteCount; i += 4)
                {
                    pixels[i] = frame.Data[i + 2];
                    pixels[i + 1] = frame.Data[i + 1];
                    pixels[i + 2] = frame.Data[i];
                    pixels[i + 3] = frame.Data[i + 3];
                }
            }

            // The stride is width × 4 because the buffer is tightly packed, with no row padding.
            BitmapSource bitmap = BitmapSource.Create(width, height, 96d, 96d, PixelFormats.Bgra32, null, pixels, width * 4);
            // Freezing makes the bitmap immutable, so WPF can share it across threads and skip
            // change tracking.
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            return bitmap;
        }

        /// <summary>
        /// Wires the stage to its services. Every argument except mediaSource must be non-null and
        /// throws ArgumentNullException otherwise. Fields are assigned in order, so an exception
        /// leaves the earlier ones already set.
        /// </summary>
        public void Attach(
            SceneDirectorSessionController sessionController,
            SceneDirectorSelectionService selectionService,
            SceneDirectorCommandCoordinator commandCoordinator,
            SceneDirectorEventOperationsService eventOperationsService,
            SceneDirectorPreviewCoordinator previewCoordinator,
            SceneToyCatalog toyCatalog,
            SceneDirectorMoodPaintService moodPaintService,
            SceneDirectorAttentionFieldService attentionFieldService,
            SceneDirectorMediaSource? mediaSource)
        {
            _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));
            _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
            _commandCoordinator = commandCoordinator ?? throw new ArgumentNullException(nameof(commandCoordinator));
            _eventOperationsService = eventOperationsService ?? throw new ArgumentNullException(nameof(eventOperationsService));
            _previewCoordinator = previewCoordinator ?? throw new ArgumentNullException(nameof(previewCoordinator));
            _toyCatalog = toyCatalog ?? throw new ArgumentNullException(nameof(toyCatalog));
            _moodPaintService = moodPaintService ?? throw new ArgumentNullException(nameof(moodPaintService));
            _attentionFieldService = attentionFieldService ?? throw new ArgumentNullException(nameof(attentionFieldService));

            Log.Debug("[SCENE_DIRECTOR_STAGE_ATTACH] CardId={CardId} MediaPath={MediaPath}", _sessionController.SessionState.ActiveCardId, mediaSource?.Path ?? "<none>");

            // Media is reloaded before the refresh, so the first stage draw sees the new source.
            ReloadMediaSource(mediaSource);
            RefreshStage();
        }

        /// <summary>
        /// Arms mood painting and clears any armed attention, so at most one field kind is armed
        /// through these methods. Blank ids are ignored and leave the current state unchanged.
        /// </summary>
        public void ArmMoodAuthoring(string moodId)
        {
            if (string.IsNullOrWhiteSpace(moodId))
            {
                return;
            }

            _armedMoodId = moodId.Trim();
            _armedAttentionId = null;
            // Transition mode is switched to Point when a field is armed; other shape modes are
            // kept.
            if (_createMode == SceneDirectorStageCreateMode.Transition)
            {
                _createMode = SceneDirectorStageCreateMode.Point;
            }

            RefreshStageChrome();
        }

        /// <summary>
        /// Mirror of ArmMoodAuthoring: arms attention, clears mood, and moves Transition mode to
        /// Point.
        /// </summary>
        public void ArmAttentionAuthoring(string attentionId)
        {
            if (string.IsNullOrWhiteSpace(attentionId))
            {
                return;
            }

            _armedAttentionId = attentionId.Trim();
            _armedMoodId = null;
            if (_createMode == SceneDirectorStageCreateMode.Transition)
            {
                _createMode = SceneDirectorStageCreateMode.Point;
            }

            RefreshStageChrome();
        }

        /// <summary>
        /// Clears both armed field ids without touching the create mode.
        /// </summary>
        private void ClearArmedFieldAuthoring()
        {
            _armedMoodId = null;
            _armedAttentionId = null;
        }

        public void RefreshStage()
        {
            RefreshStageOverlay();
            RefreshStageChrome();
        }

        /// <summary>
        /// Order matters: the media is synced to the playhead before the preview frame, overlay and
        /// chrome read it.
        /// </summary>
        public void RefreshForPlayheadChange(bool forceMediaSync = true)
        {
            SyncMediaToSessionPlayhead(forceMediaSync);
            UpdateTransitionPreviewPlaybackFrame();
            RefreshStageOverlay();
            RefreshStageChrome();
        }

        /// <summary>
        /// Pass allowThrottle false to always raise the event. The quick actions and context menus
        /// do this so the host reflects their change at once.
        /// </summary>
        public void NotifyStageStateChanged(bool allowThrottle = true)
        {
            if (allowThrottle && !ShouldRaiseStateChanged(ref _lastStageStateRaisedTicks, 24))
            {
                return;
            }

            RaiseStageStateChanged();
        }

        /// <summary>
        /// Produces labels such as "Rect + Mood". Mood is checked before attention, but the Arm
        /// methods keep only one of them set.
        /// </summary>
        public string GetCreateModeSummary()
        {
            string baseMode = _createMode switch
            {
                SceneDirectorStageCreateMode.Point => "Point",
                SceneDirectorStageCreateMode.Rect => "Rect",
                SceneDirectorStageCreateMode.Circle => "Circle",
                SceneDirectorStageCreateMode.Transition => "Transition",
                _ => "Unknown"
            };

            if (!string.IsNullOrWhiteSpace(_armedMoodId))
            {
                return baseMode + " + Mood";
            }

            if (!string.IsNullOrWhiteSpace(_armedAttentionId))
            {
                return baseMode + " + Attention";
            }

            return baseMode;
        }

        /// <summary>
        /// Reports the first matching selection in the order target, event, mood, attention, using
        /// a short id. Other kinds fall back to the enum name, and "none" is returned when nothing
        /// is selected or the stage is detached.
        /// </summary>
        public string GetSelectionSummary()
        {
            SceneDirectorSelectionState? selection = _sessionController?.SessionState.Selection;
            if (selection == null || !selection.HasSelection)
            {
                return "none";
            }

            if (selection.HasTargetSelection && selection.SelectedTargetId.HasValue)
            {
                return "target " + ShortId(selection.SelectedTargetId.Value);
            }

            if (selection.HasEventSelection && selection.SelectedEventId.HasValue)
            {
                return "event " + ShortId(selection.SelectedEventId.Value);
            }

            if (selection.HasMoodFieldSelection && selection.SelectedMoodFieldId.HasValue)
            {
                return "mood " + ShortId(selection.SelectedMoodFieldId.Value);
            }

            if (selection.HasAttentionFieldSelection && selection.SelectedAttentionFieldId.HasValue)
            {
                return "attention " + ShortId(selection.SelectedAttentionFieldId.Value);
            }

            return selection.Kind.ToString();
        }

        /// <summary>
        /// Returns 0 when the stage is not attached or there is no active timeline.
        /// </summary>
        public int GetTargetCount()
        {
            return _sessionController?.ActiveTimeline?.Targets.Count ?? 0;
        }

        public bool HasResolvedMedia()
        {
            return _mediaSource != null && _mediaSource.Exists();
        }

        /// <summary>
        /// The header shows the target's trimmed label. Without a label it shows the first 8
        /// characters of the "D"-format GUID, its first hex group, followed by the kind text.
        /// </summary>
        private ContextMenu BuildTargetContextMenu(Guid targetId)
        {
            ContextMenu menu = new ContextMenu();

            SceneDirectorTargetBinding? target = GetTimeline()?.FindTarget(targetId);
            string targetSummary = target == null
                ? "Target quick control"
                : (string.IsNullOrWhiteSpace(target.Label) ? target.TargetId.ToString("D").Substring(0, 8) : target.Label.Trim()) + " · " + BuildTargetKindText(target.Kind);

            // The target is selected as the menu opens, so the selection matches the item the user
            // right-clicked before any entry is chosen.
            menu.Opened += delegate (object? _, RoutedEventArgs __)
            {
                bool selected = SelectTargetForQuickAction(targetId);
                if (selected)
                {
                    NotifyStageStateChanged(allowThrottle: false);
                }
            };

            menu.Items.Add(CreateDisabledMenuItem(targetSummary));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Focus target", OnTargetContextFocusClick, targetId));
            menu.Items.Add(CreateMenuItem("Clear selection", OnTargetContextClearClick, targetId));
            return menu;
        }

        private ContextMenu BuildEventChipContextMenu(Guid eventId)
        {
            ContextMenu menu = new ContextMenu();
            // The event is resolved once when the menu is built, so the header reflects the event
            // at that moment. It may be null and is passed on as such.
            SceneDirectorEventBase? evt = ResolveEventForStageQuickAction(eventId);

            // Selecting on open keeps the inspector and selection-based operations pointed at this
            // event.
            menu.Opened += delegate (object? _, RoutedEventArgs __)
            {
                bool selected = SelectEventForQuickAction(eventId);
                if (selected)
                {
                    NotifyStageStateChanged(allowThrottle: false);
                }
            };

            menu.Items.Add(CreateDisabledMenuItem(BuildEventContextHeader(evt)));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Edit in inspector", OnEventContextEditInInspectorClick, eventId));
            menu.Items.Add(CreateMenuItem("Focus event", OnEventContextFocusClick, eventId));
            menu.Items.Add(new Separator());
            PopulateEventDirectControlMenu(menu, eventId, evt);
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Move up in stack", OnEventContextMoveUpClick, eventId));
            menu.Items.Add(CreateMenuItem("Move down in stack", OnEventContextMoveDownClick, eventId));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Duplicate", OnEventContextDuplicateClick, eventId));
            menu.Items.Add(CreateMenuItem("Toggle bypass", OnEventContextToggleBypassClick, eventId));
            menu.Items.Add(CreateMenuItem("Toggle support cluster", OnEventContextToggleSupportClusterClick, eventId));
            menu.Items.Add(CreateMenuItem("Break support cluster", OnEventContextBreakSupportClusterClick, eventId));
            menu.Items.Add(CreateMenuItem("Solo", OnEventContextToggleSoloClick, eventId));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Delete", OnEventContextDeleteClick, eventId));
            return menu;
        }

        /// <summary>
        /// The Tag carries the boxed id. Handlers read it back with a Guid pattern match and ignore
        /// clicks whose Tag is anything else.
        /// </summary>
        private static MenuItem CreateMenuItem(string header, RoutedEventHandler handler, object tag)
        {
            MenuItem item = new MenuItem
            {
                Header = header,
                Tag = tag
            };
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// Returns false without changing anything when the stage is detached or the target is not
        /// in the current timeline. This lets callers skip a stale menu entry.
        /// </summary>
        private bool SelectTargetForQuickAction(Guid targetId)
        {
            if (_sessionController == null || _selectionService == null)
            {
                return false;
            }

            if (GetTimeline()?.FindTarget(targetId) == null)
            {
                return false;
            }

            _selectionService.SelectTarget(_sessionController.SessionState.Selection, targetId);
            _sessionController.TouchSession(false);
            return true;
        }

        /// <summary>
        /// The event counterpart of SelectTargetForQuickAction, checked against the timeline's
        /// events.
        /// </summary>
        private bool SelectEventForQuickAction(Guid eventId)
        {
            if (_sessionController == null || _selectionService == null)
            {
                return false;
            }

            if (GetTimeline()?.FindEvent(eventId) == null)
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
            _sessionController.TouchSession(false);
            return true;
        }

        private void FinalizeQuickAction(string message)
        {
            RefreshStage();
            NotifyStageStateChanged(allowThrottle: false);
            Log.Information("[SCENE_DIRECTOR_STAGE_QUICK_ACTION] CardId={CardId} Message={Message}", _sessionController?.SessionState.ActiveCardId ?? "<none>", message);
        }

        private void OnTargetContextFocusClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid targetId)
            {
                return;
            }

            // A target that no longer exists ends the action silently, with no refresh and no log.
            if (!SelectTargetForQuickAction(targetId))
            {
                return;
            }

            FinalizeQuickAction("Focused target from stage quick actions.");
        }

        /// <summary>
        /// The Tag is not read here; whatever is currently selected is cleared.
        /// </summary>
        private void OnTargetContextClearClick(object? sender, RoutedEventArgs e)
        {
            if (_sessionController == null || _selectionService == null)
            {
                return;
            }

            _selectionService.Clear(_sessionController.SessionState.Selection);
            _sessionController.TouchSession(false);
            FinalizeQuickAction("Cleared selection from stage quick actions.");
        }

        private void OnEventContextFocusClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            FinalizeQuickAction("Focused event from stage quick actions.");
        }

        private void OnEventContextMoveUpClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            // Selecting first is required because the operations service takes no id and acts on
            // the current selection.
            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // A detached service yields false and is reported as already at the top.
            bool moved = _eventOperationsService?.MoveSelectedEventEarlierInStack() == true;
            FinalizeQuickAction(moved ? "Moved event up in stack." : "Event is already at the top of its stack.");
        }

        private void OnEventContextMoveDownClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // A false result, including a missing service, is reported as already at the end.
            bool moved = _eventOperationsService?.MoveSelectedEventLaterInStack() == true;
            FinalizeQuickAction(moved ? "Moved event down in stack." : "Event is already at the end of its stack.");
        }

        private void OnEventContextDuplicateClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Like the other event actions, this one finalizes and logs even when the operation
            // reports failure.
            bool duplicated = _eventOperationsService?.DuplicateSelectedEvent() == true;
            FinalizeQuickAction(duplicated ? "Duplicated event from stage quick actions." : "Failed to duplicate the selected event.");
        }

        private void OnEventContextToggleBypassClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            bool toggled = _eventOperationsService?.ToggleBypassSelectedEvent() == true;
            FinalizeQuickAction(toggled ? "Updated bypass state from stage quick actions." : "Failed to update bypass state.");
        }

        private void OnEventContextToggleSoloClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            bool toggled = _eventOperationsService?.ToggleSoloSelectedEvent() == true;
            FinalizeQuickAction(toggled ? "Updated solo state from stage quick actions." : "Failed to update solo state.");
        }

        private void OnEventContextToggleSupportClusterClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // A false result is reported as the event not being in a support cluster, whatever
            // caused it.
            bool toggled = _eventOperationsService?.ToggleBypassSelectedSupportCluster() == true;
            FinalizeQuickAction(toggled ? "Updated support cluster bypass state." : "The selected event is not part of a support cluster.");
        }

        private void OnEventContextBreakSupportClusterClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            bool broke = _eventOperationsService?.BreakSelectedSupportClusterLink() == true;
            FinalizeQuickAction(broke ? "Broke the support cluster into normal events." : "The selected event is not part of a support cluster.");
        }

        private void OnEventContextDeleteClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || item.Tag is not Guid eventId)
            {
                return;
            }

            if (!SelectEventForQuickAction(eventId))
            {
                return;
            }

            // Deletion goes through the command coordinator's DeleteSelection rather than the
            // event operations service, and it acts on the selection just made.
            bool deleted = _commandCoordinator?.DeleteSelection() == true;
            FinalizeQuickAction(deleted ? "Deleted event from stage quick actions." : "Failed to delete the selected event.");
        }
    }
}
