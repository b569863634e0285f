namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// Runtime state of one native final output: which path was chosen and how far it got. The
/// contract report keeps it in step with its own flags.
/// </summary>
public sealed class NativeGpuFinalOutputSession
{
    public bool EncoderBridgeReady { get; set; }
    public bool CompleteOutputReady { get; set; }
    public string SelectedPath { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
