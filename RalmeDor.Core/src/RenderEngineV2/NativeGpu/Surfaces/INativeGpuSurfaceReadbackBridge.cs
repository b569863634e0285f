/*
 * Contract for copying a native GPU surface frame back into a CPU RawFrame, with a check that
 * reports why it cannot.
 */
using RalmeDor.Core.RenderEngineV2.Frames;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public interface INativeGpuSurfaceReadbackBridge
{
    bool CanReadback(NativeGpuSurfaceFrame frame, out string reason);

    RawFrame ReadbackToRawFrame(
        NativeGpuSurfaceFrame frame,
        string boundaryName);
}
