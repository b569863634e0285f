/*
 * Turns an authority hook plan into a VideoStoryEffectPlan that the renderer can run. Compile
 * first rejects a null plan or a missing HookExecutionPlan and runs two validators. It then copies
 * the execution plan's timings, delivery identifiers, fingerprints and filmic fields onto a new
 * effect plan, and maps each ordered segment through HookExecutionSegmentMapper. Last, it rebuilds
 * the routing, explainability and plan summaries. BuildHookExecutionExplainability reads the
 * mapped segments of the compiled plan, so it has to run after mapping. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.RenderEngineV2.VideoStory.MasterOnly;

/// <summary>
/// Winner executable path for authority hooks.
/// </summary>
public static class HookExecutionPlanCompiler
{
    /// <summary>
    /// renderPlan only changes the PlanSource label and the Mode text in PlanSummary. story may be
    /// null, in which case MetamorphosisEnabled is false. Throws InvalidOperationException for a
    /// missing plan or when no segments are produced.
    /// </summary>
    public static VideoStoryEffectPlan Compile(
        VideoStoryCardData story,
        RalmeDor.Core.Obdemex.HookEngine.HookPlan authorityPlan,
        double durationSeconds,
        bool renderPlan)
    {
        if (authorityPlan == null)
            throw new InvalidOperationException("[HOOK_EXECUTION_MISSING] Authority plan is null.");

        if (authorityPlan.HookExecutionPlan == null)
            throw new InvalidOperationException("[HOOK_EXECUTION_MISSING] Authority-locked render requires HookExecutionPlan.");

        // The general validator and the tail validator both run on the execution plan before any
        // field of the result is built.
        new HookExecutionValidator().ValidateOrThrow(authorityPlan.HookExecutionPlan);
        new HookExecutionTailValidator().ValidateOrThrow(authorityPlan.HookExecutionPlan);
        var executionPlan = authorityPlan.HookExecutionPlan;
        var compiled = new VideoStoryEffectPlan
        {
            CardId = Guid.Empty,
            BeatModeEnabled = true,
            MetamorphosisEnabled = story?.HasOrderedMetamorphosisSourceSequence(includeCanonicalCards: true) == true
        };

        // The execution plan's duration is used when it is above 0.05 s. Otherwise the caller's
        // durationSeconds is used, clamped to at least 0.001. Example: a plan duration of 0.04
        // with a caller value of 0 gives 0.001, while a plan duration of 12.5 gives 12.5.
        compiled.TotalDurationSeconds = executionPlan.TotalDurationSeconds > 0.05
            ? executionPlan.TotalDurationSeconds
            : Math.Max(durationSeconds, 0.001);

        compiled.DefaultMotionEffectId = "VS|Motion.CineAnchorFlow";
        // Beats 1 to 3 map to the hold end, the AB reveal end and the C payoff start. The stored
        // beats 2 and 3 repeat the same values, and transitions 1 and 2 take the AB and BC reveal
        // windows.
        compiled.Beat1Seconds = executionPlan.SceneAHoldEndSeconds;
        compiled.Beat2Seconds = executionPlan.RevealABEndSeconds;
        compiled.Beat3Seconds = executionPlan.SceneCPayoffStartSeconds;
        compiled.StoredBeat2Seconds = executionPlan.RevealABEndSeconds;
        compiled.StoredBeat3Seconds = executionPlan.SceneCPayoffStartSeconds;
        compiled.CompiledTransition1StartSeconds = executionPlan.RevealABStartSeconds;
        compiled.CompiledTransition1EndSeconds = executionPlan.RevealABEndSeconds;
        compiled.CompiledTransition2StartSeconds = executionPlan.RevealBCStartSeconds;
        compiled.CompiledTransition2EndSeconds = executionPlan.RevealBCEndSeconds;
        compiled.PlanSource = renderPlan ? "HOOK_EXECUTION_RENDER" : "HOOK_EXECUTION_PREVIEW";
        compiled.DeliveryPackId = executionPlan.DeliveryPackId.ToString();
        compiled.PrimaryDeliveryClass = executionPlan.PrimaryDeliveryClass.ToString();
        compiled.TruthState = authorityPlan.DeliveryTruthState.ToString();
        compiled.SceneBStageCount = executionPlan.SceneBBuildStepCount;
        compiled.DeliveryPlanSummary = executionPlan.Summary;
        compiled.PlanFingerprint = executionPlan.Fingerprint;
        compiled.StoryContractFingerprint = authorityPlan.PlanHash ?? string.Empty;
        compiled.CompiledTimelineFingerprint = executionPlan.Fingerprint;
        compiled.ActivationReason = $"HookExecutionPlan:{executionPlan.ImmutableOwner}";
        // This is a first version of PlanSummary; the explainability text is appended to it after
        // segment mapping.
        compiled.PlanSummary =
            $"Mode={(renderPlan ? "RENDER" : "PREVIEW")}; " +
            $"Owner=HookExecutionPlan; Delivery={executionPlan.DeliveryPackId}/{executionPlan.PrimaryDeliveryClass}; " +
            $"Segments={executionPlan.Segments.Count}";
        compiled.HasPayoffProtection = true;
        compiled.SequenceScaleReady = true;
        compiled.DirectorTruthLocked = true;
        compiled.LegacySemanticFallbackUsed = false;
        compiled.OwnerChainSummary = "HookAuthority>HookExecutionPlan>Compiler>StackMapper>Renderer";
        // Provisional value: when the execution plan has no routing summary, one is built from the
        // ordered segments as comma-joined "SegmentRole:PhaseKey" pairs.
        compiled.SequenceRoutingSummary = string.IsNullOrWhiteSpace(executionPlan.SequenceRoutingSummary)
            ? string.Join(", ", executionPlan.OrderedSegments.Select(x => $"{x.SegmentRole}:{x.PhaseKey}"))
            : executionPlan.SequenceRoutingSummary;
        compiled.DirectorExplainabilitySummary = string.IsNullOrWhiteSpace(executionPlan.StoryTimingExecutionSummary)
            ? executionPlan.Summary
            : executionPlan.StoryTimingExecutionSummary;
        compiled.HookPrimaryFamily = authorityPlan.HookAuthoritySelectedFamily ?? string.Empty;
        compiled.HookPrimaryType = authorityPlan.HookAuthoritySelectedType ?? string.Empty;
        compiled.HookPhasePlanSummary = executionPlan.Summary;
        // True when the filmic hook strategy or the reveal policy summary is non-blank, or when at
        // least one protected zone exists.
        compiled.FilmicContractAvailable = !string.IsNullOrWhiteSpace(authorityPlan.FilmicSelectedHookStrategy) ||
                                           !string.IsNullOrWhiteSpace(authorityPlan.FilmicRevealPolicySummary) ||
                                           authorityPlan.FilmicProtectedZoneCount > 0;
        compiled.FilmicHookStrategy = authorityPlan.FilmicSelectedHookStrategy ?? string.Empty;
        compiled.FilmicNodeSummary = authorityPlan.FilmicNodeSummary ?? string.Empty;
        compiled.FilmicRelationSummary = authorityPlan.FilmicRelationSummary ?? string.Empty;
        compiled.FilmicFocusGuidanceSummary = authorityPlan.FilmicFocusGuidanceSummary ?? string.Empty;
        compiled.FilmicRevealPolicySummary = authorityPlan.FilmicRevealPolicySummary ?? string.Empty;
        compiled.FilmicRevealOwnershipSummary = authorityPlan.FilmicRevealOwnershipSummary ?? string.Empty;
        compiled.FilmicVisibilitySummary = authorityPlan.FilmicVisibilitySummary ?? string.Empty;
        compiled.FilmicProtectedZoneSummary = authorityPlan.FilmicProtectedZoneSummary ?? string.Empty;
        compiled.FilmicConfidenceScore = authorityPlan.FilmicConfidenceScore;
        compiled.FilmicProtectedZoneCount = authorityPlan.FilmicProtectedZoneCount;
        compiled.FilmicLateRevealZoneCount = authorityPlan.FilmicLateRevealZoneCount;
        compiled.FilmicProtectLateRevealFromHook = authorityPlan.FilmicLateRevealZoneCount > 0;
        compiled.FilmicRequireReadableFinalLock = true;
        compiled.DiagnosticLogSummary = executionPlan.Summary;
        compiled.GmadParityFingerprint = executionPlan.Fingerprint;

        // Segments are mapped and added in execution order. The mapper receives both the execution
        // plan and the authority plan for context.
        foreach (var segment in executionPlan.OrderedSegments)
            compiled.Add(HookExecutionSegmentMapper.Map(segment, executionPlan, authorityPlan));

        // Reapplied after mapping. A non-blank routing summary from the execution plan wins;
        // otherwise the segment-derived value built earlier is kept.
        compiled.SequenceRoutingSummary = string.IsNullOrWhiteSpace(executionPlan.SequenceRoutingSummary)
            ? compiled.SequenceRoutingSummary
            : executionPlan.SequenceRoutingSummary;
        // Replaces the provisional explainability text with one built from the mapped segments.
        compiled.DirectorExplainabilitySummary = BuildHookExecutionExplainability(compiled, executionPlan);
        // PlanSummary is already non-blank at this point, so the explainability text is appended
        // after a " | " separator.
        compiled.PlanSummary = string.IsNullOrWhiteSpace(compiled.PlanSummary)
            ? compiled.DirectorExplainabilitySummary
            : compiled.PlanSummary + " | " + compiled.DirectorExplainabilitySummary;

        // Checked only after the summaries are built. An execution plan with no ordered segments,
        // or one whose mapper adds nothing, fails here.
        if (compiled.Segments.Count == 0)
            throw new InvalidOperationException("[HOOK_EXECUTION_COMPILE_FAILED] No executable segments were produced.");

        return compiled;
    }

    /// <summary>
    /// Collects up to 6 story-timing lines, then up to 8 segment descriptions, skipping null
    /// segments. The final Take(10) caps the total, so when 6 timing lines exist only the first 4
    /// segments appear. When nothing is collected, the execution plan's Summary is returned.
    /// </summary>
    private static string BuildHookExecutionExplainability(
        VideoStoryEffectPlan compiled,
        RalmeDor.Core.Obdemex.HookEngine.MasterOnly.HookExecutionPlan executionPlan)
    {
        var parts = new List<string>();
        if (executionPlan.StoryTimingExecutionLines != null)
            parts.AddRange(executionPlan.StoryTimingExecutionLines.Take(6));

        foreach (var segment in compiled.OrderedSegments.Take(8))
        {
            if (segment == null)
                continue;

            // Layers are listed as Role:EffectId@ExecutionOrder. A segment without effect layers
            // shows "legacy".
            var layers = segment.HasEffectLayers
                ? string.Join(",", segment.OrderedLayers.Select(layer => $"{layer.Role}:{layer.EffectId}@{layer.ExecutionOrder}"))
                : "legacy";
            // Times use two decimals, and a missing secondary phase key is shown as "-".
            parts.Add($"Seg {segment.Role}/{segment.Phase} {segment.StartSeconds:0.00}->{segment.EndSeconds:0.00} Primary={segment.PrimaryPhaseKey} Secondary={segment.SecondaryPhaseKey ?? "-"} Layers=[{layers}]");
        }

        return parts.Count == 0
            ? executionPlan.Summary
            : string.Join(" | ", parts.Take(10));
    }
}
