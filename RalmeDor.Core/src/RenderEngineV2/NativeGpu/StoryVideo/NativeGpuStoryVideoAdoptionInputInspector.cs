/*
 * Reads a render job to describe what the story-video adoption path would see. It classifies the
 * job as story video, preview or beat projection, counts slide kinds, offset-aware video,
 * original-audio slides, effect stacks and likely scene-director effects, and notes narration,
 * ambient and scene-director audio. It then derives a source mode from the slide mix. The contract
 * is required only for story-video jobs that are not beat projection jobs.
 */
using System;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo;

public sealed class NativeGpuStoryVideoAdoptionInputSummary
{
    public bool ContractRequired { get; set; }
    public bool IsStoryVideoJob { get; set; }
    public bool IsPreviewJob { get; set; }
    public bool IsBeatProjectionJob { get; set; }
    public int Slides { get; set; }
    public int VideoSlides { get; set; }
    public int ImageSlides { get; set; }
    public int SecondaryVideoSlides { get; set; }
    public int EffectStackPayloads { get; set; }
    public int SceneDirectorEffectCandidates { get; set; }
    public int SourceOffsetAwareVideoSlides { get; set; }
    public int OriginalAudioVideoSlides { get; set; }
    public bool PreserveVideoTimeline { get; set; }
    public bool HasNarrationAudio { get; set; }
    public bool HasAmbientAudio { get; set; }
    public bool HasSceneDirectorAudio { get; set; }
    public bool HasOutputTarget { get; set; }
    public double PlannedDurationSeconds { get; set; }
    public string ContractSource { get; set; } = string.Empty;
    public string SourceMode { get; set; } = string.Empty;

    public string BuildSummary()
    {
        return
            $"required={ContractRequired}; storyVideo={IsStoryVideoJob}; preview={IsPreviewJob}; beatProjection={IsBeatProjectionJob}; source={ContractSource}; mode={SourceMode}; slides={Slides}; video={VideoSlides}; image={ImageSlides}; secondaryVideo={SecondaryVideoSlides}; stacks={EffectStackPayloads}; sdFx={SceneDirectorEffectCandidates}; offsetVideo={SourceOffsetAwareVideoSlides}; originalAudioVideo={OriginalAudioVideoSlides}; preserveVideoTimeline={PreserveVideoTimeline}; narration={HasNarrationAudio}; ambient={HasAmbientAudio}; sdAudio={HasSceneDirectorAudio}; duration={PlannedDurationSeconds:0.###}; output={HasOutputTarget}";
    }
}

