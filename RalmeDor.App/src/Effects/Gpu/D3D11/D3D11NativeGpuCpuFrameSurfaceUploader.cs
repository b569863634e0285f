using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Uploads a CPU RGBA frame once into a new D3D11 texture and hands it out as a native surface
/// frame that owns the texture. A destination surface of the same size and format is written in
/// place instead.
/// </summary>
internal sealed class D3D11NativeGpuCpuFrameSurfaceUploader
{
    private readonly ID3D11Device _device;

    public D3D11NativeGpuCpuFrameSurfaceUploader(ID3D11Device device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public NativeGpuSurfaceFrame UploadRgba(
        NativeGpuSurfaceFrame? destination,
        byte[] rgba,
        int width,
        int height,
        TimeSpan timestamp,
        long frameIndex,
        string sourceStage,
        string stream)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        // The length is computed as a long so large sizes cannot overflow int, e.g. 1920x1080
        // needs 8,294,400 bytes. Extra bytes past that length are ignored.
        if (width <= 0 || height <= 0 || rgba.Length < (long)width * height * 4)
            throw new ArgumentException($"RGBA buffer does not hold a {width}x{height} frame.", nameof(rgba));

        // Reuse requires the same size and Rgba8. The same destination is returned and its
        // metadata is not updated, so its timestamp and frame index stay as they were.
        if (destination?.NativeResource is ID3D11Texture2D target &&
            destination.Metadata.Width == width &&
            destination.Metadata.Height == height &&
            destination.Metadata.PixelFormat == NativeGpuSurfacePixelFormat.Rgba8)
        {
            UpdateTexture(target, rgba, width);
            return destination;
        }

        // A row pitch of width * 4 means tightly packed rows, e.g. 7,680 bytes per row at a width
        // of 1920.
        var texture = VorticeD3D11Factory.CreateTexture2DFromBytes(
            _device,
            new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            },
            rgba,
            width * 4);

        // A new upload has zero duration, is not encoder-ready, and gets a debug name of the form
        // "stage|stream".
        return D3D11NativeGpuSurfaceFrameFactory.FromTexture(
            texture,
            timestamp,
            TimeSpan.Zero,
            frameIndex,
            NativeGpuSurfaceSourceKind.FallbackReadback,
            (sourceStage ?? string.Empty) + "|" + (stream ?? string.Empty),
            ownsNativeResource: true,
            isEncoderReady: false);
    }

    private unsafe void UpdateTexture(ID3D11Texture2D target, byte[] rgba, int width)
    {
        // fixed pins the array so the garbage collector cannot move it during the copy. The null
        // box updates the whole of subresource 0.
        fixed (byte* ptr = rgba)
        {
            _device.ImmediateContext.UpdateSubresource(target, 0, null, (IntPtr)ptr, (uint)(width * 4), 0);
        }
    }
}
