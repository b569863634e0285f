/*
 * Marks a render job for the native GPU story-video path when its card is a video story, and also
 * requests the native GPU preview system when the job is a preview. Jobs already bound to the
 * beat-card main path are left unchanged, and every job that gets flags is logged.
 */
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.App.RenderEngineV2;

internal static class NativeGpuStoryVideoPerformancePolicy
{
    public static void ApplyFinalRenderPolicy(ObdemexCardData? card, RenderJob? job, string contractSource = "VideoStoryFinalRender", bool isPreviewJob = false)
    {
        if (card == null || job == null) return;
        // Only video-story cards that carry a story are affected.
        if (card.Kind != ObdemexCardKind.VideoStory || card.VideoStory == null) return;
        // A job that already requires the beat-card main path keeps its settings, and none of the
        // story-video flags below are set on it.
        if (job.NativeGpuBeatCardMainPathRequired) return;

        job.NativeGpuStoryVideoAdoptionRequired = true;
        job.NativeGpuStoryVideoPreviewJob = isPreviewJob;
        // A blank contract source falls back to "VideoStoryFinalRender"; any other value is
        // trimmed.
        job.NativeGpuStoryVideoContractSource = string.IsNullOrWhiteSpace(contractSource) ? "VideoStoryFinalRender" : contractSource.Trim();

        if (isPreviewJob)
        {
            job.NativeGpuPreviewSystemRequired = true;
            job.NativeGpuPreviewJob = true;
            job.NativeGpuPreviewQualityTier = "HD";
            // This line depends on the story contract source being set first, so both contract
            // fields hold the same value.
            job.NativeGpuPreviewContractSource = job.NativeGpuStoryVideoContractSource;
        }

        Log.Information("[NATIVE_GPU_STORY_VIDEO_POLICY] Card={CardId} Job={JobId} Source={Source} Preview={Preview} Slides={Slides} PreserveVideoTimeline={PreserveVideoTimeline}",
            card.Id, job.JobId, job.NativeGpuStoryVideoContractSource, job.NativeGpuStoryVideoPreviewJob, job.Slides?.Count ?? 0, job.PreserveVideoTimeline);
    }
}
