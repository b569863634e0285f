/*
 * Turns one story context (ordered media, story text, narration timing) into up to three ranked
 * hook suggestions, or one fallback suggestion, collected in a HookRunResult. Generate first syncs
 * and analyzes visual story nodes, then splits their image paths into opening, build and payoff
 * clusters. It runs timing, scoring and action-contract building twice, so the second pass sees
 * the curiosity score and contract from the first. Scene-understanding hints are merged into the
 * context before scoring because BuildScores reads them back through ReadSceneHint. Candidate
 * strategies are ranked, and each surviving one is built into a plan and given an execution plan.
 * FinalizeResultDiagnostics runs last and throws if a locked authority decision left any
 * suggestion without one.
 */
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Every collaborator is a per-instance readonly field created with new(), so each service instance
/// owns its own analyzers. Generate is the only public entry point; all other members are private
/// helpers that it reaches directly or indirectly.
/// </summary>
public sealed class HookEngineService
{
    /// <summary>
    /// Attaches the immutable HookExecutionPlan built from the final authority data.
    /// Plans that are not authority-locked are returned unchanged.
    /// </summary>
    private HookPlan AttachMasterOnlyExecutionPlan(HookPlan plan, HookEngineContext context, HookTimingDescriptor timing, string stage)
    {
        // A null plan is the only input that throws here. A null context or timing is tolerated
        // and replaced further down.
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }

        // The hash is refreshed before the lock check, so unlocked plans also leave with a
        // PlanHash that matches their current content. For locked plans, the same value becomes
        // both PlanId and Fingerprint of the execution plan below.
        plan.PlanHash = HookPlanBuilder.ComputePlanHash(plan);
        // An unlocked plan is returned without a HookExecutionPlan. If the run's authority
        // decision is locked, FinalizeResultDiagnostics throws once any suggestion reaches it in
        // this state, so a skip here ends such a run with an exception.
        if (!plan.HookAuthorityLocked)
        {
            Log.Warning("[HOOK_EXEC_PLAN_SKIPPED] Card={CardId} Stage={Stage} Reason=PlanNotAuthorityLocked HookType={HookType} Family={Family}",
                context?.CardId ?? Guid.Empty,
                stage,
                plan.HookType,
                plan.StrategyFamilyLabel ?? string.Empty);
            return plan;
        }

        // Missing context or timing are replaced by default-constructed objects, so the builder
        // always receives instances. The log lines still fall back to Guid.Empty for a null
        // context.
        plan.HookExecutionPlan = _executionPlanBuilder.Build(plan, context ?? new HookEngineContext(), timing ?? new HookTimingDescriptor());
        plan.HookExecutionPlan.PlanId = plan.PlanHash;
        plan.HookExecutionPlan.Fingerprint = plan.PlanHash;
        // Validation runs before CompatibilityBeatFieldsOnly is cleared, so a plan that stops here
        // never has that flag turned off by this method.
        _executionValidator.ValidateOrThrow(plan.HookExecutionPlan);
        plan.CompatibilityBeatFieldsOnly = false;

