/*
 * Creates and reads back the Direct3D 11 textures and sampler that GPU effect passes use. The
 * render-target factories return default-usage textures that a pass can both draw into and sample.
 * The staging factories return CPU-readable copies in matching formats. The two readback methods
 * share one path: check that the source's format and size match, copy it into a staging texture,
 * flush, map it for reading, and copy the pitched rows into a tightly packed byte array. Unmap
 * always runs in a finally block. Each readback bumps a runtime counter and logs its shape, with
 * the logging rate-limited.
 */
using System.Runtime.InteropServices;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Vortice.Direct3D11;
using MapFlags = Vortice.Direct3D11.MapFlags;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>Shared D3D11 texture helpers (Vortice) for Gpu effect passes.</summary>
internal static class GpuTextureUtils
{
    /// <summary>
    /// Tags every event from these helpers with this class as the source context.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(GpuTextureUtils));

    /// <summary>
    /// Binds the texture as both render target and shader resource, so one pass can draw into it
    /// and a later pass can sample it. Width and height must be positive, and each is cast to uint.
    /// </summary>
    public static ID3D11Texture2D CreateRenderTargetRgba(ID3D11Device device, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            ArraySize = 1,
            MipLevels = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };

        return VorticeD3D11Factory.CreateTexture2D(device, desc);
    }

    /// <summary>
    /// Same as the RGBA render target, but with a single 8-bit unsigned-normalized channel, one
    /// byte per texel.
    /// </summary>
    public static ID3D11Texture2D CreateRenderTargetR8(ID3D11Device device, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            ArraySize = 1,
            MipLevels = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };

        return VorticeD3D11Factory.CreateTexture2D(device, desc);
    }

    /// <summary>Staging (CPU readable) RGBA.</summary>
    public static ID3D11Texture2D CreateStagingReadbackRgba(ID3D11Device device, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            ArraySize = 1,
            MipLevels = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        };

        return VorticeD3D11Factory.CreateTexture2D(device, desc);
    }

    /// <summary>
    /// Staging usage with no bind flags, so the pipeline cannot bind this texture; it serves only
    /// as a copy destination that the CPU maps for reading.
    /// </summary>
    public static ID3D11Texture2D CreateStagingReadbackBgra(ID3D11Device device, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            ArraySize = 1,
            MipLevels = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        };

        return VorticeD3D11Factory.CreateTexture2D(device, desc);
    }

    public static ID3D11Texture2D CreateStagingReadbackR8(ID3D11Device device, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            ArraySize = 1,
            MipLevels = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        };

        return VorticeD3D11Factory.CreateTexture2D(device, desc);
    }

    /// <summary>
    /// Trilinear filtering with clamped addressing, so samples past the edge repeat the edge texel.
    /// BorderColor only applies to Border addressing, so it has no effect here. A MaxLOD of
    /// float.MaxValue leaves every mip level available.
    /// </summary>
    public static ID3D11SamplerState CreateLinearClampSampler(ID3D11Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        var desc = new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp,
            BorderColor = new Vortice.Mathematics.Color4(0f, 0f, 0f, 0f),
            ComparisonFunc = ComparisonFunction.Never,
            MaxAnisotropy = 1,
            MipLODBias = 0f,
            MinLOD = 0f,
            MaxLOD = float.MaxValue
        };

        return VorticeD3D11Factory.CreateSamplerState(device, desc);
    }

    /// <summary>
    /// Copies the GPU RGBA texture to a cached staging texture and reads back CPU bytes.
    /// Supports pitched rows (RowPitch can exceed width*4 due to alignment).
    /// </summary>
    public static byte[] ReadBackRgbaFromRgbaTexture(
        ID3D11Device device,
        ID3D11DeviceContext ctx,
        GpuD3D11ResourceCache cache,
        ID3D11Texture2D gpuTex,
        int width,
        int height)
    {
        // The device parameter is only null-checked here, because the staging texture comes from
        // the cache.
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(cache);

        ValidateReadbackSource(gpuTex, width, height);

        // The rented staging texture is disposed on every exit, including a thrown exception.
        using var staging = cache.RentStagingRgba(width, height);
        var stagingTex = staging.Texture;
        // CopyResource only queues the copy. Flush submits it, and the blocking Map that follows
        // waits until the copy has finished before the bytes are read.
        ctx.CopyResource(stagingTex, gpuTex);
        ctx.Flush();

        GpuResourceRuntimeCounters.Readback();
        var mapped = VorticeD3D11Factory.Map(ctx, stagingTex, MapMode.Read, MapFlags.None);
        try
        {
            // A checked cast, so a RowPitch above int.MaxValue throws OverflowException instead of
            // wrapping; the finally block still unmaps.
            var rowPitch = checked((int)mapped.RowPitch);
            LogReadbackShape(width, height, rowPitch);
            return CopyMappedRows(mapped.DataPointer, rowPitch, width, height);
        }
        finally
        {
            VorticeD3D11Factory.Unmap(ctx, stagingTex);
        }
    }

    /// <summary>Copies GPU B8G8R8A8 texture to a fresh staging texture and reads back.</summary>
    public static byte[] ReadBackBgraFromBgraTexture(
        ID3D11Device device,
        ID3D11DeviceContext ctx,
        GpuD3D11ResourceCache cache,
        ID3D11Texture2D gpuTex,
        int width,
        int height)
    {
        // Same flow as the RGBA readback, except that a new staging texture is created from the
        // device for each call and disposed at the end.
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(cache);

        ValidateReadbackSourceBgra(gpuTex, width, height);

        using var staging = CreateStagingReadbackBgra(device, width, height);
        ctx.CopyResource(staging, gpuTex);
        ctx.Flush();

        GpuResourceRuntimeCounters.Readback();
        var mapped = VorticeD3D11Factory.Map(ctx, staging, MapMode.Read, MapFlags.None);
        try
        {
            var rowPitch = checked((int)mapped.RowPitch);
            LogReadbackShape(width, height, rowPitch);
            return CopyMappedRows(mapped.DataPointer, rowPitch, width, height);
        }
        finally
        {
            VorticeD3D11Factory.Unmap(ctx, staging);
        }
    }

    /// <summary>
    /// D3D11 CopyResource needs the source and destination to have the same size and a compatible
    /// format. Checking here turns a mismatch into an exception with a tag before any GPU work is
    /// queued.
    /// </summary>
    private static void ValidateReadbackSource(ID3D11Texture2D gpuTex, int width, int height)
    {
        if (gpuTex == null) throw new ArgumentNullException(nameof(gpuTex));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        var gd = gpuTex.Description;
        if (gd.Format != Format.R8G8B8A8_UNorm)
            throw new InvalidOperationException($"[GPU_READBACK_FORMAT_MISMATCH] Expected R8G8B8A8_UNorm, got {gd.Format}.");
        if ((int)gd.Width != width || (int)gd.Height != height)
            throw new InvalidOperationException($"[GPU_READBACK_SIZE_MISMATCH] Expected {width}x{height}, got {gd.Width}x{gd.Height}.");
    }

    private static void ValidateReadbackSourceBgra(ID3D11Texture2D gpuTex, int width, int height)
    {
        if (gpuTex == null) throw new ArgumentNullException(nameof(gpuTex));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        var gd = gpuTex.Description;
        if (gd.Format != Format.B8G8R8A8_UNorm)
            throw new InvalidOperationException($"[GPU_READBACK_FORMAT_MISMATCH] Expected B8G8R8A8_UNorm, got {gd.Format}.");
        if ((int)gd.Width != width || (int)gd.Height != height)
            throw new InvalidOperationException($"[GPU_READBACK_SIZE_MISMATCH] Expected {width}x{height}, got {gd.Width}x{gd.Height}.");
    }

    /// <summary>
    /// Both readback paths share the throttle key, so together they produce at most one sampled
    /// debug line per 120-second window whenever ShouldLog allows it. The count of suppressed calls
    /// is reported first when it is nonzero.
    /// </summary>
    private static void LogReadbackShape(int width, int height, int rowPitch)
    {
        try
        {
            // For example, width 3 gives rowBytes 12.
            var rowBytes = checked(width * 4);
            const string key = "GPU:Readback";
            var throttle = TimeSpan.FromSeconds(120);
            if (RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(key, throttle, out var suppressed))
            {
                if (suppressed > 0)
                    Log.Information("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}",
                        key, suppressed, throttle.TotalSeconds);
                Log.Debug("[GPU_READBACK_MAP] Sampled readback. Tex={W}x{H} RowPitch={RowPitch} RowBytes={RowBytes}",
                    width, height, rowPitch, rowBytes);
            }
            // This check runs on every call, outside the throttle. It only logs; the copy still
            // goes ahead.
            if (rowPitch < rowBytes)
                Log.Error("[GPU_READBACK_ROW_PITCH_TOO_SMALL] RowPitch={RowPitch} < RowBytes={RowBytes} (W={W} H={H})",
                    rowPitch, rowBytes, width, height);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies height rows of width*4 bytes each, reading from offset y*rowPitch and writing to
    /// offset y*width*4, which drops the row padding. Example: width 3, height 2, rowPitch 16 gives
    /// a 24-byte array, and row 1 is read from source offset 16 and written at offset 12.
    /// </summary>
    private static byte[] CopyMappedRows(nint src, int rowPitch, int width, int height)
    {
        // The size is computed with checked arithmetic, so very large dimensions throw
        // OverflowException instead of allocating a wrapped, too-small array.
        var dst = new byte[checked(width * height * 4)];
        var rowBytes = checked(width * 4);
        for (int y = 0; y < height; y++)
        {
            var srcOffset = checked(y * rowPitch);
            var dstOffset = checked(y * rowBytes);
            Marshal.Copy(IntPtr.Add(src, srcOffset), dst, dstOffset, rowBytes);
        }
        return dst;
    }
}
