/*
 * Holds the fixed executable specs for legacy motion effects, helpers that classify effect ids,
 * and a stability gate for scene-director local layers. The gate derives video-stability values
 * and writes them back into the layer's own parameter dictionary, so anything reading that plan's
 * LayerParams afterwards sees them. LocalEffectDiagnosticSummary collects per-event diagnostic
 * states through repeated Record calls. A single WriteIfNeeded call then logs one combined warning
 * instead of one line per event. The remaining private types describe staged graph effects,
 * executable specs and per-layer runtime plans.
 */
using Serilog;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Graph;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Each coordinator is one static instance shared by every call into the runner, and both
    /// constructor arguments are null.
    /// </summary>
    private static readonly HeroFxProSupportMapTextureCoordinator DirectionalWindProTextureCoordinator = new(null, null);
    private static readonly HeroFxProSupportMapTextureCoordinator FrostLensProTextureCoordinator = new(null, null);
    private static readonly HeroFxProSupportMapTextureCoordinator HeatHazeProTextureCoordinator = new(null, null);
    private static readonly HeroFxProSupportMapTextureCoordinator AmbientDustProTextureCoordinator = new(null, null);

    /// <summary>
    /// The case-insensitive comparer lets a lookup with any letter casing find an entry. Each entry
    /// repeats its key as EffectId. All four entries use Replace blending and contract version 1.
    /// The sixteen floats are passed by position into StoryShaderParamSet.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StackExecutableSpec> LegacyStackSpecs =
        new Dictionary<string, StackExecutableSpec>(StringComparer.OrdinalIgnoreCase)
        {
            ["VS|Motion.CineAnchorFlow"] = new()
            {
                EffectId = "VS|Motion.CineAnchorFlow",
                KernelSuffix = "VS.CineAnchorFlow.ps",
                DefaultIntensity = 1.040f,
                DefaultParams = new StoryShaderParamSet(
                    2.28f,
                    1.10f,
                    0.16f,
                    0.52f,
                    0.18f,
                    0.50f,
                    0.48f,
                    0.22f,
                    0.50f,
                    0.48f,
                    0.16f,
                    0.10f,
                    0.10f,
                    0.10f,
                    0.020f,
                    0.030f),
                BlendMode = StoryShaderBlendMode.Replace,
                ContractVersion = 1
            },
            ["VS|Motion.DeepMotionFlow"] = new()
            {
                EffectId = "VS|Motion.DeepMotionFlow",
                KernelSuffix = "VS.DeepMotionFlow.ps",
                DefaultIntensity = 1.120f,
                DefaultParams = new StoryShaderParamSet(
                    1.00f,
                    1.42f,
                    0.24f,
                    0.56f,
                    0.34f,
                    0.50f,
                    0.48f,
                    0.26f,
                    0.56f,
                    0.52f,
                    0.20f,
                    0.07f,
                    0.07f,
                    0.10f,
                    0.036f,
                    0.044f),
                BlendMode = StoryShaderBlendMode.Replace,
                ContractVersion = 1
            },
            ["VS|Motion.CineHookPulse"] = new()
            {
                EffectId = "VS|Motion.CineHookPulse",
                KernelSuffix = "VS.CineHookPulse.ps",
                DefaultIntensity = 1.080f,
                DefaultParams = new StoryShaderParamSet(
                    1.12f,
                    0.024f,
                    0.34f,
                    0.48f,
                    0.12f,
                    0.50f,
                    0.48f,
                    0.17f,
                    0.50f,
                    0.48f,
                    0.13f,
                    0.08f,
                    0.14f,
                    0.10f,
                    0.010f,
                    0.020f),
                BlendMode = StoryShaderBlendMode.Replace,
                ContractVersion = 1
            },
            ["VS|Motion.CinePayoffLock"] = new()
            {
                EffectId = "VS|Motion.CinePayoffLock",
                KernelSuffix = "VS.CinePayoffLock.ps",
                DefaultIntensity = 1.120f,
                DefaultParams = new StoryShaderParamSet(
                    1.28f,
                    0.82f,
                    0.08f,
                    0.36f,
                    0.08f,
                    0.50f,
                    0.44f,
                    0.14f,
                    0.50f,
                    0.44f,
                    0.10f,
                    0.04f,
                    0.18f,
                    0.06f,
                    0.004f,
                    0.005f),
                BlendMode = StoryShaderBlendMode.Replace,
                ContractVersion = 1
            }
        };

    /// <summary>
    /// Returns false for null or whitespace. Otherwise it is true for any id with the "VS|Motion."
    /// prefix, or exactly "VS|BaseMotion", in any casing. Every key in LegacyStackSpecs passes this
    /// test. Ids such as "VS|Motion.Other" also pass even though they have no table entry.
    /// </summary>
    internal static bool IsLegacyMotionEffect(string? id)
        => !string.IsNullOrWhiteSpace(id)
           && (id.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase)
               || string.Equals(id, "VS|BaseMotion", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Derives confidence and continuity scores from probe and support values, each clamped to
    /// 0..1, and stores them as sdVideo* keys on the layer's parameters. It also flags a
    /// user-target hash mismatch or low continuity through diagnostic keys and log lines. The t
    /// argument appears only in the mismatch warning and the stability debug log.
    /// </summary>
    private static void ApplySceneDirectorVideoStabilityGate(
        StackLayerRuntimePlan? plan,
        double t,
        double fps,
        string? probeSource)
    {
        // Without a plan, its parameter dictionary or its layer there is nothing to read or write,
        // so the method leaves everything unchanged.
        if (plan?.LayerParams is null || plan.Layer is null)
        {
            return;
        }

        if (!IsSceneDirectorLocalEffectId(plan.Layer.EffectId))
        {
            return;
        }

        var p = plan.LayerParams;
        // Only the two static-image source names count as non-live. A null or unrecognised
        // probeSource is treated as a live frame probe, because string.Equals against either name
        // is then false.
        var hasLiveFrameProbe = !string.Equals(probeSource, "StaticSourceImage", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(probeSource, "StaticImageOneUpload", StringComparison.OrdinalIgnoreCase);
        // A layer counts as user-owned if the numeric flag is at least 0.5 or the string metadata
        // equals "true" in any casing. The target-hash flag is read the same way.
        var userOwned = ReadBool(p, "sceneDirectorUserOwned")
                        || string.Equals(ReadStringMeta(plan.Layer.StringMetadata, "SceneDirectorUserOwned"), "true", StringComparison.OrdinalIgnoreCase);
        var targetHashMatched = ReadBool(p, "sceneDirectorTargetHashMatched")
                                || string.Equals(ReadStringMeta(plan.Layer.StringMetadata, "SceneDirectorTargetHashMatched"), "true", StringComparison.OrdinalIgnoreCase);
        // Each input passes an inner Get result as the outer default. The first key wins, then the
        // second key, then the constant.
        var structure = Clamp01Video(Get(p, "sdSupportStructureField", Get(p, "sdProbeEdgeEnergy", 0.35)));
        var fusion = Clamp01Video(Get(p, "sdSupportImageFusion", structure * 0.55 + Get(p, "sdSupportMaterialField", 0.25) * 0.25));
        // Static sources get a higher default temporal stability (0.78) and lower default motion
        // (0.08) than live ones (0.64 and 0.28).
        var temporal = Clamp01Video(Get(p, "sdSupportTemporalField", Get(p, "sdTemporalStability", hasLiveFrameProbe ? 0.64 : 0.78)));
        var motionEnergy = Clamp01Video(Get(p, "sdProbeMotionEnergy", Get(p, "visualProbeMotionEnergy", hasLiveFrameProbe ? 0.28 : 0.08)));
        var cutRisk = Clamp01Video(Get(p, "sdProbeCutRisk", Get(p, "visualProbeCutRisk", 0)));
        // Trace with no keys set and a static source. The layer is not user-owned, so the base is
        // 0.62. Adding 0.78*0.18 and 0.35*0.10 gives anchorConfidence 0.7954. Default fusion is
        // 0.35*0.55 + 0.25*0.25 = 0.255, and continuity becomes 0.3588 + 0.0714 + 0.1591 - 0.008 =
        // 0.5813.
        var anchorConfidence = Clamp01Video((userOwned ? (targetHashMatched ? 0.88 : 0.22) : 0.62) + temporal * 0.18 + structure * 0.10 - cutRisk * 0.20);
        var continuity = Clamp01Video(temporal * 0.46 + fusion * 0.28 + anchorConfidence * 0.20 - motionEnergy * 0.10 - cutRisk * 0.18);

        // These keys are written before either early return below. A target-mismatch layer
        // therefore still carries its stability values. Static sources get a gate value of 0
        // rather than having the key left absent.
        p["sdVideoStabilityGate"] = hasLiveFrameProbe ? 1 : 0;
        p["sdVideoTargetAnchorConfidence"] = anchorConfidence;
        p["sdVideoFrameContinuity"] = continuity;
        p["sdVideoJitterGuard"] = Clamp01Video(0.38 + continuity * 0.42 + structure * 0.12 - cutRisk * 0.18);
        p["sdVideoMotionTame"] = Clamp01Video(0.52 + temporal * 0.30 - motionEnergy * 0.20 - cutRisk * 0.12);

        // Math.Max means live probing can only raise the temporal and layer-separation support
        // values, never lower an existing higher value.
        if (hasLiveFrameProbe)
        {
            p["sdSupportTemporalField"] = Math.Max(temporal, Clamp01Video(0.52 + continuity * 0.34 + anchorConfidence * 0.12));
            p["sdSupportLayerSeparation"] = Math.Max(Get(p, "sdSupportLayerSeparation", 0.42), Clamp01Video(0.42 + continuity * 0.22));
        }

        // A user-owned layer whose target hash does not match gets the mismatch flag and a
        // warning. It then returns, so the stability-risk check below is skipped for it.
        if (userOwned && !targetHashMatched)
        {
            p["sdDiagnosticGateTargetMismatch"] = 1;
            Log.Warning(
                "[SD_DIAGNOSTIC_GATE_FAIL] Reason=UserTargetHashMismatch Effect={Effect} EventId={EventId} TargetId={TargetId} Time={Time:F3} ProbeSource={ProbeSource}",
                plan.Layer.EffectId ?? "<none>",
                ReadStringMeta(plan.Layer.StringMetadata, "SceneDirectorEventId", "<none>"),
                ReadStringMeta(plan.Layer.StringMetadata, "SceneDirectorTargetId", "<none>"),
                t,
                probeSource ?? "<none>");
            return;
        }

        // With all defaults and a live probe, anchorConfidence is 0.7702 and continuity is 0.2944
        // + 0.0714 + 0.1540 - 0.028 = 0.4918. That stays above 0.45, so this flag needs real risk
        // inputs, such as cut risk or low temporal stability. It is logged only at Debug level.
        if (hasLiveFrameProbe && continuity < 0.45)
        {
            p["sdDiagnosticGateVideoStabilityRisk"] = 1;
            Log.Debug(
                "[SD_VIDEO_STABILITY_GATE_WARN] Effect={Effect} Time={Time:F3} Continuity={Continuity:F3} Temporal={Temporal:F3} Structure={Structure:F3} Fusion={Fusion:F3} ProbeSource={ProbeSource}",
                plan.Layer.EffectId ?? "<none>",
                t,
                continuity,
                temporal,
                structure,
                fusion,
                probeSource ?? "<none>");
        }
    }

    /// <summary>
    /// Matches only the "VS|SD.Local." prefix with a pipe separator, in any casing. Null or
    /// whitespace ids return false.
    /// </summary>
    private static bool IsSceneDirectorLocalEffectId(string? effectId)
        => !string.IsNullOrWhiteSpace(effectId)
           && effectId.StartsWith("VS|SD.Local.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key reads as 0 and is therefore false. Any stored value of 0.5 or more is true.
    /// </summary>
    private static bool ReadBool(Dictionary<string, double> values, string key)
        => Get(values, key, 0) >= 0.5;

    /// <summary>
    /// Returns the fallback for a null dictionary, a blank key, a missing entry, or an entry that
    /// is empty or whitespace.
    /// </summary>
    private static string ReadStringMeta(Dictionary<string, string>? values, string key, string fallback = "")
    {
        if (values is null || string.IsNullOrWhiteSpace(key))
        {
            return fallback;
        }

        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// NaN and both infinities map to 0. Positive infinity therefore becomes 0, not 1. Finite
    /// values are clamped into 0..1.
    /// </summary>
    private static double Clamp01Video(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        if (value < 0) return 0;
        if (value > 1) return 1;
        return value;
    }

    private sealed record BeatPackSpecDefaults(
        float DefaultIntensity,
        float Strength,
        float Spread,
        float Slam,
        float Duration,
        float Recoil,
        float Flash,
        float Contrast,
        float Vignette,
        float Shake);

    /// <summary>
    /// Collects counts and extremes across many local-effect events so that WriteIfNeeded can emit
    /// one summary line in place of one log entry per event.
    /// </summary>
    private sealed class LocalEffectDiagnosticSummary
    {
        private readonly Dictionary<string, int> _states = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _families = new(StringComparer.OrdinalIgnoreCase);
        private int _total;
        private int _weak;
        private int _maskRisk;
        private int _videoRisk;
        private int _userOwned;
        /// <summary>
        /// The worst affected percentage starts at 0, so negative inputs never show. The minimums
        /// start at double.MaxValue as a "nothing recorded" marker, which SafeMin converts to 0
        /// when logging.
        /// </summary>
        private double _worstAffected;
        private double _minStructure = double.MaxValue;
        private double _minFusion = double.MaxValue;
        private double _minTemporal = double.MaxValue;

        public void Record(
            string? state,
            string? effectId,
            bool weak,
            bool maskRisk,
            bool videoRisk,
            bool userOwned,
            double affectedPct,
            double structure,
            double fusion,
            double temporal)
        {
            // A null or blank state is counted as "Unknown". That name is not among the known
            // states, so it ends up in OtherFail.
            var normalizedState = string.IsNullOrWhiteSpace(state) ? "Unknown" : state.Trim();
            var family = NormalizeFamily(effectId);
            _total++;
            Increment(_states, normalizedState);
            Increment(_families, family);
            if (weak) _weak++;
            if (maskRisk) _maskRisk++;
            if (videoRisk) _videoRisk++;
            if (userOwned) _userOwned++;
            // Non-finite measurements are skipped, so one NaN or infinity cannot spoil the running
            // maximum or minimums. The event itself is still counted.
            if (!double.IsNaN(affectedPct) && !double.IsInfinity(affectedPct))
            {
                _worstAffected = Math.Max(_worstAffected, affectedPct);
            }

            if (!double.IsNaN(structure) && !double.IsInfinity(structure))
            {
                _minStructure = Math.Min(_minStructure, structure);
            }

            if (!double.IsNaN(fusion) && !double.IsInfinity(fusion))
            {
                _minFusion = Math.Min(_minFusion, fusion);
            }

            if (!double.IsNaN(temporal) && !double.IsInfinity(temporal))
            {
                _minTemporal = Math.Min(_minTemporal, temporal);
            }
        }

        /// <summary>
        /// Logs nothing when no logger is given or no event was recorded. Otherwise it always logs
        /// at Warning level, even if every recorded state was harmless.
        /// </summary>
        public void WriteIfNeeded(ILogger? log, string source, SlideRenderInfo? slide, VideoStoryEffectStackPayload? payload, int layerCount)
        {
            if (log is null || _total <= 0)
            {
                return;
            }

            log.Warning(
                "[SD_LOCAL_EFFECT_DIAGNOSTIC_SUMMARY] Source={Source} Slide={SlideId} Owner={Owner} Layers={Layers} Total={Total} FailMaskVisibleRisk={FailMaskVisibleRisk} FailUserProof={FailUserProof} FailMultiPassExecution={FailMultiPassExecution} FailTemporalContinuity={FailTemporalContinuity} FailIntentJobSupport={FailIntentJobSupport} FailRealPixelDeltaTooLow={FailRealPixelDeltaTooLow} FailMissingPreviewPlanProof={FailMissingPreviewPlanProof} FailMissingFinalPlanProof={FailMissingFinalPlanProof} FailUserAuthorityMutation={FailUserAuthorityMutation} FailPreviewFinalPlanMismatch={FailPreviewFinalPlanMismatch} WarnEstimatedPixelDelta={WarnEstimatedPixelDelta} WarnVideoStability={WarnVideoStability} WarnLowStructure={WarnLowStructure} OtherFail={OtherFail} Weak={Weak} MaskRisk={MaskRisk} VideoRisk={VideoRisk} UserOwned={UserOwned} TopFamilies={TopFamilies} States={States} WorstAffectedPct={WorstAffectedPct:F3} MinStructure={MinStructure:F3} MinFusion={MinFusion:F3} MinTemporal={MinTemporal:F3} Reason=CollapsedPerEventDiagnosticGateSpam",
                source ?? "<none>",
                slide?.Id ?? "<none>",
                payload?.OwnerEffectId ?? "<none>",
                layerCount,
                _total,
                GetState("FailMaskVisibleRisk"),
                GetState("FailUserProof"),
                GetState("FailMultiPassExecution"),
                GetState("FailTemporalContinuity"),
                GetState("FailIntentJobSupport"),
                GetState("FailRealPixelDeltaTooLow"),
                GetState("FailMissingPreviewPlanProof"),
                GetState("FailMissingFinalPlanProof"),
                GetState("FailUserAuthorityMutation"),
                GetState("FailPreviewFinalPlanMismatch"),
                GetState("WarnEstimatedPixelDelta"),
                GetState("WarnVideoStability"),
                GetState("WarnLowStructure"),
                CountOtherStates(),
                _weak,
                _maskRisk,
                _videoRisk,
                _userOwned,
                FormatTop(_families, 6),
                FormatTop(_states, 16),
                _worstAffected,
                SafeMin(_minStructure),
                SafeMin(_minFusion),
                SafeMin(_minTemporal));
        }

        /// <summary>
        /// Lookup is case-insensitive like the dictionary. A state never recorded reads as 0.
        /// </summary>
        private int GetState(string state)
            => _states.TryGetValue(state, out var value) ? value : 0;

        /// <summary>
        /// Sums every recorded state outside these thirteen names, including "Unknown". The set
        /// must match the GetState calls in WriteIfNeeded, or a state would be logged in neither
        /// place or in both.
        /// </summary>
        private int CountOtherStates()
        {
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "FailMaskVisibleRisk",
                "FailUserProof",
                "FailMultiPassExecution",
                "FailTemporalContinuity",
                "FailIntentJobSupport",
                "FailRealPixelDeltaTooLow",
                "FailMissingPreviewPlanProof",
                "FailMissingFinalPlanProof",
                "FailUserAuthorityMutation",
                "FailPreviewFinalPlanMismatch",
                "WarnEstimatedPixelDelta",
                "WarnVideoStability",
                "WarnLowStructure",
            };

            return _states.Where(x => !known.Contains(x.Key)).Sum(x => x.Value);
        }

        private static void Increment(Dictionary<string, int> values, string key)
        {
            values[key] = values.TryGetValue(key, out var current) ? current + 1 : 1;
        }

        /// <summary>
        /// Sorts by count descending, breaking ties by key, and joins "Key:Count" pairs with
        /// commas. For example, {B:3, A:3, C:1} with take 2 gives "A:3,B:3". A take of zero or less
        /// still shows one entry.
        /// </summary>
        private static string FormatTop(Dictionary<string, int> values, int take)
        {
            if (values.Count == 0)
            {
                return "<none>";
            }

            return string.Join(",", values
                .OrderByDescending(x => x.Value)
                .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, take))
                .Select(x => $"{x.Key}:{x.Value}"));
        }

        /// <summary>
        /// Strips an optional "VS.SD." prefix, then a leading "Beat", then a trailing "Pro". For
        /// example, "VS.SD.BeatFlashPro" becomes "Flash". The length checks keep "Beat" or "Pro"
        /// alone from being emptied. If stripping leaves nothing, as with "VS.SD.", the trimmed
        /// original id is used.
        /// </summary>
        private static string NormalizeFamily(string? effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
            {
                return "<none>";
            }

            var clean = effectId.Trim();
            if (clean.StartsWith("VS.SD.", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean["VS.SD.".Length..];
            }

            if (clean.StartsWith("Beat", StringComparison.OrdinalIgnoreCase) && clean.Length > 4)
            {
                clean = clean[4..];
            }

            if (clean.EndsWith("Pro", StringComparison.OrdinalIgnoreCase) && clean.Length > 3)
            {
                clean = clean[..^3];
            }

            return string.IsNullOrWhiteSpace(clean) ? effectId.Trim() : clean;
        }

        /// <summary>
        /// Turns the double.MaxValue marker into 0 when no finite value was ever recorded for that
        /// minimum.
        /// </summary>
        private static double SafeMin(double value)
            => value == double.MaxValue ? 0 : value;
    }

    /// <summary>
    /// Unset properties default to an empty id and name, a minimum anchor confidence of 0.04, a
    /// required motion anchor, and an empty stage array rather than null.
    /// </summary>
    private sealed class GpuProFxGraphDefinition
    {
        public string SourceEffectId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public double MinAnchorConfidence { get; init; } = 0.04;
        public bool RequiresMotionAnchor { get; init; } = true;
        public GpuProFxGraphStage[] Stages { get; init; } = Array.Empty<GpuProFxGraphStage>();
    }

    /// <summary>
    /// The scale properties default to 1.0, while the offsets, boosts and seed offset default to 0.
    /// </summary>
    private sealed class GpuProFxGraphStage
    {
        public string EffectId { get; init; } = string.Empty;
        public string KernelSuffix { get; init; } = string.Empty;
        public GpuProFxGraphRole Role { get; init; }
        public double IntensityScale { get; init; } = 1.0;
        public double StrengthScale { get; init; } = 1.0;
        public double RadiusScale { get; init; } = 1.0;
        public double DirectionScale { get; init; } = 1.0;
        public double WeightScale { get; init; } = 1.0;
        public double CenterXOffset { get; init; }
        public double CenterYOffset { get; init; }
        public double FlashBoost { get; init; }
        public double ContrastBoost { get; init; }
        public double MotionBoost { get; init; }
        public double StageSeedOffset { get; init; }
    }

    /// <summary>
    /// An unset EffectId defaults to "VS|PassThrough" and an unset KernelSuffix to an empty string.
    /// </summary>
    private sealed class StackExecutableSpec
    {
        public string EffectId { get; init; } = "VS|PassThrough";
        public string KernelSuffix { get; init; } = string.Empty;
        public int ContractVersion { get; init; } = 1;
        public float DefaultIntensity { get; init; }
        public StoryShaderParamSet DefaultParams { get; init; }
        public StoryShaderBlendMode BlendMode { get; init; }
        public bool PrefersSafetyWindow { get; init; }
    }

    /// <summary>
    /// Layer and Spec use null! and must be given at initialisation; the stability gate still
    /// checks Layer for null. LayerParams is case-insensitive and is changed in place by the gate.
    /// The two probe fields are settable after construction.
    /// </summary>
    private sealed class StackLayerRuntimePlan
    {
        public VideoStoryEffectStackLayerPayload Layer { get; init; } = null!;
        public StackExecutableSpec Spec { get; init; } = null!;
        public double StartSec { get; init; }
        public double EndSec { get; init; }
        public Dictionary<string, double> LayerParams { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public bool RuntimeMaskedProbeReady { get; set; }
        public string RuntimeMaskedProbeReason { get; set; } = string.Empty;
    }
}
