/*
 * Collects native surface frames for one stage and checks whether they can feed the native main
 * path. AddFrame rejects null and already-disposed frames and reports each accepted frame to the
 * counters. ValidateForNativeMain then builds a report from the collected list: it counts
 * encoder-ready, readback-bridge and rejected frames and picks the most common pixel format. The
 * contract does not dispose the frames it holds.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

/// <summary>
/// Boundary between a GPU-native slide/story renderer and NVENC handoff.
/// </summary>
public sealed class NativeGpuSurfaceFrameContract
{
    public const string Version = "NativeGpuSurfaceFrameContract.V1";

    private readonly List<NativeGpuSurfaceFrame> _frames = new();

    public NativeGpuSurfaceFrameContract(string ownerStage)
    {
        // A blank owner stage falls back to "NativeGpu".
        OwnerStage = string.IsNullOrWhiteSpace(ownerStage) ? "NativeGpu" : ownerStage.Trim();
        CreatedUtc = DateTime.UtcNow;
    }

    public string ContractVersion { get; } = Version;

    public DateTime CreatedUtc { get; }

    public string OwnerStage { get; }

    public IReadOnlyList<NativeGpuSurfaceFrame> Frames => _frames;

    public bool HasFrames => _frames.Count > 0;

    public int Count => _frames.Count;

    public void AddFrame(NativeGpuSurfaceFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Disposal is checked here only at add time. A frame disposed later is caught by
        // ValidateForNativeMain.
        if (frame.IsDisposed)
            throw new InvalidOperationException(
                "[NATIVE_GPU_SURFACE_DISPOSED] Cannot add disposed surface frame to contract.");

        _frames.Add(frame);

        GpuResourceSurfaceCounters.NativeSurfaceContractFrameAccepted(
            frame.CanEncoderRead,
            frame.AllowsCpuReadback);
    }

    public NativeGpuSurfaceContractReport ValidateForNativeMain()
    {
        // An empty contract starts as Missing, and any frames start it as Ready. The rejection
        // checks below can override Ready.
        var report = HasFrames
            ? NativeGpuSurfaceContractReport.Ready("Native GPU surface frames are available.")
            : NativeGpuSurfaceContractReport.Missing("Native GPU Surface Contract has no frames.");

        report.SurfaceFrames = _frames.Count;
        report.EncoderReadyFrames = _frames.Count(x => x.CanEncoderRead || x.Metadata.IsEncoderReady);
        report.CpuReadbackBridgeFrames = _frames.Count(x => x.AllowsCpuReadback || x.Metadata.RequiresCpuReadbackForLegacyBoundary);
        report.SelectedSurfaceFormat = ResolveDominantFormat();

        // The three checks are independent, so one frame can count more than once. A disposed
        // frame is also not GPU resident, so it adds 2 to RejectedFrames and two errors. Frame ids
        // print as 32 hex digits without hyphens.
        foreach (var frame in _frames)
        {
            if (frame.IsDisposed)
            {
                report.RejectedFrames++;
                report.AddError($"Frame {frame.Metadata.FrameId:N} is already disposed.");
            }

            if (!frame.IsGpuResident)
            {
                report.RejectedFrames++;
                report.AddError($"Frame {frame.Metadata.FrameId:N} is not GPU resident.");
            }

            if (!frame.Metadata.HasValidDimensions)
            {
                report.RejectedFrames++;
                report.AddError($"Frame {frame.Metadata.FrameId:N} has invalid dimensions.");
            }
        }

        // Any rejection blocks native main and replaces the reason, even when the report began as
        // Ready.
        if (report.RejectedFrames > 0)
        {
            report.CanRunNativeMain = false;
            report.Reason = "Native GPU Surface Contract contains rejected frames.";
        }

        return report;
    }

    private string ResolveDominantFormat()
    {
        if (_frames.Count == 0)
            return string.Empty;

        // On a tie the format seen first wins, because GroupBy keeps first-occurrence order and
        // OrderByDescending is stable. Nv12, Bgra8, Nv12 gives "Nv12", while Bgra8, Nv12 gives
        // "Bgra8".
        return _frames
            .GroupBy(x => x.Metadata.PixelFormat)
            .OrderByDescending(x => x.Count())
            .First()
            .Key
            .ToString();
    }
}
