/*
 * Wraps a texture rented from GpuD3D11ResourceCache; disposing the lease returns the texture to
 * that cache with its kind and key, and only once, since later Dispose calls see _returned and do
 * nothing.
 */
using System;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal sealed class GpuTextureLease : IDisposable
{
    private readonly GpuD3D11ResourceCache _owner;
    private readonly GpuTextureLeaseKind _kind;
    private readonly string _key;
    private bool _returned;

    public Vortice.Direct3D11.ID3D11Texture2D Texture { get; }

    public GpuTextureLease(
        GpuD3D11ResourceCache owner,
        Vortice.Direct3D11.ID3D11Texture2D texture,
        GpuTextureLeaseKind kind,
        string key)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Texture = texture ?? throw new ArgumentNullException(nameof(texture));
        _kind = kind;
        // A null key is stored as an empty string.
        _key = key ?? string.Empty;
    }

    public void Dispose()
    {
        if (_returned) return;
        _returned = true;
        _owner.Return(Texture, _kind, _key);
    }
}
