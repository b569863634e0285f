/*
 * Draws a Scene Director timeline rail on a canvas and turns pointer gestures on it into session
 * changes: scrubbing the playhead, painting a time range for the selected event, moving or
 * trimming event spans, dropping audio files and per-event context menus. Data comes in from
 * SceneDirectorSessionController, which supplies the session state, the visible events and the
 * active timeline. Edits go out through the selection, event-operations, time-paint and preview
 * services passed to Attach, and most handlers do nothing until Attach has run. Each change ends
 * in RefreshScrub, which rebuilds the header text and then clears and redraws every canvas
 * element, usually followed by a ScrubStateChanged raise. Gesture state for scrub, time paint,
 * span drag and hover preview lives in instance fields, and drag redraws and notifications are
 * throttled by tick timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Serilog;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using DataFormats = System.Windows.DataFormats;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Audio;
using RalmeDor.App.Features.SceneDirector.Diagnostics;
using RalmeDor.App.Features.SceneDirector.DirectorPolish;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Interop;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Compact timeline rail for the Scene Director header.
    /// Boundary:
    /// - Owns only rail-local preview/scrub visuals and pointer-driven timeline gestures.
    /// - Does not own scene authoring truth, settings-card models, or runtime graph mutation.
    /// Dependency direction:
    /// - Depends on SceneDirectorSessionController, SceneDirectorSelectionService, and
    ///   SceneDirectorCommandCoordinator.
    /// - Must not depend back on Settings Mode view models or backend execution services.
    /// Performance note:
    /// - Dragging uses a lightweight playhead-only update path.
    /// </summary>
    public partial class SceneDirectorScrubRail : UserControl
    {
        // Director lanes keep video, effect and transition intent readable without turning the rail into a second inspector.
        private const int VideoLane = 0;
        /// <summary>
        /// Lane numbers are keys, not positions: GetEventLane maps an event to one,
        /// GetEventLaneBaseTop turns it into a vertical offset, and BuildEventLaneTopMap sorts
        /// events by this number before stacking them into tracks.
        /// </summary>
        private const int AtmosphereLane = 1;
        private const int ManualLane = 2;
        private const int RecipeLane = 3;
        private const int SoundLane = 4;
        private const int TransitionLane = 5;
        private const int SupportLane = 6;
        /// <summary>
        /// Top of the video lane. GetEventLaneBaseTop scales every other lane's design top relative
        /// to this value, so the video lane stays at 25 px whatever the rail height.
        /// </summary>
        private const double LaneTopStart = 25.0;
        private const double LaneStep = 16.0;
        private const double LaneLabelLeft = 22.0;
        /// <summary>
        /// Vertical distance between stacked tracks inside the recipe lane. It is tighter than the
        /// 15 px used by the other lanes, and the recipe band is drawn 30 px tall to hold those
        /// tracks.
        /// </summary>
        private const double RecipeSubLaneStep = 9.0;
        private const int RecipeSubLaneMaxTracks = 4;
        /// <summary>
        /// Gap in seconds that FindFreeTrack requires after a track's last end time before an event
        /// may reuse that track. Despite its name it applies to every lane.
        /// </summary>
        private const double RecipeOverlapPaddingSeconds = 0.04;
        /// <summary>
        /// Vertical step and track cap for overlapping events in all non-recipe lanes. The support
        /// lane overrides the cap with 2 tracks in BuildEventLaneTopMap.
        /// </summary>
        private const double DynamicLaneTrackStep = 15.0;
        private const int DynamicLaneMaxTracks = 8;

        /// <summary>
        /// Span edge geometry in pixels. A press within 18 px of either edge resizes, spans
        /// narrower than 18 px offer no resize zone and show no handles, and the drawn handles are
        /// 7 px wide.
        /// </summary>
        private const double EventSpanHandleHitWidth = 18.0;
        private const double EventSpanHandleVisualWidth = 7.0;
        private const double EventSpanHandleMinimumWidth = 18.0;
        /// <summary>
        /// Shortest span in seconds that a drag preview may produce. It is also the floor of the
        /// playback window in PlayTimelineAudioFromPlayhead.
        /// </summary>
        private const double EventSpanMinimumDurationSeconds = 0.05;
        private const double EventSpanDragCommitThresholdSeconds = 0.01;
        /// <summary>
        /// During span drags, a pointer time within 0.10 s of a snap point jumps to that point.
        /// </summary>
        private const double TimelineSnapWindowSeconds = 0.10;

        /// <summary>
        /// Owned by this control for its whole life. It is used for single-clip auditions, loop
        /// auditions and whole-timeline playback from the playhead.
        /// </summary>
        private readonly SceneDirectorAudioPreviewEngine _audioPreviewEngine = new SceneDirectorAudioPreviewEngine();

        /// <summary>
        /// Span drag state, written by TryBeginEventSpanDrag and reset by ClearEventSpanDragState.
        /// The moved flag stays false until a preview edge differs from the original by at least
        /// 0.01 s, and only a moved drag is committed on release.
        /// </summary>
        private bool _isEventSpanDragActive;
        private bool _hasEventSpanDragMoved;
        private EventSpanDragMode _activeEventSpanDragMode = EventSpanDragMode.None;
        /// <summary>
        /// Original times are the event's range at the press. Pointer start is the unsnapped time
        /// under the pointer at the press, and later pointer times are measured as a delta from it.
        /// Preview times are what the rail draws while dragging.
        /// </summary>
        private double _activeEventDragOriginalStartSeconds;
        private double _activeEventDragOriginalEndSeconds;
        private double _activeEventDragPointerStartSeconds;
        private double _activeEventDragPreviewStartSeconds;
        private double _activeEventDragPreviewEndSeconds;

        /// <summary>
        /// Hover preview timing: a Ctrl-hover must rest 280 ms on a span before its audition
        /// starts, and leaving the previewed span waits 180 ms before the audition is stopped.
        /// Entering another span within that time stops the grace timer and schedules that span
        /// instead.
        /// </summary>
        private const int HoverPreviewDelayMs = 280;
        private const int HoverPreviewGraceMs = 180;

        /// <summary>
        /// How a span drag maps pointer movement to times. Move shifts both ends by the same delta,
        /// ResizeStart and ResizeEnd change one end, and None means no drag is active.
        /// </summary>
        private enum EventSpanDragMode
        {
            None = 0,
            Move = 1,
            ResizeStart = 2,
            ResizeEnd = 3
        }

        /// <summary>
        /// Horizontal padding on each side of the canvas. TimeToX and XToTime map the timeline onto
        /// the width left between the two paddings.
        /// </summary>
        private const double RailLeftPadding = 18.0;
        private const double RailRightPadding = 18.0;
        private const double RailTop = 18.0;
        private const double SpanHeight = 12.0;
        /// <summary>
        /// Loop, paint, beat-zone and boundary overlays are placed a few pixels above SpanTop.
        /// SpanHeight is the height of each event span.
        /// </summary>
        private const double SpanTop = 30.0;
        /// <summary>
        /// Twelve is both the target tick count in GetTickStep and the pixel height of major ticks
        /// in DrawTicks. The label width and length limits size the span labels.
        /// </summary>
        private const int MaxTickCount = 12;
        private const double MinimumLabelWidth = 42.0;
        private const int MaxSpanLabelLength = 24;
        /// <summary>
        /// Minimum intervals between throttled work: ScrubStateChanged raises, pointer-driven
        /// redraws during drags, and hover telemetry log lines.
        /// </summary>
        private const int ScrubStateThrottleMs = 24;
        private const int DragRefreshThrottleMs = 16;
        private const int HoverTelemetryThrottleMs = 1200;
        private const double MinimumScrubDeltaSeconds = 0.010;
        /// <summary>
        /// Loop button defaults. With no selected event it loops 1.2 s from the playhead, and every
        /// loop it sets is at least 0.10 s long.
        /// </summary>
        private const double DefaultLoopWindowSeconds = 1.2;
        private const double MinimumLoopWindowSeconds = 0.10;
        /// <summary>
        /// Windows passed to SceneDirectorLogGate with each timeline log key: 3 s for input and
        /// info messages, 6 s for blocked-action warnings.
        /// </summary>
        private static readonly TimeSpan TimelineInputLogWindow = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan TimelineBlockLogWindow = TimeSpan.FromSeconds(6);
        /// <summary>
        /// Shared by all instances. GetBrush fills it lazily with frozen brushes keyed by their
        /// color string, matched case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, MediaBrush> BrushCache =
            new Dictionary<string, MediaBrush>(StringComparer.OrdinalIgnoreCase);
        private static readonly MediaBrush ActiveButtonBackground = CreateFrozenBrush("#FFB052");
        private static readonly MediaBrush ActiveButtonBorder = CreateFrozenBrush("#FFD18A");
        private static readonly MediaBrush ActiveButtonForeground = CreateFrozenBrush("#181006");

        /// <summary>
        /// Tags every log line with the component name.
        /// </summary>
        private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorScrubRail));

        /// <summary>
        /// Set only by Attach. Until then they are null, and each handler either returns early or
        /// uses null-conditional calls.
        /// </summary>
        private SceneDirectorSessionController _sessionController;
        private SceneDirectorSelectionService _selectionService;
        private SceneDirectorCommandCoordinator _commandCoordinator;
        private SceneDirectorTimePaintController _timePaintController;
        private SceneDirectorPreviewCoordinator _previewCoordinator;
        private SceneDirectorEventOperationsService _eventOperationsService;
        /// <summary>
        /// Guid.Empty while no span drag is active. EnumerateTimelineSnapPoints skips the event
        /// with this id, so a dragged span does not snap to its own edges.
        /// </summary>
        private Guid _activeEventSpanDragId = Guid.Empty;

        /// <summary>
        /// TryBeginEventSpanDrag clears both the scrub and time-paint flags when a span drag
        /// starts. The two pending flags are set by the Mark methods and read and cleared by the
        /// Consume methods.
        /// </summary>
        private bool _isScrubbing;
        private bool _isTimePainting;
        private bool _previewOnlyChangePending;
        private bool _playheadOnlyChangePending;
        /// <summary>
        /// Time of the last applied scrub move. NaN means there is none, so the next move is not
        /// skipped by the 0.01 s change check.
        /// </summary>
        private double _lastScrubMoveSeconds = double.NaN;
        /// <summary>
        /// Raw times at the press and at the latest move. They may be in either order, so readers
        /// take Min and Max before drawing or showing them.
        /// </summary>
        private double _timePaintStartSeconds;
        private double _timePaintEndSeconds;
        /// <summary>
        /// These start at -1, so the first SizeChanged differs by at least 0.5 and triggers a
        /// redraw.
        /// </summary>
        private double _lastMeasuredWidth = -1;
        private double _lastMeasuredHeight = -1;
        /// <summary>
        /// UTC tick stamps of the last throttled action. Zero means never, so the first throttled
        /// call runs.
        /// </summary>
        private long _lastScrubStateRaisedTicks;
        private long _lastPointerVisualRefreshTicks;
        private long _lastHoverTelemetryTicks;
        /// <summary>
        /// The id whose hover audition is playing, and the id waiting for the delay timer. Both are
        /// null when no hover preview is involved.
        /// </summary>
        private Guid? _hoverPreviewEventId;
        private Guid? _pendingHoverPreviewEventId;
        /// <summary>
        /// Created lazily on first use and reused afterwards, both on the control's dispatcher at
        /// Background priority.
        /// </summary>
        private DispatcherTimer _hoverPreviewDelayTimer;
        private DispatcherTimer _hoverPreviewGraceTimer;
        /// <summary>
        /// True between the span context menu's Opened and Closed events. While it is true, no new
        /// hover preview can start.
        /// </summary>
        private bool _timelineContextMenuOpen;
        /// <summary>
        /// Overlay data pushed in by callers through ApplyScriptBeatZones and
        /// ApplyTransitionBrainSlots. Empty arrays mean there is nothing to draw, and the draw
        /// methods do not see null.
        /// </summary>
        private IReadOnlyList<SceneDirectorScriptBeatZone> _scriptBeatZones = Array.Empty<SceneDirectorScriptBeatZone>();
        private IReadOnlyList<SceneDirectorTransitionBrainSlot> _transitionBrainSlots = Array.Empty<SceneDirectorTransitionBrainSlot>();

        /// <summary>
        /// Raised when the rail changes the playhead, selection, loop or preview state.
        /// Callers should treat this as a hook to redraw their local preview.
        /// </summary>
        public event EventHandler ScrubStateChanged;

        /// <summary>
        /// True while the user is actively scrubbing the playhead, time-painting or dragging an event.
        /// Lets callers skip expensive whole-app refreshes mid-drag and only commit
        /// once the gesture ends.
        /// </summary>
        public bool IsDirectorScrubbing
            => _isScrubbing || _isTimePainting || _isEventSpanDragActive;

        /// <summary>
        /// Subscribes to Unloaded so a running audio preview is stopped when the control is
        /// unloaded. StopAsync is started without awaiting it.
        /// </summary>
        public SceneDirectorScrubRail()
        {
            InitializeComponent();

            // Playback stops when the control unloads; the engine stays usable after a reload.
            Unloaded += (_, __) =>
            {
                _audioPreviewEngine.StopAsync();
            };
        }

        /// <summary>
        /// Wires the services that gestures and menu actions need, throwing ArgumentNullException
        /// for any null one, then draws the rail once. Each later call replaces the services and
        /// redraws.
        /// </summary>
        public void Attach(
            SceneDirectorSessionController sessionController,
            SceneDirectorSelectionService selectionService,
            SceneDirectorCommandCoordinator commandCoordinator,
            SceneDirectorTimePaintController timePaintController,
            SceneDirectorPreviewCoordinator previewCoordinator,
            SceneDirectorEventOperationsService eventOperationsService)
        {
            _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));
            _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
            _commandCoordinator = commandCoordinator ?? throw new ArgumentNullException(nameof(commandCoordinator));
            _timePaintController = timePaintController ?? throw new ArgumentNullException(nameof(timePaintController));
            _previewCoordinator = previewCoordinator ?? throw new ArgumentNullException(nameof(previewCoordinator));
            _eventOperationsService = eventOperationsService ?? throw new ArgumentNullException(nameof(eventOperationsService));
            RefreshScrub();
        }

        /// <summary>
        /// Full redraw: header text, legend and button state first, then every canvas element. It
        /// does not raise ScrubStateChanged, so callers follow it with NotifyScrubStateChanged when
        /// listeners must hear. Pointer-move paths call the two halves directly.
        /// </summary>
        public void RefreshScrub()
        {
            RefreshRailChrome();
            RefreshRailMarkers();
        }

        /// <summary>
        /// Raises ScrubStateChanged at most once per 24 ms when throttled; a throttled call inside
        /// the window is dropped, not queued. Unthrottled calls raise and do not move the throttle
        /// timestamp, so the next throttled call is judged against the last throttled raise.
        /// </summary>
        public void NotifyScrubStateChanged(bool allowThrottle = true)
        {
            if (allowThrottle && !ShouldRaiseScrubStateChanged(ref _lastScrubStateRaisedTicks, ScrubStateThrottleMs))
                return;

            RaiseScrubStateChanged();
        }

        /// <summary>
        /// Read-and-clear flag, set when only a hover audition or a quick-control value changed. A
        /// ScrubStateChanged handler can call this to choose a lighter refresh. A second call
        /// returns false until the flag is set again.
        /// </summary>
        public bool ConsumePreviewOnlyChange()
        {
            var pending = _previewOnlyChangePending;
            _previewOnlyChangePending = false;
            return pending;
        }

        /// <summary>
        /// Read-and-clear flag, set by mid-scrub pointer moves where only the playhead moved.
        /// </summary>
        public bool ConsumePlayheadOnlyChange()
        {
            var pending = _playheadOnlyChangePending;
            _playheadOnlyChangePending = false;
            return pending;
        }

        // ------------------------------------------------------------------ //
        // Audio drag intake: dropped audio files become sound events at the
        // drop position on the timeline.
        // ------------------------------------------------------------------ //

        private void OnRailDragOver(object sender, DragEventArgs e)
        {
            // Offers a copy only when the drag carries a usable audio file. Every other drag is
            // refused and marked handled.
            if (TryResolveDraggedAudioPath(e, out _))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Turns a dropped audio file into a sound event starting at the time under the drop point.
        /// Drops without a usable audio path, or drops before Attach, are marked handled without
        /// any change.
        /// </summary>
        private void OnRailDrop(object sender, DragEventArgs e)
        {
            if (!TryResolveDraggedAudioPath(e, out var audioPath)
                || _eventOperationsService == null)
            {
                e.Handled = true;
                return;
            }

            // XToTime clamps x to the rail, so a drop on the padding lands at 0 or at the total
            // duration.
            var currentPosition = e.GetPosition(RailCanvas);
            var time = XToTime(currentPosition.X, RailCanvas.ActualWidth);
            if (_eventOperationsService.AddAudioEventToTimeline(audioPath, time))
            {
                // On success, running preview audio is stopped, the rail is redrawn and listeners
                // are told at once without throttling.
                StopTimelineAudioPreview();
                RefreshScrub();
                NotifyScrubStateChanged(allowThrottle: false);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Auditions the selected event only when it is an audio event; any other selection does
        /// nothing. Nothing follows the await, so ConfigureAwait(false) leaves no UI work to run
        /// off the UI thread.
        /// </summary>
        private async void OnPlaySoundClick(object sender, RoutedEventArgs e)
        {
            if (TryGetSelectedEvent(out var sceneEvent)
                && sceneEvent is SceneDirectorAudioEvent audioEvent)
                await _audioPreviewEngine.PlayClipAsync(
                    audioEvent,
                    withLoopContext: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Plays each enabled, unmuted audio event of the active timeline from the current playhead
        /// up to the session's total duration. Before Attach, or with no active timeline, it
        /// returns without sound.
        /// </summary>
        public async void PlayTimelineAudioFromPlayhead()
        {
            var timeline = GetTimeline();
            if (timeline == null || _sessionController == null) return;
            var playhead = Math.Max(0.0, _sessionController.SessionState.PlayheadSeconds);
            // Keeps the playback window at least 0.05 s long. For example, a playhead at 12.0 with
            // a total of 10.0 gives an end of 12.05.
            var playbackEnd = Math.Max(playhead + EventSpanMinimumDurationSeconds,
                _sessionController.SessionState.TotalDurationSeconds);
            // Disabled and muted audio events are left out of timeline playback.
            var audioEvents = timeline.Events.OfType<SceneDirectorAudioEvent>()
                .Where(x => x.IsEnabled && !x.Mute).ToList();
            await _audioPreviewEngine.PlayTimelineAsync(audioEvents, playhead, playbackEnd).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a stop without awaiting it. It is used by drops, by the Stop menu item and by
        /// callers outside the rail.
        /// </summary>
        public void StopTimelineAudioPreview() => _audioPreviewEngine.StopAsync();

        /// <summary>
        /// Looks for an audio path in two places: first the custom media-drag JSON payload, then
        /// the first usable file in a file drop. Any exception while reading drag data or parsing
        /// the payload leaves the path empty and returns false.
        /// </summary>
        private static bool TryResolveDraggedAudioPath(DragEventArgs e, out string audioPath)
        {
            audioPath = string.Empty;

            try
            {
                // The custom payload wins only when its type is audio and its path passes
                // IsUsableAudioPath; otherwise the file-drop check still runs.
                if (e.Data.GetDataPresent("application/x-mediadrag"))
                {
                    var rawPayload = e.Data.GetData("application/x-mediadrag") as string;
                    var payload = string.IsNullOrWhiteSpace(rawPayload)
                        ? null
                        : MediaDragPayload.FromJson(rawPayload);
                    if (payload?.Type == MediaKind.Audio && IsUsableAudioPath(payload.Path))
                    {
                        audioPath = payload.Path;
                        return true;
                    }
                }

                if (e.Data.GetDataPresent(DataFormats.FileDrop)
                    && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
                {
                    // Files are checked in drop order, and the first one that exists and has an
                    // audio extension is taken. For example, dropping an image and then a wav
                    // picks the wav.
                    var candidate = paths?.FirstOrDefault(IsUsableAudioPath);
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        audioPath = candidate;
                        return true;
                    }
                }
            }
            catch
            {
                audioPath = string.Empty;
            }

            return false;
        }

        /// <summary>
        /// Requires a non-blank path to an existing file whose extension MediaExtensions accepts as
        /// audio. Because of the File.Exists check, every drag-over touches the disk.
        /// </summary>
        private static bool IsUsableAudioPath(string path)
            => !string.IsNullOrWhiteSpace(path) &&
               File.Exists(path) &&
               MediaExtensions.IsAudio(path);

        /// <summary>
        /// Builds one item per style preset and puts a check mark on the preset that is applied.
        /// Each item's tag carries the event id and preset id for OnTimelineMenuStyleClick.
        /// </summary>
        private MenuItem BuildTimelineColorMenu(Guid eventId, SceneDirectorLocalEffectEvent localEffect)
        {
            var color = new MenuItem { Header = "Change color" };
            foreach (var preset in SceneDirectorProEffectStyleCatalog.All)
            {
                var selected = TimelineStyleActive(localEffect, preset.Id, preset.Code);
                color.Items.Add(CreateTimelineMenuItem(
                    selected ? "✓ " + preset.Label : preset.Label,
                    OnTimelineMenuStyleClick,
                    new TimelineLookMenuTag(eventId, preset.Id)));
            }
            return color;
        }

        /// <summary>
        /// Same pattern as the color menu, listing only the variants that ResolveAll returns for
        /// this event's effect id.
        /// </summary>
        private MenuItem BuildTimelineMotionMenu(Guid eventId, SceneDirectorLocalEffectEvent localEffect)
        {
            var motion = new MenuItem { Header = "Change motion" };
            foreach (var variant in SceneDirectorProEffectVariantCatalog.ResolveAll(localEffect.EffectId))
            {
                var selected = TimelineVariantActive(localEffect, variant.Id, variant.Code);
                motion.Items.Add(CreateTimelineMenuItem(
                    selected ? "✓ " + variant.Label : variant.Label,
                    OnTimelineMenuVariantClick,
                    new TimelineLookMenuTag(eventId, variant.Id)));
            }
            return motion;
        }

        /// <summary>
        /// A preset counts as active when its string id matches case-insensitively or the numeric
        /// code parameter is within 0.1 of its code. For example, a code stored as 3.0 matches
        /// preset code 3.
        /// </summary>
        private static bool TimelineStyleActive(SceneDirectorLocalEffectEvent localEffect, string id, int code)
        {
            if (localEffect.StringParams.TryGetValue("StylePresetId", out var raw) &&
                string.Equals(raw, id, StringComparison.OrdinalIgnoreCase))
                return true;
            return localEffect.NumericParams.TryGetValue("sdStylePresetCode", out var raw2) &&
                   Math.Abs(raw2 - code) < 0.1;
        }

        /// <summary>
        /// Same two-way match as TimelineStyleActive, using the variant id and variant code
        /// parameters.
        /// </summary>
        private static bool TimelineVariantActive(SceneDirectorLocalEffectEvent localEffect, string id, int code)
        {
            if (localEffect.StringParams.TryGetValue("VariantId", out var raw) &&
                string.Equals(raw, id, StringComparison.OrdinalIgnoreCase))
                return true;
            return localEffect.NumericParams.TryGetValue("sdVariantCode", out var raw2) &&
                   Math.Abs(raw2 - code) < 0.1;
        }

        /// <summary>
        /// Rebuilds the lane legend with one entry per lane and its event count. It returns early
        /// if the legend control does not exist.
        /// </summary>
        private void RefreshTimelineLegend()
        {
            if (TimelineLegendItems == null) return;
            // Counts prefer the session's visible events, fall back to every event of the active
            // timeline, and fall back to nothing before Attach.
            var events = _sessionController?.GetVisibleEvents()
                ?.AsEnumerable()
                ?? _sessionController?.ActiveTimeline?.Events?.AsEnumerable()
                ?? Enumerable.Empty<SceneDirectorEventBase>();
            var eventList = events.ToList();
            TimelineLegendItems.ItemsSource = new[]
            {
                BuildLegendItem("Video", CountLane(eventList, VideoLane), "#26309DFF", "#7AA7FF", "#7AA7FF"),
                BuildLegendItem("Atmosphere", CountLane(eventList, AtmosphereLane), "#2446B89A", "#75FFD5", "#75FFD5"),
                BuildLegendItem("Manual looks", CountLane(eventList, ManualLane), "#2247DEFF", "#47DEFF", "#47DEFF"),
                BuildLegendItem("Recipe moves", CountLane(eventList, RecipeLane), "#246D5CFF", "#8E6FFF", "#8E6FFF"),
                BuildLegendItem("Sound", CountLane(eventList, SoundLane), "#2635E6A8", "#74F0FF", "#74F0FF"),
                BuildLegendItem("Transitions", CountLane(eventList, TransitionLane), "#24FFD580", "#FFD580", "#FFD580"),
                BuildLegendItem("Hook / off", CountLane(eventList, SupportLane), "#226879A8", "#8FA4D9", "#8FA4D9")
            };
        }

        /// <summary>
        /// Legend brushes bypass the shared cache: each legend rebuild creates and freezes new
        /// ones.
        /// </summary>
        private static TimelineLegendItem BuildLegendItem(string label, int count, string background, string border, string dot)
        {
            return new TimelineLegendItem(
                label,
                count.ToString(),
                CreateFrozenBrush(background),
                CreateFrozenBrush(border),
                CreateFrozenBrush(dot));
        }

        /// <summary>
        /// Lane counts go through GetEventLane, so a disabled effect is counted under the support
        /// lane, not under its usual lane.
        /// </summary>
        private static int CountLane(IReadOnlyList<SceneDirectorEventBase> events, int lane)
            => events.Count(x => GetEventLane(x) == lane);

        /// <summary>
        /// Lane order matters here. Video and audio events keep their lanes even when disabled. Any
        /// other disabled event, hook suggestion or script beat lands in the support lane before
        /// the transition, atmosphere and recipe checks run.
        /// </summary>
        private static int GetEventLane(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent.Kind == SceneDirectorEventKind.VideoSource)
                return VideoLane;
            if (sceneEvent.Kind == SceneDirectorEventKind.Audio)
                return SoundLane;
            if (!sceneEvent.IsEnabled || sceneEvent.Source == SceneDirectorEventSource.HookCandidate || sceneEvent.Kind == SceneDirectorEventKind.ScriptBeat)
                return SupportLane;
            if (sceneEvent.Kind == SceneDirectorEventKind.Transition)
                return TransitionLane;
            if (SceneDirectorAmbientLayerRules.IsAtmosphereLane(sceneEvent))
                return AtmosphereLane;
            if (SceneDirectorRecipeLookComposer.IsRecipeLookEvent(sceneEvent))
                return RecipeLane;
            return ManualLane;
        }

        /// <summary>
        /// Fallback top, used only when an event is missing from the lane map. Non-recipe lanes add
        /// 0, 3 or 6 px from the stack order; for example, StackOrder 4 gives 4 % 3 = 1, so 3 px.
        /// </summary>
        private static double GetEventLaneTop(SceneDirectorEventBase sceneEvent, double railHeight)
        {
            var lane = GetEventLane(sceneEvent);
            var subLane = lane == RecipeLane
                ? 0.0
                : (Math.Abs(sceneEvent.StackOrder) % 3) * 3.0;
            return GetEventLaneBaseTop(lane, railHeight) + subLane;
        }

        /// <summary>
        /// Converts a lane into its top pixel. Design tops laid out for a 97 px range below
        /// LaneTopStart are stretched by a scale of at least 103/97. At the minimum rail height of
        /// 165 the scale is 132/97 ≈ 1.361, so the sound lane's design top of 108 becomes 25 + 83 ×
        /// 1.361 ≈ 138 px.
        /// </summary>
        private static double GetEventLaneBaseTop(int lane, double railHeight)
        {
            var designTop = lane switch
            {
                VideoLane => LaneTopStart,
                AtmosphereLane => MinimumLabelWidth,
                ManualLane => 59,
                RecipeLane => 76,
                SoundLane => 108,
                TransitionLane => 128,
                SupportLane => 145,
                _ => LaneTopStart
            };
            var scale = Math.Max(103.0, railHeight - LaneTopStart - 8.0) / Math.Max(1.0, 97.0);
            return LaneTopStart + (designTop - LaneTopStart) * scale;
        }

        /// <summary>
        /// Assigns each event a top so that overlapping events in a lane stack into separate
        /// tracks. Events are taken lane by lane in start order, each goes to the first track free
        /// at its start, and that track's end is then raised to the event's end. For example,
        /// effects at 0-2 s, 1-3 s and 2.5-4 s in the manual lane get tracks 0, 1 and 0, that is
        /// offsets of 0, 15 and 0 px.
        /// </summary>
        private static Dictionary<Guid, double> BuildEventLaneTopMap(
            IReadOnlyList<SceneDirectorEventBase> events,
            double railHeight)
        {
            var result = new Dictionary<Guid, double>();
            var tracksByLane = new Dictionary<int, double[]>();
            foreach (var sceneEvent in events
                .OrderBy(x => GetEventLane(x))
                .ThenBy(x => x.StartTimeSeconds)
                .ThenBy(x => x.StackOrder))
            {
                var lane = GetEventLane(sceneEvent);
                if (!tracksByLane.TryGetValue(lane, out var trackEndTimes))
                {
                    // The support lane gets only two tracks, so a third overlapping event there
                    // shares the track that frees up soonest. The other lanes get eight.
                    var trackCount = lane == SupportLane ? 2 : DynamicLaneMaxTracks;
                    trackEndTimes = Enumerable.Repeat(double.NegativeInfinity, trackCount).ToArray();
                    tracksByLane[lane] = trackEndTimes;
                }
                var track = FindFreeTrack(
                    trackEndTimes,
                    sceneEvent.StartTimeSeconds);
                // Max keeps the later end when an event is forced onto a busy track, so the track
                // does not look free before its longest occupant ends.
                trackEndTimes[track] = Math.Max(trackEndTimes[track], sceneEvent.EndTimeSeconds);
                var trackStep = lane == RecipeLane ? RecipeSubLaneStep : DynamicLaneTrackStep;
                result[sceneEvent.EventId] = GetEventLaneBaseTop(lane, railHeight) + track * trackStep;
            }
            return result;
        }

        /// <summary>
        /// Returns the first track whose last event ended at least 0.04 s before startSeconds; an
        /// unused track starts at negative infinity, so it qualifies. When all tracks are busy, it
        /// returns the track that ends earliest, ties going to the lowest index, and the event
        /// overlaps there.
        /// </summary>
        private static int FindFreeTrack(double[] trackEndTimes, double startSeconds)
        {
            for (var index = 0; index < trackEndTimes.Length; index++)
            {
                if (startSeconds >= trackEndTimes[index] + RecipeOverlapPaddingSeconds)
                    return index;
            }

            var shortestTrack = 0;
            for (var index = 1; index < trackEndTimes.Length; index++)
            {
                if (trackEndTimes[index] < trackEndTimes[shortestTrack])
                    shortestTrack = index;
            }
            return shortestTrack;
        }

        /// <summary>
        /// Role text for tooltips and the selection summary. Unlike GetEventLane, a disabled event
        /// of any kind reads "Off", video and audio included. The atmosphere and recipe checks also
        /// run before the hook check.
        /// </summary>
        private static string GetEventRoleLabel(SceneDirectorEventBase sceneEvent)
        {
            if (!sceneEvent.IsEnabled) return "Off";
            if (sceneEvent.Kind == SceneDirectorEventKind.VideoSource) return "Video";
            if (sceneEvent.Kind == SceneDirectorEventKind.Audio) return "Sound";
            if (sceneEvent.Kind == SceneDirectorEventKind.Transition) return "Transition";
            if (SceneDirectorAmbientLayerRules.IsAtmosphereLane(sceneEvent)) return "Atmosphere";
            if (SceneDirectorRecipeLookComposer.IsRecipeLookEvent(sceneEvent)) return "Recipe";
            if (sceneEvent.Source == SceneDirectorEventSource.HookCandidate) return "Hook";
            if (sceneEvent.Kind == SceneDirectorEventKind.ScriptBeat) return "Behavior";
            return "Manual";
        }

        /// <summary>
        /// Fill colors by lane. Selection takes precedence over everything, then the disabled
        /// state, so a selected disabled event uses the selection fill. The manual lane falls
        /// through to the default case.
        /// </summary>
        private static string GetEventBackground(SceneDirectorEventBase sceneEvent, bool selected)
        {
            if (selected)                                   return "#38FFCB63";
            if (!sceneEvent.IsEnabled)                      return "#2AFF726A";

            switch (GetEventLane(sceneEvent))
            {
                case VideoLane: return "#26309DFF";
                case AtmosphereLane: return "#2446B89A";
                case RecipeLane: return "#246D5CFF";
                case SoundLane: return "#2635E6A8";
                case TransitionLane: return "#28FFD580";
                case SupportLane: return "#226879A8";
                default: return "#2247DEFF";
            }
        }

        /// <summary>
        /// Same precedence as the fill: selection, then the disabled state, then the lane.
        /// </summary>
        private static string GetEventBorder(SceneDirectorEventBase sceneEvent, bool selected)
        {
            if (selected) return "#FFCB63";
            if (!sceneEvent.IsEnabled) return "#FF726A";
            switch (GetEventLane(sceneEvent))
            {
                case VideoLane: return "#7AA7FF";
                case AtmosphereLane: return "#75FFD5";
                case RecipeLane: return "#8E6FFF";
                case SoundLane: return "#74F0FF";
                case TransitionLane: return "#FFD580";
                case SupportLane: return "#8FA4D9";
                default: return "#47DEFF";
            }
        }

        private static string GetEventForeground(SceneDirectorEventBase sceneEvent, bool selected)
        {
            if (selected) return "#1A1410";
            if (!sceneEvent.IsEnabled) return "#FFE4E1";
            switch (GetEventLane(sceneEvent))
            {
                case VideoLane: return "#EAF1FF";
                case AtmosphereLane: return "#E8FFF8";
                case TransitionLane: return "#231700";
                case SoundLane: return "#EAFBFF";
                case RecipeLane: return "#F2EFFF";
                case SupportLane: return "#EEF3FF";
                default: return "#EAF7FF";
            }
        }

        /// <summary>
        /// Tooltip with role, label, time range, target and placement hint. The target is the local
        /// effect's binding label or kind; other events get a fixed name chosen by their kind.
        /// </summary>
        private string BuildDirectorSpanToolTip(SceneDirectorEventBase sceneEvent)
        {
            var binding = (sceneEvent as SceneDirectorLocalEffectEvent)?.TargetBinding;
            var target = binding?.Label ?? binding?.Kind.ToString();
            target ??= sceneEvent.Kind == SceneDirectorEventKind.Transition
                ? "Scene boundary"
                : sceneEvent.Kind == SceneDirectorEventKind.VideoSource
                    ? "Video clip"
                    : sceneEvent.Kind == SceneDirectorEventKind.Audio
                        ? "Sound clip"
                    : "Scene layer";
            var placementHint = BuildPlacementQualityHint(sceneEvent);
            return $"{GetEventRoleLabel(sceneEvent)} · {BuildSpanLabel(sceneEvent)}\n{sceneEvent.StartTimeSeconds:0.00}-{sceneEvent.EndTimeSeconds:0.00}s · {target}\n{placementHint}Drag body to move. Drag edges to trim. Right-click for full control.";
        }

        /// <summary>
        /// Grades how much of a local effect's target area falls outside the 0..1 frame: under 0.35
        /// is OK, under 0.70 is a check, and anything more is a warning. Events without a target
        /// binding get no hint.
        /// </summary>
        private static string BuildPlacementQualityHint(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is not SceneDirectorLocalEffectEvent local || local.TargetBinding == null)
                return string.Empty;

            var outside = EstimateTargetOutsideScore(local.TargetBinding);
            if (outside < 0.35)
                return "Placement OK · ";
            if (outside < 0.70)
                return "Placement check: mostly edge/outside · ";
            return "Placement warning: mostly outside video · ";
        }

        /// <summary>
        /// Treats a rect target as its width and height around the center and any other kind as a
        /// square 2 × radius wide, each half-size at least 0.01. It returns the share of that box
        /// outside the unit square. For example, a circle of radius 0.1 at x 1.0, y 0.5 spans
        /// 0.9-1.1 across with half of it inside, so the score is 0.5.
        /// </summary>
        private static double EstimateTargetOutsideScore(SceneDirectorTargetBinding target)
        {
            var halfWidth = target.Kind == SceneDirectorTargetKind.Rect ? Math.Max(0.01, target.WidthNorm * 0.5) : Math.Max(0.01, target.RadiusNorm);
            var halfHeight = target.Kind == SceneDirectorTargetKind.Rect ? Math.Max(0.01, target.HeightNorm * 0.5) : Math.Max(0.01, target.RadiusNorm);
            var left = target.XNorm - halfWidth;
            var right = target.XNorm + halfWidth;
            var top = target.YNorm - halfHeight;
            var bottom = target.YNorm + halfHeight;
            var insideWidth = Math.Max(0, Math.Min(1, right) - Math.Max(0, left));
            var insideHeight = Math.Max(0, Math.Min(1, bottom) - Math.Max(0, top));
            // The 0.0001 floor only guards the division; with half-sizes of at least 0.01, the box
            // area is at least 0.0004.
            var fullArea = Math.Max(0.0001, (right - left) * (bottom - top));
            var insideRatio = (insideWidth * insideHeight) / fullArea;
            return 1.0 - Math.Max(0, Math.Min(1, insideRatio));
        }

        /// <summary>
        /// Draws one band per lane. Each band's top comes from the same GetEventLaneBaseTop that
        /// the spans use, so bands and spans stay aligned at any rail height.
        /// </summary>
        private void DrawDirectorLanes(double width)
        {
            var railWidth = GetRailWidth(width);
            var railHeight = RailHeight;
            DrawLaneBackground(width, railWidth, railHeight, VideoLane, "Video", "#101B38", "#365FA8");
            DrawLaneBackground(width, railWidth, railHeight, AtmosphereLane, "Atmosphere", "#102A29", "#2D6F68");
            DrawLaneBackground(width, railWidth, railHeight, ManualLane, "Effects", "#0F2433", "#244761");
            DrawLaneBackground(width, railWidth, railHeight, RecipeLane, "Recipe", "#141C39", "#473A83");
            DrawLaneBackground(width, railWidth, railHeight, SoundLane, "Sound", "#102332", "#2A6C82");
            DrawLaneBackground(width, railWidth, railHeight, TransitionLane, "Transitions", "#241D10", "#685529");
            DrawLaneBackground(width, railWidth, railHeight, SupportLane, "Hook / off", "#141824", "#39445E");
        }

        private void DrawLaneBackground(
            double width,
            double railWidth,
            double railHeight,
            int lane,
            string label,
            string fill,
            string border)
        {
            // Three pixels above the lane's base top, so the 12 px span sits inside the 14 px
            // band. The recipe band is 30 px tall to hold its stacked tracks at 9 px steps.
            var top = GetEventLaneBaseTop(lane, railHeight) - 3.0;
            var band = new Border
            {
                Width = railWidth,
                Height = lane == RecipeLane ? 30 : 14,
                Background = GetBrush(fill),
                BorderBrush = GetBrush(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Opacity = 0.72,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(band, RailLeftPadding);
            Canvas.SetTop(band, top);
            RailCanvas.Children.Add(band);

            // Lane names are drawn only when the canvas is at least 620 px wide, 13 px above their
            // band.
            if (width < 620) return;
            var labelText = new TextBlock
            {
                Text = label,
                Foreground = GetBrush("#8392C7"),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(labelText, LaneLabelLeft);
            Canvas.SetTop(labelText, top - 13.0);
            RailCanvas.Children.Add(labelText);
        }

        /// <summary>
        /// Minimum on-screen width for an event span based on its type and label need.
        /// Video clips get a wide hit target (drag affordance + readable label). Short
        /// director effects get a tighter floor so 0.2 s clips don't bleed into the next
        /// row on a busy timeline.
        /// </summary>
        private static double GetMinimumTimelineSpanWidth(SceneDirectorEventBase sceneEvent)
        {
            // The 42 px video floor equals the width DrawEventSpans needs before it draws a label,
            // so every video span gets an inline label.
            if (sceneEvent is SceneDirectorVideoEvent)
                return MinimumLabelWidth;
            if (sceneEvent is SceneDirectorLocalEffectEvent local &&
                !string.IsNullOrWhiteSpace(local.EffectId) &&
                local.EffectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase))
                return 76.0;
            return 10.0;
        }

        /// <summary>
        /// Builds the right-click menu for one span. The event is looked up once at build time, so
        /// the header and check marks reflect the event as it was at the last redraw; each handler
        /// looks the event up again by id.
        /// </summary>
        private ContextMenu BuildTimelineEventContextMenu(Guid eventId)
        {
            var menu = new ContextMenu();
            var sceneEvent = _sessionController?.FindVisibleEvent(eventId) ?? GetTimeline()?.FindEvent(eventId);

            // Opening the menu cancels any hover audition and selects the event, so the actions
            // that work on the selected event act on this one; then the rail is redrawn.
            menu.Opened += (_, _) =>
            {
                _timelineContextMenuOpen = true;
                CancelTimelineHoverPreview("Timeline context menu opened.");
                SelectEventOnTimeline(eventId, sceneEvent);
                RefreshScrub();
                NotifyScrubStateChanged(allowThrottle: false);
            };
            menu.Closed += (_, _) => _timelineContextMenuOpen = false;

            menu.Items.Add(CreateDisabledTimelineMenuItem(BuildTimelineMenuHeader(sceneEvent)));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateTimelineMenuItem("Select + jump to start", OnTimelineMenuFocusClick, eventId));
            menu.Items.Add(CreateTimelineMenuItem("Move to playhead", OnTimelineMenuMoveToPlayheadClick, eventId));
            // Quick controls are added only when the event was found. They hold live sliders for
            // audio, transition and local-effect events.
            AddTimelineQuickControls(menu, eventId, sceneEvent);
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateTimelineMenuItem("Longer +0.25s", OnTimelineMenuLongerClick, eventId));
            menu.Items.Add(CreateTimelineMenuItem("Shorter -0.25s", OnTimelineMenuShorterClick, eventId));
            menu.Items.Add(CreateTimelineMenuItem("Stronger +10%", OnTimelineMenuStrongerClick, eventId));
            menu.Items.Add(CreateTimelineMenuItem("Softer -10%", OnTimelineMenuSofterClick, eventId));
            // Transitions get direction and style menus, and local effects get color, motion and
            // placement items. The recipe actions are added in a separate check, so a recipe local
            // effect gets both groups.
            if (sceneEvent is SceneDirectorTransitionEvent transitionEvent)
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(BuildTransitionDirectionMenu(eventId, transitionEvent));
                menu.Items.Add(BuildTransitionStyleMenu(eventId, transitionEvent));
            }
            else
            if (sceneEvent is SceneDirectorLocalEffectEvent localEvent)
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(BuildTimelineColorMenu(eventId, localEvent));
                menu.Items.Add(BuildTimelineMotionMenu(eventId, localEvent));
                menu.Items.Add(CreateTimelineMenuItem("Change effect", OnTimelineMenuChangeEffectClick, eventId));
                menu.Items.Add(CreateTimelineMenuItem("Restore story look", OnTimelineMenuRestoreStoryLookClick, eventId));
                menu.Items.Add(CreateTimelineMenuItem("Move into safe area", OnTimelineMenuPullIntoVideoClick, eventId));
            }
            if (sceneEvent != null && SceneDirectorRecipeLookComposer.IsRecipeLookEvent(sceneEvent))
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(CreateTimelineMenuItem("Take control of this effect", OnTimelineMenuConvertRecipeClick, eventId));
                menu.Items.Add(CreateTimelineMenuItem("Take control of all story effects", OnTimelineMenuConvertAllRecipeClick, eventId));
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateTimelineMenuItem("Duplicate", OnTimelineMenuDuplicateClick, eventId));
            menu.Items.Add(CreateTimelineMenuItem("Apply to similar", OnTimelineMenuApplyToSimilarClick, eventId));
            menu.Items.Add(CreateTimelineMenuItem("Hide / show effect", OnTimelineMenuBypassClick, eventId));
            menu.Items.Add(CreateTimelineMenuItem("Show only this", OnTimelineMenuSoloClick, eventId));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateTimelineMenuItem("Delete", OnTimelineMenuDeleteClick, eventId));
            SceneDirectorContextMenuStyler.Apply(this, menu);

            return menu;
        }

        /// <summary>
        /// Lists eight fixed direction tokens. A token is checked when it matches either the
        /// transition's directional hint or its gesture token, ignoring case.
        /// </summary>
        private MenuItem BuildTransitionDirectionMenu(Guid eventId, SceneDirectorTransitionEvent transition)
        {
            var header = "Direction";
            var directions = new[] { "Right", "Left", "Up", "Down", "UpRight", "DownRight", "UpLeft", "DownLeft" };
            var menu = new MenuItem { Header = header };
            foreach (var direction in directions)
            {
                var selected = string.Equals(transition.DirectionalHint, direction, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(transition.Gesture?.GestureToken, direction, StringComparison.OrdinalIgnoreCase);
                menu.Items.Add(CreateTimelineMenuItem((selected ? "✓ " : string.Empty) + direction, OnTimelineMenuDirectionClick, new TransitionMenuTag(eventId, direction)));
            }
            return menu;
        }

        /// <summary>
        /// Offers three fixed transition effect ids, and the one equal to the event's current id is
        /// checked.
        /// </summary>
        private MenuItem BuildTransitionStyleMenu(Guid eventId, SceneDirectorTransitionEvent transition)
        {
            var menu = new MenuItem { Header = "Transition style" };
            AddTransitionStyleItem(menu, eventId, transition, "Forward push", "VS|Transition.SD.ForwardPush");
            AddTransitionStyleItem(menu, eventId, transition, "Diagonal tear", "VS|Transition.SD.DiagonalTear");
            AddTransitionStyleItem(menu, eventId, transition, "Gate", "VS|Transition.SD.Gate");
            return menu;
        }

        private void AddTransitionStyleItem(MenuItem parent, Guid eventId, SceneDirectorTransitionEvent transition, string label, string effectId)
        {
            var selected = string.Equals(transition.TransitionEffectId, effectId, StringComparison.OrdinalIgnoreCase);
            parent.Items.Add(CreateTimelineMenuItem((selected ? "✓ " : string.Empty) + label, OnTimelineMenuTransitionStyleClick, new TransitionMenuTag(eventId, effectId)));
        }

        /// <summary>
        /// Selects the event and jumps the playhead to its start. If the event is not found, both
        /// steps are skipped, but the menu action still finishes with a redraw.
        /// </summary>
        private void OnTimelineMenuFocusClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetTimelineMenuEvent(sender, out var eventId, out var sceneEvent))
                return;

            SelectEventOnTimeline(eventId, sceneEvent);
            if (sceneEvent != null)
                _sessionController?.SetPlayheadSeconds(sceneEvent.StartTimeSeconds);
            FinishTimelineMenuAction("Event selected.");
        }

        /// <summary>
        /// Each of these one-line handlers selects the event through RunTimelineEventAction and
        /// then calls one operation on the selected event. The nudges are ±0.25 s of duration and
        /// ±0.10 of intensity.
        /// </summary>
        private void OnTimelineMenuMoveToPlayheadClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.MoveSelectedEventToPlayhead(), "Event moved to playhead.");

        private void OnTimelineMenuLongerClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.NudgeSelectedEventDurationSeconds(0.25), "Duration increased.");

        private void OnTimelineMenuShorterClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.NudgeSelectedEventDurationSeconds(-0.25), "Duration reduced.");

        private void OnTimelineMenuStrongerClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.NudgeSelectedEventIntensity(0.10), "Strength increased.");

        private void OnTimelineMenuSofterClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.NudgeSelectedEventIntensity(-0.10), "Strength reduced.");

        private void OnTimelineMenuPullIntoVideoClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.PullSelectedEventIntoReadableVideoArea(), "Moved into a safer area.");

        private void OnTimelineMenuConvertRecipeClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.ConvertSelectedEventToManual(), "You can edit this effect now.");

        private void OnTimelineMenuDuplicateClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.DuplicateSelectedEvent(), "Event duplicated.");

        private void OnTimelineMenuApplyToSimilarClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.ApplySelectedQuickControlsToSimilar(), "Matching events updated.");

        /// <summary>
        /// Hook suggestions are dismissed through the session controller instead of being bypassed.
        /// The normal visibility toggle runs only when the event is not a hook or the dismissal is
        /// refused.
        /// </summary>
        private void OnTimelineMenuBypassClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetTimelineMenuEvent(sender, out var eventId, out var sceneEvent))
                return;

            SelectEventOnTimeline(eventId, sceneEvent);
            if (sceneEvent != null && sceneEvent.Source == SceneDirectorEventSource.HookCandidate &&
                _sessionController?.DismissHookSuggestion(eventId) == true)
            {
                FinishTimelineMenuAction("Story suggestion hidden.");
                return;
            }

            RunTimelineEventAction(sender, x => x.ToggleBypassSelectedEvent(), "Visibility changed.");
        }

        private void OnTimelineMenuSoloClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.ToggleSoloSelectedEvent(), "Show only this state changed.");

        /// <summary>
        /// Converts every recipe event, not just this one, and needs no selection. The message
        /// reports the returned count.
        /// </summary>
        private void OnTimelineMenuConvertAllRecipeClick(object sender, RoutedEventArgs e)
        {
            var count = _eventOperationsService?.ConvertAllRecipeEventsToManual() ?? 0;
            FinishTimelineMenuAction(count > 0
                ? $"Converted {count} recipe events to manual."
                : "No recipe events found.");
        }

        /// <summary>
        /// Deletes through the command coordinator's DeleteSelection, which is why the event is
        /// selected first. Hook suggestions are dismissed instead, as in the bypass handler.
        /// </summary>
        private void OnTimelineMenuDeleteClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetTimelineMenuEvent(sender, out var eventId, out var sceneEvent))
                return;

            SelectEventOnTimeline(eventId, sceneEvent);
            if (sceneEvent != null && sceneEvent.Source == SceneDirectorEventSource.HookCandidate &&
                _sessionController?.DismissHookSuggestion(eventId) == true)
            {
                FinishTimelineMenuAction("Story suggestion removed.");
                return;
            }

            var deleted = _commandCoordinator?.DeleteSelection() == true;
            FinishTimelineMenuAction(deleted ? "Event deleted." : "Could not delete event.");
        }

        /// <summary>
        /// Direction and style items carry a TransitionMenuTag with the event id and the chosen
        /// value. The event is reselected before the change because the operation acts on the
        /// selection.
        /// </summary>
        private void OnTimelineMenuDirectionClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: TransitionMenuTag tag })
                return;

            SelectEventOnTimeline(tag.EventId, _sessionController?.FindVisibleEvent(tag.EventId));
            var changed = _eventOperationsService?.SetSelectedTransitionDirection(tag.Value) == true;
            FinishTimelineMenuAction(changed ? "Direction set to " + tag.Value + "." : "Direction could not be changed.");
        }

        private void OnTimelineMenuTransitionStyleClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: TransitionMenuTag tag })
                return;

            SelectEventOnTimeline(tag.EventId, _sessionController?.FindVisibleEvent(tag.EventId));
            var changed = _eventOperationsService?.ReplaceSelectedTransitionEffect(tag.Value) == true;
            FinishTimelineMenuAction(changed ? "Transition changed." : "Transition could not be changed.");
        }

        /// <summary>
        /// Only selects the event and shows guidance; the effect itself is not changed from the
        /// rail.
        /// </summary>
        private void OnTimelineMenuChangeEffectClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetTimelineMenuEvent(sender, out var eventId, out var sceneEvent))
                return;
            SelectEventOnTimeline(eventId, sceneEvent);
            FinishTimelineMenuAction("Right-click the event on the stage to pick the new effect.");
        }

        private void OnTimelineMenuRestoreStoryLookClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.ResetSelectedLocalEffectStoryLook(), "Story look restored.");

        /// <summary>
        /// Color and motion items carry a TimelineLookMenuTag with the preset or variant id, and
        /// the event is reselected before the change.
        /// </summary>
        private void OnTimelineMenuStyleClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: TimelineLookMenuTag tag })
                return;
            SelectEventOnTimeline(tag.EventId, _sessionController?.FindVisibleEvent(tag.EventId));
            var changed = _eventOperationsService?.SetSelectedLocalEffectStyle(tag.Value) == true;
            FinishTimelineMenuAction(changed ? "Color changed." : "Color could not be changed.");
        }

        private void OnTimelineMenuVariantClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: TimelineLookMenuTag tag })
                return;
            SelectEventOnTimeline(tag.EventId, _sessionController?.FindVisibleEvent(tag.EventId));
            var changed = _eventOperationsService?.SetSelectedLocalEffectVariant(tag.Value) == true;
            FinishTimelineMenuAction(changed ? "Motion changed." : "Motion could not be changed.");
        }

        /// <summary>
        /// Shared path for menu actions on the selected event: resolve the tagged event, select it,
        /// run the action, then finish with a success or failure message. Before Attach the action
        /// is not run, and the failure message is logged.
        /// </summary>
        private void RunTimelineEventAction(
            object sender,
            Func<SceneDirectorEventOperationsService, bool> action,
            string success)
        {
            if (!TryGetTimelineMenuEvent(sender, out var eventId, out var sceneEvent))
                return;

            SelectEventOnTimeline(eventId, sceneEvent);
            var changed = _eventOperationsService != null && action(_eventOperationsService);
            FinishTimelineMenuAction(changed ? success : "Action could not be applied.");
        }

        /// <summary>
        /// Returns true whenever the sender is a menu item tagged with a Guid, even when the event
        /// can no longer be found. In that case sceneEvent is null, and callers must allow for it.
        /// </summary>
        private bool TryGetTimelineMenuEvent(
            object sender,
            out Guid eventId,
            out SceneDirectorEventBase sceneEvent)
        {
            eventId = Guid.Empty;
            sceneEvent = null;
            if (sender is not MenuItem { Tag: Guid value })
                return false;

            eventId = value;
            sceneEvent = _sessionController?.FindVisibleEvent(eventId) ?? GetTimeline()?.FindEvent(eventId);
            return true;
        }

        /// <summary>
        /// Selection is skipped when the services are missing or the event can be found neither in
        /// the visible events nor in the active timeline. TouchSession is then called with isDirty
        /// set to false.
        /// </summary>
        private void SelectEventOnTimeline(Guid eventId, SceneDirectorEventBase sceneEvent)
        {
            var selectedEvent = sceneEvent ?? _sessionController?.FindVisibleEvent(eventId) ?? GetTimeline()?.FindEvent(eventId);
            if (_sessionController == null || _selectionService == null || selectedEvent == null)
                return;

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
            _sessionController.TouchSession(isDirty: false);
        }

        /// <summary>
        /// Common ending for menu and quick-control actions: it stops any hover audition, redraws,
        /// raises ScrubStateChanged without throttling and logs the message with the active card
        /// id.
        /// </summary>
        private void FinishTimelineMenuAction(string message)
        {
            CancelTimelineHoverPreview(message);
            RefreshScrub();
            NotifyScrubStateChanged(allowThrottle: false);
            Log.Information(
                "[SCENE_DIRECTOR_TIMELINE_MENU_ACTION] CardId={CardId} Message={Message}",
                _sessionController?.SessionState.ActiveCardId ?? "<none>",
                message);
        }

        /// <summary>
        /// Menu items carry their payload in Tag: a Guid for plain event actions, or a record with
        /// the event id and a value. Handlers pattern-match on that type.
        /// </summary>
        private static MenuItem CreateTimelineMenuItem(string header, RoutedEventHandler handler, object tag)
        {
            var item = new MenuItem
            {
                Header = header,
                Tag = tag
            };
            item.Click += handler;
            return SceneDirectorContextMenuStyler.PrepareItem(null, item);
        }

        private static MenuItem CreateDisabledTimelineMenuItem(string header)
        {
            var item = new MenuItem
            {
                Header = header,
                IsEnabled = false
            };
            return SceneDirectorContextMenuStyler.PrepareItem(null, item);
        }

        /// <summary>
        /// Header line with label, kind and range to two decimals, such as "&lt;label&gt; ·
        /// &lt;kind&gt; · 1.20-2.45s". A generic title is used when the event was not found.
        /// </summary>
        private static string BuildTimelineMenuHeader(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent == null)
                return "Timeline event control";

            return $"{BuildSpanLabel(sceneEvent)} · {sceneEvent.Kind} · {sceneEvent.StartTimeSeconds:0.00}-{sceneEvent.EndTimeSeconds:0.00}s";
        }

        /// <summary>
        /// Inline text shown inside a span: the shortened label, then the start time and either the
        /// gain for audio, clamped to -48..12 dB, or the intensity as a percentage. For example, a
        /// local effect with Intensity 0.8 at 3.2 s reads "&lt;label&gt; · 3.2s · 80%".
        /// </summary>
        private static string BuildTimelineInlineSpanLabel(
            SceneDirectorEventBase sceneEvent,
            bool isDisabled,
            bool isTransition)
        {
            var baseLabel = BuildInlineSpanLabel(sceneEvent, isDisabled, isTransition);
            if (sceneEvent is SceneDirectorAudioEvent audioEvent)
                return $"{baseLabel} · {audioEvent.StartTimeSeconds:0.0}s · {Math.Clamp(audioEvent.GainDb, -48.0, 12.0):0.#} dB";

            var intensityLabel = TryReadTimelineIntensity(sceneEvent, out var intensity)
                ? $" · {sceneEvent.StartTimeSeconds:0.0}s · {(intensity * 100.0):0}%"
                : $" · {sceneEvent.StartTimeSeconds:0.0}s";
            return $"{baseLabel}{intensityLabel}";
        }

        /// <summary>
        /// A local effect without an Intensity parameter reads as 0.65, so its label shows 65%.
        /// Transitions use their Intensity property. Other kinds have no intensity, so their label
        /// shows only the start time.
        /// </summary>
        private static bool TryReadTimelineIntensity(SceneDirectorEventBase sceneEvent, out double intensity)
        {
            switch (sceneEvent)
            {
                case SceneDirectorLocalEffectEvent local:
                    intensity = local.NumericParams.TryGetValue("Intensity", out var rawIntensity)
                        ? ClampTimeline01(rawIntensity)
                        : 0.65;
                    return true;
                case SceneDirectorTransitionEvent transition:
                    intensity = ClampTimeline01(transition.Intensity);
                    return true;
                default:
                    intensity = 0.0;
                    return false;
            }
        }

        /// <summary>
        /// NaN and infinities become 0 rather than a bound; other values are clamped to 0..1.
        /// </summary>
        private static double ClampTimeline01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0.0;

            return value < 0.0
                ? 0.0
                : value > 1.0
                    ? 1.0
                    : value;
        }

        /// <summary>
        /// Starts a span drag from a left press. It selects the event or an Alt-duplicate of it,
        /// moves the playhead to its start, picks the drag mode from modifiers and pointer
        /// position, captures the mouse and records the original and pointer-start times. It
        /// returns false when the services, element or event are missing, and the caller then falls
        /// back to a plain select.
        /// </summary>
        private bool TryBeginEventSpanDrag(
            FrameworkElement element,
            MouseButtonEventArgs e,
            Guid eventId,
            SceneDirectorEventBase sceneEvent)
        {
            if (_sessionController == null || _selectionService == null || element == null)
            {
                LogTimelineWarning(
                    "SD_TIMELINE_EVENT_DRAG_BLOCKED",
                    "missing-services",
                    "[SD_TIMELINE_EVENT_DRAG_BLOCKED] CardId={CardId} EventId={EventId} Reason=MissingServicesOrElement",
                    TimelineLogCardId,
                    eventId);
                return false;
            }

            sceneEvent ??= _sessionController.FindVisibleEvent(eventId);
            if (sceneEvent == null)
            {
                LogTimelineWarning(
                    "SD_TIMELINE_EVENT_DRAG_BLOCKED",
                    eventId.ToString("N"),
                    "[SD_TIMELINE_EVENT_DRAG_BLOCKED] CardId={CardId} EventId={EventId} Reason=EventNotFound",
                    TimelineLogCardId,
                    eventId);
                return false;
            }

            // The event must be selected before the Alt check because DuplicateSelectedEvent works
            // on the selection. The selected id read afterwards is treated as the copy.
            _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);

            // With Alt held, the drag continues on the duplicate when duplication succeeded, and
            // the original stays in place. If duplication fails, the original is dragged.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                var duplicated = _eventOperationsService?.DuplicateSelectedEvent() == true;
                var duplicatedEventId = _sessionController.SessionState.Selection.SelectedEventId;
                if (duplicated && duplicatedEventId.HasValue)
                {
                    eventId = duplicatedEventId.Value;
                    sceneEvent = _sessionController.FindVisibleEvent(eventId) ?? sceneEvent;
                    _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
                }
            }

            _sessionController.TouchSession(isDirty: false);
            _sessionController.SetPlayheadSeconds(sceneEvent.StartTimeSeconds);

            var localX = e.GetPosition(element).X;
            var elementWidth = Math.Max(1.0, element.ActualWidth);
            // Ctrl forces a move from anywhere on the span. Shift resizes the edge on the pressed
            // half. With neither key held, the 18 px edge zones decide.
            _activeEventSpanDragMode = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                ? EventSpanDragMode.Move
                : (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                    ? ResolveShiftResizeMode(localX, elementWidth)
                : ResolveEventSpanDragMode(localX, elementWidth);
            _activeEventSpanDragId = eventId;
            _activeEventDragOriginalStartSeconds = sceneEvent.StartTimeSeconds;
            _activeEventDragOriginalEndSeconds = sceneEvent.EndTimeSeconds;
            _activeEventDragPreviewStartSeconds = sceneEvent.StartTimeSeconds;
            _activeEventDragPreviewEndSeconds = sceneEvent.EndTimeSeconds;
            // The pointer start is not snapped, while later pointer times are. The first delta can
            // therefore include a snap jump of up to 0.10 s.
            _activeEventDragPointerStartSeconds = XToTime(e.GetPosition(RailCanvas).X, RailCanvas.ActualWidth);
            _hasEventSpanDragMoved = false;
            _isEventSpanDragActive = true;
            // Starting a span drag ends scrubbing and time painting and drops the hover id. The
            // audition itself is stopped just below.
            _isScrubbing = false;
            _isTimePainting = false;
            _hoverPreviewEventId = null;

            // A failing audition stop is logged and ignored, so the drag still starts.
            try
            {
                _previewCoordinator?.StopAudition("Timeline event drag started.");
            }
            catch (Exception ex)
            {
                Log.Warning(
                    ex,
                    "[SCENE_DIRECTOR_TIMELINE_DRAG_AUDITION_CLEAR_FAIL] EventId={EventId} Fix=Check preview coordinator cleanup path.",
                    eventId);
            }

            // Capturing the canvas routes later moves and the release to the rail's handlers even
            // when the pointer leaves the span or the control.
            RailCanvas.CaptureMouse();
            LogTimelineInfo(
                "SD_TIMELINE_EVENT_DRAG_START",
                $"{TimelineLogCardId}:{eventId:N}:{_activeEventSpanDragMode}",
                "[SD_TIMELINE_EVENT_DRAG_START] CardId={CardId} EventId={EventId} Mode={Mode} OriginalStart={Start:F3}s OriginalEnd={End:F3}s PointerStart={Pointer:F3}s AltDuplicate={AltDuplicate} HitWidth={HitWidth:F1}px Rule=BodyMoveEdgesResize",
                TimelineLogCardId,
                eventId,
                _activeEventSpanDragMode,
                _activeEventDragOriginalStartSeconds,
                _activeEventDragOriginalEndSeconds,
                _activeEventDragPointerStartSeconds,
                (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt,
                EventSpanHandleHitWidth);
            RefreshScrub();
            NotifyScrubStateChanged(allowThrottle: false);
            return true;
        }

        /// <summary>
        /// Splits the span in half: on a 100 px span, a press at 30 px resizes the start and a
        /// press at 60 px resizes the end.
        /// </summary>
        private EventSpanDragMode ResolveShiftResizeMode(double localX, double elementWidth)
        {
            return localX < elementWidth * 0.5
                ? EventSpanDragMode.ResizeStart
                : EventSpanDragMode.ResizeEnd;
        }

        /// <summary>
        /// Edge zones are 18 px wide and exist only on spans at least 18 px wide. The start test
        /// runs first, so on a span narrower than 36 px the overlapping middle resizes the start.
        /// For example, on a 100 px span x 10 resizes the start, x 90 resizes the end and x 50
        /// moves.
        /// </summary>
        private EventSpanDragMode ResolveEventSpanDragMode(double localX, double elementWidth)
        {
            if (elementWidth >= EventSpanHandleMinimumWidth && localX <= EventSpanHandleHitWidth)
                return EventSpanDragMode.ResizeStart;
            if (elementWidth >= EventSpanHandleMinimumWidth && localX >= elementWidth - EventSpanHandleHitWidth)
                return EventSpanDragMode.ResizeEnd;
            return EventSpanDragMode.Move;
        }

        /// <summary>
        /// Recomputes the preview range from the snapped pointer time, at most every 16 ms unless
        /// forced. A change under 0.01 s at both ends is ignored, so small jitter neither redraws
        /// nor notifies. Otherwise both rail halves are redrawn and a throttled notification is
        /// sent.
        /// </summary>
        private void UpdateEventSpanDragFromRailX(double railX, bool forceRefresh)
        {
            if (!_isEventSpanDragActive)
                return;

            if (!forceRefresh && !ShouldRunNow(ref _lastPointerVisualRefreshTicks, DragRefreshThrottleMs))
                return;

            var pointerSeconds = SnapTimelineTime(XToTime(railX, RailCanvas.ActualWidth));
            CalculateEventSpanDragPreview(pointerSeconds, out var start, out var end);
            if (Math.Abs(start - _activeEventDragPreviewStartSeconds) < 0.01 &&
                Math.Abs(end - _activeEventDragPreviewEndSeconds) < 0.01)
            {
                return;
            }

            _activeEventDragPreviewStartSeconds = start;
            _activeEventDragPreviewEndSeconds = end;
            // Movement is judged against the original range, not the last preview. Dragging away
            // and back to the start clears the flag, and the release then commits nothing.
            _hasEventSpanDragMoved = Math.Abs(_activeEventDragPreviewStartSeconds - _activeEventDragOriginalStartSeconds) >= 0.01 ||
                                     Math.Abs(_activeEventDragPreviewEndSeconds - _activeEventDragOriginalEndSeconds) >= 0.01;
            RefreshRailChrome();
            RefreshRailMarkers();
            NotifyScrubStateChanged(allowThrottle: true);
        }

        /// <summary>
        /// Ends a span drag. It forces one last preview update at the release point, copies the
        /// preview, clears the drag state and releases capture, then commits through the event
        /// operations service if the range changed.
        /// </summary>
        private void CommitEventSpanDragFromRailX(double railX)
        {
            if (!_isEventSpanDragActive)
                return;

            UpdateEventSpanDragFromRailX(railX, forceRefresh: true);
            var eventId = _activeEventSpanDragId;
            var start = _activeEventDragPreviewStartSeconds;
            var end = _activeEventDragPreviewEndSeconds;
            var mode = _activeEventSpanDragMode;
            var originalStart = _activeEventDragOriginalStartSeconds;
            var originalEnd = _activeEventDragOriginalEndSeconds;
            var shouldCommit = _hasEventSpanDragMoved && eventId != Guid.Empty;
            // Drag state is cleared before the commit, so IsDirectorScrubbing is already false and
            // the final redraw uses the stored times instead of the preview.
            ClearEventSpanDragState(releaseCapture: true);
            if (!shouldCommit)
            {
                LogTimelineDebug(
                    "SD_TIMELINE_EVENT_DRAG_CANCEL",
                    $"{TimelineLogCardId}:{eventId:N}:{mode}",
                    "[SD_TIMELINE_EVENT_DRAG_CANCEL] CardId={CardId} EventId={EventId} Mode={Mode} Reason=NoEffectiveMove OriginalStart={OriginalStart:F3}s OriginalEnd={OriginalEnd:F3}s PreviewStart={PreviewStart:F3}s PreviewEnd={PreviewEnd:F3}s",
                    TimelineLogCardId,
                    eventId,
                    mode,
                    originalStart,
                    originalEnd,
                    start,
                    end);
            }

            // The event is reselected because the time-range setters act on the selection.
            if (shouldCommit && _sessionController != null && _selectionService != null)
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
                var eventForApply = _sessionController.FindVisibleEvent(eventId);
                // The video and audio setters also receive the original range and whether the
                // start or the end edge was dragged. Every other kind gets only the new start and
                // end.
                var applied = eventForApply switch
                {
                    SceneDirectorVideoEvent => _eventOperationsService?.SetSelectedVideoEventTimeRangeSeconds(
                        start,
                        end,
                        originalStart,
                        originalEnd,
                        mode == EventSpanDragMode.ResizeStart,
                        mode == EventSpanDragMode.ResizeEnd) == true,
                    SceneDirectorAudioEvent => _eventOperationsService?.SetSelectedAudioEventTimeRangeSeconds(
                        start,
                        end,
                        originalStart,
                        originalEnd,
                        mode == EventSpanDragMode.ResizeStart,
                        mode == EventSpanDragMode.ResizeEnd) == true,
                    _ => _eventOperationsService?.SetSelectedEventTimeRangeSeconds(start, end) == true
                };
                if (!applied)
                {
                    LogTimelineWarning(
                        "SD_TIMELINE_EVENT_DRAG_COMMIT_FAIL",
                        $"{TimelineLogCardId}:{eventId:N}",
                        "[SD_TIMELINE_EVENT_DRAG_COMMIT_FAIL] CardId={CardId} EventId={EventId} Start={Start:F3}s End={End:F3}s Fix=Check selected event availability and direct control service.",
                        TimelineLogCardId,
                        eventId,
                        start,
                        end);
                }
                else
                {
                    LogTimelineInfo(
                        "SD_TIMELINE_EVENT_DRAG_COMMIT",
                        $"{TimelineLogCardId}:{eventId:N}:{mode}:{start:0.00}:{end:0.00}",
                        "[SD_TIMELINE_EVENT_DRAG_COMMIT] CardId={CardId} EventId={EventId} Start={Start:F3}s End={End:F3}s Mode={Mode}",
                        TimelineLogCardId,
                        eventId,
                        start,
                        end,
                        mode);
                }
            }

            RefreshScrub();
            NotifyScrubStateChanged(allowThrottle: false);
        }

        /// <summary>
        /// Maps the pointer delta onto the dragged range, clamps it to 0..total duration and keeps
        /// at least 0.05 s. Take an event at 2-4 s on a 10 s timeline, pressed at 3 s with the
        /// pointer now at 5.5 s: the delta is 2.5. Move yields 4.5-6.5 and ResizeEnd yields 2-6.5.
        /// ResizeStart computes 4.5, which is capped to 3.95, giving 3.95-4.
        /// </summary>
        private void CalculateEventSpanDragPreview(double pointerSeconds, out double start, out double end)
        {
            var delta = pointerSeconds - _activeEventDragPointerStartSeconds;
            var originalDuration = Math.Max(
                EventSpanMinimumDurationSeconds,
                _activeEventDragOriginalEndSeconds - _activeEventDragOriginalStartSeconds);
            var durationLimit = GetTotalDurationSeconds();

            switch (_activeEventSpanDragMode)
            {
                case EventSpanDragMode.ResizeStart:
                    end = ClampEventTime(_activeEventDragOriginalEndSeconds, durationLimit);
                    start = ClampEventTime(_activeEventDragOriginalStartSeconds + delta, durationLimit);
                    start = Math.Min(start, end - EventSpanMinimumDurationSeconds);
                    start = Math.Max(0.0, start);
                    break;
                case EventSpanDragMode.ResizeEnd:
                    start = ClampEventTime(_activeEventDragOriginalStartSeconds, durationLimit);
                    end = ClampEventTime(_activeEventDragOriginalEndSeconds + delta, durationLimit);
                    end = Math.Max(start + EventSpanMinimumDurationSeconds, end);
                    // With a total duration at or below 0.05 s the end is left uncapped, and
                    // ClampEventTime then only floors values at 0.
                    if (durationLimit > EventSpanMinimumDurationSeconds)
                        end = Math.Min(durationLimit, end);
                    break;
                // Move keeps the original duration, shortened to the timeline if it is longer, and
                // slides the start within 0..total - duration. For example, the 2 s event above
                // with the pointer at 10 s would start at 9 and is held at 8-10.
                case EventSpanDragMode.Move:
                    var boundedDuration = durationLimit > EventSpanMinimumDurationSeconds
                        ? Math.Min(originalDuration, durationLimit)
                        : originalDuration;
                    start = _activeEventDragOriginalStartSeconds + delta;
                    if (durationLimit > EventSpanMinimumDurationSeconds)
                        start = Clamp(start, 0.0, Math.Max(0.0, durationLimit - boundedDuration));
                    else
                        start = Math.Max(0.0, start);
                    end = start + boundedDuration;
                    break;
                default:
                    start = _activeEventDragOriginalStartSeconds;
                    end = _activeEventDragOriginalEndSeconds;
                    break;
            }

            // Final guard for every mode: a range shorter than 0.05 s is widened forward, or
            // backward when widening forward would pass the timeline end.
            if (end - start < EventSpanMinimumDurationSeconds)
            {
                end = start + EventSpanMinimumDurationSeconds;
                if (durationLimit > EventSpanMinimumDurationSeconds && end > durationLimit)
                {
                    end = durationLimit;
                    start = Math.Max(0.0, end - EventSpanMinimumDurationSeconds);
                }
            }
        }

        /// <summary>
        /// Resets every drag field to its idle value. Capture is released only when requested and
        /// only if the canvas still holds it.
        /// </summary>
        private void ClearEventSpanDragState(bool releaseCapture)
        {
            _isEventSpanDragActive = false;
            _hasEventSpanDragMoved = false;
            _activeEventSpanDragMode = EventSpanDragMode.None;
            _activeEventSpanDragId = Guid.Empty;
            _activeEventDragOriginalStartSeconds = 0.0;
            _activeEventDragOriginalEndSeconds = 0.0;
            _activeEventDragPointerStartSeconds = 0.0;
            _activeEventDragPreviewStartSeconds = 0.0;
            _activeEventDragPreviewEndSeconds = 0.0;

            if (releaseCapture && RailCanvas.IsMouseCaptured)
                RailCanvas.ReleaseMouseCapture();
        }

        /// <summary>
        /// Only the span being dragged draws its preview times; every other span draws its stored
        /// times.
        /// </summary>
        private double GetEventDragDisplayStart(SceneDirectorEventBase sceneEvent)
        {
            return _isEventSpanDragActive && sceneEvent.EventId == _activeEventSpanDragId
                ? _activeEventDragPreviewStartSeconds
                : sceneEvent.StartTimeSeconds;
        }

        private double GetEventDragDisplayEnd(SceneDirectorEventBase sceneEvent)
        {
            return _isEventSpanDragActive && sceneEvent.EventId == _activeEventSpanDragId
                ? _activeEventDragPreviewEndSeconds
                : sceneEvent.EndTimeSeconds;
        }

        /// <summary>
        /// Hint text during a drag, such as "Moving event: 4.50-6.50s".
        /// </summary>
        private string BuildEventSpanDragHint()
        {
            var action = _activeEventSpanDragMode switch
            {
                EventSpanDragMode.ResizeStart => "Adjusting start",
                EventSpanDragMode.ResizeEnd => "Adjusting end",
                EventSpanDragMode.Move => "Moving event",
                _ => "Editing event"
            };
            return $"{action}: {_activeEventDragPreviewStartSeconds:0.00}-{_activeEventDragPreviewEndSeconds:0.00}s";
        }

        /// <summary>
        /// Snaps to the nearest snap point within 0.10 s and otherwise returns the time clamped to
        /// the timeline. Because the test is &lt;=, a later candidate at an equal distance wins.
        /// For example, at 3.07 s with an event edge at 3.00 and the playhead at 3.12, the
        /// playhead, 0.05 s away, is chosen.
        /// </summary>
        private double SnapTimelineTime(double seconds)
        {
            var total = GetTotalDurationSeconds();
            var snapped = ClampEventTime(seconds, total);
            var bestDistance = TimelineSnapWindowSeconds;

            foreach (var candidate in EnumerateTimelineSnapPoints(total))
            {
                var distance = Math.Abs(candidate - seconds);
                if (distance <= bestDistance)
                {
                    snapped = candidate;
                    bestDistance = distance;
                }
            }

            return snapped;
        }

        /// <summary>
        /// Snap points in order: 0, the total duration, loop start and end, the playhead, and 18%,
        /// 50% and 82% of the duration. After those come the start and end of each visible event
        /// except the one being dragged. Fixed points outside 0..duration are dropped, but event
        /// edges are not filtered.
        /// </summary>
        private IEnumerable<double> EnumerateTimelineSnapPoints(double duration)
        {
            yield return 0.0;
            if (duration > 0.0)
                yield return duration;

            if (_sessionController == null)
                yield break;

            var state = _sessionController.SessionState;
            foreach (var value in new[]
            {
                state.LoopStartSeconds,
                state.LoopEndSeconds,
                state.PlayheadSeconds,
                duration * 0.18,
                duration * 0.50,
                duration * 0.82
            })
            {
                if (value >= 0.0 && value <= duration)
                    yield return value;
            }

            foreach (var sceneEvent in _sessionController.GetVisibleEvents())
            {
                if (sceneEvent.EventId == _activeEventSpanDragId) continue;
                yield return sceneEvent.StartTimeSeconds;
                yield return sceneEvent.EndTimeSeconds;
            }
        }

        /// <summary>
        /// With no known duration, only negative values are changed; otherwise values are clamped
        /// to 0..total.
        /// </summary>
        private double ClampEventTime(double seconds, double totalDurationSeconds)
        {
            return totalDurationSeconds <= 0.0
                ? Math.Max(0.0, seconds)
                : Clamp(seconds, 0.0, totalDurationSeconds);
        }

        /// <summary>
        /// Non-finite values fall to min, and an inverted range is treated as max equal to min.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return min;
            if (max < min)
                max = min;
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// A hover preview is scheduled only when CanStartTimelineHoverPreview allows it, which
        /// includes Ctrl being held when the pointer enters.
        /// </summary>
        private void OnEventSpanMouseEnter(object sender, MouseEventArgs e)
        {
            if (!CanStartTimelineHoverPreview()
                || sender is not FrameworkElement { Tag: Guid eventId })
                return;

            ScheduleTimelineHoverPreview(eventId);
        }

        /// <summary>
        /// Leaving a span whose preview is only pending cancels its delay timer. Leaving the span
        /// that is already playing starts the grace timer instead of stopping the audition at once.
        /// </summary>
        private void OnEventSpanMouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: Guid eventId })
            {
                ScheduleTimelineHoverClear();
                return;
            }

            if (_hoverPreviewEventId != eventId)
                CancelPendingTimelineHover(eventId);
            else
                ScheduleTimelineHoverClear();
        }

        /// <summary>
        /// Left press on a span: cancels any hover audition and tries to start a drag. If the drag
        /// cannot start, it still selects the event and jumps the playhead to its start. Once past
        /// the first checks, the press is marked handled, so it does not continue routing as an
        /// unhandled press.
        /// </summary>
        private void OnEventSpanMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_sessionController == null || _selectionService == null)
                return;

            if (sender is not FrameworkElement { Tag: Guid eventId })
                return;

            CancelTimelineHoverPreview("Timeline span left-click started.");
            var sceneEvent = _sessionController.FindVisibleEvent(eventId);
            if (!TryBeginEventSpanDrag(
                    sender as FrameworkElement,
                    e,
                    eventId,
                    sceneEvent))
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
                _sessionController.TouchSession(isDirty: false);
                if (sceneEvent != null)
                    _sessionController.SetPlayheadSeconds(sceneEvent.StartTimeSeconds);
                RefreshScrub();
                NotifyScrubStateChanged(allowThrottle: true);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Runs on the tunneling right-button press, before the context menu opens. It moves the
        /// playhead to the event's start and selects the event so the menu's actions target it.
        /// </summary>
        private void OnEventSpanPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_sessionController == null
                || sender is not FrameworkElement { Tag: Guid eventId })
                return;

            CancelTimelineHoverPreview("Timeline span context menu opened.");
            var sceneEvent = _sessionController.FindVisibleEvent(eventId);
            if (sceneEvent != null)
                _sessionController.SetPlayheadSeconds(sceneEvent.StartTimeSeconds);
            SelectEventOnTimeline(eventId, sceneEvent);
            RefreshScrub();
            NotifyScrubStateChanged(allowThrottle: false);
        }

        /// <summary>
        /// A hover preview needs Attach to have run, no gesture or context menu in progress, and
        /// Ctrl held without Alt or Shift.
        /// </summary>
        private bool CanStartTimelineHoverPreview()
        {
            if (_sessionController == null || _previewCoordinator == null)
                return false;
            if (_isScrubbing || _isTimePainting || _isEventSpanDragActive || _timelineContextMenuOpen)
                return false;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return false;
            return (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Shift)) == ModifierKeys.None;
        }

        /// <summary>
        /// Schedules a preview for eventId after 280 ms, replacing any pending one and stopping a
        /// running grace timer. It returns at once when this event is already playing, whether
        /// tracked by the hover id or reported by the preview coordinator.
        /// </summary>
        private void ScheduleTimelineHoverPreview(Guid eventId)
        {
            if (_hoverPreviewEventId == eventId || _previewCoordinator?.IsEventPreviewActive(eventId) == true)
                return;

            _hoverPreviewGraceTimer?.Stop();
            _pendingHoverPreviewEventId = eventId;
            _hoverPreviewDelayTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(HoverPreviewDelayMs)
            };
            _hoverPreviewDelayTimer.Stop();
            // Removing the handler before adding it keeps exactly one subscription on the reused
            // timer, however many times this runs.
            _hoverPreviewDelayTimer.Tick -= OnHoverPreviewDelayTick;
            _hoverPreviewDelayTimer.Tick += OnHoverPreviewDelayTick;
            _hoverPreviewDelayTimer.Start();
        }

        /// <summary>
        /// Fires once per schedule. It stops its timer, checks again that a preview may start (Ctrl
        /// may have been released meanwhile) and that the event still exists, then awaits the
        /// audition. Only a started audition is stored as the hover id. Cancellation is logged at
        /// most once per 1.2 s, and other failures are logged as warnings.
        /// </summary>
        private async void OnHoverPreviewDelayTick(object sender, EventArgs e)
        {
            _hoverPreviewDelayTimer?.Stop();
            if (!CanStartTimelineHoverPreview()
                || _pendingHoverPreviewEventId is not Guid eventId)
                return;

            var sceneEvent = _sessionController?.FindVisibleEvent(eventId);
            if (sceneEvent == null)
                return;

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the field writes and the
                // notification below need.
                var started = await _previewCoordinator.StartEventAuditionAsync(sceneEvent).ConfigureAwait(true);
                if (!started) return;
                _hoverPreviewEventId = eventId;
                MarkPreviewOnlyChanged();
                NotifyScrubStateChanged(allowThrottle: true);
            }
            catch (OperationCanceledException)
            {
                WriteHoverTelemetry("[SCENE_DIRECTOR_SCRUB_HOVER_CANCELLED] EventId={EventId}", eventId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "[SCENE_DIRECTOR_SCRUB_HOVER_FAIL] EventId={EventId} Fix=Check preview coordinator guards.",
                    eventId);
            }
        }

        /// <summary>
        /// Drops any pending preview. When one is playing, it waits 180 ms before stopping it.
        /// </summary>
        private void ScheduleTimelineHoverClear()
        {
            _pendingHoverPreviewEventId = null;
            _hoverPreviewDelayTimer?.Stop();
            if (_previewCoordinator == null || _hoverPreviewEventId == null)
                return;

            _hoverPreviewGraceTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(HoverPreviewGraceMs)
            };
            _hoverPreviewGraceTimer.Stop();
            _hoverPreviewGraceTimer.Tick -= OnHoverPreviewGraceTick;
            _hoverPreviewGraceTimer.Tick += OnHoverPreviewGraceTick;
            _hoverPreviewGraceTimer.Start();
        }

        private void OnHoverPreviewGraceTick(object sender, EventArgs e)
        {
            _hoverPreviewGraceTimer?.Stop();
            CancelTimelineHoverPreview("Preview cleared after timeline hover grace ended.");
        }

        /// <summary>
        /// Cancels only when the pending preview belongs to this event, so leaving an older span
        /// does not cancel a newer pending one.
        /// </summary>
        private void CancelPendingTimelineHover(Guid eventId)
        {
            if (_pendingHoverPreviewEventId != eventId)
                return;

            _pendingHoverPreviewEventId = null;
            _hoverPreviewDelayTimer?.Stop();
        }

        /// <summary>
        /// Full hover teardown: clears the pending id and both timers, and stops the audition only
        /// if a hover preview is playing. If the stop fails, the failure is logged and the hover id
        /// stays set.
        /// </summary>
        private void CancelTimelineHoverPreview(string reason)
        {
            _pendingHoverPreviewEventId = null;
            _hoverPreviewDelayTimer?.Stop();
            _hoverPreviewGraceTimer?.Stop();
            if (_previewCoordinator == null || _hoverPreviewEventId == null)
                return;

            try
            {
                _previewCoordinator.StopAudition(reason);
                _hoverPreviewEventId = null;
                MarkPreviewOnlyChanged();
                NotifyScrubStateChanged(allowThrottle: true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "[SCENE_DIRECTOR_SCRUB_HOVER_CLEAR_FAIL] Fix=Check preview coordinator cleanup path.");
            }
        }

        /// <summary>
        /// Redraws once loaded and notifies listeners without throttling; RefreshRailMarkers draws
        /// nothing while the canvas has no size.
        /// </summary>
        private void OnScrubLoaded(object sender, RoutedEventArgs e)
        {
            RefreshScrub();
            NotifyScrubStateChanged(allowThrottle: false);
        }

        /// <summary>
        /// Redraws only when the width or height changed by half a pixel or more.
        /// </summary>
        private void OnScrubSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var width = e.NewSize.Width;
            var height = e.NewSize.Height;
            if (Math.Abs(width - _lastMeasuredWidth) < 0.5 && Math.Abs(height - _lastMeasuredHeight) < 0.5)
                return;
            _lastMeasuredWidth = width;
            _lastMeasuredHeight = height;
            RefreshScrub();
        }

        /// <summary>
        /// Left press on the rail background. With time paint armed and an event selected, it
        /// starts painting a range; otherwise it starts scrubbing and jumps the playhead to the
        /// pressed time. Both paths capture the mouse.
        /// </summary>
        private void OnRailMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_sessionController == null)
            {
                LogTimelineWarning("SD_TIMELINE_POINTER_BLOCKED", "missing-session", "[SD_TIMELINE_POINTER_BLOCKED] CardId={CardId} Reason=MissingSessionController", TimelineLogCardId);
                return;
            }

            if (_sessionController.SessionState.IsTimePaintArmed && HasSelectedEvent())
            {
                _isTimePainting = true;
                _timePaintStartSeconds = XToTime(e.GetPosition(RailCanvas).X, RailCanvas.ActualWidth);
                _timePaintEndSeconds = _timePaintStartSeconds;
                LogTimelineInfo("SD_TIMELINE_TIME_PAINT_START", $"{TimelineLogCardId}:{_timePaintStartSeconds:0.00}", "[SD_TIMELINE_TIME_PAINT_START] CardId={CardId} Start={Start:F3}s SelectedEvent={SelectedEvent}", TimelineLogCardId, _timePaintStartSeconds, _sessionController.SessionState.Selection.SelectedEventId?.ToString("D") ?? "<none>");
                RailCanvas.CaptureMouse();
                RefreshScrub();
                e.Handled = true;
                return;
            }

            _isScrubbing = true;
            var startSeconds = XToTime(e.GetPosition(RailCanvas).X, RailCanvas.ActualWidth);
            LogTimelineInfo("SD_TIMELINE_SCRUB_START", $"{TimelineLogCardId}:{startSeconds:0.0}", "[SD_TIMELINE_SCRUB_START] CardId={CardId} Start={Start:F3}s", TimelineLogCardId, startSeconds);
            RailCanvas.CaptureMouse();
            UpdatePlayheadFromMouse(e.GetPosition(RailCanvas).X, refreshWholeRail: true);
            e.Handled = true;
        }

        /// <summary>
        /// Pointer moves go to whichever gesture is active, in this order: span drag, then time
        /// paint, then scrub. With no gesture active they are ignored. Time painting records the
        /// end and redraws at most every 16 ms.
        /// </summary>
        private void OnRailMouseMove(object sender, MouseEventArgs e)
        {
            if (_isEventSpanDragActive)
            {
                UpdateEventSpanDragFromRailX(e.GetPosition(RailCanvas).X, forceRefresh: false);
                return;
            }

            if (_isTimePainting)
            {
                _timePaintEndSeconds = XToTime(e.GetPosition(RailCanvas).X, RailCanvas.ActualWidth);
                if (ShouldRunNow(ref _lastPointerVisualRefreshTicks, DragRefreshThrottleMs))
                {
                    RefreshRailChrome();
                    RefreshRailMarkers();
                    NotifyScrubStateChanged(allowThrottle: true);
                }
                return;
            }

            if (!_isScrubbing)
                return;

            UpdatePlayheadFromMouse(e.GetPosition(RailCanvas).X, refreshWholeRail: false);
        }

        /// <summary>
        /// The release ends the active gesture in the same priority order as moves.
        /// </summary>
        private void OnRailMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isEventSpanDragActive)
            {
                CommitEventSpanDragFromRailX(e.GetPosition(RailCanvas).X);
                e.Handled = true;
                return;
            }

            if (_isTimePainting)
            {
                _isTimePainting = false;
                RailCanvas.ReleaseMouseCapture();
                _timePaintEndSeconds = XToTime(e.GetPosition(RailCanvas).X, RailCanvas.ActualWidth);

                try
                {
                    // A committed range disarms time paint, so the next press scrubs; a rejected
                    // range leaves it armed. Exceptions from the controller are logged, and the
                    // rail still redraws.
                    var result = _timePaintController?.TryCommitSelectionRange(_timePaintStartSeconds, _timePaintEndSeconds) == true;
                    if (result)
                        _sessionController.SessionState.IsTimePaintArmed = false;
                    LogTimelineInfo("SD_TIMELINE_TIME_PAINT_COMMIT", $"{TimelineLogCardId}:{_timePaintStartSeconds:0.00}:{_timePaintEndSeconds:0.00}:{result}", "[SD_TIMELINE_TIME_PAINT_COMMIT] CardId={CardId} RangeStart={RangeStart:F3}s RangeEnd={RangeEnd:F3}s Committed={Committed}", TimelineLogCardId, _timePaintStartSeconds, _timePaintEndSeconds, result);
                }
                catch (Exception ex)
                {
                    Log.Warning(
                        ex,
                        "[SCENE_DIRECTOR_SCRUB_TIME_PAINT_COMMIT_FAIL] RangeStart={RangeStart:F3} RangeEnd={RangeEnd:F3} Fix=Check selected event span and time paint controller guards.",
                        _timePaintStartSeconds,
                        _timePaintEndSeconds);
                }

                RefreshScrub();
                NotifyScrubStateChanged(allowThrottle: false);
                e.Handled = true;
                return;
            }

            if (!_isScrubbing)
                return;

            // The final position is applied with a full redraw and an unthrottled notification, so
            // the last scrub position is not lost to the move throttle.
            _isScrubbing = false;
            var endSeconds = XToTime(e.GetPosition(RailCanvas).X, RailCanvas.ActualWidth);
            RailCanvas.ReleaseMouseCapture();
            UpdatePlayheadFromMouse(e.GetPosition(RailCanvas).X, refreshWholeRail: true);
            LogTimelineInfo("SD_TIMELINE_SCRUB_COMMIT", $"{TimelineLogCardId}:{endSeconds:0.0}", "[SD_TIMELINE_SCRUB_COMMIT] CardId={CardId} End={End:F3}s", TimelineLogCardId, endSeconds);
            e.Handled = true;
        }

        /// <summary>
        /// Clears the last scrub time so the next scrub move is not compared against an old
        /// position.
        /// </summary>
        private void OnResetPlayheadClick(object sender, RoutedEventArgs e)
        {
            if (_sessionController == null)
                return;

            _sessionController.SetPlayheadSeconds(0.0);
            _lastScrubMoveSeconds = double.NaN;
            RefreshScrub();
            NotifyScrubStateChanged(allowThrottle: false);
        }

        /// <summary>
        /// Sets the loop range. With a selected event, the loop covers its span, at least 0.10 s
        /// long, and an audio event is also auditioned with loop context. With no selection, the
        /// loop is a 1.2 s window from the playhead.
        /// </summary>
        private void OnLoopSelectionClick(object sender, RoutedEventArgs e)
        {
            if (_sessionController == null)
                return;

            if (TryGetSelectedEvent(out var sceneEvent) && sceneEvent != null)
            {
                var start = Math.Max(0.0, sceneEvent.StartTimeSeconds);
                var end = Math.Max(start + MinimumLoopWindowSeconds, sceneEvent.EndTimeSeconds);
                _sessionController.SetLoopRange(start, end);
                if (sceneEvent is SceneDirectorAudioEvent audioEvent)
                    _ = _audioPreviewEngine.PlayClipAsync(audioEvent, withLoopContext: true);
            }
            else
            {
                // The window is capped by the duration, which is treated as at least 1.2 s, and
                // pulled back to keep 0.10 s. For example, a duration of 10 with the playhead at
                // 10 gives end 10 and start 9.9, and a duration of 0 with the playhead at 0 gives
                // 0-1.2.
                var duration = Math.Max(DefaultLoopWindowSeconds, GetTotalDurationSeconds());
                var start = Math.Max(0.0, _sessionController.SessionState.PlayheadSeconds);
                var end = Math.Min(duration, start + DefaultLoopWindowSeconds);
                if (end - start < MinimumLoopWindowSeconds)
                    start = Math.Max(0.0, end - MinimumLoopWindowSeconds);
                _sessionController.SetLoopRange(start, Math.Max(start + MinimumLoopWindowSeconds, end));
            }

            RefreshScrub();
            NotifyScrubStateChanged(allowThrottle: false);
        }

        /// <summary>
        /// Toggles time-paint arming and refreshes only the header and button state; the canvas
        /// drawing does not read the armed flag.
        /// </summary>
        private void OnToggleTimePaintClick(object sender, RoutedEventArgs e)
        {
            if (_sessionController == null)
                return;

            _sessionController.SessionState.IsTimePaintArmed = !_sessionController.SessionState.IsTimePaintArmed;
            RefreshRailChrome();
            NotifyScrubStateChanged(allowThrottle: true);
        }

        /// <summary>
        /// Sets the playhead from an x position. Full refreshes on press and release apply the new
        /// time and reset the move memory. Mid-drag moves are throttled to 16 ms, skipped under
        /// 0.01 s of change, redraw both halves and flag a playhead-only change before a throttled
        /// notify.
        /// </summary>
        private void UpdatePlayheadFromMouse(double x, bool refreshWholeRail)
        {
            if (_sessionController == null)
                return;

            if (!refreshWholeRail && !ShouldRunNow(ref _lastPointerVisualRefreshTicks, DragRefreshThrottleMs))
                return;

            var seconds = XToTime(x, RailCanvas.ActualWidth);
            if (!refreshWholeRail && !double.IsNaN(_lastScrubMoveSeconds) &&
                Math.Abs(_lastScrubMoveSeconds - seconds) < 0.01)
                return;

            _lastScrubMoveSeconds = seconds;
            _sessionController.SetPlayheadSeconds(seconds);

            if (refreshWholeRail)
            {
                _lastScrubMoveSeconds = double.NaN;
                RefreshScrub();
                NotifyScrubStateChanged(allowThrottle: false);
            }
            else
            {
                RefreshRailChrome();
                RefreshRailMarkers();
                MarkPlayheadOnlyChanged();
                NotifyScrubStateChanged(allowThrottle: true);
            }
        }

        private string TimelineLogCardId => _sessionController?.SessionState?.ActiveCardId ?? "<none>";

        /// <summary>
        /// Logging goes through SceneDirectorLogGate with a tag, a key built from the card, event
        /// and values, and one of the two windows above.
        /// </summary>
        private void LogTimelineDebug(string tag, string key, string template, params object[] values)
            => SceneDirectorLogGate.Debug(Log, tag, key, TimelineInputLogWindow, template, values);

        private void LogTimelineInfo(string tag, string key, string template, params object[] values)
            => SceneDirectorLogGate.Information(Log, tag, key, TimelineInputLogWindow, template, values);

        private void LogTimelineWarning(string tag, string key, string template, params object[] values)
            => SceneDirectorLogGate.Warning(Log, tag, key, TimelineBlockLogWindow, template, values);

        /// <summary>
        /// Refresh only the header summary, legend and button states.
        /// </summary>
        private void RefreshRailChrome()
        {
            if (_sessionController == null) return;

            var state = _sessionController.SessionState;
            var hasSelectedEvent = TryGetSelectedEvent(out var sceneEvent);
            // The summary shows the playhead against the total duration, such as "Playhead 3.20s /
            // 12.00s".
            PlayheadSummaryText.Text = $"Playhead {state.PlayheadSeconds:0.00}s / {state.TotalDurationSeconds:0.00}s";
            // Without a selection that resolves to an event, the text shows solo first (the first
            // 8 characters of the solo event id), then compare mode, then a plain empty message.
            SelectionSpanText.Text = sceneEvent == null
                ? state.SoloEventId.HasValue
                    ? "Solo active " + state.SoloEventId.Value.ToString("D")[..8]
                    : state.IsCompareMode
                    ? "Compare isolates the current selection"
                    : "No event span selected"
                : $"Selected {GetEventRoleLabel(sceneEvent)} · {BuildSpanLabel(sceneEvent)} · {sceneEvent.StartTimeSeconds:0.00}-{sceneEvent.EndTimeSeconds:0.00}s";
            // The hint shows the most specific state first: an active drag, then painting, then
            // armed time paint, loop, solo and compare, with the default drag instructions last.
            RailHintText.Text = _isEventSpanDragActive
                ? BuildEventSpanDragHint()
                : _isTimePainting
                ? $"Painting {Math.Min(_timePaintStartSeconds, _timePaintEndSeconds):0.00}-{Math.Max(_timePaintStartSeconds, _timePaintEndSeconds):0.00}s"
                : state.IsTimePaintArmed
                ? "Time paint armed. Drag in the rail to repaint the selected event duration."
                : state.IsLoopArmed
                ? $"Loop armed: {state.LoopStartSeconds:0.00}-{state.LoopEndSeconds:0.00}s"
                : state.SoloEventId.HasValue
                ? "Solo filters the visible Scene Director layer without changing the saved plan."
                : state.IsCompareMode
                ? "Compare mode isolates the current selection in the rail."
                : "Drag event edges to change duration, drag the event body to move it.";
            TimelineLayerSummaryText.Text = BuildTimelineLayerHeader();
            RefreshTimelineLegend();
            ApplyActionButtonState(TimePaintButton, state.IsTimePaintArmed);
        }

        /// <summary>
        /// Refresh canvas markers only (playhead, loop window, span markers). Expensive path
        /// during drag — intentionally not touching text labels.
        /// </summary>
        private void RefreshRailMarkers()
        {
            // Each call discards all canvas children and rebuilds them, including the spans'
            // context menus and handlers. The draw order sets stacking: lanes, beat zones, loop,
            // paint window, ticks, boundary slots, spans, and the playhead on top.
            RailCanvas.Children.Clear();

            var width = RailCanvas.ActualWidth;
            var height = RailCanvas.ActualHeight;
            if (width <= 0 || height <= 0)
                return;

            DrawBaseRail(width);
            DrawScriptBeatZones(width);
            DrawLoopWindow(width);
            DrawTimePaintWindow(width);
            DrawTicks(width);
            DrawTransitionBoundarySlots(width);
            DrawEventSpans(width);
            DrawPlayhead(width, height);
        }

        /// <summary>
        /// The header wording depends on whether any visible event sits in the sound lane.
        /// </summary>
        private string BuildTimelineLayerHeader()
        {
            var events = _sessionController?.GetVisibleEvents()?.AsEnumerable()
                         ?? _sessionController?.ActiveTimeline?.Events?.AsEnumerable()
                         ?? Enumerable.Empty<SceneDirectorEventBase>();
            var eventList = events.ToList();
            return CountLane(eventList, SoundLane) > 0
                ? "Effects, sound and transitions stay separated so the Short stays easy to polish."
                : "Effects and transitions stay separated. Drop sounds here when the Short needs extra impact.";
        }

        /// <summary>
        /// The base rail fills the width between the paddings at RailHeight, and the lane bands are
        /// drawn straight after it so they sit above it.
        /// </summary>
        private void DrawBaseRail(double width)
        {
            var railWidth = GetRailWidth(width);
            var baseRail = new Border
            {
                Width = railWidth,
                Height = RailHeight,
                Background = GetBrush("#121D31"),
                BorderBrush = GetBrush("#2B5B71"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12)
            };
            Canvas.SetLeft(baseRail, RailLeftPadding);
            Canvas.SetTop(baseRail, RailTop);
            RailCanvas.Children.Add(baseRail);
            DrawDirectorLanes(width);
        }

        /// <summary>
        /// Drawn only while a loop is armed, and at least 4 px wide so that a tiny loop can still
        /// be seen.
        /// </summary>
        private void DrawLoopWindow(double width)
        {
            if (_sessionController == null || !_sessionController.SessionState.IsLoopArmed)
                return;

            var state = _sessionController.SessionState;
            var startX = TimeToX(state.LoopStartSeconds, width);
            var endX = TimeToX(state.LoopEndSeconds, width);
            var loopWidth = Math.Max(4.0, endX - startX);

            var loopWindow = new Border
            {
                Width = loopWidth,
                Height = RailHeight - 10.0,
                Background = GetBrush("#1838C6A8"),
                BorderBrush = GetBrush("#5AF0CC"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Opacity = 0.85
            };
            Canvas.SetLeft(loopWindow, startX);
            Canvas.SetTop(loopWindow, SpanTop - 7.0);
            RailCanvas.Children.Add(loopWindow);
        }

        /// <summary>
        /// The paint preview spans from the smaller to the larger of the two paint times, so
        /// dragging leftward works too.
        /// </summary>
        private void DrawTimePaintWindow(double width)
        {
            if (!_isTimePainting)
                return;

            var rangeStart = Math.Min(_timePaintStartSeconds, _timePaintEndSeconds);
            var rangeEnd = Math.Max(_timePaintStartSeconds, _timePaintEndSeconds);

            var startX = TimeToX(rangeStart, width);
            var endX = TimeToX(rangeEnd, width);
            var paintWidth = Math.Max(4.0, endX - startX);

            var paintWindow = new Border
            {
                Width = paintWidth,
                Height = RailHeight - LaneStep,
                Background = GetBrush("#28FFCB63"),
                BorderBrush = GetBrush("#FFCB63"),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(10)
            };
            Canvas.SetLeft(paintWindow, startX);
            Canvas.SetTop(paintWindow, SpanTop - 4.0);
            RailCanvas.Children.Add(paintWindow);
        }

        /// <summary>
        /// Draws ticks from 0 to the duration, treated as at least 1 s, and labels every second
        /// tick. For example, a 30 s timeline steps by 5 s with labels at 0, 10, 20 and 30 s.
        /// </summary>
        private void DrawTicks(double width)
        {
            if (_sessionController == null)
                return;

            var duration = Math.Max(1.0, _sessionController.SessionState.TotalDurationSeconds);
            var tickStep = GetTickStep(duration);
            var tickIndex = 0;

            // The 0.001 s slack lets a tick land on the end when floating-point addition falls
            // just short of the duration.
            for (var tickSeconds = 0.0; tickSeconds < duration + 0.001; tickSeconds += tickStep)
            {
                var clampedTick = Math.Min(duration, tickSeconds);
                var x = TimeToX(clampedTick, width);
                var major = tickIndex % 2 == 0;

                var tick = new Rectangle
                {
                    Width = 1.0,
                    Height = major ? MaxTickCount : 8.0,
                    Fill = GetBrush("#5E719C"),
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(tick, x);
                Canvas.SetTop(tick, RailTop - 8.0);
                RailCanvas.Children.Add(tick);

                if (major)
                {
                    var tickLabel = new TextBlock
                    {
                        Text = $"{clampedTick:0.#}s",
                        Foreground = GetBrush("#AAB7DB"),
                        FontSize = 10.0,
                        IsHitTestVisible = false
                    };

                    Canvas.SetLeft(tickLabel, x - 10.0);
                    Canvas.SetTop(tickLabel, RailTop - 18.0);
                    RailCanvas.Children.Add(tickLabel);
                }

                tickIndex++;
            }
        }

        /// <summary>
        /// Draws one interactive span per visible event in start order. Each span's top comes from
        /// the lane map and its width has a floor that depends on its kind. Every redraw gives each
        /// span new handlers, a tooltip and a context menu. Selected spans gain edge handles; a
        /// span wide enough gets a label and, for audio, a waveform.
        /// </summary>
        private void DrawEventSpans(double width)
        {
            var timeline = GetTimeline();
            if (timeline == null)
                return;

            var selection = GetSelectionState();
            // Prefer the session's visible events; fall back to the whole timeline.
            var eventsForRail = _sessionController?.GetVisibleEvents().AsEnumerable()
                               ?? timeline.Events.AsEnumerable();

            var eventsByStart = eventsForRail
                .OrderBy(x => x.StartTimeSeconds)
                .ThenBy(x => x.StackOrder)
                .ToList();

            // The lane map is built from the same ordered list, so stacking follows the same order
            // as drawing.
            var laneTopByEventId = BuildEventLaneTopMap(eventsByStart, RailHeight);

            for (var index = 0; index < eventsByStart.Count; index++)
            {
                var sceneEvent = eventsByStart[index];
                var drawnStartSeconds = GetEventDragDisplayStart(sceneEvent);
                var drawnEndSeconds = GetEventDragDisplayEnd(sceneEvent);
                var startX = TimeToX(drawnStartSeconds, width);
                var endX = TimeToX(drawnEndSeconds, width);
                var minimumSpanWidth = GetMinimumTimelineSpanWidth(sceneEvent);
                var spanWidth = Math.Max(minimumSpanWidth, endX - startX);

                var isSelected = selection?.SelectedEventId is Guid selectedId && selectedId == sceneEvent.EventId;
                var isDisabled = !sceneEvent.IsEnabled;
                var isTransition = sceneEvent.Kind == SceneDirectorEventKind.Transition;

                var backgroundBrush = GetEventBackground(sceneEvent, isSelected);
                var borderBrush = GetEventBorder(sceneEvent, isSelected);
                // The map covers every event drawn here; GetEventLaneTop is the fallback.
                var laneTop = laneTopByEventId.TryGetValue(sceneEvent.EventId, out var assignedLaneTop)
                    ? assignedLaneTop
                    : GetEventLaneTop(sceneEvent, RailHeight);
                var border = new Border
                {
                    Width = spanWidth,
                    Height = SpanHeight,
                    Background = GetBrush(backgroundBrush),
                    BorderBrush = GetBrush(borderBrush),
                    BorderThickness = new Thickness(isSelected ? 1.6 : 1.1),
                    CornerRadius = new CornerRadius(7),
                    Cursor = Cursors.SizeAll,
                    Tag = sceneEvent.EventId,
                    ToolTip = BuildDirectorSpanToolTip(sceneEvent),
                    ContextMenu = BuildTimelineEventContextMenu(sceneEvent.EventId)
                };
                border.PreviewMouseRightButtonDown += OnEventSpanPreviewMouseRightButtonDown;
                border.MouseLeftButtonDown += OnEventSpanMouseLeftButtonDown;
                border.MouseEnter += OnEventSpanMouseEnter;
                border.MouseLeave += OnEventSpanMouseLeave;
                Canvas.SetLeft(border, startX);
                Canvas.SetTop(border, laneTop);
                RailCanvas.Children.Add(border);

                // Waveforms need at least 24 px, handles need 18 px and labels need 42 px.
                if (sceneEvent is SceneDirectorAudioEvent audioEvent && spanWidth >= 24.0)
                    DrawAudioWaveform(audioEvent, startX, laneTop, spanWidth, isSelected);

                if (isSelected && spanWidth >= EventSpanHandleMinimumWidth)
                {
                    var startHandle = new Rectangle
                    {
                        Width = EventSpanHandleVisualWidth,
                        Height = LaneStep,
                        Fill = GetBrush("#FFCB63"),
                        RadiusX = 2.0,
                        RadiusY = 2.0,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(startHandle, startX - 1.0);
                    Canvas.SetTop(startHandle, laneTop - 2.0);
                    RailCanvas.Children.Add(startHandle);

                    var endHandle = new Rectangle
                    {
                        Width = EventSpanHandleVisualWidth,
                        Height = LaneStep,
                        Fill = GetBrush("#FFCB63"),
                        RadiusX = 2.0,
                        RadiusY = 2.0,
                        IsHitTestVisible = false
                    };
                    // The end handle is placed by the drawn width, which can exceed the time range
                    // when the minimum width applies.
                    Canvas.SetLeft(endHandle, startX + spanWidth - EventSpanHandleVisualWidth + 1.0);
                    Canvas.SetTop(endHandle, laneTop - 2.0);
                    RailCanvas.Children.Add(endHandle);
                }

                // On selected spans with handles, the label starts right of the start handle and
                // reserves 24 px instead of 8.
                if (spanWidth >= MinimumLabelWidth)
                {
                    var labelLeft = isSelected && spanWidth >= EventSpanHandleMinimumWidth
                        ? startX + EventSpanHandleVisualWidth + 5.0
                        : startX + 6.0;
                    var labelReserved = isSelected && spanWidth >= EventSpanHandleMinimumWidth
                        ? 24.0
                        : 8.0;
                    var label = new TextBlock
                    {
                        Text = BuildTimelineInlineSpanLabel(sceneEvent, isDisabled, isTransition),
                        Foreground = GetBrush(GetEventForeground(sceneEvent, isSelected)),
                        FontSize = 10.0,
                        FontWeight = FontWeights.SemiBold,
                        IsHitTestVisible = false,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Width = Math.Max(0, spanWidth - labelReserved)
                    };

                    Canvas.SetLeft(label, labelLeft);
                    Canvas.SetTop(label, laneTop - 1.0);
                    RailCanvas.Children.Add(label);
                }
            }
        }

        /// <summary>
        /// Draws peak bars inside an audio span, reading peaks from the proxy wave file when it
        /// exists and from the source file otherwise. About one peak per 4 px is requested, at
        /// least 16. For example, a 120 px span asks for 30 peaks, spaced 112 / 30 ≈ 3.7 px apart,
        /// with bars about 1.7 px wide.
        /// </summary>
        private void DrawAudioWaveform(SceneDirectorAudioEvent audioEvent, double left, double top, double spanWidth, bool selected)
        {
            var sourcePath = !string.IsNullOrWhiteSpace(audioEvent.ProxyWavePath)
                && File.Exists(audioEvent.ProxyWavePath)
                ? audioEvent.ProxyWavePath
                : audioEvent.SourcePath;
            var peaks = SceneDirectorAudioWaveformCache.GetPeaks(
                sourcePath, Math.Max(16, (int)(spanWidth / 4.0)));
            if (peaks.Count == 0)
                return;

            var usableWidth = Math.Max(8.0, spanWidth - 8.0);
            var barStep = usableWidth / peaks.Count;
            var centerY = top + 6.0;
            var brush = GetBrush(selected ? "#221A12" : "#B6F7FF");

            for (var i = 0; i < peaks.Count; i++)
            {
                // Peaks are clamped to 0.08..1 and scaled to at most 9 px, with a 2 px minimum so
                // quiet parts still show a bar. Bars are centered 6 px below the span top.
                var peak = Math.Max(0.08, Math.Min(1.0, peaks[i]));
                var height = Math.Max(2.0, peak * 9.0);
                var bar = new Rectangle
                {
                    Width = Math.Max(1.0, barStep * 0.45),
                    Height = height,
                    Fill = brush,
                    Opacity = selected ? 0.42 : 0.50,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(bar, left + 4.0 + i * barStep);
                Canvas.SetTop(bar, centerY - height * 0.5);
                RailCanvas.Children.Add(bar);
            }
        }

        /// <summary>
        /// Draws a playhead line almost the canvas height and a 14 px round handle at the rail's
        /// bottom edge. Neither takes hits, so presses on them reach the elements below.
        /// </summary>
        private void DrawPlayhead(double width, double height)
        {
            if (_sessionController == null)
                return;

            var state = _sessionController.SessionState;
            var playheadX = TimeToX(state.PlayheadSeconds, width);

            var playheadLine = new Rectangle
            {
                Width = 2.0,
                Height = Math.Max(height - 10.0, 10),
                Fill = GetBrush("#FFCB63"),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(playheadLine, playheadX);
            Canvas.SetTop(playheadLine, 4.0);
            RailCanvas.Children.Add(playheadLine);

            var playheadHandle = new Border
            {
                Width = 14.0,
                Height = 14.0,
                CornerRadius = new CornerRadius(7.0),
                Background = GetBrush("#FFCB63"),
                BorderBrush = GetBrush("#FFF4C6"),
                BorderThickness = new Thickness(1.2),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(playheadHandle, playheadX - 6.0);
            Canvas.SetTop(playheadHandle, RailTop + RailHeight - 3.0);
            RailCanvas.Children.Add(playheadHandle);
        }

        /// <summary>
        /// Adds a Quick controls submenu with sliders chosen by event type: volume for audio;
        /// strength and duration for transitions; strength, size and reach for local effects. Other
        /// kinds get only the reset item.
        /// </summary>
        private void AddTimelineQuickControls(
            ContextMenu menu,
            Guid eventId,
            SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent == null) return;

            menu.Items.Add(new Separator());
            var section = new MenuItem
            {
                Header = "Quick controls"
            };
            SceneDirectorContextMenuStyler.PrepareItem(this, section);

            switch (sceneEvent)
            {
                case SceneDirectorAudioEvent audio:
                    // The volume slider spans -24..12 dB. A stored gain outside that range is
                    // clamped by the slider, while the value text shows the stored value.
                    AddTimelineSlider(section, eventId, "Volume", audio.GainDb, -24.0, 12.0, "0.# dB",
                        value => _eventOperationsService?.SetSelectedAudioGainDb(value) == true);
                    section.Items.Add(CreateTimelineMenuItem("▶ Play sound", OnTimelineMenuPlaySelectedSoundClick, eventId));
                    section.Items.Add(CreateTimelineMenuItem("■ Stop sound", OnTimelineMenuStopSoundClick, eventId));
                    break;
                case SceneDirectorTransitionEvent transition:
                    AddTimelineSlider(section, eventId, "Strength", transition.Intensity, 0.0, 1.0, "0%",
                        value => _eventOperationsService?.SetSelectedEventIntensity(value) == true);
                    AddTimelineSlider(section, eventId, "Duration", Math.Max(transition.DurationSeconds, 0.10), 0.10, 3.0, "0.00s",
                        value => _eventOperationsService?.SetSelectedEventDurationSeconds(value) == true);
                    break;
                case SceneDirectorLocalEffectEvent local:
                    // Atmosphere and ambient effects relabel the second and third sliders and
                    // write the third one to Softness instead of Spread.
                    var atmosphere = SceneDirectorAmbientLayerRules.IsAtmosphereLane(local) || SceneDirectorAmbientLayerRules.IsAmbientEvent(local);
                    AddTimelineSlider(section, eventId, "Strength", ReadLocalParam(local, "Intensity", 0.65), 0.0, 1.0, "0%",
                        value => _eventOperationsService?.SetSelectedLocalEffectParam("Intensity", value, 0.0, 1.0) == true);
                    // Reads try the lowercase key, then the capitalised one, then a fallback; the
                    // write uses the lowercase radius key.
                    AddTimelineSlider(section, eventId, atmosphere ? "Coverage" : "Size", ReadLocalParam(local, "radius", ReadLocalParam(local, "Radius", 0.18)), 0.03, 1.0, "0%",
                        value => _eventOperationsService?.SetSelectedLocalEffectParam("radius", value, 0.03, 1.0) == true);
                    AddTimelineSlider(section, eventId, atmosphere ? "Softness" : "Reach",
                        atmosphere
                            ? ReadLocalParam(local, "Softness", ReadLocalParam(local, "ambientSoftness", 0.50))
                            : ReadLocalParam(local, "Spread", ReadLocalParam(local, "Reach", 0.35)),
                        0.0, 1.0, "0%",
                        value => _eventOperationsService?.SetSelectedLocalEffectParam(atmosphere ? "Softness" : "Spread", value, 0.0, 1.0) == true);
                    break;
            }

            section.Items.Add(new Separator());
            section.Items.Add(CreateTimelineMenuItem("Reset controls", OnTimelineMenuResetQuickControlsClick, eventId));
            menu.Items.Add(section);
        }

        /// <summary>
        /// Builds one menu row that stays open on click: label, slider, live value text and a reset
        /// button. The ValueChanged handler is attached after the initial value is set, so opening
        /// the menu applies nothing.
        /// </summary>
        private void AddTimelineSlider(
            MenuItem parent,
            Guid eventId,
            string label,
            double value,
            double min,
            double max,
            string format,
            Func<double, bool> apply)
        {
            var valueText = new TextBlock
            {
                Width = 58.0,
                Foreground = GetBrush("#DDF8FF"),
                FontSize = 11.0,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Text = FormatQuickValue(value, format)
            };

            var slider = new Slider
            {
                Width = 160.0,
                Minimum = min,
                Maximum = max,
                Value = Math.Clamp(value, min, max),
                Margin = new Thickness(10.0, 0.0, 8.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Each change reselects the event before applying, because the setter works on the
            // selection. A successful change flags a preview-only update and sends a throttled
            // notify, without a full redraw.
            slider.ValueChanged += (_, args) =>
            {
                SelectEventOnTimeline(eventId, _sessionController?.FindVisibleEvent(eventId) ?? GetTimeline()?.FindEvent(eventId));
                valueText.Text = FormatQuickValue(args.NewValue, format);
                if (apply(args.NewValue))
                {
                    MarkPreviewOnlyChanged();
                    NotifyScrubStateChanged(allowThrottle: true);
                }
            };

            var resetButton = new Button
            {
                Content = "↺",
                Width = 24.0,
                Height = 22.0,
                Padding = new Thickness(0.0),
                ToolTip = "Reset " + label.ToLowerInvariant(),
                Background = MediaBrushes.Transparent,
                Foreground = GetBrush("#FFCB63"),
                BorderBrush = GetBrush("#5A3B16")
            };
            // The reset button resets every quick control of the event, not just this slider, and
            // redraws through FinishTimelineMenuAction.
            resetButton.Click += (_, _) =>
            {
                SelectEventOnTimeline(eventId, _sessionController?.FindVisibleEvent(eventId) ?? GetTimeline()?.FindEvent(eventId));
                if (_eventOperationsService?.ResetSelectedQuickControls() == true)
                    FinishTimelineMenuAction("Controls reset.");
            };

            var row = new DockPanel
            {
                LastChildFill = false,
                MinWidth = 300.0
            };
            row.Children.Add(new TextBlock
            {
                Text = label,
                Width = 72.0,
                Foreground = GetBrush("#A9D7EA"),
                FontSize = 11.0,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(slider);
            row.Children.Add(valueText);
            row.Children.Add(resetButton);

            var item = new MenuItem
            {
                Header = row,
                StaysOpenOnClick = true
            };
            parent.Items.Add(item);
        }

        /// <summary>
        /// Plays the tagged event when it is audio; any other event is only selected.
        /// </summary>
        private async void OnTimelineMenuPlaySelectedSoundClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetTimelineMenuEvent(sender, out var eventId, out var sceneEvent))
                return;

            SelectEventOnTimeline(eventId, sceneEvent);
            if (sceneEvent is SceneDirectorAudioEvent audioEvent)
                await _audioPreviewEngine.PlayClipAsync(
                    audioEvent,
                    withLoopContext: false).ConfigureAwait(false);
        }

        private void OnTimelineMenuStopSoundClick(object sender, RoutedEventArgs e)
        {
            StopTimelineAudioPreview();
        }

        private void OnTimelineMenuResetQuickControlsClick(object sender, RoutedEventArgs e)
            => RunTimelineEventAction(sender, x => x.ResetSelectedQuickControls(), "Controls reset.");

        /// <summary>
        /// Returns the parameter only when it is present and finite; otherwise returns the
        /// fallback.
        /// </summary>
        private static double ReadLocalParam(SceneDirectorLocalEffectEvent local, string key, double fallback)
        {
            return local.NumericParams.TryGetValue(key, out var value) &&
                   !double.IsNaN(value) &&
                   !double.IsInfinity(value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Only the exact strings "0%" and "0.00s" are recognised, and any other format is shown as
        /// decibels. For example, 0.42 with "0%" shows "42%".
        /// </summary>
        private static string FormatQuickValue(double value, string format)
        {
            return string.Equals(format, "0%", StringComparison.Ordinal)
                ? $"{value * 100.0:0}%"
                : string.Equals(format, "0.00s", StringComparison.Ordinal)
                    ? $"{value:0.00}s"
                    : $"{value:0.#} dB";
        }

        /// <summary>
        /// At least 165 px. Before the canvas exists it assumes a 190 px canvas, which gives 166.
        /// </summary>
        private double RailHeight => Math.Max(165.0, (RailCanvas?.ActualHeight ?? 190.0) - RailTop - 6.0);

        /// <summary>
        /// The rail is never narrower than 40 px, so very narrow canvases still map time onto a
        /// usable width.
        /// </summary>
        private double GetRailWidth(double canvasWidth)
        {
            return Math.Max(40.0, canvasWidth - RailLeftPadding - RailRightPadding);
        }

        /// <summary>
        /// Maps seconds to x within the padded rail, clamped to its ends, with the duration floored
        /// at 0.01 s. For example, 5 s of a 20 s timeline on a 600 px canvas gives 18 + 0.25 × 564
        /// = 159 px.
        /// </summary>
        private double TimeToX(double seconds, double canvasWidth)
        {
            if (_sessionController == null) return RailLeftPadding;
            var duration = Math.Max(0.01, _sessionController.SessionState.TotalDurationSeconds);
            var clamped = Math.Max(0.0, Math.Min(1.0, seconds / duration));
            return RailLeftPadding + (clamped * GetRailWidth(canvasWidth));
        }

        /// <summary>
        /// Inverse of TimeToX, clamped to 0..total duration. For example, x 159 on the same 600 px
        /// canvas gives (141 / 564) × 20 = 5 s. Returns 0 before Attach.
        /// </summary>
        private double XToTime(double x, double canvasWidth)
        {
            if (_sessionController == null) return 0.0;
            var width = GetRailWidth(canvasWidth);
            if (width <= 0) return 0.0;

            var clampedX = (x - RailLeftPadding) / width;
            clampedX = Math.Max(0.0, Math.Min(1.0, clampedX));
            return clampedX * Math.Max(0.0, _sessionController.SessionState.TotalDurationSeconds);
        }

        /// <summary>
        /// Picks a step that gives about 12 ticks or fewer: a step of 1 up to 12 s, then 2, 5 or 10
        /// s, then the next multiple of 10. For example, 30 s gives a raw step of 2.5 and a step of
        /// 5, and 200 s gives 16.7 and 20.
        /// </summary>
        private static double GetTickStep(double durationSeconds)
        {
            if (durationSeconds <= MaxTickCount)
                return 1.0;

            var rawStep = durationSeconds / MaxTickCount;
            if (rawStep <= 2.0) return 2.0;
            if (rawStep <= 5.0) return 5.0;
            if (rawStep <= 10.0) return 10.0;
            return Math.Ceiling(rawStep / 10.0) * 10.0;
        }

        /// <summary>
        /// Plain tooltip text with label, range, an optional hook or bypass suffix and the drag
        /// instructions.
        /// </summary>
        private static string BuildSpanToolTip(SceneDirectorEventBase sceneEvent, bool isHookSuggestion, bool isDisabled)
        {
            var hookSuffix = isHookSuggestion
                ? " · Hook suggestion"
                : string.Empty;
            var bypassSuffix = isDisabled
                ? " · bypassed"
                : string.Empty;

            return
                $"{BuildSpanLabel(sceneEvent)}  " +
                $"{sceneEvent.StartTimeSeconds:0.00}-{sceneEvent.EndTimeSeconds:0.00}s" +
                $"{hookSuffix}" +
                $"{bypassSuffix}" +
                " · drag body to move, drag edges to resize";
        }

        /// <summary>
        /// Cuts labels longer than 24 characters to 23 plus an ellipsis, then appends "off" for
        /// disabled events or "tr" for transitions; the disabled mark takes precedence.
        /// </summary>
        private static string BuildInlineSpanLabel(SceneDirectorEventBase sceneEvent, bool isDisabled, bool isTransition)
        {
            var label = BuildSpanLabel(sceneEvent);
            if (label.Length > MaxSpanLabelLength)
                label = label.Substring(0, MaxSpanLabelLength - 1) + "…";

            if (isDisabled)
                return label + " · off";

            return isTransition
                ? label + " · tr"
                : label;
        }

        /// <summary>
        /// Uses the trimmed label, or the first 8 characters of the event id when the label is
        /// blank.
        /// </summary>
        private static string BuildSpanLabel(SceneDirectorEventBase sceneEvent)
        {
            if (!string.IsNullOrWhiteSpace(sceneEvent.Label))
                return sceneEvent.Label.Trim();

            return sceneEvent.EventId.ToString("D")[..8];
        }

        /// <summary>
        /// Returns the cached frozen brush for a color string, creating and caching it on the first
        /// request.
        /// </summary>
        private static MediaBrush GetBrush(string hex)
        {
            if (BrushCache.TryGetValue(hex, out var cached))
                return cached;

            var brush = CreateFrozenBrush(hex);
            BrushCache[hex] = brush;
            return brush;
        }

        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared by many elements and
        /// controls; a brush that can't be frozen is returned as it is.
        /// </summary>
        private static MediaBrush CreateFrozenBrush(string hex)
        {
            var brush = (MediaBrush)new BrushConverter().ConvertFrom(hex);
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Active buttons get the fixed highlight brushes. Inactive ones clear those local values,
        /// so the button's style values apply again.
        /// </summary>
        private static void ApplyActionButtonState(Button button, bool isActive)
        {
            if (isActive)
            {
                button.Background = ActiveButtonBackground;
                button.BorderBrush = ActiveButtonBorder;
                button.Foreground = ActiveButtonForeground;
                return;
            }

            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.BorderBrushProperty);
            button.ClearValue(Control.ForegroundProperty);
        }

        /// <summary>
        /// Replaces the beat-zone overlay, treating null as none, and redraws at once.
        /// </summary>
        public void ApplyScriptBeatZones(IReadOnlyList<SceneDirectorScriptBeatZone> zones)
        {
            _scriptBeatZones = zones ?? Array.Empty<SceneDirectorScriptBeatZone>();
            RefreshScrub();
        }

        /// <summary>
        /// Draws at most the first 8 beat zones as colored bands near the top, with a stronger
        /// border on critical zones. A zone gets its role label when its band is at least 44 px
        /// wide.
        /// </summary>
        private void DrawScriptBeatZones(double width)
        {
            if (_scriptBeatZones.Count == 0)
                return;

            foreach (var zone in _scriptBeatZones.Take(8).ToList())
            {
                var x1 = TimeToX(zone.StartSeconds, width);
                var x2 = TimeToX(zone.EndSeconds, width);
                var zoneWidth = Math.Max(8.0, x2 - x1);
                var brush = GetBeatBrush(zone.Role);

                var beatZone = new Border
                {
                    Width = zoneWidth,
                    Height = 14.0,
                    Background = brush,
                    BorderBrush = GetBrush(zone.IsCritical ? "#FFCB63" : "#466389"),
                    BorderThickness = new Thickness(zone.IsCritical ? 1.1 : 0.8),
                    CornerRadius = new CornerRadius(6.0),
                    Opacity = 0.78,
                    IsHitTestVisible = false,
                    ToolTip = zone.RoleLabel + ": " + zone.ShortText
                };
                Canvas.SetLeft(beatZone, x1);
                Canvas.SetTop(beatZone, SpanTop - 7.0);
                RailCanvas.Children.Add(beatZone);

                if (zoneWidth >= 44.0)
                {
                    var beatLabel = new TextBlock
                    {
                        Text = zone.RoleLabel,
                        Foreground = GetBrush("#F4F6FF"),
                        FontSize = 9.5,
                        FontWeight = FontWeights.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Width = Math.Max(0.0, zoneWidth - 8.0),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(beatLabel, x1 + 4.0);
                    Canvas.SetTop(beatLabel, LaneLabelLeft);
                    RailCanvas.Children.Add(beatLabel);
                }
            }
        }

        /// <summary>
        /// Fill per beat role; roles not listed share one fallback fill.
        /// </summary>
        private static MediaBrush GetBeatBrush(SceneDirectorScriptBeatRole role)
        {
            return role switch
            {
                SceneDirectorScriptBeatRole.Hook => GetBrush("#445AF0CC"),
                SceneDirectorScriptBeatRole.Reveal => GetBrush("#55FFCB63"),
                SceneDirectorScriptBeatRole.Payoff => GetBrush("#557A5CFF"),
                SceneDirectorScriptBeatRole.Escalation => GetBrush("#4447DEFF"),
                SceneDirectorScriptBeatRole.Cta => GetBrush("#4456F2A6"),
                _ => GetBrush("#302B5B71")
            };
        }

        /// <summary>
        /// Replaces the transition boundary overlay, treating null as none, and redraws at once.
        /// </summary>
        public void ApplyTransitionBrainSlots(IReadOnlyList<SceneDirectorTransitionBrainSlot> slots)
        {
            _transitionBrainSlots = slots ?? Array.Empty<SceneDirectorTransitionBrainSlot>();
            RefreshScrub();
        }

        /// <summary>
        /// Draws at most the first 8 boundaries as vertical lines. The color depends on whether a
        /// transition already exists there and, if not, on whether the boundary is the closest one,
        /// which is also drawn 3 px wide. Only the closest boundary and boundaries that already
        /// have a transition get a text tag under the rail.
        /// </summary>
        private void DrawTransitionBoundarySlots(double width)
        {
            if (_transitionBrainSlots.Count == 0)
                return;

            foreach (var slot in _transitionBrainSlots.Take(8))
            {
                var x = TimeToX(slot.BoundaryTimeSeconds, width);
                var brush = slot.HasTransition
                    ? GetBrush("#4EF6A5")
                    : GetBrush(slot.IsClosest ? "#FFCB63" : "#47DEFF");
                var boundaryLine = new Rectangle
                {
                    Width = slot.IsClosest ? 3.0 : 2.0,
                    Height = RailHeight - SpanHeight,
                    Fill = brush,
                    Opacity = slot.HasTransition ? 0.92 : 0.76,
                    IsHitTestVisible = false,
                    ToolTip = slot.BoundaryLabel + " · " + slot.RecommendationLabel
                };
                Canvas.SetLeft(boundaryLine, x - 1.0);
                Canvas.SetTop(boundaryLine, SpanTop - 6.0);
                RailCanvas.Children.Add(boundaryLine);

                if (slot.IsClosest || slot.HasTransition)
                    DrawTransitionBoundaryTag(slot, x, brush);
            }
        }

        /// <summary>
        /// The tag reads "✓ transition" when the boundary already has a transition and shows the
        /// recommendation otherwise. It is kept at least 18 px from the left edge.
        /// </summary>
        private void DrawTransitionBoundaryTag(
            SceneDirectorTransitionBrainSlot slot,
            double x,
            MediaBrush brush)
        {
            var tag = new TextBlock
            {
                Text = slot.HasTransition
                    ? "✓ transition"
                    : slot.RecommendationLabel,
                Foreground = brush,
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(tag, Math.Max(18.0, x - 28.0));
            Canvas.SetTop(tag, RailTop + RailHeight + 4.0);
            RailCanvas.Children.Add(tag);
        }

        /// <summary>
        /// Throttle gate that returns true and stamps the current time when at least minIntervalMs
        /// has passed since the last stamp. For example, with 24 ms, calls at 0, 10 and 30 ms
        /// return true, false and true.
        /// </summary>
        private static bool ShouldRaiseScrubStateChanged(ref long lastTicks, int minIntervalMs)
        {
            var now = DateTime.UtcNow.Ticks;
            var interval = TimeSpan.FromMilliseconds(minIntervalMs).Ticks;
            if (now - lastTicks < interval)
                return false;

            lastTicks = now;
            return true;
        }

        /// <summary>
        /// Same gate as above, used by the redraw and telemetry throttles, each with its own
        /// timestamp.
        /// </summary>
        private static bool ShouldRunNow(ref long lastTicks, int minIntervalMs)
        {
            var now = DateTime.UtcNow.Ticks;
            var interval = TimeSpan.FromMilliseconds(minIntervalMs).Ticks;
            if (now - lastTicks < interval)
                return false;

            lastTicks = now;
            return true;
        }

        private SceneDirectorTimeline GetTimeline() => _sessionController?.ActiveTimeline;

        private SceneDirectorSelectionState GetSelectionState() => _sessionController?.SessionState.Selection;

        private bool HasSelectedEvent() => TryGetSelectedEvent(out _);

        /// <summary>
        /// Resolves the selection against the whole active timeline rather than the visible events,
        /// so an event missing from the visible list can still count as selected.
        /// </summary>
        private bool TryGetSelectedEvent(out SceneDirectorEventBase sceneEvent)
        {
            sceneEvent = null;
            var selection = GetSelectionState();
            if (selection == null || !selection.SelectedEventId.HasValue)
                return false;

            sceneEvent = GetTimeline()?.FindEvent(selection.SelectedEventId.Value);
            return sceneEvent != null;
        }

        /// <summary>
        /// Total duration, never negative, and 0 before Attach.
        /// </summary>
        private double GetTotalDurationSeconds()
            => Math.Max(0.0, _sessionController?.SessionState.TotalDurationSeconds ?? 0.0);

        /// <summary>
        /// These flags are set only here and are cleared only by the Consume methods.
        /// </summary>
        private void MarkPreviewOnlyChanged() => _previewOnlyChangePending = true;

        private void MarkPlayheadOnlyChanged() => _playheadOnlyChangePending = true;

        private void RaiseScrubStateChanged() => ScrubStateChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Debug telemetry limited to one line per 1.2 s; lines inside that window are dropped.
        /// </summary>
        private void WriteHoverTelemetry(string messageTemplate, params object[] values)
        {
            if (!ShouldRunNow(ref _lastHoverTelemetryTicks, HoverTelemetryThrottleMs))
                return;

            Log.Debug(messageTemplate, values);
        }

        /// <summary>
        /// Row data for the legend's ItemsSource, with the count already formatted as text.
        /// </summary>
        private sealed record TimelineLegendItem(
            string Label,
            string CountText,
            MediaBrush Background,
            MediaBrush Border,
            MediaBrush Dot);

        /// <summary>
        /// Menu item tags that pair an event id with a chosen value: a direction or transition
        /// effect id, or a style or variant id.
        /// </summary>
        private sealed record TransitionMenuTag(Guid EventId, string Value);
        private sealed record TimelineLookMenuTag(Guid EventId, string Value);
    }
}
