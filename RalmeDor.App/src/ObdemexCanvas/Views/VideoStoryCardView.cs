/*
 * Handles the audio and Scene Director parts of a video story card. Custom narration is checked
 * against the raw video's length and turned into a review issue. Background sound is previewed
 * through an NAudio chain kept in the _ambientPreviewOutput and _ambientPreviewReader fields. The
 * Scene Director opens modeless after the narration snapshot is resolved and the cached base
 * preview is vetted. The reuse check records its verdict on the story itself (preview path, timing
 * map path, Fresh flag). The open handler and the preview-preparation method therefore both see,
 * and overwrite, the same story fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Licensing;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.ObdemexCanvas.Views.SceneDirector;
using RalmeDor.App.UI;
using RalmeDor.Core.Services;
using RalmeDor.App.ViewModels;
using Microsoft.Win32;
using RalmeDor.App.RenderEngineV2;
using Serilog;
using System.Globalization;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryCardView : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Always passes true for the file-exists argument, so the "choose a file" branch of the
        /// builder is never reached from here. The issue is added only when the builder returns
        /// non-blank text, which means only when UseCustomNarrationAudio is true.
        /// </summary>
        private void WarnIfCustomNarrationIsRisky(VideoStoryCardData story, double audioDurationSeconds)
        {
            string warning = BuildCustomNarrationWarning(
                story,
                story.Audio?.UseCustomNarrationAudio == true,
                true,
                audioDurationSeconds);
            if (string.IsNullOrWhiteSpace(warning))
            {
                return;
            }

            AddIssue("VS_CUSTOM_NARRATION_BEST_EFFORT", "Custom story audio needs review.", warning, false);
        }

        /// <summary>
        /// Returns empty when disabled and a choose-file prompt when the file is missing. Otherwise
        /// it returns the base warning, plus a length comparison when both durations exceed 0.05 s.
        /// Example: raw 30 s and audio 34 s give tolerance max(1, 3) = 3 and delta 4, so the
        /// mismatch sentence is used. Raw 5 s and audio 5.8 s give tolerance 1 and delta 0.8, so
        /// the close sentence is used.
        /// </summary>
        private static string BuildCustomNarrationWarning(
            VideoStoryCardData story,
            bool enabled,
            bool exists,
            double audioDurationSeconds)
        {
            if (!enabled)
            {
                return string.Empty;
            }

            if (!exists)
            {
                return "Choose a spoken story audio file. Music-only audio is best effort and can break captions, reveals and Hook timing.";
            }

            string baseWarning = "Use spoken narration for reliable timing. Music-only or unclear audio renders best effort; captions, reveals and Hook timing are not guaranteed.";
            double rawDurationSeconds = ResolveRawVideoSourceDurationSeconds(story);
            if (rawDurationSeconds > 0.05 && audioDurationSeconds > 0.05)
            {
                double deltaSeconds = Math.Abs(rawDurationSeconds - audioDurationSeconds);
                // Tolerance is 10% of the raw length with a 1-second floor, so for raw video under
                // 10 s the floor decides.
                double tolerance = Math.Max(1d, rawDurationSeconds * 0.1d);
                if (deltaSeconds > tolerance)
                {
                    return $"{baseWarning} Raw video is {rawDurationSeconds:0.0}s, custom audio is {audioDurationSeconds:0.0}s. Length mismatch is high.";
                }

                return $"{baseWarning} Raw video and custom audio length are close ({rawDurationSeconds:0.0}s / {audioDurationSeconds:0.0}s).";
            }

            return baseWarning;
        }

        /// <summary>
        /// Returns 0 when the raw source is disabled, no unit exists, or anything throws; the
        /// builder reads 0 as unknown and skips the comparison. Only the first unit counts.
        /// SourceDurationSeconds is preferred when above 0.05, otherwise the segment span is used;
        /// a segment from 2.0 to 9.5 gives 7.5.
        /// </summary>
        private static double ResolveRawVideoSourceDurationSeconds(VideoStoryCardData story)
        {
            try
            {
                // Comparing against true also covers a null story, because the null-conditional
                // yields null, which is not true.
                if (story?.RawVideoSourceEnabled != true)
                {
                    return 0d;
                }

                StoryMediaUnit? input = story.GetRawVideoSourceMediaUnits(prepareForRender: true).FirstOrDefault();
                if (input == null)
                {
                    return 0d;
                }

                if (input.SourceDurationSeconds > 0.05)
                {
                    return input.SourceDurationSeconds;
                }

                // A zero-length or inverted segment falls through to the final return 0.
                if (input.SegmentEndSeconds > input.SegmentStartSeconds)
                {
                    return input.SegmentEndSeconds - input.SegmentStartSeconds;
                }
            }
            catch
            {
                // UI hint only.
            }

            return 0d;
        }

        /// <summary>
        /// Returns 0 for a blank path, a missing file, a probe exception (logged), or a probed
        /// length of 0.05 s or less, so callers get one value meaning unknown.
        /// </summary>
        private static double ProbeAudioDurationSecondsForUi(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return 0d;
            }

            try
            {
                double seconds = FfmpegHelper.ProbeAudioDurationSeconds(path);
                return seconds > 0.05 ? seconds : 0d;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][CUSTOM_NARRATION_PROBE_FAIL] Path={Path}", path);
                return 0d;
            }
        }

        /// <summary>
        /// After this runs, no line's VoiceAudioPath equals the custom path, compared
        /// case-insensitively. Null lines are skipped, and a null line list or blank path leaves
        /// everything unchanged.
        /// </summary>
        private static void ClearLineVoiceAudioIfMatches(VideoStoryCardData story, string? customPath)
        {
            if (story?.StoryLines == null || string.IsNullOrWhiteSpace(customPath))
            {
                return;
            }

            foreach (VideoStoryLineData line in story.StoryLines)
            {
                if (line == null)
                {
                    continue;
                }
                if (string.Equals(line.VoiceAudioPath, customPath, StringComparison.OrdinalIgnoreCase))
                {
                    line.VoiceAudioPath = null;
                }
            }
        }

        /// <summary>
        /// Decides by extension only; the file content is never opened. The extension is lowercased
        /// first, so ".MP3" passes, while a path with no extension yields an empty string and
        /// returns false.
        /// </summary>
        private static bool IsAudioFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".mp3" ||
                   ext == ".wav" ||
                   ext == ".m4a" ||
                   ext == ".aac" ||
                   ext == ".flac" ||
                   ext == ".ogg" ||
                   ext == ".opus";
        }

        /// <summary>
        /// An async void handler is required by the event signature. The awaited task is already
        /// complete, because PlayAmbientPreviewAsync does all its work synchronously.
        /// </summary>
        private async void OnAmbientPreviewPlayClick(object sender, RoutedEventArgs e)
        {
            await PlayAmbientPreviewAsync().ConfigureAwait(true);
        }

        private void OnAmbientPreviewStopClick(object sender, RoutedEventArgs e)
        {
            StopAmbientPreview();
        }

        /// <summary>
        /// Builds the chain reader → float samples → stereo → 48000 Hz → volume → length limit →
        /// WaveOutEvent. Every path returns Task.CompletedTask, and failures surface only as toasts
        /// and log lines.
        /// </summary>
        private Task PlayAmbientPreviewAsync()
        {
            // Stopping first makes a repeated Play click replace the previous output and reader
            // instead of leaving an earlier pair undisposed in the two fields.
            StopAmbientPreview();

            try
            {
                string? ambientPath = Story?.Audio?.AmbientAudioPath;
                if (string.IsNullOrWhiteSpace(ambientPath) || !File.Exists(ambientPath))
                {
                    UiFeedback.Toast("Choose a background sound first.");
                    return Task.CompletedTask;
                }

                _ambientPreviewReader = CreateAmbientReader(ambientPath);
                if (_ambientPreviewReader == null)
                {
                    UiFeedback.Toast("This sound could not be previewed.");
                    return Task.CompletedTask;
                }

                ISampleProvider provider = _ambientPreviewReader.ToSampleProvider();
                provider = EnsureAmbientPreviewStereo(provider);
                provider = EnsureAmbientPreviewSampleRate(provider, 48000);
                // DuckingAmount defaults to -12 dB and is clamped to -24..-3 dB, then converted to
                // linear gain as 10^(dB/20). For example, -12 gives about 0.251, -6 about 0.501,
                // and -3 about 0.708. The result is therefore always below 1 before the float
                // clamp.
                double gainDb = Math.Clamp(Story?.Audio?.DuckingAmount ?? -12.0, -24.0, -3.0);
                double gain = Math.Pow(10, gainDb / 20.0);
                provider = new NAudio.Wave.SampleProviders.VolumeSampleProvider(provider)
                {
                    Volume = (float)Math.Clamp(gain, 0.0, 1.0)
                };
                // Preview length is the file length, raised to at least 0.5 s and capped at 8 s. A
                // 3.2 s file plays 3.2 s, and a 20 s file plays its first 8 s.
                provider = new NAudio.Wave.SampleProviders.OffsetSampleProvider(provider)
                {
                    Take = TimeSpan.FromSeconds(Math.Min(8, Math.Max(0.5, _ambientPreviewReader.TotalTime.TotalSeconds))),
                    LeadOut = TimeSpan.Zero
                };

                _ambientPreviewOutput = new WaveOutEvent
                {
                    BufferMilliseconds = 40
                };
                _ambientPreviewOutput.Init(provider);
                // Playback ends when Take runs out or Stop is called. The handler then runs
                // StopAmbientPreview, whose null-conditional calls tolerate fields that are
                // already null.
                _ambientPreviewOutput.PlaybackStopped += (_, __) => StopAmbientPreview();
                _ambientPreviewOutput.Play();
                Log.Information("[VS_AMBIENT_PREVIEW_PLAY] CardId={CardId} Path={Path} GainDb={GainDb:F1}", Card?.Id, ambientPath, gainDb);
            }
            catch (Exception ex)
            {
                // Cleans up whatever part of the chain was created before the exception, so the
                // fields never hold a half-built preview.
                StopAmbientPreview();
                Log.Warning(ex, "[VS_AMBIENT_PREVIEW_FAIL] CardId={CardId}", Card?.Id);
                UiFeedback.Toast("Sound preview failed.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The output is stopped and disposed before the reader, since the output pulls samples
        /// through the chain from that reader. Each disposal has its own try, so a throw in one
        /// does not skip the other, and both fields end null either way.
        /// </summary>
        private void StopAmbientPreview()
        {
            try
            {
                _ambientPreviewOutput?.Stop();
                _ambientPreviewOutput?.Dispose();
            }
            catch
            {
                // Best-effort UI preview cleanup.
            }
            finally
            {
                _ambientPreviewOutput = null;
            }

            try
            {
                _ambientPreviewReader?.Dispose();
            }
            catch
            {
                // Best-effort UI preview cleanup.
            }
            finally
            {
                _ambientPreviewReader = null;
            }
        }

        /// <summary>
        /// Tries AudioFileReader first, then MediaFoundationReader. It returns null only when both
        /// constructors throw, and the caller turns that null into a toast.
        /// </summary>
        private static WaveStream? CreateAmbientReader(string path)
        {
            try
            {
                return new AudioFileReader(path);
            }
            catch
            {
                try
                {
                    return new MediaFoundationReader(path);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Mono is duplicated into both channels and stereo passes through unchanged. Any other
        /// channel count is routed through a multiplexer with two outputs.
        /// </summary>
        private static ISampleProvider EnsureAmbientPreviewStereo(ISampleProvider provider)
        {
            return provider.WaveFormat.Channels switch
            {
                1 => new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(provider),
                2 => provider,
                _ => new NAudio.Wave.SampleProviders.MultiplexingSampleProvider(new[] { provider }, 2)
            };
        }

        /// <summary>
        /// Resampling is added only when the rate differs, so 48000 Hz sources skip the WDL
        /// resampler.
        /// </summary>
        private static ISampleProvider EnsureAmbientPreviewSampleRate(ISampleProvider provider, int sampleRate)
        {
            if (provider.WaveFormat.SampleRate == sampleRate)
            {
                return provider;
            }

            return new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(provider, sampleRate);
        }

        /// <summary>
        /// Runs the busy guard, the card/story guard and the license gate first. It then shows the
        /// loading overlay, prepares the effect-pass source, syncs the narration and resolves its
        /// snapshot, and checks the base preview cache without rendering. Finally it builds the
        /// window, hides the overlay, suppresses the roadmap and shows the window modeless. The
        /// finally block runs even after the early return inside try.
        /// </summary>
        private async void OnOpenBeatMarkers(object sender, RoutedEventArgs e)
        {
            SceneDirectorWindow? wnd = null;
            // Card and Story are copied before any await, so every later step and the Closed
            // handler use the same pair even if the properties change meanwhile.
            var card = Card;
            var story = Story;
            if (IsSceneDirectorOpenBusy)
            {
                return;
            }

            if (card == null || story == null)
            {
                Log.Warning("[VS_BEAT_OPEN_BLOCKED] Card or Story missing.");
                AddIssue("VS_SCENE_DIRECTOR_NO_CARD", "Scene Director could not open.", "Reload the card and try again.");
                return;
            }

            // The license is checked per card. When blocked, the reason is logged, added as an
            // issue and shown as a toast before returning.
            if (!LicenseService.Instance.IsCardFeatureAllowed(LicenseFeatures.SceneDirector, card.Id, "SceneDirector.Open", out string? licenseReason))
            {
                Log.Warning("[SCENE_DIRECTOR_OPEN_BLOCKED_BY_LICENSE] Card={CardId} Reason={Reason}", card.Id, licenseReason);
                AddIssue("VS_SCENE_DIRECTOR_LICENSE_REQUIRED", "Scene Director is locked.", licenseReason);
                RalmeDor.App.UI.UiFeedback.Toast(licenseReason);
                return;
            }

            var startup = Stopwatch.StartNew();
            // Set just before Show; finally reads it so that, once the window is up, restoring the
            // roadmap is left to the Closed handler.
            bool sceneDirectorWindowShownModeless = false;
            try
            {
                await ShowSceneDirectorLoadingAsync(
                        "Opening Scene Director",
                        "Preparing the editor without rebuilding narration or preview unless the cache really changed.")
                    .ConfigureAwait(true);

                var step = Stopwatch.StartNew();
                await EnsureCardVideoEffectPassSourceAsync(card, story, "SceneDirectorOpen").ConfigureAwait(true);
                Log.Information("[SD_STARTUP_STEP] Card={CardId} Step=EffectPassSource Ms={Ms}", card.Id, step.ElapsedMilliseconds);

                step.Restart();
                // The sync runs before the snapshot, so the snapshot reads the story as that call
                // left it.
                AppRenderEngineConnector.SyncNarrationFromSourceScript(card, story);
                (string initialNarrationAudioPath, double initialNarrationDurationSeconds, bool narrationTruthCandidate) =
                    ResolveSceneDirectorNarrationSnapshot(card, story);
                // Narration truth is applied only when the snapshot has an audio path or a
                // duration above 0.05 s; otherwise the story's narration values stay untouched.
                if (narrationTruthCandidate)
                {
                    ApplySceneDirectorNarrationTruth(card.Id, story, initialNarrationDurationSeconds, null, initialNarrationAudioPath);
                }
                Log.Information("[SD_STARTUP_STEP] Card={CardId} Step=NarrationSnapshotOnly Ms={Ms} Audio={HasAudio} Duration={Duration:F3}",
                    card.Id, step.ElapsedMilliseconds, !string.IsNullOrWhiteSpace(initialNarrationAudioPath), initialNarrationDurationSeconds);

                step.Restart();
                // This is only a cache check and nothing is rendered here. When it returns empty,
                // the preview fields keep whatever the check wrote, including a Fresh flag set to
                // false.
                string reusableBasePreviewPath = TryGetReusableSceneDirectorPreviewPath(card, story, initialNarrationAudioPath);
                if (!string.IsNullOrWhiteSpace(reusableBasePreviewPath))
                {
                    story.SceneDirectorBasePreviewPath = reusableBasePreviewPath;
                    story.SceneDirectorBasePreviewTimingMapPath = SceneDirectorBasePreviewTimingMapService.ResolveTimingMapPath(reusableBasePreviewPath);
                    // Fresh is recomputed here from the timing map file actually existing,
                    // independent of what the reuse check set.
                    story.SceneDirectorBasePreviewFresh = !string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewTimingMapPath) &&
                                                         File.Exists(story.SceneDirectorBasePreviewTimingMapPath);
                    Log.Information(
                        "[SCENE_DIRECTOR_BASE_PREVIEW_REUSED_FAST_OPEN] Card={CardId} Path={Path} TimingMap={TimingMap} Fresh={Fresh}",
                        card.Id,
                        reusableBasePreviewPath,
                        story.SceneDirectorBasePreviewTimingMapPath ?? "<null>",
                        story.SceneDirectorBasePreviewFresh);
                }
                else
                {
                    Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_DEFERRED] Card={CardId} Reason=NoReusablePreview Action=OpenWindowFirst", card.Id);
                }
                Log.Information("[SD_STARTUP_STEP] Card={CardId} Step=BasePreviewCacheCheckOnly Ms={Ms}", card.Id, step.ElapsedMilliseconds);

                await ShowSceneDirectorLoadingAsync(
                        "Launching editor",
                        "Opening the Scene Director. Heavy preview repair can continue from inside the editor.")
                    .ConfigureAwait(true);

                // The window receives the snapshot's audio path and duration, and is owned by the
                // window hosting this control.
                wnd = new SceneDirectorWindow(card, card.Id, story, initialNarrationAudioPath, initialNarrationDurationSeconds)
                {
                    Owner = Window.GetWindow(this)
                };

                // Load/create synchronization is allowed to run while this loading card is still visible.
                // Only the real modal/modeless transition is delayed until after the loading card is hidden.
                HideSceneDirectorLoading();
                // This suppression is paired with exactly one restore: in the Closed handler if
                // the window was shown, otherwise in finally.
                SuppressCreatorRoadmapForExternalWindow("Scene Director");
                wnd.OpenedModeless = true;
                // The handler captures wnd, story and startup. The StartupMs it logs therefore
                // measures from the click until the window closes, and the beat values read are
                // those left on the story at close time.
                wnd.Closed += (_, _) =>
                {
                    RestoreCreatorRoadmapAfterExternalWindow("Scene Director");
                    RefreshBeatMarkerQuickUi();
                    ApplyBeatRequirementSelection();
                    Log.Information(
                        "[SCENE_DIRECTOR_WINDOW_DONE] Card={CardId} Ok={Ok} Beat2={B2} Beat3={B3} End={End:F3}s StartupMs={StartupMs}",
                        card.Id,
                        wnd.SceneDirectorCloseResult ?? false,
                        story.Beat2StartSeconds?.ToString("F3", CultureInfo.InvariantCulture) ?? "<unset>",
                        story.Beat3StartSeconds?.ToString("F3", CultureInfo.InvariantCulture) ?? "<unset>",
                        story.StoryEndSeconds,
                        startup.ElapsedMilliseconds);
                };
                sceneDirectorWindowShownModeless = true;
                wnd.Show();
                // Returning inside try still runs finally, which hides the loading overlay and
                // logs totals but skips the roadmap restore because the flag is set.
                return;
            }
            catch (Exception ex)
            {
                Log.Error(
                    ex,
                    "[SCENE_DIRECTOR_OPEN_FAIL] Card={CardId} Fix=Check Scene Director initialization, media resolution and optional narration preview setup.",
                    card.Id);
                AddIssue("VS_SCENE_DIRECTOR_OPEN_FAIL", "Scene Director failed to open.", "Check logs for SCENE_DIRECTOR_OPEN_FAIL.");
            }
            finally
            {
                // Covers every exit before Show (busy guard excepted, since it returns before
                // try), including exceptions.
                if (!sceneDirectorWindowShownModeless)
                {
                    RestoreCreatorRoadmapAfterExternalWindow("Scene Director");
                }
                HideSceneDirectorLoading();
                Log.Information("[SD_STARTUP_TOTAL] Card={CardId} Ms={Ms}", card.Id, startup.ElapsedMilliseconds);
                Log.Information("[SD_STARTUP_TOTAL] Card={CardId} Ms={Ms}", card.Id, startup.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// The duration starts from NarrationDurationSeconds when it exceeds 0.01, otherwise
        /// StoryEndSeconds, floored at 0. Reusable narration audio replaces both path and duration.
        /// Still at or under 0.01, manual media duration is tried and StoryEndSeconds is raised to
        /// match. The last fallback is the estimated voice duration. Example: both story values 0,
        /// no audio, media 12.4 s gives duration 12.4 and StoryEndSeconds 12.4.
        /// </summary>
        private static (string NarrationAudioPath, double TtsDurationSeconds, bool TruthCandidate) ResolveSceneDirectorNarrationSnapshot(
            ObdemexCardData card,
            VideoStoryCardData story)
        {
            string narrationAudioPath = string.Empty;
            double ttsDurationSeconds = Math.Max(0, story.NarrationDurationSeconds > 0.01 ? story.NarrationDurationSeconds : story.StoryEndSeconds);
            if (TryResolveReusableNarrationAudio(story, out string existing, out double existingDuration))
            {
                narrationAudioPath = existing;
                ttsDurationSeconds = existingDuration;
            }
            if (ttsDurationSeconds <= 0.01)
            {
                double manualMediaDurationSeconds = ResolveSceneDirectorManualMediaDurationSeconds(card, story);
                if (manualMediaDurationSeconds > 0.01)
                {
                    ttsDurationSeconds = manualMediaDurationSeconds;
                    story.StoryEndSeconds = Math.Max(story.StoryEndSeconds, manualMediaDurationSeconds);
                    Log.Information(
                        "[SCENE_DIRECTOR_MANUAL_MEDIA_DURATION] Card={CardId} Duration={Duration:F3}s Reason=VideoEffectPassNoNarration",
                        card.Id,
                        manualMediaDurationSeconds);
                }
            }
            if (ttsDurationSeconds <= 0.01)
            {
                ttsDurationSeconds = Math.Max(0, story.GetEstimatedVoiceDurationSeconds());
            }

            // An audio path alone makes the snapshot a candidate even when its duration is 0.
            bool truthCandidate = !string.IsNullOrWhiteSpace(narrationAudioPath) || ttsDurationSeconds > 0.05;
            return (narrationAudioPath, ttsDurationSeconds, truthCandidate);
        }

        /// <summary>
        /// Valid lines are ordered by OrderIndex, trimmed, stripped of blanks and joined with a
        /// blank line. Lines "A ", "" and " B" become "A", blank line, "B".
        /// </summary>
        private static string BuildNarrationText(VideoStoryCardData story)
        {
            return string.Join(
                "\n\n",
                story.EnumerateValidLines()
                    .OrderBy(line => line.OrderIndex)
                    .Select(line => (line.Text ?? string.Empty).Trim())
                    .Where(text => !string.IsNullOrWhiteSpace(text)));
        }

        /// <summary>
        /// Settings are loaded before the preflight runs. Any failure (unsuccessful result, blank
        /// path or missing file) returns an empty path, the story's fallback duration and no timing
        /// map. When setup is needed, a critical issue is raised and the setup overlay opens with
        /// the narration text.
        /// </summary>
        private async Task<(string AudioPath, double Duration, NarrationTimingMap? Timing)> TryPrepareNarrationWithTimingAsync(
            Guid cardId,
            VideoStoryCardData story)
        {
            await SettingsService.LoadAsync().ConfigureAwait(true);

            var preflight = new HookEngineNarrationPreflightService();
            var narrated = await preflight.EnsureNarrationWithTimingAsync(
                story,
                CancellationToken.None).ConfigureAwait(true);

            if (!narrated.Success || string.IsNullOrWhiteSpace(narrated.AudioPath) || !File.Exists(narrated.AudioPath))
            {
                Log.Warning(
                    "[SCENE_DIRECTOR_TTS_FALLBACK_MANUAL] Card={CardId} Success={Success} NeedsSetup={Setup} Path={Path}",
                    cardId,
                    narrated.Success,
                    narrated.NeedsSetup,
                    narrated.AudioPath);
                if (narrated.NeedsSetup)
                {
                    AddIssue(
                        "VS_SCENE_DIRECTOR_TTS_NEEDS_SETUP",
                        "Voice preview is not configured yet.",
                        "You can keep working manually in Scene Director, or set the ElevenLabs key and default voice later.",
                        isCritical: true);
                    RalmeDor.App.Views.Dialogs.TTSSetupOverlay.ShowForText(BuildNarrationText(story));
                }
                else
                {
                    AddIssue(
                        "VS_SCENE_DIRECTOR_TTS_FALLBACK",
                        "Voice preview could not be generated.",
                        "Scene Director will still open in manual mode.");
                }
                return (
                    string.Empty,
                    Math.Max(0, story.NarrationDurationSeconds > 0.01 ? story.NarrationDurationSeconds : story.StoryEndSeconds),
                    null);
            }

            return (narrated.AudioPath, narrated.DurationSeconds, narrated.TimingMap);
        }

        /// <summary>
        /// A reusable preview short-circuits with no render. Otherwise the render result becomes
        /// the preview path with Fresh true. A render exception clears Fresh and the timing map
        /// path and raises an issue, leaving the previous preview path in place.
        /// </summary>
        private async Task PrepareSceneDirectorBasePreviewAsync(
            Guid cardId,
            ObdemexCardData card,
            VideoStoryCardData story,
            string narrationAudioPath)
        {
            string reusablePath = TryGetReusableSceneDirectorPreviewPath(card, story, narrationAudioPath);
            if (!string.IsNullOrWhiteSpace(reusablePath))
            {
                story.SceneDirectorBasePreviewPath = reusablePath;
                story.SceneDirectorBasePreviewTimingMapPath = SceneDirectorBasePreviewTimingMapService.ResolveTimingMapPath(reusablePath);
                story.SceneDirectorBasePreviewFresh = !string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewTimingMapPath) &&
                                                     File.Exists(story.SceneDirectorBasePreviewTimingMapPath);
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_REUSED] Card={CardId} Path={Path} TimingMap={TimingMap} Fresh={Fresh}",
                    cardId, reusablePath, story.SceneDirectorBasePreviewTimingMapPath ?? "<null>", story.SceneDirectorBasePreviewFresh);
                return;
            }

            try
            {
                string previewPath = await AppRenderEngineConnector.Instance.RenderSceneDirectorBasePreviewAsync(
                    card,
                    narrationAudioPath,
                    CancellationToken.None).ConfigureAwait(true);
                story.SceneDirectorBasePreviewPath = previewPath;
                story.SceneDirectorBasePreviewFresh = true;
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_READY] Card={CardId} Path={Path}", cardId, previewPath);
            }
            catch (Exception)
            {
                story.SceneDirectorBasePreviewFresh = false;
                story.SceneDirectorBasePreviewTimingMapPath = null;
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_INVALIDATED] Reason={Reason}", string.Empty);
                AddIssue(
                    "VS_SCENE_DIRECTOR_BASE_PREVIEW_FAIL",
                    "Clean Scene Director preview could not be prepared.",
                    "Scene Director will fall back to direct story media if available. Check logs for SCENE_DIRECTOR_BASE_PREVIEW_FAIL.");
            }
        }

        /// <summary>
        /// Tries the per-mode cache first, then vets the preview stored on the story. The checks
        /// run in order: timing map exists, summary certifies HookMotionOnly, base motion mode
        /// matches, input fingerprint matches, not the hook engine's preview, and no input newer
        /// than the preview. The first failing check sets Fresh false and returns empty, and a path
        /// is returned only when all pass.
        /// </summary>
        private static string TryGetReusableSceneDirectorPreviewPath(
            ObdemexCardData card,
            VideoStoryCardData story,
            string narrationAudioPath)
        {
            SceneDirectorBaseMotionMode requestedMode = SceneDirectorBaseMotionModeHelper.Resolve(story);
            string fingerprint = SceneDirectorBaseMotionModeHelper.BuildPreviewInputFingerprint(story, narrationAudioPath);
            // A cache hit overwrites all five preview fields on the story, including the
            // fingerprint, before returning the cached path.
            if (SceneDirectorBaseMotionModeHelper.TryResolveCachedPreview(
                    story,
                    requestedMode,
                    fingerprint,
                    out SceneDirectorBaseMotionPreviewCacheEntry cached))
            {
                story.SceneDirectorBasePreviewPath = cached.PreviewPath;
                story.SceneDirectorBasePreviewTimingMapPath = cached.TimingMapPath;
                story.SceneDirectorBasePreviewFresh = true;
                story.SceneDirectorBasePreviewInputFingerprint = fingerprint;
                story.SceneDirectorBasePreviewTimingSummary = cached.Summary;
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_PREVIEW_REUSED_MODE_CACHE] Card={CardId} Mode={Mode} Path={Path} TimingMap={TimingMap}",
                    card.Id,
                    requestedMode,
                    cached.PreviewPath,
                    cached.TimingMapPath);
                return cached.PreviewPath;
            }

            // These early rejections return empty without touching Fresh or the timing map path.
            if (string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewPath)
                || !story.SceneDirectorBasePreviewFresh
                || !File.Exists(story.SceneDirectorBasePreviewPath))
            {
                return string.Empty;
            }

            string path = story.SceneDirectorBasePreviewPath!;
            string? timingMapPath = SceneDirectorBasePreviewTimingMapService.ResolveTimingMapPath(path);
            if (string.IsNullOrWhiteSpace(timingMapPath) || !File.Exists(timingMapPath))
            {
                story.SceneDirectorBasePreviewFresh = false;
                story.SceneDirectorBasePreviewTimingMapPath = null;
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=TimingMapMissing Preview={Preview} TimingMap={TimingMap}",
                    card.Id, path, timingMapPath ?? "<null>");
                return string.Empty;
            }

            // The timing map path is stored before the remaining checks, so it stays set on the
            // story even if a later check rejects the preview.
            story.SceneDirectorBasePreviewTimingMapPath = timingMapPath;

            if (string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewTimingSummary)
                || !story.SceneDirectorBasePreviewTimingSummary!.Contains(
                    "HookMotionOnly",
                    StringComparison.OrdinalIgnoreCase))
            {
                story.SceneDirectorBasePreviewFresh = false;
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=LegacyPreviewNotCertifiedHookMotionOnly",
                    card.Id);
                return string.Empty;
            }
            // A summary with no "BaseMotionMode=" marker passes this check. Only a marker naming a
            // different label rejects, and the match is a case-insensitive substring test.
            string expectedMode = SceneDirectorBaseMotionModeHelper.GetLabel(requestedMode);
            bool hasModeMarker = story.SceneDirectorBasePreviewTimingSummary.Contains("BaseMotionMode=", StringComparison.OrdinalIgnoreCase);
            bool modeMatches = story.SceneDirectorBasePreviewTimingSummary.Contains("BaseMotionMode=" + expectedMode, StringComparison.OrdinalIgnoreCase);
            if (hasModeMarker && !modeMatches)
            {
                story.SceneDirectorBasePreviewFresh = false;
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=BaseMotionModeMismatch Expected={Expected} Summary={Summary}",
                    card.Id,
                    expectedMode,
                    story.SceneDirectorBasePreviewTimingSummary ?? string.Empty);
                return string.Empty;
            }

            // A blank stored fingerprint skips this check; otherwise it must equal the freshly
            // built one exactly, using ordinal comparison.
            if (!string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewInputFingerprint)
                && !string.Equals(
                    story.SceneDirectorBasePreviewInputFingerprint,
                    fingerprint,
                    StringComparison.Ordinal))
            {
                story.SceneDirectorBasePreviewFresh = false;
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=InputFingerprintMismatch", card.Id);
                return string.Empty;
            }

            // The base preview must be a different file from the hook engine's last preview,
            // compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(story.HookEngine?.LastPreviewPath) &&
                string.Equals(path, story.HookEngine!.LastPreviewPath, StringComparison.OrdinalIgnoreCase))
            {
                story.SceneDirectorBasePreviewFresh = false;
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=PointsToHookPreview", card.Id);
                return string.Empty;
            }

            // Write times decide staleness. If the preview was written at time T, any narration
            // audio, script.txt, media source or representative frame written after T rejects it.
            // Files that do not exist are ignored.
            DateTime previewUtc = File.GetLastWriteTimeUtc(path);
            if (!string.IsNullOrWhiteSpace(narrationAudioPath) && File.Exists(narrationAudioPath) &&
                File.GetLastWriteTimeUtc(narrationAudioPath) > previewUtc)
            {
                story.SceneDirectorBasePreviewFresh = false;
                Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=NarrationAudioNewer", card.Id);
                return string.Empty;
            }

            // script.txt is checked only when the card has a source folder.
            if (!string.IsNullOrWhiteSpace(card.SourceFolder))
            {
                string scriptPath = Path.Combine(card.SourceFolder, "script.txt");
                if (File.Exists(scriptPath) && File.GetLastWriteTimeUtc(scriptPath) > previewUtc)
                {
                    story.SceneDirectorBasePreviewFresh = false;
                    Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=SourceScriptNewer", card.Id);
                    return string.Empty;
                }
            }

            // Units are taken without the JSON fallback, walked in OrderIndex order, and the first
            // newer file ends the scan.
            foreach (StoryMediaUnit unit in story.GetPreferredAdaptiveStoryMediaUnits(includeJsonFallback: false).OrderBy(x => x.OrderIndex))
            {
                if (!string.IsNullOrWhiteSpace(unit.SourcePath) &&
                    File.Exists(unit.SourcePath) &&
                    File.GetLastWriteTimeUtc(unit.SourcePath) > previewUtc)
                {
                    story.SceneDirectorBasePreviewFresh = false;
                    Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=MediaSourceNewer Path={Path}", card.Id, unit.SourcePath);
                    return string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(unit.RepresentativeFramePath) &&
                    File.Exists(unit.RepresentativeFramePath) &&
                    File.GetLastWriteTimeUtc(unit.RepresentativeFramePath) > previewUtc)
                {
                    story.SceneDirectorBasePreviewFresh = false;
                    Log.Information("[SCENE_DIRECTOR_BASE_PREVIEW_STALE] Card={CardId} Reason=RepresentativeFrameNewer Path={Path}", card.Id, unit.RepresentativeFramePath);
                    return string.Empty;
                }
            }

            // Fresh is left as it was, which the earlier gate required to be true.
            return path!;
        }
    }
}
