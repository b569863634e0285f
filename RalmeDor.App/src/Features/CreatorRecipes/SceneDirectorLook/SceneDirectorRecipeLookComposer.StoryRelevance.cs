/*
 * Fills empty story beats in a picked effect list and scores how well an effect fits a beat.
 * EnsureProfessionalBeatCoverage walks each node, picks the best unused candidate for every empty
 * node, and either adds it or swaps it for a weaker effect stacked on another node once a
 * strength-based count is reached. ResolveStoryRelevance builds a subject-attachment score first,
 * since the dead-zone estimate needs it. It then combines role fit, timing fit and dead-zone risk
 * into a story score and an allowed flag. It also names a timing role and writes a reason string.
 * The remaining helpers build log text, merge reasons, rank candidates and assign node phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Obdemex.SceneUnderstanding;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook
{
    public sealed partial class SceneDirectorRecipeLookComposer
    {
        // Final professional beat coverage gate. Rage/Battle recipes must not lose their hook or
        // payoff when clip duration naturally drops the number of enabled nodes. It only runs when
        // the underlying recipe supplied real candidates; it never invents effects.
        private static IReadOnlyList<SceneDirectorRecipeEffectCandidate> EnsureProfessionalBeatCoverage(
            IReadOnlyList<SceneDirectorRecipeEffectCandidate> picked,
            IReadOnlyList<SceneDirectorRecipeEffectCandidate> candidates,
            SceneDirectorRecipeStrengthBudget budget,
            SceneDirectorRecipeLookStrength strength,
            int desired,
            int nodeCount)
        {
            // Both inputs are copied into new lists with null entries dropped, so the adds and
            // removes below never touch the caller's lists; the candidate objects themselves are
            // still shared with the caller.
            var result = (picked ?? Array.Empty<SceneDirectorRecipeEffectCandidate>()).Where(x => x != null).ToList();
            var source = (candidates ?? Array.Empty<SceneDirectorRecipeEffectCandidate>()).Where(x => x != null).ToList();
            // With no nodes or no candidates the filtered picks come back in their incoming order,
            // skipping the final sort.
            if (nodeCount <= 0 || source.Count == 0) return result;

            // For example, with nodeCount 4 and desired 5, Standard gives max(5, 5) = 5, Bold
            // gives max(5, 8) = 8, and any other strength gives max(5, 6) = 6.
            int requiredMinimum = strength switch
            {
                SceneDirectorRecipeLookStrength.Standard => Math.Max(desired, nodeCount + 1),
                SceneDirectorRecipeLookStrength.Bold => Math.Max(desired, nodeCount * 2),
                _ => Math.Max(desired, nodeCount + 2)
            };

            // Nodes are visited from the hook upward, and each fill changes result, so the count
            // check for later nodes sees earlier additions.
            for (int node = 0; node < nodeCount; node++)
            {
                // A node that already has at least one effect is left as is; only fully empty
                // nodes are filled.
                if (result.Any(x => x.NodeIndex == node)) continue;
                // Because this node has no pick yet, every candidate here gets the same +1.15
                // empty-beat bonus in CoverageSelectionScore. Ties keep source order because LINQ
                // ordering is stable.
                var replacement = source
                    .Where(x => x.NodeIndex == node && !result.Any(r => ReferenceEquals(r, x)))
                    .Where(IsProfessionalCoverageCandidate)
                    .OrderByDescending(x => CoverageSelectionScore(x, result, budget, nodeCount))
                    .FirstOrDefault();

                // If no candidate on this node passes the professional filter, the node stays
                // empty and only a warning is logged.
                if (replacement == null)
                {
                    Log.Warning("[RECIPE_COVERAGE_GATE] Node={Node} Result=Fail Reason=NoStoryRelevantCandidate", node);
                    continue;
                }

                // Once the list holds requiredMinimum effects, a new beat is only admitted by
                // swapping out an extra effect from a node that holds two or more. This keeps the
                // count from growing while still covering the empty beat.
                if (result.Count >= requiredMinimum)
                {
                    // Avoid overfilling professional density: replace the weakest effect stacked on
                    // another non-hook node instead of adding one more.
                    var replaceable = result
                        .Where(x => x.NodeIndex != node && x.NodeIndex != 0)
                        .GroupBy(x => x.NodeIndex)
                        .Where(g => g.Count() > 1)
                        .SelectMany(g => g)
                        .OrderBy(x => x.NodeIndex == 0 ? 10.0 : CoverageSelectionScore(x, result, budget, nodeCount))
                        .FirstOrDefault();

                    if (replaceable != null)
                    {
                        // After the removal, control falls through to the add below, so the total
                        // count is unchanged by a swap.
                        result.Remove(replaceable);
                        Log.Information(
                            "[RECIPE_COVERAGE_GATE] Node={Node} Result=ReplaceStacked OldNode={OldNode} OldEffect={OldEffect} NewEffect={NewEffect}",
                            node, replaceable.NodeIndex, replaceable.Capability?.ToyId ?? "<none>", replacement.Capability?.ToyId ?? "<none>");
                    }
                    else if (result.Count >= requiredMinimum)
                    {
                        Log.Warning(
                            "[RECIPE_COVERAGE_GATE] Node={Node} Result=Fail Reason=BudgetFullNoReplaceCandidate NewEffect={Effect}",
                            node, replacement.Capability?.ToyId ?? "<none>");
                        // When no node holds a second effect to give up, this node is skipped and
                        // stays empty.
                        continue;
                    }
                }

                // The boost is written onto the shared candidate object. For example, a hook
                // candidate scored 0.50 becomes 0.70, while a later beat at 0.50 becomes 0.62.
                replacement.Score = Clamp01(replacement.Score + (node == 0 ? 0.20 : 0.12));
                replacement.Reason = AppendGateReason(replacement.Reason, node == 0
                    ? "Hook coverage gate forced an early visible hit."
                    : "Beat coverage gate filled this previously empty story beat.");
                // This runs for both the plain fill and the swap paths.
                result.Add(replacement);
                Log.Information(
                    "[RECIPE_COVERAGE_GATE] Node={Node} Result=Filled Effect={Effect} Story={Story:F3} Subject={Subject:F3} DeadZone={Dead:F3} TimingRole={TimingRole}",
                    node, replacement.Capability?.ToyId ?? "<none>", replacement.StoryRelevanceScore, replacement.SubjectAttachmentScore, replacement.DeadZoneRisk, replacement.TimingRole);
            }

            // The output is ordered by start time, then node phase, then highest score, which is
            // also the order used in the swap path's ranking inputs on the next call.
            return result
                .OrderBy(x => x.NodeStartSeconds)
                .ThenBy(x => x.NodePhase)
                .ThenByDescending(x => x.Score)
                .ToList();
        }

        /// <summary>
        /// Attention effects skip the dead-zone check and need only one of the two scores at 0.28
        /// or above. Every other role needs both thresholds and must pass the dead-zone rule.
        /// </summary>
        private static bool IsProfessionalCoverageCandidate(SceneDirectorRecipeEffectCandidate candidate)
        {
            if (candidate == null) return false;
            if (candidate.Capability?.Role == SceneDirectorRecipeEffectRole.Attention)
                return candidate.StoryRelevanceScore >= 0.28 || candidate.SubjectAttachmentScore >= 0.28;

            // Do not force a candidate into a filled node if it is mostly empty-space risk and does not
            // know the subject. Coverage should reduce blank tracks, not create dead VFX.
            if (candidate.DeadZoneRisk >= 0.72 && !candidate.IsDeadZoneSupport)
                return false;
            // For example, story 0.40 with subject 0.30 passes, but story 0.33 fails even with a
            // strong subject score.
            return candidate.StoryRelevanceScore >= 0.34 && candidate.SubjectAttachmentScore >= 0.28;
        }

        /// <summary>
        /// Story-aware selection contract for every SmartToy recipe, especially Rage/Battle recipes.
        /// Combines: hero/person subject connection, region/support plausibility, semantic score,
        /// role-to-story fit, and timing-role fit.
        /// </summary>
        private static RecipeStoryRelevanceResult ResolveStoryRelevance(
            string recipeKey,
            int nodeIndex,
            int nodeCount,
            SceneDirectorRecipeEffectCapability capability,
            VisualEvidenceRegion region,
            VisualEvidenceRegion hero,
            VisualEvidenceSnapshot full,
            SceneDirectorRecipeSupportMapSummary support,
            (bool semanticPrimary, bool semanticSupport, string primaryLabel, string supportLabels, double semanticScore) semanticFlags,
            SceneDirectorRecipeSmartTargetShape smartShape,
            bool isPayoffNode)
        {
            // A null region is treated as Unknown, which gets a base of 0.16 here and an extra
            // 0.28 in the dead-zone estimate.
            var kind = region?.Kind ?? VisualEvidenceRegionKind.Unknown;
            double kindBase = kind switch
            {
                VisualEvidenceRegionKind.EyeOrGazePoint => 0.88,
                VisualEvidenceRegionKind.ActionOrGesture => 0.82,
                VisualEvidenceRegionKind.Face => 0.68,
                VisualEvidenceRegionKind.PersonBody => 0.62,
                VisualEvidenceRegionKind.HeroPoint => 0.50,
                VisualEvidenceRegionKind.NegativeSpace => 0.12,
                VisualEvidenceRegionKind.Horizon => 0.48,
                _ => 0.16
            };

            // Missing hero or region uses a fixed distance of 0.18, which gives a hero connection
            // of about 1 − 0.18/0.46 ≈ 0.61.
            double distanceToHero = hero == null || region == null
                ? 0.18
                : Distance(region.CenterX, region.CenterY, hero.CenterX, hero.CenterY);
            // Distance is scaled against 0.46. For example, a distance of 0.23 gives 0.50, and
            // anything at 0.46 or beyond drops to zero before clamping.
            double heroConnection = Clamp01(1.0 - (distanceToHero / 0.46));
            // The five support weights sum to 0.88, so even a support map at 1.0 everywhere
            // contributes at most 0.88 here.
            double supportSubject = Clamp01(
                (support?.Structure ?? 0.0) * 0.22 +
                (support?.EnergyPath ?? 0.0) * 0.20 +
                (support?.MaterialReaction ?? 0.0) * 0.16 +
                (support?.ShadowAnchor ?? 0.0) * 0.14 +
                (support?.HighlightSeam ?? 0.0) * 0.16);
            double semanticSubject = Clamp01(semanticFlags.semanticScore);
            // Example: Face (0.68), hero link 0.50, support 0.20, semantic 0.40 gives 0.2856 +
            // 0.15 + 0.036 + 0.04 ≈ 0.51.
            double subjectAttachment = Clamp01(kindBase * 0.42 + heroConnection * 0.30 + supportSubject * 0.18 + semanticSubject * 0.10);

            double roleFit = ScoreStoryRoleFit(capability, kind, full, support, semanticFlags, isPayoffNode);
            bool forceRageLike = IsForceRageLikeRecipe(recipeKey, semanticFlags);
            double timingBoost = ScoreTimingRoleFit(capability, nodeIndex, nodeCount, forceRageLike, semanticFlags, isPayoffNode);
            // This call must follow the attachment step, because attachment below 0.30 raises the
            // dead-zone risk.
            double deadZone = EstimateDeadZoneRisk(capability, kind, subjectAttachment, support, semanticFlags, full);
            // Example: subject 0.50, role fit 0.60, timing 0.76, semantic 0.40, dead zone 0.12 and
            // no mask risk give 0.20 + 0.18 + 0.137 + 0.048 − 0.038 ≈ 0.53.
            double storyScore = Clamp01(subjectAttachment * 0.40 + roleFit * 0.30 + timingBoost * 0.18 + semanticSubject * 0.12 - deadZone * 0.32 - (support?.MaskVisibleRisk ?? 0.0) * 0.08);
            string timingRole = ResolveTimingRole(capability, nodeIndex, nodeCount, forceRageLike, isPayoffNode);

            // This is the base gate for every role; the branches below can only tighten it, except
            // for the hook override further down.
            bool allowed = storyScore >= 0.30 && subjectAttachment >= 0.24;
            if (capability?.Role == SceneDirectorRecipeEffectRole.Atmosphere)
            {
                // Atmosphere has to stay grounded in the subject, the face, a strong energy path
                // or a primary semantic label, and must not sit in a high dead-zone placement.
                bool grounded = subjectAttachment >= 0.34
                    || kind == VisualEvidenceRegionKind.Face
                    || (support?.EnergyPath ?? 0.0) >= 0.48
                    || semanticFlags.semanticPrimary;
                // Atmosphere uses the stricter combined rule and skips the negative-space ban in
                // the next branch.
                allowed = allowed && grounded && deadZone < 0.78;
            }
            else if (capability?.Role != SceneDirectorRecipeEffectRole.Attention
                && (kind == VisualEvidenceRegionKind.NegativeSpace || deadZone >= 0.78))
            {
                // Only an attention wash may be placed in negative space or in a high dead-zone placement.
                allowed = false;
            }

            // A strongly semantic hook node must not disappear only because
            // the heuristic support map is low-confidence; visible limits still clamp renderer output.
            bool preserveProminentSemantic = nodeIndex == 0 && semanticFlags.semanticScore >= 0.50 &&
                (capability?.Role == SceneDirectorRecipeEffectRole.Atmosphere || capability?.Role == SceneDirectorRecipeEffectRole.Energy || capability?.Role == SceneDirectorRecipeEffectRole.LocalLight || capability?.Role == SceneDirectorRecipeEffectRole.Reveal);
            // This override runs last, so it re-enables a strong semantic hook even after the
            // dead-zone or negative-space rules rejected it. The reason string then records pass.
            if (preserveProminentSemantic) allowed = true;

            var reason = BuildStoryRelevanceReason(kind, heroConnection, roleFit, timingBoost, subjectAttachment, deadZone, storyScore, timingRole, allowed);
            return new RecipeStoryRelevanceResult(storyScore, subjectAttachment, deadZone, allowed, timingRole, reason);
        }

        private static double ScoreStoryRoleFit(
            SceneDirectorRecipeEffectCapability capability,
            VisualEvidenceRegionKind kind,
            VisualEvidenceSnapshot full,
            SceneDirectorRecipeSupportMapSummary support,
            (bool semanticPrimary, bool semanticSupport, string primaryLabel, string supportLabels, double semanticScore) semanticFlags,
            bool isPayoffNode)
        {
            // A null capability scores zero role fit, which alone keeps the story score lower.
            if (capability == null) return 0.0;
            double score;
            // Each role gets a higher base when the evidence region matches the kinds it suits;
            // everything else gets a low base.
            switch (capability.Role)
            {
                case SceneDirectorRecipeEffectRole.Energy:
                    score = kind is VisualEvidenceRegionKind.Face or VisualEvidenceRegionKind.HeroPoint ? 0.72 : 0.28;
                    break;
                case SceneDirectorRecipeEffectRole.LocalLight:
                    score = kind is VisualEvidenceRegionKind.Face or VisualEvidenceRegionKind.HeroPoint or VisualEvidenceRegionKind.Horizon ? 0.68 : 0.34;
                    break;
                case SceneDirectorRecipeEffectRole.Atmosphere:
                    score = kind is VisualEvidenceRegionKind.EyeOrGazePoint or VisualEvidenceRegionKind.PersonBody ? 0.72 : 0.32;
                    break;
                case SceneDirectorRecipeEffectRole.Reveal:
                    score = kind is VisualEvidenceRegionKind.Face or VisualEvidenceRegionKind.EyeOrGazePoint or VisualEvidenceRegionKind.ActionOrGesture ? 0.70 : 0.30;
                    break;
                case SceneDirectorRecipeEffectRole.Attention:
                    score = kind is VisualEvidenceRegionKind.EyeOrGazePoint or VisualEvidenceRegionKind.NegativeSpace ? 0.54 : 0.26;
                    break;
                case SceneDirectorRecipeEffectRole.Dust:
                    score = kind is VisualEvidenceRegionKind.PersonBody or VisualEvidenceRegionKind.HeroPoint ? 0.54 : 0.24;
                    break;
                default:
                    score = 0.24;
                    break;
            }

            // Semantic labels and payoff nodes push toward stronger role lanes even when
            // support confidence is imperfect.
            if (semanticFlags.semanticPrimary) score += 0.20;
            // Primary and support semantic flags stack, so a beat carrying both gains 0.34 before
            // clamping.
            if (semanticFlags.semanticSupport) score += 0.14;
            if (isPayoffNode && capability.Role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal)
                score += 0.10;
            // A fifth of the support bridge's role score is added last, then the total is clamped.
            score += SceneDirectorRecipeSupportBridge.ScoreRoleSupport(capability, support) * 0.20;
            return Clamp01(score);
        }

        private static double ScoreTimingRoleFit(
            SceneDirectorRecipeEffectCapability capability,
            int nodeIndex,
            int nodeCount,
            bool forceRageLike,
            (bool semanticPrimary, bool semanticSupport, string primaryLabel, string supportLabels, double semanticScore) semanticFlags,
            bool isPayoffNode)
        {
            if (capability == null) return 0.0;
            // Phase is the node's position across the clip. For example, node 2 of 5 gives 2/4 =
            // 0.50, and a single-node clip counts as 1.0.
            double phase = nodeCount <= 1 ? 1.0 : nodeIndex / Math.Max(1.0, nodeCount - 1);
            // In rage-like recipes, the hook and first-half checks come before the payoff check. A
            // payoff node in the first half therefore gets the build value, and later non-payoff
            // nodes fall through to the general rules below.
            if (forceRageLike)
            {
                if (nodeIndex == 0) return capability.Role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.LocalLight ? 0.88 : 0.34;
                if (phase < 0.50) return capability.Role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.LocalLight ? 0.82 : 0.44;
                if (isPayoffNode) return capability.Role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal ? 0.90 : 0.46;
            }
            // For ordinary recipes the hook favours focused roles such as local light, reveal and
            // attention.
            if (nodeIndex == 0) return capability.Role is SceneDirectorRecipeEffectRole.LocalLight or SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.Attention ? 0.76 : 0.50;
            if (isPayoffNode)
                return capability.Role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal ? 0.82 : 0.42;
            return capability.Role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.LocalLight or SceneDirectorRecipeEffectRole.Dust ? 0.66 : 0.52;
        }

        private static double EstimateDeadZoneRisk(
            SceneDirectorRecipeEffectCapability capability,
            VisualEvidenceRegionKind kind,
            double subjectAttachment,
            SceneDirectorRecipeSupportMapSummary support,
            (bool semanticPrimary, bool semanticSupport, string primaryLabel, string supportLabels, double semanticScore) semanticFlags,
            VisualEvidenceSnapshot full)
        {
            // Negative space starts near the top of the scale, while every other kind starts at
            // 0.12.
            double risk = kind == VisualEvidenceRegionKind.NegativeSpace ? 0.86 : 0.12;
            if (kind == VisualEvidenceRegionKind.Unknown) risk += 0.28;
            // Weak attachment raises risk steeply. For example, subject 0.20 adds 0.17, so an
            // Unknown region with low support confidence reaches 0.12 + 0.28 + 0.17 + 0.12 = 0.69.
            if (subjectAttachment < 0.30) risk += (0.30 - subjectAttachment) * 1.7;
            if ((support?.Confidence ?? 0.0) < 0.22) risk += 0.12;
            if ((support?.MaskVisibleRisk ?? 0.0) > 0.62) risk += 0.10;
            if (semanticFlags.semanticPrimary || semanticFlags.semanticSupport) risk -= 0.12;
            // Attention scaling comes after the additions and before the feature-support
            // deduction. The 0.69 example above becomes about 0.38.
            if (capability?.Role == SceneDirectorRecipeEffectRole.Attention) risk *= 0.55;
            if (full != null && full.FeatureSupport > 0.48) risk -= 0.06;
            return Clamp01(risk);
        }

        private static string ResolveTimingRole(
            SceneDirectorRecipeEffectCapability capability,
            int nodeIndex,
            int nodeCount,
            bool forceRageLike,
            bool isPayoffNode)
        {
            // The hook label wins over payoff, so a hook that is also the payoff node is still
            // labelled HookHit.
            if (nodeIndex == 0) return forceRageLike ? "HookHit:RageIgnition" : "HookHit:FocusStart";
            if (isPayoffNode) return forceRageLike ? "Payoff:RagePeak" : "Payoff:Reveal";
            // Example with five nodes: node 1 (phase 0.25) is Build, node 2 (0.50) is Escalation,
            // and node 3 (0.75) is PrePayoff because the check is strictly below 0.75.
            double phase = nodeCount <= 1 ? 1.0 : nodeIndex / Math.Max(1.0, nodeCount - 1);
            if (phase < 0.45) return forceRageLike ? "Build:EnergyRise" : "Build:Attention";
            if (phase < 0.75) return forceRageLike ? "Escalation:SurgeStack" : "Escalation:Motion";
            return forceRageLike ? "PrePayoff:Pressure" : "PrePayoff:Focus";
        }

        private static bool IsForceRageLikeRecipe(string recipeKey, (bool semanticPrimary, bool semanticSupport, string primaryLabel, string supportLabels, double semanticScore) semanticFlags)
        {
            // Null parts interpolate as empty text, so a missing key or label just contributes
            // nothing to the substring search.
            string joined = $"{recipeKey} {semanticFlags.primaryLabel} {semanticFlags.supportLabels}".ToLowerInvariant();
            // This is a plain substring test, so any word containing one of these fragments also
            // marks the recipe as rage-like.
            return joined.Contains("rage") || joined.Contains("battle") || joined.Contains("surge") || joined.Contains("activation") || joined.Contains("creature") || joined.Contains("dark");
        }

        private static double ResolveProfessionalNodePhase(SceneDirectorRecipeEffectCandidate candidate)
        {
            if (candidate == null) return 0.50;
            bool isHook = candidate.NodeIndex == 0;
            // Payoff is detected from the label prefix that ResolveTimingRole produces, while the
            // hook is detected by node index.
            bool isPayoff = candidate.TimingRole.StartsWith("Payoff", StringComparison.OrdinalIgnoreCase);
            // Roles outside the table keep their existing phase unless they sit on the hook node.
            return candidate.Capability.Role switch
            {
                SceneDirectorRecipeEffectRole.Energy => isHook ? 0.24 : isPayoff ? 0.50 : 0.38,
                SceneDirectorRecipeEffectRole.LocalLight => isHook ? 0.20 : 0.34,
                SceneDirectorRecipeEffectRole.Atmosphere => isHook ? 0.18 : isPayoff ? 0.44 : 0.32,
                SceneDirectorRecipeEffectRole.Reveal => isHook ? 0.24 : isPayoff ? 0.58 : 0.46,
                SceneDirectorRecipeEffectRole.Attention => isHook ? 0.16 : 0.28,
                SceneDirectorRecipeEffectRole.Dust => isHook ? 0.32 : 0.42,
                _ => isHook ? 0.22 : candidate.NodePhase
            };
        }

        private static string BuildTargetExplain(
            SceneDirectorRecipeEffectCapability capability,
            VisualEvidenceRegion region,
            SceneDirectorRecipeSmartTargetShape smartShape,
            SceneDirectorRecipeSupportMapSummary support,
            RecipeStoryRelevanceResult relevance)
        {
            // Builds a one-line summary of the target choice, and uses placeholders so missing
            // parts never break the text.
            return $"effect={capability?.ToyId ?? "<none>"}; role={capability?.Role.ToString() ?? "<none>"}; evidence={region?.Kind.ToString() ?? "<none>"}; shape={smartShape}; support={support?.PrimaryDriver ?? "none"}:{support?.Confidence ?? 0:0.00}; story={relevance.StoryScore:0.00}; subject={relevance.SubjectAttachment:0.00}; dead={relevance.DeadZoneRisk:0.00}; timing={relevance.TimingRole}";
        }

        private static string BuildStoryRelevanceReason(VisualEvidenceRegionKind kind, double heroConnection, double roleFit, double timingBoost, double subjectAttachment, double deadZoneRisk, double storyScore, string timingRole, bool allowed)
        {
            // The prefix reflects the final allowed flag, including the hook override.
            var prefix = allowed ? "StoryGate pass" : "StoryGate reject";
            return $"{prefix}: evidence={kind}, heroLink={heroConnection:0.00}, roleFit={roleFit:0.00}, timingFit={timingBoost:0.00}, subject={subjectAttachment:0.00}, deadZone={deadZoneRisk:0.00}, story={storyScore:0.00}, timingRole={timingRole}.";
        }

        private static string AppendGateReason(string existing, string addition)
        {
            // An empty existing reason returns the addition alone, or an empty string when both
            // are missing.
            if (string.IsNullOrWhiteSpace(existing)) return addition ?? string.Empty;
            if (string.IsNullOrWhiteSpace(addition)) return existing;
            // Trailing whitespace on the existing text is trimmed so the two parts are joined by
            // exactly one space.
            return existing.TrimEnd() + " " + addition;
        }

        private static double CoverageSelectionScore(
            SceneDirectorRecipeEffectCandidate candidate,
            IReadOnlyList<SceneDirectorRecipeEffectCandidate> picked,
            SceneDirectorRecipeStrengthBudget budget,
            int nodeCount)
        {
            if (candidate == null) return double.NegativeInfinity;
            // Example: score 0.50, story 0.60, subject 0.50, dead zone 0.20 gives 0.50 + 0.252 +
            // 0.14 − 0.076 = 0.816. An empty node would raise it to 1.966, plus 0.52 on the hook.
            double score = candidate.Score + candidate.StoryRelevanceScore * 0.42 + candidate.SubjectAttachmentScore * 0.28 - candidate.DeadZoneRisk * 0.38;
            // Fill missing beats first.
            if (!picked.Any(x => x.NodeIndex == candidate.NodeIndex)) score += 1.15;
            if (candidate.NodeIndex == 0) score += 0.52;
            if (candidate.IsSemanticPrimary) score += candidate.SemanticScore * 0.32;
            if (candidate.IsSemanticSupport) score += candidate.SemanticScore * 0.20;
            // Attention loses a little outside the hook, so other roles are preferred for later
            // beats when scores are close.
            if (candidate.Capability?.Role == SceneDirectorRecipeEffectRole.Attention && candidate.NodeIndex != 0) score -= 0.12;
            return score;
        }

        private static double ScoreSemanticFit(SceneDirectorRecipeEffectCapability capability, SceneSemanticProbeResult semantic)
        {
            // Without a capability or a useful semantic signal there is no semantic fit at all.
            if (capability == null || semantic == null || !semantic.HasUsefulSemanticSignal) return 0.0;
            double best = 0.0;
            // Only the five top semantic scores are considered, and the single best product is
            // kept rather than a sum.
            foreach (var score in semantic.TopScores(5))
            {
                double fit = ScoreSemanticScoreFit(capability, score);
                // Weights below 0.05 are floored to 0.05, so a low-weight label still counts
                // slightly instead of vanishing.
                best = Math.Max(best, fit * score.Score * Math.Max(0.05, score.Weight));
            }
            return Clamp01(best);
        }
    }
}
