/*
 * Evaluate reports a job's capability; ExecuteAsync runs the job, and reportProgress defaults to
 * null, so it may be absent.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Jobs;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

public interface INativeGpuPipelineExecutor
{
    string Name { get; }

    NativeGpuExecutorCapability Evaluate(RenderJob job);

    Task ExecuteAsync(
        RenderJob job,
        CancellationToken cancellationToken,
        Action<double, string> reportProgress = null);
}
