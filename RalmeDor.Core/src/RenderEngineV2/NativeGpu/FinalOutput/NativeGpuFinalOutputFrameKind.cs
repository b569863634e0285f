/*
 * Kinds of frame a native GPU final output can hand on; an unset value reads as Unknown (0).
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

public enum NativeGpuFinalOutputFrameKind
{
    Unknown = 0,
    GpuSurface = 1,
    GpuNv12Surface = 2,
    ExplicitReadbackBridge = 3,
    CurrentRendererFallback = 4
}
