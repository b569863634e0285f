/*
 * Caches GPU textures and their shader resource views for material texture references, keyed by
 * the reference's cache key with case ignored. TryGetSrv checks the cache under a lock. On a miss
 * it gets RGBA bytes either from the reference or by decoding an image file, uploads them as an
 * immutable texture, creates a view and stores the pair. Insertion order is kept in a queue, so
 * once the count passes capacity the earliest-inserted entries are disposed first, and a cache hit
 * does not move an entry. A missing or failed load returns null unless the texture is required and
 * the policy is Strict, in which case the exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Serilog;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11
{
    /// <summary>
    /// Runtime-local texture cache for vNext material slots, isolated from legacy caches.
    /// </summary>
    internal sealed class GpuMaterialTextureRegistry : IDisposable
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<GpuMaterialTextureRegistry>();
        private readonly ID3D11Device _device;
        /// <summary>
        /// Never below 16, so a requested capacity of 8 gives 16.
        /// </summary>
        private readonly int _capacity;
        private readonly object _gate = new();
        /// <summary>
        /// Keys differing only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, CachedTexture> _cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A key is enqueued only when it first enters the cache, so each live key appears here at
        /// most once.
        /// </summary>
        private readonly Queue<string> _order = new();
        private bool _disposed;

        public GpuMaterialTextureRegistry(ID3D11Device device, int capacity = 96)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _capacity = Math.Max(16, capacity);
        }

        /// <summary>
        /// The returned view stays owned by the registry and is disposed when its entry is evicted
        /// or the registry is disposed.
        /// </summary>
        public ID3D11ShaderResourceView? TryGetSrv(MaterialTextureRef? texture, MissingTexturePolicy policy, out string status)
        {
            // This status is kept when the registry is disposed or no texture is given, and null
            // is returned.
            status = "NotRequested";
            if (_disposed || texture == null)
                return null;

            try
            {
                string key = texture.CacheKey;
                // Decoding and upload run inside the lock, so a second caller for the same key
                // waits and then gets a hit instead of loading again.
                lock (_gate)
                {
                    if (_cache.TryGetValue(key, out CachedTexture? cached))
                    {
                        status = "CacheHit";
                        GpuResourceRuntimeCounters.MaterialTextureCacheHit();
                        return cached.Srv;
                    }

                    GpuResourceRuntimeCounters.MaterialTextureCacheMiss();
                    byte[]? rgba = LoadTextureBytes(texture, out int width, out int height);
                    if (rgba == null)
                    {
                        // An optional texture, or any texture under a non-Strict policy, falls
                        // back to null; only a required texture under Strict throws.
                        status = texture.Required && policy == MissingTexturePolicy.Strict
                            ? "MissingStrict"
                            : "MissingFallback";
                        GpuResourceRuntimeCounters.MaterialTextureFallback();
                        if (texture.Required && policy == MissingTexturePolicy.Strict)
                            throw new FileNotFoundException("Required material texture is missing.", texture.Path);
                        return null;
                    }

                    ID3D11Texture2D owned = CreateTexture(rgba, width, height);
                    ID3D11ShaderResourceView srv = VorticeD3D11Factory.CreateShaderResourceView(_device, owned);
                    Store(key, new CachedTexture(owned, srv));
                    status = "Loaded";
                    Log.Information(
                        "[GPU_MATERIAL_TEXTURE_READY] Id={Id} Label={Label} Size={W}x{H} Key={Key} Live={Live} Capacity={Capacity}",
                        texture.Id,
                        texture.DebugLabel,
                        width,
                        height,
                        key,
                        _cache.Count,
                        _capacity);
                    return srv;
                }
            }
            catch (Exception ex) when (!texture.Required || policy != MissingTexturePolicy.Strict)
            {
                status = ex.GetType().Name;
                GpuResourceRuntimeCounters.MaterialTextureFallback();
                Log.Warning(ex, "[GPU_MATERIAL_TEXTURE_LOAD_FALLBACK] Id={Id} Label={Label} Path={Path}", texture.Id, texture.DebugLabel, texture.Path);
                return null;
            }
        }

        /// <summary>
        /// TryGetSrv only reaches this after a miss under the lock. Replacing an existing key
        /// disposes the old pair and keeps the key's original place in the eviction queue.
        /// </summary>
        private void Store(string key, CachedTexture texture)
        {
            if (!_cache.ContainsKey(key))
                _order.Enqueue(key);
            else if (_cache.TryGetValue(key, out CachedTexture? old))
            {
                SafeDispose(old.Srv);
                SafeDispose(old.Texture);
            }

            _cache[key] = texture;
            TrimToCapacity();
            GpuResourceRuntimeCounters.UpdateMaterialTextureCacheDepth(_cache.Count);
        }

        private void TrimToCapacity()
        {
            int evicted = 0;
            // With capacity 16 and 17 entries, one dequeue evicts the oldest entry. A dequeued key
            // that is no longer cached is skipped without being counted.
            while (_cache.Count > _capacity && _order.Count > 0)
            {
                string oldest = _order.Dequeue();
                if (_cache.TryGetValue(oldest, out CachedTexture? old))
                {
                    _cache.Remove(oldest);
                    SafeDispose(old.Srv);
                    SafeDispose(old.Texture);
                    evicted++;
                }
            }

            if (evicted > 0)
            {
                GpuResourceRuntimeCounters.MaterialTextureEvicted(evicted);
                Log.Information("[GPU_MATERIAL_TEXTURE_CACHE_TRIMMED] Evicted={Evicted} Live={Live} Capacity={Capacity}", evicted, _cache.Count, _capacity);
            }
        }

        /// <summary>
        /// Idempotent under the lock. Afterwards TryGetSrv returns null, so nothing new is cached.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                _disposed = true;
                foreach (CachedTexture cached in _cache.Values)
                {
                    SafeDispose(cached.Srv);
                    SafeDispose(cached.Texture);
                }
                _cache.Clear();
                GpuResourceRuntimeCounters.UpdateMaterialTextureCacheDepth(0);
            }
        }

        /// <summary>
        /// RGBA-backed references are returned as they are, with their own width and height. A
        /// path-backed reference whose file does not exist gives null and a zero size, which the
        /// caller treats as missing.
        /// </summary>
        private static byte[]? LoadTextureBytes(MaterialTextureRef texture, out int width, out int height)
        {
            if (texture.IsRgbaBacked)
            {
                width = texture.Width;
                height = texture.Height;
                return texture.Rgba;
            }

            if (!texture.IsPathBacked || !File.Exists(texture.Path))
            {
                width = 0;
                height = 0;
                return null;
            }

            return LoadBitmapRgba(texture.Path, out width, out height);
        }

        /// <summary>
        /// Redrawing into a 32bpp ARGB bitmap makes every source format yield 4 bytes per pixel.
        /// GDI+ stores these as B, G, R, A in memory.
        /// </summary>
        private static byte[] LoadBitmapRgba(string path, out int width, out int height)
        {
            using Bitmap source = new(path);
            using Bitmap converted = new(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(converted))
                graphics.DrawImage(source, 0, 0, source.Width, source.Height);
            width = converted.Width;
            height = converted.Height;

            Rectangle rect = new(0, 0, width, height);
            BitmapData data = converted.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // The absolute stride serves as the row pitch, so the copy also reads a negative,
                // bottom-up stride.
                int stride = Math.Abs(data.Stride);
                byte[] scan = new byte[stride * height];
                Marshal.Copy(data.Scan0, scan, 0, scan.Length);
                byte[] rgba = new byte[width * height * 4];
                // Swaps each pixel into R, G, B, A order and drops row padding. With stride 12 and
                // width 3, pixel (2,1) reads source offset 20, and its red byte at 22 goes to
                // target 20.
                for (int y = 0; y < height; y++)
                {
                    int sourceRow = y * stride;
                    int targetRow = y * width * 4;
                    for (int x = 0; x < width; x++)
                    {
                        int s = sourceRow + x * 4;
                        int t = targetRow + x * 4;
                        rgba[t] = scan[s + 2];
                        rgba[t + 1] = scan[s + 1];
                        rgba[t + 2] = scan[s];
                        rgba[t + 3] = scan[s + 3];
                    }
                }
                return rgba;
            }
            finally
            {
                // Runs even if the copy throws, so the bitmap is never left locked before it is
                // disposed.
                converted.UnlockBits(data);
            }
        }

        /// <summary>
        /// The texture is immutable with one mip level, so the bytes must be supplied here. The
        /// R8G8B8A8 format matches the byte order produced by LoadBitmapRgba.
        /// </summary>
        private ID3D11Texture2D CreateTexture(byte[] rgba, int width, int height)
        {
            Texture2DDescription desc = new()
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };
            // The row pitch is width * 4. It is checked, so an overflow throws OverflowException,
            // which becomes a fallback unless the texture is required under Strict.
            return VorticeD3D11Factory.CreateTexture2DFromBytes(_device, desc, rgba, checked(width * 4));
        }

        /// <summary>
        /// Exceptions are swallowed so that one failing release does not stop the remaining
        /// releases in a loop.
        /// </summary>
        private static void SafeDispose(IDisposable? disposable)
        {
            try { disposable?.Dispose(); }
            catch { }
        }

        /// <summary>
        /// Pairs the texture with its view so both are released together.
        /// </summary>
        private sealed class CachedTexture
        {
            public CachedTexture(ID3D11Texture2D texture, ID3D11ShaderResourceView srv)
            {
                Texture = texture;
                Srv = srv;
            }

            public ID3D11Texture2D Texture { get; }
            public ID3D11ShaderResourceView Srv { get; }
        }
    }
}
