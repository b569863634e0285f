using System;
using System.Collections.Generic;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// What a surface MP4 encoder backend is asked to write: the job, its GPU frame packets in order,
/// the size, rate and output, and the audio to mux.
/// </summary>
public sealed class NativeGpuSurfaceMp4EncodeRequest
{
    public RenderJob Job { get; set; } = null!;
    public IAsyncEnumerable<GpuFramePacket> Frames { get; set; } = null!;
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public int ExpectedFrameCount { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public string AudioPath { get; set; } = string.Empty;
    public int BitrateKbps { get; set; }
    public NativeGpuExecutorCapability? Capability { get; set; }
}

/// <summary>
/// Outcome of a surface MP4 encode; FramesWritten counts frames the encoder accepted.
/// </summary>
public sealed class NativeGpuSurfaceMp4EncodeResult
{
    public bool Success { get; set; }
    public string BackendName { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public int FramesWritten { get; set; }
    public int SurfaceFramesWritten { get; set; }
    public bool AudioMuxed { get; set; }
    public TimeSpan Elapsed { get; set; }
    public string Reason { get; set; } = string.Empty;

    public static NativeGpuSurfaceMp4EncodeResult Failed(string backendName, string reason) => new()
    {
        Success = false,
        BackendName = backendName ?? string.Empty,
        Reason = reason ?? string.Empty
    };
}
