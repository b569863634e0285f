/*
 * Encoder boundary kinds, input pixel formats and a provider that reports a job's encoder boundary
 * contract; Unknown is 0 in both enums.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Encoder;

public enum NativeGpuEncoderBoundaryKind
{
    Unknown = 0,
    NotRequired = 1,
    D3D11Nv12SurfaceToHardwareEncoder = 2,
    D3D11Nv12SurfaceToFfmpegRawvideoBridge = 3,
    CpuFallback = 4
}

public enum NativeGpuEncoderInputPixelFormat
{
    Unknown = 0,
    Rgba8 = 1,
    Nv12 = 2,
    P010 = 3
}

public interface INativeGpuEncoderBoundaryProvider
{
    NativeGpuEncoderBoundaryContractReport EvaluateEncoderBoundaryContract(
        RenderJob job);
}
