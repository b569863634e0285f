using System.Collections.Generic;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// One planned output frame: the surface kind that feeds the encoder, and whether it needs the
/// explicit readback bridge.
/// </summary>
public sealed class NativeGpuFinalOutputFramePlan
{
    public NativeGpuFinalOutputFrameKind FrameKind { get; set; }
    public bool RequiresReadbackBridge { get; set; }
}

/// <summary>
/// The frame and timing plan of a native final output: one entry per output frame at a constant
/// rate, and the output file the encoder writes.
/// </summary>
public sealed class NativeGpuFinalOutputPlan
{
    public double FrameRate { get; set; }
    public double DurationSeconds { get; set; }
    public int PlannedFrameCount { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public bool CurrentRendererFallbackAllowed { get; set; }
    public string Reason { get; set; } = string.Empty;
    public List<NativeGpuFinalOutputFramePlan> Frames { get; } = new();
}

/// <summary>
/// Checks planned for the written MP4.
/// </summary>
public sealed class NativeGpuFinalOutputMp4ValidationPlan
{
}
