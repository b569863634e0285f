/*
 * Wraps one GPU-resident surface together with its metadata, access flags and optional ownership
 * of the underlying resource. The constructor validates the shape before it reports creation to
 * the shared counters, so an invalid frame throws without being counted. Dispose reports the
 * matching disposal once. CreateReference produces non-owning views that share the same resource
 * and handle.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

/// <summary>
/// GPU-native slide/video frame wrapper.
///
/// This is intentionally not RawFrame:
/// - no CPU bitmap storage;
/// - no CPU readback assumption;
/// - NativeResource must point to a GPU-native object or GPU resource wrapper.
/// </summary>
public sealed class NativeGpuSurfaceFrame : IDisposable
{
    private bool _disposed;

    public NativeGpuSurfaceFrame(
        NativeGpuSurfaceFrameMetadata metadata,
        object nativeResource,
        IntPtr sharedHandle,
        NativeGpuSurfaceAccess access,
        bool ownsNativeResource)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        NativeResource = nativeResource;
        SharedHandle = sharedHandle;
        Access = access;
        OwnsNativeResource = ownsNativeResource;
        CreatedUtc = DateTime.UtcNow;

        ValidateBasicShape();

        GpuResourceSurfaceCounters.NativeSurfaceFrameCreated(
            IsGpuResident,
            Metadata.IsEncoderReady,
            Metadata.RequiresCpuReadbackForLegacyBoundary);
    }

    public NativeGpuSurfaceFrameMetadata Metadata { get; }

    public object NativeResource { get; }

    public IntPtr SharedHandle { get; }

    public NativeGpuSurfaceAccess Access { get; }

    public bool OwnsNativeResource { get; }

    public DateTime CreatedUtc { get; }

    public bool IsDisposed => _disposed;

    /// <summary>
    /// A shared handle alone is enough. A null resource together with IntPtr.Zero fails
    /// ValidateBasicShape.
    /// </summary>
    public bool HasNativeResource => NativeResource != null || SharedHandle != IntPtr.Zero;

    /// <summary>
    /// This turns false after Dispose, even though the resource fields stay set.
    /// </summary>
    public bool IsGpuResident => HasNativeResource && !IsDisposed;

    public bool CanShaderRead => Access.HasFlag(NativeGpuSurfaceAccess.ShaderRead);

    public bool CanRenderTargetWrite => Access.HasFlag(NativeGpuSurfaceAccess.RenderTargetWrite);

    public bool CanEncoderRead => Access.HasFlag(NativeGpuSurfaceAccess.EncoderRead);

    public bool AllowsCpuReadback => Access.HasFlag(NativeGpuSurfaceAccess.CpuReadbackAllowed);

    /// <summary>
    /// This is true when either the metadata flag or the EncoderRead access bit is set.
    /// </summary>
    public bool IsEncoderReady => Metadata.IsEncoderReady || CanEncoderRead;

    /// <summary>
    /// The copy keeps the original FrameId because the metadata clone is member-wise; only
    /// DebugName changes, and only when a non-blank name is given. The reference never owns the
    /// resource, so disposing it leaves the resource alone. It still triggers the created and
    /// disposed counter calls.
    /// </summary>
    public NativeGpuSurfaceFrame CreateReference(string? debugName = null)
    {
        var metadata = Metadata.Clone();

        if (!string.IsNullOrWhiteSpace(debugName))
            metadata.DebugName = debugName.Trim();

        return new NativeGpuSurfaceFrame(
            metadata,
            NativeResource,
            SharedHandle,
            Access,
            ownsNativeResource: false);
    }

    /// <summary>
    /// Checks run in order, so the first failure wins: non-positive width or height, then an
    /// Unknown pixel format, then neither a resource nor a handle.
    /// </summary>
    public void ValidateBasicShape()
    {
        if (!Metadata.HasValidDimensions)
            throw new InvalidOperationException(
                "[NATIVE_GPU_SURFACE_INVALID_DIMENSIONS] Width and Height must be positive.");

        if (Metadata.PixelFormat == NativeGpuSurfacePixelFormat.Unknown)
            throw new InvalidOperationException(
                "[NATIVE_GPU_SURFACE_INVALID_FORMAT] PixelFormat must be known.");

        if (!HasNativeResource)
            throw new InvalidOperationException(
                "[NATIVE_GPU_SURFACE_NO_NATIVE_RESOURCE] Native GPU surface must carry a native resource or shared handle.");
    }

    public void Dispose()
    {
        // Repeat calls return here, so the resource is disposed and the disposal counter is bumped
        // at most once.
        if (_disposed)
            return;

        _disposed = true;

        // Only an owning frame disposes the resource, and only when the resource implements
        // IDisposable. SharedHandle is not touched here.
        if (OwnsNativeResource && NativeResource is IDisposable disposable)
            disposable.Dispose();

        GpuResourceSurfaceCounters.NativeSurfaceFrameDisposed();
    }
}
