/*
 * Pools Direct3D 11 resources for one device: pixel shaders cached by kernel suffix plus a SHA-256
 * of their bytecode, one linear-clamp sampler created on first use, and stacks of render-target
 * textures, staging textures, render-target surface bundles and dynamic constant buffers, grouped
 * in buckets by size and format. A rent method pops a matching pooled resource under _sync, or
 * creates a new one outside the lock, then wraps it in a lease that holds this cache and the
 * bucket key. Return, ReturnSurface and ReturnConstantBuffer push a resource back if its bucket
 * has room and dispose it otherwise, then report the summed pool depths to the runtime counters.
 * After Dispose, rent methods throw ObjectDisposedException and returned resources are disposed
 * rather than pooled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Vortice.Direct3D11;
using MapFlags = Vortice.Direct3D11.MapFlags;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11
{
    internal sealed class GpuD3D11ResourceCache : IDisposable
    {
        /// <summary>
        /// Per-bucket caps: a returned resource that finds its stack already at the cap is disposed
        /// instead of pushed, so each bucket holds at most 8 textures, 8 surface bundles or 16
        /// constant buffers.
        /// </summary>
        private const int MaxTexturesPerBucket = 8;
        private const int MaxSurfaceBundlesPerBucket = 8;
        private const int MaxConstantBuffersPerBucket = 16;

        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<GpuD3D11ResourceCache>();

        private readonly ID3D11Device _device;
        private readonly object _sync = new();
        /// <summary>
        /// Keys come from BuildShaderKey and are compared ignoring case, so suffixes that differ
        /// only in letter case share an entry when the bytecode matches.
        /// </summary>
        private readonly Dictionary<string, ID3D11PixelShader> _pixelShaders = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys come from BuildTextureKey, for example "rt:R8G8B8A8_UNorm:640x480"; staging
        /// textures are kept in a separate map keyed the same way with the "staging" prefix.
        /// </summary>
        private readonly Dictionary<string, Stack<ID3D11Texture2D>> _renderTargets = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Stack<ID3D11Texture2D>> _stagingTextures = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Stack<GpuRenderTargetSurfaceBundle>> _renderSurfaces = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the padded byte size, so a buffer is reused only for data that pads to exactly
        /// the same length.
        /// </summary>
        private readonly Dictionary<int, Stack<ID3D11Buffer>> _constantBuffers = new();

        /// <summary>
        /// Shared by every caller once created; released only by Dispose.
        /// </summary>
        private ID3D11SamplerState? _linearClampSampler;
        private bool _disposed;

        public GpuD3D11ResourceCache(ID3D11Device device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }

        /// <summary>
        /// Arguments are checked before the disposed check. The SHA-256 hash is computed before the
        /// lock is taken, so the lock covers only the lookup and creation. Because creation happens
        /// inside the lock, two concurrent callers with the same key get the same shader instance.
        /// </summary>
        public ID3D11PixelShader GetPixelShader(string kernelFileSuffix, byte[] bytecode)
        {
            if (string.IsNullOrWhiteSpace(kernelFileSuffix))
            {
                throw new ArgumentException("Kernel suffix is required.", nameof(kernelFileSuffix));
            }

            if (bytecode == null || bytecode.Length == 0)
            {
                throw new ArgumentException("Shader bytecode is empty.", nameof(bytecode));
            }

            ThrowIfDisposed();

            string key = BuildShaderKey(kernelFileSuffix, bytecode);
            lock (_sync)
            {
                if (_pixelShaders.TryGetValue(key, out ID3D11PixelShader? shader))
                {
                    GpuResourceRuntimeCounters.PixelShaderHit();
                    return shader;
                }

                // If creation throws, nothing is stored, and the next call with the same key tries
                // again.
                ID3D11PixelShader created = VorticeD3D11Factory.CreatePixelShader(_device, bytecode);
                _pixelShaders[key] = created;
                GpuResourceRuntimeCounters.PixelShaderMiss();
                Log.Debug("[GPU_RESOURCE_SHADER_CACHE_MISS] Kernel={Kernel} CachedShaders={Count}", kernelFileSuffix, _pixelShaders.Count);
                return created;
            }
        }

        /// <summary>
        /// Lazy creation under the lock, so concurrent first calls create a single sampler.
        /// </summary>
        public ID3D11SamplerState GetLinearClampSampler()
        {
            ThrowIfDisposed();
            lock (_sync)
            {
                if (_linearClampSampler != null)
                {
                    GpuResourceRuntimeCounters.SamplerHit();
                    return _linearClampSampler;
                }

                _linearClampSampler = GpuTextureUtils.CreateLinearClampSampler(_device);
                GpuResourceRuntimeCounters.SamplerMiss();
                Log.Debug("[GPU_RESOURCE_SAMPLER_CREATED] Type=LinearClamp");
                return _linearClampSampler;
            }
        }

        /// <summary>
        /// The RGBA and R8 variants share the "rt" prefix, but the format is part of the key, so
        /// they land in separate buckets.
        /// </summary>
        public GpuTextureLease RentRenderTargetRgba(int width, int height)
        {
            return RentTexture(width, height, Format.R8G8B8A8_UNorm, "rt", GpuTextureLeaseKind.RenderTarget, GpuTextureUtils.CreateRenderTargetRgba);
        }

        public GpuTextureLease RentRenderTargetR8(int width, int height)
        {
            return RentTexture(width, height, Format.R8_UNorm, "rt", GpuTextureLeaseKind.RenderTarget, GpuTextureUtils.CreateRenderTargetR8);
        }

        public GpuTextureLease RentStagingRgba(int width, int height)
        {
            return RentTexture(width, height, Format.R8G8B8A8_UNorm, "staging", GpuTextureLeaseKind.Staging, GpuTextureUtils.CreateStagingReadbackRgba);
        }

        public GpuTextureLease RentStagingR8(int width, int height)
        {
            return RentTexture(width, height, Format.R8_UNorm, "staging", GpuTextureLeaseKind.Staging, GpuTextureUtils.CreateStagingReadbackR8);
        }

        /// <summary>
        /// A surface bundle pairs a render-target texture with its render-target and
        /// shader-resource views, so a pooled bundle is reused without creating those views again.
        /// </summary>
        public GpuRenderTargetSurfaceLease RentRenderTargetRgbaSurface(int width, int height)
        {
            ThrowIfDisposed();
            string key = BuildTextureKey(width, height, Format.R8G8B8A8_UNorm, "surface");
            lock (_sync)
            {
                if (_renderSurfaces.TryGetValue(key, out Stack<GpuRenderTargetSurfaceBundle>? stack) && stack.Count > 0)
                {
                    GpuResourceRuntimeCounters.SurfaceBundlePoolHit();
                    return new GpuRenderTargetSurfaceLease(this, stack.Pop(), key);
                }
            }

            // On a miss the texture and both views are created outside the lock, so a slow
            // allocation does not block other renters.
            GpuResourceRuntimeCounters.SurfaceBundlePoolMiss();
            ID3D11Texture2D texture = GpuTextureUtils.CreateRenderTargetRgba(_device, width, height);
            var bundle = new GpuRenderTargetSurfaceBundle(
                texture,
                VorticeD3D11Factory.CreateRenderTargetView(_device, texture),
                VorticeD3D11Factory.CreateShaderResourceView(_device, texture));
            return new GpuRenderTargetSurfaceLease(this, bundle, key);
        }

        /// <summary>
        /// The data is padded by AlignConstantBufferBytes first, and the padded length becomes both
        /// the buffer's ByteWidth and its pool key.
        /// </summary>
        public GpuConstantBufferLease RentConstantBuffer(byte[] data)
        {
            ThrowIfDisposed();
            byte[] padded = GpuConstantBufferUtils.AlignConstantBufferBytes(data);
            int sizeInBytes = padded.Length;

            ID3D11Buffer? buffer = null;
            lock (_sync)
            {
                if (_constantBuffers.TryGetValue(sizeInBytes, out Stack<ID3D11Buffer>? stack) && stack.Count > 0)
                {
                    buffer = stack.Pop();
                    GpuResourceRuntimeCounters.ConstantBufferPoolHit();
                }
            }

            if (buffer == null)
            {
                buffer = CreateDynamicConstantBuffer(sizeInBytes);
                GpuResourceRuntimeCounters.ConstantBufferPoolMiss();
                GpuResourceRuntimeCounters.ConstantBufferCreated();
            }

            // Runs for both pooled and new buffers, outside the lock. WriteDiscard replaces the
            // whole contents, so nothing from the buffer's previous lease survives.
            WriteConstantBuffer(buffer, padded);
            return new GpuConstantBufferLease(this, buffer, sizeInBytes);
        }

        /// <summary>
        /// The key must be the one produced when the texture was rented, or the texture goes into a
        /// bucket for a different size or format. A null texture is ignored.
        /// </summary>
        internal void Return(ID3D11Texture2D texture, GpuTextureLeaseKind kind, string key)
        {
            if (texture == null)
            {
                return;
            }

            lock (_sync)
            {
                // Leases that outlive the cache still come back here, and their resources are
                // disposed because the pools have already been cleared.
                if (_disposed)
                {
                    SafeDispose(texture);
                    return;
                }

                // The kind selects the map, so it must match the kind the texture was rented with.
                Dictionary<string, Stack<ID3D11Texture2D>> map = kind == GpuTextureLeaseKind.RenderTarget ? _renderTargets : _stagingTextures;
                if (!map.TryGetValue(key, out Stack<ID3D11Texture2D>? stack))
                {
                    // Buckets are created on first return, not on rent, because a rented resource
                    // that is never returned needs no stack.
                    map[key] = stack = new Stack<ID3D11Texture2D>();
                }

                if (stack.Count >= MaxTexturesPerBucket)
                {
                    SafeDispose(texture);
                }
                else
                {
                    stack.Push(texture);
                    if (kind == GpuTextureLeaseKind.RenderTarget)
                    {
                        GpuResourceRuntimeCounters.RenderTargetReturned();
                    }
                    else
                    {
                        GpuResourceRuntimeCounters.StagingReturned();
                    }
                }

                // Recomputes the depths by summing every stack, so the cost grows with the number
                // of buckets.
                UpdatePoolDepthCountersNoLock();
            }
        }

        /// <summary>
        /// Same push-or-dispose rule as Return, applied to surface bundles, with the texture and
        /// its views handled as one unit.
        /// </summary>
        internal void ReturnSurface(GpuRenderTargetSurfaceBundle bundle, string key)
        {
            if (bundle == null)
            {
                return;
            }

            lock (_sync)
            {
                if (_disposed)
                {
                    SafeDispose(bundle);
                    return;
                }

                if (!_renderSurfaces.TryGetValue(key, out Stack<GpuRenderTargetSurfaceBundle>? stack))
                {
                    _renderSurfaces[key] = stack = new Stack<GpuRenderTargetSurfaceBundle>();
                }

                if (stack.Count >= MaxSurfaceBundlesPerBucket)
                {
                    SafeDispose(bundle);
                }
                else
                {
                    stack.Push(bundle);
                    GpuResourceRuntimeCounters.SurfaceBundleReturned();
                }

                UpdatePoolDepthCountersNoLock();
            }
        }

        /// <summary>
        /// sizeInBytes must be the padded size used when renting, since it selects the bucket and a
        /// later rent maps and fills that many bytes.
        /// </summary>
        internal void ReturnConstantBuffer(ID3D11Buffer buffer, int sizeInBytes)
        {
            if (buffer == null)
            {
                return;
            }

            lock (_sync)
            {
                if (_disposed)
                {
                    SafeDispose(buffer);
                    return;
                }

                if (!_constantBuffers.TryGetValue(sizeInBytes, out Stack<ID3D11Buffer>? stack))
                {
                    _constantBuffers[sizeInBytes] = stack = new Stack<ID3D11Buffer>();
                }

                if (stack.Count >= MaxConstantBuffersPerBucket)
                {
                    SafeDispose(buffer);
                }
                else
                {
                    stack.Push(buffer);
                    GpuResourceRuntimeCounters.ConstantBufferReturned();
                }

                UpdatePoolDepthCountersNoLock();
            }
        }

        /// <summary>
        /// Calling it again does nothing. It disposes the cached shaders, the sampler and every
        /// pooled resource. Resources still held by leases are not touched here; they are disposed
        /// when they come back through the return methods.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                foreach (ID3D11PixelShader shader in _pixelShaders.Values)
                {
                    SafeDispose(shader);
                }

                _pixelShaders.Clear();

                SafeDispose(_linearClampSampler);
                _linearClampSampler = null;

                DisposeTextureMap(_renderTargets);
                DisposeTextureMap(_stagingTextures);
                DisposeSurfaceMap(_renderSurfaces);
                DisposeConstantBuffers(_constantBuffers);

                // Reports empty pools directly instead of summing the stacks that were just
                // cleared.
                GpuResourceRuntimeCounters.UpdatePoolDepths(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Shared by the four texture rent methods. The map is chosen before the lock, but only
        /// read inside it. On a miss, the counter is updated and the factory runs outside the lock,
        /// and the new texture is wrapped under the same key, so returning it fills the bucket it
        /// missed.
        /// </summary>
        private GpuTextureLease RentTexture(
            int width,
            int height,
            Format format,
            string prefix,
            GpuTextureLeaseKind kind,
            Func<ID3D11Device, int, int, ID3D11Texture2D> factory)
        {
            ThrowIfDisposed();
            string key = BuildTextureKey(width, height, format, prefix);
            Dictionary<string, Stack<ID3D11Texture2D>> map = kind == GpuTextureLeaseKind.RenderTarget ? _renderTargets : _stagingTextures;

            lock (_sync)
            {
                if (map.TryGetValue(key, out Stack<ID3D11Texture2D>? stack) && stack.Count > 0)
                {
                    if (kind == GpuTextureLeaseKind.RenderTarget)
                    {
                        GpuResourceRuntimeCounters.RenderTargetPoolHit();
                    }
                    else
                    {
                        GpuResourceRuntimeCounters.StagingPoolHit();
                    }

                    return new GpuTextureLease(this, stack.Pop(), kind, key);
                }
            }

            if (kind == GpuTextureLeaseKind.RenderTarget)
            {
                GpuResourceRuntimeCounters.RenderTargetPoolMiss();
            }
            else
            {
                GpuResourceRuntimeCounters.StagingPoolMiss();
            }

            ID3D11Texture2D texture = factory(_device, width, height);
            return new GpuTextureLease(this, texture, kind, key);
        }

        /// <summary>
        /// Dynamic usage with CPU write access lets WriteConstantBuffer map the buffer with
        /// WriteDiscard on every rent.
        /// </summary>
        private ID3D11Buffer CreateDynamicConstantBuffer(int sizeInBytes)
        {
            var desc = new BufferDescription
            {
                Usage = ResourceUsage.Dynamic,
                ByteWidth = (uint)sizeInBytes,
                BindFlags = BindFlags.ConstantBuffer,
                CPUAccessFlags = CpuAccessFlags.Write,
                MiscFlags = ResourceOptionFlags.None,
                StructureByteStride = 0,
            };

            return VorticeD3D11Factory.CreateBuffer(_device, desc);
        }

        /// <summary>
        /// Goes through the device's immediate context. Unmap sits in finally, so the buffer is not
        /// left mapped if the copy throws. Copying padded.Length bytes matches the buffer's size
        /// because buckets are keyed by that same length.
        /// </summary>
        private void WriteConstantBuffer(ID3D11Buffer buffer, byte[] padded)
        {
            MappedSubresource mapped = VorticeD3D11Factory.Map(_device.ImmediateContext, buffer, MapMode.WriteDiscard, MapFlags.None);
            try
            {
                Marshal.Copy(padded, 0, mapped.DataPointer, padded.Length);
            }
            finally
            {
                VorticeD3D11Factory.Unmap(_device.ImmediateContext, buffer);
            }
        }

        /// <summary>
        /// Empties every bucket, disposing each texture, then removes the buckets themselves.
        /// </summary>
        private static void DisposeTextureMap(Dictionary<string, Stack<ID3D11Texture2D>> map)
        {
            foreach (Stack<ID3D11Texture2D> stack in map.Values)
            {
                while (stack.Count > 0)
                {
                    SafeDispose(stack.Pop());
                }
            }

            map.Clear();
        }

        /// <summary>
        /// Disposes each pooled bundle as one object, in the same way as DisposeTextureMap.
        /// </summary>
        private static void DisposeSurfaceMap(Dictionary<string, Stack<GpuRenderTargetSurfaceBundle>> map)
        {
            foreach (Stack<GpuRenderTargetSurfaceBundle> stack in map.Values)
            {
                while (stack.Count > 0)
                {
                    SafeDispose(stack.Pop());
                }
            }

            map.Clear();
        }

        /// <summary>
        /// Disposes each pooled constant buffer in every size bucket, then removes the buckets.
        /// </summary>
        private static void DisposeConstantBuffers(Dictionary<int, Stack<ID3D11Buffer>> map)
        {
            foreach (Stack<ID3D11Buffer> stack in map.Values)
            {
                while (stack.Count > 0)
                {
                    SafeDispose(stack.Pop());
                }
            }

            map.Clear();
        }

        /// <summary>
        /// The NoLock suffix means the caller must already hold _sync, as the three return methods
        /// do.
        /// </summary>
        private void UpdatePoolDepthCountersNoLock()
        {
            int textures = _renderTargets.Values.Sum(x => x.Count);
            int staging = _stagingTextures.Values.Sum(x => x.Count);
            int surfaces = _renderSurfaces.Values.Sum(x => x.Count);
            int constants = _constantBuffers.Values.Sum(x => x.Count);
            GpuResourceRuntimeCounters.UpdatePoolDepths(textures, staging, surfaces, constants);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(GpuD3D11ResourceCache));
            }
        }

        /// <summary>
        /// Non-positive sizes are rejected here, so every rent method that builds a key fails
        /// before any allocation. Example: 256 by 128 R8 staging gives "staging:R8_UNorm:256x128".
        /// </summary>
        private static string BuildTextureKey(int width, int height, Format format, string kind)
        {
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width));
            }

            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height));
            }

            return $"{kind}:{format}:{width}x{height}";
        }

        /// <summary>
        /// The suffix is trimmed, and the hash is written as 64 uppercase hex digits once
        /// BitConverter's dashes are removed. The same suffix with different bytecode therefore
        /// yields different keys, and a padded suffix such as " blur" maps to the same key as
        /// "blur".
        /// </summary>
        private static string BuildShaderKey(string kernelFileSuffix, byte[] bytecode)
        {
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(bytecode);
            return kernelFileSuffix.Trim() + ":" + BitConverter.ToString(hash).Replace("-", string.Empty);
        }

        /// <summary>
        /// Accepts null and swallows any exception from Dispose, so one failing resource does not
        /// stop disposal of the others in a loop.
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
}
