using System;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Vortice.Direct3D11;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Wraps a Direct3D 11 render target (pooled lease or plain texture) as an engine frame handle.
/// An owning handle releases the lease or texture when it is disposed.
/// </summary>
internal static class D3D11GpuFrameHandleFactory
{
    private const string BackendName = "D3D11";

    public static GpuFrameHandle FromSurfaceLease(GpuRenderTargetSurfaceLease lease, TimeSpan timestamp, string debugName, bool ownsNativeResource)
    {
        if (lease == null) throw new ArgumentNullException(nameof(lease));
        Texture2DDescription description = lease.Texture.Description;
        return new GpuFrameHandle
        {
            BackendName = BackendName,
            ResourceKind = "D3D11RenderTargetLease",
            DebugName = debugName ?? string.Empty,
            Width = (int)description.Width,
            Height = (int)description.Height,
            Timestamp = timestamp,
            NativeResource = lease,
            OwnsNativeResource = ownsNativeResource,
            CanShaderRead = true,
            CanRenderTargetWrite = true,
            EstimatedFrameBytes = (long)description.Width * description.Height * 4
        };
    }

    /// <summary>
    /// When the texture does not match the frame's CPU copy, the legacy pipe must read it back.
    /// </summary>
    public static GpuFrameHandle FromTexture(ID3D11Texture2D texture, TimeSpan timestamp, string debugName, bool ownsNativeResource, bool gpuFrameMatchesCpuFrame)
    {
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        Texture2DDescription description = texture.Description;
        return new GpuFrameHandle
        {
            BackendName = BackendName,
            ResourceKind = "D3D11Texture2D",
            DebugName = debugName ?? string.Empty,
            Width = (int)description.Width,
            Height = (int)description.Height,
            Timestamp = timestamp,
            NativeResource = texture,
            OwnsNativeResource = ownsNativeResource,
            CanShaderRead = (description.BindFlags & BindFlags.ShaderResource) != 0,
            CanRenderTargetWrite = (description.BindFlags & BindFlags.RenderTarget) != 0,
            RequiresCpuReadbackForLegacyPipe = !gpuFrameMatchesCpuFrame,
            EstimatedFrameBytes = (long)description.Width * description.Height * 4
        };
    }
}
