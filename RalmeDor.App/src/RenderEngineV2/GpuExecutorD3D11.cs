/*
 * Produces a 1×1 opaque RGBA frame at timestamp zero, with its red, green and blue bytes taken
 * from the low three bytes of the hash of the source's Id. It completes synchronously and ignores
 * the cancellation token.
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Gpu;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace RalmeDor.App.RenderEngineV2;

public class GpuExecutorD3D11 : IGpuExecutor
{
    public Task<RawFrame> RenderFrameAsync(IMediaSource source,
        CancellationToken cancellationToken = default)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        
        var rgba = new byte[4];
        // A null Id gives hash 0, which makes the pixel opaque black (0, 0, 0, 255).
        int h = source.Id?.GetHashCode() ?? 0;
        rgba[0] = (byte)(h & 0xFF);
        rgba[1] = (byte)((h >> 8) & 0xFF);
        rgba[2] = (byte)((h >> 16) & 0xFF);
        rgba[3] = 255;

        return Task.FromResult(new RawFrame(
            data: rgba,
            width: 1,
            height: 1,
            pixelFormat: "rgba",
            timestamp: TimeSpan.Zero));
    }
}
