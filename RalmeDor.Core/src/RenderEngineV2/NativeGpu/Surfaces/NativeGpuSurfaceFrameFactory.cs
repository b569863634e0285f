/*
 * Converts a GpuFrameHandle into a NativeGpuSurfaceFrame by copying its size, timing, backend
 * details and capabilities into metadata and access flags. MapFormat turns the handle's format
 * string into the pixel-format enum. An unmapped format yields Unknown, which makes the frame
 * constructor throw.
 */
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public static class NativeGpuSurfaceFrameFactory
{
    /// <summary>
    /// By default the new frame does not own the resource, so disposing it leaves the handle's
    /// resource alive.
    /// </summary>
    public static NativeGpuSurfaceFrame FromGpuFrameHandle(
        GpuFrameHandle handle,
        NativeGpuSurfaceSourceKind sourceKind,
        long frameIndex,
        TimeSpan duration,
        bool ownsNativeResource = false)
    {
        if (handle == null)
            throw new ArgumentNullException(nameof(handle));

        // SourceId is not set here, so it stays empty.
        var metadata = new NativeGpuSurfaceFrameMetadata
        {
            Width = handle.Width,
            Height = handle.Height,
            PixelFormat = MapFormat(handle.PixelFormat),
            Timestamp = handle.Timestamp,
            Duration = duration,
            FrameIndex = frameIndex,
            SourceKind = sourceKind,
            BackendName = handle.BackendName,
            ResourceKind = handle.ResourceKind,
            DebugName = handle.DebugName,
            IsEncoderReady = handle.CanEncoderRead,
            RequiresCpuReadbackForLegacyBoundary = handle.RequiresCpuReadbackForLegacyPipe,
            EstimatedBytes = handle.EstimatedFrameBytes
        };

        // CopySource is always granted, and each capability the handle reports adds one flag. A
        // handle that needs legacy readback gets CpuReadbackAllowed, which the readback boundary
        // requires before it will materialize a RawFrame.
        var access = NativeGpuSurfaceAccess.CopySource;

        if (handle.CanShaderRead)
            access |= NativeGpuSurfaceAccess.ShaderRead;

        if (handle.CanRenderTargetWrite)
            access |= NativeGpuSurfaceAccess.RenderTargetWrite;

        if (handle.CanEncoderRead)
            access |= NativeGpuSurfaceAccess.EncoderRead;

        if (handle.RequiresCpuReadbackForLegacyPipe)
            access |= NativeGpuSurfaceAccess.CpuReadbackAllowed;

        return new NativeGpuSurfaceFrame(
            metadata,
            handle.NativeResource,
            handle.SharedHandle,
            access,
            ownsNativeResource);
    }

    /// <summary>
    /// Matching runs on the policy's normalized string, so any input that normalizes to "bgra" maps
    /// to Bgra8. Anything the switch does not list maps to Unknown.
    /// </summary>
    public static NativeGpuSurfacePixelFormat MapFormat(string? format)
    {
        switch (GpuFrameFormatPolicy.Normalize(format))
        {
            case "rgba":
                return NativeGpuSurfacePixelFormat.Rgba8;

            case "bgra":
                return NativeGpuSurfacePixelFormat.Bgra8;

            case "nv12":
                return NativeGpuSurfacePixelFormat.Nv12;

            case "p010":
                return NativeGpuSurfacePixelFormat.P010;

            default:
                return NativeGpuSurfacePixelFormat.Unknown;
        }
    }
}
