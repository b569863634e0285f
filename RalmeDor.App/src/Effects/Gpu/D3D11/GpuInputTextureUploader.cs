/*
 * Uploads caller-supplied RGBA pixel buffers into new D3D11 textures. UploadRgbaToSrv checks the
 * arguments and buffer length, warns when the first four pixels are all zero, and creates a
 * Default-usage texture that can be both sampled and rendered into. It pairs that texture with a
 * shader resource view in an UploadResult that the caller owns and must dispose, and it logs
 * successes through a throttle. UploadRgbaToVideoProcessorInputTexture runs the same validation
 * and uses the same texture description, but it has no warning, no success log and no view; it
 * returns only the texture, which the caller owns.
 */
using Serilog;
using RalmeDor.Core.Infrastructure;
using System;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

public sealed class GpuInputTextureUploader
{
    private static readonly ILogger Log = Serilog.Log.ForContext<GpuInputTextureUploader>();

    /// <summary>
    /// Used for every texture and view this class creates; nothing here disposes it.
    /// </summary>
    private readonly ID3D11Device _device;

    public GpuInputTextureUploader(ID3D11Device device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>
    /// The struct is a readonly value type, so every copy refers to the same texture and view, and
    /// disposing any one copy releases them for all copies. Dispose releases the view before its
    /// texture and ignores exceptions from either.
    /// </summary>
    public readonly struct UploadResult : IDisposable
    {
        public ID3D11Texture2D Texture { get; }
        public ID3D11ShaderResourceView ShaderResourceView { get; }

        public UploadResult(ID3D11Texture2D texture, ID3D11ShaderResourceView shaderResourceView)
        {
            Texture = texture ?? throw new ArgumentNullException(nameof(texture));
            ShaderResourceView = shaderResourceView ?? throw new ArgumentNullException(nameof(shaderResourceView));
        }

        public void Dispose()
        {
            try { ShaderResourceView.Dispose(); } catch { }
            try { Texture.Dispose(); } catch { }
        }
    }

    public UploadResult UploadRgbaToSrv(byte[] rgba, int width, int height)
    {
        if (rgba is null) throw new ArgumentNullException(nameof(rgba));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        // Computed in long so that large sizes cannot wrap before the comparison. For example,
        // 40000x40000x4 is 6.4e9, which would overflow int, while 1920x1080 gives 8,294,400.
        long expected = (long)width * height * 4L;
        if (rgba.Length != expected)
        {
            Log.Error("[GPU_INPUT_INVALID] RGBA length mismatch. Got={Got} Expected={Expected} (WxH={W}x{H})", (long)rgba.Length, expected, width, height);
            throw new ArgumentException($"[GPU_INPUT_INVALID] RGBA length mismatch. Got={(long)rgba.Length} Expected={expected} (WxH={width}x{height})", nameof(rgba));
        }

        // Sanity warn: first 16 bytes all zero
        if (rgba.Length >= 16)
        {
            // Checks the first 16 bytes, which are four pixels. The result only produces a
            // warning: an all-black image is valid, so the upload continues.
            bool allZero = true;
            for (int i = 0; i < 16; i++)
            {
                if (rgba[i] != 0)
                {
                    allZero = false;
                    break;
                }
            }

            if (allZero)
            {
                Log.Warning("[GPU_INPUT_WARNING] First 16 RGBA bytes are all zero. This may be a valid black image, or an upstream conversion/upload issue. WxH={W}x{H}", width, height);
            }
        }

        // Rows are tightly packed with no padding, so 1920 pixels give a pitch of 7680 bytes.
        int rowPitch = checked(width * 4);

        // The RenderTarget bind flag together with Default usage lets later GPU passes write into
        // this input texture as well as sample it; no CPU access is requested.
        var desc = new Texture2DDescription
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
        };

        // Declared outside the try so that the catch can release whichever of the two objects was
        // already created.
        ID3D11Texture2D? texture = null;
        ID3D11ShaderResourceView? srv = null;

        try
        {
            texture = VorticeD3D11Factory.CreateTexture2DFromBytes(_device, desc, rgba, rowPitch);
            srv = VorticeD3D11Factory.CreateShaderResourceView(_device, texture);
            const string sampledKey = "GPU:InputUpload";
            var window = TimeSpan.FromSeconds(120);
            // The debug line is emitted only when the throttle allows it for this key within the
            // 120-second window. A positive suppressed count is reported first as a summary of the
            // skipped uploads.
            if (LogThrottle.ShouldLog(sampledKey, window, out var sup))
            {
                if (sup > 0)
                    Log.Information("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", sampledKey, sup, window.TotalSeconds);
                Log.Debug("[GPU_INPUT_UPLOADED] Sampled upload. WxH={W}x{H} Pitch={Pitch} Bytes={Bytes}", width, height, rowPitch, rgba.Length);
            }
            return new UploadResult(texture, srv);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[GPU_INPUT_UPLOAD_FAIL] Failed to upload RGBA to GPU. WxH={W}x{H}", width, height);

            // Releases the view before the texture, then rethrows the original exception so the
            // caller sees the real failure.
            try { srv?.Dispose(); } catch { }
            try { texture?.Dispose(); } catch { }

            throw;
        }
    }

    /// <summary>
    /// Returns a bare texture with the same description as UploadRgbaToSrv, so the caller must
    /// dispose it.
    /// </summary>
    public ID3D11Texture2D UploadRgbaToVideoProcessorInputTexture(byte[] rgba, int width, int height)
    {
        if (rgba is null) throw new ArgumentNullException(nameof(rgba));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        long expected = (long)width * height * 4L;
        if (rgba.Length != expected)
        {
            throw new ArgumentException($"[GPU_INPUT_INVALID] RGBA length mismatch. Got={(long)rgba.Length} Expected={expected} (WxH={width}x{height})", nameof(rgba));
        }

        int rowPitch = checked(width * 4);

        var desc = new Texture2DDescription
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
        };

        return VorticeD3D11Factory.CreateTexture2DFromBytes(_device, desc, rgba, rowPitch);
    }

}
