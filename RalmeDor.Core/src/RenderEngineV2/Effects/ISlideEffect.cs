/*
 * Renders one slide of a job and returns every frame in one list, where IGpuFrameRenderer streams
 * them.
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.Core.RenderEngineV2.Effects;

public interface ISlideEffect
{
    Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default);
}
