/*
 * Render execution mode, GPU vendor and two severity scales, all with explicit values.
 */
namespace RalmeDor.Core.RenderEngineV2.Diagnostics;

public enum RenderExecutionMode
{
    Unknown = 0,
    GpuEncode = 1,
    CpuFallback = 2,
    GpuEffectsCpuEncode = 3,
    GpuEffectsGpuEncode = 4,
    GpuWithCpuFallback = 5,
    GpuFullPath = 6
}

public enum RenderHardwareVendor
{
    Unknown = 0,
    Nvidia = 1,
    Amd = 2,
    Intel = 3,
    MicrosoftBasic = 4
}

/// <summary>
/// Rises from Pass 0 to Fail 3, so numeric comparison orders severity.
/// </summary>
public enum GpuProductionAuditSeverity
{
    Pass = 0,
    Info = 1,
    Warning = 2,
    Fail = 3
}

public enum RenderPreflightSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2
}
