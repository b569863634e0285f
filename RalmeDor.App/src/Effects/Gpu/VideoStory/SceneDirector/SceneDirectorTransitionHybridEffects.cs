using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

// The Scene Director first-class transitions other than the gate: each runs its own dual kernel
// through the transition base, with the CPU compositor mode closest to its motion.

public sealed class VsSdForwardPushHybridEffect : VsTransitionBaseHybridEffect
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<VsSdForwardPushHybridEffect>();

    public VsSdForwardPushHybridEffect(GpuPixelKernelExecutor? gpu)
        : base(gpu, Log)
    {
    }

    protected override string KernelSuffix => "Transition.SD.ForwardPush.ps";
    protected override VsTransitionCpuMode CpuMode => VsTransitionCpuMode.InkRevealMorph;
    protected override string EffectTag => "Transition.SD.ForwardPush";
}

public sealed class VsSdDiagonalTearHybridEffect : VsTransitionBaseHybridEffect
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<VsSdDiagonalTearHybridEffect>();

    public VsSdDiagonalTearHybridEffect(GpuPixelKernelExecutor? gpu)
        : base(gpu, Log)
    {
    }

    protected override string KernelSuffix => "Transition.SD.DiagonalTear.ps";
    protected override VsTransitionCpuMode CpuMode => VsTransitionCpuMode.RealitySliceTear;
    protected override string EffectTag => "Transition.SD.DiagonalTear";
}
