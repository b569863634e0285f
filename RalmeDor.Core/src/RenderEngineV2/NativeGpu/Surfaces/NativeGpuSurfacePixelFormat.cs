/*
 * Pixel layouts a native GPU surface may hold, with Unknown as the zero default.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public enum NativeGpuSurfacePixelFormat
{
    Unknown = 0,

    Rgba8 = 1,
    Bgra8 = 2,

    Nv12 = 3,
    P010 = 4
}
