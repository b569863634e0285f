/*
 * Declares the reveal-tear-morph transition by giving the base hybrid effect a kernel name, a CPU
 * mode and a tag; it adds no rendering code of its own.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

public sealed class VsTransitionRevealTearMorphHybridEffect : VsTransitionBaseHybridEffect
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<VsTransitionRevealTearMorphHybridEffect>();

    /// <summary>
    /// A null executor is passed through unchanged, along with this type's logger.
    /// </summary>
    public VsTransitionRevealTearMorphHybridEffect(GpuPixelKernelExecutor? gpu)
        : base(gpu, Log)
    {
    }

    protected override string KernelSuffix => "Transition.RevealTearMorph.ps";
    protected override VsTransitionCpuMode CpuMode => VsTransitionCpuMode.InkRevealMorph;
    protected override string EffectTag => "Transition.RevealTearMorph";
}
