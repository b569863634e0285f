/*
 * Blend modes, pass roles and resource kinds for a native GPU effect graph, all numbered
 * explicitly from 0, plus a provider that evaluates a job against the effect graph contract.
 */
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.EffectGraph;

public enum NativeGpuEffectGraphBlendMode
{
    Replace = 0,
    AlphaComposite = 1,
    Additive = 2,
    Screen = 3,
    SoftLight = 4,
    IntegratedComposite = 5,
    MaskedEnergy = 6
}

/// <summary>
/// Roles are numbered from Source (0) to FinalGrade (7) in a fixed order.
/// </summary>
public enum NativeGpuEffectGraphPassRole
{
    Source = 0,
    Mask = 1,
    PrimaryEffect = 2,
    TemporalTrail = 3,
    ParticleRibbon = 4,
    Distortion = 5,
    Composite = 6,
    FinalGrade = 7
}

public enum NativeGpuEffectGraphResourceKind
{
    SurfaceInput = 0,
    SurfaceOutput = 1,
    MaskTexture = 2,
    TemporalHistory = 3,
    MotionVectorField = 4,
    MaterialAtlas = 5,
    ConstantBuffer = 6
}

public interface INativeGpuEffectGraphProvider
{
    NativeGpuEffectGraphContractReport EvaluateEffectGraphContract(
        RenderJob job);
}
