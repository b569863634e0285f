namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

/// <summary>
/// An executor's answer for one job: whether it can render the complete output natively, which
/// contract categories it has ready and which are still pending, and why.
/// </summary>
public sealed class NativeGpuExecutorCapability
{
    public string ExecutorName { get; set; } = string.Empty;
    public bool CanRenderCompleteOutput { get; set; }
    public string ReadyCategories { get; set; } = string.Empty;
    public string PendingCategories { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
