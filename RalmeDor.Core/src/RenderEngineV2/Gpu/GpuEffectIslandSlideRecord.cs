/*
 * Holds a mutable record of one slide's effect and how its GPU path turned out: whether it was a
 * GPU candidate, whether an executor existed, whether GPU or CPU fallback ran, which backend and
 * kernel were used, the frame count, and the decision text with its reason.
 */
namespace RalmeDor.Core.RenderEngineV2.Gpu;

public sealed class GpuEffectIslandSlideRecord
{
    public int SlideIndex { get; set; }
    public string SlideId { get; set; } = string.Empty;
    public string EffectId { get; set; } = string.Empty;
    public string EffectType { get; set; } = string.Empty;
    public bool GpuCandidate { get; set; }
    public bool GpuExecutorAvailable { get; set; }
    public bool UsedGpu { get; set; }
    public bool UsedCpuFallback { get; set; }
    public string BackendName { get; set; } = string.Empty;
    public string KernelName { get; set; } = string.Empty;
    public int ProducedFrames { get; set; }
    public string CpuFallbackBehavior { get; set; } = string.Empty;
    public string Decision { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
