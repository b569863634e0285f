/*
 * Manages Scene Director sessions built on a raw video source. The active timeline gets a primary
 * video event that spans the source file. When the story keeps the original audio, it also gets a
 * matching audio event, whose waveform proxy is built in the background and attached later on the
 * UI thread. Both ensure methods resolve the raw path, set a duration of at least 0.05 s, reuse
 * events found by their metadata flag, add the event to the timeline and rebuild the session
 * controller's derived state. The duration used to open the window comes from a chain of
 * fallbacks, and the remaining handlers drive preview loading, suggestion and overlay visibility,
 * and a delayed toast hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Audio;
using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorWindow
    {
        /// <summary>
        /// The caller passes the toast version that was current when the toast was shown. If
        /// _previewQualityModeToastVersion has changed by the end of the 2200 ms wait, a later
        /// toast owns the host and this call leaves it visible.
        /// </summary>
        private async System.Threading.Tasks.Task HidePreviewQualityModeToastAfterDelayAsync(int version)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the Visibility change
                // below runs on the thread that started the wait.
                await System.Threading.Tasks.Task.Delay(2200).ConfigureAwait(true);
                if (version != _previewQualityModeToastVersion)
                {
                    return;
                }

                if (PreviewQualityModeToastHost != null)
                {
                    PreviewQualityModeToastHost.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[SD_PREVIEW_QUALITY_TOAST_HIDE_FAIL] CardId={CardId}", _cardId);
            }
        }

        /// <summary>
        /// Returns the raw-source video event, either reused or newly created. It returns null when
        /// there is no active timeline, the session is not a raw video session, the file is
        /// missing, or any step throws. If several matching segments already exist, for example
        /// after cuts, each one is refreshed, no event is added and the first one is returned.
        /// </summary>
        private SceneDirectorVideoEvent EnsureRawVideoSourceTimelineVideoTrack(double totalDurationSeconds)
        {
            try
            {
                var timeline = _sessionController.ActiveTimeline;
                if (timeline == null || !IsRawVideoSourceSceneDirectorSession())
                {
                    return null;
                }

                var rawPath = _story.GetRawVideoSourcePath(requireFile: true);
                if (string.IsNullOrWhiteSpace(rawPath) || !System.IO.File.Exists(rawPath))
                {
                    return null;
                }
                // The path is expanded to an absolute path so it is stored that way and so
                // SamePath comparisons against stored events line up.
                rawPath = System.IO.Path.GetFullPath(rawPath);

                // A caller value above 0.05 is kept; otherwise the raw media unit duration is
                // used, with 0.05 as the floor. For example, 12.5 stays 12.5, and 0 with no usable
                // media unit becomes 0.05.
                totalDurationSeconds = Math.Max(0.05, totalDurationSeconds > 0.05 ? totalDurationSeconds : SafeRawVideoMediaUnitDuration());

                // Matching needs both the raw-source flag and the same file. Raw events that point
                // at a different file are left alone, and a new primary event is created beside
                // them.
                var existingTracks = timeline.Events
                    .OfType<SceneDirectorVideoEvent>()
                    .Where(IsRawVideoSourceVideoTrack)
                    .Where(x => SamePath(x.SourcePath, rawPath))
                    .ToList();

                if (existingTracks.Count > 0)
                {
                    foreach (var video in existingTracks)
                    {
                        // Each reused segment gets the current source duration and the flags
                        // again, so IsRawVideoSourceVideoTrack and
                        // SafeRawVideoTimelineSegmentDuration keep recognising it.
                        video.SourcePath = rawPath;
                        video.SourceDurationSeconds = totalDurationSeconds;
                        video.ProjectionStringMetadata["RawVideoSource"] = "true";
                        video.ProjectionStringMetadata["RenderPolicy"] = "VideoTimelineSegment";
                        video.ProjectionNumericMetadata["RawVideoSource"] = 1.0;
                        video.NormalizeVideo();
                    }
                    Log.Information("[SD_RAW_VIDEO_TIMELINE_TRACK_REUSED] CardId={CardId} Segments={Segments} Source={Source}", _cardId, existingTracks.Count, rawPath);
                    return existingTracks.FirstOrDefault();
                }

                // The new event covers the whole source, 0 to duration, both on the timeline and
                // inside the source. It is user-locked, and its track index -20 and stack order
                // -200 are lower than the original-audio event's -10 and -100.
                var primaryVideo = new SceneDirectorVideoEvent
                {
                    EventId = Guid.NewGuid(),
                    Source = SceneDirectorEventSource.Authored,
                    OwnershipState = SceneDirectorOwnershipState.UserCustomized,
                    LockState = SceneDirectorEventLockState.UserLocked,
                    IsEnabled = true,
                    StartTimeSeconds = 0.0,
                    EndTimeSeconds = totalDurationSeconds,
                    SourcePath = rawPath,
                    SourceInSeconds = 0.0,
                    SourceOutSeconds = totalDurationSeconds,
                    SourceDurationSeconds = totalDurationSeconds,
                    MediaUnitId = _sessionController.SessionState.ActiveMediaUnitId,
                    Label = "Original video",
                    TrackIndex = -20,
                    StackOrder = -200,
                    IsPrimaryRawVideoSource = true
                };
                primaryVideo.ProjectionStringMetadata["RawVideoSource"] = "true";
                primaryVideo.ProjectionStringMetadata["Origin"] = "RawVideoSource";
                primaryVideo.ProjectionStringMetadata["RenderPolicy"] = "VideoTimelineSegment";
                primaryVideo.ProjectionNumericMetadata["RawVideoSource"] = 1.0;
                primaryVideo.NormalizeVideo();

                // Derived session state is rebuilt right after the add, so views built from it
                // include the new event.
                timeline.AddOrReplaceEvent(primaryVideo, _sessionController.SessionState.PlayheadSeconds, _sessionController.SessionState.ActiveMediaUnitId);
                _sessionController.RebuildDerivedState();
                Log.Information("[SD_RAW_VIDEO_TIMELINE_TRACK_CREATED] CardId={CardId} EventId={EventId} Source={Source} Duration={Duration:F3}s TimelineVisible=true Cuttable=true", _cardId, primaryVideo.EventId, rawPath, primaryVideo.DurationSeconds);
                return primaryVideo;
            }
            catch (Exception ex)
            {
                // Failure is logged and null is returned; callers must treat null as "no raw video
                // track".
                Log.Warning(ex, "[SD_RAW_VIDEO_TIMELINE_TRACK_CREATE_FAIL] CardId={CardId} NonBlocking=True", _cardId);
                return null;
            }
        }

        /// <summary>
        /// A video counts as raw source if it is flagged primary or its "RawVideoSource" string
        /// metadata equals "true", ignoring case. The numeric flag is not consulted.
        /// </summary>
        private static bool IsRawVideoSourceVideoTrack(SceneDirectorVideoEvent video)
        {
            if (video == null)
            {
                return false;
            }

            if (video.IsPrimaryRawVideoSource)
            {
                return true;
            }

            return video.ProjectionStringMetadata.TryGetValue("RawVideoSource", out var rawFlag)
                && string.Equals(rawFlag, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the original-audio event, or null when there is no raw session or file, original
        /// audio is turned off, or a step throws. Unlike the video method, it also resets an event
        /// it reuses to cover the full duration.
        /// </summary>
        private SceneDirectorAudioEvent EnsureRawVideoOriginalAudioTimelineTrack(double totalDurationSeconds)
        {
            try
            {
                var timeline = _sessionController.ActiveTimeline;
                if (timeline == null || !IsRawVideoSourceSceneDirectorSession())
                {
                    return null;
                }

                var rawPath = _story.GetRawVideoSourcePath(requireFile: true);
                if (string.IsNullOrWhiteSpace(rawPath) || !System.IO.File.Exists(rawPath))
                {
                    return null;
                }
                rawPath = System.IO.Path.GetFullPath(rawPath);
                totalDurationSeconds = Math.Max(0.05, totalDurationSeconds > 0.05 ? totalDurationSeconds : SafeRawVideoMediaUnitDuration());

                // All flagged original-audio tracks are collected, whatever their path, so turning
                // the option off removes tracks that point at other files as well.
                var existingTracks = timeline.Events
                    .OfType<SceneDirectorAudioEvent>()
                    .Where(IsRawVideoOriginalAudioTrack)
                    .ToList();

                // With original audio turned off, every flagged track is removed. The timeline is
                // marked dirty and rebuilt only when at least one was removed.
                if (!_story.RawVideoUseOriginalAudio)
                {
                    foreach (var existing in existingTracks)
                    {
                        timeline.Events.Remove(existing);
                    }
                    if (existingTracks.Count > 0)
                    {
                        timeline.MarkDirty(_sessionController.SessionState.PlayheadSeconds, _sessionController.SessionState.ActiveMediaUnitId);
                        _sessionController.RebuildDerivedState();
                    }
                    Log.Information("[SD_RAW_VIDEO_ORIGINAL_AUDIO_TRACK_DISABLED] CardId={CardId} Removed={Removed} KeepOriginalAudio=false", _cardId, existingTracks.Count);
                    return null;
                }

                // The proxy path comes from the raw path and the card id in "D" format. It is
                // attached only if that file already exists; otherwise the track keeps its
                // previous ProxyWavePath until EnsureRawVideoOriginalAudioProxyAsync builds it.
                var proxyPath = SceneDirectorRawVideoAudioProxyService.BuildProxyPath(rawPath, _cardId.ToString("D"));
                // Reuses the first flagged track with the same source path, or else creates one
                // with neutral gain and no fades or loop. Flagged tracks for other paths stay on
                // the timeline unchanged.
                var audioTrack = existingTracks.FirstOrDefault(x => SamePath(x.SourcePath, rawPath)) ?? new SceneDirectorAudioEvent
                {
                    EventId = Guid.NewGuid(),
                    Source = SceneDirectorEventSource.Authored,
                    OwnershipState = SceneDirectorOwnershipState.UserCustomized,
                    LockState = SceneDirectorEventLockState.None,
                    Label = "Original video sound",
                    Role = "Original Video",
                    TrackIndex = -10,
                    StackOrder = -100,
                    GainDb = 0.0,
                    FadeInSeconds = 0.0,
                    FadeOutSeconds = 0.0,
                    LoopEnabled = false,
                    Mute = false
                };

                // Every field is set again on each call, so edits to this track's range, gain,
                // fades, mute or label are overwritten whenever this method runs.
                audioTrack.IsEnabled = true;
                audioTrack.SourcePath = rawPath;
                audioTrack.ProxyWavePath = System.IO.File.Exists(proxyPath) ? proxyPath : audioTrack.ProxyWavePath;
                audioTrack.StartTimeSeconds = 0.0;
                audioTrack.EndTimeSeconds = totalDurationSeconds;
                audioTrack.SourceInSeconds = 0.0;
                audioTrack.SourceOutSeconds = totalDurationSeconds;
                audioTrack.SourceDurationSeconds = totalDurationSeconds;
                audioTrack.MediaUnitId = _sessionController.SessionState.ActiveMediaUnitId;
                audioTrack.Label = "Original video sound";
                audioTrack.Role = "Original Video";
                audioTrack.Mute = false;
                audioTrack.GainDb = 0.0;
                audioTrack.FadeInSeconds = 0.0;
                audioTrack.FadeOutSeconds = 0.0;
                audioTrack.ProjectionStringMetadata[RawVideoOriginalAudioFlag] = "true";
                audioTrack.ProjectionStringMetadata["Origin"] = "RawVideoSource";
                audioTrack.ProjectionStringMetadata["RenderPolicy"] = "MonitorOnlyFinalUsesOriginalVideoAudio";
                audioTrack.ProjectionNumericMetadata[RawVideoOriginalAudioFlag] = 1.0;
                audioTrack.NormalizeAudio();

                // AddOrReplaceEvent covers both the reused event and the newly built one.
                timeline.AddOrReplaceEvent(audioTrack, _sessionController.SessionState.PlayheadSeconds, _sessionController.SessionState.ActiveMediaUnitId);
                _sessionController.RebuildDerivedState();
                // ProxyReady is true only when a proxy file exists on disk. PlaybackReady is true
                // when either the proxy or the source file exists.
                Log.Information("[SD_RAW_VIDEO_ORIGINAL_AUDIO_TRACK_CREATED] CardId={CardId} EventId={EventId} Source={Source} ProxyReady={ProxyReady} Duration={Duration:F3}s TimelineVisible=true PlaybackReady={PlaybackReady}", _cardId, audioTrack.EventId, rawPath, !string.IsNullOrWhiteSpace(audioTrack.ProxyWavePath) && System.IO.File.Exists(audioTrack.ProxyWavePath), audioTrack.DurationSeconds, System.IO.File.Exists(audioTrack.ProxyWavePath ?? string.Empty) || System.IO.File.Exists(audioTrack.SourcePath));
                return audioTrack;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SD_RAW_VIDEO_ORIGINAL_AUDIO_TRACK_CREATE_FAIL] CardId={CardId} NonBlocking=True", _cardId);
                return null;
            }
        }

        /// <summary>
        /// Starts proxy creation on a thread-pool task and returns at once, without waiting. The
        /// task is discarded, so a failure shows up only in the log.
        /// </summary>
        private void EnsureRawVideoOriginalAudioProxyAsync(SceneDirectorAudioEvent audioTrack)
        {
            if (audioTrack == null || string.IsNullOrWhiteSpace(audioTrack.SourcePath))
            {
                return;
            }

            // The id, path and card id are copied before the task starts, so the background work
            // does not read the event or window fields.
            var eventId = audioTrack.EventId;
            var sourcePath = audioTrack.SourcePath;
            var cardId = _cardId.ToString("D");
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var proxyPath = await SceneDirectorRawVideoAudioProxyService.GetOrCreateProxyAsync(sourcePath, cardId, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(proxyPath) || !System.IO.File.Exists(proxyPath))
                    {
                        return;
                    }

                    // Work moves back to the dispatcher thread. The event is looked up again by
                    // id, because while the proxy was being built it may have been removed, lost
                    // its flag or been pointed at another file. In those cases the proxy is not
                    // attached.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var current = _sessionController.ActiveTimeline?.FindEvent(eventId) as SceneDirectorAudioEvent;
                        if (current == null || !IsRawVideoOriginalAudioTrack(current) || !SamePath(current.SourcePath, sourcePath))
                        {
                            return;
                        }

                        current.ProxyWavePath = proxyPath;
                        current.NormalizeAudio();
                        // After attaching, the event is touched, the timeline marked dirty and
                        // rebuilt, and the scrub rail and event list refreshed, so the waveform
                        // appears without further input.
                        current.Touch();
                        _sessionController.ActiveTimeline?.MarkDirty(_sessionController.SessionState.PlayheadSeconds, _sessionController.SessionState.ActiveMediaUnitId);
                        _sessionController.RebuildDerivedState();
                        ScrubRailControl?.RefreshScrub();
                        EventListControl?.RefreshList();
                        Log.Information("[SD_RAW_VIDEO_ORIGINAL_AUDIO_PLAYBACK_ON] CardId={CardId} EventId={EventId} Proxy={Proxy}", _cardId, eventId, proxyPath);
                    });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[SD_RAW_VIDEO_ORIGINAL_AUDIO_PROXY_ATTACH_FAIL] CardId={CardId} EventId={EventId} NonBlocking=True", _cardId, eventId);
                }
            });
        }

        /// <summary>
        /// Only the string metadata flag is checked; the numeric flag is ignored here.
        /// </summary>
        private static bool IsRawVideoOriginalAudioTrack(SceneDirectorAudioEvent audio)
        {
            return audio != null
                    && audio.ProjectionStringMetadata.TryGetValue(RawVideoOriginalAudioFlag, out var marker)
                    && string.Equals(marker, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false if either side is null or whitespace, even when both are empty. Comparison
        /// is case-insensitive, so "C:\A\b.mp4" and "c:\a\B.MP4" match.
        /// </summary>
        private static bool SamePath(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                // Relative paths are resolved against the current directory. If either call
                // throws, both values fall back to trimmed strings, and left may already have been
                // expanded by then.
                left = System.IO.Path.GetFullPath(left);
                right = System.IO.Path.GetFullPath(right);
            }
            catch
            {
                left = left.Trim();
                right = right.Trim();
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both the story's enable flag and an existing source file are required; any exception
        /// counts as false.
        /// </summary>
        private bool IsRawVideoSourceSceneDirectorSession()
        {
            try
            {
                return _story.RawVideoSourceEnabled && _story.HasRawVideoSource(requireFile: true);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns base motion off, disables base-motion final render and marks the base preview
        /// stale. The previous mode is normalized only for the log entry, and a failure is logged
        /// without stopping the caller.
        /// </summary>
        private void ApplyRawVideoSourceSceneDirectorGuards()
        {
            try
            {
                var previous = SceneDirectorBaseMotionModeHelper.Normalize(_story.SceneDirectorBaseMotionMode);
                _story.SceneDirectorBaseMotionMode = SceneDirectorBaseMotionMode.Off;
                _story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled = false;
                _story.SceneDirectorBasePreviewFresh = false;
                Log.Information("[SD_RAW_VIDEO_SOURCE_GUARD_APPLIED] CardId={CardId} PreviousMotion={PreviousMotion} Motion=Off BasePreviewFresh=False VideoSourceBaseMotionFinal=False Reason=RawVideoSource", _cardId, previous);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SD_RAW_VIDEO_SOURCE_GUARD_FAIL] CardId={CardId} NonBlocking=True", _cardId);
            }
        }

        /// <summary>
        /// Every candidate must exceed 0.05 s. In a raw session the order is raw video segments,
        /// then the story timeline, then the raw media unit; for example, no segments, a timeline
        /// of 0 and a media unit of 8 give 8. If those all fail, and in any other session,
        /// narration is tried and then the story timeline. The result is 0 with a warning when
        /// nothing qualifies.
        /// </summary>
        private double ResolveSceneDirectorOpenDurationSeconds(SceneDirectorMediaSource mediaSource)
        {
            var narrationDuration = Math.Max(0d, _narrationDurationSeconds);
            var rawVideoSource = IsRawVideoSourceSceneDirectorSession();

            if (rawVideoSource)
            {
                var timelineDuration = SafeRawVideoTimelineSegmentDuration();
                if (timelineDuration > 0.05)
                {
                    Log.Information("[SD_RAW_VIDEO_DURATION_RESOLVED] CardId={CardId} Source=SceneDirectorVideoSegments Duration={Duration:F3}s Media={Media}", _cardId, timelineDuration, mediaSource?.Path ?? "<none>");
                    return timelineDuration;
                }

                var rawDuration = SafeTimelineDurationFromStory();
                if (rawDuration > 0.05)
                {
                    Log.Information("[SD_RAW_VIDEO_DURATION_RESOLVED] CardId={CardId} Source=StoryTimeline Duration={Duration:F3}s Media={Media}", _cardId, rawDuration, mediaSource?.Path ?? "<none>");
                    return rawDuration;
                }

                var mediaUnitDuration = SafeRawVideoMediaUnitDuration();
                if (mediaUnitDuration > 0.05)
                {
                    Log.Information("[SD_RAW_VIDEO_DURATION_RESOLVED] CardId={CardId} Source=RawMediaUnit Duration={Duration:F3}s Media={Media}", _cardId, mediaUnitDuration, mediaSource?.Path ?? "<none>");
                    return mediaUnitDuration;
                }
            }

            if (narrationDuration > 0.05)
            {
                return narrationDuration;
            }

            var timeline = SafeTimelineDurationFromStory();
            if (timeline > 0.05)
            {
                Log.Information("[SCENE_DIRECTOR_DURATION_RESOLVED] CardId={CardId} Source=StoryTimelineFallback Duration={Duration:F3}s", _cardId, timeline);
                return timeline;
            }

            Log.Warning("[SCENE_DIRECTOR_DURATION_ZERO] CardId={CardId} RawVideoSource={RawVideoSource} Media={Media} Fix=Check clip metadata/probe result.", _cardId, rawVideoSource, mediaSource?.Path ?? "<none>");
            return 0d;
        }

        private double SafeTimelineDurationFromStory()
        {
            // Negative totals and exceptions both become 0.
            try { return Math.Max(0d, _story.GetTotalTimelineDurationSeconds()); }
            catch { return 0d; }
        }

        private double SafeRawVideoTimelineSegmentDuration()
        {
            try
            {
                // Takes the latest end time among enabled, non-empty raw segments, so segments 0–4
                // and 6–10 give 10, counting the gap. A null SceneDirector or Events collection
                // gives 0.
                return _story.SceneDirector?.Events?
                    .OfType<SceneDirectorVideoEvent>()
                    .Where(IsRawVideoSourceVideoTrack)
                    .Where(x => x.IsEnabled && x.EndTimeSeconds > x.StartTimeSeconds)
                    .Select(x => Math.Max(0d, x.EndTimeSeconds))
                    .DefaultIfEmpty(0d)
                    .Max() ?? 0d;
            }
            catch
            {
                return 0d;
            }
        }

        private double SafeRawVideoMediaUnitDuration()
        {
            try
            {
                // Uses the first media unit whose duration exceeds 0.05. A unit's duration is
                // SourceDurationSeconds when positive, otherwise segment end minus start.
                // FirstOrDefault yields 0 when no unit qualifies.
                return _story.GetRawVideoSourceMediaUnits(requireFile: true)
                    .Where(x => x != null)
                    .Select(x => Math.Max(0d, x.SourceDurationSeconds > 0d ? x.SourceDurationSeconds : x.SegmentEndSeconds - x.SegmentStartSeconds))
                    .FirstOrDefault(x => x > 0.05);
            }
            catch
            {
                return 0d;
            }
        }

        private void OnCreatePreviewNowClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The media source is resolved again on each click, and the stage reloads it
                // without forcing. The status text depends on whether the resolved source exists.
                _resolvedMediaSource = SceneDirectorMediaResolver.Resolve(_card, _story);
                StageControl.ReloadMediaSource(_resolvedMediaSource, forceReload: false);
                RefreshPreviewSurface();
                UpdateShellStatus(_resolvedMediaSource?.Exists() == true
                    ? "Preview surface loaded. Next step: place a target directly on the shot."
                    : "No preview surface could be loaded yet. Render or generate a story preview first.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SCENE_DIRECTOR_CREATE_PREVIEW_FAIL] CardId={CardId}", _cardId);
                UpdateShellStatus("Preview loading failed. Check logs for SCENE_DIRECTOR_CREATE_PREVIEW_FAIL.");
            }
        }

        private void OnCreateSuggestionsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // With neither a hook plan signal nor hook suggestions, the state is left
                // unchanged and only a status message is shown.
                if (!HasHookPlanSignal() && !HasHookSuggestions())
                {
                    UpdateShellStatus("No story suggestions exist yet. You can keep working manually.");
                    return;
                }

                // Visibility is set, the session touched and derived state rebuilt before the
                // count is read. A missing merge result counts as zero suggestions.
                _sessionController.SessionState.SuggestionsVisible = true;
                _sessionController.TouchSession(false);
                _sessionController.RebuildDerivedState();
                RefreshInteractiveViews();

                var count = _sessionController.SessionState.MergeResult?.HookSuggestionCount ?? 0;
                UpdateShellStatus(count > 0
                    ? $"Story suggestions are visible. {count} suggestion(s) are now available in the rail and stage. You can also keep shaping the shot manually."
                    : "No story suggestions are available yet. You can keep working manually.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SCENE_DIRECTOR_CREATE_SUGGESTIONS_FAIL] CardId={CardId}", _cardId);
                UpdateShellStatus("Story suggestions could not be refreshed. Check logs for SCENE_DIRECTOR_CREATE_SUGGESTIONS_FAIL.");
            }
        }

        private void OnWorkManuallyOnlyClick(object sender, RoutedEventArgs e)
        {
            // Hides suggestions and sets _onboardingDismissed. Unlike the other click handlers
            // here, exceptions are not caught.
            _sessionController.SessionState.SuggestionsVisible = false;
            _sessionController.TouchSession(false);
            _sessionController.RebuildDerivedState();
            _onboardingDismissed = true;
            RefreshInteractiveViews();
            UpdateShellStatus("Manual mode is active. Next step: place a target, apply a toy or transition, then save when the shot feels right.");
        }

        private void OnToggleHelperSuggestionsClick(object sender, RoutedEventArgs e)
        {
            // The toggle returns the new visibility, which selects the status message.
            var visible = _sessionController.ToggleDetectionSuggestionVisibility();
            StageControl.RefreshStage();
            UpdateShellStatus(visible
                ? "Helper targets are visible. These are optional stage hints, not committed story suggestions."
                : "Helper targets hidden. Only the active Scene Director layer remains visible.");
        }

        private void OnCycleOverlayModeClick(object sender, RoutedEventArgs e)
        {
            // Only the stage and the scrub rail are refreshed after cycling; the status reads its
            // summary back from the controller.
            _sessionController.CycleOverlayVisibilityMode();
            StageControl.RefreshStage();
            ScrubRailControl.RefreshScrub();
            UpdateShellStatus("Overlay visibility set to " + _sessionController.GetOverlayVisibilitySummary() + ".");
        }

        /// <summary>
        /// Checks in order: media on the stage, the resolved source, the base preview file on disk,
        /// then the hook preview. The hook preview counts only when LastPreviewFresh is true, while
        /// the base preview counts whenever its file exists, whatever SceneDirectorBasePreviewFresh
        /// says.
        /// </summary>
        private bool HasPreviewSurface()
        {
            if (StageControl?.HasResolvedMedia() == true)
            {
                return true;
            }

            if (_resolvedMediaSource?.Exists() == true)
            {
                return true;
            }

            var hasBasePreview = !string.IsNullOrWhiteSpace(_story.SceneDirectorBasePreviewPath) && System.IO.File.Exists(_story.SceneDirectorBasePreviewPath);
            var hasHookPreview = _story.HookEngine?.LastPreviewFresh == true && !string.IsNullOrWhiteSpace(_story.HookEngine.LastPreviewPath) && System.IO.File.Exists(_story.HookEngine.LastPreviewPath);
            return hasBasePreview || hasHookPreview;
        }
    }
}
