/*
 * Tags where a native GPU surface came from, with Unknown as the zero default.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public enum NativeGpuSurfaceSourceKind
{
    Unknown = 0,

    ImageDecode = 1,
    VideoDecode = 2,
    EffectGraph = 3,
    PreviewCache = 4,
    EncoderInput = 5,
    FallbackReadback = 6,
    EncoderReference = 7
}
