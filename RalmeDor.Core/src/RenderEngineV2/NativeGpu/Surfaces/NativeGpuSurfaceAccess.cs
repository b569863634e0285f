/*
 * Bit flags for the allowed uses of a native GPU surface; values combine, and None grants no use.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

[Flags]
public enum NativeGpuSurfaceAccess
{
    None = 0,

    ShaderRead = 1 << 0,
    RenderTargetWrite = 1 << 1,

    CopySource = 1 << 2,
    CopyDestination = 1 << 3,

    EncoderRead = 1 << 4,
    CpuReadbackAllowed = 1 << 5
}
