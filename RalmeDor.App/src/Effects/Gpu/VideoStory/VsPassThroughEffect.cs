using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// "VS|PassThrough": the slide's source unchanged, on the CPU. A video clip is decoded for the
/// slide's duration; a still is cover-fitted once and held on every frame. The hybrid effects
/// fall back to it when the GPU is missing or fails.
/// </summary>
public sealed class VsPassThroughEffect : ISlideEffect
{
    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        if (slide is null) throw new ArgumentNullException(nameof(slide));
        var output = job?.OutputSettings ?? throw new InvalidOperationException("[VS_PASSTHROUGH] OutputSettings missing.");
        double fps = output.FrameRate > 0 ? output.FrameRate : 30.0;
        int frameCount = Math.Max(1, (int)Math.Round(fps * slide.DurationSeconds));

        if (slide.PrimarySource is VideoMediaSource video)
            return await VideoStoryFrameDecodeHelper.DecodeVideoFramesAsync(video, slide, job, frameCount, cancellationToken).ConfigureAwait(false);

        if (slide.PrimarySource is not ImageMediaSource image || string.IsNullOrWhiteSpace(image.PhysicalPath))
            throw new InvalidOperationException("[VS_PASSTHROUGH] Slide has no image or video source.");

        var rgba = VsTransitionImageLoader.LoadImageAsRgbaCover(image.PhysicalPath, output.Width, output.Height);
        return GpuVideoStoryEffectRunner.BuildStaticImageFrames(rgba, output.Width, output.Height, fps, frameCount, cancellationToken);
    }
}
