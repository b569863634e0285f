using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Streaming;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Graph;

/// <summary>
/// Renders every valid slide through the effect registered for its EffectId. With the streaming
/// core on, frames go into a bounded RenderFrameStream filled by a background producer (the node
/// returns once it has started, and the assembler drains the stream); otherwise they are
/// collected in job.GeneratedFrames. Each slide's GPU or CPU execution goes into the job's effect
/// island report.
/// </summary>
public sealed class GpuEffectNode : IRenderNode
{
    private const double ProgressShare = 0.8;

    public string Id => "gpu-effects";
    public string Name => "GPU effects";

    public async Task ExecuteAsync(RenderNodeContext context, CancellationToken cancellationToken)
    {
        var job = context?.Job ?? throw new ArgumentNullException(nameof(context));
        var slides = job.EnumerateValidSlides().ToList();
        if (slides.Count == 0)
        {
            Log.Information("[GPU_EFFECT_NODE_NO_SLIDES] Job={JobId}", job.JobId);
            return;
        }

        // Every slide's effect is resolved before the first frame, so a missing effect fails the
        // job before any encoder starts.
        var plan = new List<(SlideRenderInfo Slide, ISlideEffect Effect)>();
        foreach (var slide in slides)
            plan.Add((slide, EffectRegistry.ResolveOrThrow(slide.EffectId ?? string.Empty)));

        job.TimelineContract ??= RenderTimelineContract.BuildPreflight(job);
        int total = Math.Max(1, job.TimelineContract.ExpectedFrameCount);
        job.EnsureGpuPipelineReport();

        if (job.OutputSettings?.EnableStreamingRenderCore == true)
        {
            var stream = new RenderFrameStream(
                job.OutputSettings.StreamingFrameBufferCapacity,
                total,
                job.SchedulerClass == RenderJobSchedulerClass.InteractivePreview);
            job.FrameStream = stream;
            job.StreamingRenderCoreActive = true;

            var producer = Task.Run(async () =>
            {
                try
                {
                    await ProduceAsync(context, plan, total, true, frame => stream.WriteAsync(frame, cancellationToken), cancellationToken).ConfigureAwait(false);
                    stream.Complete();
                }
                catch (Exception ex)
                {
                    stream.Complete(ex);
                    throw;
                }
            }, cancellationToken);
            stream.AttachProducer(producer);
            return;
        }

        job.StreamingRenderCoreActive = false;
        job.GeneratedFrames ??= new List<FrameContainer>();
        await ProduceAsync(context, plan, total, false, frame =>
        {
            job.GeneratedFrames.Add(frame);
            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
    }

    private static async Task ProduceAsync(
        RenderNodeContext context,
        IReadOnlyList<(SlideRenderInfo Slide, ISlideEffect Effect)> plan,
        int total,
        bool streaming,
        Func<FrameContainer, ValueTask> emit,
        CancellationToken cancellationToken)
    {
        var job = context.Job;
        int produced = 0;

        async ValueTask EmitAsync(FrameContainer frame)
        {
            if (frame == null || produced >= job.StreamingFrameCap) return;
            await emit(frame).ConfigureAwait(false);
            produced++;
            context.Report(0.05 + ProgressShare * Math.Min(1.0, produced / (double)total), $"Rendering frames · {produced}/{total}");
        }

        for (int i = 0; i < plan.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (slide, effect) = plan[i];
            int before = produced;

            if (streaming && effect is IStreamingSlideEffect streamingEffect)
            {
                await streamingEffect.RenderStreamAsync(slide, job, EmitAsync, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                var frames = await effect.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
                foreach (var frame in frames ?? Array.Empty<FrameContainer>())
                    await EmitAsync(frame).ConfigureAwait(false);
            }

            RecordSlide(job, i, slide, effect, produced - before);
        }
    }

    private static void RecordSlide(RenderJob job, int index, SlideRenderInfo slide, ISlideEffect effect, int frames)
    {
        // A fallback the effect reported itself is kept.
        if (job.GpuEffectIsland.Slides.Any(x => x.SlideId == slide.Id && x.UsedCpuFallback))
            return;

        var gpu = effect as IGpuAcceleratedSlideEffect;
        job.GpuEffectIsland.Record(new GpuEffectIslandSlideRecord
        {
            SlideIndex = index,
            SlideId = slide.Id,
            EffectId = slide.EffectId ?? string.Empty,
            EffectType = effect.GetType().Name,
            GpuCandidate = gpu != null,
            GpuExecutorAvailable = gpu?.IsGpuExecutorAvailable ?? false,
            UsedGpu = gpu?.IsGpuExecutorAvailable ?? false,
            UsedCpuFallback = false,
            BackendName = gpu?.GpuBackendName ?? "CPU",
            KernelName = gpu?.GpuKernelName ?? string.Empty,
            CpuFallbackBehavior = gpu?.CpuFallbackBehavior ?? string.Empty,
            ProducedFrames = frames,
            Decision = gpu?.IsGpuExecutorAvailable == true ? "Gpu" : "Cpu"
        });
    }
}
