/*
 * Contract for a worker that runs one render job asynchronously, named by its WorkerType string.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Workers;

public interface IRenderWorker
{
    string WorkerType { get; }

    Task ExecuteAsync(
        RenderJob job,
        CancellationToken cancellationToken = default);
}
