/*
 * Pairs a GPU surface decoded from a video source with its frame index, timestamp and source id,
 * and can also keep the CPU frame it came from. The surface is required and owned by this object;
 * Dispose releases only the surface and leaves CpuBoundaryFrame untouched.
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;

public sealed class NativeGpuDecodedSurfaceFrame : IDisposable
{
    public NativeGpuDecodedSurfaceFrame(NativeGpuSurfaceFrame surface, int frameIndex, TimeSpan timestamp, string sourceId)
        : this(surface, frameIndex, timestamp, sourceId, null)
    {
    }

    public NativeGpuDecodedSurfaceFrame(NativeGpuSurfaceFrame surface, int frameIndex, TimeSpan timestamp, string sourceId, RawFrame? cpuBoundaryFrame)
    {
        // A null surface throws at construction, so Surface and IsGpuResident never meet null.
        Surface = surface ?? throw new ArgumentNullException(nameof(surface));
        FrameIndex = frameIndex;
        Timestamp = timestamp;
        SourceId = sourceId ?? string.Empty;
        CpuBoundaryFrame = cpuBoundaryFrame;
    }

    public NativeGpuSurfaceFrame Surface { get; }
    public int FrameIndex { get; }
    public TimeSpan Timestamp { get; }
    public string SourceId { get; }
    public RawFrame? CpuBoundaryFrame { get; }
    public bool IsGpuResident => Surface.IsGpuResident;
    public bool HasCpuBoundaryFrame => CpuBoundaryFrame != null;

    public void Dispose()
    {
        Surface.Dispose();
    }
}
