/*
 * Loads a material atlas image from disk once, turns it into RGBA bytes and uploads it to an
 * immutable D3D11 texture, then hands out a cached shader resource view of it.
 * TryGetMaterialAtlasSrv does all of its work under one lock. The first call resolves the path,
 * loads and converts the bitmap, and creates the texture and view. Later calls return the cached
 * view and count a cache hit. If that first attempt found no file or threw, later calls return
 * null and count a fallback without retrying. Dispose releases the view and texture, and after
 * disposal the getter returns null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Serilog;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal sealed class GpuHeroFxMaterialAtlasSrvProvider : IDisposable
{
    private static readonly ILogger Log = Serilog.Log.ForContext<GpuHeroFxMaterialAtlasSrvProvider>();

    /// <summary>
    /// Used to create the texture and view; Dispose in this class releases only those two and never
    /// the device.
    /// </summary>
    private readonly ID3D11Device _device;
    /// <summary>
    /// Serializes load attempts and cache reads so that two threads asking at once cannot both load
    /// the atlas and create duplicate textures.
    /// </summary>
    private readonly object _gate = new();
    private ID3D11Texture2D? _texture;
    private ID3D11ShaderResourceView? _srv;
    /// <summary>
    /// Set once before the first load and never cleared, so a missing or broken atlas costs one
    /// attempt; every later call takes the null fallback path.
    /// </summary>
    private bool _attempted;
    private bool _disposed;

    public GpuHeroFxMaterialAtlasSrvProvider(ID3D11Device device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public ID3D11ShaderResourceView? TryGetMaterialAtlasSrv()
    {
        // Checked before taking the lock, so a disposed provider answers null without waiting on a
        // load in progress.
        if (_disposed)
        {
            return null;
        }

        lock (_gate)
        {
            if (_srv != null)
            {
                GpuResourceRuntimeCounters.MaterialTextureCacheHit();
                return _srv;
            }

            if (_attempted)
            {
                GpuResourceRuntimeCounters.MaterialTextureFallback();
                return null;
            }

            // Set before any work that can throw, so an exception still counts as the one attempt.
            _attempted = true;
            GpuResourceRuntimeCounters.MaterialTextureCacheMiss();
            try
            {
                // The file-existence test treats a missing atlas as an expected case: it logs a
                // warning and returns null rather than throwing into the catch below.
                var path = ResolveAtlasPath();
                if (!File.Exists(path))
                {
                    GpuResourceRuntimeCounters.MaterialTextureFallback();
                    Log.Warning("[HEROFX_MATERIAL_ATLAS_MISSING] Path={Path}", path);
                    return null;
                }

                var rgba = LoadBitmapRgba(path, out var width, out var height);
                _texture = CreateTexture(rgba, width, height);
                // The view is created only after the texture succeeds; if either step throws, the
                // catch releases whatever was made so that no half-built pair stays cached.
                _srv = VorticeD3D11Factory.CreateShaderResourceView(_device, _texture);
                Log.Information("[HEROFX_MATERIAL_ATLAS_BOUND] Path={Path} Size={W}x{H}", path, width, height);
                return _srv;
            }
            catch (Exception ex)
            {
                GpuResourceRuntimeCounters.MaterialTextureFallback();
                Log.Warning(ex, "[HEROFX_MATERIAL_ATLAS_LOAD_FAIL]");
                SafeDispose(_srv);
                SafeDispose(_texture);
                _srv = null;
                _texture = null;
                return null;
            }
        }
    }

    private static string ResolveAtlasPath() =>
        HeroFxProAssetRuntimeResolver.ResolveRuntimeMasterAtlasPath();

    /// <summary>
    /// Drawing the source onto a fresh 32bpp ARGB bitmap converts any input pixel format, such as
    /// paletted or 24-bit, into one 4-byte-per-pixel layout before the bits are locked. GDI+ stores
    /// that format in memory as B, G, R, A bytes.
    /// </summary>
    private static byte[] LoadBitmapRgba(string path, out int width, out int height)
    {
        using var source = new System.Drawing.Bitmap(path);
        using var output = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(output))
        {
            g.DrawImage(source, 0, 0, source.Width, source.Height);
        }

        width = output.Width;
        height = output.Height;
        var rect = new System.Drawing.Rectangle(0, 0, width, height);
        var data = output.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // The copy steps through rows by stride, not by width*4, so any row padding in the
            // locked bits is skipped. For example, width 2 with stride 8 puts pixel (1,1) at
            // source byte 8+4=12 and destination byte 2*4+4=12.
            var stride = Math.Abs(data.Stride);
            var bgra = new byte[stride * height];
            Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
            var rgba = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            {
                var srcRow = y * stride;
                var dstRow = y * width * 4;
                for (var x = 0; x < width; x++)
                {
                    var src = srcRow + x * 4;
                    var dst = dstRow + x * 4;
                    // Swaps the first and third bytes to turn B,G,R,A into R,G,B,A, which matches
                    // the R8G8B8A8_UNorm texture format; green and alpha stay where they are.
                    rgba[dst] = bgra[src + 2];
                    rgba[dst + 1] = bgra[src + 1];
                    rgba[dst + 2] = bgra[src + 0];
                    rgba[dst + 3] = bgra[src + 3];
                }
            }

            return rgba;
        }
        finally
        {
            // Unlocking in finally keeps the bitmap usable for its own disposal even if the copy
            // throws.
            output.UnlockBits(data);
        }
    }

    /// <summary>
    /// Immutable usage means the bytes must be supplied at creation and can never be updated
    /// afterwards; there is one mip level and no CPU access. The row pitch is tightly packed at
    /// width*4. The checked multiply throws OverflowException on overflow, and the caller's catch
    /// turns that into the null fallback.
    /// </summary>
    private ID3D11Texture2D CreateTexture(byte[] rgba, int width, int height)
    {
        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Immutable,
            CPUAccessFlags = CpuAccessFlags.None,
            Format = Format.R8G8B8A8_UNorm,
            MipLevels = 1,
            MiscFlags = ResourceOptionFlags.None,
            SampleDescription = new SampleDescription(1, 0)
        };

        return VorticeD3D11Factory.CreateTexture2DFromBytes(_device, desc, rgba, checked(width * 4));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before releasing resources so that a repeated Dispose returns at once.
        _disposed = true;
        SafeDispose(_srv);
        SafeDispose(_texture);
        _srv = null;
        _texture = null;
    }

    /// <summary>
    /// Swallows any exception from Dispose so that releasing the view never stops the texture from
    /// being released.
    /// </summary>
    private static void SafeDispose(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch
        {
        }
    }
}
