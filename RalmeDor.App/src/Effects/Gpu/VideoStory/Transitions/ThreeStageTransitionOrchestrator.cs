/*
 * Splits a transition into three stages, pressure, gate and commit, and maps an overall progress
 * value onto per-stage ramps, blend weights and a target reveal cap. FromEffectParams reads the
 * effect dictionary once into an immutable contract, and Resolve maps any progress value against
 * that contract into a ThreeStageTransitionState. Separately, the helper probes the source and
 * target RGBA frames into a TransitionVisualEvidence. BuildBaseParamSet and ApplyToThreeStage then
 * use that evidence to adjust shader values and reveal settings that the caller supplies. None of
 * these types keep state between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Infrastructure;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

/// <summary>
/// Immutable settings for one transition. After FromEffectParams the three shares sum to one and
/// each intensity is at least 0.01.
/// </summary>
public sealed class ThreeStageTransitionContract
{
    public float PressureShare { get; init; }
    public float GateShare { get; init; }
    public float CommitShare { get; init; }
    public float PressureIntensity { get; init; }
    public float GateIntensity { get; init; }
    public float CommitIntensity { get; init; }
    public float GateDelay { get; init; }
    public float CommitBias { get; init; }
    public float TargetPreview { get; init; }
    public float PressurePulse { get; init; }
    public bool HardCommitLock { get; init; }
    public TransitionHandoffPurposeKind HandoffPurpose { get; init; }

    /// <summary>
    /// Each field is read through a list of alternative keys, and the first key present wins. So
    /// the stage-prefixed key takes precedence over every name listed after it.
    /// </summary>
    public static ThreeStageTransitionContract FromEffectParams(IReadOnlyDictionary<string, double> p)
    {
        // Returns the value of the first non-blank key found in p, or fallback when none is found.
        // A null dictionary, a null key list or an empty key list also returns fallback. Values
        // come back as stored, without range checks, so callers clamp them.
        static double GetAny(IReadOnlyDictionary<string, double> p, double fallback, params string[] keys)
        {
            if (p is null || keys is null || keys.Length == 0)
            {
                return fallback;
            }

            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                if (!string.IsNullOrWhiteSpace(key) && p.TryGetValue(key, out var value))
                {
                    return value;
                }
            }

            return fallback;
        }

        static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        var pressureShare = Clamp01((float)GetAny(p, 0.28, "stagePressureShare", "sceneArcTransitionPressureShare"));
        var gateShare = Clamp01((float)GetAny(p, 0.46, "stageGateShare", "sceneArcTransitionGateShare"));
        var commitShare = Clamp01((float)GetAny(p, 0.26, "stageCommitShare", "sceneArcTransitionCommitShare"));
        // Shares are clamped to [0,1] and then divided by their sum. The defaults 0.28, 0.46 and
        // 0.26 already sum to 1 and pass through unchanged, while 0.5, 0.5, 0.5 becomes a third
        // each. If all three are 0, the sum is lifted to 0.001, so the division yields zeros
        // rather than NaN.
        var totalShare = Math.Max(0.001f, pressureShare + gateShare + commitShare);

        // Intensities are only floored at 0.01 and have no upper bound, while delay, bias, preview
        // and pulse are clamped to [0,1]. HardCommitLock is true for any resolved value of at
        // least 0.5, and its 1.0 fallback makes it true by default. HandoffPurpose is rounded with
        // Math.Round's default to-even rule before the cast, so 1.5 and 2.5 both become 2.
        return new ThreeStageTransitionContract
        {
            PressureShare = pressureShare / totalShare,
            GateShare = gateShare / totalShare,
            CommitShare = commitShare / totalShare,
            PressureIntensity = Math.Max(0.01f, (float)GetAny(p, 1.10, "stagePressureIntensity", "sceneArcTransitionPressureIntensity", "fcPressureIntensity")),
            GateIntensity = Math.Max(0.01f, (float)GetAny(p, 1.04, "stageGateIntensity", "fcGateIntensity", "ParamD", "sceneArcTransitionGateIntensity")),
            CommitIntensity = Math.Max(0.01f, (float)GetAny(p, 1.12, "stageCommitIntensity", "fcCommitIntensity", "sceneArcTransitionCommitIntensity")),
            GateDelay = Clamp01((float)GetAny(p, 0.08, "stageGateDelay", "fcGateDelay", "ParamC", "sceneArcTransitionGateDelay")),
            CommitBias = Clamp01((float)GetAny(p, 0.84, "stageCommitBias", "fcCommitBias", "sceneArcTransitionCommitBias")),
            TargetPreview = Clamp01((float)GetAny(
                p,
                0.20,
                "stageTargetPreview",
                "fcTargetPreview",
                "ParamB",
                "sceneArcTransitionPreviewCap",
                "nlrsTargetPresenceCap",
                "targetPresence")),
            PressurePulse = Clamp01((float)GetAny(p, 0.26, "stagePressurePulse", "fcSourceExitPressure", "ParamH", "pulseAmount")),
            HardCommitLock = GetAny(p, 1.0, "stageCommitLock", "fcCommitLock", "transitionHardCommitLock", "sceneArcTransitionHardCommitLock") >= 0.5,
            HandoffPurpose = (TransitionHandoffPurposeKind)(int)Math.Round(GetAny(p, 0.0, "stageHandoffPurpose", "sceneArcTransitionHandoffPurpose"))
        };
    }
}

/// <summary>
/// Output of Resolve. Each Progress value is a 0..1 ramp across its stage's span of overall
/// progress, the Weight values are stage blend amounts derived from those ramps, and
/// BlendedRevealProgress carries the target presence cap. The three weights are computed
/// independently and need not sum to one.
/// </summary>
public readonly struct ThreeStageTransitionState
{
    public ThreeStageTransitionState(
        float pressureProgress,
        float gateProgress,
        float commitProgress,
        float pressureWeight,
        float gateWeight,
        float commitWeight,
        float blendedRevealProgress)
    {
        PressureProgress = pressureProgress;
        GateProgress = gateProgress;
        CommitProgress = commitProgress;
        PressureWeight = pressureWeight;
        GateWeight = gateWeight;
        CommitWeight = commitWeight;
        BlendedRevealProgress = blendedRevealProgress;
    }

    public float PressureProgress { get; }
    public float GateProgress { get; }
    public float CommitProgress { get; }
    public float PressureWeight { get; }
    public float GateWeight { get; }
    public float CommitWeight { get; }
    public float BlendedRevealProgress { get; }
}

public static class ThreeStageTransitionOrchestrator
{
    /// <summary>
    /// Returns the linear 0..1 position of value between start and end, clamped at both ends. When
    /// the span is 0.0001 or narrower, it becomes a hard step that returns 1 once value reaches
    /// end, so a zero-width span never divides by zero.
    /// </summary>
    static float Remap(float value, float start, float end)
    {
        if (end <= start + 0.0001f)
        {
            return value >= end ? 1f : 0f;
        }

        return Clamp01((value - start) / (end - start));
    }

    /// <summary>
    /// Remaps x into [edge0, edge1] and applies the cubic 3x² − 2x³. This gives 0 below edge0, 1
    /// above edge1 and zero slope at both ends; halfway between the edges it returns 0.5.
    /// </summary>
    static float SmoothStep(float edge0, float edge1, float x)
    {
        x = Remap(x, edge0, edge1);
        return x * x * (3f - 2f * x);
    }

    static float Saturate(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

    /// <summary>
    /// Progress is clamped to [0,1] and split at boundaries taken from the cumulative shares. The
    /// pressure ramp covers [0, PressureShare]. The gate ramp starts after a delay inside the gate
    /// share and ends at PressureShare + GateShare. The commit ramp starts at or before that
    /// boundary and ends at 1, so gate and commit overlap. With the default contract the boundaries
    /// are 0.28, about 0.304 and 0.74, and the commit ramp starts at about 0.698.
    /// </summary>
    public static ThreeStageTransitionState Resolve(ThreeStageTransitionContract contract, float progress)
    {
        progress = Clamp01(progress);

        var pressureBoundary = contract.PressureShare;
        // The gate start is delayed by at most 65% of the gate share. For contracts from
        // FromEffectParams it therefore never passes commitBoundary. Defaults give 0.28 + 0.08 ×
        // 0.46 × 0.65 ≈ 0.304.
        var gateBoundary = pressureBoundary + contract.GateDelay * contract.GateShare * 0.65f;
        var commitBoundary = contract.PressureShare + contract.GateShare;
        // Taking the larger candidate means the commit ramp never starts more than 55% of the
        // commit share before commitBoundary. CommitBias moves the start between that limit and
        // commitBoundary: a bias of 1 starts exactly at the boundary, and any bias up to 0.45 sits
        // at the 55% limit. The default bias 0.84 with a 0.26 share gives 0.74 − 0.16 × 0.26 ≈
        // 0.698.
        var commitCrescendoStart = MathF.Max(
            commitBoundary - ((1f - contract.CommitBias) * contract.CommitShare),
            commitBoundary - contract.CommitShare * 0.55f);

        // The 0.001 floor keeps the span linear. A zero pressure share therefore still gives 0 at
        // progress 0 and 1 from progress 0.001 on, instead of Remap's step returning 1 everywhere.
        var pressureProgress = Remap(progress, 0f, MathF.Max(0.001f, pressureBoundary));
        // The min and max keep the gate span at least 0.001 wide, even when gateBoundary meets
        // commitBoundary. Default trace: progress 0.5 gives (0.5 − 0.304) / (0.74 − 0.304) ≈ 0.45.
        var gateProgress = Remap(progress, MathF.Min(gateBoundary, commitBoundary - 0.001f), MathF.Max(gateBoundary + 0.001f, commitBoundary));
        // Capping the start at 0.999 leaves a span of at least 0.001 up to 1. With defaults,
        // commitProgress stays 0 until progress reaches about 0.698.
        var commitProgress = Remap(progress, MathF.Min(commitCrescendoStart, 0.999f), 1f);

        // Pressure fades out and gate fades in as the gate ramp advances, and gate fades out again
        // as the commit ramp advances. Pressure never reacts to commitProgress. At progress 0.5
        // with defaults, gateProgress ≈ 0.45 gives pressureWeight ≈ 0.06, gateWeight 1 and
        // commitWeight 0.
        var pressureWeight = 1f - SmoothStep(0.06f, 0.52f, gateProgress);
        var gateWeight = SmoothStep(0.02f, 0.16f, gateProgress) * (1f - SmoothStep(0.22f, 0.72f, commitProgress));
        // With HardCommitLock the commit weight starts slightly earlier and reaches 1 at
        // commitProgress 0.84 instead of 0.90.
        var commitWeight = contract.HardCommitLock
            ? SmoothStep(0.01f, 0.84f, commitProgress)
            : SmoothStep(0.03f, 0.90f, commitProgress);

        // Combines two preview ramps. The quick ramp reaches 34% of TargetPreview by gateProgress
        // 0.30, and the slower ramp reaches the full TargetPreview by 0.54. For the default
        // preview of 0.2 at gateProgress 0.45, this is max(0.171, 0.068) ≈ 0.171.
        var targetPreviewGate = MathF.Max(
            contract.TargetPreview * SmoothStep(0.16f, 0.54f, gateProgress),
            (contract.TargetPreview * 0.34f) * SmoothStep(0.04f, 0.30f, gateProgress));
        // Grows linearly with gateProgress, with a slope from 0.42 to 0.66 as TargetPreview goes
        // from 0 to 1. The default preview gives 0.468.
        var transformGate = gateProgress * (0.42f + (contract.TargetPreview * 0.24f));
        // With HardCommitLock the support starts at commitProgress 0 and reaches 1. Without it,
        // the support tops out at 0.96.
        var commitSecondarySupport = contract.HardCommitLock
            ? SmoothStep(0.00f, 0.84f, commitProgress)
            : SmoothStep(0.02f, 0.92f, commitProgress) * 0.96f;

        // The cap is the largest of three terms: the preview ramp, 54% of gateProgress, and
        // transform plus commit support. Only the last term can carry the cap to 1 during commit.
        // Default trace at progress 0.5: max(0.171, 0.243, 0.210) ≈ 0.243.
        var allowTargetPresenceCap = Clamp01(MathF.Max(
            targetPreviewGate,
            MathF.Max(
                gateProgress * 0.54f,
                Saturate(transformGate + commitSecondarySupport))));

        // Near the end the result is forced to weights 0, 0, 1 and a cap of 1, whatever the
        // smoothing edges and contract values produced. With defaults the progress test fires
        // first, because commitProgress only reaches 0.995 at progress ≈ 0.9985.
        if (progress >= 0.985f || commitProgress >= 0.995f)
        {
            pressureWeight = 0f;
            gateWeight = 0f;
            commitWeight = 1f;
            allowTargetPresenceCap = 1f;
        }

        return new ThreeStageTransitionState(
            pressureProgress,
            gateProgress,
            commitProgress,
            pressureWeight,
            gateWeight,
            commitWeight,
            allowTargetPresenceCap);
    }
}

/// <summary>
/// Immutable measurements of the source and target frames, produced by Analyze. There,
/// CorridorFlow, TransitionSupport and Confidence are clamped to [0,1].
/// </summary>
internal readonly struct TransitionVisualEvidence
{
    public TransitionVisualEvidence(
        float confidence,
        float sourceEdge,
        float targetEdge,
        float sourceDark,
        float targetDark,
        float sourceBright,
        float targetBright,
        float sourceHighlightRisk,
        float targetHighlightRisk,
        float corridorFlow,
        float transitionSupport,
        float directionX,
        float directionY)
    {
        Confidence = confidence;
        SourceEdge = sourceEdge;
        TargetEdge = targetEdge;
        SourceDark = sourceDark;
        TargetDark = targetDark;
        SourceBright = sourceBright;
        TargetBright = targetBright;
        SourceHighlightRisk = sourceHighlightRisk;
        TargetHighlightRisk = targetHighlightRisk;
        CorridorFlow = corridorFlow;
        TransitionSupport = transitionSupport;
        DirectionX = directionX;
        DirectionY = directionY;
    }

    public float Confidence { get; }
    public float SourceEdge { get; }
    public float TargetEdge { get; }
    public float SourceDark { get; }
    public float TargetDark { get; }
    public float SourceBright { get; }
    public float TargetBright { get; }
    public float SourceHighlightRisk { get; }
    public float TargetHighlightRisk { get; }
    public float CorridorFlow { get; }
    public float TransitionSupport { get; }
    public float DirectionX { get; }
    public float DirectionY { get; }
}

internal static class TransitionVisualEvidenceHelper
{
    /// <summary>
    /// Probes a masked region of each frame separately and then merges the two results. The source
    /// is probed around the anchor point and the target around the secondary point read from
    /// values. A failed probe makes its fields take fixed fallbacks, so evidence is returned in
    /// every case. With both probes failing, confidence is 0.30, corridor flow ≈ 0.179 and support
    /// ≈ 0.231.
    /// </summary>
    public static TransitionVisualEvidence Analyze(
        byte[]? sourceRgba,
        byte[]? targetRgba,
        int width,
        int height,
        IReadOnlyDictionary<string, double> values,
        string tag)
    {
        static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        var sourceMaskValues = BuildProbeValues(values, targetLayer: false);
        var targetMaskValues = BuildProbeValues(values, targetLayer: true);
        var sourceProbe = SceneDirectorRgbaIntelligenceProbe.AnalyzeMaskedRgba(
            sourceRgba,
            width,
            height,
            sourceMaskValues,
            4096,
            false);
        var targetProbe = SceneDirectorRgbaIntelligenceProbe.AnalyzeMaskedRgba(
            targetRgba,
            width,
            height,
            targetMaskValues,
            4096,
            false);

        // Each measurement takes a fixed value when its probe did not succeed. Highlight risk
        // falls back to 0, so a failed probe never lowers the presence cap or split strength
        // through risk.
        var sourceEdge = sourceProbe.Success ? sourceProbe.Snapshot.EdgeEnergy : 0.28f;
        var targetEdge = targetProbe.Success ? targetProbe.Snapshot.EdgeEnergy : 0.28f;
        var sourceDark = sourceProbe.Success ? sourceProbe.DarkPocketScore : 0.22f;
        var targetDark = targetProbe.Success ? targetProbe.DarkPocketScore : 0.22f;
        var sourceFlow = sourceProbe.Success ? sourceProbe.FlowScore : 0.16f;
        var targetFlow = targetProbe.Success ? targetProbe.FlowScore : 0.16f;
        var sourceBright = sourceProbe.Success ? sourceProbe.Snapshot.BrightLineScore : 0.18f;
        var targetBright = targetProbe.Success ? targetProbe.Snapshot.BrightLineScore : 0.18f;
        var sourceHighlightRisk = sourceProbe.Success ? sourceProbe.HighlightRisk : 0f;
        var targetHighlightRisk = targetProbe.Success ? targetProbe.HighlightRisk : 0f;
        // Averages the two confidences, each 0.30 on failure. A source at 0.80 with a failed
        // target gives (0.80 + 0.30) / 2 = 0.55.
        var confidence = Clamp01(((sourceProbe.Success ? sourceProbe.Snapshot.Confidence : 0.30f) +
                                  (targetProbe.Success ? targetProbe.Snapshot.Confidence : 0.30f)) * 0.5f);
        // The flow weights 0.42, 0.42 and 0.16 add to 1, as do the six support weights below.
        // Inputs within [0,1] therefore stay in range, and the clamps only act on values outside
        // it.
        var corridorFlow = Clamp01((sourceFlow * 0.42f) + (targetFlow * 0.42f) + (MathF.Max(sourceEdge, targetEdge) * 0.16f));
        var transitionSupport = Clamp01(
            (sourceEdge * 0.22f) +
            (targetEdge * 0.26f) +
            (sourceBright * 0.12f) +
            (targetBright * 0.12f) +
            (corridorFlow * 0.20f) +
            (MathF.Max(sourceDark, targetDark) * 0.08f));
        // Direction comes from the source probe. If the target probe succeeded and the source's
        // |x| + |y| is below 0.08, the target's direction replaces it; a failed source probe
        // leaves zero, so this includes that case.
        var directionX = sourceProbe.Success ? sourceProbe.DominantDirectionX : 0f;
        var directionY = sourceProbe.Success ? sourceProbe.DominantDirectionY : 0f;
        if (MathF.Abs(directionX) + MathF.Abs(directionY) < 0.08f && targetProbe.Success)
        {
            directionX = targetProbe.DominantDirectionX;
            directionY = targetProbe.DominantDirectionY;
        }

        var evidence = new TransitionVisualEvidence(
            confidence,
            sourceEdge,
            targetEdge,
            sourceDark,
            targetDark,
            sourceBright,
            targetBright,
            sourceHighlightRisk,
            targetHighlightRisk,
            corridorFlow,
            transitionSupport,
            directionX,
            directionY);

        // LogThrottle decides per tag key and 45-second window whether to write a line. When it
        // allows one and reports dropped lines, a debug summary comes first. The evidence is
        // returned either way. A null tag interpolates as an empty string in the key and is logged
        // as Transition.
        var throttleKey = $"VS:TransitionVisualEvidence:{tag}";
        if (LogThrottle.ShouldLog(throttleKey, TimeSpan.FromSeconds(45), out var suppressed))
        {
            if (suppressed > 0)
            {
                Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", throttleKey, suppressed, 45);
            }
            Log.Information(
                "[VISUAL_EVIDENCE_COVERAGE] Scope=Transition Tag={Tag} Success={Success} SourceSuccess={SourceSuccess} TargetSuccess={TargetSuccess} Confidence={Confidence:F3} SourceEdge={SourceEdge:F3} TargetEdge={TargetEdge:F3} CorridorFlow={Flow:F3} Support={Support:F3} SourceDark={SourceDark:F3} TargetDark={TargetDark:F3} FallbackUsed={FallbackUsed}",
                tag ?? "Transition", sourceProbe.Success || targetProbe.Success, sourceProbe.Success, targetProbe.Success,
                evidence.Confidence, evidence.SourceEdge, evidence.TargetEdge, evidence.CorridorFlow, evidence.TransitionSupport,
                evidence.SourceDark, evidence.TargetDark, !sourceProbe.Success || !targetProbe.Success);
        }

        return evidence;
    }

    /// <summary>
    /// Adjusts caller-supplied base shader values with the evidence and returns them in
    /// StoryShaderParamSet order. Split, warp, ring width and softness grow with support, flow and
    /// edges up to fixed caps. Flash and settle shift with DirectionX and DirectionY. The two
    /// directional biases gain brightness and darkness terms and are clamped to [0,1], so a
    /// negative bias ends at 0 unless the added term lifts it. Centre, radius, chroma, bloom,
    /// shock, hold and grain pass through unchanged. Example: split 0.012 with support 0.231 and no
    /// risk becomes ≈ 0.0125.
    /// </summary>
    public static StoryShaderParamSet BuildBaseParamSet(
        TransitionVisualEvidence evidence,
        float splitStrength,
        float warpStrength,
        float ringWidth,
        float ringSoftness,
        float centerX,
        float centerY,
        float radius,
        float chromaStrength,
        float flashStrength,
        float settleStrength,
        float bloomStrength,
        float shockStrength,
        float directionalBiasX,
        float directionalBiasY,
        float holdStrength,
        float grainStrength)
    {
        static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        var support = evidence.TransitionSupport;
        var flow = evidence.CorridorFlow;
        // Darkness and highlight risk take whichever frame scores higher, so one frame alone can
        // move the result.
        var dark = MathF.Max(evidence.SourceDark, evidence.TargetDark);
        var risk = MathF.Max(evidence.SourceHighlightRisk, evidence.TargetHighlightRisk);

        return new StoryShaderParamSet(
            Clamp(splitStrength * (1f + (support * 0.18f) - (risk * 0.05f)), 0f, 3.4f),
            Clamp(warpStrength + (flow * 0.12f), 0f, 2.8f),
            Clamp(ringWidth + (MathF.Max(evidence.SourceEdge, evidence.TargetEdge) * 0.14f), 0f, 2.6f),
            Clamp(ringSoftness + (support * 0.10f), 0f, 2.4f),
            centerX,
            centerY,
            radius,
            chromaStrength,
            Clamp01(flashStrength + (evidence.DirectionX * 0.06f)),
            Clamp01(settleStrength + (evidence.DirectionY * 0.06f)),
            bloomStrength,
            shockStrength,
            Clamp01(directionalBiasX + (MathF.Max(evidence.SourceBright, evidence.TargetBright) * 0.08f)),
            Clamp01(directionalBiasY + (dark * 0.10f)),
            holdStrength,
            grainStrength);
    }

    /// <summary>
    /// Adjusts reveal settings in place, reading darkness, brightness and risk from the target
    /// frame only. Higher support raises the presence cap and shrinks the added reveal delay.
    /// Target darkness raises both the dominance clamp and the reveal gamma, while target
    /// brightness lowers the gamma.
    /// </summary>
    public static void ApplyToThreeStage(
        TransitionVisualEvidence evidence,
        ref float targetPresenceCap,
        ref float dominanceClamp,
        ref float targetRevealDelay,
        ref float targetRevealGamma,
        ref float anchorX,
        ref float anchorY,
        ref float secondaryX,
        ref float secondaryY)
    {
        static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        var support = evidence.TransitionSupport;
        var flow = evidence.CorridorFlow;
        var dark = evidence.TargetDark;
        var bright = evidence.TargetBright;
        var risk = evidence.TargetHighlightRisk;

        targetPresenceCap = Clamp01(targetPresenceCap + (support * 0.08f) + (bright * 0.04f) - (risk * 0.05f));
        dominanceClamp = Clamp01(dominanceClamp + (dark * 0.04f) + (support * 0.03f));
        // The added delay equals 0.16 × (1 − support) for support in [0,1]. Support 0.231 adds
        // about 0.123, and full support adds nothing.
        targetRevealDelay = Clamp01(targetRevealDelay + MathF.Max(0f, 0.16f - (support * 0.16f)));
        // Gamma is held within [0.20, 2.20]. Example: gamma 1.0 with darkness 0.22 and brightness
        // 0.18 becomes 1.0 + 0.031 − 0.009 ≈ 1.022.
        targetRevealGamma = Clamp(targetRevealGamma + (dark * 0.14f) - (bright * 0.05f), 0.20f, 2.20f);

        // The secondary point moves along the evidence direction only when |x| + |y| exceeds 0.08,
        // and the step grows with corridor flow. Flow 0.179 gives a nudge of about 0.071, so
        // DirectionX 0.5 moves secondaryX by about 0.036. Results stay within [0,1].
        if (MathF.Abs(evidence.DirectionX) + MathF.Abs(evidence.DirectionY) > 0.08f)
        {
            var nudge = Clamp(0.05f + (flow * 0.12f), 0.04f, 0.18f);
            secondaryX = Clamp01(secondaryX + (evidence.DirectionX * nudge));
            secondaryY = Clamp01(secondaryY + (evidence.DirectionY * nudge));
        }
    }

    /// <summary>
    /// Builds the mask inputs for one probe. The target layer reads its centre from
    /// secondaryX/secondaryY, then targetX/targetY, with default (0.72, 0.50). The source layer
    /// reads anchorX/anchorY, then centerX/centerY, with default (0.28, 0.50). Both fall back to a
    /// radius of 0.18. The ignore-case comparer governs lookups into the returned dictionary only;
    /// reads from values use that dictionary's own comparer.
    /// </summary>
    private static Dictionary<string, double> BuildProbeValues(IReadOnlyDictionary<string, double> values, bool targetLayer)
    {
        return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["targetKind"] = 1d,
            ["radius"] = GetAny(
                values,
                0.18,
                targetLayer ? ["targetRadius", "secondaryRadius", "radius"] : ["anchorRadius", "radius"]),
            ["centerX"] = GetAny(
                values,
                targetLayer ? 0.72 : 0.28,
                targetLayer ? ["secondaryX", "targetX"] : ["anchorX", "centerX"]),
            ["centerY"] = GetAny(
                values,
                0.50,
                targetLayer ? ["secondaryY", "targetY"] : ["anchorY", "centerY"])
        };
    }

    /// <summary>
    /// Returns the value of the first non-blank key present in values. If values is null or no key
    /// is present, it returns fallback.
    /// </summary>
    private static double GetAny(IReadOnlyDictionary<string, double> values, double fallback, string[] keys)
    {
        if (values is null)
        {
            return fallback;
        }

        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key) && values.TryGetValue(key, out var resolved))
            {
                return resolved;
            }
        }

        return fallback;
    }
}
