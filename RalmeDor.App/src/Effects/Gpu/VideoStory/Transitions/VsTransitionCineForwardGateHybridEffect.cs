/*
 * Concrete CineForwardGate transition: it plugs a kernel name, an ink-reveal CPU compose mode and
 * a log tag into the shared hybrid base, which does all the rendering.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

/// <summary>
/// Hybrid effect untuk transisi "CineForwardGate".
/// GPU path: kernel transisi dual + CB, dengan fallback compose CPU.
/// </summary>
public sealed class VsTransitionCineForwardGateHybridEffect : VsTransitionBaseHybridEffect
{
    /// <summary>
    /// One static logger is shared by every instance and passed to the base.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<VsTransitionCineForwardGateHybridEffect>();

    public VsTransitionCineForwardGateHybridEffect(GpuPixelKernelExecutor? gpu)
        : base(gpu, Log)
    {
    }

    /// <summary>
    /// This kernel name and tag also label the GPU packets and the warning keys.
    /// </summary>
    protected override string KernelSuffix => "Transition.CineForwardGate.ps";
    protected override VsTransitionCpuMode CpuMode => VsTransitionCpuMode.InkRevealMorph;
    protected override string EffectTag => "Transition.CineForwardGate";
}
