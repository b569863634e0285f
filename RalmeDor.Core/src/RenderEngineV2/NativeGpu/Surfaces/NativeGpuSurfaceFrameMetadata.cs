/*
 * Describes one native surface frame: its size, format, timing, origin, and encoder or readback
 * hints. Each instance gets a fresh FrameId.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public sealed class NativeGpuSurfaceFrameMetadata
{
    public Guid FrameId { get; set; } = Guid.NewGuid();

    public int Width { get; set; }

    public int Height { get; set; }

    public NativeGpuSurfacePixelFormat PixelFormat { get; set; }

    public TimeSpan Timestamp { get; set; } = TimeSpan.Zero;

    public TimeSpan Duration { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// -1 marks an unset index, which makes HasValidTiming false.
    /// </summary>
    public long FrameIndex { get; set; } = -1;

    public string SourceId { get; set; } = string.Empty;

    public NativeGpuSurfaceSourceKind SourceKind { get; set; } = NativeGpuSurfaceSourceKind.Unknown;

    public string BackendName { get; set; } = string.Empty;

    public string ResourceKind { get; set; } = string.Empty;

    public string DebugName { get; set; } = string.Empty;

    public bool IsEncoderReady { get; set; }

    public bool RequiresCpuReadbackForLegacyBoundary { get; set; }

    public long EstimatedBytes { get; set; }

    public bool HasValidDimensions => Width > 0 && Height > 0;

    public bool HasValidTiming => Timestamp >= TimeSpan.Zero && FrameIndex >= 0;

    public NativeGpuSurfaceFrameMetadata Clone()
    {
        // This is a shallow copy, but every member is a value type or an immutable string, so the
        // clone is independent of the original. It keeps the same FrameId.
        return (NativeGpuSurfaceFrameMetadata)MemberwiseClone();
    }
}
