using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.Services;

namespace RalmeDor.App.RenderEngineV2
{
    /// <summary>
    /// Preview entry points of the views: each builds a short job for the card, renders it into
    /// the temp preview folder (a beat variant into its variant cache) without card progress
    /// events, and returns the file path.
    /// </summary>
    public partial class AppRenderEngineConnector
    {
        private const int PreviewWidth = 540;
        private const int PreviewHeight = 960;

        private static readonly JsonSerializerOptions VariantCopyJsonOptions = new()
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Type != typeof(BeatMusicCardData)) return;
                        foreach (JsonPropertyInfo property in info.Properties.Where(x => x.Name == nameof(BeatMusicCardData.EffectChips)))
                            property.ShouldSerialize = (_, _) => false;
                    }
                }
            }
        };

        public async Task<string> RenderVideoStoryPreviewAsync(ObdemexCardData card, bool fullPreview, double headSeconds, CancellationToken ct = default)
        {
            VideoStoryCardData story = card?.VideoStory ?? throw new ArgumentException("[VS_PREVIEW_NO_STORY] The card has no video story.", nameof(card));
            double storySeconds = Math.Max(story.StoryEndSeconds, story.NarrationDurationSeconds);
            double seconds = fullPreview && storySeconds > 0 ? storySeconds : headSeconds;
            seconds = Math.Max(0.5, seconds);

            string previewDir = CreatePreviewFolder("VideoStoryPreview", card.Id);
            RenderJob job = CreateRenderJobShell(card);
            job.CardKind = ObdemexCardKind.VideoStory;
            job.Slides = BuildVideoStoryHeadPreviewSlides(card, story, seconds);
            job.AudioPath = await CreateSilentPreviewAudioAsync(previewDir, card.Id, seconds, ct).ConfigureAwait(false);
            job.OutputSettings = BuildPreviewOutputSettings(previewDir, PreviewWidth, PreviewHeight);
            return await RunPreviewJobAsync(card, job, "VideoStoryPreview", ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Renders the Scene Director base preview with the given base-motion mode; the card's
        /// own mode is restored afterwards. A verified committed preview job is reused for the
        /// compiled-plan mode.
        /// </summary>
        public async Task<string> RenderSceneDirectorBasePreviewAsync(ObdemexCardData card, string? narrationAudioPath, SceneDirectorBaseMotionMode mode, CancellationToken ct = default)
        {
            VideoStoryCardData story = card?.VideoStory ?? throw new ArgumentException("[SD_BASE_PREVIEW_NO_STORY] The card has no video story.", nameof(card));
            SceneDirectorBaseMotionMode previousMode = story.SceneDirectorBaseMotionMode;
            string previewDir = CreatePreviewFolder("SceneDirectorPreview", card.Id);
            try
            {
                story.SceneDirectorBaseMotionMode = mode;
                RenderJob job = TryBuildVerifiedSceneDirectorPreviewRenderJob(card) ?? BuildJobFromCard(card);
                if (!string.IsNullOrWhiteSpace(narrationAudioPath) && File.Exists(narrationAudioPath))
                    job.AudioPath = narrationAudioPath;
                job.OutputSettings = BuildPreviewOutputSettings(previewDir, PreviewWidth, PreviewHeight, "scene_director_");
                return await RunPreviewJobAsync(card, job, "SceneDirectorBasePreview", ct).ConfigureAwait(false);
            }
            finally
            {
                story.SceneDirectorBaseMotionMode = previousMode;
            }
        }

        public Task<string> RenderBeatMusicPreviewAsync(ObdemexCardData card, CancellationToken ct, int height, int width)
        {
            if (card?.BeatMusic == null)
                throw new ArgumentException("[BEAT_PREVIEW_NO_DATA] The card has no beat music data.", nameof(card));

            RenderJob job = BuildJobFromCard(card);
            job.OutputSettings = BuildPreviewOutputSettings(CreatePreviewFolder("BeatMusicPreview", card.Id), width, height);
            return RunPreviewJobAsync(card, job, "BeatMusicPreview", ct);
        }

        /// <summary>
        /// Renders one variant on a copy of the beat data whose clip windows are moved for that
        /// variant and whose Auto-FX the variant director builds; the card keeps its own data.
        /// The preview goes to the variant cache with its Auto-FX manifest beside it, and the
        /// card's preview state for the variant records it.
        /// </summary>
        public async Task<string> RenderBeatMusicVariantPreviewAsync(ObdemexCardData card, string variantName, int width, int height, CancellationToken ct = default)
        {
            if (card?.BeatMusic == null)
                throw new ArgumentException("[BEAT_VARIANT_PREVIEW_NO_DATA] The card has no beat music data.", nameof(card));

            BeatMusicCardData original = card.BeatMusic;
            string fingerprint = BeatMusicVariantPreviewCacheManager.BuildFingerprint(original, variantName);
            string finalPath = BeatMusicVariantPreviewCacheManager.GetVariantPreviewPath(card.Id, fingerprint, variantName);
            string pendingPath = BeatMusicVariantPreviewCacheManager.GetPendingVariantPreviewPath(finalPath);
            RenderJob job;
            BeatMusicVariantAutoFxPlan plan;
            try
            {
                // Effect chips are immutable records that JSON cannot rebuild, so the copy shares them.
                BeatMusicCardData copy = JsonSerializer.Deserialize<BeatMusicCardData>(JsonSerializer.Serialize(original, VariantCopyJsonOptions), VariantCopyJsonOptions)!;
                copy.EffectChips = (original.EffectChips ?? new List<BeatMusicEffectChip>()).ToList();
                copy.SelectedVariant = variantName;
                ApplyVariantPreviewMediaDiversity(copy, variantName);
                plan = BeatMusicVariantAutoFxDirector.ApplyToPreviewData(copy, variantName, copy.EffectiveShortDurationSeconds());
                card.BeatMusic = copy;
                job = BuildJobFromCard(card);
            }
            finally
            {
                card.BeatMusic = original;
            }

            job.NativeGpuBeatVariantName = variantName ?? string.Empty;
            string cacheFolder = Path.GetDirectoryName(pendingPath)!;
            Directory.CreateDirectory(cacheFolder);
            job.OutputSettings = BuildPreviewOutputSettings(cacheFolder, width, height);
            job.OutputSettings.OutputPath = pendingPath;
            await RunPreviewJobAsync(card, job, "BeatMusicVariantPreview", ct).ConfigureAwait(false);

            string previewPath = BeatMusicVariantPreviewCacheManager.PublishVariantPreviewAtomically(card.Id, variantName, pendingPath, finalPath);
            BeatMusicVariantAutoFxManifestStore.Write(card.Id, previewPath, plan);
            original.EnsureFixDeckDefaults();
            BeatMusicVariantPreviewState? state = original.VariantPreviewStates.FirstOrDefault(x => string.Equals(x.Name, plan.VariantName, StringComparison.OrdinalIgnoreCase));
            if (state != null)
            {
                state.IsReady = true;
                state.IsBuilding = false;
                state.Status = BeatMusicVariantStrategy.Resolve(plan.VariantName).ReadyCopy;
                state.PreviewPath = previewPath;
                state.Fingerprint = fingerprint;
                state.CacheFolder = Path.GetDirectoryName(previewPath) ?? string.Empty;
                state.BuiltAtUtc = DateTime.UtcNow;
            }

            return previewPath;
        }

        public Task<string> RenderBeatMusicBeatLabFastPreviewAsync(ObdemexCardData card, string variantName, int width, int height, CancellationToken ct = default)
        {
            if (card?.BeatMusic == null)
                throw new ArgumentException("[BEAT_LAB_PREVIEW_NO_DATA] The card has no beat music data.", nameof(card));

            RenderJob job = BuildJobFromCard(card);
            job.NativeGpuBeatVariantName = variantName ?? string.Empty;
            job.OutputSettings = BuildPreviewOutputSettings(CreatePreviewFolder("BeatMusicPreview", card.Id), width, height, "beatlab_");
            return RunPreviewJobAsync(card, job, "BeatLabFastPreview", ct);
        }

        private static string CreatePreviewFolder(string kind, Guid cardId)
        {
            string folder = Path.Combine(Path.GetTempPath(), kind, cardId.ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static RenderOutputSettings BuildPreviewOutputSettings(string previewDir, int width, int height, string prefix = "preview_")
        {
            var settings = SettingsService.Current;
            return new RenderOutputSettings
            {
                Width = Math.Max(2, width - width % 2),
                Height = Math.Max(2, height - height % 2),
                FrameRate = settings?.Fps > 0 ? settings.Fps : 30,
                OutputPath = Path.Combine(previewDir, $"{prefix}{DateTime.UtcNow:yyyyMMdd_HHmmssfff}.mp4"),
                EnableNativeGpuPipeline = settings?.EnableNativeGpuPipeline ?? false,
                AllowNativeGpuPipelineFallback = settings?.AllowNativeGpuPipelineFallback ?? true,
                InteractivePreviewRenderPriority = true
            };
        }

        /// <summary>
        /// Enqueues the job, waits for the engine to finish it and returns its output path; a
        /// job that does not complete throws with the engine's state.
        /// </summary>
        internal async Task<string> RunPreviewJobAsync(ObdemexCardData card, RenderJob job, string route, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _jobCompletions[job.JobId] = tcs;
            using CancellationTokenRegistration registration = ct.Register(() => tcs.TrySetCanceled(ct));

            await _engine.EnqueueJobAsync(job, ct).ConfigureAwait(false);
            Log.Information("[PREVIEW_JOB_ENQUEUED] Route={Route} Card={CardId} Job={JobId} Slides={Slides} Output={Output}",
                route, card.Id, job.JobId, job.Slides?.Count ?? 0, job.OutputSettings?.OutputPath);
            StartProgressPolling(card, job.JobId, ct, suppressProgressEvents: true);

            bool completed = await tcs.Task.ConfigureAwait(false);
            string output = job.OutputSettings?.OutputPath ?? string.Empty;
            if (!completed || !File.Exists(output))
                throw new InvalidOperationException($"[PREVIEW_RENDER_FAIL] Route={route} Card={card.Id} Job={job.JobId} Output={output}");

            return output;
        }

        private static bool AskRenderToolchainDownloadConsentOnUiThread()
        {
            MessageBoxResult answer = MessageBox.Show(
                "Rendering needs FFmpeg and FFprobe. Set them up from the tools folder now?",
                "Render tools",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            return answer == MessageBoxResult.Yes;
        }

        private static double ClampPreviewValue(double value, double min, double max)
        {
            if (double.IsNaN(value))
                return min;

            return Math.Clamp(value, min, Math.Max(min, max));
        }

        /// <summary>
        /// The narration used by the Scene Director preview: the card's custom narration when it
        /// exists, else the committed preview's audio next to its video.
        /// </summary>
        private static string ResolveSceneDirectorPreviewAudioPath(VideoStoryCardData? story, RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectPlan? plan = null)
        {
            if (story == null)
                return string.Empty;

            string? custom = story.Audio?.CustomNarrationAudioPath;
            if (!string.IsNullOrWhiteSpace(custom) && File.Exists(custom))
                return custom.Trim();

            string? previewPath = story.SceneDirectorBasePreviewPath;
            if (!string.IsNullOrWhiteSpace(previewPath))
            {
                string? folder = Path.GetDirectoryName(previewPath);
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    string? audio = Directory.EnumerateFiles(folder, "*.wav").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                    if (audio != null)
                        return audio;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Seconds of the active clip left from the cursor: clips play one after another in order,
        /// each for its resolved length at its playback speed.
        /// </summary>
        private static double ResolveVideoMediaSourceWindowSeconds(List<StoryMediaUnit> units, StoryMediaUnit active, double cursorSeconds)
        {
            if (active == null)
                return 0;

            double start = 0;
            foreach (StoryMediaUnit unit in (units ?? new List<StoryMediaUnit>()).Where(x => x != null).OrderBy(x => x.OrderIndex))
            {
                double length = unit.ResolvedDurationSeconds / Math.Max(0.01, unit.PlaybackSpeed);
                if (ReferenceEquals(unit, active) || unit.UnitId == active.UnitId)
                    return Math.Max(0, start + length - Math.Max(0, cursorSeconds));
                start += length;
            }

            return Math.Max(0, active.ResolvedDurationSeconds / Math.Max(0.01, active.PlaybackSpeed));
        }
    }
}
