/*
 * Converts an RGBA GPU texture to NV12 along two paths. The readback path renders a pixel shader
 * into a rented R8 target half again as tall as the frame, copies it to a rented staging texture,
 * maps it and gathers the rows into a dense byte array, which ConvertTextureToFrame wraps in an
 * "nv12" RawFrame. The encoder path hands the texture to D3D11GpuRgbaToNv12EncoderSurfaceConverter
 * and returns its surface frame without readback. Both paths check the source size and format
 * first.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// RGBA -> NV12 conversion on the GPU.
///
/// Readback path:
///   RGBA shader -> packed R8 render target (Y plane followed by UV rows) -> CPU readback -> RawFrame(nv12)
///
/// Encoder surface path:
///   RGBA/BGRA source -> encoder-ready NV12 surface reference
///
/// Color conversion itself is always done by the shader, never on the CPU.
/// </summary>
internal sealed class GpuRgbaToPackedNv12Converter
{
    /// <summary>
    /// Kernel file name used both to load bytecode from the registry and as the pixel-shader cache
    /// key.
    /// </summary>
    private const string KernelName = "VS.Gpu.RgbaToNv12Packed.ps";
    private static readonly ILogger Log = Serilog.Log.ForContext<GpuRgbaToPackedNv12Converter>();

    private readonly GpuD3D11ShaderExecutor _executor;
    private readonly GpuD3D11ResourceCache _resources;
    private readonly GpuKernelRegistry _kernels;

    public GpuRgbaToPackedNv12Converter(
        GpuD3D11ShaderExecutor executor,
        GpuD3D11ResourceCache resources,
        GpuKernelRegistry kernels)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _kernels = kernels ?? throw new ArgumentNullException(nameof(kernels));
    }

    public RawFrame ConvertTextureToFrame(ID3D11Texture2D sourceRgbaTexture, int width, int height, TimeSpan timestamp, string debugName)
    {
        var bytes = ConvertTextureToBytes(sourceRgbaTexture, width, height, debugName);
        return new RawFrame(bytes, width, height, "nv12", timestamp);
    }

    public RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces.NativeGpuSurfaceFrame CreateEncoderReadySurfaceReference(
        ID3D11Texture2D sourceTexture,
        int width,
        int height,
        TimeSpan timestamp,
        TimeSpan duration,
        long frameIndex,
        string? debugName)
    {
        // Unlike the readback path, this path also accepts BGRA and NV12 sources.
        ValidateSource(sourceTexture, width, height, allowBgra: true);

        // A fresh converter is built per call over the shared executor; a false result or a null
        // surface becomes an InvalidOperationException carrying the converter's error text, and a
        // blank debug name falls back to a fixed label.
        var converter = new D3D11GpuRgbaToNv12EncoderSurfaceConverter(_executor);
        if (!converter.TryConvertToEncoderSurface(
                sourceTexture,
                timestamp,
                duration,
                frameIndex,
                string.IsNullOrWhiteSpace(debugName) ? "GpuRgbaToDxgiNv12Surface" : debugName!.Trim(),
                out var surface,
                out var error) ||
            surface is null)
        {
            throw new InvalidOperationException("[GPU_ENCODER_NV12_SURFACE_CREATE_FAIL] " + error);
        }

        return surface;
    }

    public byte[] ConvertTextureToBytes(ID3D11Texture2D sourceRgbaTexture, int width, int height, string debugName)
    {
        ValidateSource(sourceRgbaTexture, width, height);

        // NV12 stores a full-resolution Y plane plus a half-height chroma plane, so the packed
        // target has height + height/2 rows; for 1920x1080 that is 1620 rows and 1920*1620 =
        // 3,110,400 bytes. checked makes overflow throw instead of wrapping.
        var packedHeight = checked(height + (height / 2));
        var expectedBytes = checked(width * packedHeight);

        // Declared outside the try so the outer finally can release whichever views were created,
        // even when a later step throws.
        ID3D11ShaderResourceView sourceSrv = null!;
        ID3D11RenderTargetView targetRtv = null!;

        try
        {
            // Both rented textures and the constant buffer go back to the cache when these using
            // scopes end, which is after the staging texture has been unmapped.
            using var nv12Rt = _resources.RentRenderTargetR8(width, packedHeight);
            using var staging = _resources.RentStagingR8(width, packedHeight);

            var nv12Texture = nv12Rt.Texture;
            var stagingTex = staging.Texture;

            sourceSrv = VorticeD3D11Factory.CreateShaderResourceView(_executor.Device, sourceRgbaTexture);
            targetRtv = VorticeD3D11Factory.CreateRenderTargetView(_executor.Device, nv12Texture);

            var bytecode = _kernels.GetOrLoad(KernelName);
            var pixelShader = _resources.GetPixelShader(KernelName, bytecode);
            var sampler = _resources.GetLinearClampSampler();

            using var cb = _resources.RentConstantBuffer(BuildConstants(width, height, packedHeight));

            // flushAtEnd is false because the copy below is followed by an explicit Flush, so a
            // single flush covers both the pass and the copy.
            _executor.RunFullscreenPass(
                targetRtv,
                pixelShader,
                sourceSrv,
                sampler,
                cb.Buffer,
                width: width,
                height: packedHeight,
                flushAtEnd: false);

            // A default-usage render target cannot be mapped for CPU reads, so the result is
            // copied into the staging texture, which is the one mapped below.
            _executor.Context.CopyResource(stagingTex, nv12Texture);
            _executor.Context.Flush();
            GpuResourceRuntimeCounters.Readback();

            var mapped = VorticeD3D11Factory.Map(
                _executor.Context,
                stagingTex,
                Vortice.Direct3D11.MapMode.Read,
                Vortice.Direct3D11.MapFlags.None);

            try
            {
                // RowPitch can be larger than width because mapped rows may be padded, which is
                // why rows are copied one at a time rather than as one block.
                var rowPitch = checked((int)mapped.RowPitch);
                var bytes = CopyR8Rows(mapped.DataPointer, rowPitch, width, packedHeight);

                RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Debug(
                    Log,
                    "GPU_NV12_PACKED_READBACK_OK",
                    "[GPU_NV12_PACKED_READBACK_OK] Name={DebugName} Size={W}x{H} PackedHeight={PackedH} Bytes={Bytes} RowPitch={RowPitch}",
                    debugName,
                    width,
                    height,
                    packedHeight,
                    bytes.Length,
                    rowPitch);

                // Guards the contract that callers receive exactly width * packedHeight bytes with
                // no padding.
                if (bytes.Length != expectedBytes)
                {
                    throw new InvalidOperationException(
                        $"[GPU_NV12_PACKED_SIZE_MISMATCH] Expected={expectedBytes} Actual={bytes.Length}");
                }

                return bytes;
            }
            finally
            {
                VorticeD3D11Factory.Unmap(_executor.Context, stagingTex);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "[GPU_NV12_PACKED_READBACK_FAIL] Name={DebugName} Size={W}x{H}",
                debugName,
                width,
                height);
            throw;
        }
        finally
        {
            SafeDispose(targetRtv);
            SafeDispose(sourceSrv);
        }
    }

    /// <summary>
    /// Packs width, height and packedHeight as floats into an eight-float block of 32 bytes with
    /// the remaining slots zero; D3D11 constant buffer sizes must be a multiple of 16 bytes.
    /// </summary>
    private static byte[] BuildConstants(int width, int height, int packedHeight)
    {
        var values = new[]
        {
            width, height, packedHeight, 0f,
            0f, 0f, 0f, 0f,
        };

        var bytes = new byte[values.Length * sizeof(float)];
        Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Copies the rows of a mapped R8 texture into a dense array, dropping row padding. With width
    /// 1000 and rowPitch 1024, row 3 is read from byte 3072 and written at byte 3000.
    /// </summary>
    private static byte[] CopyR8Rows(nint src, int rowPitch, int width, int rows)
    {
        if (rowPitch < width)
        {
            throw new InvalidOperationException(
                $"[GPU_NV12_ROW_PITCH_TOO_SMALL] RowPitch={rowPitch} Width={width}");
        }

        var bytes = new byte[checked(width * rows)];
        for (var row = 0; row < rows; row++)
        {
            Marshal.Copy(
                IntPtr.Add(src, checked(row * rowPitch)),
                bytes,
                checked(row * width),
                width);
        }

        return bytes;
    }

    private static void ValidateSource(ID3D11Texture2D texture, int width, int height) =>
        ValidateSource(texture, width, height, allowBgra: false);

    private static void ValidateSource(
        ID3D11Texture2D texture,
        int width,
        int height,
        bool allowBgra)
    {
        if (texture == null)
        {
            throw new ArgumentNullException(nameof(texture));
        }

        // The texture description must match the requested width and height exactly. The format
        // check then always allows R8G8B8A8_UNorm and allows BGRA or NV12 only when allowBgra is
        // set.
        var desc = texture.Description;
        if ((int)desc.Width != width || (int)desc.Height != height)
        {
            throw new InvalidOperationException(
                $"[GPU_NV12_SOURCE_SIZE_MISMATCH] Expected={width}x{height} Actual={desc.Width}x{desc.Height}");
        }

        if (desc.Format != Vortice.DXGI.Format.R8G8B8A8_UNorm &&
            !(allowBgra && desc.Format == Vortice.DXGI.Format.B8G8R8A8_UNorm) &&
            !(allowBgra && desc.Format == Vortice.DXGI.Format.NV12))
        {
            throw new InvalidOperationException(
                $"[GPU_NV12_SOURCE_FORMAT_MISMATCH] Expected=R8G8B8A8_UNorm/BGRA/NV12 Actual={desc.Format}");
        }
    }

    /// <summary>
    /// Swallows exceptions from Dispose so a failing release inside finally cannot hide the
    /// exception being rethrown.
    /// </summary>
    private static void SafeDispose(IDisposable? value)
    {
        try { value?.Dispose(); }
        catch { }
    }
}
