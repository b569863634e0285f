using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Wraps a live D3D11 texture as a native surface frame; size and format come from the texture
/// description, access from its bind flags.
/// </summary>
internal static class D3D11NativeGpuSurfaceFrameFactory
{
    public static NativeGpuSurfaceFrame FromTexture(
        ID3D11Texture2D texture,
        TimeSpan timestamp,
        TimeSpan duration,
        long frameIndex,
        NativeGpuSurfaceSourceKind sourceKind,
        string? debugName,
        bool ownsNativeResource,
        bool isEncoderReady)
    {
        ArgumentNullException.ThrowIfNull(texture);

        Texture2DDescription desc = texture.Description;
        // Formats not listed map to Unknown, and the frame is still built.
        NativeGpuSurfacePixelFormat format = desc.Format switch
        {
            Format.NV12 => NativeGpuSurfacePixelFormat.Nv12,
            Format.P010 => NativeGpuSurfacePixelFormat.P010,
            Format.B8G8R8A8_UNorm => NativeGpuSurfacePixelFormat.Bgra8,
            Format.R8G8B8A8_UNorm => NativeGpuSurfacePixelFormat.Rgba8,
            _ => NativeGpuSurfacePixelFormat.Unknown
        };

        var metadata = new NativeGpuSurfaceFrameMetadata
        {
            Width = (int)desc.Width,
            Height = (int)desc.Height,
            PixelFormat = format,
            Timestamp = timestamp,
            Duration = duration,
            FrameIndex = frameIndex,
            SourceKind = sourceKind,
            BackendName = "D3D11",
            ResourceKind = "D3D11Texture2D." + desc.Format,
            DebugName = debugName ?? string.Empty,
            IsEncoderReady = isEncoderReady,
            EstimatedBytes = format == NativeGpuSurfacePixelFormat.Nv12
                ? (long)desc.Width * desc.Height * 3 / 2
                : (long)desc.Width * desc.Height * 4
        };

        // Every frame can be a copy source; shader read and render-target write follow the
        // texture's bind flags.
        var access = NativeGpuSurfaceAccess.CopySource;
        if ((desc.BindFlags & BindFlags.ShaderResource) != 0)
            access |= NativeGpuSurfaceAccess.ShaderRead;
        if ((desc.BindFlags & BindFlags.RenderTarget) != 0)
            access |= NativeGpuSurfaceAccess.RenderTargetWrite;
        // Encoder read comes only from the caller's flag and is never inferred from the texture.
        if (isEncoderReady)
            access |= NativeGpuSurfaceAccess.EncoderRead;

        return new NativeGpuSurfaceFrame(metadata, texture, IntPtr.Zero, access, ownsNativeResource);
    }
}
