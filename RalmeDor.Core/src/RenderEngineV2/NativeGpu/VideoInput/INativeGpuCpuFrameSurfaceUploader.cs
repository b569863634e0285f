/*
 * Contract for uploading CPU RGBA pixel buffers into native GPU surface frames. CanUpload checks
 * the job, size and pixel format first, and gives a reason through its out parameter when it
 * refuses.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;

public interface INativeGpuCpuFrameSurfaceUploader
{
    string Name { get; }

    bool CanUpload(
        RenderJob job,
        int width,
        int height,
        string pixelFormat,
        out string reason);

    NativeGpuSurfaceFrame UploadRgba(
        RenderJob job,
        byte[] rgba,
        int width,
        int height,
        TimeSpan timestamp,
        long frameIndex,
        string sourceId,
        string debugName);
}
