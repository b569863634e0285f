/*
 * Renders an image slide's base motion on the GPU and exposes it as either a stream of GPU frame
 * packets or a stream of CPU raw frames built on that packet stream. Frames come from
 * GpuVideoStoryEffectRunner's base-motion pass; items with a GPU frame pass through, items with
 * only CPU pixels are wrapped as CPU packets, and items with neither are skipped.
 */
using System.Runtime.CompilerServices;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.RenderEngineV2;

public sealed class D3D11GpuFrameRenderer : IGpuFrameRenderer
{
    private readonly GpuPixelKernelExecutor _gpu;

    public D3D11GpuFrameRenderer(GpuPixelKernelExecutor gpu)
    {
        _gpu = gpu ?? throw new ArgumentNullException(nameof(gpu));
    }

    public async IAsyncEnumerable<RawFrame> RenderAsync(
        SlideRenderInfo slide,
        RenderJob job,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var packet in RenderPacketsAsync(slide, job, ct).ConfigureAwait(false))
        {
            try
            {
                // Only packets that carry a CPU frame produce output; GPU-only packets are
                // disposed without being yielded.
                if (packet.HasCpuFrame)
                {
                    yield return packet.RequireCpuFrame("D3D11GpuFrameRenderer.LegacyRenderAsync");
                }
            }
            finally
            {
                // Runs after the consumer moves past the yielded frame, or when it stops the
                // enumeration early.
                packet.Dispose();
            }
        }
    }

    public async IAsyncEnumerable<GpuFramePacket> RenderPacketsAsync(
        SlideRenderInfo slide,
        RenderJob job,
        [EnumeratorCancellation] CancellationToken ct)
    {
        if (slide is null)
            throw new ArgumentNullException(nameof(slide));
        if (job is null)
            throw new ArgumentNullException(nameof(job));
        if (slide.PrimarySource is not ImageMediaSource)
        {
            throw new InvalidOperationException(
                "[D3D11_GPU_FRAME_RENDERER_UNSUPPORTED_SOURCE] GPU base-motion renderer supports image slides with static-source GPU batching. Video effects use the registered VideoStory path.");
        }

        // The whole batch is awaited before any packet is yielded, so the first packet is
        // available only once every frame has been rendered.
        var frames = await GpuVideoStoryEffectRunner.RenderBaseMotionOnlyAsync(_gpu, slide, job, ct).ConfigureAwait(false);
        foreach (var item in frames)
        {
            ct.ThrowIfCancellationRequested();
            // A GPU packet takes precedence when an item also has CPU pixels; null items match
            // neither branch and are dropped.
            if (item?.GpuPacket is { HasGpuFrame: true } packet)
            {
                yield return packet;
                continue;
            }

            if (item?.HasCpuPixelFrame == true)
            {
                yield return GpuFramePacket.FromCpu(item.Frame, "D3D11GpuFrameRenderer.CpuFallbackPacket");
            }
        }
    }
}
