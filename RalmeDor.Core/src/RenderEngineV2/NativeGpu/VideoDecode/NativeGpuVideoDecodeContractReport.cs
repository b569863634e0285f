/*
 * Holds the outcome of checking whether a render job's video inputs can be decoded straight into
 * GPU surfaces. The three factory methods set the required, available and ready flags as
 * consistent triples. The rest, such as the hardware API, the counts and the fallback needs, is
 * filled in afterwards by the evaluating provider, and BuildSummary turns the report into one
 * diagnostic line.
 */
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoDecode;

public sealed class NativeGpuVideoDecodeContractReport
{
    private readonly List<string> _notes = new();
    private readonly List<string> _errors = new();

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public bool ContractRequired { get; set; }
    public bool ContractAvailable { get; set; }
    public bool CanRunNativeMain { get; set; }
    public string BackendName { get; set; } = string.Empty;
    public string HardwareApi { get; set; } = string.Empty;
    public string OutputSurfaceFormat { get; set; } = string.Empty;
    public bool HardwareDecodeAvailable { get; set; }
    public bool CrossVendorD3D11Selected { get; set; }
    public bool CpuDecodeFallbackRequired { get; set; }
    public bool SurfaceUploadBridgeAvailable { get; set; }
    public int VideoInputs { get; set; }
    public int VideoFilesMissing { get; set; }
    public int PlannedFrames { get; set; }
    public int PlannedSurfaceFrames { get; set; }
    public IReadOnlyList<string> Notes => _notes;
    public IReadOnlyList<string> Errors => _errors;
    public string Reason { get; set; } = string.Empty;
    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// With nothing to decode, the contract counts as met, so a job without video does not block
    /// the native main path.
    /// </summary>
    public static NativeGpuVideoDecodeContractReport NotRequired(string reason)
    {
        return new NativeGpuVideoDecodeContractReport
        {
            ContractRequired = false,
            ContractAvailable = true,
            CanRunNativeMain = true,
            Reason = string.IsNullOrWhiteSpace(reason) ? "No video input decode required." : reason.Trim()
        };
    }

    /// <summary>
    /// A missing contract means decoding must go through the CPU, so the fallback flag is raised
    /// here already.
    /// </summary>
    public static NativeGpuVideoDecodeContractReport Missing(string reason)
    {
        return new NativeGpuVideoDecodeContractReport
        {
            ContractRequired = true,
            ContractAvailable = false,
            CanRunNativeMain = false,
            CpuDecodeFallbackRequired = true,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native GPU Video Decode Contract is missing." : reason.Trim()
        };
    }

    public static NativeGpuVideoDecodeContractReport Ready(string reason)
    {
        return new NativeGpuVideoDecodeContractReport
        {
            ContractRequired = true,
            ContractAvailable = true,
            CanRunNativeMain = true,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native GPU Video Decode Contract is ready." : reason.Trim()
        };
    }

    /// <summary>
    /// Blank text is ignored and the rest is trimmed.
    /// </summary>
    public void AddNote(string note)
    {
        if (!string.IsNullOrWhiteSpace(note)) _notes.Add(note.Trim());
    }

    public void AddError(string error)
    {
        if (!string.IsNullOrWhiteSpace(error)) _errors.Add(error.Trim());
    }

    public string BuildSummary()
    {
        // Uses the same precedence as the surface report, CanRunNativeMain first and then
        // ContractAvailable. NotRequired and Ready both give READY and Missing gives MISSING, so
        // only later edits to the flags can produce AVAILABLE_NOT_READY.
        var state = CanRunNativeMain ? "READY" : (ContractAvailable ? "AVAILABLE_NOT_READY" : "MISSING");
        // Errors past the fourth are left out of the summary but stay in Errors.
        var errors = _errors.Count == 0 ? "none" : string.Join(" | ", _errors.Take(4));
        return $"{state}; required={ContractRequired}; inputs={VideoInputs}; plannedFrames={PlannedFrames}; plannedSurfaces={PlannedSurfaceFrames}; hw={HardwareDecodeAvailable}; api={HardwareApi}; backend={BackendName}; d3d11={CrossVendorD3D11Selected}; uploadBridge={SurfaceUploadBridgeAvailable}; cpuFallback={CpuDecodeFallbackRequired}; errors={errors}; reason={Reason}";
    }
}
