/*
 * Names what consumes a GPU frame at the boundary; an unset value reads as Unknown (0), and the
 * rest number by position.
 */
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Ranking;
using Vortice.DXGI;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public enum GpuFrameBoundaryConsumerKind
{
    Unknown = 0,
    NativeSurfaceEncoder,
    CurrentAssemblerFfmpeg,
    WpfPreview,
    AmbientBake,
    CpuAnalysis,
    ForcedCpuBoundary,
    HybridEncoderFfmpeg
}
