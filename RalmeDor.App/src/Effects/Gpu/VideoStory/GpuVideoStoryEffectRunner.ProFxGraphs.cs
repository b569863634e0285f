using System;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.Brain;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Kernel suffix of the temporal history stage.
    /// </summary>
    private const string GpuTemporalHistoryKernel = "VS.GPU.TemporalHistory.ps";

    /// <summary>
    /// The preset ProFX graph of a layer: the spec's effect id first, then the layer's own id,
    /// with temporal history attached when the layer earns it. A graph of fewer than two stages is
    /// no graph, the same rule the pass builder applies to what it can run.
    /// </summary>
    private static bool TryResolveGpuProFxGraph(StackLayerRuntimePlan plan, out GpuProFxGraphDefinition graph)
    {
        // Every false return leaves graph null.
        graph = null;
        // Without layer params there is no graph, even when the effect id would resolve to one.
        if (plan?.LayerParams == null)
            return false;

        // The spec's id wins. The layer's id is tried only when the spec is missing or its id
        // resolves to nothing.
        var resolved = ResolveGpuProFxGraphByEffectId(plan.Spec?.EffectId)
                       ?? ResolveGpuProFxGraphByEffectId(plan.Layer?.EffectId);
        if (resolved is null)
            return false;

        // The stage count is checked after history is attached, so stages added here count toward
        // the two a graph needs.
        resolved = AttachGpuTemporalHistoryStages(plan, resolved);
        if (resolved.Stages.Length < 2)
            return false;

        graph = resolved;
        return true;
    }

    /// <summary>
    /// The first-class beat graphs, one per verified beat kernel: the effect's own kernel leads and
    /// one accent stage finishes it. Ids outside the verified list, and kernels without a graph,
    /// give null so the keyword fallbacks decide.
    /// </summary>
    private static GpuProFxGraphDefinition ResolveFirstClassBeatGpuProFxGraph(string effectId)
    {
        // An unverified id gives null even when the catalogue knows a kernel for it.
        if (!BeatMusicBeatEffectCatalog.IsVerifiedFirstClassEffectId(effectId))
            return null;

        // The switch keys on the kernel suffix, not the id. Any verified id that shares one of
        // these kernels gets the same graph shape, with its own id as the source.
        var kernel = BeatMusicBeatEffectCatalog.ResolveByEffectId(effectId).KernelSuffix;
        // In every graph the lead stage uses seed offset 0 and each accent stage has its own
        // distinct offset. Minimum anchor confidence is 0.030 or 0.035 here and 0.04 for dance
        // graphs.
        return kernel switch
        {
            "VS.SD.BeatBassWarpPro.ps" => Graph(effectId, "BeatBassWarpGraph", 0.035,
                Stage(effectId, kernel, GpuProFxGraphRole.DirectionalDistortion, 1.18, 1.14, 1.10, 1.38, 0.0, 0.0, 0.18, 0.0),
                Stage("VS|SD.Beat.NeonTrace", "VS.SD.BeatNeonTracePro.ps", GpuProFxGraphRole.MotionTrail, 0.22, 0.24, 1.14, 0.86, 0.14, 0.04, 0.0, 151.0)),
            "VS.SD.BeatLensPushPro.ps" => Graph(effectId, "BeatLensPushGraph", 0.035,
                Stage(effectId, kernel, GpuProFxGraphRole.DirectionalDistortion, 1.14, 1.10, 1.08, 1.10, 0.0, 0.0, 0.12, 0.0),
                Stage("VS|SD.Beat.ImpactFlash", "VS.SD.BeatImpactFlashPro.ps", GpuProFxGraphRole.FinalGrade, 0.20, 0.24, 1.40, 0.42, 0.14, 0.08, 0.0, 153.0)),
            "VS.SD.BeatVignetteSlamPro.ps" => Graph(effectId, "BeatVignetteSlamGraph", 0.030,
                Stage(effectId, kernel, GpuProFxGraphRole.ImpactPulse, 1.16, 1.12, 1.10, 0.66, 0.08, 0.28, 0.0, 0.0),
                Stage("VS|SD.Beat.ShadowPop", "VS.SD.BeatShadowPopPro.ps", GpuProFxGraphRole.FinalGrade, 0.20, 0.22, 1.36, 0.34, 0.06, 0.16, 0.0, 157.0)),
            "VS.SD.BeatChromaticSplitPro.ps" => Graph(effectId, "BeatChromaticSplitGraph", 0.035,
                Stage(effectId, kernel, GpuProFxGraphRole.DirectionalDistortion, 1.16, 1.12, 1.04, 1.28, 0.0, 0.0, 0.14, 0.0),
                Stage("VS|SD.Beat.ImpactFlash", "VS.SD.BeatImpactFlashPro.ps", GpuProFxGraphRole.ImpactPulse, 0.24, 0.26, 1.08, 0.52, 0.24, 0.0, 0.0, 163.0)),
            "VS.SD.BeatDirectionalSmearPro.ps" => Graph(effectId, "BeatDirectionalSmearGraph", 0.035,
                Stage(effectId, kernel, GpuProFxGraphRole.MotionTrail, 1.16, 1.12, 1.10, 1.36, 0.0, 0.0, 0.20, 0.0),
                Stage("VS|SD.Beat.NeonTrace", "VS.SD.BeatNeonTracePro.ps", GpuProFxGraphRole.AnchorGlow, 0.22, 0.24, 1.16, 0.90, 0.16, 0.04, 0.0, 167.0)),
            "VS.SD.BeatShadowPopPro.ps" => Graph(effectId, "BeatShadowPopGraph", 0.030,
                Stage(effectId, kernel, GpuProFxGraphRole.ImpactPulse, 1.10, 1.06, 1.08, 0.52, 0.04, 0.22, 0.0, 0.0),
                Stage("VS|SD.Beat.VignetteSlam", "VS.SD.BeatVignetteSlamPro.ps", GpuProFxGraphRole.FinalGrade, 0.20, 0.22, 1.30, 0.40, 0.0, 0.18, 0.0, 173.0)),
            "VS.SD.BeatImpactFlashPro.ps" => Graph(effectId, "BeatImpactFlashGraph", 0.035,
                Stage(effectId, kernel, GpuProFxGraphRole.ImpactPulse, 1.10, 1.04, 1.0, 0.82, 0.08, 0.0, 0.08, 0.0),
                Stage("VS|SD.Beat.ShadowPop", "VS.SD.BeatShadowPopPro.ps", GpuProFxGraphRole.FinalGrade, 0.22, 0.26, 1.34, 0.42, 0.16, 0.08, 0.0, 179.0)),
            "VS.SD.BeatNeonTracePro.ps" => Graph(effectId, "BeatNeonTraceGraph", 0.030,
                Stage(effectId, kernel, GpuProFxGraphRole.AnchorGlow, 1.10, 1.02, 1.06, 0.82, 0.24, 0.0, 0.0, 0.0),
                Stage("VS|SD.Beat.DirectionalSmear", "VS.SD.BeatDirectionalSmearPro.ps", GpuProFxGraphRole.MotionTrail, 0.22, 0.24, 1.12, 1.10, 0.08, 0.0, 0.10, 181.0)),
            "VS.SD.BeatDropSlamPro.ps" => Graph(effectId, "BeatDropSlamGraph", 0.035,
                Stage(effectId, kernel, GpuProFxGraphRole.ImpactPulse, 1.14, 1.08, 1.04, 0.90, 0.12, 0.06, 0.10, 0.0),
                Stage("VS|SD.Beat.LensPush", "VS.SD.BeatLensPushPro.ps", GpuProFxGraphRole.DirectionalDistortion, 0.24, 0.26, 1.18, 1.08, 0.0, 0.0, 0.10, 191.0)),
            "VS.SD.BeatHipTrail.ps" => DanceGraph(effectId, kernel, "BeatHipTrailDanceGraph", GpuProFxGraphRole.MotionTrail, 193.0),
            "VS.SD.BeatCoreOrbit.ps" => DanceGraph(effectId, kernel, "BeatCoreOrbitDanceGraph", GpuProFxGraphRole.AnchorGlow, 197.0),
            "VS.SD.BeatStepSpark.ps" => DanceGraph(effectId, kernel, "BeatStepSparkDanceGraph", GpuProFxGraphRole.ImpactPulse, 199.0),
            "VS.SD.BeatArmSwipe.ps" => DanceGraph(effectId, kernel, "BeatArmSwipeDanceGraph", GpuProFxGraphRole.MotionTrail, 211.0),
            "VS.SD.BeatBodyBounce.ps" => DanceGraph(effectId, kernel, "BeatBodyBounceDanceGraph", GpuProFxGraphRole.ImpactPulse, 223.0),
            "VS.SD.BeatPoseGlow.ps" => DanceGraph(effectId, kernel, "BeatPoseGlowDanceGraph", GpuProFxGraphRole.AnchorGlow, 227.0),
            _ => null
        };
    }

    /// <summary>
    /// Dance effects follow a body anchor, so their graphs always need one; the neon trace accent
    /// outlines the move.
    /// </summary>
    private static GpuProFxGraphDefinition DanceGraph(string effectId, string kernel, string name, GpuProFxGraphRole role, double accentSeed)
        => Graph(effectId, name, 0.04,
            Stage(effectId, kernel, role, 1.08, 1.04, 1.06, 0.96, 0.10, 0.0, 0.08, 0.0),
            Stage("VS|SD.Beat.NeonTrace", "VS.SD.BeatNeonTracePro.ps", GpuProFxGraphRole.AnchorGlow, 0.20, 0.22, 1.18, 0.80, 0.14, 0.0, 0.0, accentSeed));

    /// <summary>
    /// A beat pack id names its own kernel in the beat catalogue; any other id keeps the fallback.
    /// </summary>
    private static string ResolveBeatKernel(string effectId, string fallbackKernel)
        => BeatMusicBeatEffectCatalog.IsBeatPackEffectId(effectId)
            ? BeatMusicBeatEffectCatalog.ResolveByEffectId(effectId).KernelSuffix
            : fallbackKernel;

    /// <summary>
    /// Null or whitespace is never a beat id. "SD.Beat" may appear anywhere in the id, in any case.
    /// </summary>
    private static bool IsBeatId(string effectId)
        => !string.IsNullOrWhiteSpace(effectId) &&
           effectId.Contains("SD.Beat", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whole-id equality, ignoring case. An empty list never matches.
    /// </summary>
    private static bool Matches(string effectId, params string[] ids)
        => ids.Any(id => string.Equals(effectId, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null id is searched as an empty string.
    /// </summary>
    private static bool Has(string effectId, params string[] parts)
        => ContainsAny(effectId ?? string.Empty, parts);

    /// <summary>
    /// A graph that needs a tracked motion anchor before it may run.
    /// </summary>
    private static GpuProFxGraphDefinition Graph(string effectId, string name, double minAnchorConfidence, params GpuProFxGraphStage[] stages)
        => new()
        {
            SourceEffectId = effectId ?? string.Empty,
            Name = name,
            MinAnchorConfidence = minAnchorConfidence,
            RequiresMotionAnchor = true,
            Stages = stages
        };

    /// <summary>
    /// A graph that runs with or without a motion anchor.
    /// </summary>
    private static GpuProFxGraphDefinition OptionalAnchorGraph(string effectId, string name, double minAnchorConfidence, params GpuProFxGraphStage[] stages)
        => new()
        {
            SourceEffectId = effectId ?? string.Empty,
            Name = name,
            MinAnchorConfidence = minAnchorConfidence,
            RequiresMotionAnchor = false,
            Stages = stages
        };

    /// <summary>
    /// The eight doubles are positional: four scales, three boosts, then the seed offset. Swapping
    /// two of them still compiles. Null ids and kernels are stored as empty strings.
    /// </summary>
    private static GpuProFxGraphStage Stage(
        string effectId,
        string kernelSuffix,
        GpuProFxGraphRole role,
        double intensityScale,
        double strengthScale,
        double radiusScale,
        double directionScale,
        double flashBoost,
        double contrastBoost,
        double motionBoost,
        double stageSeedOffset)
        => new()
        {
            EffectId = effectId ?? string.Empty,
            KernelSuffix = kernelSuffix ?? string.Empty,
            Role = role,
            IntensityScale = intensityScale,
            StrengthScale = strengthScale,
            RadiusScale = radiusScale,
            DirectionScale = directionScale,
            FlashBoost = flashBoost,
            ContrastBoost = contrastBoost,
            MotionBoost = motionBoost,
            StageSeedOffset = stageSeedOffset
        };
}
