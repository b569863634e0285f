using System;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Turns a rendered RGBA/BGRA texture into a new DXGI NV12 texture through the D3D11 video
/// processor, wrapped as an encoder-ready surface frame that owns the NV12 texture.
/// </summary>
internal sealed class D3D11GpuRgbaToNv12EncoderSurfaceConverter : IDisposable
{
    private readonly GpuD3D11ShaderExecutor _executor;

    public D3D11GpuRgbaToNv12EncoderSurfaceConverter(GpuD3D11ShaderExecutor executor)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
    }

    public bool TryConvertToEncoderSurface(
        ID3D11Texture2D sourceTexture,
        TimeSpan timestamp,
        TimeSpan duration,
        long frameIndex,
        string debugName,
        out NativeGpuSurfaceFrame? surface,
        out string error)
    {
        surface = null;
        if (sourceTexture == null)
        {
            error = "Source texture is null.";
            return false;
        }

        Texture2DDescription source = sourceTexture.Description;
        int width = (int)source.Width;
        int height = (int)source.Height;
        // NV12 stores chroma at half resolution, so both sides must be even.
        if (width <= 0 || height <= 0 || width % 2 != 0 || height % 2 != 0)
        {
            error = $"NV12 needs even, non-zero dimensions; source is {width}x{height}.";
            return false;
        }

        ID3D11Texture2D? target = null;
        try
        {
            // The RenderTarget binding lets the video processor write its output into this
            // texture.
            target = _executor.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            });

            if (!D3D11VideoProcessorNv12Bridge.TryConvert(_executor, sourceTexture, target, out string reason))
            {
                error = reason;
                // The texture is released here because no frame has taken ownership of it yet.
                target.Dispose();
                return false;
            }

            var metadata = new NativeGpuSurfaceFrameMetadata
            {
                Width = width,
                Height = height,
                PixelFormat = NativeGpuSurfacePixelFormat.Nv12,
                Timestamp = timestamp,
                Duration = duration,
                FrameIndex = frameIndex,
                SourceKind = NativeGpuSurfaceSourceKind.EncoderInput,
                BackendName = "D3D11",
                ResourceKind = "D3D11Texture2D.NV12",
                DebugName = debugName ?? string.Empty,
                IsEncoderReady = true,
                EstimatedBytes = (long)width * height * 3 / 2
            };
            // The frame takes ownership of the texture, and the converter keeps no reference to
            // it. The access is encoder read and copy only, even though the texture is bound as a
            // render target.
            surface = new NativeGpuSurfaceFrame(metadata, target, IntPtr.Zero, NativeGpuSurfaceAccess.EncoderRead | NativeGpuSurfaceAccess.CopySource, ownsNativeResource: true);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // The target is null here when CreateTexture2D itself threw, and set when a later step
            // failed.
            target?.Dispose();
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Nothing is held to release: each target either goes to its frame or is disposed on failure,
    /// and the executor is not disposed here.
    /// </summary>
    public void Dispose()
    {
    }
}
