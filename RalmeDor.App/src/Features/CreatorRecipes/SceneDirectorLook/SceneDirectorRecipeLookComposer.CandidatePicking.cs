/*
 * Chooses which effect candidates a scene-director recipe look places on its nodes, how long each
 * runs, and how each becomes a timed effect moment. PickDynamicCandidates runs a greedy loop that
 * shares a picked list and per-node, per-family and per-effect counters with CanPickCandidate
 * (hard caps), AdjustedScore (soft penalties and bonuses) and AddPickedCandidate (counter
 * updates). Those counters are only correct if AddPickedCandidate is called after every pick.
 * Semantic probe results raise or lower scores and the desired count, and helpers build reason
 * suffixes and timing. AddRecipeMoment turns each chosen candidate into a planned layer plus a
 * RecipeEffectMoment and logs the decision.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.Services;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Models;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    /// <summary>
    /// Fits the candidate's effect inside its node's time window, asks the recipe planner for a
    /// layer, copies the candidate's diagnostics onto that layer, then appends one moment to result
    /// and writes two log lines.
    /// </summary>
    private static void AddRecipeMoment(
        List<RecipeEffectMoment> result,
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        SceneDirectorRecipeStrengthBudget budget,
        SceneDirectorRecipeEffectCandidate candidate)
    {
        // Strength and budget both scale the base duration, so a 1.0s candidate with factors 1.2
        // and 0.8 asks for 0.96s.
        double baseDuration = candidate.DurationSeconds * ResolveDurationScale(options.Strength) * budget.DurationScale;
        // Keeps the duration at 0.24s or more and at most 92% of the node, but never caps it below
        // 0.30s. A 2s node allows up to 1.84s, while a 0.2s node still allows 0.30s and the end is
        // trimmed later.
        double duration = Clamp(
            baseDuration,
            0.24,
            Math.Max(0.30, candidate.NodeDurationSeconds * 0.92));
        // The node phase marks where in the node the effect belongs: a node from 10s to 12s with
        // phase 0.5 gives 11s.
        double naturalStart = candidate.NodeStartSeconds + candidate.NodeDurationSeconds * candidate.NodePhase;
        // Centres the effect on that point, keeping 0.04s clear after the node start and, where it
        // fits, 0.04s before the node end. The upper bound is held at least 0.05s after the node
        // start so the range cannot invert on short nodes. Node 10–12s, duration 1.2s and centre
        // 11s give a start of 10.4s.
        double start = Clamp(
            naturalStart - duration * 0.5,
            candidate.NodeStartSeconds + 0.04,
            Math.Max(candidate.NodeStartSeconds + 0.05, candidate.NodeEndSeconds - duration - 0.04));
        // Stops 0.03s before the node end even if that shortens the requested duration.
        double end = Math.Min(candidate.NodeEndSeconds - 0.03, start + duration);
        // Forces a visible span of at least 0.18s, which may run to the node end exactly when the
        // node is short.
        if (end <= start + 0.18)
        {
            end = Math.Min(candidate.NodeEndSeconds, start + 0.18);
        }

        // The planner gets both the node window and the chosen span. The moment below takes its
        // times from the layer's PlannedStartSeconds and PlannedEndSeconds, not from start and
        // end.
        SceneDirectorEffectLayerRecipe layer = SceneDirectorEffectRecipePlanner.Plan(
            recipe.Key,
            options.Strength,
            candidate.Capability.EffectId,
            candidate.TargetKind,
            candidate.X,
            candidate.Y,
            candidate.Width,
            candidate.Height,
            candidate.Radius,
            candidate.NodeStartSeconds,
            candidate.NodeEndSeconds,
            start,
            end,
            candidate.ImageSourcePath);
        // Null text fields become empty strings, and all scores stored on the layer are clamped to
        // 0..1.
        layer.RecipeDecisionKey = candidate.RecipeDecisionKey ?? string.Empty;
        layer.RecipeSupportMapSummary = candidate.Support?.ToLogString() ?? string.Empty;
        layer.RecipeEvidenceSummary = (candidate.EvidenceSummary ?? string.Empty)
            + $" story={candidate.StoryRelevanceScore:0.00}; subject={candidate.SubjectAttachmentScore:0.00}; deadZone={candidate.DeadZoneRisk:0.00}; timing={candidate.TimingRole}; explain={candidate.TargetExplain}";
        layer.RecipeSemanticBundle = candidate.SemanticBundle ?? string.Empty;
        layer.RecipeSmartShapeKind = candidate.SmartShapeKind;
        layer.RecipeSmartShapeIntent = candidate.SmartShapeIntent ?? string.Empty;
        layer.RecipeCandidateScore = Clamp01(candidate.Score);
        layer.RecipeStaticSizeRisk = Clamp01(candidate.StaticSizeRisk);
        layer.RecipeSemanticScore = Clamp01(candidate.SemanticScore);

        // Intensity is scaled by the same strength and budget factors as the duration.
        result.Add(new RecipeEffectMoment(
            candidate.Capability.ToyId,
            candidate.Capability.EffectId,
            candidate.Capability.Label,
            candidate.Reason,
            layer.PlannedStartSeconds,
            layer.PlannedEndSeconds,
            candidate.MediaUnitId,
            candidate.TargetKind,
            candidate.X,
            candidate.Y,
            candidate.Width,
            candidate.Height,
            candidate.Radius,
            candidate.Intensity * ResolveIntensityScale(options.Strength) * budget.IntensityScale,
            candidate.Spread,
            candidate.SmartShapeKind,
            candidate.SmartShapeIntent ?? string.Empty,
            layer));
        // Duration here is end minus start before planning. Real is true when the evidence summary
        // contains "real" in any letter case.
        Log.Information(
            "[RECIPE_DYNAMIC_EFFECT_SELECTED] Recipe={Recipe} Strength={Strength} Node={Node} Effect={Effect} Family={Family} Score={Score:F3} Hero={Hero} DeadZoneFill={DeadZoneFill} Evidence={Evidence} Support={Support} StaticSizeRisk={StaticRisk:F3} Story={Story:F3} Subject={Subject:F3} DeadZone={DeadZone:F3} TimingRole={TimingRole} TargetKind={TargetKind} SmartShape={SmartShape} Target=({X:F3},{Y:F3}) Size=({W:F3},{H:F3}) Radius={Radius:F3} Duration={Duration:F3} Real={Real} Decision={Decision} Explain={Explain} Reason={Reason}",
            recipe.Key,
            options.Strength,
            candidate.NodeIndex,
            candidate.Capability.ToyId,
            candidate.Capability.Family,
            candidate.Score,
            candidate.IsHeroAnchor,
            candidate.IsDeadZoneSupport,
            candidate.EvidenceKind,
            candidate.Support?.ToLogString() ?? "<none>",
            candidate.StaticSizeRisk,
            candidate.StoryRelevanceScore,
            candidate.SubjectAttachmentScore,
            candidate.DeadZoneRisk,
            candidate.TimingRole,
            candidate.TargetKind,
            candidate.SmartShapeKind,
            candidate.X,
            candidate.Y,
            candidate.Width,
            candidate.Height,
            candidate.Radius,
            end - start,
            candidate.EvidenceSummary.Contains("real", StringComparison.OrdinalIgnoreCase),
            candidate.RecipeDecisionKey,
            candidate.TargetExplain,
            candidate.Reason);
        Log.Information(
            "[RECIPE_TARGET_EXPLAIN] Node={Node} Effect={Effect} Decision={Decision} Explain={Explain} Relevance={Relevance}",
            candidate.NodeIndex,
            candidate.Capability?.ToyId ?? "<none>",
            candidate.RecipeDecisionKey,
            candidate.TargetExplain,
            candidate.RelevanceExplain);
    }
    /// <summary>
    /// Returns baseScore unchanged unless a capability, a best semantic score, a useful signal and
    /// a confidence of at least 0.50 are all present. Otherwise it adjusts the score and clamps it
    /// to 0..1. With a base of 0.50, a non-Bold primary match (+0.30) and a primary flag scoring
    /// 0.5 (+0.04), the result is 0.84.
    /// </summary>
    private static double ApplySemanticDecisionGate(
        double baseScore,
        SceneDirectorRecipeEffectCapability capability,
        SceneSemanticProbeResult semantic,
        (bool IsPrimary, bool IsSupport, string Key, string Bundle, double Score) semanticFlags,
        SceneDirectorRecipeLookStrength strength)
    {
        if (capability == null || semantic?.BestScore == null || !semantic.HasUsefulSemanticSignal || semantic.Confidence < 0.50)
        {
            return baseScore;
        }

        var best = semantic.BestScore;
        bool primary = EffectMatches(capability, best.PrimaryEffectId);
        bool support = EffectMatches(capability, best.SupportEffectId);
        bool strongBundle = IsStrongSemanticBundle(best.RecommendedBundle, best.PrimaryEffectId, best.SupportEffectId);
        double score = baseScore;
        // Only one of these three branches applies. An effect matching neither the primary nor the
        // support effect is pushed down only when the scene reads as a strong bundle, by 0.12 for
        // Subtle and 0.24 otherwise.
        if (primary)
        {
            score += strength == SceneDirectorRecipeLookStrength.Bold ? 0.24 : 0.30;
        }
        else if (support)
        {
            score += strength == SceneDirectorRecipeLookStrength.Bold ? 0.18 : 0.22;
        }
        else if (strongBundle)
        {
            score -= strength == SceneDirectorRecipeLookStrength.Subtle ? 0.12 : 0.24;
        }

        // The two flag bonuses are independent, so a candidate flagged both primary and support
        // gets both.
        if (semanticFlags.IsPrimary)
        {
            score += semanticFlags.Score * 0.08;
        }
        if (semanticFlags.IsSupport)
        {
            score += semanticFlags.Score * 0.06;
        }
        return Clamp01(score);
    }
    /// <summary>
    /// Joins the bundle and both effect ids with spaces and reports a strong bundle when any of the
    /// listed markers appears, ignoring letter case.
    /// </summary>
    private static bool IsStrongSemanticBundle(string bundle, string primaryEffectId, string supportEffectId)
    {
        string key = $"{bundle} {primaryEffectId} {supportEffectId}";
        // The joined key counts as blank only when all three parts are null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return key.IndexOf("ActivationBundle", StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf("ActionSurgeBundle", StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf("EnergyFlowBundle", StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf("RevealPulse", StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// Adds a reason suffix only when a support map exists with a confidence of at least 0.10.
    /// </summary>
    private static string BuildSupportReasonSuffix(SceneDirectorRecipeSupportMapSummary support)
    {
        if (support == null || support.Confidence < 0.10)
        {
            return string.Empty;
        }

        return $" Support-map bridge: {support.PrimaryDriver} conf={support.Confidence:0.00}, maskRisk={support.MaskVisibleRisk:0.00}.";
    }
    /// <summary>
    /// Derives an effect length from the capability's base duration and a role-specific scale that
    /// reads the support map, the visual evidence and the semantic score. A role-specific floor
    /// tied to the node length then lifts short results. Energy with role support 0.5, semantic
    /// 0.5, Bold and score 0.75 gives 0.84+0.14+0.12 = 1.10 times the base. The Bold floor 0.46 on
    /// a 3s node then lifts it to 1.38s.
    /// </summary>
    private static double ResolveDynamicEffectDuration(
        SceneDirectorRecipeEffectCapability capability,
        VisualEvidenceSnapshot full,
        SceneDirectorRecipeLookStrength strength,
        double nodeDurationSeconds,
        double candidateScore,
        SceneDirectorRecipeSupportMapSummary support,
        double semanticScore)
    {
        double roleSupport = SceneDirectorRecipeSupportBridge.ScoreRoleSupport(capability, support);
        double scaleBoost = capability.Role switch
        {
            SceneDirectorRecipeEffectRole.Energy => 0.54 + roleSupport * 0.44 + semanticScore * 0.16,
            SceneDirectorRecipeEffectRole.LocalLight => 0.46 + support.MaterialReaction * 0.36 + full.ColorEnergy * 0.12,
            SceneDirectorRecipeEffectRole.Atmosphere => 0.66 + support.DepthRelief * 0.30 + support.ShadowAnchor * 0.18,
            SceneDirectorRecipeEffectRole.Dust => 0.34 + support.AtmosphereEmitter * 0.26,
            SceneDirectorRecipeEffectRole.Reveal => 0.42 + support.Structure * 0.26 + semanticScore * 0.18,
            SceneDirectorRecipeEffectRole.Attention => 0.38 + support.Confidence * 0.18,
            _ => 0.58
        };
        if (strength == SceneDirectorRecipeLookStrength.Bold)
        {
            scaleBoost += 0.14;
        }
        else if (strength == SceneDirectorRecipeLookStrength.Subtle)
        {
            scaleBoost -= 0.10;
        }
        // Higher candidate scores stretch the effect by up to 0.16 of its base duration.
        scaleBoost += Clamp01(candidateScore) * 0.16;
        // The scale is bounded to 0.34–1.48, so the base duration can shrink at most to about a
        // third and grow at most by half.
        double duration = capability.BaseDurationSeconds * Math.Clamp(scaleBoost, 0.34, 1.48);
        double floor = capability.Role switch
        {
            SceneDirectorRecipeEffectRole.Energy => 0.38,
            SceneDirectorRecipeEffectRole.LocalLight => 0.34,
            SceneDirectorRecipeEffectRole.Atmosphere => 0.42,
            SceneDirectorRecipeEffectRole.Reveal => 0.32,
            SceneDirectorRecipeEffectRole.Attention => 0.26,
            SceneDirectorRecipeEffectRole.Dust => 0.22,
            _ => 0.30
        };
        if (strength == SceneDirectorRecipeLookStrength.Bold)
        {
            floor += 0.08;
        }
        else if (strength == SceneDirectorRecipeLookStrength.Subtle)
        {
            floor -= 0.06;
        }
        // The floor, limited to 18–58% of the node, wins whenever the scaled duration is shorter.
        duration = Math.Max(duration, nodeDurationSeconds * Math.Clamp(floor, 0.18, 0.58));
        // The final length stays between 0.32s and 90% of the node, with the cap never below
        // 0.34s.
        return Clamp(duration, 0.32, Math.Max(0.34, nodeDurationSeconds * 0.90));
    }
    /// <summary>
    /// Omits the suffix for weak reads under 0.18 or a blank key. The "via" part is added only when
    /// a bundle name is present.
    /// </summary>
    private static string BuildSemanticReasonSuffix(string semanticKey, string semanticBundle, double semanticScore)
    {
        if (semanticScore < 0.18 || string.IsNullOrWhiteSpace(semanticKey))
        {
            return string.Empty;
        }

        return $" Semantic scene read: {semanticKey} ({semanticScore:0.00})"
            + (string.IsNullOrWhiteSpace(semanticBundle) ? string.Empty : " via " + semanticBundle)
            + ".";
    }
    /// <summary>
    /// Raises the desired pick count by the number of distinct nodes that have a semantic primary
    /// or support candidate. Subtle adds nothing, Bold adds up to nodeCount, and other strengths
    /// add up to 2. Desired 3 with 4 semantic nodes and nodeCount 5 gives 7 for Bold and 5
    /// otherwise.
    /// </summary>
    private static int ResolveSemanticDesiredCount(
        int desired,
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> candidates,
        SceneDirectorRecipeLookStrength strength,
        int nodeCount)
    {
        int semanticNodes = candidates
            .Where(x => x.IsSemanticPrimary || x.IsSemanticSupport)
            .Select(x => x.NodeIndex)
            .Distinct()
            .Count();
        if (semanticNodes <= 0)
        {
            return desired;
        }

        int bonus = strength == SceneDirectorRecipeLookStrength.Subtle
            ? 0
            : strength == SceneDirectorRecipeLookStrength.Bold
                ? Math.Min(nodeCount, semanticNodes)
                : Math.Min(2, semanticNodes);
        // Math.Max keeps the result from falling below desired if nodeCount is negative.
        return Math.Max(desired, desired + bonus);
    }
    /// <summary>
    /// Greedily picks up to desired candidates, one per round, and returns them in timeline order.
    /// While any node lacks a pick, only that node's candidates compete, so every node normally
    /// gets one effect before any node gets a second. A round with no pickable candidate ends the
    /// loop and logs the first rejection reason seen.
    /// </summary>
    private static IReadOnlyList<SceneDirectorRecipeEffectCandidate> PickDynamicCandidates(
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> candidates,
        int desired,
        SceneDirectorRecipeStrengthBudget budget,
        int nodeCount)
    {
        // A null list counts as empty and null entries are dropped, so later steps never see a
        // null candidate.
        var source = (candidates ?? Array.Empty<SceneDirectorRecipeEffectCandidate>())
            .Where(x => x != null)
            .ToList();
        var picked = new List<SceneDirectorRecipeEffectCandidate>();
        var perNode = new Dictionary<int, int>();
        var perFamily = new Dictionary<SceneDirectorRecipeEffectFamily, int>();
        var perEffect = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int powerSurgeCount = 0;
        string lastEffect = string.Empty;
        SceneDirectorRecipeEffectFamily? lastFamily = null;

        while (picked.Count < desired)
        {
            SceneDirectorRecipeEffectCandidate best = null;
            double bestScore = double.NegativeInfinity;
            string blockedReason = string.Empty;
            // Recomputed each round because perNode grows with every pick.
            var missingNodes = source
                .Select(x => x.NodeIndex)
                .Distinct()
                .Where(x => !perNode.ContainsKey(x))
                .ToHashSet();
            bool needsNodeCoverage = missingNodes.Count > 0;

            foreach (var candidate in source)
            {
                // Compares by reference, so an equal but separate candidate object can still be
                // chosen.
                if (picked.Any(x => x == candidate))
                {
                    continue;
                }
                if (needsNodeCoverage && !missingNodes.Contains(candidate.NodeIndex))
                {
                    continue;
                }
                // Hard caps run before scoring, so a blocked candidate never wins on score.
                if (!CanPickCandidate(candidate, picked, perNode, perFamily, perEffect, powerSurgeCount, budget, out string rejectReason))
                {
                    // Keeps only the first rejection reason of the round for the stop log.
                    blockedReason = string.IsNullOrWhiteSpace(blockedReason) ? rejectReason : blockedReason;
                    continue;
                }
                double score = AdjustedScore(candidate, picked, lastEffect, lastFamily, perNode, perFamily, perEffect, budget, nodeCount);
                if (needsNodeCoverage)
                {
                    score += CoverageSelectionScore(candidate, picked, budget, nodeCount);
                }
                // The comparison is strict, so on a tie the earlier candidate in source order
                // wins.
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }

            if (best == null)
            {
                Log.Information(
                    "[RECIPE_DYNAMIC_PICK_STOP] Desired={Desired} Picked={Picked} Candidates={Candidates} Reason={Reason}",
                    desired,
                    picked.Count,
                    source.Count,
                    string.IsNullOrWhiteSpace(blockedReason) ? "NoSelectableCandidate" : blockedReason);
                break;
            }

            AddPickedCandidate(best, picked, perNode, perFamily, perEffect, ref powerSurgeCount, ref lastEffect, ref lastFamily);
        }

        // The greedy loop can stop early when every candidate of an uncovered node is blocked.
        // This pass fills the remaining slots by raw score alone, without coverage gating or
        // adjusted scores, but still obeys CanPickCandidate.
        if (picked.Count < desired)
        {
            foreach (var candidate in source.OrderByDescending(x => x.Score))
            {
                if (picked.Count >= desired)
                {
                    break;
                }
                if (!picked.Any(x => x == candidate)
                    && CanPickCandidate(candidate, picked, perNode, perFamily, perEffect, powerSurgeCount, budget, out _))
                {
                    AddPickedCandidate(candidate, picked, perNode, perFamily, perEffect, ref powerSurgeCount, ref lastEffect, ref lastFamily);
                }
            }
        }

        // Picks are made by score, so they are re-sorted by node start time and then by phase
        // within the node.
        return picked.OrderBy(x => x.NodeStartSeconds).ThenBy(x => x.NodePhase).ToList();
    }
    /// <summary>
    /// Records a pick in every counter used by CanPickCandidate and AdjustedScore. The effect key
    /// falls back from EffectId to ToyId to empty, matching those methods, but lastEffect stores
    /// the raw EffectId.
    /// </summary>
    private static void AddPickedCandidate(
        SceneDirectorRecipeEffectCandidate candidate,
        List<SceneDirectorRecipeEffectCandidate> picked,
        IDictionary<int, int> perNode,
        IDictionary<SceneDirectorRecipeEffectFamily, int> perFamily,
        IDictionary<string, int> perEffect,
        ref int powerSurgeCount,
        ref string lastEffect,
        ref SceneDirectorRecipeEffectFamily? lastFamily)
    {
        picked.Add(candidate);
        perNode[candidate.NodeIndex] = perNode.TryGetValue(candidate.NodeIndex, out int nodeCount) ? nodeCount + 1 : 1;
        perFamily[candidate.Capability.Family] = perFamily.TryGetValue(candidate.Capability.Family, out int familyCount) ? familyCount + 1 : 1;
        string effectKey = candidate.Capability.EffectId ?? candidate.Capability.ToyId ?? string.Empty;
        perEffect[effectKey] = perEffect.TryGetValue(effectKey, out int effectCount) ? effectCount + 1 : 1;
        if (IsPowerSurge(candidate))
        {
            powerSurgeCount++;
        }
        lastEffect = candidate.Capability.EffectId;
        lastFamily = candidate.Capability.Family;
    }
    /// <summary>
    /// Applies the hard caps in a fixed order and reports the first one that fails. Semantic
    /// primaries pass the power-surge cap. Semantic primaries and supports pass the same-effect
    /// cap, hero anchors pass the family cap, and Attention-role effects pass the dead-zone and
    /// weak-attachment checks.
    /// </summary>
    private static bool CanPickCandidate(
        SceneDirectorRecipeEffectCandidate candidate,
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> picked,
        IDictionary<int, int> perNode,
        IDictionary<SceneDirectorRecipeEffectFamily, int> perFamily,
        IDictionary<string, int> perEffect,
        int powerSurgeCount,
        SceneDirectorRecipeStrengthBudget budget,
        out string reason)
    {
        reason = string.Empty;
        // A node with no picks yet reads as 0, so the node cap never blocks the first effect on a
        // node.
        perNode.TryGetValue(candidate.NodeIndex, out int nodeCount);
        if (nodeCount >= budget.MaxEventsPerNode && !IsSemanticBundlePairAllowed(candidate, picked, budget))
        {
            reason = "NodeBudgetReached";
            return false;
        }
        if (IsPowerSurge(candidate) && powerSurgeCount >= budget.MaxPowerSurgeEvents && !candidate.IsSemanticPrimary)
        {
            reason = "PowerSurgeLimit";
            return false;
        }
        string effectKey = candidate.Capability.EffectId ?? candidate.Capability.ToyId ?? string.Empty;
        perEffect.TryGetValue(effectKey, out int effectCount);
        if (effectCount >= budget.MaxSameEffectEvents && !candidate.IsSemanticPrimary && !candidate.IsSemanticSupport)
        {
            reason = "SameEffectCap";
            return false;
        }
        perFamily.TryGetValue(candidate.Capability.Family, out int familyCount);
        if (familyCount >= budget.MaxSameFamilyEvents && !candidate.IsHeroAnchor)
        {
            reason = "FamilyCooldown";
            return false;
        }
        // Blocks a second effect on a node with the same evidence kind, unless the new candidate
        // is dead-zone support or the semantic bundle pair rule allows it.
        if (picked.Any(x => x.NodeIndex == candidate.NodeIndex
            && x.EvidenceKind == candidate.EvidenceKind
            && !candidate.IsDeadZoneSupport)
            && !IsSemanticBundlePairAllowed(candidate, picked, budget))
        {
            reason = "SameNodeEvidenceAlreadyUsed";
            return false;
        }
        if (candidate.DeadZoneRisk >= 0.78 && candidate.Capability?.Role != SceneDirectorRecipeEffectRole.Attention && !candidate.IsDeadZoneSupport)
        {
            reason = "DeadZoneRejected";
            return false;
        }
        if (candidate.SubjectAttachmentScore < 0.24 && candidate.Capability?.Role != SceneDirectorRecipeEffectRole.Attention)
        {
            reason = "SubjectAttachmentTooWeak";
            return false;
        }
        return true;
    }
    /// <summary>
    /// Turns the raw candidate score into a selection score given what is already picked. Repeats
    /// of effect, family, node and evidence lower it, while story relevance, subject attachment,
    /// hero, semantic and new-node status raise it. A candidate scoring 0.6 with story 0.5, subject
    /// 0.5, dead-zone risk 0.2 on a new node 2 reaches 0.6+0.19+0.11−0.084+0.64 = 1.456.
    /// </summary>
    private static double AdjustedScore(
        SceneDirectorRecipeEffectCandidate candidate,
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> picked,
        string lastEffect,
        SceneDirectorRecipeEffectFamily? lastFamily,
        IReadOnlyDictionary<int, int> perNode,
        IReadOnlyDictionary<SceneDirectorRecipeEffectFamily, int> perFamily,
        IReadOnlyDictionary<string, int> perEffect,
        SceneDirectorRecipeStrengthBudget budget,
        int nodeCount)
    {
        double score = candidate.Score;
        if (string.Equals(candidate.Capability.EffectId, lastEffect, StringComparison.OrdinalIgnoreCase))
        {
            score -= budget.CooldownPenalty;
        }
        // This penalty stacks with the per-family one below, so repeating the family just used is
        // penalised twice.
        if (lastFamily.HasValue && candidate.Capability.Family == lastFamily.Value)
        {
            score -= budget.FamilyCooldownPenalty;
        }
        if (perNode.TryGetValue(candidate.NodeIndex, out int nodePickCount) && nodePickCount > 0)
        {
            score -= budget.SameNodePenalty * nodePickCount;
        }
        if (perFamily.TryGetValue(candidate.Capability.Family, out int familyCount) && familyCount > 0)
        {
            score -= budget.FamilyCooldownPenalty * Math.Min(2, familyCount);
        }
        string effectKey = candidate.Capability.EffectId ?? candidate.Capability.ToyId ?? string.Empty;
        if (perEffect.TryGetValue(effectKey, out int effectCount) && effectCount > 0)
        {
            // Capped at three repeats. Semantic primaries and supports take 0.55 of the penalty
            // and all others take 1.45, so plain repeats fall off fastest.
            score -= budget.CooldownPenalty * Math.Min(3, effectCount) * (candidate.IsSemanticPrimary || candidate.IsSemanticSupport ? 0.55 : 1.45);
        }
        if (picked.Any(x => x.NodeIndex == candidate.NodeIndex && x.EvidenceKind == candidate.EvidenceKind))
        {
            score -= 0.10;
        }
        if (candidate.IsHeroAnchor)
        {
            score += 0.06;
        }
        if (candidate.Support != null)
        {
            score += SceneDirectorRecipeSupportBridge.ScoreRoleSupport(candidate.Capability, candidate.Support) * 0.10
                - candidate.Support.MaskVisibleRisk * 0.06;
        }
        score += candidate.StoryRelevanceScore * 0.38;
        score += candidate.SubjectAttachmentScore * 0.22;
        score -= candidate.DeadZoneRisk * 0.42;
        if (!picked.Any(x => x.NodeIndex == candidate.NodeIndex))
        {
            // Node 0 gets the larger bonus, which favours placing an effect at the first node.
            score += candidate.NodeIndex == 0 ? 0.88 : 0.64;
        }
        // While fewer distinct nodes are covered than nodeCount, a candidate whose node already
        // has a pick loses 1.75, which is enough to push it behind almost any uncovered node.
        if (picked.Any() && picked.Select(x => x.NodeIndex).Distinct().Count() < Math.Max(1, nodeCount)
            && perNode.TryGetValue(candidate.NodeIndex, out int currentNodeCount)
            && currentNodeCount > 0)
        {
            score -= 1.75;
        }
        if (candidate.IsDeadZoneSupport)
        {
            score += 0.05;
        }
        if (candidate.IsSemanticPrimary)
        {
            score += candidate.SemanticScore * 0.34 + 0.10;
        }
        if (candidate.IsSemanticSupport)
        {
            score += candidate.SemanticScore * 0.24 + 0.06;
        }
        return score;
    }
    /// <summary>
    /// Lazily yields the evidence regions an effect of this capability may target. The hero region
    /// comes first when it suits the role, then the best region for each preferred kind. Null
    /// evidence or capability yields nothing.
    /// </summary>
    private static IEnumerable<VisualEvidenceRegion> ResolveRegionsForCapability(
        VisualEvidenceMap evidence,
        SceneDirectorRecipeEffectCapability capability,
        VisualEvidenceRegion hero)
    {
        if (evidence == null || capability == null)
        {
            yield break;
        }

        if (hero != null && IsRegionUsefulForRole(hero.Kind, capability.Role))
        {
            yield return hero;
        }

        foreach (var kind in capability.PreferredRegions ?? Array.Empty<VisualEvidenceRegionKind>())
        {
            var region = evidence.Best(kind);
            // Skips a preferred region that has the hero's kind and whose centre lies within 0.03
            // of the hero's, so the hero is not offered twice. A kind listed twice in
            // PreferredRegions yields its region twice.
            if (region != null && (hero == null || region.Kind != hero.Kind || Distance(region.CenterX, region.CenterY, hero.CenterX, hero.CenterY) > 0.03))
            {
                yield return region;
            }
        }
    }
}
