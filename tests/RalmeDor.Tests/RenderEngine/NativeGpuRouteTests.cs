using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu;
using Xunit;

namespace RalmeDor.Tests.RenderEngine;

/// <summary>
/// Native GPU is on by default in the settings; with no native executor registered (as here) the
/// router must hand the job to the current renderer, or refuse when fallback is forbidden.
/// </summary>
public class NativeGpuRouteTests
{
    private static RenderJob Job(bool allowFallback) => new()
    {
        OutputSettings = new RenderOutputSettings { Width = 1080, Height = 1920, AllowNativeGpuPipelineFallback = allowFallback },
        Slides = new[] { new SlideRenderInfo { DurationSeconds = 1 } }
    };

    [Fact]
    public async Task Without_an_executor_the_job_falls_back_to_the_graph()
    {
        var job = Job(allowFallback: true);
        int fallbacks = 0;

        await NativeGpuPipelineFoundationRouter.RunAsync(job, CancellationToken.None, (j, _, _) =>
        {
            Assert.Same(job, j);
            fallbacks++;
            return Task.CompletedTask;
        }, (_, _) => { });

        Assert.Equal(1, fallbacks);
        Assert.Equal(NativeGpuPipelineDecisionKind.FallbackToCurrentRenderer, job.NativeGpuPipelineDecision!.Kind);
        Assert.False(job.NativeGpuPipelineDecision.NativeMainSelected);
    }

    [Fact]
    public async Task Forbidden_fallback_fails_the_job_instead()
    {
        var job = Job(allowFallback: false);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            NativeGpuPipelineFoundationRouter.RunAsync(job, CancellationToken.None, (_, _, _) => throw new Exception("fallback must not run"), (_, _) => { }));

        Assert.Equal(NativeGpuPipelineDecisionKind.FailedNoFallbackAllowed, job.NativeGpuPipelineDecision!.Kind);
    }
}
