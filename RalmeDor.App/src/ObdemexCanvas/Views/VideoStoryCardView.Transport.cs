using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Preview transport of the video-story card: the workspace's play, pause, stop, restart, clip
    /// and mute controls, status text, clip drops and thumbnail warm-up.
    /// </summary>
    public partial class VideoStoryCardView
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private async void OnPlay(object sender, RoutedEventArgs e)
        {
            try
            {
                if (await TryPlayGeneratedPreviewFirstAsync(restart: false).ConfigureAwait(true))
                    return;
                await PlaySelectedAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_PLAY_FAIL]");
            }
        }

        /// <summary>
        /// The generated preview is played when there is one, and for a story without clips, which
        /// has nothing else to play; false leaves the clip preview to the caller.
        /// </summary>
        private async Task<bool> TryPlayGeneratedPreviewFirstAsync(bool restart)
        {
            if ((Story?.Clips?.Count ?? 0) > 0 && !TryResolveGeneratedPreviewPath(out _, out _))
                return false;
            return await TryPlayGeneratedPreviewAsync(restart).ConfigureAwait(true);
        }

        private void OnPause(object sender, RoutedEventArgs e)
        {
            try
            {
                _previewController?.Pause();
                _clipPlayer?.Pause();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_PAUSE_FAIL]");
            }
        }

        private void OnStop(object sender, RoutedEventArgs e)
        {
            StopPreviewInternal("StopButton");
        }

        private async void OnRestart(object sender, RoutedEventArgs e)
        {
            try
            {
                if (await TryPlayGeneratedPreviewFirstAsync(restart: true).ConfigureAwait(true))
                    return;
                if (_previewController == null)
                    return;

                _ = InitializeClipPlayerAsync();
                _previewController.Restart();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_RESTART_FAIL]");
            }
        }

        private void OnPrevClip(object sender, RoutedEventArgs e) => StepClip(-1);

        private void OnNextClip(object sender, RoutedEventArgs e) => StepClip(+1);

        /// <summary>
        /// Moves the selection one clip back or forward, clamped to the list; a running preview
        /// continues with the newly selected clip.
        /// </summary>
        private void StepClip(int direction)
        {
            try
            {
                var story = Story;
                if (_previewController == null || story?.Clips == null || story.Clips.Count == 0)
                    return;

                var wasPlaying = _previewController.IsPlaying;
                var index = Math.Clamp(_previewController.CurrentClipIndex + direction, 0, story.Clips.Count - 1);
                _selectedClip = story.Clips[index];
                _previewController.SelectClipIndex(index);

                if (wasPlaying)
                    _previewController.Restart();
                else
                    UpdatePreviewStatusWithClipContext("Clip selected.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_STEP_CLIP_FAIL] Direction={Direction}", direction);
            }
        }

        private void OnMuteChecked(object sender, RoutedEventArgs e) => ApplyPreviewMute(true);

        private void OnMuteUnchecked(object sender, RoutedEventArgs e) => ApplyPreviewMute(false);

        /// <summary>
        /// The mute state is stored on the story as PreviewWithAudio, which OnLoaded reads back.
        /// </summary>
        private void ApplyPreviewMute(bool muted)
        {
            try
            {
                _previewController?.SetMuted(muted);
                if (Story?.Audio is { } audio)
                    audio.PreviewWithAudio = !muted;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_MUTE_FAIL] Muted={Muted}", muted);
            }
        }

        private void OnNlrsScrubValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RefreshNlrsInspector();
        }

        /// <summary>
        /// Loads the story into the preview controller and selects the clip chosen in the card,
        /// or the first clip.
        /// </summary>
        private Task InitializeClipPlayerAsync()
        {
            var card = Card;
            var story = Story;
            if (_previewController == null || card == null || story == null)
                return Task.CompletedTask;

            _previewController.LoadCard(card.Id, story);
            var index = _selectedClip != null && story.Clips != null ? story.Clips.IndexOf(_selectedClip) : -1;
            _previewController.SelectClipIndex(Math.Max(0, index));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Plays the selected clip from its start. suppressScrollIntoView is accepted for callers
        /// that restore a position; the preview has no list to scroll.
        /// </summary>
        private async Task PlaySelectedAsync(bool suppressScrollIntoView = false)
        {
            try
            {
                var story = Story;
                if (_previewController == null || story?.Clips == null || story.Clips.Count == 0)
                {
                    UpdatePreviewStatusWithClipContext("Add a clip to preview.");
                    return;
                }

                await InitializeClipPlayerAsync().ConfigureAwait(true);
                _generatedPreviewIsPlaying = false;
                _previewController.Play();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_PLAY_FAIL]");
                UpdatePreviewStatusWithClipContext("Preview failed to start.");
            }
        }

        /// <summary>
        /// Stops the clip preview and the generated preview; the reason only goes to the log.
        /// </summary>
        private void StopPreviewInternal(string reason)
        {
            try
            {
                _previewController?.Stop();
                _clipPlayer?.Stop();
                _generatedPreviewIsPlaying = false;
                Log.Debug("[VS_UI][PREVIEW_STOP] Card={CardId} Reason={Reason}", Card?.Id, reason);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_STOP_FAIL] Reason={Reason}", reason);
            }
        }

        private void OnPreviewStatusChanged(string status)
        {
            try
            {
                if (Dispatcher.CheckAccess())
                    UpdatePreviewStatusWithClipContext(status);
                else
                    Dispatcher.BeginInvoke(new Action(() => UpdatePreviewStatusWithClipContext(status)), DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the message with the current clip position, e.g. "Ready. • Clip 2/4".
        /// </summary>
        private void UpdatePreviewStatusWithClipContext(string message)
        {
            try
            {
                if (PreviewStatusText == null)
                    return;

                var count = Story?.Clips?.Count ?? 0;
                var index = _previewController?.CurrentClipIndex ?? 0;
                PreviewStatusText.Text = count > 0
                    ? $"{message} • Clip {Math.Clamp(index, 0, count - 1) + 1}/{count}"
                    : message;
            }
            catch
            {
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = TryExtractDroppedVideoPaths(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void OnDrop(object sender, DragEventArgs e)
        {
            try
            {
                e.Handled = true;
                var paths = TryExtractDroppedVideoPaths(e);
                if (paths.Count > 0)
                    await ImportDroppedClipsAsBatchAsync(paths).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][PREVIEW_DROP_FAIL]");
            }
        }

        /// <summary>
        /// Appends existing video files as clips in the given order, skipping files the story
        /// already holds, then reloads the preview and warms their thumbnails.
        /// </summary>
        private async Task ImportDroppedClipsAsBatchAsync(IEnumerable<string> paths)
        {
            var story = Story;
            if (story == null || paths == null)
                return;

            story.Clips ??= new ObservableCollection<VideoStoryClipData>();
            var known = new HashSet<string>(story.Clips.Select(c => c.VideoPath ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            var added = 0;
            foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)))
            {
                if (!known.Add(path))
                    continue;

                story.Clips.Add(new VideoStoryClipData
                {
                    VideoPath = path,
                    DisplayName = Path.GetFileNameWithoutExtension(path),
                    OrderIndex = story.Clips.Count
                });
                added++;
            }

            if (added == 0)
                return;

            _selectedClip ??= story.Clips.FirstOrDefault();
            await InitializeClipPlayerAsync().ConfigureAwait(true);
            UpdatePreviewStatusWithClipContext($"Added {added} clip(s).");
            Log.Information("[VS_UI][CLIPS_IMPORTED] Card={CardId} Added={Added} Total={Total}", Card?.Id, added, story.Clips.Count);
            await WarmupThumbnailsAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Creates the cached thumbnails of all clips with an existing video, one after another;
        /// a failing clip is logged and skipped.
        /// </summary>
        private async Task WarmupThumbnailsAsync()
        {
            var clips = Story?.Clips?.Where(c => c != null && c.HasValidVideoPath()).ToList();
            if (clips == null || clips.Count == 0)
                return;

            foreach (var clip in clips)
            {
                try
                {
                    await _thumbnails.GetOrCreateAsync(clip.VideoPath, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[VS_UI][THUMB_WARMUP_CLIP_FAIL] Path={Path}", clip.VideoPath);
                }
            }
        }

        private void OnPreviewRepairActionRequested(string actionKey) => RunRepairAction(actionKey, "Preview");

        private void OnRecoveryRepairActionRequested(string actionKey) => RunRepairAction(actionKey, "Recovery");

        /// <summary>
        /// Carries out a repair action chosen in the preview workspace by its action key: open the
        /// story editor, a workspace tab, Scene Director, Hook Engine or settings, rebuild or play
        /// the generated preview, or request the render. Unknown keys are only logged.
        /// </summary>
        private void RunRepairAction(string actionKey, string source)
        {
            try
            {
                switch (StoryCardRepairRoutes.Resolve(actionKey))
                {
                    case StoryCardRepairRoute.StoryEditor:
                        OpenStoryEditorFromGuide();
                        break;
                    case StoryCardRepairRoute.ImagesTab:
                        SelectVisualGuideTab("Images");
                        break;
                    case StoryCardRepairRoute.VoiceTab:
                        SelectVisualGuideTab("Voice");
                        break;
                    case StoryCardRepairRoute.Preset:
                        SelectVisualGuideTab("Story");
                        PresetButton?.Focus();
                        break;
                    case StoryCardRepairRoute.Captions:
                        SelectVisualGuideTab("Voice");
                        CaptionBurnInCheckBox?.Focus();
                        break;
                    case StoryCardRepairRoute.SceneDirector:
                        OnOpenBeatMarkers(this, new RoutedEventArgs());
                        break;
                    case StoryCardRepairRoute.HookEngine:
                        OnOpenHookEngine(this, new RoutedEventArgs());
                        break;
                    case StoryCardRepairRoute.RebuildPreview:
                        _ = RebuildGeneratedPreviewAsync();
                        break;
                    case StoryCardRepairRoute.PlayPreview:
                        _ = TryPlayGeneratedPreviewAsync(restart: true);
                        break;
                    case StoryCardRepairRoute.Render:
                        if (Card is { } card)
                            RalmeDor.Core.Infrastructure.EngineEventBus.RaiseRenderRequested(card.Id);
                        break;
                    case StoryCardRepairRoute.Settings:
                        RalmeDor.App.QoL.Actions.OpenSettingsWindowV1.Execute("StoryCardRepair");
                        break;
                    default:
                        Log.Information("[VS_UI][REPAIR_ACTION_UNKNOWN] Source={Source} Key={Key}", source, actionKey);
                        return;
                }

                Log.Information("[VS_UI][REPAIR_ACTION] Source={Source} Key={Key} Card={CardId}", source, actionKey, Card?.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][REPAIR_ACTION_FAIL] Source={Source} Key={Key}", source, actionKey);
            }
        }

        /// <summary>
        /// Renders the full generated preview again and shows it paused in the preview surface.
        /// </summary>
        private async Task RebuildGeneratedPreviewAsync()
        {
            if (await EnsureHookPreviewExistsAsync("RepairAction", fullPreview: true).ConfigureAwait(true))
                await RefreshGeneratedPreviewSurfaceAsync("RepairAction", allowHookPreviewRender: false).ConfigureAwait(true);
        }

        /// <summary>
        /// Length of the user's own media when a story has no narration: the raw video source when
        /// it is on, else the summed target lengths of the clips with an existing video. 0 means
        /// unknown.
        /// </summary>
        private static double ResolveSceneDirectorManualMediaDurationSeconds(RalmeDor.Core.Obdemex.Models.ObdemexCardData card, VideoStoryCardData story)
        {
            if (story == null)
                return 0d;

            var raw = ResolveRawVideoSourceDurationSeconds(story);
            if (raw > 0.05)
                return raw;

            return (story.Clips ?? new ObservableCollection<VideoStoryClipData>())
                .Where(c => c != null && c.HasValidVideoPath() && c.HasValidTargetDuration())
                .Sum(c => c.TargetDurationSeconds);
        }

        private static bool IsFullTimelinePreviewPath(string path) => RalmeDor.App.RenderEngineV2.AppRenderEngineConnector.IsFullTimelinePreviewPath(path);

        private static bool TryResolveReusableNarrationAudio(VideoStoryCardData story, out string audioPath, out double durationSeconds)
        {
            var found = HookEngineNarrationPreflightService.TryResolveReusableNarrationAudio(story, out var path, out durationSeconds, out _);
            audioPath = path ?? string.Empty;
            return found;
        }
    }
}