        // Two log entries are written: the first gives ownership and segment counts, the second
        // gives every phase window in seconds with up to three decimals.
        Log.Information("[HOOK_EXEC_PLAN_BUILT] Card={CardId} Stage={Stage} PlanId={PlanId} Owner={Owner} Segments={Segments} BuildSteps={BuildSteps} TailRequired={TailRequired}",
            context?.CardId ?? Guid.Empty,
            stage,
            plan.HookExecutionPlan.PlanId,
            plan.HookExecutionPlan.ImmutableOwner,
            plan.HookExecutionPlan.Segments.Count,
            plan.HookExecutionPlan.SceneBBuildStepCount,
            plan.HookExecutionPlan.TailCoverageRequired);
        Log.Information("[HOOK_EXEC_PLAN_VALIDATED] Card={CardId} Stage={Stage} SceneA={SceneAStart:0.###}-{SceneAEnd:0.###} RevealAB={RevealABStart:0.###}-{RevealABEnd:0.###} RevealBC={RevealBCStart:0.###}-{RevealBCEnd:0.###} Payoff={PayoffStart:0.###}-{PayoffEnd:0.###} TailEnd={TailEnd:0.###}",
            context?.CardId ?? Guid.Empty,
            stage,
            plan.HookExecutionPlan.SceneAHoldStartSeconds,
            plan.HookExecutionPlan.SceneAHoldEndSeconds,
            plan.HookExecutionPlan.RevealABStartSeconds,
            plan.HookExecutionPlan.RevealABEndSeconds,
            plan.HookExecutionPlan.RevealBCStartSeconds,
            plan.HookExecutionPlan.RevealBCEndSeconds,
            plan.HookExecutionPlan.SceneCPayoffStartSeconds,
            plan.HookExecutionPlan.SceneCPayoffEndSeconds,
            plan.HookExecutionPlan.TailHoldEndSeconds);
        return plan;
    }

    private static void AppendExecutionPlanDiagnostics(HookRunResult result, HookPlan selectedPlan)
    {
        // With no result or no selected plan there is nowhere to write, so nothing is recorded,
        // not even the missing marker.
        if (result is null || selectedPlan is null)
        {
            return;
        }

        // The property pattern both tests for null and binds the execution plan, so the writes
        // below read it only once.
        if (selectedPlan.HookExecutionPlan is not { } immutablePlan)
        {
            result.Diagnostics.Add("Hook.ExecutionPlan=<missing>");
            return;
        }

        // The five entries always appear in this order, after the "Primary strategy" line written
        // by FinalizeResultDiagnostics.
        result.Diagnostics.Add($"Hook.ExecutionPlan={immutablePlan.Summary}");
        result.Diagnostics.Add($"Hook.ExecutionPlan.Owner={immutablePlan.ImmutableOwner}");
        result.Diagnostics.Add($"Hook.ExecutionPlan.Segments={immutablePlan.Segments.Count}");
        result.Diagnostics.Add($"Hook.ExecutionPlan.BuildSteps={immutablePlan.SceneBBuildStepCount}");
        result.Diagnostics.Add($"Hook.ExecutionPlan.TailRequired={immutablePlan.TailCoverageRequired}");
    }

    /// <summary>
    /// Produces "family → type (score)" with two decimals; for example EnvironmentalOmen, DepthSlip
    /// and 0.876 give "EnvironmentalOmen → DepthSlip (0.88)". The rejected reason is appended by
    /// the caller, not here.
    /// </summary>
    private static string DescribeHypothesis((HookType Type, HookStrategyFamily Family, double Score, string? RejectedReason) item)
    {
        return $"{item.Family} → {item.Type} ({item.Score:0.00})";
    }

    private static void MergeSceneUnderstandingHints(HookEngineContext context, ScenePackUnderstanding understanding)
    {
        if (context is null || understanding is null)
        {
            return;
        }

        // Each evidence hint overwrites any context hint with the same key. Generate calls this
        // before the final BuildScores, so that keys such as "scene.theme.ocean" can raise the fit
        // scores there.
        foreach (var pair in understanding.EvidenceHints)
        {
            context.VisualEvidenceHints[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Reads the scene owner plan by reflection because it arrives as object. Any type with the
    /// named public properties works, and any missing property yields an empty string instead of an
    /// error.
    /// </summary>
    private static void AppendDirectorDiagnosticContract(HookRunResult result, HookActionContract actionContract, object sceneOwnerPlan)
    {
        if (result is null)
        {
            return;
        }

        // The delivery line below is written only when the owner object is a HookPlan that carries
        // a DeliveryContract. For any other object type this cast gives null.
        var authoritySource = sceneOwnerPlan as HookPlan;
        // Looks for the arc directly on the owner first. If the owner has none, it looks one level
        // down, under a SceneUnderstandingPlan property.
        var arc = ReadProperty(sceneOwnerPlan, "SceneArcPlan") ?? ReadProperty(ReadProperty(sceneOwnerPlan, "SceneUnderstandingPlan"), "SceneArcPlan");
        var primaryTheme = ReadString(arc, "PrimaryTheme") ?? string.Empty;
        var secondaryTheme = ReadString(arc, "SecondaryTheme") ?? string.Empty;
        var arcType = ReadString(arc, "ArcType") ?? string.Empty;
        // Fallback order: the owner's selected-family property, then the contract's PrimaryFamily
        // as text, then empty. The empty value is reached only when the property is absent and
        // actionContract is null.
        var primaryFamily = ReadString(sceneOwnerPlan, "HookAuthoritySelectedFamily")
            ?? actionContract?.PrimaryFamily.ToString()
            ?? string.Empty;
        var primaryType = ReadString(sceneOwnerPlan, "HookAuthoritySelectedType") ?? string.Empty;
        var phaseSummary = ReadString(sceneOwnerPlan, "PhasePlanSummary") ?? string.Empty;
        // The owner's own retention summary wins. Otherwise it is derived from the arc's
        // RetentionEvaluation; when both are missing, the Hook.Retention line is skipped.
        var retentionSummary = ReadString(sceneOwnerPlan, "RetentionComplianceSummary") ?? BuildRetentionSummary(arc) ?? string.Empty;

        result.Diagnostics.Add("SceneTruth.PrimaryTheme=" + primaryTheme);
        result.Diagnostics.Add("SceneTruth.SecondaryTheme=" + secondaryTheme);
        result.Diagnostics.Add("SceneTruth.ArcType=" + arcType);
        result.Diagnostics.Add("Hook.PrimaryFamily=" + primaryFamily);
        if (authoritySource?.DeliveryContract != null)
        {
            result.Diagnostics.Add($"Hook.Delivery={authoritySource.DeliveryPackId}/{authoritySource.PrimaryDeliveryClass} Truth={authoritySource.DeliveryTruthState} Hold={authoritySource.SceneAHoldMinSeconds:0.00} BuildSteps={authoritySource.SceneBBuildStepCount}");
        }
        result.Diagnostics.Add("Hook.PrimaryType=" + primaryType);
        result.Diagnostics.Add("Hook.PhasePlanSummary=" + phaseSummary);
        if (!string.IsNullOrWhiteSpace(retentionSummary))
        {
            result.Diagnostics.Add("Hook.Retention=" + retentionSummary);
        }

        // Joins the last seven entries at most. For example, with 12 diagnostics, entries 6 to 12
        // are joined with " | ". Because Generate calls this before FinalizeResultDiagnostics adds
        // more lines, the summary stops at this point in the run.
        result.DiagnosticLogSummary = string.Join(" | ", result.Diagnostics.TakeLast(Math.Min(7, result.Diagnostics.Count)));
    }

    private static object? ReadProperty(object? source, string propertyName)
    {
        // A null source or a blank name returns null instead of reaching reflection.
        if (source is null || string.IsNullOrWhiteSpace(propertyName))
        {
            return null;
        }

        // Looks up a public instance property with this exact case-sensitive name. An unknown name
        // gives null, just like a null value does.
        return source.GetType().GetProperty(propertyName)?.GetValue(source);
    }

    private static string? ReadString(object? source, string propertyName)
    {
        // Any property value is turned into text; enums become their member names, and null stays
        // null.
        return ReadProperty(source, propertyName)?.ToString();
    }

    /// <summary>
    /// Turns an arc's RetentionEvaluation into text without knowing its type. It uses a
    /// parameterless BuildSummary method if there is one, and plain ToString otherwise.
    /// </summary>
    private static string? BuildRetentionSummary(object? arc)
    {
        if (arc is null)
        {
            return null;
        }

        var evaluation = ReadProperty(arc, "RetentionEvaluation");
        if (evaluation is null)
        {
            return null;
        }

        // Type.EmptyTypes limits the lookup to the overload that takes no arguments, so Invoke can
        // pass null as its argument list.
        var method = evaluation.GetType().GetMethod("BuildSummary", Type.EmptyTypes);
        if (method is null)
        {
            return evaluation.ToString();
        }

        return method.Invoke(evaluation, null)?.ToString();
    }

    private static void ApplySceneUnderstandingPlanOverrides(HookPlan plan, ScenePackUnderstanding understanding, HookStrategyFamily family)
    {
        // With no plan or no scene understanding, the plan is left exactly as the caller built it.
        if (plan is null || understanding is null)
        {
            return;
        }

        // A blank sequence label leaves the plan's existing SequenceFamily in place, not an empty
        // one.
        if (!string.IsNullOrWhiteSpace(understanding.SequenceFamilyLabel))
        {
            plan.SequenceFamily = understanding.SequenceFamilyLabel;
        }

        // The scene summary is appended after any existing contract summary, separated by " | ",
        // or becomes the whole summary when there was none.
        plan.ActionContractSummary = string.IsNullOrWhiteSpace(plan.ActionContractSummary)
            ? "Scene=" + understanding.Summary
            : plan.ActionContractSummary + " | Scene=" + understanding.Summary;

        // Only the first matching branch adds a reason. For example, an Ocean theme with any
        // family other than EnvironmentalOmen skips the first branch. Fire and Tech then cannot
        // match either, so only a monster likelihood above 0.52 still adds a line.
        if (understanding.PrimaryTheme == SceneThemeKind.Ocean && family == HookStrategyFamily.EnvironmentalOmen)
        {
            plan.WhyThisSuggestion.Insert(0, "Scene understanding locked an ocean-threat read across the full image pack.");
        }
        else if (understanding.PrimaryTheme == SceneThemeKind.Fire)
        {
            plan.WhyThisSuggestion.Insert(0, "Scene understanding sees an infernal / heat-led escalation arc, not a generic dread fallback.");
        }
        else if (understanding.PrimaryTheme == SceneThemeKind.Tech)
        {
            plan.WhyThisSuggestion.Insert(0, "Scene understanding sees a tech/system wake arc and preserves signal/reactor language through the plan.");
        }
        else if (understanding.PayoffMonsterLikelihood > 0.52)
        {
            plan.WhyThisSuggestion.Insert(0, "Scene understanding locked a creature payoff instead of a generic final drift.");
        }
    }

    private static void CollectSceneUnderstandingDiagnostics(HookRunResult result, ScenePackUnderstanding understanding)
    {
        if (result is null || understanding is null)
        {
            return;
        }

        // Lines are written in a fixed order: theme and arc line, sequence line, confidence line,
        // then at most six provider diagnostics.
        result.Diagnostics.Add($"Scene provider: {understanding.PrimaryTheme}/{understanding.SecondaryTheme} • {understanding.DriverMode} • {understanding.ArcKind}");
        result.Diagnostics.Add($"Scene sequence: {understanding.SequenceFamilyLabel}");
        result.Diagnostics.Add($"Scene confidence: {understanding.Confidence:0.00} • Escalation={understanding.EscalationStrength:0.00} • MonsterPayoff={understanding.PayoffMonsterLikelihood:0.00}");
        foreach (var item in understanding.Diagnostics.Take(6))
        {
            result.Diagnostics.Add("Scene diag: " + item);
        }
    }

    /// <summary>
    /// Returns a hint in the range 0 to 1. A missing map or key gives 0, and stored values are
    /// clamped, so 1.4 reads as 1 and -0.2 as 0.
    /// </summary>
    private static double ReadSceneHint(HookEngineContext context, string key)
    {
        if (context?.VisualEvidenceHints is null)
        {
            return 0;
        }

        return context.VisualEvidenceHints.TryGetValue(key, out var value)
            ? Clamp01(value)
            : 0;
    }

    public HookRunResult Generate(HookEngineContext context)
    {
        // Generate mutates this context (nodes, input mode, evidence hints), so a null context
        // cannot be recovered with defaults as it is elsewhere.
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Media units are synced into the legacy image triplet first, so that the sequence builder
        // and the path fallbacks see current image paths.
        if (context.HasStoryMediaUnits)
        {
            context.SyncLegacyImageTripletFromMediaUnits();
        }

        // Sequence nodes are built only when the context prefers sequence input. Otherwise the
        // list is empty, and cluster paths later come from the ordered media units or image paths.
        var sequenceNodes = context.PreferSequenceInput
            ? _sequenceBuilder.BuildFromContext(context).ToList()
            : new List<VisualStoryNode>();
        // Built nodes replace the context's nodes and the legacy triplet is synced again, so later
        // readers of the context see the same order.
        if (sequenceNodes.Count > 0)
        {
            context.VisualStoryNodes = sequenceNodes;
            context.SyncLegacyImageTripletFromNodes();
        }

        // InputMode is changed only with three or more nodes. With fewer nodes it keeps whatever
        // value the caller set. A single video clip among the ordered media units is enough to
        // select the adaptive mode.
        if (sequenceNodes.Count >= 3)
        {
            context.InputMode = context.GetOrderedStoryMediaUnits().Any(x => x is not null && x.IsVideoClip)
                ? "AdaptiveMediaSequence"
                : "StillSequence";
        }

        Log.Information(
            "[HOOK_RUN_START] Card={CardId} Mode={Mode} Intensity={Intensity} KeepBeats={KeepBeats} KeepReveal={KeepReveal} AvoidHardCuts={AvoidHardCuts} LockType={LockType} InputMode={InputMode} Nodes={NodeCount}",
            context.CardId,
            context.HookMode,
            context.IntensityPreference,
            context.KeepManualTiming,
            context.KeepManualRevealStructure,
            context.AvoidHardCuts,
            context.LockHookType,
            context.InputMode,
            sequenceNodes.Count);

        var analyzedNodes = new List<VisualStoryNode>(sequenceNodes.Count);
        // Each node is analyzed one at a time in sequence order. The output list keeps that order
        // and has the same count.
        foreach (var node in sequenceNodes)
        {
            analyzedNodes.Add(_visualSceneAnalysis.AnalyzeNode(node));
        }

        // Analyzed nodes replace the raw ones on the context. BuildScores rebuilds its exploration
        // clusters from context.VisualStoryNodes, so this assignment controls what it reads.
        if (analyzedNodes.Count > 0)
        {
            context.VisualStoryNodes = analyzedNodes;
            context.SyncLegacyImageTripletFromNodes();
        }

        // With no analyzed nodes, the cluster paths fall back to the context's media or image
        // paths, so the three descriptors can still be filled.
        var sequenceCluster = BuildSequenceClusterEvidence(context, analyzedNodes);
        var image1 = sequenceCluster.OpeningDescriptor;
        var image2 = sequenceCluster.BuildDescriptor;
        var image3 = sequenceCluster.PayoffDescriptor;
        var narrative = _narrative.Analyze(context.HookLineText, context.FullStoryText);
        var segments = _segmenter.Build(context.HookLineText, context.FullStoryText, context.StoryLineTexts);
        var finalSceneUnderstanding = _sceneVision.Analyze(context, analyzedNodes);
        // Must run before either BuildScores call, because the scene theme and driver hints change
        // the fit scores there.
        MergeSceneUnderstandingHints(context, finalSceneUnderstanding);
        var sceneHeuristics1 = sequenceCluster.OpeningHeuristics;
        var sceneHeuristics2 = sequenceCluster.BuildHeuristics;
        var sceneHeuristics3 = sequenceCluster.PayoffHeuristics;
        var explorationFocus = _sceneFocusClassifier.Classify(narrative, image1, image2, image3, sceneHeuristics1, sceneHeuristics2, sceneHeuristics3);

        // Use narration-aware timing when available.
        var timing = context.NarrationTiming != null
            ? _timingV2.Analyze(context, narrative, segments, actionContract: null, emitLog: false)
            : _timing.Analyze(
                context.AudioDurationSeconds,
                context.ExistingBeat1Seconds,
                context.ExistingBeat2Seconds,
                context.ExistingBeat3Seconds,
                !string.IsNullOrWhiteSpace(context.VoiceoverPath),
                0,
                narrative.EarlyNarrativeImportanceScore,
                segments,
                actionContract: null,
                emitLog: false);
        // First pass: timing was computed without an action contract and with zero curiosity on
        // the fallback path. Scores are built without a log entry, and a draft contract is built
        // only to feed the second timing pass.
        var scores = BuildScores(context, image1, image2, image3, narrative, timing, emitLog: false);
        var actionContract = _contracts.Build(context, narrative, segments, timing, scores, image1, image2, image3, sceneHeuristics1, sceneHeuristics2, sceneHeuristics3, explorationFocus);
        // Second timing pass: it now has the draft contract and, on the fallback path, the
        // first-pass curiosity score. Only this pass writes its log.
        timing = context.NarrationTiming != null
            ? _timingV2.Analyze(context, narrative, segments, actionContract, emitLog: true)
            : _timing.Analyze(
                context.AudioDurationSeconds,
                context.ExistingBeat1Seconds,
                context.ExistingBeat2Seconds,
                context.ExistingBeat3Seconds,
                !string.IsNullOrWhiteSpace(context.VoiceoverPath),
                scores.CuriosityPotentialScore,
                narrative.EarlyNarrativeImportanceScore,
                segments,
                actionContract,
                emitLog: true);
        // Scores are rebuilt from the refined timing with logging on. The contract is then rebuilt
        // from those scores, and this second contract is the one used from here on.
        scores = BuildScores(context, image1, image2, image3, narrative, timing);
        actionContract = _contracts.Build(context, narrative, segments, timing, scores, image1, image2, image3, sceneHeuristics1, sceneHeuristics2, sceneHeuristics3, explorationFocus);
        // The scene owner plan is built from the final contract and scene understanding.
        // ApplyToContract then receives that same contract, so any change it makes is what
        // hypothesis ranking and suggestion building read.
        var sceneOwnerPlan = _authority.BuildSceneOwnerPlan(context, narrative, scores, image1, image2, image3, sceneHeuristics1, sceneHeuristics2, sceneHeuristics3, explorationFocus, actionContract, finalSceneUnderstanding);
        _authority.ApplyToContract(sceneOwnerPlan, actionContract);

        Log.Information(
            "[HOOK_SCENE_ARC] Card={CardId} Arc={Arc} Nodes={NodeCount} Phases={PhaseCount} Deltas={DeltaCount}",
            context.CardId,
            sceneOwnerPlan.SceneArcPlan?.BuildCompactSummary() ?? "<none>",
            sceneOwnerPlan.SceneArcPlan?.NodeCount ?? context.ResolvedNodeCount,
            sceneOwnerPlan.SceneArcPlan?.Phases.Count ?? 0,
            sceneOwnerPlan.SceneArcPlan?.ImageDeltas.Count ?? 0);

        // The filmic decision uses the analyzed nodes and the final timing, so it runs after the
        // second timing pass.
        var filmicDecision = _filmicDecisionEngine.Build(context.CardId, analyzedNodes, narrative, timing);
        Log.Information(
            "[HOOK_CONTRACT_V2] Card={CardId} Primary={Primary} Confidence={Confidence:F3} Decisiveness={Decisiveness:F3} Events={Events} Targets={Targets} Risks={Risks}",
            context.CardId,
            actionContract.PrimaryFamily,
            actionContract.Confidence,
            actionContract.Decisiveness,
            actionContract.Events.Count,
            actionContract.TargetWishes.Count,
            actionContract.Risks.Count);

        // UsedSequenceBootstrap records whether any analyzed nodes existed, which is the same test
        // that decided whether context nodes were replaced.
        var result = new HookRunResult
        {
            Context = context,
            Scores = scores,
            Image1 = image1,
            Image2 = image2,
            Image3 = image3,
            Narrative = narrative,
            Timing = timing,
            ActionContract = actionContract,
            NarrationTiming = context.NarrationTiming,
            TimingSourceSummary = context.NarrationTimingSourceSummary,
            StoryNodes = analyzedNodes,
            FilmicDecision = filmicDecision,
            UsedSequenceBootstrap = analyzedNodes.Count > 0
        };

        // Diagnostics are appended in a fixed order: scene understanding, scene arc, director
        // contract, and last the entries from FinalizeResultDiagnostics.
        CollectSceneUnderstandingDiagnostics(result, finalSceneUnderstanding);
        if (sceneOwnerPlan.SceneArcPlan is not null)
        {
            result.Diagnostics.Add("Scene arc: " + sceneOwnerPlan.SceneArcPlan.BuildCompactSummary());
        }
        AppendDirectorDiagnosticContract(result, actionContract, sceneOwnerPlan);

        // The ranked list puts unrejected entries first. The authority decision is built from the
        // whole list before any suggestion is created.
        var rankedHypotheses = BuildRankedHypotheses(context, actionContract, scores, filmicDecision);
        var authorityDecision = _authority.BuildDecision(context, timing, actionContract, sceneOwnerPlan, rankedHypotheses, filmicDecision);
        result.AuthorityDecision = authorityDecision;
        // Every rejected hypothesis is recorded, including those rejected only because the hook
        // type was locked to another strategy.
        foreach (var item in rankedHypotheses.Where(x => x.RejectedReason is not null))
        {
            result.RejectedStrategies.Add($"{DescribeHypothesis(item)}: {item.RejectedReason}");
        }

        var suggestionRank = 1;
        // At most the top three unrejected hypotheses become suggestions, ranked 1, 2 and 3 in
        // list order. Each one builds its own plan from the shared inputs.
        foreach (var item in rankedHypotheses.Where(x => x.RejectedReason is null).Take(3))
        {
            result.Suggestions.Add(CreateSuggestion(context, scores, timing, narrative, segments, image1, image2, image3, sceneHeuristics3, explorationFocus, actionContract, finalSceneUnderstanding, sceneOwnerPlan, filmicDecision, authorityDecision, item.Type, item.Family, suggestionRank));
            suggestionRank++;
        }

        // When every hypothesis is rejected, or none exist, one fallback suggestion built from the
        // authority's primary type and family takes rank 1.
        if (result.Suggestions.Count == 0)
        {
            result.Suggestions.Add(CreateFallbackSuggestion(context, scores, timing, actionContract, sceneOwnerPlan, filmicDecision, authorityDecision, analyzedNodes));
        }

        // Finalization sets SelectedPlan to the first suggestion and can throw when the authority
        // decision is locked, so the result is returned only after that check passes.
        FinalizeResultDiagnostics(result, context, narrative, scores, timing, actionContract, authorityDecision, analyzedNodes, filmicDecision);
        return result;
    }

    /// <summary>
    /// Builds one ranked suggestion in a fixed order: authority draft, placement, atmosphere,
    /// micro-life, scene overrides, monster payoff, contract summaries, filmic projection,
    /// warnings, authority finalization and execution plan. Later steps overwrite fields set by
    /// earlier ones, so reordering changes the output.
    /// </summary>
    private HookSuggestion CreateSuggestion(
        HookEngineContext context,
        HookScoreSet scores,
        HookTimingDescriptor timing,
        HookNarrativeDescriptor narrative,
        IReadOnlyList<HookNarrativeSegment> segments,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        HookActionContract actionContract,
        ScenePackUnderstanding sceneUnderstanding,
        SceneUnderstandingPlan sceneOwnerPlan,
        FilmicDecisionContract filmicDecision,
        HookAuthorityDecision authorityDecision,
        HookType hookType,
        HookStrategyFamily family,
        int suggestionRank)
    {
        var plan = _authority.BuildAuthorizedDraft(authorityDecision, hookType, family, context, scores, timing, actionContract, sceneOwnerPlan);
        // Placement depends on the hook type, so each suggestion rank computes its own anchors
        // even though the images are shared.
        var placement = _placement.Build(context, image1, image2, image3, segments, hookType);
        // Atmosphere takes the motion and accent anchors from placement, so placement must be
        // computed first.
        var atmosphere = _atmosphere.Build(context, narrative, image1, image2, image3, segments, placement.MotionAnchor, placement.AccentAnchor);
        // Each anchor's X, Y and radius are copied into flat plan fields; there are four anchors:
        // motion, reveal 1→2, reveal 2→3 and accent.
        plan.MotionAnchorX = placement.MotionAnchor.X;
        plan.MotionAnchorY = placement.MotionAnchor.Y;
        plan.MotionAnchorRadius = placement.MotionAnchor.Radius;
        plan.Reveal12AnchorX = placement.RevealAnchor12.X;
        plan.Reveal12AnchorY = placement.RevealAnchor12.Y;
        plan.Reveal12Radius = placement.RevealAnchor12.Radius;
        plan.Reveal23AnchorX = placement.RevealAnchor23.X;
        plan.Reveal23AnchorY = placement.RevealAnchor23.Y;
        plan.Reveal23Radius = placement.RevealAnchor23.Radius;
        plan.AccentAnchorX = placement.AccentAnchor.X;
        plan.AccentAnchorY = placement.AccentAnchor.Y;
        plan.AccentRadius = placement.AccentAnchor.Radius;
        // Transition and fade durations are copied from placement's suggestions, which overwrites
        // whatever the authority draft held.
        plan.Transition12DurationSeconds = placement.SuggestedTransition12DurationSeconds;
        plan.Transition23DurationSeconds = placement.SuggestedTransition23DurationSeconds;
        plan.RevealFadeSeconds = placement.SuggestedRevealFadeSeconds;
        plan.TransitionFadeSeconds = placement.SuggestedTransitionFadeSeconds;
        plan.PlacementSummary = placement.PlacementSummary;
        // ToList copies the segment list, so later changes to the plan's list do not affect the
        // shared segments or other suggestions.
        plan.NarrativeSegments = segments.ToList();
        // The planner's return value replaces the plan, so later steps work on whatever instance
        // micro-life hands back.
        plan = _microLife.Apply(plan, context, atmosphere);
        ApplySceneUnderstandingPlanOverrides(plan, sceneUnderstanding, family);
        plan = _monsterPayoff.Apply(plan, context, narrative, image3, heuristics3, focus, actionContract, timing);
        // The hash is taken after the monster payoff step. It is computed again in
        // AttachMasterOnlyExecutionPlan after finalization, and that later value is the one used.
        plan.PlanHash = HookPlanBuilder.ComputePlanHash(plan);
        Log.Information("[HOOK_MONSTER_PAYOFF] Card={CardId} Enabled={Enabled} Effect={EffectId} Reason={Reason}",
            context.CardId,
            plan.MonsterPayoffSignatureEnabled,
            plan.Beat3EffectId ?? "<null>",
            plan.MonsterPayoffSignatureReason ?? string.Empty);
        plan.StrategyFamilyLabel = family.ToString();
        plan.ActionContractSummary = actionContract.Summary;
        plan.DecisivenessScore = actionContract.Decisiveness;
        // Top four target wishes by confidence, for example "Kind 0.91 • Kind 0.72"; with no
        // wishes this is an empty string.
        plan.TargetWishSummary = string.Join(" • ", actionContract.TargetWishes.OrderByDescending(x => x.Confidence).Take(4).Select(x => $"{x.Kind} {x.Confidence:0.00}"));
        // Top three risks by severity in the same "Kind value" format, joined with " • ".
        plan.RiskSummary = string.Join(" • ", actionContract.Risks.OrderByDescending(x => x.Severity).Take(3).Select(x => $"{x.Kind} {x.Severity:0.00}"));
        // Names the two highest-scoring hypotheses of other families, so the plan can show its
        // nearest alternatives.
        plan.AlternativeSummary = string.Join(
            " • ",
            actionContract.Hypotheses
                .Where(x => x.Family != family)
                .OrderByDescending(x => x.Score)
                .Take(2)
                .Select(x => $"{x.Family} {x.Score:0.00}"));

        // Inserting at positions 0 and 1 moves any scene-understanding reason added earlier down
        // to position 2.
        plan.WhyThisSuggestion.Insert(0, $"V2 strategy family: {family}.");
        plan.WhyThisSuggestion.Insert(1, $"Decision strength: confidence {actionContract.Confidence:0.00}, decisiveness {actionContract.Decisiveness:0.00}.");
        // Only the first two forbidden interpretations are appended, at the end of the reason
        // list.
        if (actionContract.ForbiddenInterpretations.Count > 0)
        {
            plan.WhyThisSuggestion.Add("Forbidden: " + string.Join(" • ", actionContract.ForbiddenInterpretations.Take(2)));
        }
        // Only the first node decision and the first sequence relation are quoted; the projector
        // below receives the whole decision.
        if (filmicDecision is not null && filmicDecision.NodeDecisions.Count > 0)
        {
            var topNode = filmicDecision.NodeDecisions[0];
            plan.WhyThisSuggestion.Add($"Filmic role: {topNode.SceneRole.Kind}.");
            if (!string.IsNullOrWhiteSpace(filmicDecision.SelectedHookStrategy))
            {
                plan.WhyThisSuggestion.Add("Filmic hook strategy: " + filmicDecision.SelectedHookStrategy + ".");
            }
            if (filmicDecision.SequenceRelations.Count > 0)
            {
                plan.WhyThisSuggestion.Add($"Filmic sequence relation: {filmicDecision.SequenceRelations[0].RelationType}.");
            }
        }
        // Nodes are copied into a new list, or null when the context has none.
        _filmicPlanProjector.Apply(plan, filmicDecision, context.VisualStoryNodes?.Cast<VisualStoryNode>().ToList());
        // Warnings read plan.Beat1Seconds and plan.Beat3Seconds as they stand before FinalizePlan.
        plan.Warnings = BuildWarnings(context, scores, timing, hookType, plan);

        plan = _authority.FinalizePlan(plan, authorityDecision, hookType, family, sceneOwnerPlan, actionContract, suggestionRank);
        // The stage label identifies the rank and strategy in logs, for example
        // "suggestion:2:EnvironmentalOmen/DepthSlip".
        plan = AttachMasterOnlyExecutionPlan(plan, context, timing, $"suggestion:{suggestionRank}:{family}/{hookType}");

        return new HookSuggestion
        {
            Rank = suggestionRank,
            Plan = plan,
            Summary = plan.Explanation,
            IntensityBadge = plan.OpeningIntensity,
            BeatSummary = plan.BeatSummary,
            DecisionSummary = _planAdvisor.BuildDecisionSummary(actionContract)
        };
    }

    /// <summary>
    /// A reduced build that uses the authority's primary type and family. It skips placement,
    /// atmosphere, micro-life, scene overrides and monster payoff, but still projects filmic data,
    /// finalizes with rank 1 and attaches an execution plan.
    /// </summary>
    private HookSuggestion CreateFallbackSuggestion(HookEngineContext context, HookScoreSet scores, HookTimingDescriptor timing, HookActionContract actionContract, SceneUnderstandingPlan sceneOwnerPlan, FilmicDecisionContract filmicDecision, HookAuthorityDecision authorityDecision, IReadOnlyList<VisualStoryNode> analyzedNodes)
    {
        var hookType = authorityDecision.PrimaryHookType;
        var family = authorityDecision.PrimaryFamily;
        var plan = _authority.BuildAuthorizedDraft(authorityDecision, hookType, family, context, scores, timing, actionContract, sceneOwnerPlan);
        _filmicPlanProjector.Apply(plan, filmicDecision, analyzedNodes);
        plan.Warnings = BuildWarnings(context, scores, timing, hookType, plan);
        plan = _authority.FinalizePlan(plan, authorityDecision, hookType, family, sceneOwnerPlan, actionContract, 1);
        plan = AttachMasterOnlyExecutionPlan(plan, context, timing, $"fallback:{family}/{hookType}");

        return new HookSuggestion
        {
            Rank = 1,
            Plan = plan,
            Summary = plan.Explanation,
            IntensityBadge = plan.OpeningIntensity,
            BeatSummary = plan.BeatSummary,
            DecisionSummary = _planAdvisor.BuildDecisionSummary(actionContract)
        };
    }

    /// <summary>
    /// Returns the candidate strategies in final order, as tuples of legacy hook type, family,
    /// score in the range 0 to 1 and rejected reason (null when usable).
    /// </summary>
    private List<(HookType Type, HookStrategyFamily Family, double Score, string? RejectedReason)> BuildRankedHypotheses(
        HookEngineContext context,
        HookActionContract contract,
        HookScoreSet scores,
        FilmicDecisionContract filmicDecision)
    {
        var ranked = new List<(HookType Type, HookStrategyFamily Family, double Score, string? RejectedReason)>();
        // Hypotheses are read highest score first, with family as the tie-break, so equal scores
        // keep a stable order.
        foreach (var hypothesis in contract.Hypotheses.OrderByDescending(x => x.Score).ThenBy(x => x.Family))
        {
            var mapped = _planAdvisor.MapToLegacyHookType(hypothesis.Family);
            // Only hypotheses flagged as rejected carry a reason; every other one gets null, which
            // counts as usable.
            var rejected = hypothesis.IsRejected ? hypothesis.RejectedReason : null;
            ranked.Add((mapped, hypothesis.Family, hypothesis.Score, rejected));
        }

        // With no contract hypotheses, the four fixed hook-type rankings are used instead, all
        // with the Unknown family.
        if (ranked.Count == 0)
        {
            foreach (var item in RankHookTypes(context, scores))
            {
                ranked.Add((item.Type, HookStrategyFamily.Unknown, item.Score, item.RejectedReason));
            }
        }

        // A lock needs both the flag and a value. Non-matching types are scaled to 1% and marked
        // rejected, for example 0.70 becomes 0.007, which puts them below every usable entry.
        if (context.LockHookType)
        {
            if (context.LockedHookType.HasValue)
            {
                for (var i = 0; i < ranked.Count; i++)
                {
                    if (ranked[i].Type != context.LockedHookType.Value)
                    {
                        ranked[i] = (ranked[i].Type, ranked[i].Family, ranked[i].Score * 0.01, "hook type locked to another strategy");
                    }
                }
            }
        }

        // Filmic adjustments change only usable entries, so locked-out and rejected ones keep
        // their scores. Every entry is still clamped to the range 0 to 1.
        if (filmicDecision is not null)
        {
            var preferredFamilies = ResolvePreferredFamilies(filmicDecision);
            var hasContradiction = filmicDecision.SequenceRelations.Any(x => x.RelationType == VisualSequenceRelationKind.Contradiction);
            var hasPayoffIgnition = filmicDecision.SequenceRelations.Any(x => x.RelationType == VisualSequenceRelationKind.PayoffIgnition);
            for (var i = 0; i < ranked.Count; i++)
            {
                var score = ranked[i].Score;
                var rejected = ranked[i].RejectedReason;
                if (rejected is null)
                {
                    // A preferred family gains 0.08. Other known families lose 0.015, but only
                    // when some preference exists. For example, a preferred EnvironmentalOmen at
                    // 0.90 with a contradiction relation becomes 0.90 + 0.08 + 0.03 = 1.01,
                    // clamped to 1.0.
                    if (preferredFamilies.Contains(ranked[i].Family))
                    {
                        score += 0.08;
                    }
                    else if (preferredFamilies.Count > 0 && ranked[i].Family != HookStrategyFamily.Unknown)
                    {
                        score -= 0.015;
                    }

                    if (hasContradiction && ranked[i].Family == HookStrategyFamily.EnvironmentalOmen)
                    {
                        score += 0.03;
                    }

                    if (hasPayoffIgnition && ranked[i].Family == HookStrategyFamily.PayoffProtection)
                    {
                        score += 0.04;
                    }
                }

                ranked[i] = (ranked[i].Type, ranked[i].Family, Clamp01(score), rejected);
            }
        }

        // Sorting true before false puts usable entries first, then higher scores, then lower hook
        // type values for ties.
        return ranked
            .OrderByDescending(x => x.RejectedReason is null)
            .ThenByDescending(x => x.Score)
            .ThenBy(x => x.Type)
            .ToList();
    }

    /// <summary>
    /// Maps the filmic strategy text and node roles to preferred families. Matching uses
    /// case-insensitive substrings, so one text can add several families. For example, "Threshold
    /// Watcher" adds ThresholdLightTension, DoorRevealSuspense and PresenceBehindSubject.
    /// </summary>
    private static HashSet<HookStrategyFamily> ResolvePreferredFamilies(FilmicDecisionContract filmicDecision)
    {
        var preferred = new HashSet<HookStrategyFamily>();
        if (filmicDecision is null)
        {
            return preferred;
        }

        var selected = filmicDecision.SelectedHookStrategy ?? string.Empty;
        if (selected.Contains("Reflection", StringComparison.OrdinalIgnoreCase))
        {
            preferred.Add(HookStrategyFamily.ReflectionMismatch);
        }

        if (selected.Contains("Threshold", StringComparison.OrdinalIgnoreCase) ||
            selected.Contains("Corridor", StringComparison.OrdinalIgnoreCase))
        {
            preferred.Add(HookStrategyFamily.ThresholdLightTension);
            preferred.Add(HookStrategyFamily.DoorRevealSuspense);
        }

        if (selected.Contains("Ocular", StringComparison.OrdinalIgnoreCase) ||
            selected.Contains("Watcher", StringComparison.OrdinalIgnoreCase) ||
            selected.Contains("Presence", StringComparison.OrdinalIgnoreCase))
        {
            preferred.Add(HookStrategyFamily.PresenceBehindSubject);
        }

        if (selected.Contains("Surface", StringComparison.OrdinalIgnoreCase) ||
            selected.Contains("Environmental", StringComparison.OrdinalIgnoreCase) ||
            selected.Contains("False Calm", StringComparison.OrdinalIgnoreCase))
        {
            preferred.Add(HookStrategyFamily.EnvironmentalOmen);
        }

        // Any node in the role PartialReveal, AmbiguousAnomaly or EerieWrongness adds
        // PayoffProtection, whatever the strategy text says.
        if (filmicDecision.NodeDecisions.Any(x =>
                x.SceneRole.Kind == FilmicSceneRoleKind.PartialReveal ||
                x.SceneRole.Kind == FilmicSceneRoleKind.AmbiguousAnomaly ||
                x.SceneRole.Kind == FilmicSceneRoleKind.EerieWrongness))
        {
            preferred.Add(HookStrategyFamily.PayoffProtection);
        }

        return preferred;
    }

    private void FinalizeResultDiagnostics(
        HookRunResult result,
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookScoreSet scores,
        HookTimingDescriptor timing,
        HookActionContract actionContract,
        HookAuthorityDecision authorityDecision,
        IReadOnlyList<VisualStoryNode> analyzedNodes,
        FilmicDecisionContract filmicDecision)
    {
        // The lock check runs before SelectedPlan is assigned, so a failing run throws without
        // setting a selected plan.
        if (authorityDecision.IsLocked)
        {
            var missingExecutionPlan = result.Suggestions.Any(x => x?.Plan?.HookExecutionPlan is null);
            if (missingExecutionPlan)
            {
                throw new InvalidOperationException(
                    "[HOOK_EXEC_PLAN_MISSING] Authority decision is locked but one or more generated suggestions still have no HookExecutionPlan. " +
                    "Fix=Keep HookEngineService master-first and forbid compatibility-only authority suggestions.");
            }
        }

        // The selected plan is always the first suggestion's plan, which is rank 1 or the
        // fallback.
        result.SelectedPlan = result.Suggestions.FirstOrDefault()?.Plan;
        result.Diagnostics.Add($"Primary strategy: {actionContract.PrimaryFamily}");
        AppendExecutionPlanDiagnostics(result, result.SelectedPlan);
        if (actionContract.DeliveryContract != null)
        {
            result.Diagnostics.Add($"Primary delivery: {actionContract.DeliveryContract.DeliveryPackId}/{actionContract.DeliveryContract.PrimaryDeliveryClass} Truth={actionContract.DeliveryContract.TruthState}");
        }
        result.Diagnostics.Add("Action contract: " + actionContract.Summary);
        result.Diagnostics.Add($"Scene 2 fit: {scores.Scene1ToScene2CompositionMatchScore:0.00}");
        result.Diagnostics.Add($"Reveal compatibility: {scores.RevealCompatibilityScore12:0.00}");
        result.Diagnostics.Add($"Curiosity potential: {scores.CuriosityPotentialScore:0.00}");
        result.Diagnostics.Add($"Retention potential: {scores.RetentionPotentialScore:0.00}");
        result.Diagnostics.Add($"Beat advice: {timing.SuggestedBeat1Seconds:0.0}s / {timing.SuggestedBeat2Seconds:0.0}s / {timing.SuggestedBeat3Seconds:0.0}s");
        // The label reads "cue-driven" or "fallback", with " + StoryTimingUnitV2-light" appended
        // when the context flag is on, for example "cue-driven + StoryTimingUnitV2-light".
        result.Diagnostics.Add($"Timing mode: {(timing.CueDrivenTimingUsed ? "cue-driven" : "fallback")}{(context.UseStoryTimingUnitV1 ? " + StoryTimingUnitV2-light" : string.Empty)}");
        result.Diagnostics.Add($"Cue reasons: {timing.Beat1Reason} | {timing.Beat2Reason} | {timing.Beat3Reason}");
        result.Diagnostics.Add("Narrative events: " + narrative.NarrativeEventsSummary);
        result.Diagnostics.Add($"Narrative core: {narrative.PrimarySubject}/{narrative.PrimaryAction}/{narrative.PrimaryObject}");
        result.Diagnostics.Add("Placement mode: local-anchor heuristics");
        result.Diagnostics.Add("Sequence family: " + (result.SelectedPlan?.SequenceFamily ?? "<none>"));
        result.Diagnostics.Add("Authority: " + authorityDecision.Summary);
        result.Diagnostics.Add("Authority primary reason: " + authorityDecision.PrimaryReason);
        result.Diagnostics.Add("Micro-Life: " + (context.EnableMicroLife ? "enabled" : "disabled"));
        result.Diagnostics.Add($"Threshold cue: {scores.ThresholdCueScore:0.00}");
        result.Diagnostics.Add($"Destination leak already visible: {scores.DestinationLeakAlreadyVisibleScore:0.00}");
        // Formatting a null value in the interpolation gives an empty value after the colon when
        // no plan was selected.
        result.Diagnostics.Add($"Transition softness: {result.SelectedPlan?.TransitionSoftness:0.00}");
        result.Diagnostics.Add("Target wishes: " + string.Join(" • ", actionContract.TargetWishes.OrderByDescending(x => x.Confidence).Take(4).Select(x => $"{x.Kind} {x.Confidence:0.00}")));
        // Timing unit lines are written only when the flag is on and the narration timing actually
        // holds units. At most six summary lines are included.
        if (context.UseStoryTimingUnitV1 && (context.NarrationTiming?.StoryTimingUnits?.HasUnits ?? false))
        {
            var storyTimingUnits = context.NarrationTiming!.StoryTimingUnits!;
            result.Diagnostics.Add($"StoryTimingUnit mode: V2-light ({storyTimingUnits.Units.Count} units)");
            if (!string.IsNullOrWhiteSpace(storyTimingUnits.CompactSummary))
            {
                result.Diagnostics.Add("StoryTimingUnit summary: " + storyTimingUnits.CompactSummary);
            }
            foreach (var line in storyTimingUnits.SummaryLines.Take(6))
            {
                result.Diagnostics.Add("StoryTimingUnit: " + line);
            }
        }
        // Filmic diagnostics are written only when analyzed nodes exist, so a run without nodes
        // omits them even when a filmic decision exists.
        if (analyzedNodes.Count > 0)
        {
            result.Diagnostics.Add($"Visual story nodes: {analyzedNodes.Count}");
            CollectFilmicDiagnostics(result, filmicDecision);
        }
        Log.Information(
            "[HOOK_RUN_DONE] Card={CardId} Suggestions={Count} Best={Best} Strategy={Strategy} Confidence={Confidence:F3} Decisiveness={Decisiveness:F3} Retention={Retention:F3} Nodes={NodeCount}",
            context.CardId,
            result.Suggestions.Count,
            result.SelectedPlan?.HookType,
            actionContract.PrimaryFamily,
            actionContract.Confidence,
            actionContract.Decisiveness,
            scores.RetentionPotentialScore,
            analyzedNodes.Count);
    }

    /// <summary>
    /// Derives every score in the range 0 to 1 from the three cluster descriptors, narrative,
    /// timing and scene hints. Values that pass through WeightedSum or Clamp01 stay in that range.
    /// Generate calls this twice; the first call passes emitLog false, so only the second writes
    /// the HOOK_SCORES log.
    /// </summary>
    private HookScoreSet BuildScores(
        HookEngineContext context,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookNarrativeDescriptor narrative,
        HookTimingDescriptor timing,
        bool emitLog = true)
    {
        // Face presence is the strongest of the three clusters, so one face-heavy cluster is
        // enough.
        var face = Clamp01(Math.Max(image1.FacePresenceProxy, Math.Max(image2.FacePresenceProxy, image3.FacePresenceProxy)));
        // Eye focus is scaled by face presence, so a run with no face scores 0. For example, eye
        // 0.8, center 0.5 and face 0.4 give (0.40 + 0.15 + 0.08) × 0.4 = 0.252.
        var eye = WeightedSum([image1.EyeFocusProxy, image1.CenterEnergy, face], [0.5, 0.3, 0.2]) * face;
        var depth = WeightedSum([image1.DepthOpportunity, image2.DepthOpportunity, image3.DepthOpportunity, image1.EdgeDensity], [0.35, 0.25, 0.2, 0.2]);
        var leak = WeightedSum([image1.LeakSurface, image1.DarkEdgeCoverage, image1.LowDetailRegionRatio, image1.Contrast, image1.EdgeDensity], [0.25, 0.2, 0.2, 0.2, 0.15]);
        var reflection = WeightedSum([image1.ReflectionOpportunity, image2.ReflectionOpportunity, image1.SymmetryScore], [0.45, 0.35, 0.2]);
        var compositionMatch12 = CompareComposition(image1, image2);
        var compositionMatch23 = CompareComposition(image2, image3);
        // Each match score is 1 minus the gap between two clusters, so identical contrast gives 1.
        var contrastMatch12 = 1 - Math.Abs(image1.Contrast - image2.Contrast);
        var contrastMatch23 = 1 - Math.Abs(image2.Contrast - image3.Contrast);
        // Natural contrast peaks when the contrast match is 0.6. A match of 1.0 gives 1 - 0.4 /
        // 0.6 ≈ 0.33, and a match of 0 gives 0, so a small change in contrast across the cut
        // scores highest.
        var contrastNatural12 = 1 - (Math.Abs(contrastMatch12 - 0.6) / 0.6);
        var contrastNatural23 = 1 - (Math.Abs(contrastMatch23 - 0.6) / 0.6);
        var edgeMatch12 = 1 - Math.Abs(image1.EdgeDensity - image2.EdgeDensity);
        var edgeMatch23 = 1 - Math.Abs(image2.EdgeDensity - image3.EdgeDensity);
        var darkEdgeMatch12 = 1 - Math.Abs(image1.DarkEdgeCoverage - image2.DarkEdgeCoverage);
        var darkEdgeMatch23 = 1 - Math.Abs(image2.DarkEdgeCoverage - image3.DarkEdgeCoverage);
        // Reveal 1→2 uses the combined opening leak score, while reveal 2→3 uses the build
        // cluster's raw leak surface.
        var reveal12 = WeightedSum([compositionMatch12, leak, Clamp01(contrastNatural12), Clamp01(edgeMatch12), Clamp01(darkEdgeMatch12)], [0.30, 0.20, 0.15, 0.20, 0.15]);
        var reveal23 = WeightedSum([compositionMatch23, image2.LeakSurface, Clamp01(contrastNatural23), Clamp01(edgeMatch23), Clamp01(darkEdgeMatch23)], [0.30, 0.20, 0.15, 0.20, 0.15]);
        var narrativeHook = WeightedSum([narrative.MysteryScore, narrative.ShockScore, narrative.DiscoveryScore, narrative.UnresolvedPremiseScore, narrative.PayoffDependencyScore], [0.28, 0.18, 0.22, 0.17, 0.15]);
        var narrativeClarity = WeightedSum([narrative.ReadabilityScore, narrative.PremiseRecognizabilityScore, narrative.SubjectActionObjectScore, Inverse(narrative.ExcessAmbiguityScore)], [0.25, 0.30, 0.30, 0.15]);
        var earlyEmphasis = WeightedSum([timing.EarlyAudioPeakScore, timing.EarlySpeechEnergyScore, narrative.EarlyNarrativeImportanceScore], [0.35, 0.30, 0.35]);
        // Delay is counted only when an existing Beat 1 falls after the suggestion, scaled over
        // 1.2 seconds. For example, 2.6 s against a suggested 2.0 s gives 0.5; an earlier or
        // missing beat gives 0.
        var beat1Delay = 0d;
        beat1Delay = Clamp01(Math.Max(beat1Delay, ((context.ExistingBeat1Seconds ?? timing.SuggestedBeat1Seconds) - timing.SuggestedBeat1Seconds) / 1.2));
        // Inverse(0.3) adds a fixed 0.7 at weight 0.2, that is 0.14 of the total.
        var revealReadability = WeightedSum([compositionMatch12, Clamp01(1 - Math.Abs(contrastMatch12 - 0.6)), Inverse(0.3), Clamp01((image1.CenterEnergy + image2.CenterEnergy) * 0.5)], [0.3, 0.2, 0.2, 0.3]);
        // Confusion grows with unclear narrative and with subject movement between opening and
        // build. For example, clarity 0.6 and a shift of 0.2 in X and 0.1 in Y give 0.18 + 0.06 +
        // 0.025 = 0.265.
        var confusionRisk = Clamp01(Inverse(narrativeClarity) * 0.45 + Math.Abs(image1.SubjectX - image2.SubjectX) * 0.3 + Math.Abs(image1.SubjectY - image2.SubjectY) * 0.25);
        // Avoiding hard cuts feeds Inverse(0.95) = 0.05 instead of Inverse(0.4) = 0.6 at weight
        // 0.35. That lowers reveal danger by about 0.19, all else equal.
        var revealDanger = WeightedSum([Inverse(leak), Inverse(context.AvoidHardCuts ? 0.95 : 0.4), confusionRisk], [0.4, 0.35, 0.25]);
        var thresholdCue = ComputeThresholdCue(narrative, image1, image2);
        var destinationLeakAlreadyVisible = ComputeDestinationLeakAlreadyVisible(narrative, image1, image2, compositionMatch12, reveal12);
        // Reveal 1→2 appears twice, so it carries a combined weight of 0.40.
        var hiddenFit = WeightedSum([reveal12, revealReadability, reveal12, narrativeHook, Inverse(revealDanger), Inverse(confusionRisk)], [0.25, 0.2, 0.15, 0.15, 0.15, 0.1]);
        var uncannyFit = WeightedSum([face, eye, Clamp01(1 - image1.EdgeDensity), narrative.HorrorScore, narrative.SurrealScore, Inverse(0.3)], [0.2, 0.25, 0.2, 0.15, 0.1, 0.1]);
        var depthSlipFit = WeightedSum([depth, Clamp01((image1.EdgeDensity + image2.EdgeDensity) * 0.5), Clamp01((image1.DarkEdgeCoverage + image2.DarkEdgeCoverage) * 0.5), Clamp01(1 - image1.EdgeDensity), narrative.SurrealScore, Inverse(confusionRisk)], [0.28, 0.22, 0.15, 0.10, 0.15, 0.10]);
        var reflectionLeakFit = WeightedSum([reflection, leak, narrative.MysteryScore, narrative.SurrealScore, reveal12, Inverse(confusionRisk)], [0.28, 0.18, 0.16, 0.12, 0.16, 0.10]);

        // Hints come from scene-understanding evidence merged into the context, and each is 0 when
        // absent. Theme hints take effect above 0.30 and driver hints above 0.55.
        var extraMonsterTheme = ReadSceneHint(context, "scene.theme.monster");
        var extraOceanTheme = ReadSceneHint(context, "scene.theme.ocean");
        var extraFireTheme = ReadSceneHint(context, "scene.theme.fire");
        var extraTechTheme = ReadSceneHint(context, "scene.theme.tech");
        var extraReflectionTheme = ReadSceneHint(context, "scene.theme.reflection");
        var extraCorridorTheme = ReadSceneHint(context, "scene.theme.corridor");
        var extraEnvDriver = ReadSceneHint(context, "scene.driver.environment");
        var extraSubjectDriver = ReadSceneHint(context, "scene.driver.subject");
        var extraMonsterPayoff = ReadSceneHint(context, "scene.payoff.monster");

        // The ocean theme raises depth, leak and reflection fit; for example, a hint of 0.6 adds
        // 0.072 to depth and 0.084 to leak. The reveal and hidden scores were computed earlier
        // from the unboosted leak, so they do not change here.
        if (extraOceanTheme > 0.30)
        {
            depth = Clamp01(depth + (extraOceanTheme * 0.12));
            leak = Clamp01(leak + (extraOceanTheme * 0.14));
            reflectionLeakFit = Clamp01(reflectionLeakFit + (extraOceanTheme * 0.10));
            // Inside the ocean branch, uncanny fit rises with the monster payoff hint, not with
            // the ocean hint.
            uncannyFit = Clamp01(uncannyFit + (extraMonsterPayoff * 0.08));
        }

        if (extraFireTheme > 0.30)
        {
            narrativeHook = Clamp01(narrativeHook + (extraFireTheme * 0.08));
            uncannyFit = Clamp01(uncannyFit + (extraFireTheme * 0.12) + (extraMonsterTheme * 0.08));
            depthSlipFit = Clamp01(depthSlipFit + (extraFireTheme * 0.06));
        }

        if (extraTechTheme > 0.30)
        {
            narrativeClarity = Clamp01(narrativeClarity + (extraTechTheme * 0.10));
            reflectionLeakFit = Clamp01(reflectionLeakFit + (extraTechTheme * 0.08));
            // With a strong tech theme, the corridor hint raises hidden fit even when that hint is
            // below the 0.30 corridor threshold further down.
            hiddenFit = Clamp01(hiddenFit + (extraCorridorTheme * 0.06));
        }

        if (extraReflectionTheme > 0.30)
        {
            reflectionLeakFit = Clamp01(reflectionLeakFit + (extraReflectionTheme * 0.12));
        }

        if (extraCorridorTheme > 0.30)
        {
            hiddenFit = Clamp01(hiddenFit + (extraCorridorTheme * 0.10));
        }

        // A strong environment driver moves weight from uncanny fit to hidden fit by fixed
        // amounts.
        if (extraEnvDriver > 0.55)
        {
            hiddenFit = Clamp01(hiddenFit + 0.06);
            uncannyFit = Clamp01(uncannyFit - 0.04);
        }

        if (extraSubjectDriver > 0.55)
        {
            uncannyFit = Clamp01(uncannyFit + 0.06);
        }

        // Exploration clusters are rebuilt from the context's current nodes, which Generate has
        // already replaced with the analyzed ones. Each BuildScores call therefore analyzes the
        // cluster images again.
        var explorationNodes = context.VisualStoryNodes?.Cast<VisualStoryNode>().ToList();
        var explorationCluster = BuildSequenceClusterEvidence(context, explorationNodes);
        var sceneHeuristics1 = explorationCluster.OpeningHeuristics;
        var sceneHeuristics2 = explorationCluster.BuildHeuristics;
        var sceneHeuristics3 = explorationCluster.PayoffHeuristics;
        var focus = _sceneFocusClassifier.Classify(narrative, image1, image2, image3, sceneHeuristics1, sceneHeuristics2, sceneHeuristics3);
        // Exploration reveal and potential are derived from the threshold cue and the visible
        // destination leak. For example, 0.5 and 0.5 give a reveal of 0.29 + 0.36 = 0.65 and a
        // potential of 0.21 + 0.12 = 0.33.
        var explorationReveal = Clamp01((thresholdCue * 0.58) + (destinationLeakAlreadyVisible * 0.72));
        var explorationPotential = Clamp01((thresholdCue * 0.42) + (destinationLeakAlreadyVisible * 0.24));
        var seenToUnseenLeap = Clamp01((thresholdCue * 0.12) + (image1.ReflectionOpportunity * 0.08));
        // Focus modes add extra weight to their matching score: threshold and light modes raise
        // exploration, face mode raises uncanny fit, and reflection mode raises the seen-to-unseen
        // leap.
        if (focus.FocusMode == HookSceneFocusMode.ThresholdDriven || focus.FocusMode == HookSceneFocusMode.LightDriven)
        {
            explorationReveal = Clamp01(explorationReveal + (focus.FocusStrength * 0.24));
            explorationPotential = Clamp01(explorationPotential + (focus.DepthPriority * 0.10) + (focus.ThresholdPriority * 0.12));
        }
        if (focus.FocusMode == HookSceneFocusMode.FaceDriven)
        {
            uncannyFit = Clamp01(uncannyFit + (focus.FacePriority * 0.18));
        }
        if (focus.FocusMode == HookSceneFocusMode.ReflectionDriven)
        {
            seenToUnseenLeap = Clamp01(seenToUnseenLeap + (focus.ReflectionPriority * 0.16));
        }

        // A visible destination counts against a hidden reveal. For example, an exploration reveal
        // of 0.65 lowers hidden fit by 0.182, while depth slip gains from exploration potential.
        hiddenFit = Clamp01(hiddenFit - (explorationReveal * 0.28));
        depthSlipFit = Clamp01(depthSlipFit + (explorationPotential * 0.22));
        reflectionLeakFit = Clamp01(reflectionLeakFit + (seenToUnseenLeap * 0.12));

        // Confidence in the strategy is the gap between the best and second-best fit over 0.25.
        // For example, 0.70 and 0.60 give 0.4, and a tie at the top gives 0.
        var maxFit = Math.Max(hiddenFit, Math.Max(uncannyFit, Math.Max(depthSlipFit, reflectionLeakFit)));
        var secondFit = new[] { hiddenFit, uncannyFit, depthSlipFit, reflectionLeakFit }
            .OrderByDescending(x => x)
            .Skip(1)
            .First();
        var strategyConfidence = Clamp01((maxFit - secondFit) / 0.25);
        var nodeCount = context.ResolvedNodeCount;
        // The node count is capped at three. For example, two nodes with story text give 2/3 × 0.8
        // + 0.2 ≈ 0.73, and three nodes without text give 0.8.
        var narrativeSupport = Clamp01((Math.Min(3, nodeCount) / 3.0 * 0.8) + (context.HasStoryText ? 0.2 : 0));
        // Penalties add up: 0.25 without story text, 0.35 with fewer than two nodes, and 0.2 when
        // reveal 1→2 is below 0.25, for a maximum of 0.8.
        var ambiguityPenalty = Clamp01((context.HasStoryText ? 0 : 0.25) + (nodeCount >= 2 ? 0 : 0.35) + (reveal12 < 0.25 ? 0.2 : 0));
        var confidence = WeightedSum([maxFit, strategyConfidence, narrativeSupport, Inverse(ambiguityPenalty)], [0.35, 0.30, 0.20, 0.15]);
        // The third term equals 0.2 + 0.8 × curiosity. The last term penalizes a Beat 3 past 78%
        // of the audio; for example, 9 s of 10 s gives 1 - 0.12 = 0.88. Math.Max(1, …) keeps a
        // zero duration from dividing by zero.
        var retention = WeightedSum([maxFit, narrativeClarity, Inverse(Inverse(narrativeHook) * 0.8), Inverse(revealDanger), Inverse(Clamp01(timing.SuggestedBeat3Seconds / Math.Max(1, timing.AudioDurationSeconds) - 0.78))], [0.28, 0.22, 0.22, 0.15, 0.13]);
        // Payoff delay scales how far Beat 3 lies past 80% of the audio over the last 20%. For
        // example, 9 s of 10 s gives 0.5, and anything at or before 80% gives 0.
        var payoffDelay = Clamp01((timing.SuggestedBeat3Seconds / Math.Max(1, timing.AudioDurationSeconds) - 0.8) / 0.2);

        if (emitLog)
        {
            Log.Information(
                "[HOOK_SCORES] Curiosity={Curiosity:F3} Clarity={Clarity:F3} Face={Face:F3} Eye={Eye:F3} Depth={Depth:F3} Leak={Leak:F3} Re12={Re12:F3} Re23={Re23:F3} Hidden={Hidden:F3} Uncanny={Uncanny:F3} DepthSlip={DepthSlip:F3} Reflection={Reflection:F3} Threshold={Threshold:F3} DestLeak={DestLeak:F3} Focus={Focus} FocusStrength={FocusStrength:F3} Confidence={Confidence:F3}",
                narrativeHook,
                narrativeClarity,
                face,
                eye,
                depth,
                leak,
                reveal12,
                reveal23,
                hiddenFit,
                uncannyFit,
                depthSlipFit,
                reflectionLeakFit,
                thresholdCue,
                destinationLeakAlreadyVisible,
                focus.FocusMode,
                focus.FocusStrength,
                confidence);
        }

        // Narrative mystery, shock, discovery, surreal and horror scores pass through unchanged;
        // the other fields are the derived values above.
        return new HookScoreSet
        {
            CuriosityPotentialScore = narrativeHook,
            NarrativeClarityScore = narrativeClarity,
            FacePresenceScore = face,
            EyeFocusScore = eye,
            DepthOpportunityScore = depth,
            LeakSurfaceScore = leak,
            ReflectionOpportunityScore = reflection,
            Scene1ToScene2CompositionMatchScore = compositionMatch12,
            Scene2ToScene3CompositionMatchScore = compositionMatch23,
            RevealCompatibilityScore12 = reveal12,
            RevealCompatibilityScore23 = reveal23,
            EarlyEmphasisScore = earlyEmphasis,
            BeatDelayRiskScore = beat1Delay,
            PrematureRevealRiskScore = revealDanger,
            RevealReadabilityScore = revealReadability,
            HiddenRevealFitScore = hiddenFit,
            UncannyFocusFitScore = uncannyFit,
            DepthSlipFitScore = depthSlipFit,
            ReflectionLeakFitScore = reflectionLeakFit,
            SuggestionConfidenceScore = confidence,
            RetentionPotentialScore = retention,
            MysteryScore = narrative.MysteryScore,
            ShockScore = narrative.ShockScore,
            DiscoveryScore = narrative.DiscoveryScore,
            SurrealScore = narrative.SurrealScore,
            HorrorScore = narrative.HorrorScore,
            ThresholdCueScore = thresholdCue,
            DestinationLeakAlreadyVisibleScore = destinationLeakAlreadyVisible,
            PayoffDelayRiskScore = payoffDelay,
            ConfusionRiskScore = confusionRisk
        };
    }

    /// <summary>
    /// Pairs values with weights up to the shorter list and divides by the weights actually used,
    /// so weights need not sum to 1. For example, [1, 0] with [0.3, 0.1] gives 0.3 / 0.4 = 0.75. A
    /// total weight near zero returns 0, and the result is clamped.
    /// </summary>
    private static double WeightedSum(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        var total = 0.0;
        var weightTotal = 0.0;
        var count = Math.Min(values.Count, weights.Count);
        for (var i = 0; i < count; i++)
        {
            total += values[i] * weights[i];
            weightTotal += weights[i];
        }

        if (weightTotal <= 0.0001)
        {
            return 0;
        }

        return Clamp01(total / weightTotal);
    }

    /// <summary>
    /// Input is clamped first, so any value above 1 gives 0 and any value below 0 gives 1.
    /// </summary>
    private static double Inverse(double value)
    {
        return 1d - Clamp01(value);
    }

    /// <summary>
    /// Blends image leak evidence from the opening and build clusters (58%) with narrative
    /// discovery and mystery (42%).
    /// </summary>
    private static double ComputeThresholdCue(HookNarrativeDescriptor narrative, HookImageDescriptor image1, HookImageDescriptor image2)
    {
        var leakSurface = WeightedSum([image1.LeakSurface, image2.LeakSurface, Clamp01((image1.DarkEdgeCoverage + image2.DarkEdgeCoverage) * 0.5), Clamp01((image1.Contrast + image2.Contrast) * 0.5)], [0.32, 0.24, 0.24, 0.20]);
        var narrativeCue = WeightedSum([narrative.DiscoveryScore, narrative.MysteryScore, narrative.PayoffDependencyScore, narrative.UnresolvedPremiseScore], [0.34, 0.24, 0.24, 0.18]);
        return Clamp01((leakSurface * 0.58) + (narrativeCue * 0.42));
    }

    /// <summary>
    /// Scores how much of the next scene already shows in the opening. It combines the opening leak
    /// surface, reveal fit, composition match, discovery and payoff dependency, and the average
    /// contrast.
    /// </summary>
    private static double ComputeDestinationLeakAlreadyVisible(HookNarrativeDescriptor narrative, HookImageDescriptor image1, HookImageDescriptor image2, double scene12, double compat12)
    {
        return Clamp01(WeightedSum(
            [image1.LeakSurface, compat12, scene12, narrative.DiscoveryScore, narrative.PayoffDependencyScore, Clamp01((image1.Contrast + image2.Contrast) * 0.5)],
            [0.24, 0.18, 0.12, 0.18, 0.16, 0.12]));
    }

    /// <summary>
    /// A cluster that does not exist gives 0 composition match, which also pulls down the reveal
    /// scores that use it.
    /// </summary>
    private static double CompareComposition(HookImageDescriptor a, HookImageDescriptor b)
    {
        if (!a.Exists || !b.Exists)
        {
            return 0;
        }

        // Subject distance is normalized by 0.8, and anything at least that far scores 0. For
        // example, (0.5, 0.5) against (0.74, 0.82) is 0.4 apart and scores 0.5.
        var centerDistance = 1d - Math.Min(1d, Math.Sqrt(Math.Pow(a.SubjectX - b.SubjectX, 2) + Math.Pow(a.SubjectY - b.SubjectY, 2)) / 0.8);
        var edgeMatch = 1d - Math.Min(1d, Math.Abs(a.EdgeDensity - b.EdgeDensity));
        var energyMatch = 1d - Math.Min(1d, Math.Abs(a.CenterEnergy - b.CenterEnergy));
        var contrastMatch = 1d - Math.Min(1d, Math.Abs(a.Contrast - b.Contrast));
        return WeightedSum(
            [Clamp01(centerDistance), Clamp01(edgeMatch), Clamp01(energyMatch), Clamp01(contrastMatch)],
            [0.3, 0.25, 0.2, 0.25]);
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0, Math.Min(1, value));
    }

    /// <summary>
    /// Each cluster's paths are analyzed twice, once by the image analyzer and once by the
    /// heuristics analyzer.
    /// </summary>
    private SequenceClusterEvidence BuildSequenceClusterEvidence(HookEngineContext context, IReadOnlyList<VisualStoryNode>? nodes)
    {
        var clusterPaths = ResolveSequenceClusterPaths(context, nodes);
        return new SequenceClusterEvidence
        {
            OpeningDescriptor = AnalyzeImageCluster(clusterPaths.Opening),
            BuildDescriptor = AnalyzeImageCluster(clusterPaths.Build),
            PayoffDescriptor = AnalyzeImageCluster(clusterPaths.Payoff),
            OpeningHeuristics = AnalyzeHeuristicCluster(clusterPaths.Opening),
            BuildHeuristics = AnalyzeHeuristicCluster(clusterPaths.Build),
            PayoffHeuristics = AnalyzeHeuristicCluster(clusterPaths.Payoff)
        };
    }

    /// <summary>
    /// Splits ordered, de-duplicated image paths into opening, build and payoff groups. Clusters
    /// may overlap or repeat a path when there are few images.
    /// </summary>
    private (IReadOnlyList<string> Opening, IReadOnlyList<string> Build, IReadOnlyList<string> Payoff) ResolveSequenceClusterPaths(
        HookEngineContext context,
        IReadOnlyList<VisualStoryNode>? nodes)
    {
        // Node paths are ordered by SequenceIndex. Without nodes, ordered media or image paths are
        // used instead. Duplicates are dropped case-insensitively, and the first occurrence keeps
        // its place.
        var orderedPaths = nodes is { Count: > 0 }
            ? nodes
                .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.SourcePath))
                .OrderBy(x => x.SequenceIndex)
                .Select(x => x.SourcePath!)
            : ResolveOrderedClusterSourcePaths(context);
        var ordered = orderedPaths
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no ordered paths, each cluster is built from representative media anchors and
        // legacy image paths. Later clusters also include earlier images as backups, so build and
        // payoff can share paths with the opening.
        if (ordered.Count == 0)
        {
            var representativeUnits = context.GetRepresentativeStoryMediaUnits();
            var representative1 = representativeUnits.First?.ResolveVisualAnchorPath();
            var representative2 = representativeUnits.Second?.ResolveVisualAnchorPath();
            var representative3 = representativeUnits.Third?.ResolveVisualAnchorPath();

            var opening = FilterClusterPaths(representative1, context.Image1Path);
            var build = FilterClusterPaths(representative2, representative1, context.Image2Path, context.Image1Path);
            var payoff = FilterClusterPaths(representative3, representative2, representative1, context.Image3Path, context.Image2Path, context.Image1Path);
            return (opening, build, payoff);
        }

        // With three or fewer paths, each cluster gets one path. One path fills all three
        // clusters. Two paths give the opening [0], and both build and payoff [1], because
        // round(0.5) goes away from zero.
        if (ordered.Count <= 3)
        {
            return
            (
                new List<string> { ordered[0] },
                new List<string> { ordered[Math.Min(ordered.Count - 1, ResolveRepresentativeNodeIndex(ordered.Count, 0.50))] },
                new List<string> { ordered[^1] }
            );
        }

        // With more than three paths, the cluster size is ceil(n / 3). For n = 7 the opening is
        // 0–2, build is 3 and payoff is 4–6. For n = 4 the opening is 0–1, build is 2 and payoff
        // is 2–3, so the build image is also in the payoff.
        var clusterSize = Math.Max(1, (int)Math.Ceiling(ordered.Count / 3d));
        var buildStart = Math.Max(clusterSize, ordered.Count - clusterSize);
        var buildLength = Math.Max(1, buildStart - clusterSize);
        return
        (
            ordered.Take(clusterSize).ToList(),
            ordered.Skip(clusterSize).Take(buildLength).ToList(),
            ordered.Skip(buildStart).ToList()
        );
    }

    private static IReadOnlyList<string> ResolveOrderedClusterSourcePaths(HookEngineContext context)
    {
        if (context is null)
        {
            return Array.Empty<string>();
        }

        // Media-unit anchor paths come first, de-duplicated case-insensitively. Only when none
        // resolve are the plain ordered image paths used.
        var orderedPaths = context.GetOrderedStoryMediaUnits()
            .Select(x => x?.ResolveVisualAnchorPath())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();
        if (orderedPaths.Count > 0)
        {
            return orderedPaths;
        }

        return context.GetOrderedStoryImagePaths();
    }

    /// <summary>
    /// Merges several images into one descriptor. Most fields are plain averages, while subject
    /// position is weighted by energy. An empty or all-missing cluster gives a default descriptor,
    /// which CompareComposition scores as 0.
    /// </summary>
    private HookImageDescriptor AnalyzeImageCluster(IReadOnlyList<string>? paths)
    {
        if (paths is null || paths.Count == 0)
        {
            return new HookImageDescriptor();
        }

        var descriptors = paths
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => _images.Analyze(x))
            .Where(x => x is not null && x.Exists)
            .ToList();
        if (descriptors.Count == 0)
        {
            return new HookImageDescriptor();
        }

        // Each image's weight has a floor of 0.1, so the sum is positive for any non-empty list.
        // For example, weights 0.1 and 1.9 at SubjectX 0.2 and 0.8 give (0.02 + 1.52) / 2.0 =
        // 0.77.
        var totalEnergy = descriptors.Sum(x => Math.Max(0.1,
            x.CenterEnergy +
            x.FacePresenceProxy +
            x.EyeFocusProxy +
            x.Contrast));
        if (totalEnergy <= 0)
        {
            totalEnergy = descriptors.Count;
        }

        // Path comes from the first analyzed image. Exists is true because only existing
        // descriptors get past the filter.
        return new HookImageDescriptor
        {
            Path = descriptors[0].Path,
            Exists = descriptors.Any(x => x.Exists),
            Width = (int)Math.Round(descriptors.Average(x => x.Width)),
            Height = (int)Math.Round(descriptors.Average(x => x.Height)),
            AspectRatio = descriptors.Average(x => x.AspectRatio),
            AverageLuma = descriptors.Average(x => x.AverageLuma),
            Contrast = descriptors.Average(x => x.Contrast),
            EdgeDensity = descriptors.Average(x => x.EdgeDensity),
            CenterEnergy = descriptors.Average(x => x.CenterEnergy),
            DarkEdgeCoverage = descriptors.Average(x => x.DarkEdgeCoverage),
            LowDetailRegionRatio = descriptors.Average(x => x.LowDetailRegionRatio),
            SubjectX = descriptors.Sum(x => x.SubjectX * Math.Max(0.1, x.CenterEnergy + x.FacePresenceProxy + x.EyeFocusProxy + x.Contrast)) / totalEnergy,
            SubjectY = descriptors.Sum(x => x.SubjectY * Math.Max(0.1, x.CenterEnergy + x.FacePresenceProxy + x.EyeFocusProxy + x.Contrast)) / totalEnergy,
            LeftEnergy = descriptors.Average(x => x.LeftEnergy),
            RightEnergy = descriptors.Average(x => x.RightEnergy),
            TopEnergy = descriptors.Average(x => x.TopEnergy),
            BottomEnergy = descriptors.Average(x => x.BottomEnergy),
            SymmetryScore = descriptors.Average(x => x.SymmetryScore),
            ReflectionOpportunity = descriptors.Average(x => x.ReflectionOpportunity),
            DepthOpportunity = descriptors.Average(x => x.DepthOpportunity),
            LeakSurface = descriptors.Average(x => x.LeakSurface),
            FacePresenceProxy = descriptors.Average(x => x.FacePresenceProxy),
            EyeFocusProxy = descriptors.Average(x => x.EyeFocusProxy)
        };
    }

    /// <summary>
    /// Merges per-image scene heuristics the same way. The hotspot position is weighted by hotspot
    /// score with a floor of 0.05, and the other scores are averaged.
    /// </summary>
    private HookSceneHeuristicSet AnalyzeHeuristicCluster(IReadOnlyList<string>? paths)
    {
        if (paths is null || paths.Count == 0)
        {
            return new HookSceneHeuristicSet();
        }

        var heuristics = paths
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => _sceneHeuristics.Analyze(x))
            .Where(x => x is not null)
            .ToList();
        if (heuristics.Count == 0)
        {
            return new HookSceneHeuristicSet();
        }

        var totalHotspot = heuristics.Sum(x => Math.Max(0.05, x.BrightHotspotScore));
        if (totalHotspot <= 0)
        {
            totalHotspot = heuristics.Count;
        }

        return new HookSceneHeuristicSet
        {
            BrightHotspotX = heuristics.Sum(x => x.BrightHotspotX * Math.Max(0.05, x.BrightHotspotScore)) / totalHotspot,
            BrightHotspotY = heuristics.Sum(x => x.BrightHotspotY * Math.Max(0.05, x.BrightHotspotScore)) / totalHotspot,
            BrightHotspotScore = heuristics.Average(x => x.BrightHotspotScore),
            SmallHighlightCountScore = heuristics.Average(x => x.SmallHighlightCountScore),
            CenterVerticalPortalScore = heuristics.Average(x => x.CenterVerticalPortalScore),
            LowerDriftScore = heuristics.Average(x => x.LowerDriftScore),
            EdgeDarknessScore = heuristics.Average(x => x.EdgeDarknessScore),
            EnclosureScore = heuristics.Average(x => x.EnclosureScore),
            ControlPanelScore = heuristics.Average(x => x.ControlPanelScore),
            DominantLightSourceScore = heuristics.Average(x => x.DominantLightSourceScore),
            DoorFrameScore = heuristics.Average(x => x.DoorFrameScore),
            ContactEdgeScore = heuristics.Average(x => x.ContactEdgeScore),
            ReflectionBandScore = heuristics.Average(x => x.ReflectionBandScore),
            FaceLikeFocusScore = heuristics.Average(x => x.FaceLikeFocusScore),
            OffCenterInterestScore = heuristics.Average(x => x.OffCenterInterestScore),
            Confidence = heuristics.Average(x => x.Confidence)
        };
    }

    /// <summary>
    /// Keeps the caller's order, drops blank entries, and keeps only the first occurrence of a
    /// path, compared case-insensitively.
    /// </summary>
    private static List<string> FilterClusterPaths(params string?[] candidates)
    {
        return candidates
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Maps a fraction in the range 0 to 1 to an index. Out-of-range fractions are clamped, and
    /// midpoints round away from zero; for example, count 4 and 0.5 give round(1.5) = 2.
    /// </summary>
    private static int ResolveRepresentativeNodeIndex(int count, double normalized)
    {
        if (count <= 1)
        {
            return 0;
        }

        var safeNormalized = normalized switch
        {
            < 0d => 0d,
            > 1d => 1d,
            _ => normalized
        };

        var rawIndex = (int)Math.Round((count - 1) * safeNormalized, MidpointRounding.AwayFromZero);
        if (rawIndex < 0)
        {
            return 0;
        }

        if (rawIndex >= count)
        {
            return count - 1;
        }

        return rawIndex;
    }

    /// <summary>
    /// Checks are made in a fixed order and only the first four warnings found are kept. For
    /// example, a missing-images warning can push a later low-confidence warning out.
    /// </summary>
    private List<HookWarning> BuildWarnings(HookEngineContext context, HookScoreSet scores, HookTimingDescriptor timing, HookType hookType, HookPlan plan)
    {
        var warnings = new List<HookWarning>();

        if (context.ResolvedNodeCount < 2)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.MissingImages, Title = "Missing images", Message = "Hook Engine needs at least two ordered story images to build a readable opening.", Severity = "Critical" });
        }

        if (!context.HasStoryText)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.MissingStoryText, Title = "Story text missing", Message = "Running visual-only fallback. The suggestions are less trustworthy without a hook line.", Severity = "Info" });
        }

        if (string.IsNullOrWhiteSpace(context.VoiceoverPath) && context.AudioDurationSeconds <= 0.05)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.MissingAudio, Title = "Audio missing", Message = "Timing advice uses duration priors because no voiceover timing is available.", Severity = "Info" });
        }

        if (scores.PrematureRevealRiskScore >= 0.45)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.PreCutRisk, Title = "Pre-cut risk", Message = "The next scene could become readable too early. Keep the reveal localized.", Severity = "Warning" });
        }

        // Beat 1 counts as late when the plan puts it after 2.4 s, or when an existing beat trails
        // the suggestion by 0.42 s or more (delay risk at least 0.35).
        if (plan.Beat1Seconds > 2.4 || scores.BeatDelayRiskScore >= 0.35)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.LateBeat1, Title = "Beat 1 late", Message = "Beat 1 is currently too late for a strong opening.", Severity = "Warning" });
        }

        if (scores.RetentionPotentialScore < 0.5 || scores.CuriosityPotentialScore < 0.45)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.WeakOpening, Title = "Weak opening", Message = "This opening is clear but not strong enough yet.", Severity = "Warning" });
        }

        // With fewer than three nodes, Beat 3 after 82% of the audio also counts as delayed, even
        // when the delay risk score is low.
        if (scores.PayoffDelayRiskScore >= 0.35 || (context.ResolvedNodeCount < 3 && plan.Beat3Seconds > timing.AudioDurationSeconds * 0.82))
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.PayoffDelay, Title = "Payoff delayed", Message = "The payoff lands late, which can lower retention before the final image arrives.", Severity = "Warning" });
        }

        if (hookType == HookType.HiddenReveal && scores.RevealCompatibilityScore12 < 0.40)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.RevealCompatibilityWeak, Title = "Reveal fit weak", Message = "Scene 2 does not fit naturally enough inside Scene 1 for a very clean hidden reveal.", Severity = "Warning" });
        }

        if (context.KeepManualTiming || context.KeepManualRevealStructure)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.LocksPreserved, Title = "Locks preserved", Message = "Manual timing or reveal structure stays in charge. The engine warns, but it does not silently overwrite your locks.", Severity = "Info" });
        }

        if (scores.SuggestionConfidenceScore < 0.45)
        {
            warnings.Add(new HookWarning { Code = HookWarningCode.LowConfidence, Title = "Low confidence", Message = "The engine cannot justify a strong top-1 recommendation here, so the suggestions stay conservative.", Severity = "Info" });
        }

        return warnings.Take(4).ToList();
    }

    /// <summary>
    /// Lists at most five node decisions and four sequence relations. Node labels and reveal levels
    /// are looked up by NodeId among the result's story nodes, with "Node n" and "Unknown" as
    /// fallbacks.
    /// </summary>
    private static void CollectFilmicDiagnostics(HookRunResult result, FilmicDecisionContract filmicDecision)
    {
        if (result == null || filmicDecision == null)
        {
            return;
        }

        result.Diagnostics.Add("Filmic decision hook: " + filmicDecision.SelectedHookStrategy);
        result.Diagnostics.Add($"Filmic confidence: {filmicDecision.Confidence:0.00}");
        for (var index = 0; index < filmicDecision.NodeDecisions.Count && index < 5; index++)
        {
            var decision = filmicDecision.NodeDecisions[index];
            var node = result.StoryNodes?.FirstOrDefault(x => x.NodeId == decision.NodeId);
            var label = node?.DisplayLabel ?? $"Node {index + 1}";
            var reveal = node?.RevealGovernance?.DefaultVisibilityLevel.ToString() ?? "Unknown";
            result.Diagnostics.Add($"Filmic node {index + 1}: {label} • {decision.SceneRole.Kind} • {decision.Archetype.Kind} • {reveal}");
        }

        for (var index = 0; index < filmicDecision.SequenceRelations.Count && index < 4; index++)
        {
            var item = filmicDecision.SequenceRelations[index];
            result.Diagnostics.Add($"Filmic relation {index + 1}: {item.RelationType} {item.Strength:0.00} • {item.Reason}");
        }
    }

    /// <summary>
    /// Scores the four fixed hook types from the score set; it is used only when the action
    /// contract has no hypotheses. Reflection fit is scaled to 92% before the check.
    /// </summary>
    private List<(HookType Type, double Score, string? RejectedReason)> RankHookTypes(
    HookEngineContext context,
    HookScoreSet scores)
    {
        var ranked = new List<(HookType Type, double Score, string? RejectedReason)>
        {
            Evaluate(
                context,
                HookType.HiddenReveal,
                scores.HiddenRevealFitScore,
                condition: scores.RevealCompatibilityScore12 >= 0.30 &&
                          scores.RevealReadabilityScore >= 0.28,
                rejectedReason: scores.RevealCompatibilityScore12 < 0.30
                    ? "composition / reveal readability too weak"
                    : null),

            Evaluate(
                context,
                HookType.UncannyFocus,
                scores.UncannyFocusFitScore,
                condition: scores.FacePresenceScore >= 0.18 ||
                           scores.EyeFocusScore >= 0.16,
                rejectedReason: "face / focal anchor too weak"),

            Evaluate(
                context,
                HookType.DepthSlip,
                scores.DepthSlipFitScore,
                condition: scores.DepthOpportunityScore >= 0.22,
                rejectedReason: "depth signals too weak"),

            Evaluate(
                context,
                HookType.ReflectionLeak,
                scores.ReflectionLeakFitScore * 0.92,
                condition: scores.ReflectionOpportunityScore >= 0.34,
                rejectedReason: "reflection opportunity too weak")
        };

        // The lock handling matches BuildRankedHypotheses: non-matching types drop to 1% of their
        // score and are marked rejected.
        if (context.LockHookType)
        {
            if (context.LockedHookType.HasValue)
            {
                for (var i = 0; i < ranked.Count; i++)
                {
                    if (ranked[i].Type != context.LockedHookType.Value)
                    {
                        ranked[i] = (ranked[i].Type, ranked[i].Score * 0.01, "hook type locked to another strategy");
                    }
                }
            }
        }

        return ranked
            .OrderByDescending(x => x.RejectedReason is null)
            .ThenByDescending(x => x.Score)
            .ThenBy(x => x.Type)
            .ToList();
    }


    /// <summary>
    /// A failed condition keeps the entry but quarters its fit, for example 0.6 becomes 0.15, and
    /// attaches the given reason.
    /// </summary>
    private static (HookType Type, double Score, string? RejectedReason) Evaluate(
        HookEngineContext context,
        HookType type,
        double fit,
        bool condition,
        string? rejectedReason)
    {
        if (condition)
        {
            return (type, fit, null);
        }

        return (type, fit * 0.25, rejectedReason);
    }

    /// <summary>
    /// Analyzers and planners are stateful only as far as their own classes are. Each one is
    /// created once per service instance and shared by every Generate call on that instance.
    /// </summary>
    private readonly HookNarrativeAnalyzer _narrative = new();
    private readonly HookTimingAdvisor _timing = new();
    private readonly HookTimingPlannerV2 _timingV2 = new();
    private readonly HookImageAnalyzer _images = new();
    private readonly HookPlanBuilder _plans = new();
    private readonly HookPlacementAdvisor _placement = new();
    private readonly HookMicroLifePlanner _microLife = new();
    private readonly HookNarrativeSegmenter _segmenter = new();
    private readonly HookSequenceAtmosphereProfiler _atmosphere = new();
    private readonly HookSceneHeuristicsAnalyzer _sceneHeuristics = new();
    private readonly HookSceneFocusClassifier _sceneFocusClassifier = new();
    private readonly HookActionContractBuilder _contracts = new();
    private readonly HookPlanV2Advisor _planAdvisor = new();
    private readonly HookMonsterPayoffAdvisor _monsterPayoff = new();
    private readonly VisualStorySequenceBuilder _sequenceBuilder = new();
    private readonly VisualSceneAnalysisService _visualSceneAnalysis = new();
    private readonly FilmicDecisionEngineService _filmicDecisionEngine = new();
    private readonly FilmicHookPlanProjector _filmicPlanProjector = new();
    private readonly SceneVisionProviderManager _sceneVision = new();
    private readonly HookAuthorityController _authority = new();
    /// <summary>
    /// Both MasterOnly collaborators are used in AttachMasterOnlyExecutionPlan: one builds the
    /// immutable execution plan and the other validates it.
    /// </summary>
    private readonly HookEngine.MasterOnly.HookExecutionPlanBuilder _executionPlanBuilder = new();
    private readonly HookEngine.MasterOnly.HookExecutionValidator _executionValidator = new();
    /// <summary>
    /// This static field hides Serilog's static Log class inside this type, so every Log call here
    /// writes with this service's source context.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext<HookEngineService>();

    /// <summary>
    /// Groups the three merged descriptors and three merged heuristic sets. Each property defaults
    /// to a new instance, so readers never see null even for an empty cluster.
    /// </summary>
    private sealed class SequenceClusterEvidence
    {
        public HookImageDescriptor OpeningDescriptor { get; init; } = new();
        public HookImageDescriptor BuildDescriptor { get; init; } = new();
        public HookImageDescriptor PayoffDescriptor { get; init; } = new();
        public HookSceneHeuristicSet OpeningHeuristics { get; init; } = new();
        public HookSceneHeuristicSet BuildHeuristics { get; init; } = new();
        public HookSceneHeuristicSet PayoffHeuristics { get; init; } = new();
    }
}
