/*
 * Plans dynamic recipe effects across the nodes of a scene-director preview timing map and audits
 * the finished plan. BuildDynamicEffectMoments resolves visual evidence and semantic probe results
 * per node and has BuildNodeCandidates expand every capability into scored, region-targeted
 * candidates. It then revises the desired count, picks candidates, enforces beat coverage, adds
 * dead-zone fills, and emits RecipeEffectMoment entries in timeline order. AuditDynamicRecipePlan
 * measures the final pick against fixed thresholds and logs a Pass, Warn or Fail gate with reason
 * codes; it only logs and never changes the plan. EstimateCandidateWindow is the shared timing
 * approximation behind both the opening-hook check and the silent-gap estimate.
 */
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Serilog;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    /// <summary>
    /// Reduces the selected candidates to aggregate metrics, turns threshold breaches into warning
    /// codes, and writes one structured audit log line; the two lists may be null and are then
    /// treated as empty.
    /// </summary>
    private static void AuditDynamicRecipePlan(
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> picked,
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> candidates,
        SceneDirectorRecipeStrengthBudget budget,
        int nodeCount)
    {
        var selected = picked ?? [];
        var all = candidates ?? [];

        // Average, Max and Min throw on an empty sequence, so an empty selection has to return
        // here, before any aggregation, after logging a Warning with gate Fail and reason
        // NoSelectedEvents.
        if (selected.Count == 0)
        {
            Log.Warning(
                "[RECIPE_DYNAMIC_AUDIT] Recipe={Recipe} Strength={Strength} QualityGate=Fail Reason=NoSelectedEvents Candidates={Candidates}",
                recipe?.Key ?? "<none>",
                options?.Strength.ToString() ?? "<none>",
                all.Count);

            return;
        }

        var averageStaticSizeRisk =
            selected.Average(x => Clamp01(x.StaticSizeRisk));

        var maxStaticSizeRisk =
            selected.Max(x => Clamp01(x.StaticSizeRisk));

        // A candidate with no Support counts as zero confidence and zero mask risk, so it lowers
        // the average instead of being skipped.
        var averageSupport =
            selected.Average(x => Clamp01(x.Support?.Confidence ?? 0.0));

        var maxMaskRisk =
            selected.Max(x => Clamp01(x.Support?.MaskVisibleRisk ?? 0.0));

        var averageStory =
            selected.Average(x => Clamp01(x.StoryRelevanceScore));

        var minSubject =
            selected.Min(x => Clamp01(x.SubjectAttachmentScore));

        var maxDeadZoneRisk =
            selected.Max(x => Clamp01(x.DeadZoneRisk));

        // Counts picks per ToyId without regard to case; every candidate with no Capability lands
        // in the same empty-key group.
        var maxSameEffectCount =
            selected
                .GroupBy(
                    x => x.Capability?.ToyId ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Count())
                .DefaultIfEmpty(0)
                .Max();

        // Dynamic-size, smart-shape and bundle counts appear in the log; of the three, only the
        // smart-shape count feeds a warning.
        var dynamicSizeEvents =
            selected.Count(x =>
                Clamp01(x.StaticSizeRisk) <
                budget.StaticTargetSizeRiskThreshold);

        var smartShapeEvents =
            selected.Count(x =>
                x.SmartShapeKind != SceneDirectorRecipeSmartTargetShape.None);

        var bundleEvents =
            selected.Count(x =>
                !string.IsNullOrWhiteSpace(x.SemanticBundle));

        // Weak support means confidence below 0.22; dead-zone fill candidates are left out of this
        // count.
        var weakSupportEvents =
            selected.Count(x =>
                (x.Support?.Confidence ?? 0.0) < 0.22 &&
                !x.IsDeadZoneSupport);

        // A contradiction is a candidate in a semantic bundle whose score reaches the bundle
        // minimum but which is flagged neither primary nor support; a single such candidate
        // triggers the warning.
        var semanticMismatchEvents =
            selected.Count(x =>
                x.SemanticScore >= budget.MinimumBundleScore &&
                !string.IsNullOrWhiteSpace(x.SemanticBundle) &&
                !x.IsSemanticPrimary &&
                !x.IsSemanticSupport);

        var coveredNodeCount =
            selected
                .Select(x => x.NodeIndex)
                .Distinct()
                .Count();

        // Lists every index from 0 to nodeCount-1 that has no pick; a negative nodeCount gives an
        // empty range. Example: nodeCount 4 with picks on nodes 0, 1 and 3 yields [2], reported as
        // "RecipeBeatCoverageFail:2".
        var missingNodeBeats =
            Enumerable.Range(0, Math.Max(0, nodeCount))
                .Where(nodeIndex =>
                    !selected.Any(x => x.NodeIndex == nodeIndex))
                .ToList();

        var hasHookMustHit =
            HasHookMustHit(selected);

        // Stacking is flagged only while some node is still uncovered and another node holds two
        // or more picks.
        var hasStackedBeforeCoverage =
            missingNodeBeats.Count > 0 &&
            selected
                .GroupBy(x => x.NodeIndex)
                .Any(g => g.Count() > 1);

        // A primary dead-zone target is a non-fill candidate with DeadZoneRisk of at least 0.72
        // whose role is not Attention; a null Capability also counts, because a null role is not
        // equal to Attention.
        var deadZonePrimaryCount =
            selected.Count(x =>
                x.DeadZoneRisk >= 0.72 &&
                x.Capability?.Role != SceneDirectorRecipeEffectRole.Attention &&
                !x.IsDeadZoneSupport);

        // Subject attachment below 0.24 counts unless the role is Attention, with a null
        // Capability again counted.
        var weakStoryAttachmentCount =
            selected.Count(x =>
                x.SubjectAttachmentScore < 0.24 &&
                x.Capability?.Role != SceneDirectorRecipeEffectRole.Attention);

        // With fewer than two picks this returns 999. That exceeds both the 3.20 warning limit and
        // the 4.00 hard-fail limit, so a single-event plan always ends in Fail.
        var estimatedLargestSilentGap =
            EstimateLargestSilentGap(selected);

        var warnings = new List<string>();

        if (missingNodeBeats.Count > 0)
        {
            warnings.Add(
                "RecipeBeatCoverageFail:" +
                string.Join("|", missingNodeBeats));
        }

        if (!hasHookMustHit)
        {
            warnings.Add("RecipeHookMustHitFail");
        }

        if (hasStackedBeforeCoverage)
        {
            warnings.Add("RecipeStackedBeforeCoverage");
        }

        if (averageStaticSizeRisk > budget.StaticTargetSizeRiskThreshold ||
            maxStaticSizeRisk > 0.72)
        {
            warnings.Add("RecipeStaticSizeRisk");
        }

        // The limit uses integer division: 5 picks allow 3 of one toy, and 2 picks allow 2.
        if (maxSameEffectCount > Math.Max(2, selected.Count / 2 + 1))
        {
            warnings.Add("RecipeSameEffectOveruse");
        }

        // Up to max(1, count/3) weak events are tolerated: 6 picks allow 2, and 2 picks allow 1.
        if (weakSupportEvents > Math.Max(1, selected.Count / 3))
        {
            warnings.Add("RecipeSupportMismatch");
        }

        if (semanticMismatchEvents > 0)
        {
            warnings.Add("RecipeSemanticContradiction");
        }

        // Missing smart shapes only matter when at least one pick is not a dead-zone fill.
        if (smartShapeEvents <= 0 &&
            selected.Any(x => !x.IsDeadZoneSupport))
        {
            warnings.Add("RecipeMissingSmartShapes");
        }

        if (maxMaskRisk > 0.62)
        {
            warnings.Add("RecipeMaskVisibleRisk");
        }

        if (deadZonePrimaryCount > 0)
        {
            warnings.Add("RecipeDeadZonePrimaryTarget");
        }

        if (weakStoryAttachmentCount > 0)
        {
            warnings.Add("RecipeSubjectAttachmentWeak");
        }

        if (estimatedLargestSilentGap > 3.20)
        {
            warnings.Add("RecipeTimingSpreadGap");
        }

        if (averageStory < 0.36)
        {
            warnings.Add("RecipeStoryRelevanceWeak");
        }

        // Each hard-fail condition also adds a warning above, so a hard fail can never produce
        // Pass. The gap limit here is 4.00, looser than the 3.20 warning limit.
        var hardFail =
            missingNodeBeats.Count > 0 ||
            !hasHookMustHit ||
            hasStackedBeforeCoverage ||
            deadZonePrimaryCount > 0 ||
            weakStoryAttachmentCount > 0 ||
            estimatedLargestSilentGap > 4.00;

        // Pass requires zero warnings. Otherwise the result is Fail for a hard fail, an average
        // support below 0.26, an average story below 0.30 or a mask risk of at least 0.78, and
        // Warn in all other cases. Example: a lone mask warning at 0.70 gives Warn, while the same
        // warning at 0.80 gives Fail.
        var qualityGate =
            warnings.Count == 0
                ? "Pass"
                : hardFail ||
                  averageSupport < 0.26 ||
                  averageStory < 0.30 ||
                  maxMaskRisk >= 0.78
                    ? "Fail"
                    : "Warn";

        // This line is the audit's only output; Reasons carries the comma-joined warning codes, or
        // "none".
        Log.Information(
            "[RECIPE_DYNAMIC_AUDIT] Recipe={Recipe} Strength={Strength} QualityGate={Gate} Selected={Selected} Candidates={Candidates} CoveredNodes={CoveredNodes}/{NodeCount} HookHit={HookHit} SameEffectMax={SameEffectMax} BundleEvents={BundleEvents} DynamicSizeEvents={DynamicSizeEvents} SmartShapeEvents={SmartShapeEvents} AvgSupport={AvgSupport:F3} AvgStory={AvgStory:F3} MinSubject={MinSubject:F3} MaxDeadZone={MaxDeadZone:F3} AvgStaticSizeRisk={AvgStaticRisk:F3} MaxStaticSizeRisk={MaxStaticRisk:F3} MaxMaskRisk={MaxMaskRisk:F3} LargestSilentGap={LargestSilentGap:F2} Reasons={Reasons}",
            recipe?.Key ?? "<none>",
            options?.Strength.ToString() ?? "<none>",
            qualityGate,
            selected.Count,
            all.Count,
            coveredNodeCount,
            nodeCount,
            hasHookMustHit,
            maxSameEffectCount,
            bundleEvents,
            dynamicSizeEvents,
            smartShapeEvents,
            averageSupport,
            averageStory,
            minSubject,
            maxDeadZoneRisk,
            averageStaticSizeRisk,
            maxStaticSizeRisk,
            maxMaskRisk,
            estimatedLargestSilentGap,
            warnings.Count == 0 ? "none" : string.Join(",", warnings));
    }

    /// <summary>
    /// Returns true when any node-0 candidate's estimated window overlaps the opening span. The
    /// span starts 0.15 s after the node start and ends after 52% of the node duration, bounded to
    /// 0.40 to 2.50 s. Example: node 0 running 0 to 3.0 s gives a span of 0.15 to 1.56, so a window
    /// of 1.2 to 1.8 counts as a hit.
    /// </summary>
    private static bool HasHookMustHit(
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> selected)
    {
        return (selected ?? [])
            .Where(x => x.NodeIndex == 0)
            .Any(x =>
            {
                var (startSeconds, endSeconds) =
                    EstimateCandidateWindow(x);

                var acceptableStart =
                    x.NodeStartSeconds + 0.15;

                var acceptableEnd =
                    x.NodeStartSeconds +
                    Math.Min(
                        2.50,
                        Math.Max(0.40, x.NodeDurationSeconds * 0.52));

                return startSeconds <= acceptableEnd &&
                       endSeconds >= acceptableStart;
            });
    }

    /// <summary>
    /// Sorts the windows by start and sweeps with a running maximum end, so overlapping or nested
    /// windows merge and only uncovered stretches between them count. Time before the first window
    /// and after the last is not measured. Example: windows 0–1, 0.5–2 and 3.5–4 give a largest gap
    /// of 1.5.
    /// </summary>
    private static double EstimateLargestSilentGap(
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> selected)
    {
        var windows = (selected ?? [])
            .Select(EstimateCandidateWindow)
            .OrderBy(x => x.StartSeconds)
            .ToList();

        // With fewer than two windows there is no gap to measure, so the sentinel 999 is returned;
        // the audit reads it as a timing failure.
        if (windows.Count <= 1)
        {
            return 999.0;
        }

        var largestGap = 0.0;
        var currentEnd = windows[0].EndSeconds;

        for (var index = 1; index < windows.Count; index++)
        {
            var next = windows[index];

            // Overlapping windows give no gap; they only extend currentEnd below.
            if (next.StartSeconds > currentEnd)
            {
                largestGap =
                    Math.Max(largestGap, next.StartSeconds - currentEnd);
            }

            currentEnd =
                Math.Max(currentEnd, next.EndSeconds);
        }

        return largestGap;
    }

    /// <summary>
    /// Places a candidate inside its node. The duration is kept between 0.24 and max(0.30, 92% of
    /// the node length), and the window is centred at NodeStart + NodeDuration × NodePhase.
    /// Example: a node from 10 to 12 s with phase 0.5 and duration 0.8 gives a centre of 11, a
    /// start of 10.6 and an end of min(11.97, 11.4) = 11.4.
    /// </summary>
    private static (double StartSeconds, double EndSeconds) EstimateCandidateWindow(
        SceneDirectorRecipeEffectCandidate candidate)
    {
        var duration =
            Clamp(
                candidate.DurationSeconds,
                0.24,
                Math.Max(0.30, candidate.NodeDurationSeconds * 0.92));

        var center =
            candidate.NodeStartSeconds +
            candidate.NodeDurationSeconds * candidate.NodePhase;

        // The start stays at least 0.04 s after the node start and leaves room to finish 0.04 s
        // before the node end. When the node is too short for that, the upper bound falls back to
        // 0.05 s after the node start.
        var start =
            Clamp(
                center - duration * 0.50,
                candidate.NodeStartSeconds + 0.04,
                Math.Max(
                    candidate.NodeStartSeconds + 0.05,
                    candidate.NodeEndSeconds - duration - 0.04));

        var end =
            Math.Min(
                candidate.NodeEndSeconds - 0.03,
                start + duration);

        // When the 0.03 s end margin leaves 0.18 s or less, the window is widened to 0.18 s, but
        // never past the node end itself.
        if (end <= start + 0.18)
        {
            end = Math.Min(
                candidate.NodeEndSeconds,
                start + 0.18);
        }

        return (start, end);
    }

    /// <summary>
    /// Returns an empty list when there are no nodes, when recipe or options is null, or when the
    /// profile asks for no effects; otherwise it runs the full candidate pipeline.
    /// </summary>
    private static IReadOnlyList<RecipeEffectMoment> BuildDynamicEffectMoments(
        SceneDirectorBasePreviewTimingMap map,
        double totalDurationSeconds,
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        SceneDirectorRecipeLookProfile profile)
    {
        var output = new List<RecipeEffectMoment>();

        if (map?.Nodes == null ||
            map.Nodes.Count == 0 ||
            recipe == null ||
            options == null)
        {
            return output;
        }

        // Both budgets and the capability catalog depend only on recipe and strength, so they are
        // resolved once and shared by every node.
        var budget = SceneDirectorRecipeStrengthBudget.Resolve(options.Strength);
        var shortsBudget = SceneDirectorRecipeShortsEnergyBudget.Resolve(options.Strength);
        var visionResolver = new SceneDirectorRecipeEvidenceResolver();
        var semanticResolver = new SceneDirectorRecipeSemanticResolver();
        var capabilities = SceneDirectorRecipeEffectCapabilityCatalog.Resolve(recipe.Key, options.Strength);

        // This first count comes from the profile alone; it is revised twice once the candidates
        // exist.
        var desiredCount = profile.ResolveEffectCount(options.Strength, map.Nodes.Count);

        if (desiredCount <= 0)
        {
            return output;
        }

        var candidates = new List<SceneDirectorRecipeEffectCandidate>();
        // Evidence is kept by node index so the dead-zone fill step can look it up after picking.
        var evidenceByNodeIndex = new Dictionary<int, VisualEvidenceMap>();

        for (var nodeIndex = 0; nodeIndex < map.Nodes.Count; nodeIndex++)
        {
            var node = map.Nodes[nodeIndex];

            var evidence =
                visionResolver.Resolve(
                    node,
                    nodeIndex);

            evidenceByNodeIndex[nodeIndex] = evidence;

            var semantic =
                semanticResolver.Resolve(
                    node,
                    nodeIndex,
                    evidence,
                    recipe.Key);

            LogNodeHeroEvidence(
                recipe,
                options,
                nodeIndex,
                evidence);

            LogNodeSemanticEvidence(
                recipe,
                options,
                nodeIndex,
                semantic);

            candidates.AddRange(
                BuildNodeCandidates(
                    recipe,
                    options,
                    budget,
                    capabilities,
                    node,
                    nodeIndex,
                    map.Nodes.Count,
                    evidence,
                    semantic));
        }

        // The semantic adjustment runs first, and the professional adjustment receives its result.
        desiredCount =
            ResolveSemanticDesiredCount(
                desiredCount,
                candidates,
                options.Strength,
                map.Nodes.Count);

        desiredCount =
            ResolveProfessionalDesiredCount(
                desiredCount,
                options.Strength,
                map.Nodes.Count,
                candidates);

        var picked = PickDynamicCandidates(
            candidates,
            desiredCount,
            budget,
            map.Nodes.Count);

        // Beat coverage is enforced both before and after AddDeadZoneFillCandidates, so the list
        // handed to the audit has passed coverage last.
        picked =
            EnsureProfessionalBeatCoverage(
                picked,
                candidates,
                budget,
                options.Strength,
                desiredCount,
                map.Nodes.Count);

        picked =
            AddDeadZoneFillCandidates(
                picked,
                candidates,
                evidenceByNodeIndex,
                shortsBudget,
                budget,
                options.Strength,
                desiredCount,
                map.Nodes.Count);

        picked =
            EnsureProfessionalBeatCoverage(
                picked,
                candidates,
                budget,
                options.Strength,
                desiredCount,
                map.Nodes.Count);

        // The audit sees the final pick together with the full candidate pool; it only logs.
        AuditDynamicRecipePlan(
            recipe,
            options,
            picked,
            candidates,
            budget,
            map.Nodes.Count);

        // Moments are added in timeline order, by node start and then by phase within the node.
        foreach (var candidate in picked
                     .OrderBy(x => x.NodeStartSeconds)
                     .ThenBy(x => x.NodePhase))
        {
            AddRecipeMoment(
                output,
                recipe,
                options,
                budget,
                candidate);
        }

        // The summary is logged only when at least one moment exists, and Selected reports the
        // moment count, not the pick count.
        if (output.Count > 0)
        {
            Log.Information(
                "[RECIPE_DYNAMIC_PLAN_BUILT] Recipe={Recipe} Strength={Strength} Desired={Desired} Selected={Selected} Candidates={Candidates} Nodes={Nodes}",
                recipe.Key,
                options.Strength,
                desiredCount,
                output.Count,
                candidates.Count,
                map.Nodes.Count);
        }

        return output;
    }

    /// <summary>
    /// For one node, pairs each capability with up to three target regions, scores and gates each
    /// pair, and returns fully populated candidates. When every pair is rejected, a safe fallback
    /// candidate is returned, so each node yields at least one candidate.
    /// </summary>
    private static IEnumerable<SceneDirectorRecipeEffectCandidate> BuildNodeCandidates(
    CreatorRecipeDefinition recipe,
    SceneDirectorRecipeLookOptions options,
    SceneDirectorRecipeStrengthBudget budget,
    IReadOnlyList<SceneDirectorRecipeEffectCapability> capabilities,
    SceneDirectorBasePreviewNodeTiming node,
    int nodeIndex,
    int nodeCount,
    VisualEvidenceMap evidence,
    RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticProbeResult semantic)
    {
        var output = new List<SceneDirectorRecipeEffectCandidate>();
        // A null evidence map falls back to an empty snapshot labelled MissingVisualEvidence so
        // that scoring can still run.
        var visualEvidence = evidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");

        // The hero node is the last node, or the only node when there is at most one.
        var isHeroNode =
            nodeCount <= 1 ||
            nodeIndex >= nodeCount - 1;

        // Visual fallback applies when full-frame confidence is below 0.10 or the map lacks real
        // evidence, which includes a null map.
        var needsVisualFallback =
            visualEvidence.Confidence < 0.10 ||
            evidence?.HasRealEvidence != true;

        var heroRegion =
            ResolveHeroRegion(evidence, isHeroNode);

        foreach (var capability in capabilities)
        {
            var regions = ResolveRegionsForCapability(
                    evidence,
                    capability,
                    heroRegion)
                .ToList();

            // A capability is never skipped for lack of regions; a fallback region is substituted.
            if (regions.Count == 0)
            {
                regions.Add(
                    CreateFallbackRegion(
                        evidence,
                        isHeroNode));
            }

            // Only the first three regions are used, which caps a node at three candidates per
            // capability.
            foreach (var region in regions.Take(3))
            {
                var support =
                    SceneDirectorRecipeSupportBridge.Resolve(
                        evidence,
                        region,
                        capability,
                        semantic);

                var (
                    score,
                    visualScore,
                    recipeFitScore,
                    safetyScore) =
                    ScoreCandidate(
                        recipe.Key,
                        capability,
                        region,
                        visualEvidence,
                        options.Strength,
                        budget,
                        isHeroNode,
                        needsVisualFallback,
                        heroRegion?.Kind,
                        semantic,
                        support);

                var semanticDecision =
                    ResolveSemanticFlags(
                        capability,
                        semantic);

                // The semantic gate can change the score before the minimum-score check below.
                score =
                    ApplySemanticDecisionGate(
                        score,
                        capability,
                        semantic,
                        semanticDecision,
                        options.Strength);

                // Hero nodes bypass the minimum-score rejection, so the final beat keeps
                // low-scoring pairs.
                if (score < budget.MinimumScore &&
                    !isHeroNode)
                {
                    LogRejectedCandidate(
                        recipe.Key,
                        options.Strength,
                        nodeIndex,
                        capability,
                        region,
                        score,
                        "BelowMinimumScore");

                    continue;
                }

                var (
                    targetKind,
                    x,
                    y,
                    width,
                    height,
                    radius,
                    smartShapeKind,
                    smartShapeIntent) =
                    ResolveTarget(
                        capability,
                        region,
                        visualEvidence,
                        isHeroNode,
                        support,
                        semanticDecision.Score);

                var storyDecision =
                    ResolveStoryRelevance(
                        recipe.Key,
                        nodeIndex,
                        nodeCount,
                        capability,
                        region,
                        heroRegion,
                        visualEvidence,
                        support,
                        semanticDecision,
                        smartShapeKind,
                        isHeroNode);

                // The story-relevance gate also applies to hero nodes; its reason is logged on
                // rejection.
                if (!storyDecision.IsAllowed)
                {
                    LogRejectedCandidate(
                        recipe.Key,
                        options.Strength,
                        nodeIndex,
                        capability,
                        region,
                        score,
                        storyDecision.Reason);

                    continue;
                }

                // Node duration is floored at 0.20 s here and on the stored candidate, keeping
                // timing maths away from zero-length nodes.
                var duration = ResolveDynamicEffectDuration(
                    capability,
                    visualEvidence,
                    options.Strength,
                    Math.Max(0.20, node.DurationSeconds),
                    score,
                    support,
                    semanticDecision.Score);

                // A temporary candidate carries the base phase for role, strength and hero flag,
                // plus the timing role, into the professional phase resolver.
                var nodePhase =
                    ResolveProfessionalNodePhase(
                        new SceneDirectorRecipeEffectCandidate
                        {
                            Capability = capability,
                            NodeIndex = nodeIndex,
                            NodePhase = ResolveNodePhase(capability.Role, options.Strength, isHeroNode),
                            TimingRole = storyDecision.TimingRole
                        });

                // Intensity adds score×0.16, story×0.10 and ActionBias×ActionWeight to the base,
                // clamped to 0.16–1.35. Example: base 0.5, score 0.8, story 0.6, bias 0.2, weight
                // 0.5 gives 0.788. The stored Score adds 16% of story and subtracts 10% of
                // dead-zone risk. IsHeroAnchor needs the same region kind as the hero and a centre
                // within 0.16 of it.
                output.Add(new SceneDirectorRecipeEffectCandidate
                {
                    Capability = capability,
                    NodeIndex = nodeIndex,
                    MediaUnitId = node.Token,
                    ImageSourcePath = node.SourcePath,
                    NodeStartSeconds = node.StartSeconds,
                    NodeEndSeconds = node.EndSeconds,
                    NodeDurationSeconds = Math.Max(0.20, node.DurationSeconds),
                    NodePhase = nodePhase,
                    TargetKind = targetKind,
                    X = x,
                    Y = y,
                    Width = width,
                    Height = height,
                    Radius = radius,
                    Intensity = Clamp(
                        capability.BaseIntensity +
                        score * 0.16 +
                        storyDecision.StoryScore * 0.10 +
                        budget.ActionBias * capability.ActionWeight,
                        0.16,
                        1.35),
                    Spread = Clamp(
                        capability.BaseSpread +
                        visualEvidence.FeatureSupport * 0.10 +
                        visualEvidence.DarkPocketScore * 0.06 +
                        storyDecision.SubjectAttachment * 0.04,
                        0.08,
                        0.88),
                    DurationSeconds = duration,
                    Score = Clamp01(score + storyDecision.StoryScore * 0.16 - storyDecision.DeadZoneRisk * 0.10),
                    VisualScore = visualScore,
                    RecipeFitScore = recipeFitScore,
                    NoveltyScore = 1.0,
                    SafetyScore = safetyScore,
                    IsHeroAnchor =
                        heroRegion != null &&
                        region.Kind == heroRegion.Kind &&
                        Distance(region.CenterX, region.CenterY, heroRegion.CenterX, heroRegion.CenterY) < 0.16,
                    IsDeadZoneSupport = false,
                    IsSemanticPrimary = semanticDecision.IsPrimary,
                    IsSemanticSupport = semanticDecision.IsSupport,
                    SemanticKey = semanticDecision.Key,
                    SemanticBundle = semanticDecision.Bundle,
                    SemanticScore = semanticDecision.Score,
                    EvidenceKind = region.Kind,
                    EvidenceSummary = BuildEvidenceSummary(
        evidence,
        region),
                    Support = support,
                    StaticSizeRisk = EstimateStaticSizeRisk(width, height, radius, region),
                    SmartShapeKind = smartShapeKind,
                    SmartShapeIntent = smartShapeIntent,
                    StoryRelevanceScore = storyDecision.StoryScore,
                    SubjectAttachmentScore = storyDecision.SubjectAttachment,
                    DeadZoneRisk = storyDecision.DeadZoneRisk,
                    TimingRole = storyDecision.TimingRole,
                    TargetExplain = BuildTargetExplain(
                        capability,
                        region,
                        smartShapeKind,
                        support,
                        storyDecision),
                    RelevanceExplain = storyDecision.Reason,
                    RecipeDecisionKey = BuildRecipeDecisionKey(
                        recipe.Key,
                        nodeIndex,
                        capability,
                        region,
                        support,
                        semanticDecision.Key),
                    Reason = BuildDynamicReason(capability, region, visualEvidence, options.Strength, isHeroNode) +
                             BuildSupportReasonSuffix(support) +
                             BuildSemanticReasonSuffix(semanticDecision.Key, semanticDecision.Bundle, semanticDecision.Score) +
                             " " + storyDecision.Reason
                });
            }
        }

        // Reached only when every capability/region pair was rejected.
        if (output.Count == 0)
        {
            output.Add(CreateSafeFallbackCandidate(
                capabilities,
                node,
                nodeIndex,
                isHeroNode,
                evidence));
        }

        return output;
    }
}
