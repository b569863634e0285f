/*
 * Contract for decoders that stream video frames as native GPU surfaces. CanDecode gives a reason
 * when it rejects a request.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;

using System.Collections.Generic;

using RalmeDor.Core.RenderEngineV2.Jobs;

public interface INativeGpuVideoSurfaceDecoder
{
    string Name { get; }

    bool CanDecode(
        NativeGpuVideoSurfaceDecodeRequest request,
        out string reason);

    /// <summary>
    /// Frames arrive one by one as an async sequence, and the token can stop the stream partway
    /// through.
    /// </summary>
    IAsyncEnumerable<NativeGpuDecodedSurfaceFrame> DecodeAsync(
        NativeGpuVideoSurfaceDecodeRequest request,
        CancellationToken cancellationToken);
}
