/*
 * Frame transport roles numbered 0–6, with Unknown (0) as the unset value.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

public enum NativeGpuFrameTransportRole
{
    Unknown = 0,
    HybridMainFfmpegAllowed = 1,
    NativeMainSurfaceTransport = 2,
    NativeVisibleFfmpegDecodeBridge = 3,
    NativeVisibleFfmpegEncodeBridge = 4,
    NativeFallbackCurrentRenderer = 5,
    BlockedByHardGlobalFlag = 6
}
