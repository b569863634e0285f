/*
 * Wraps a render-target surface bundle rented from GpuD3D11ResourceCache and exposes its texture
 * and views. Disposing the lease hands the bundle back to that cache under its key instead of
 * destroying it.
 */
using System;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal sealed class GpuRenderTargetSurfaceLease : IDisposable
{
    private readonly GpuD3D11ResourceCache _owner;
    private readonly string _key;
    private bool _returned;

    internal GpuRenderTargetSurfaceBundle Bundle { get; }

    public Vortice.Direct3D11.ID3D11Texture2D Texture => Bundle.Texture;

    public Vortice.Direct3D11.ID3D11RenderTargetView RenderTargetView => Bundle.RenderTargetView;

    public Vortice.Direct3D11.ID3D11ShaderResourceView ShaderResourceView => Bundle.ShaderResourceView;

    public GpuRenderTargetSurfaceLease(
        GpuD3D11ResourceCache owner,
        GpuRenderTargetSurfaceBundle bundle,
        string key)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
        _key = key ?? string.Empty;
    }

    /// <summary>
    /// Repeated Dispose calls are ignored, so the bundle is returned to the cache at most once per
    /// lease.
    /// </summary>
    public void Dispose()
    {
        if (_returned)
        {
            return;
        }

        _returned = true;
        _owner.ReturnSurface(Bundle, _key);
    }
}
