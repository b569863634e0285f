/*
 * Turns scene understanding and ranked hook candidates into one authority decision, then stamps
 * that decision onto hook plans so later stages only execute it. The scene plan is built first by
 * delegating to the scene controller, and ApplyToContract binds it into the action contract.
 * BuildDecision then ranks the candidates, fixes beat and transition timings and copies the
 * delivery settings. Drafts come from HookPlanBuilder and are stamped with the decision.
 * FinalizePlan reapplies scene authority, overwrites timings where the decision allows, stamps
 * again, requires an execution plan when the decision is locked and computes the plan hash. A
 * decision must exist before any draft or finalize call, and each instance keeps its own scene
 * controller and plan builder across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookAuthorityController
{
    /// <summary>
    /// One static logger shared by every instance, tagged with this class as its source context.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext<HookAuthorityController>();
    /// <summary>
    /// Used to build the scene plan, to write it into contracts and to apply owner overrides to
    /// plans, so all three steps go through one instance.
    /// </summary>
    private readonly SceneUnderstandingController _sceneController = new();
    /// <summary>
    /// Used only by BuildAuthorizedDraftCore.
    /// </summary>
    private readonly HookPlanBuilder _planBuilder = new();

    /// <summary>
    /// Passes every argument unchanged to the scene controller; scenePack may be null.
    /// </summary>
    public SceneUnderstandingPlan BuildSceneOwnerPlan(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookScoreSet scores,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        HookActionContract contract,
        ScenePackUnderstanding? scenePack)
        => _sceneController.Build(context, narrative, scores, image1, image2, image3, heuristics1, heuristics2, heuristics3, focus, contract, scenePack);

    /// <summary>
    /// Does nothing when either argument is null. The scene controller writes into the contract
    /// first, and hardening runs after it so that its scene plan binding and trimmed rule list are
    /// what the contract ends up with.
    /// </summary>
    public void ApplyToContract(SceneUnderstandingPlan scenePlan, HookActionContract contract)
    {
        if (scenePlan is null || contract is null)
            return;

        _sceneController.ApplyToContract(scenePlan, contract);
        HardenContractOwnership(scenePlan, contract);
    }

    /// <summary>
    /// Public entry point that forwards to BuildDecisionCore; null context, timing, contract or
    /// scene plan fall back to defaults there instead of throwing.
    /// </summary>
    public HookAuthorityDecision BuildDecision(
        HookEngineContext context,
        HookTimingDescriptor timing,
        HookActionContract contract,
        SceneUnderstandingPlan scenePlan,
        IReadOnlyList<(HookType HookType, HookStrategyFamily Family, double Fit, string RejectedReason)> ranked,
        FilmicDecisionContract? filmicDecision)
        => BuildDecisionCore(context, timing, contract, scenePlan, ranked, filmicDecision);

    /// <summary>
    /// Requires a decision from BuildDecision; the family passed in decides whether scene owner
    /// overrides apply.
    /// </summary>
    public HookPlan BuildAuthorizedDraft(
        HookAuthorityDecision decision,
        HookType hookType,
        HookStrategyFamily family,
        HookEngineContext context,
        HookScoreSet scores,
        HookTimingDescriptor timing,
        HookActionContract contract,
        SceneUnderstandingPlan? scenePlan)
        => BuildAuthorizedDraftCore(decision, hookType, family, context, scores, timing, contract, scenePlan);

    /// <summary>
    /// Throws ArgumentNullException when plan is null; rank is shown in the authority summary only
    /// when it is above zero.
    /// </summary>
    public HookPlan FinalizePlan(
        HookPlan plan,
        HookAuthorityDecision decision,
        HookType hookType,
        HookStrategyFamily family,
        SceneUnderstandingPlan? scenePlan,
        HookActionContract? contract,
        int rank)
        => FinalizePlanCore(plan, decision, hookType, family, scenePlan, contract, rank);

    private static HookAuthorityDecision BuildDecisionCore(
        HookEngineContext context,
        HookTimingDescriptor timing,
        HookActionContract contract,
        SceneUnderstandingPlan scenePlan,
        IReadOnlyList<(HookType HookType, HookStrategyFamily Family, double Fit, string RejectedReason)> ranked,
        FilmicDecisionContract? filmicDecision)
    {
        // When manual beats are honored, positive beats already on the card win over the suggested
        // timing.
        var keepManualTiming = StoryTimingOwnershipPolicy.ShouldHonorManualBeats(context);
        // Null inputs become defaults: empty card id, zero confidence and zero suggested beats.
        // Transitions fall back to 1.44 and 1.62 seconds when their reveal window is missing or
        // not positive.
        var decision = new HookAuthorityDecision
        {
            CardId = context?.CardId ?? Guid.Empty,
            Confidence = contract?.Confidence ?? 0d,
            Decisiveness = contract?.Decisiveness ?? 0d,
            SceneOwnerLocked = scenePlan?.OwnerLocked == true,
            LockedBeat1Seconds = ResolveBeat(keepManualTiming, context?.ExistingBeat1Seconds, timing?.SuggestedBeat1Seconds ?? 0d),
            LockedBeat2Seconds = ResolveBeat(keepManualTiming, context?.ExistingBeat2Seconds, timing?.SuggestedBeat2Seconds ?? 0d),
            LockedBeat3Seconds = ResolveBeat(keepManualTiming, context?.ExistingBeat3Seconds, timing?.SuggestedBeat3Seconds ?? 0d),
            LockedPreHookDurationSeconds = ResolvePreHookDuration(timing),
            LockedTransition12DurationSeconds = ResolveTransitionDuration(timing?.Reveal12Window?.DurationSeconds, 1.44),
            LockedTransition23DurationSeconds = ResolveTransitionDuration(timing?.Reveal23Window?.DurationSeconds, 1.62),
            SceneOwnerSummary = scenePlan?.BuildCompactSummary() ?? string.Empty
        };

        // Candidates come back sorted with non-rejected entries first, so the first non-rejected
        // one is also the entry ranked 1.
        decision.Candidates = BuildCandidates(ranked, contract, scenePlan);
        var primary = decision.Candidates.FirstOrDefault(x => !x.IsRejected) ?? decision.Candidates.FirstOrDefault() ?? CreateFallbackCandidate(contract, scenePlan);
        decision.PrimaryHookType = primary.HookType;
        decision.PrimaryFamily = primary.Family;
        // The same owner chain string is used as the default in StampAuthorityMetadata when a plan
        // carries an execution plan.
        decision.SemanticOwnerChain = "HookExecutionPlan>ExecutionOnly";
        decision.PrimaryReason = ResolvePrimaryReason(primary, contract, scenePlan, filmicDecision);
        // Without a delivery contract, the pack and class take their enum defaults, truth becomes
        // RemapRequired, Scene B gets 2 build steps and staging stays required.
        decision.DeliveryPackId = contract?.DeliveryContract?.DeliveryPackId ?? default;
        decision.PrimaryDeliveryClass = contract?.DeliveryContract?.PrimaryDeliveryClass ?? default;
        decision.TruthState = contract?.DeliveryContract?.TruthState ?? HookDeliveryTruthState.RemapRequired;
        decision.SceneAHoldMinSeconds = contract?.DeliveryContract?.SceneAHoldMinSeconds ?? 0d;
        decision.SceneBBuildStepCount = contract?.DeliveryContract?.SceneBBuildStepCount ?? 2;
        decision.RequireSceneBStaging = contract?.DeliveryContract?.RequireSceneBStaging ?? true;
        decision.Summary =
            $"PrimaryPack={decision.DeliveryPackId}; DeliveryClass={decision.PrimaryDeliveryClass}; " +
            $"Truth={decision.TruthState}; SceneLocked={decision.SceneOwnerLocked}; Downstream=ExecutionOnly";
        // The diagnostics record the chosen family, type and fit, the three locked beats, and,
        // when present, the scene owner summary and the reason.
        decision.Diagnostics.Add($"Authority primary: {decision.PrimaryFamily}/{decision.PrimaryHookType} fit={primary.Fit:0.00}");
        decision.Diagnostics.Add($"Authority beats: {decision.LockedBeat1Seconds:0.00}/{decision.LockedBeat2Seconds:0.00}/{decision.LockedBeat3Seconds:0.00}");
        if (decision.SceneOwnerLocked)
            decision.Diagnostics.Add("Authority scene owner: " + decision.SceneOwnerSummary);
        if (!string.IsNullOrWhiteSpace(decision.PrimaryReason))
            decision.Diagnostics.Add("Authority reason: " + decision.PrimaryReason);

        Log.Information(
            "[HOOK_AUTHORITY_DECISION] Card={CardId} PrimaryPack={Pack} DeliveryClass={DeliveryClass} PrimaryFamily={Family} PrimaryType={Type} SceneOwnerLocked={SceneOwnerLocked} Candidates={Candidates} Beats={Beat1:F2}/{Beat2:F2}/{Beat3:F2}",
            decision.CardId,
            decision.DeliveryPackId,
            decision.PrimaryDeliveryClass,
            decision.PrimaryFamily,
            decision.PrimaryHookType,
            decision.SceneOwnerLocked,
            decision.Candidates.Count,
            decision.LockedBeat1Seconds,
            decision.LockedBeat2Seconds,
            decision.LockedBeat3Seconds);

        return decision;
    }

    /// <summary>
    /// Assumes both arguments are non-null, which ApplyToContract checks. The four rules are
    /// appended and the list is then cleaned, so the wording of these rules is part of what the
    /// contract records.
    /// </summary>
    private static void HardenContractOwnership(SceneUnderstandingPlan scenePlan, HookActionContract contract)
    {
        contract.SceneUnderstandingPlan = scenePlan;
        contract.ForbiddenInterpretations.Add("Hook authority controller owns the final strategy. Downstream systems may execute but not reinterpret.");
        contract.ForbiddenInterpretations.Add("Fallback is an explicit authority decision, not a downstream rescue path.");
        contract.ForbiddenInterpretations.Add("Synthetic downstream hints may transport hook-owned timing only. They may not create new story meaning under authority lock.");
        contract.ForbiddenInterpretations.Add("Legacy triplet ownership may not override sequence-scale hook ownership. The engine must stay many-image ready.");
        // Drops blanks, removes case-insensitive duplicates keeping the first, and caps the list
        // at 8. The new rules sit at the end, so with 6 distinct existing entries only the first
        // two new rules survive. This assignment also replaces the list instance.
        contract.ForbiddenInterpretations = contract.ForbiddenInterpretations
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Ranks follow input order, and an empty or null list gives a single fallback candidate. When
    /// the scene owner is locked, fits and reasons are adjusted, and then everything is re-sorted
    /// and renumbered.
    /// </summary>
    private static List<HookAuthorityCandidate> BuildCandidates(
        IReadOnlyList<(HookType HookType, HookStrategyFamily Family, double Fit, string RejectedReason)> ranked,
        HookActionContract contract,
        SceneUnderstandingPlan scenePlan)
    {
        var results = new List<HookAuthorityCandidate>();
        if (ranked is not null)
        {
            var rank = 1;
            foreach (var item in ranked)
            {
                results.Add(new HookAuthorityCandidate
                {
                    Rank = rank++,
                    HookType = item.HookType,
                    Family = item.Family,
                    Fit = item.Fit,
                    RejectedReason = item.RejectedReason ?? string.Empty
                });
            }
        }

        if (results.Count == 0)
            results.Add(CreateFallbackCandidate(contract, scenePlan));

        var primary = results.FirstOrDefault(x => !x.IsRejected) ?? results[0];
        primary.IsPrimary = true;

        // Adjusts only when the owner is locked with a known preferred family. Example with
        // confidence 0.80: a preferred entry with fit 0.70 is raised to max(0.70, min(1.1, 0.92))
        // = 0.92 and its reason cleared. A competitor at 0.85 (at or below 0.86) gets a
        // suppression reason, while one at 0.90 is untouched.
        if (scenePlan?.OwnerLocked == true && scenePlan.PreferredStrategyFamily != HookStrategyFamily.Unknown)
        {
            for (var i = 0; i < results.Count; i++)
            {
                if (results[i].Family == scenePlan.PreferredStrategyFamily)
                {
                    results[i].Fit = Math.Max(results[i].Fit, Math.Min(1.1, scenePlan.Confidence + 0.12));
                    results[i].RejectedReason = string.Empty;
                    continue;
                }

                if (results[i].Fit <= scenePlan.Confidence + 0.06)
                {
                    // An existing rejection reason is kept; the suppression text fills only an
                    // empty one.
                    results[i].RejectedReason = string.IsNullOrWhiteSpace(results[i].RejectedReason)
                        ? $"Scene owner locked {scenePlan.PreferredStrategyFamily}; weaker competing family was suppressed."
                        : results[i].RejectedReason;
                }
            }
        }

        // Sorts non-rejected entries first, then by fit from high to low, then by HookType enum
        // order to break ties. Ranks are rewritten as 1, 2, … and only the first entry stays
        // primary.
        return results
            .OrderByDescending(x => !x.IsRejected)
            .ThenByDescending(x => x.Fit)
            .ThenBy(x => x.HookType)
            .Select((x, index) =>
            {
                x.Rank = index + 1;
                x.IsPrimary = index == 0;
                return x;
            })
            .ToList();
    }

    /// <summary>
    /// The family comes from the scene plan when there is one, even if that family is Unknown, and
    /// from the contract only when the scene plan is null. An Unknown result becomes
    /// EnvironmentalOmen.
    /// </summary>
    private static HookAuthorityCandidate CreateFallbackCandidate(HookActionContract? contract, SceneUnderstandingPlan scenePlan)
    {
        var family = scenePlan?.PreferredStrategyFamily ?? contract?.PrimaryFamily ?? HookStrategyFamily.Unknown;
        if (family == HookStrategyFamily.Unknown)
            family = HookStrategyFamily.EnvironmentalOmen;

        return new HookAuthorityCandidate
        {
            Rank = 1,
            HookType = MapFallbackType(family),
            Family = family,
            Fit = Math.Max(0.55, contract?.Confidence ?? scenePlan?.Confidence ?? 0.55),
            IsPrimary = true
        };
    }

    /// <summary>
    /// Joins the non-blank parts with spaces, for example "Contract confidence 0.72, decisiveness
    /// 0.60. Candidate fit 0.81." The fit part is always present, while the scene, contract and
    /// filmic parts depend on their inputs.
    /// </summary>
    private static string ResolvePrimaryReason(
        HookAuthorityCandidate primary,
        HookActionContract? contract,
        SceneUnderstandingPlan scenePlan,
        FilmicDecisionContract? filmicDecision)
    {
        var scenePart = scenePlan?.OwnerLocked == true
            ? $"Scene owner locked {scenePlan.PrimaryTheme} -> {scenePlan.PreferredStrategyFamily}."
            : string.Empty;
        var contractPart = contract is null
            ? string.Empty
            : $"Contract confidence {contract.Confidence:0.00}, decisiveness {contract.Decisiveness:0.00}.";
        var filmicPart = filmicDecision is null || string.IsNullOrWhiteSpace(filmicDecision.SelectedHookStrategy)
            ? string.Empty
            : $"Filmic strategy {filmicDecision.SelectedHookStrategy}.";
        var fitPart = $"Candidate fit {primary.Fit:0.00}.";
        return string.Join(" ", new[] { scenePart, contractPart, filmicPart, fitPart }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Several families share one hook type, and any family not listed, including Unknown, maps to
    /// HiddenReveal.
    /// </summary>
    private static HookType MapFallbackType(HookStrategyFamily family)
    {
        return family switch
        {
            HookStrategyFamily.ThresholdLightTension => HookType.HiddenReveal,
            HookStrategyFamily.PredatorApproach => HookType.UncannyFocus,
            HookStrategyFamily.ReflectionMismatch => HookType.ReflectionLeak,
            HookStrategyFamily.DoorRevealSuspense => HookType.HiddenReveal,
            HookStrategyFamily.PresenceBehindSubject => HookType.UncannyFocus,
            HookStrategyFamily.SlowTransformationDread => HookType.DepthSlip,
            HookStrategyFamily.EnvironmentalOmen => HookType.HiddenReveal,
            HookStrategyFamily.PayoffProtection => HookType.DepthSlip,
            _ => HookType.HiddenReveal
        };
    }

    /// <summary>
    /// Example: with manual timing kept and an existing beat of 2.5, the result is 2.5. With an
    /// existing beat of 0 or none, a suggested -0.2 becomes 0.
    /// </summary>
    private static double ResolveBeat(bool keepManualTiming, double? existingBeat, double suggestedBeat)
        => keepManualTiming && existingBeat.HasValue && existingBeat.Value > 0d
            ? existingBeat.Value
            : Math.Max(0d, suggestedBeat);

    /// <summary>
    /// Floored at 0.08 seconds. A valid window of 0.05 gives 0.08, and a missing or invalid window
    /// also gives 0.08.
    /// </summary>
    private static double ResolvePreHookDuration(HookTimingDescriptor? timing)
        => timing?.PreHookWindow?.IsValid == true
            ? Math.Max(0.08, timing.PreHookWindow.DurationSeconds)
            : 0.08;

    /// <summary>
    /// A positive candidate is raised to at least 0.30, so 0.20 gives 0.30 and 1.0 stays 1.0. A
    /// null or non-positive candidate returns the fallback unchanged.
    /// </summary>
    private static double ResolveTransitionDuration(double? candidate, double fallback)
        => candidate.HasValue && candidate.Value > 0d
            ? Math.Max(0.30, candidate.Value)
            : fallback;

    /// <summary>
    /// Builds the plan with the decision passed to the plan builder. Scene owner overrides are
    /// forced only for the decision's primary family. Rank 0 keeps the suggestion rank out of the
    /// summary.
    /// </summary>
    private HookPlan BuildAuthorizedDraftCore(
        HookAuthorityDecision decision,
        HookType hookType,
        HookStrategyFamily family,
        HookEngineContext context,
        HookScoreSet scores,
        HookTimingDescriptor timing,
        HookActionContract contract,
        SceneUnderstandingPlan? scenePlan)
    {
        var plan = _planBuilder.BuildPlan(
            hookType,
            context,
            scores,
            timing,
            contract,
            family,
            decision);

        ApplySceneAuthority(plan, scenePlan, family, forceOwnerOverrides: family == decision.PrimaryFamily);
        return StampAuthorityMetadata(plan, decision, hookType, family, rank: 0);
    }

    /// <summary>
    /// Runs its steps in order: scene authority, locked timings, contract summaries, stamping, the
    /// lock check, then hashing. The hash comes last so that it is computed after every change
    /// above.
    /// </summary>
    private HookPlan FinalizePlanCore(
        HookPlan plan,
        HookAuthorityDecision decision,
        HookType hookType,
        HookStrategyFamily family,
        SceneUnderstandingPlan? scenePlan,
        HookActionContract? contract,
        int rank)
    {
        if (plan is null)
            throw new ArgumentNullException(nameof(plan));

        ApplySceneAuthority(plan, scenePlan, family, forceOwnerOverrides: family == decision.PrimaryFamily);

        if (decision.UseLockedBeats)
        {
            plan.Beat1Seconds = decision.LockedBeat1Seconds;
            plan.Beat2Seconds = decision.LockedBeat2Seconds;
            plan.Beat3Seconds = decision.LockedBeat3Seconds;
        }

        if (decision.UseLockedDurations)
        {
            // The pre-hook keeps the longer of the plan's value and the locked value, while both
            // transitions are replaced outright.
            plan.PreHookDurationSeconds = Math.Max(plan.PreHookDurationSeconds, decision.LockedPreHookDurationSeconds);
            plan.Transition12DurationSeconds = decision.LockedTransition12DurationSeconds;
            plan.Transition23DurationSeconds = decision.LockedTransition23DurationSeconds;
        }

        if (contract is not null)
        {
            // Contract summaries only fill blank plan fields and never overwrite existing text.
            plan.ActionContractSummary = string.IsNullOrWhiteSpace(plan.ActionContractSummary)
                ? contract.Summary
                : plan.ActionContractSummary;

            plan.TargetWishSummary = string.IsNullOrWhiteSpace(plan.TargetWishSummary)
                ? string.Join(" • ", contract.TargetWishes.OrderByDescending(x => x.Confidence).Take(4).Select(x => $"{x.Kind} {x.Confidence:0.00}"))
                : plan.TargetWishSummary;
        }

        StampAuthorityMetadata(plan, decision, hookType, family, rank);

        // Stamping runs before this check, so a locked plan without an execution plan fails with
        // the stamped metadata already on it.
        if (decision.IsLocked && plan.HookExecutionPlan is null)
        {
            throw new InvalidOperationException(
                "[HOOK_AUTHORITY_MASTER_REQUIRED] " +
                "FinalizePlan produced an authority-locked plan without HookExecutionPlan. " +
                "Fix=Build the master execution contract before any downstream compile path can consume this plan.");
        }

        // The hash is also written into the execution plan as its id and fingerprint, which ties
        // the two together.
        plan.PlanHash = HookPlanBuilder.ComputePlanHash(plan);
        if (plan.HookExecutionPlan is not null)
        {
            plan.HookExecutionPlan.PlanId = plan.PlanHash;
            plan.HookExecutionPlan.Fingerprint = plan.PlanHash;
            plan.CompatibilityBeatFieldsOnly = false;
        }
        return plan;
    }

    /// <summary>
    /// Returns without changes when the plan or scene plan is missing or the scene plan is
    /// unavailable. Otherwise it attaches the scene plan and either applies the full owner
    /// overrides or records that this plan belongs to an alternate family.
    /// </summary>
    private void ApplySceneAuthority(
        HookPlan plan,
        SceneUnderstandingPlan? scenePlan,
        HookStrategyFamily family,
        bool forceOwnerOverrides)
    {
        if (plan is null || scenePlan is null || !scenePlan.IsAvailable)
            return;

        plan.SceneUnderstandingPlan = scenePlan;
        // Overrides apply only when forced and the family also matches the scene's preferred
        // family. A forced call with a different family still takes the alternate-family path.
        if (forceOwnerOverrides && family == scenePlan.PreferredStrategyFamily)
        {
            _sceneController.ApplyToPlan(scenePlan, plan);
            return;
        }

        plan.WhyThisSuggestion.Insert(0, $"Scene owner remains {scenePlan.PrimaryTheme}, but this suggestion stays in alternate family {family}.");
        // The note is inserted at the front before trimming, so it survives the cap of 10 while
        // the oldest trailing entries are dropped.
        plan.WhyThisSuggestion = plan.WhyThisSuggestion.Where(x => !string.IsNullOrWhiteSpace(x)).Take(10).ToList();
    }

    /// <summary>
    /// A null decision is tolerated: every flag becomes false, the strings become empty and the
    /// delivery fields take the same defaults as in BuildDecisionCore.
    /// </summary>
    private static HookPlan StampAuthorityMetadata(HookPlan plan, HookAuthorityDecision decision, HookType hookType, HookStrategyFamily family, int rank)
    {
        plan.HookAuthorityLocked = decision?.IsLocked == true;
        plan.ForbidDownstreamSyntheticMeaning = decision?.ForbidDownstreamSyntheticMeaning == true;
        plan.ForbidLegacySemanticFallback = decision?.ForbidLegacySemanticFallback == true;
        plan.SequenceScaleReady = decision?.SequenceScaleReady == true;
        plan.SemanticOwnerChain = decision?.SemanticOwnerChain ?? string.Empty;
        plan.HookAuthorityControllerVersion = decision?.ControllerVersion ?? string.Empty;
        plan.HookAuthoritySummary = BuildAuthoritySummary(decision, hookType, family, rank);
        plan.HookAuthoritySelectedType = decision?.PrimaryHookType.ToString() ?? string.Empty;
        plan.HookAuthoritySelectedFamily = decision?.PrimaryFamily.ToString() ?? string.Empty;
        plan.StrategyFamilyLabel = family.ToString();
        plan.DeliveryPackId = decision?.DeliveryPackId ?? HookDeliveryPackId.Unknown;
        plan.PrimaryDeliveryClass = decision?.PrimaryDeliveryClass ?? HookDeliveryClass.Unknown;
        plan.DeliveryTruthState = decision?.TruthState ?? HookDeliveryTruthState.RemapRequired;
        plan.SceneAHoldMinSeconds = decision?.SceneAHoldMinSeconds ?? 0d;
        plan.SceneBBuildStepCount = decision?.SceneBBuildStepCount ?? 2;
        plan.RequireSceneBStaging = decision?.RequireSceneBStaging ?? true;
        // A delivery contract is created from the fields just copied only when the plan has none.
        // An existing contract is kept, and the summaries below then read from it.
        plan.DeliveryContract ??= new HookDeliveryContract
        {
            DeliveryPackId = plan.DeliveryPackId,
            PrimaryDeliveryClass = plan.PrimaryDeliveryClass,
            TruthState = plan.DeliveryTruthState,
            SceneAHoldMinSeconds = plan.SceneAHoldMinSeconds,
            SceneBBuildStepCount = plan.SceneBBuildStepCount,
            RequireSceneBStaging = plan.RequireSceneBStaging,
            Summary = $"Pack={plan.DeliveryPackId}; Class={plan.PrimaryDeliveryClass}; Truth={plan.DeliveryTruthState}"
        };
        plan.DeliveryPlanSummary = plan.DeliveryContract.Summary;
        plan.DeliveryClassSummary = $"Pack={plan.DeliveryPackId}; Class={plan.PrimaryDeliveryClass}";

        // The sealing rule is always added when a decision exists, and each forbid flag adds one
        // more rule.
        if (decision is not null)
        {
            plan.ForbiddenInterpretations.Add("Hook authority controller sealed this plan. Downstream systems may execute but not reinterpret.");
            if (decision.ForbidDownstreamFallback)
                plan.ForbiddenInterpretations.Add("Downstream fallback is forbidden. Any fallback must be explicitly emitted by hook authority.");
            if (decision.ForbidDownstreamSyntheticMeaning)
                plan.ForbiddenInterpretations.Add("Downstream synthetic hints may not introduce new story meaning while hook authority is locked.");
            if (decision.ForbidLegacySemanticFallback)
                plan.ForbiddenInterpretations.Add("Legacy semantic fallback may not act as an owner. Sequence-scale hook authority remains binding.");
        }

        if (plan.HookExecutionPlan is not null)
        {
            plan.CompatibilityBeatFieldsOnly = false;
            plan.SemanticOwnerChain = string.IsNullOrWhiteSpace(plan.SemanticOwnerChain)
                ? "HookExecutionPlan>ExecutionOnly"
                : plan.SemanticOwnerChain;
        }

        // Same cleanup as the contract rules: blanks removed, case-insensitive duplicates dropped,
        // at most 8 kept, so rules added here can fall off a full list.
        plan.ForbiddenInterpretations = plan.ForbiddenInterpretations
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();

        // The authority summary goes first, and the list is then trimmed of blanks and capped at
        // 10.
        plan.WhyThisSuggestion.Insert(0, plan.HookAuthoritySummary);
        plan.WhyThisSuggestion = plan.WhyThisSuggestion.Where(x => !string.IsNullOrWhiteSpace(x)).Take(10).ToList();
        return plan;
    }

    /// <summary>
    /// Example: rank 2 gives "SuggestionRank=2; Authority=…; Candidate=Family/Type; Primary=…",
    /// while rank 0 or below omits the rank part. A null decision gives the short "Authority
    /// unavailable" text.
    /// </summary>
    private static string BuildAuthoritySummary(HookAuthorityDecision? decision, HookType hookType, HookStrategyFamily family, int rank)
    {
        if (decision is null)
            return $"Authority unavailable. Candidate={family}/{hookType}.";

        var rankPart = rank > 0 ? $"SuggestionRank={rank}; " : string.Empty;
        return $"{rankPart}Authority={decision.ControllerVersion}; Pack={decision.DeliveryPackId}; Delivery={decision.PrimaryDeliveryClass}; Candidate={family}/{hookType}; Primary={decision.PrimaryFamily}/{decision.PrimaryHookType}; SceneLocked={decision.SceneOwnerLocked}";
    }
}
