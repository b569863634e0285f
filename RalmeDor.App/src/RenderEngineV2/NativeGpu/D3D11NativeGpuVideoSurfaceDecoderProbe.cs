using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;

namespace RalmeDor.App.RenderEngineV2.NativeGpu;

/// <summary>
/// Registration-only probe for the MediaFoundation/D3D11 in-process surface decoder.
///
/// This probe deliberately does not produce frames and deliberately cannot activate.
/// </summary>
internal sealed class D3D11NativeGpuVideoSurfaceDecoderProbe : INativeGpuVideoSurfaceDecoder
{
    public string Name => "D3D11.MediaFoundation.SurfaceDecoder.Probe";

    /// <summary>
    /// Returns false for every request, null included, so this entry is never chosen to decode.
    /// </summary>
    public bool CanDecode(NativeGpuVideoSurfaceDecodeRequest request, out string reason)
    {
        reason =
            "Probe registered only: true in-process MediaFoundation/D3D11 surface decode is not activated yet. " +
            "FFmpeg stdout must remain explicit fallback until the real decoder backend is installed.";
        return false;
    }

    public async IAsyncEnumerable<NativeGpuDecodedSurfaceFrame> DecodeAsync(
        NativeGpuVideoSurfaceDecodeRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The await only keeps this a valid async iterator; it yields no frames.
        await Task.CompletedTask.ConfigureAwait(false);
        yield break;
    }
}
