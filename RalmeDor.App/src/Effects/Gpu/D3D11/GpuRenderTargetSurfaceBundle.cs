/*
 * Holds one texture together with a render-target view and a shader-resource view over it, so one
 * pass can write the surface and another can sample it; disposing the bundle releases all three.
 */
using System;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal sealed class GpuRenderTargetSurfaceBundle : IDisposable
{
    public Vortice.Direct3D11.ID3D11Texture2D Texture { get; }

    public Vortice.Direct3D11.ID3D11RenderTargetView RenderTargetView { get; }

    public Vortice.Direct3D11.ID3D11ShaderResourceView ShaderResourceView { get; }

    public GpuRenderTargetSurfaceBundle(
        Vortice.Direct3D11.ID3D11Texture2D texture,
        Vortice.Direct3D11.ID3D11RenderTargetView renderTargetView,
        Vortice.Direct3D11.ID3D11ShaderResourceView shaderResourceView)
    {
        Texture = texture ?? throw new ArgumentNullException(nameof(texture));
        RenderTargetView = renderTargetView ?? throw new ArgumentNullException(nameof(renderTargetView));
        ShaderResourceView = shaderResourceView ?? throw new ArgumentNullException(nameof(shaderResourceView));
    }

    /// <summary>
    /// Views are released before the texture they were created on; each release is wrapped so a
    /// throwing Dispose does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        SafeDispose(ShaderResourceView);
        SafeDispose(RenderTargetView);
        SafeDispose(Texture);
    }

    private static void SafeDispose(IDisposable? disposable)
    {
        try { disposable?.Dispose(); }
        catch { }
    }
}
