namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// What a surface MP4 encoder backend is asked to write; the backend defines its content.
/// </summary>
public sealed class NativeGpuSurfaceMp4EncodeRequest
{
}

/// <summary>
/// Outcome of a surface MP4 encode, as reported by the backend.
/// </summary>
public sealed class NativeGpuSurfaceMp4EncodeResult
{
}
