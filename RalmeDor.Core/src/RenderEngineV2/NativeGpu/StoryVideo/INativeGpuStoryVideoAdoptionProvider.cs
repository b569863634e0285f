/*
 * Evaluates a render job for story video adoption and returns a contract report.
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo;

public interface INativeGpuStoryVideoAdoptionProvider
{
    NativeGpuStoryVideoAdoptionContractReport EvaluateStoryVideoAdoptionContract(
        RenderJob job);
}
