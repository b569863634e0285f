/*
 * Renders a single raw frame from one media source; the cancellation token is optional.
 */
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Frames;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public interface IGpuExecutor
{
    Task<RawFrame> RenderFrameAsync(IMediaSource source, CancellationToken cancellationToken = default);
}