public static class NativeGpuStoryVideoAdoptionInputInspector
{
    /// <summary>
    /// A null job yields an empty summary with ContractRequired false; otherwise flags are set
    /// first and the per-slide counts are added afterwards.
    /// </summary>
    public static NativeGpuStoryVideoAdoptionInputSummary Describe(RenderJob job)
    {
        var summary = new NativeGpuStoryVideoAdoptionInputSummary();
        if (job == null)
        {
            return summary;
        }

        summary.IsPreviewJob =
            job.NativeGpuStoryVideoPreviewJob ||
            ContainsPreviewToken(job.Name);
        summary.IsBeatProjectionJob = job.NativeGpuBeatCardMainPathRequired;
        // An explicit contract source wins after trimming; otherwise a preview name beats the
        // story-kind check.
        summary.ContractSource = string.IsNullOrWhiteSpace(job.NativeGpuStoryVideoContractSource)
            ? ResolveContractSource(job)
            : job.NativeGpuStoryVideoContractSource.Trim();
        summary.IsStoryVideoJob =
            job.NativeGpuStoryVideoAdoptionRequired ||
            IsVideoStoryKind(job) ||
            ContainsStoryVideoToken(job.Name);
        summary.PreserveVideoTimeline = job.PreserveVideoTimeline;
        summary.HasNarrationAudio = !string.IsNullOrWhiteSpace(job.AudioPath);
        // Ambient audio counts only when it is enabled and a path is set.
        summary.HasAmbientAudio = job.EnableAmbient && !string.IsNullOrWhiteSpace(job.AmbientAudioPath);
        summary.HasSceneDirectorAudio = job.SceneDirectorAudioClips != null && job.SceneDirectorAudioClips.Count > 0;
        summary.HasOutputTarget = !string.IsNullOrWhiteSpace(job.OutputSettings?.OutputPath);

        if (job.Slides != null)
        {
            summary.Slides = job.Slides.Count;
            // Slides counts null entries too, but only non-null slides feed the per-kind counters
            // and the duration.
            foreach (var slide in job.Slides.Where(x => x != null))
            {
                // Primary video and primary image are exclusive, while a secondary video is
                // counted separately whatever the primary source is.
                if (slide.PrimarySource is VideoMediaSource primaryVideo)
                {
                    summary.VideoSlides++;
                    // A video slide is offset-aware only when it lasts more than 0.01 s, plays at
                    // a positive speed and starts at a non-negative source offset.
                    if (slide.DurationSeconds > 0.01 &&
                        slide.PlaybackSpeed > 0.0 &&
                        primaryVideo.StartOffsetSeconds >= 0.0)
                    {
                        summary.SourceOffsetAwareVideoSlides++;
                    }

                    if (slide.UseOriginalAudio)
                    {
                        summary.OriginalAudioVideoSlides++;
                    }
                }
                else if (slide.PrimarySource is ImageMediaSource)
                {
                    summary.ImageSlides++;
                }

                if (slide.SecondarySource is VideoMediaSource)
                {
                    summary.SecondaryVideoSlides++;
                }

                // Negative slide durations contribute 0.
                summary.PlannedDurationSeconds += Math.Max(0.0, slide.DurationSeconds);
                if (!string.IsNullOrWhiteSpace(slide.EffectStackPayloadJson))
                {
                    summary.EffectStackPayloads++;
                }

                if (IsSceneDirectorEffect(slide))
                {
                    summary.SceneDirectorEffectCandidates++;
                }
            }
        }

        // Any video slide selects a video mode, split by PreserveVideoTimeline; otherwise image
        // slides give the image timeline mode, and a job with neither is "Unknown".
        summary.SourceMode = summary.VideoSlides > 0
            ? summary.PreserveVideoTimeline
                ? "RawVideoSourceTimeline"
                : "VideoStoryVideoSlides"
            : summary.ImageSlides > 0
                ? "StoryImageTimeline"
                : "Unknown";
        // A beat projection job never requires this contract, even when it looks like a story
        // video.
        summary.ContractRequired = summary.IsStoryVideoJob && !summary.IsBeatProjectionJob;
        return summary;
    }

    /// <summary>
    /// Compares the enum's name text without regard to case instead of comparing enum values.
    /// </summary>
    private static bool IsVideoStoryKind(RenderJob job)
    {
        return string.Equals(job.CardKind.ToString(), "VideoStory", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsPreviewToken(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               (value.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("SceneDirectorVerifiedPreview", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static bool ContainsStoryVideoToken(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               (value.IndexOf("VideoStory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("StoryCard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("SceneDirectorVerifiedPreview", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static string ResolveContractSource(RenderJob job)
    {
        if (ContainsPreviewToken(job.Name))
        {
            return "StoryVideoPreview";
        }

        return IsVideoStoryKind(job)
            ? "VideoStoryFinalRender"
            : "Unknown";
    }

    /// <summary>
    /// Uses EffectId when present, else the card effect type's name, and matches any listed
    /// substring without regard to case, so an id containing "SD." or "PassThrough" counts as a
    /// candidate.
    /// </summary>
    private static bool IsSceneDirectorEffect(Jobs.SlideRenderInfo slide)
    {
        var token = string.IsNullOrWhiteSpace(slide.EffectId)
            ? slide.CardEffectType?.ToString() ?? string.Empty
            : slide.EffectId;
        return !string.IsNullOrWhiteSpace(token) &&
               (token.IndexOf("SceneDirector", StringComparison.OrdinalIgnoreCase) >= 0 ||
                token.IndexOf("SD.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                token.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                token.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0 ||
                token.IndexOf("Atmosphere", StringComparison.OrdinalIgnoreCase) >= 0 ||
                token.IndexOf("PassThrough", StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
