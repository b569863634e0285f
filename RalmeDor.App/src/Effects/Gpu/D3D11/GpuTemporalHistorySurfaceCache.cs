/*
 * Keeps per-key RGBA history textures on the GPU so a temporal effect can sample an earlier frame.
 * StoreFrom copies a source texture into an entry keyed by name and size, creating the entry on
 * first use, and TryGetSrv returns that entry's shader view or null. Each access stamps the entry
 * with a rising tick, and when more than 64 entries exist the least recently touched ones are
 * disposed. Disposing the cache releases every entry and turns both methods into no-ops.
 */
using System;
using System.Collections.Generic;
using Serilog;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal sealed class GpuTemporalHistorySurfaceCache : IDisposable
{
    private const int Capacity = 64;

    private readonly ID3D11Device _device;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private long _tick;
    private bool _disposed;
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<GpuTemporalHistorySurfaceCache>();

    public GpuTemporalHistorySurfaceCache(ID3D11Device device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public Vortice.Direct3D11.ID3D11ShaderResourceView? TryGetSrv(string key, int width, int height)
    {
        if (_disposed || string.IsNullOrWhiteSpace(key) || width <= 0 || height <= 0)
        {
            return null;
        }

        // The size is part of the key, so a resize gets a separate entry instead of a texture of
        // the wrong dimensions. The returned view stays owned by the cache and is released on
        // eviction or Dispose.
        var entryKey = BuildKey(key, width, height);
        if (!_entries.TryGetValue(entryKey, out var entry))
        {
            GpuResourceRuntimeCounters.TemporalHistoryCacheMiss();
            return null;
        }

        entry.LastTouch = ++_tick;
        GpuResourceRuntimeCounters.TemporalHistoryCacheHit();
        return entry.Srv;
    }

    public void StoreFrom(string key, ID3D11Texture2D source, int width, int height, ID3D11DeviceContext context)
    {
        if (_disposed || string.IsNullOrWhiteSpace(key) || source == null || context == null || width <= 0 || height <= 0)
        {
            return;
        }

        var entryKey = BuildKey(key, width, height);
        if (!_entries.TryGetValue(entryKey, out var entry))
        {
            entry = CreateEntry(width, height);
            _entries[entryKey] = entry;
            // The new entry has just taken the highest tick, so trimming evicts older entries, not
            // the one being stored.
            Trim();
        }

        // CopyResource needs the source to match the entry's dimensions and to have a format
        // compatible with R8G8B8A8_UNorm.
        context.CopyResource(entry.Texture, source);
        entry.LastTouch = ++_tick;
        GpuResourceRuntimeCounters.TemporalHistorySurfaceStored();
        GpuResourceRuntimeCounters.UpdateTemporalHistorySurfaceDepth(_entries.Count);

        // Store logging goes through LogThrottle with a per-entry key and a ten-second window.
        if (LogThrottle.ShouldLog("GPU_TEMPORAL_HISTORY_STORE|" + entryKey, TimeSpan.FromSeconds(10), out _))
        {
            Log.Debug(
                "[GPU_TEMPORAL_HISTORY_STORE] Key={Key} Size={W}x{H} Live={Live}",
                key,
                width,
                height,
                _entries.Count);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        foreach (var entry in _entries.Values)
        {
            entry.Dispose();
        }

        _entries.Clear();
        GpuResourceRuntimeCounters.UpdateTemporalHistorySurfaceDepth(0);
    }

    private Entry CreateEntry(int width, int height)
    {
        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            ArraySize = 1,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            Usage = ResourceUsage.Default,
            CPUAccessFlags = CpuAccessFlags.None,
            Format = Format.R8G8B8A8_UNorm,
            MipLevels = 1,
            MiscFlags = ResourceOptionFlags.None,
            SampleDescription = new SampleDescription(1, 0)
        };

        var texture = VorticeD3D11Factory.CreateTexture2D(_device, desc);
        var srv = VorticeD3D11Factory.CreateShaderResourceView(_device, texture);
        GpuResourceRuntimeCounters.TemporalHistorySurfaceCreated();
        return new Entry(texture, srv, ++_tick);
    }

    private void Trim()
    {
        // Linear scan for the smallest LastTouch; with 65 entries, one pass removes the stalest
        // entry and the loop ends at 64.
        while (_entries.Count > Capacity)
        {
            string? oldestKey = null;
            long oldest = long.MaxValue;
            foreach (var kvp in _entries)
            {
                if (kvp.Value.LastTouch < oldest)
                {
                    oldest = kvp.Value.LastTouch;
                    oldestKey = kvp.Key;
                }
            }

            if (oldestKey == null)
            {
                break;
            }

            var entry = _entries[oldestKey];
            _entries.Remove(oldestKey);
            entry.Dispose();
            GpuResourceRuntimeCounters.TemporalHistorySurfaceEvicted();
        }
    }

    /// <summary>
    /// For example, key " blur " at 1280x720 becomes "blur|1280x720", and lookups ignore case.
    /// </summary>
    private static string BuildKey(string key, int width, int height) => $"{key.Trim()}|{width}x{height}";

    private sealed class Entry : IDisposable
    {
        public Entry(ID3D11Texture2D texture, ID3D11ShaderResourceView srv, long lastTouch)
        {
            Texture = texture;
            Srv = srv;
            LastTouch = lastTouch;
        }

        public ID3D11Texture2D Texture { get; }
        public ID3D11ShaderResourceView Srv { get; }
        public long LastTouch { get; set; }

        public void Dispose()
        {
            // The view is released before its texture, and each release swallows exceptions so the
            // other still runs.
            try { Srv.Dispose(); } catch { }
            try { Texture.Dispose(); } catch { }
        }
    }
}
