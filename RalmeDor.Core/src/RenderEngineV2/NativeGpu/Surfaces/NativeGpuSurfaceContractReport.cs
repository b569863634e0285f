/*
 * Keeps process-wide counters of native GPU surface frames and builds the report that says whether
 * a job's surface frame contract can carry the native main path. Producers call the counter
 * methods from any thread, and Snapshot copies the current totals into a runtime snapshot. A
 * report is created through Missing or Ready, then filled in by whoever evaluates the contract.
 * Notes and errors build up on it, and BuildSummary condenses it into one log line.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public static class GpuResourceSurfaceCounters
{
    private static int _created;
    private static int _resident;
    private static int _encoderReady;
    private static int _legacyReadbackRequired;
    private static int _disposed;
    private static int _contractAccepted;
    private static int _contractEncoderReady;
    private static int _contractReadbackBridge;
    private static int _contractRejected;

    /// <summary>
    /// Zeroes the counters by plain assignment rather than interlocked exchange, so call it when no
    /// frames are being counted; an increment racing with it may survive the reset.
    /// </summary>
    public static void Reset()
    {
        _created = 0; _resident = 0; _encoderReady = 0; _legacyReadbackRequired = 0; _disposed = 0;
        _contractAccepted = 0; _contractEncoderReady = 0; _contractReadbackBridge = 0; _contractRejected = 0;
    }

    /// <summary>
    /// Created is bumped for every frame, while the three flags are counted independently, so one
    /// frame may add to several of them or to none.
    /// </summary>
    public static void NativeSurfaceFrameCreated(bool resident, bool encoderReady, bool legacyReadbackRequired)
    {
        System.Threading.Interlocked.Increment(ref _created);
        if (resident) System.Threading.Interlocked.Increment(ref _resident);
        if (encoderReady) System.Threading.Interlocked.Increment(ref _encoderReady);
        if (legacyReadbackRequired) System.Threading.Interlocked.Increment(ref _legacyReadbackRequired);
    }

    public static void NativeSurfaceFrameDisposed() => System.Threading.Interlocked.Increment(ref _disposed);
    public static void NativeSurfaceContractFrameAccepted(bool encoderReady, bool readbackBridge)
    {
        System.Threading.Interlocked.Increment(ref _contractAccepted);
        if (encoderReady) System.Threading.Interlocked.Increment(ref _contractEncoderReady);
        if (readbackBridge) System.Threading.Interlocked.Increment(ref _contractReadbackBridge);
    }
    public static void NativeSurfaceContractFrameRejected() => System.Threading.Interlocked.Increment(ref _contractRejected);

    /// <summary>
    /// Each counter is read on its own, so the snapshot is not one atomic moment; a frame counted
    /// between two reads can show up in some totals and not in others.
    /// </summary>
    public static NativeGpuSurfaceRuntimeSnapshot Snapshot()
    {
        return new NativeGpuSurfaceRuntimeSnapshot
        {
            NativeSurfaceFramesCreated = System.Threading.Volatile.Read(ref _created),
            NativeSurfaceFramesResident = System.Threading.Volatile.Read(ref _resident),
            NativeSurfaceFramesEncoderReady = System.Threading.Volatile.Read(ref _encoderReady),
            NativeSurfaceFramesLegacyReadbackRequired = System.Threading.Volatile.Read(ref _legacyReadbackRequired),
            NativeSurfaceFramesDisposed = System.Threading.Volatile.Read(ref _disposed),
            NativeSurfaceContractFramesAccepted = System.Threading.Volatile.Read(ref _contractAccepted),
            NativeSurfaceContractEncoderReadyFrames = System.Threading.Volatile.Read(ref _contractEncoderReady),
            NativeSurfaceContractReadbackBridgeFrames = System.Threading.Volatile.Read(ref _contractReadbackBridge),
            NativeSurfaceContractRejectedFrames = System.Threading.Volatile.Read(ref _contractRejected)
        };
    }
}

/// <summary>
/// Mutable result of a surface contract evaluation; notes and errors are exposed read-only and can
/// grow only through AddNote and AddError.
/// </summary>
public sealed class NativeGpuSurfaceContractReport
{
    private readonly List<string> _notes = new();
    private readonly List<string> _errors = new();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string ContractVersion { get; set; } = "NativeGpuSurfaceFrameContract.V1";
    public bool ContractAvailable { get; set; }
    public bool CanRunNativeMain { get; set; }
    public bool FallbackBridgeAvailable { get; set; }
    public string SelectedSurfaceFormat { get; set; } = string.Empty;
    public int SurfaceFrames { get; set; }
    public int EncoderReadyFrames { get; set; }
    public int CpuReadbackBridgeFrames { get; set; }
    public int RejectedFrames { get; set; }
    public IReadOnlyList<string> Notes => _notes;
    public IReadOnlyList<string> Errors => _errors;
    public string Reason { get; set; } = string.Empty;
    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// A missing contract still reports the fallback bridge as available, so callers can route to
    /// the existing path; a blank reason gets a default text.
    /// </summary>
    public static NativeGpuSurfaceContractReport Missing(string reason)
    {
        return new NativeGpuSurfaceContractReport
        {
            ContractAvailable = false,
            CanRunNativeMain = false,
            FallbackBridgeAvailable = true,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native GPU Surface Contract is missing." : reason.Trim()
        };
    }

    public static NativeGpuSurfaceContractReport Ready(string reason)
    {
        return new NativeGpuSurfaceContractReport
        {
            ContractAvailable = true,
            CanRunNativeMain = true,
            FallbackBridgeAvailable = true,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native GPU Surface Contract is ready." : reason.Trim()
        };
    }

    /// <summary>
    /// Blank or null text is dropped and the rest is trimmed, so the lists never hold empty
    /// entries.
    /// </summary>
    public void AddNote(string note) { if (!string.IsNullOrWhiteSpace(note)) _notes.Add(note.Trim()); }
    public void AddError(string error) { if (!string.IsNullOrWhiteSpace(error)) _errors.Add(error.Trim()); }

    public string BuildSummary()
    {
        // CanRunNativeMain is checked first, so it yields READY even when ContractAvailable is
        // false; otherwise an available contract gives AVAILABLE_NOT_READY and an unavailable one
        // gives MISSING.
        var state = CanRunNativeMain ? "READY" : (ContractAvailable ? "AVAILABLE_NOT_READY" : "MISSING");
        // Only the first four errors are joined, which keeps the line bounded; with six errors,
        // the last two appear only in Errors.
        var errors = _errors.Count == 0 ? "none" : string.Join(" | ", _errors.Take(4));
        return $"{state}; surfaces={SurfaceFrames}; encoderReady={EncoderReadyFrames}; readbackBridge={CpuReadbackBridgeFrames}; rejected={RejectedFrames}; format={SelectedSurfaceFormat}; errors={errors}; reason={Reason}";
    }
}
