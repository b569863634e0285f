/*
 * Builds GPU ProFx effect graphs for video-story layers, optionally adds a temporal-history echo
 * stage to them, and writes throttled diagnostics about them. ResolveGpuProFxGraphByEffectId maps
 * an effect id to an ordered stage list, sending beat ids first to the first-class beat graphs and
 * then to keyword families. AttachGpuTemporalHistoryStages can then splice one echo-trail stage
 * into that graph, using motion-anchor values from the plan's layer parameters. The key, strength
 * and decay helpers derive that stage's memory identity and blend values from the same parameter
 * names. The logging methods throttle on keys built from source, graph name and start/end times.
 */
#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Deterministic string hash scaled into [0, 1). It starts from 29 plus the offset, folds in
    /// each text character with multiplier 31, then each suffix character with multiplier 37, and
    /// treats null as empty. Example: empty text and suffix with offset 0 gives 29, which returns
    /// 0.000029; text "A" gives 29*31+65 = 964, which returns 0.000964.
    /// </summary>
    private static double StableGpuProFxHash(string text, string suffix, int offset)
    {
        // unchecked lets the multiply-add wrap on overflow instead of throwing in a checked
        // context, so long strings still hash.
        var hash = unchecked(29 + offset);
        foreach (var c in text ?? string.Empty)
        {
            hash = unchecked((hash * 31) + c);
        }

        foreach (var c in suffix ?? string.Empty)
        {
            hash = unchecked((hash * 37) + c);
        }

        // The remainder is taken before Math.Abs, so its magnitude stays below 1000000 and Abs can
        // never meet int.MinValue. The result is at most 0.999999.
        return Math.Abs(hash % 1000000) / 1000000.0;
    }

    /// <summary>
    /// Returns the input graph as it is when it is null or empty, when gpuTemporalHistoryDisabled
    /// is above 0.5, or when ShouldAddGpuTemporalHistory refuses. Otherwise it builds a new graph
    /// with exactly one history stage and leaves the original unchanged. Example: [Primary,
    /// DirectionalDistortion, MotionTrail] becomes [Primary, DirectionalDistortion, History,
    /// MotionTrail].
    /// </summary>
    private static GpuProFxGraphDefinition AttachGpuTemporalHistoryStages(StackLayerRuntimePlan plan, GpuProFxGraphDefinition graph)
    {
        // The null check must come before graph.Stages is read.
        if (graph is null || graph.Stages.Length == 0)
        {
            return graph;
        }

        if (Get(plan.LayerParams, "gpuTemporalHistoryDisabled", 0) > 0.5)
        {
            return graph;
        }

        if (!ShouldAddGpuTemporalHistory(plan, graph))
        {
            return graph;
        }

        var historyStage = BuildGpuTemporalHistoryStage(plan, graph);
        // The capacity is one more than the source, because at most one stage is added.
        var stages = new List<GpuProFxGraphStage>(graph.Stages.Length + 1);
        var inserted = false;

        // NASIHAT: Temporal history harus membaca hasil pass sebelumnya dan menghasilkan frame baru, bukan mengembalikan frame asli.
        foreach (var stage in graph.Stages)
        {
            stages.Add(stage);

            // After the first insertion every remaining stage is copied unchanged, so a graph with
            // several motion-sensitive stages still gets only one history stage.
            if (inserted)
            {
                continue;
            }

            if (stage.Role == GpuProFxGraphRole.MotionTrail ||
                stage.Role == GpuProFxGraphRole.DirectionalDistortion ||
                stage.Role == GpuProFxGraphRole.ImpactPulse)
            {
                stages.Add(historyStage);
                inserted = true;
            }
        }

        // This is reached only when no stage has a motion-sensitive role, which
        // ShouldAddGpuTemporalHistory allows only under gpuTemporalHistoryForce. The history stage
        // then runs last.
        if (!inserted)
        {
            stages.Add(historyStage);
        }

        // Every other graph property is carried over, so anchor requirements stay the same after
        // the stage is added.
        return new GpuProFxGraphDefinition
        {
            SourceEffectId = graph.SourceEffectId,
            Name = graph.Name + " + Temporal History",
            MinAnchorConfidence = graph.MinAnchorConfidence,
            RequiresMotionAnchor = graph.RequiresMotionAnchor,
            Stages = stages.ToArray()
        };
    }

    /// <summary>
    /// A layer shorter than 0.2 s never gets history, and an inverted range counts as zero length.
    /// Without a MotionTrail, DirectionalDistortion or ImpactPulse stage, only the force flag can
    /// enable it. Otherwise any one signal above its threshold is enough. Example: motion 0.01,
    /// tracking 0.10, beat 0.10, weight 0.40 on a graph that requires an anchor gives false.
    /// </summary>
    private static bool ShouldAddGpuTemporalHistory(StackLayerRuntimePlan plan, GpuProFxGraphDefinition graph)
    {
        var duration = Math.Max(0, plan.EndSec - plan.StartSec);
        if (duration < 0.20)
        {
            return false;
        }

        var hasMotionSensitiveStage = graph.Stages.Any(s =>
            s.Role == GpuProFxGraphRole.MotionTrail ||
            s.Role == GpuProFxGraphRole.DirectionalDistortion ||
            s.Role == GpuProFxGraphRole.ImpactPulse);

        if (!hasMotionSensitiveStage)
        {
            return Get(plan.LayerParams, "gpuTemporalHistoryForce", 0) > 0.5;
        }

        var motion = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorMotionEnergy", 0));
        var tracking = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorTrackingQuality", 0));
        // Beat strength takes the larger of BeatFxStrength and paramA and is not clamped to 0–1.
        var beat = Math.Max(Get(plan.LayerParams, "BeatFxStrength", 0), Get(plan.LayerParams, "paramA", 0));
        // The layer's own IntensityWeight is passed as the default for shaderLayerIntensityWeight.
        var weight = Get(plan.LayerParams, "shaderLayerIntensityWeight", plan.Layer.IntensityWeight);

        return motion > 0.025 ||
               tracking > 0.16 ||
               beat > 0.20 ||
               weight > 0.50 ||
               !graph.RequiresMotionAnchor;
    }

    /// <summary>
    /// Stage blend values grow with motion energy, tracking and confidence. When the graph does not
    /// require an anchor, confidence is read with a default of 0.55. Example: no motion or
    /// tracking, no confidence value, anchor not required: effective 0.55, strength 0.22+0.088 =
    /// 0.308, WeightScale 0.42+0.1232 = 0.5432. With every input at 1 the sum is 0.92, which is
    /// clamped to 0.78.
    /// </summary>
    private static GpuProFxGraphStage BuildGpuTemporalHistoryStage(StackLayerRuntimePlan plan, GpuProFxGraphDefinition graph)
    {
        var motion = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorMotionEnergy", 0));
        var tracking = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorTrackingQuality", 0));
        var confidence = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorConfidence", graph.RequiresMotionAnchor ? 0.0 : 0.55));
        // Tracking discounted by 0.85 can stand in for a weaker confidence value, and the larger
        // of the two is used.
        var effective = Math.Max(confidence, tracking * 0.85);
        var strength = Math.Clamp(0.22 + motion * 0.38 + effective * 0.16 + tracking * 0.16, 0.20, 0.78);

        // The stage gets the MotionTrail role, which makes it motion-sensitive itself and puts
        // MotionTrail in its history key.
        return new GpuProFxGraphStage
        {
            EffectId = "VS|GPU.TemporalHistory.EchoTrail",
            KernelSuffix = GpuTemporalHistoryKernel,
            Role = GpuProFxGraphRole.MotionTrail,
            IntensityScale = strength,
            StrengthScale = 0.72 + motion * 0.34,
            RadiusScale = 1.18,
            DirectionScale = 1.16,
            FlashBoost = 0.04 + motion * 0.08,
            ContrastBoost = 0.02 + effective * 0.05,
            MotionBoost = 0.18 + motion * 0.34,
            StageSeedOffset = 607,
            WeightScale = 0.42 + strength * 0.40
        };
    }

    /// <summary>
    /// A stage counts as history if either its kernel suffix or its effect id matches, ignoring
    /// case, so a stage rebuilt with only one of them set is still recognised.
    /// </summary>
    private static bool IsGpuTemporalHistoryStage(GpuProFxGraphStage stage)
    {
        return string.Equals(stage.KernelSuffix, GpuTemporalHistoryKernel, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(stage.EffectId, "VS|GPU.TemporalHistory.EchoTrail", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the graph has no SourceEffectId, the plan's effect id is used. Times are rounded to
    /// three decimals so float noise does not split the key. Example: "X|Beat Flash
    /// Graph|1.000-2.500|MotionTrail".
    /// </summary>
    private static string BuildGpuTemporalHistoryKey(StackLayerRuntimePlan plan, GpuProFxGraphDefinition graph, GpuProFxGraphStage stage)
    {
        var effectId = string.IsNullOrWhiteSpace(graph.SourceEffectId) ? plan.Spec.EffectId : graph.SourceEffectId;
        var start = Math.Round(plan.StartSec, 3);
        var end = Math.Round(plan.EndSec, 3);
        // NASIHAT: History stabil antar pass dalam range efek yang sama. Per-pass kernel tetap tercatat di pass chain, tapi memory key jangan memecah echo trail per pass.
        return $"{effectId}|{graph.Name}|{start:F3}-{end:F3}|{stage.Role}";
    }

    /// <summary>
    /// A weight of 2.25 or more gives the full 0.12 share. Example: all motion values 0 and weight
    /// missing (default 1.0): 0.18 + 0.444*0.12 ≈ 0.233. With every input maxed the sum is 0.92,
    /// which is clamped to 0.80.
    /// </summary>
    private static double ResolveGpuTemporalHistoryStrength(Dictionary<string, double> p)
    {
        var motion = Clamp01Video(Get(p, "gpuMotionAnchorMotionEnergy", 0));
        var tracking = Clamp01Video(Get(p, "gpuMotionAnchorTrackingQuality", 0));
        var confidence = Math.Max(Clamp01Video(Get(p, "gpuMotionAnchorConfidence", 0)), tracking * 0.85);
        var weightStrength = Clamp01Video(Get(p, "shaderLayerIntensityWeight", 1.0) / 2.25);

        return Math.Clamp(0.18 + motion * 0.30 + confidence * 0.16 + tracking * 0.16 + weightStrength * 0.12, 0.16, 0.80);
    }

    /// <summary>
    /// fps is floored at 24 and defaults to 30. At 59 fps or higher 0.08 is taken off. Example: no
    /// motion or tracking at 60 fps gives 0.56-0.08 = 0.48. The largest sum, 0.82, is clamped to
    /// 0.78.
    /// </summary>
    private static double ResolveGpuTemporalHistoryDecay(Dictionary<string, double> p)
    {
        var motion = Clamp01Video(Get(p, "gpuMotionAnchorMotionEnergy", 0));
        var tracking = Clamp01Video(Get(p, "gpuMotionAnchorTrackingQuality", 0));
        var fps = Math.Max(24d, Get(p, "fps", 30d));
        var fpsNudge = fps >= 59d ? -0.08 : 0d;
        return Math.Clamp(0.56 + motion * 0.17 + tracking * 0.09 + fpsNudge, 0.42, 0.78);
    }

    /// <summary>
    /// Nothing is logged without plan parameters and a graph. Times are formatted with two decimals
    /// in the throttle key, so plans whose times differ only past that share one throttle slot.
    /// </summary>
    private static void LogGpuProFxGraphBuilt(StackLayerRuntimePlan plan, GpuProFxGraphDefinition graph, int passCount, int skippedStages, int stageBudget, string source)
    {
        if (plan?.LayerParams is null || graph is null)
        {
            return;
        }

        var throttleKey = $"GPU_PROFX_GRAPH_BUILT|{source}|{graph.Name}|{plan.StartSec:F2}|{plan.EndSec:F2}";
        // A false result means the 8-second window for this key is still open, and the message is
        // dropped.
        if (!RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(throttleKey, TimeSpan.FromSeconds(8), out var suppressed))
        {
            return;
        }
        if (suppressed > 0)
        {
            // The 8 written here repeats the throttle window by hand and must be changed together
            // with it.
            Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", throttleKey, suppressed, 8);
        }

        var confidence = Get(plan.LayerParams, "gpuMotionAnchorConfidence", 0);
        var tracking = Get(plan.LayerParams, "gpuMotionAnchorTrackingQuality", 0);
        var motion = Get(plan.LayerParams, "gpuMotionAnchorMotionEnergy", 0);
        var proScore = Get(plan.LayerParams, "gpuProFxGraphProScore", 0);

        Log.Information(
            "[GPU_PROFX_GRAPH_BUILT] Source={Source} Effect={EffectId} Graph={Graph} Passes={Passes} SkippedStages={SkippedStages} Budget={Budget} Confidence={Confidence:F3} Tracking={Tracking:F3} Motion={Motion:F3} Pro={Pro:F3} Start={Start:F3} End={End:F3}",
            source ?? "<none>",
            plan.Spec?.EffectId ?? "<none>",
            graph.Name,
            passCount,
            skippedStages,
            stageBudget,
            confidence,
            tracking,
            motion,
            proScore,
            plan.StartSec,
            plan.EndSec);
    }

    /// <summary>
    /// The reason is part of the throttle key, so different skip reasons for the same graph are
    /// throttled separately over 10 s. The suppressed count is thrown away here.
    /// </summary>
    private static void LogGpuProFxGraphSkipped(StackLayerRuntimePlan plan, GpuProFxGraphDefinition graph, string reason, int skippedStages, string source)
    {
        if (plan?.LayerParams is null || graph is null)
        {
            return;
        }

        var throttleKey = $"GPU_PROFX_GRAPH_SKIPPED|{source}|{graph.Name}|{reason}|{plan.StartSec:F2}|{plan.EndSec:F2}";
        if (!RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(throttleKey, TimeSpan.FromSeconds(10), out _))
        {
            return;
        }

        Log.Information(
            "[GPU_PROFX_GRAPH_SKIPPED] Source={Source} Effect={EffectId} Graph={Graph} Reason={Reason} SkippedStages={SkippedStages} Confidence={Confidence:F3} Tracking={Tracking:F3} Motion={Motion:F3} Start={Start:F3} End={End:F3}",
            source ?? "<none>",
            plan.Spec?.EffectId ?? "<none>",
            graph.Name,
            reason,
            skippedStages,
            Get(plan.LayerParams, "gpuMotionAnchorConfidence", 0),
            Get(plan.LayerParams, "gpuMotionAnchorTrackingQuality", 0),
            Get(plan.LayerParams, "gpuMotionAnchorMotionEnergy", 0),
            plan.StartSec,
            plan.EndSec);
    }

    /// <summary>
    /// Counts passes whose DebugLabel starts with "ProFX:", ignoring case, and logs nothing when
    /// there are none or no passes. SurfaceChain and CpuRoundtripBetweenStages are written into the
    /// message as fixed text, not measured here.
    /// </summary>
    private static void LogGpuProFxRuntimeFrameProof(
        IReadOnlyList<StackLayerRuntimePlan> plans,
        IReadOnlyList<RalmeDor.App.Effects.Gpu.D3D11.GpuKernelSurfacePass> passes,
        double timeSeconds,
        string source)
    {
        if (passes is null || passes.Count == 0)
        {
            return;
        }

        var proFxPasses = 0;
        foreach (var pass in passes)
        {
            if (!string.IsNullOrWhiteSpace(pass.DebugLabel) &&
                pass.DebugLabel.StartsWith("ProFX:", StringComparison.OrdinalIgnoreCase))
            {
                proFxPasses++;
            }
        }

        if (proFxPasses <= 0)
        {
            return;
        }

        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
            Log,
            "GPU_PROFX_RUNTIME_FRAME",
            "[GPU_PROFX_RUNTIME_FRAME] Source={Source} Time={Time:F3} ActivePlans={Plans} TotalPasses={Passes} ProFxPasses={ProFxPasses} SurfaceChain=true CpuRoundtripBetweenStages=false",
            source ?? "<none>",
            timeSeconds,
            plans?.Count ?? 0,
            passes.Count,
            proFxPasses);
    }

    /// <summary>
    /// Logs only for the fixed set of first-class beat graph names. The Pass field is true only
    /// with at least two passes, at least one named kernel, and no motion-anchor requirement. The
    /// effect id falls back to the graph's SourceEffectId.
    /// </summary>
    private static void LogBeatFirstClassProFxGraphIdentity(
        StackLayerRuntimePlan plan,
        GpuProFxGraphDefinition graph,
        int passCount,
        int skippedStages,
        string source)
    {
        if (plan?.LayerParams is null || graph is null)
        {
            return;
        }

        if (!IsFirstClassBeatProFxGraph(graph))
        {
            return;
        }

        var throttleKey = $"BEAT_FX_PROFX_GRAPH_IDENTITY|{graph.Name}|{plan.Spec?.EffectId}|{plan.StartSec:F2}|{plan.EndSec:F2}";
        if (!RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(throttleKey, TimeSpan.FromSeconds(8), out var suppressed))
        {
            return;
        }
        if (suppressed > 0)
        {
            Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", throttleKey, suppressed, 8);
        }

        Log.Information(
            "[BEAT_FX_PROFX_GRAPH_IDENTITY] Effect={EffectId} Graph={Graph} FirstClassGraph=True RequiresMotionAnchor={RequiresMotionAnchor} Passes={Passes} UniqueKernels={UniqueKernels} SkippedStages={SkippedStages} Stages={Stages} Source={Source} Pass={Pass}",
            plan.Spec?.EffectId ?? graph.SourceEffectId ?? "<none>",
            graph.Name,
            graph.RequiresMotionAnchor,
            passCount,
            CountGpuProFxUniqueKernels(graph),
            skippedStages,
            DescribeGpuProFxGraphPasses(graph.Stages),
            source ?? "<none>",
            passCount >= 2 && CountGpuProFxUniqueKernels(graph) >= 1 && !graph.RequiresMotionAnchor);
    }

    /// <summary>
    /// Exactly fifteen names count, compared ignoring case. The keyword-family graphs from
    /// ResolveBeatGpuProFxGraph, such as "Beat Impact Graph", are not among them.
    /// </summary>
    private static bool IsFirstClassBeatProFxGraph(GpuProFxGraphDefinition graph)
    {
        if (graph is null || string.IsNullOrWhiteSpace(graph.Name))
        {
            return false;
        }

        return graph.Name.Equals("BeatBassWarpGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatLensPushGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatVignetteSlamGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatChromaticSplitGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatDirectionalSmearGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatShadowPopGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatImpactFlashGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatNeonTraceGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatDropSlamGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatHipTrailDanceGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatCoreOrbitDanceGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatStepSparkDanceGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatArmSwipeDanceGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatBodyBounceDanceGraph", StringComparison.OrdinalIgnoreCase)
               || graph.Name.Equals("BeatPoseGlowDanceGraph", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kernel suffixes are compared ignoring case, and blank ones are skipped. A null or empty
    /// graph gives 0.
    /// </summary>
    private static int CountGpuProFxUniqueKernels(GpuProFxGraphDefinition graph)
    {
        if (graph?.Stages is null || graph.Stages.Length == 0)
        {
            return 0;
        }

        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stage in graph.Stages)
        {
            if (!string.IsNullOrWhiteSpace(stage.KernelSuffix))
            {
                unique.Add(stage.KernelSuffix);
            }
        }

        return unique.Count;
    }

    /// <summary>
    /// Stages are listed in order as Role:EffectId joined by " &gt; ". Example:
    /// "Primary:VS|SD.Local.RevealPulse &gt; AnchorGlow:VS|SD.Local.AttentionSweep".
    /// </summary>
    private static string DescribeGpuProFxGraphPasses(IReadOnlyList<GpuProFxGraphStage> stages)
    {
        if (stages is null || stages.Count == 0)
        {
            return string.Empty;
        }

        var parts = new List<string>(stages.Count);
        foreach (var stage in stages)
        {
            parts.Add($"{stage.Role}:{stage.EffectId}");
        }

        return string.Join(" > ", parts);
    }

    /// <summary>
    /// Beat ids never fall through to the local and ambient entries below: a null from the beat
    /// resolver is returned as it is. The other entries are tested in order and the first match
    /// wins. Each pairs a stage carrying the incoming id with a second stage that uses another
    /// effect's id and kernel.
    /// </summary>
    private static GpuProFxGraphDefinition ResolveGpuProFxGraphByEffectId(string effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return null;
        }

        if (IsBeatId(effectId))
        {
            return ResolveBeatGpuProFxGraph(effectId);
        }

        if (Matches(effectId, "VS|SD.Local.OminousPulse"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Ominous Pulse Graph",
                0.0,
                Stage(effectId, "VS.SD.OminousPulse.ps", GpuProFxGraphRole.Primary, 1.06, 1.0, 1.0, 0.6, 0.0, 0.08, 0.0, 0.0),
                Stage("VS|SD.Local.RevealPulse", "VS.SD.RevealPulse.ps", GpuProFxGraphRole.FinalGrade, 0.28, 0.34, 1.34, 0.4, 0.08, 0.14, 0.0, 71.0));
        }

        // The first stage here has the ImpactPulse role, so this graph counts as motion-sensitive
        // for temporal history.
        if (Matches(effectId, "VS|SD.Local.DustBurst"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Dust Burst Graph",
                0.0,
                Stage(effectId, "VS.SD.DustBurst.ps", GpuProFxGraphRole.ImpactPulse, 1.10, 1.02, 1.0, 0.7, 0.0, 0.0, 0.08, 0.0),
                Stage("VS|SD.Local.AttentionSweep", "VS.SD.AttentionSweep.ps", GpuProFxGraphRole.AnchorGlow, 0.30, 0.32, 1.22, 0.75, 0.06, 0.04, 0.0, 73.0));
        }

        if (Matches(effectId, "VS|SD.Local.RevealPulse"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Reveal Pulse Graph",
                0.0,
                Stage(effectId, "VS.SD.RevealPulse.ps", GpuProFxGraphRole.Primary, 1.04, 1.0, 1.0, 0.5, 0.05, 0.0, 0.0, 0.0),
                Stage("VS|SD.Local.AttentionSweep", "VS.SD.AttentionSweep.ps", GpuProFxGraphRole.AnchorGlow, 0.24, 0.28, 1.18, 0.85, 0.07, 0.0, 0.0, 79.0));
        }

        if (Matches(effectId, "VS|SD.Local.AttentionSweep"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Attention Sweep Graph",
                0.0,
                Stage(effectId, "VS.SD.AttentionSweep.ps", GpuProFxGraphRole.Primary, 1.04, 1.0, 1.0, 1.0, 0.04, 0.0, 0.0, 0.0),
                Stage("VS|SD.Local.RevealPulse", "VS.SD.RevealPulse.ps", GpuProFxGraphRole.FinalGrade, 0.22, 0.26, 1.24, 0.42, 0.0, 0.09, 0.0, 83.0));
        }

        if (Matches(effectId, "VS|SD.Ambient.HeatHaze"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Heat Haze Graph",
                0.0,
                Stage(effectId, "VS.SD.HeatHaze.ps", GpuProFxGraphRole.Primary, 1.04, 1.0, 1.0, 0.92, 0.0, 0.0, 0.05, 0.0),
                Stage("VS|SD.Local.RevealPulse", "VS.SD.RevealPulse.ps", GpuProFxGraphRole.FinalGrade, 0.16, 0.18, 1.35, 0.30, 0.0, 0.08, 0.0, 89.0));
        }

        if (Matches(effectId, "VS|SD.Ambient.FrostLens"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Frost Lens Graph",
                0.0,
                Stage(effectId, "VS.SD.FrostLens.ps", GpuProFxGraphRole.Primary, 1.05, 1.02, 1.0, 0.78, 0.0, 0.04, 0.0, 0.0),
                Stage("VS|SD.Local.RevealPulse", "VS.SD.RevealPulse.ps", GpuProFxGraphRole.FinalGrade, 0.18, 0.20, 1.28, 0.32, 0.04, 0.12, 0.0, 97.0));
        }

        // Two ids share this graph. Its second stage has the DirectionalDistortion role, so it is
        // eligible for temporal history without the force flag.
        if (Matches(effectId, "VS|SD.Ambient.Wind", "VS|SD.Ambient.DirectionalWind"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Directional Wind Graph",
                0.0,
                Stage(effectId, "VS.SD.DirectionalWind.ps", GpuProFxGraphRole.Primary, 1.04, 1.0, 1.0, 1.14, 0.0, 0.0, 0.08, 0.0),
                Stage("VS|SD.Local.AttentionSweep", "VS.SD.AttentionSweep.ps", GpuProFxGraphRole.DirectionalDistortion, 0.18, 0.20, 1.32, 1.20, 0.0, 0.0, 0.06, 101.0));
        }

        // Its roles are Primary and AnchorGlow, like most graphs here, so temporal history is
        // added only when forced.
        if (Matches(effectId, "VS|SD.Ambient.Dust"))
        {
            return OptionalAnchorGraph(
                effectId,
                "Ambient Dust Graph",
                0.0,
                Stage(effectId, "VS.SD.AmbientDust.ps", GpuProFxGraphRole.Primary, 1.04, 1.0, 1.0, 0.88, 0.0, 0.0, 0.04, 0.0),
                Stage("VS|SD.Local.AttentionSweep", "VS.SD.AttentionSweep.ps", GpuProFxGraphRole.AnchorGlow, 0.16, 0.18, 1.28, 0.70, 0.03, 0.0, 0.0, 103.0));
        }

        // An id that matches no entry gets no graph.
        return null;
    }

    /// <summary>
    /// First-class beat graphs take priority. After them the keyword checks run in a fixed order,
    /// so an id that fits several families gets the earliest one.
    /// </summary>
    private static GpuProFxGraphDefinition ResolveBeatGpuProFxGraph(string effectId)
    {
        var firstClassBeat = ResolveFirstClassBeatGpuProFxGraph(effectId);
        if (firstClassBeat is not null)
        {
            return firstClassBeat;
        }

        if (Has(effectId, "Punch", "DropSlam", "LensPush", "ScenePop") || Matches(effectId, "VS|SD.Beat.Punch"))
        {
            return Graph(effectId, "Beat Impact Graph", 0.035,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatImpactFlashPro.ps"), GpuProFxGraphRole.ImpactPulse, 1.10, 1.04, 1.0, 0.82, 0.08, 0.0, 0.08, 0.0),
                Stage("VS|SD.Beat.ImpactFlash", "VS.SD.BeatImpactFlashPro.ps", GpuProFxGraphRole.FinalGrade, 0.24, 0.28, 1.34, 0.42, 0.20, 0.08, 0.0, 111.0));
        }

        // The ColorPulse, Vignette and Flash families build a single stage. None of those stages
        // has a motion-sensitive role, so they get temporal history only when forced.
        if (Has(effectId, "ColorPulse"))
        {
            return Graph(effectId, "Beat Color Pulse Graph", 0.030,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatImpactFlashPro.ps"), GpuProFxGraphRole.FinalGrade, 1.12, 1.0, 1.18, 0.66, 0.32, 0.12, 0.0, 114.0));
        }

        if (Has(effectId, "VignetteSlam", "ShadowPop"))
        {
            return Graph(effectId, "Beat Vignette Pulse Graph", 0.030,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatVignetteSlamPro.ps"), GpuProFxGraphRole.FinalGrade, 1.18, 1.12, 1.10, 0.66, 0.08, 0.28, 0.0, 115.0));
        }

        if (Has(effectId, "Flash", "NeonTrace") || Matches(effectId, "VS|SD.Beat.Flash"))
        {
            return Graph(effectId, "Beat Flash Graph", 0.030,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatNeonTracePro.ps"), GpuProFxGraphRole.AnchorGlow, 1.10, 1.02, 1.06, 0.82, 0.24, 0.0, 0.0, 0.0));
        }

        // The Camera and Motion Blur graphs start with a DirectionalDistortion stage, so they
        // qualify for temporal history on motion signals alone.
        if (Has(effectId, "Shake", "CameraSnap", "ChromaticSplit", "GlitchTear") || Matches(effectId, "VS|SD.Beat.Shake"))
        {
            return Graph(effectId, "Beat Camera Graph", 0.035,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatChromaticSplitPro.ps"), GpuProFxGraphRole.DirectionalDistortion, 1.16, 1.12, 1.04, 1.28, 0.0, 0.0, 0.14, 0.0),
                Stage("VS|SD.Beat.ImpactFlash", "VS.SD.BeatImpactFlashPro.ps", GpuProFxGraphRole.ImpactPulse, 0.24, 0.26, 1.08, 0.52, 0.24, 0.0, 0.0, 127.0));
        }

        if (Has(effectId, "Blur", "BassWarp", "EchoTrail", "DirectionalSmear") || Matches(effectId, "VS|SD.Beat.Blur"))
        {
            return Graph(effectId, "Beat Motion Blur Graph", 0.035,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatBassWarpPro.ps"), GpuProFxGraphRole.DirectionalDistortion, 1.20, 1.16, 1.12, 1.42, 0.0, 0.0, 0.20, 0.0),
                Stage("VS|SD.Beat.NeonTrace", "VS.SD.BeatNeonTracePro.ps", GpuProFxGraphRole.MotionTrail, 0.24, 0.26, 1.16, 0.90, 0.16, 0.04, 0.0, 131.0));
        }

        if (Has(effectId, "Pull", "Pullback", "BeatZoom") || Matches(effectId, "VS|SD.Beat.Pull"))
        {
            return Graph(effectId, "Beat Pull Graph", 0.035,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatLensPushPro.ps"), GpuProFxGraphRole.DirectionalDistortion, 1.16, 1.10, 1.08, 1.12, 0.0, 0.0, 0.12, 0.0),
                Stage("VS|SD.Beat.ImpactFlash", "VS.SD.BeatImpactFlashPro.ps", GpuProFxGraphRole.FinalGrade, 0.20, 0.24, 1.44, 0.42, 0.14, 0.08, 0.0, 137.0));
        }

        if (Has(effectId, "Hold", "FreezeHit", "FrameChop") || Matches(effectId, "VS|SD.Beat.Hold"))
        {
            return Graph(effectId, "Beat Hold Graph", 0.030,
                Stage(effectId, ResolveBeatKernel(effectId, "VS.SD.BeatImpactFlashPro.ps"), GpuProFxGraphRole.Primary, 1.05, 1.0, 1.0, 0.44, 0.0, 0.08, 0.0, 0.0),
                Stage("VS|SD.Beat.ShadowPop", "VS.SD.BeatShadowPopPro.ps", GpuProFxGraphRole.FinalGrade, 0.22, 0.24, 1.50, 0.32, 0.08, 0.18, 0.0, 139.0));
        }

        // A beat id outside every family gets no graph, and ResolveGpuProFxGraphByEffectId passes
        // this null on unchanged.
        return null;
    }
}
