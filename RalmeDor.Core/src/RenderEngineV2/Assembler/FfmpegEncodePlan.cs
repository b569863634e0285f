/*
 * Describes which ffmpeg video encoder to use, whether it runs as a GPU encode or a CPU fallback,
 * and why a fallback was chosen; IsHardware is derived from ExecutionMode rather than stored
 * separately.
 */
using RalmeDor.Core.RenderEngineV2.Diagnostics;

namespace RalmeDor.Core.RenderEngineV2.Assembler;

public sealed class FfmpegEncodePlan
{
    public string EncoderName { get; set; } = "libx264";

    public RenderExecutionMode ExecutionMode { get; set; } = RenderExecutionMode.CpuFallback;

    public string FallbackReason { get; set; } = string.Empty;

    public bool IsHardware => ExecutionMode == RenderExecutionMode.GpuEncode;

    public static FfmpegEncodePlan Cpu(string reason = "CPU encode selected.")
    {
        return new FfmpegEncodePlan
        {
            EncoderName = "libx264",
            ExecutionMode = RenderExecutionMode.CpuFallback,
            FallbackReason = reason ?? string.Empty
        };
    }

    public static FfmpegEncodePlan Hardware(string encoderName)
    {
        return new FfmpegEncodePlan
        {
            EncoderName = string.IsNullOrWhiteSpace(encoderName) ? "libx264" : encoderName.Trim(),
            ExecutionMode = RenderExecutionMode.GpuEncode,
            FallbackReason = string.Empty
        };
    }
}
