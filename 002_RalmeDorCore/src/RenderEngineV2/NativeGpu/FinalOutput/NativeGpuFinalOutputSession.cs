using System;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// Runtime state of one native final output: which path was chosen, how far it got and how many
/// surface frames went to the encoder.
/// </summary>
public sealed class NativeGpuFinalOutputSession
{
    public Guid JobId { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public bool EncoderBridgeReady { get; set; }
    public bool CompleteOutputReady { get; set; }
    public int QueuedSurfaceFrames { get; set; }
    public string SelectedPath { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
