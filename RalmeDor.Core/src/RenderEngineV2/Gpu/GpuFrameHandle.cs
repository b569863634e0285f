/*
 * Describes one GPU-side frame: its size, timestamp, format, backend and capability flags,
 * together with an optional native resource object and/or shared handle. It counts as GPU-resident
 * only while it has a resource and has not been disposed. Disposal releases the native object only
 * when the handle owns it.
 */
using System;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public sealed class GpuFrameHandle : IDisposable
{
    private bool _disposed;

    /// <summary>
    /// A fresh Guid is generated for every instance, so two handles that wrap the same resource
    /// still have different ids.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public int Width { get; init; }

    public int Height { get; init; }

    public TimeSpan Timestamp { get; init; }

    public string BackendName { get; init; } = string.Empty;

    public string PixelFormat { get; init; } = GpuFrameFormatPolicy.Rgba;

    public string ResourceKind { get; init; } = string.Empty;

    public string DebugName { get; init; } = string.Empty;

    public object? NativeResource { get; init; }

    public IntPtr SharedHandle { get; init; } = IntPtr.Zero;

    public bool OwnsNativeResource { get; init; }

    public bool CanShaderRead { get; init; } = true;

    public bool CanRenderTargetWrite { get; init; }

    public bool CanEncoderRead { get; init; }

    public bool RequiresCpuReadbackForLegacyPipe { get; init; } = true;

    public long EstimatedFrameBytes { get; init; }

    public string ContractVersion { get; init; } = "GpuFrameContract.V1";

    /// <summary>
    /// Either a native object or a non-zero shared handle is enough.
    /// </summary>
    public bool HasNativeResource => NativeResource != null || SharedHandle != IntPtr.Zero;

    /// <summary>
    /// After Dispose this turns false even though NativeResource still holds its reference, and
    /// GpuFramePacket uses this property to decide whether a GPU frame is present.
    /// </summary>
    public bool IsGpuResident => HasNativeResource && !IsDisposed;

    public bool IsDisposed => _disposed;

    /// <summary>
    /// Repeated calls do nothing. The native object is disposed only when OwnsNativeResource is set
    /// and the object implements IDisposable; SharedHandle is left untouched here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (OwnsNativeResource && NativeResource is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
