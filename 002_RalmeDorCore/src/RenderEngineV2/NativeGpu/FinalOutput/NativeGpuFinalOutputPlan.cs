using System;
using System.Collections.Generic;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// One planned output frame: its index, presentation time and the surface kind that feeds the
/// encoder.
/// </summary>
public sealed class NativeGpuFinalOutputFramePlan
{
    public int FrameIndex { get; set; }
    public TimeSpan PresentationTime { get; set; }
    public TimeSpan Duration { get; set; }
    public NativeGpuFinalOutputFrameKind FrameKind { get; set; }
    public bool RequiresReadbackBridge { get; set; }
}

/// <summary>
/// The frame and timing plan of a native final output: one entry per output frame at a constant
/// rate, plus the output and audio paths the encoder writes and muxes.
/// </summary>
public sealed class NativeGpuFinalOutputPlan
{
    public Guid JobId { get; set; }
    public double FrameRate { get; set; }
    public double DurationSeconds { get; set; }
    public int PlannedFrameCount { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public string AudioPath { get; set; } = string.Empty;
    public bool CurrentRendererFallbackAllowed { get; set; }
    public string Reason { get; set; } = string.Empty;
    public List<NativeGpuFinalOutputFramePlan> Frames { get; } = new();
}

/// <summary>
/// Checks to run on the written MP4: expected frame count and duration within tolerance, and an
/// audio stream when one was muxed.
/// </summary>
public sealed class NativeGpuFinalOutputMp4ValidationPlan
{
    public bool Planned { get; set; }
    public int ExpectedFrames { get; set; }
    public double ExpectedDurationSeconds { get; set; }
    public double DurationToleranceSeconds { get; set; } = 0.1;
    public bool ExpectAudioStream { get; set; }
    public string OutputPath { get; set; } = string.Empty;
}
