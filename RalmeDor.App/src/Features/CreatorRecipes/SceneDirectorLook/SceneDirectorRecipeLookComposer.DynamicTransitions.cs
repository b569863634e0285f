/*
 * Turns scene-boundary evidence into scored dynamic transition slots, and scores effect candidates
 * for a region. BuildDynamicTransitionSlots loads the base preview timing map and indexes its
 * nodes by token. For each chosen boundary it resolves visual evidence for the source and target
 * nodes, then picks a transition spec by scoring the plan against that evidence and the slots
 * already built. From the evidence score it derives the gesture, time range, intensity and
 * fade-out, and logs each slot. The growing slot list is shared state, so each pick depends on
 * earlier ones. ScoreCandidate separately blends region, full-frame, semantic and support signals
 * into four scores clamped to 0..1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook
{
    public sealed partial class SceneDirectorRecipeLookComposer
    {
        /// <summary>
        /// Builds a raw visual score from region confidence, role fit and full-frame features
        /// weighted by the capability, then adds situational bonuses. It blends that score with
        /// fit, semantic, support, safety, action and clarity terms into the dynamic score. Only
        /// the returned values are clamped; the intermediate score and actionScore can go above 1.
        /// For example, confidence 0.5 with fit 0.5 contributes 0.11 + 0.14 = 0.25 before any
        /// feature terms.
        /// </summary>
        private static (double DynamicScore, double VisualScore, double FitScore, double SafetyScore) ScoreCandidate(
            string recipeKey,
            SceneDirectorRecipeEffectCapability capability,
            VisualEvidenceRegion region,
            VisualEvidenceSnapshot full,
            SceneDirectorRecipeLookStrength strength,
            SceneDirectorRecipeStrengthBudget budget,
            bool isPayoffNode,
            bool weakEvidence,
            VisualEvidenceRegionKind? heroKind,
            SceneSemanticProbeResult semantic,
            SceneDirectorRecipeSupportMapSummary support)
        {
            // A null region counts as zero confidence, and its fit is scored as if it were a
            // Subject region.
            var confidence = region?.Confidence ?? 0d;
            var fit = ScoreRoleRegionFit(capability.Role, region?.Kind ?? VisualEvidenceRegionKind.Subject, full);
            // Confidence and fit carry fixed weights and the capability's weights decide which
            // frame features matter. Feature support and color energy get small fixed weights for
            // every capability.
            double score = confidence * 0.22d +
                           fit * 0.28d +
                           full.BrightLineScore * capability.BrightLineWeight +
                           full.DarkPocketScore * capability.DarkPocketWeight +
                           full.EdgeEnergy * capability.EdgeWeight +
                           full.FlowScore * capability.FlowWeight +
                           full.DetailDensity * capability.DetailWeight +
                           full.FeatureSupport * 0.08d +
                           full.ColorEnergy * 0.04d;

            // A null region never matches here, because region?.Kind is then null, so it gets no
            // safe-space bonus.
            if (region?.Kind == VisualEvidenceRegionKind.Safe)
            {
                score += capability.SafeSpaceWeight;
            }

            // This flat bonus applies only when a hero kind is given and the region is of that
            // kind.
            if (heroKind.HasValue && region?.Kind == heroKind.Value)
            {
                score += 0.08d;
            }

            if (isPayoffNode)
            {
                // Payoff nodes receive both the capability's own payoff weight and the strength
                // budget's boost.
                score += capability.PayoffWeight + budget.PayoffBoost;
            }

            var semanticFit = ScoreSemanticFit(capability, semantic);
            var supportFit = SceneDirectorRecipeSupportBridge.ScoreRoleSupport(capability, support);
            // Semantic and support fit are folded in here and also weighted again directly in
            // dynamicScore, so they count twice.
            var fitScore = Clamp01(ResolveRecipeFit(recipeKey, capability, strength) +
                                   semanticFit * 0.22d +
                                   supportFit * 0.10d);
            var shorts = SceneDirectorRecipeShortsEnergyBudget.Resolve(strength);
            var clarityScore = shorts.ScoreFocusClarity(full);
            // Each unit of highlight risk costs 0.30 and Attention roles get back 0.08. For
            // example, risk 0.5 gives 0.85 for most roles and 0.93 for Attention.
            var safetyScore = Clamp01(1d - full.HighlightRisk * 0.30d +
                                      (capability.Role == SceneDirectorRecipeEffectRole.Attention ? 0.08d : 0d));
            var actionEvidence = shorts.ScoreActionEvidence(full);
            var deadZone = shorts.ScoreDeadZone(full);
            // Bold leans on measured action evidence, the full capability weight and retention
            // pressure. Other strengths scale the capability weight to 0.22 and evidence to 0.08.
            // The budget's action bias applies in both cases.
            var actionScore = strength == SceneDirectorRecipeLookStrength.Bold
                ? actionEvidence * 0.34d + capability.ActionWeight + budget.ActionBias + shorts.RetentionPressure * 0.08d
                : capability.ActionWeight * 0.22d + actionEvidence * 0.08d + budget.ActionBias;
            // These dead-zone and action boosts change the raw score after fitScore and
            // safetyScore are computed, so only the visual and dynamic scores see them.
            if (deadZone > 0.48d && capability.Role is SceneDirectorRecipeEffectRole.Texture or SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.Reveal)
            {
                score += deadZone * shorts.DeadZoneBoost;
            }

            // Only Bold gets this boost, and only for Impact, Motion and Atmosphere families when
            // action evidence is above 0.46.
            if (strength == SceneDirectorRecipeLookStrength.Bold && actionEvidence > 0.46d && capability.Family is SceneDirectorRecipeEffectFamily.Impact or SceneDirectorRecipeEffectFamily.Motion or SceneDirectorRecipeEffectFamily.Atmosphere)
            {
                score += actionEvidence * shorts.ActionEvidenceBoost;
            }

            // The penalty grows with how far clarity falls below the floor, and Bold is charged
            // less per unit. For example, floor 0.5 and clarity 0.3 under Subtle give -(0.2 ×
            // 0.14) = -0.028.
            var clarityPenalty = clarityScore < shorts.FocusClarityFloor
                ? -(shorts.FocusClarityFloor - clarityScore) * (strength == SceneDirectorRecipeLookStrength.Bold ? 0.08d : 0.14d)
                : 0d;
            // The weights sum to 1.10 and the raw score is unclamped, so the clamp at the end is
            // what keeps the result in range.
            var dynamicScore = score * 0.38d +
                               fitScore * 0.18d +
                               semanticFit * 0.17d +
                               supportFit * 0.18d +
                               safetyScore * 0.06d +
                               actionScore * 0.09d +
                               clarityScore * 0.04d +
                               clarityPenalty;
            // Mask-visible risk costs 0.10 per unit, or 0.04 for Attention roles; null support
            // means no penalty.
            dynamicScore -= (support?.MaskVisibleRisk ?? 0d) * (capability.Role == SceneDirectorRecipeEffectRole.Attention ? 0.04d : 0.10d);
            if (isPayoffNode)
            {
                dynamicScore += shorts.PayoffSpikeBoost;
            }

            if (weakEvidence)
            {
                // Weak evidence hurts Bold only slightly (0.03) but costs other strengths 0.12.
                dynamicScore -= strength == SceneDirectorRecipeLookStrength.Bold ? 0.03d : 0.12d;
            }

            // Power-surge roles are penalized when the frame has neither enough bright lines nor
            // enough flow.
            if (IsPowerSurgeRole(capability) && full.BrightLineScore < 0.18d && full.FlowScore < 0.30d)
            {
                dynamicScore -= 0.22d;
            }

            // A Reveal away from a payoff node is discouraged in Subtle mode.
            if (capability.Role == SceneDirectorRecipeEffectRole.Reveal && !isPayoffNode && strength == SceneDirectorRecipeLookStrength.Subtle)
            {
                dynamicScore -= 0.16d;
            }

            if (semanticFit >= 0.42d && isPayoffNode)
            {
                dynamicScore += 0.06d;
            }

            // The visual score returned here is the clamped raw score, including the safe, hero,
            // payoff, dead-zone and action bonuses.
            return (
                Clamp01(dynamicScore),
                Clamp01(score),
                Clamp01(fitScore),
                Clamp01(safetyScore)
            );
        }

        /// <summary>
        /// Stretches a gesture along its own direction, moving the start back by 0.18 and the end
        /// forward by 0.16, then clamps each coordinate into [edgeInset, 1 - edgeInset]. For
        /// example, (0.4,0.5)→(0.6,0.5) with inset 0.08 becomes (0.22,0.5)→(0.76,0.5). Each axis is
        /// clamped on its own, so a diagonal that hits an inset can change angle.
        /// </summary>
        private static (double StartX, double StartY, double EndX, double EndY) ProjectGestureTowardEdges(
            double startX,
            double startY,
            double endX,
            double endY,
            double edgeInset)
        {
            var dx = endX - startX;
            var dy = endY - startY;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // With almost no length there is no direction to extend along, and dividing would blow
            // up. The points are then only clamped to 0..1, not to the inset.
            if (length < 0.001d)
            {
                return (Clamp01(startX), Clamp01(startY), Clamp01(endX), Clamp01(endY));
            }

            dx /= length;
            dy /= length;
            const double startSlack = 0.18d;
            const double endSlack = 0.16d;
            var tunedStartX = startX - dx * startSlack;
            var tunedStartY = startY - dy * startSlack;
            var tunedEndX = endX + dx * endSlack;
            var tunedEndY = endY + dy * endSlack;
            return (
                Clamp(tunedStartX, edgeInset, 1d - edgeInset),
                Clamp(tunedStartY, edgeInset, 1d - edgeInset),
                Clamp(tunedEndX, edgeInset, 1d - edgeInset),
                Clamp(tunedEndY, edgeInset, 1d - edgeInset));
        }

        /// <summary>
        /// A cardinal direction needs one axis to exceed the other by a factor of 1.35; otherwise a
        /// diagonal is returned. Positive dy maps to "down", so y grows downward here. For example,
        /// dx 0.3 and dy 0.2 give "right" (0.3 &gt; 0.27), while dx 0.3 and dy 0.25 give
        /// "lower-right". Zero movement also yields "lower-right".
        /// </summary>
        private static string ResolveDirectionToken(double startX, double startY, double endX, double endY, string fallback)
        {
            var dx = endX - startX;
            var dy = endY - startY;
            if (Math.Abs(dx) > Math.Abs(dy) * 1.35d)
            {
                return dx >= 0d ? "right" : "left";
            }

            if (Math.Abs(dy) > Math.Abs(dx) * 1.35d)
            {
                return dy >= 0d ? "down" : "up";
            }

            if (dx >= 0d && dy >= 0d)
            {
                return "lower-right";
            }

            if (dx >= 0d && dy < 0d)
            {
                return "upper-right";
            }

            if (dx < 0d && dy >= 0d)
            {
                return "lower-left";
            }

            return "upper-left";
        }

        /// <summary>
        /// Maps the direction to a gesture token by effect id, compared case-insensitively.
        /// </summary>
        private static string ResolveGestureToken(
            RecipeTransitionSpec spec,
            string direction)
        {
            if (string.Equals(spec.EffectId, "VS|Transition.SD.Gate", StringComparison.OrdinalIgnoreCase))
            {
                // Any direction containing "up" or "down", including the diagonals, selects the
                // vertical gate. Only "left" and "right" give "gate-in".
                return !direction.Contains("up", StringComparison.OrdinalIgnoreCase) &&
                       !direction.Contains("down", StringComparison.OrdinalIgnoreCase)
                    ? "gate-in"
                    : "gate-vertical";
            }

            if (string.Equals(spec.EffectId, "VS|Transition.SD.DiagonalTear", StringComparison.OrdinalIgnoreCase))
            {
                return "diagonal-tear";
            }

            // Diagonal directions have no push of their own and fall through to "push-right", the
            // same as "right".
            return direction switch
            {
                "left" => "push-left",
                "up" => "push-up",
                "down" => "push-down",
                _ => "push-right"
            };
        }

        /// <summary>
        /// Scales transition duration by strength, clamped to a per-strength band. For example,
        /// Bold with evidence 0.5 and retention pressure 0.5 gives 1.02 + 0.09 + 0.04 = 1.15. Any
        /// strength other than Subtle or Bold uses the middle band.
        /// </summary>
        private static double ResolveDynamicTransitionDurationScale(
            SceneDirectorRecipeLookStrength strength,
            double evidenceScore,
            SceneDirectorRecipeShortsEnergyBudget shorts)
        {
            return strength switch
            {
                SceneDirectorRecipeLookStrength.Subtle => Clamp(0.82d + evidenceScore * 0.08d, 0.76d, 0.96d),
                SceneDirectorRecipeLookStrength.Bold => Clamp(1.02d + evidenceScore * 0.18d + shorts.RetentionPressure * 0.08d, 1.02d, 1.30d),
                _ => Clamp(0.92d + evidenceScore * 0.1d, 0.88d, 1.12d)
            };
        }

        /// <summary>
        /// Intensity counterpart of the duration scale. The Bold floor of 1.04 is above its 1.02
        /// base, so Bold always amplifies by at least 4%.
        /// </summary>
        private static double ResolveDynamicTransitionIntensityScale(
            SceneDirectorRecipeLookStrength strength,
            double evidenceScore,
            SceneDirectorRecipeShortsEnergyBudget shorts)
        {
            return strength switch
            {
                SceneDirectorRecipeLookStrength.Subtle => Clamp(0.76d + evidenceScore * 0.1d, 0.72d, 0.94d),
                SceneDirectorRecipeLookStrength.Bold => Clamp(1.02d + evidenceScore * 0.28d + shorts.TransitionAggression * 0.10d, 1.04d, 1.42d),
                _ => Clamp(0.9d + evidenceScore * 0.16d, 0.88d, 1.16d)
            };
        }

        /// <summary>
        /// Builds the human-readable reason stored on the slot and logged. Missing evidence maps
        /// fall back to an empty snapshot, so the formatted values are always present.
        /// </summary>
        private static string BuildTransitionEvidenceReason(
            RecipeTransitionSpec spec,
            VisualEvidenceMap sourceEvidence,
            VisualEvidenceMap targetEvidence,
            double score,
            SceneDirectorRecipeLookStrength strength)
        {
            var source = sourceEvidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
            var target = targetEvidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
            var modeReason = strength == SceneDirectorRecipeLookStrength.Bold
                ? "Strong Shorts mode pushes a clearer visual peak."
                : strength == SceneDirectorRecipeLookStrength.Subtle
                    ? "Subtle mode keeps the boundary clean."
                    : "Balanced mode keeps motion readable.";
            return $"Dynamic transition follows source edge {source.EdgeEnergy:0.00}, target feature {target.FeatureSupport:0.00}, energy score {score:0.00}. {modeReason}";
        }

        /// <summary>
        /// Returns an empty array when inputs, the timing map or its nodes are missing; otherwise
        /// it returns at most the profile's transition count. Boundaries are handled in order
        /// because each pick reads the slots chosen before it.
        /// </summary>
        private static IReadOnlyList<RecipeTransitionSlot> BuildDynamicTransitionSlots(
            VideoStoryCardData story,
            CreatorRecipeDefinition recipe,
            SceneDirectorRecipeLookOptions options,
            double totalDurationSeconds,
            IReadOnlyList<SceneDirectorBoundarySlot> rawSlots,
            IReadOnlyList<RecipeTransitionSpec> transitionPlan,
            SceneDirectorRecipeLookProfile profile,
            double baseDuration)
        {
            if (story is null || rawSlots == null || rawSlots.Count == 0 || recipe == null || options == null)
            {
                return Array.Empty<RecipeTransitionSlot>();
            }

            // The timing map is loaded from the story's path on every call, and a failed load
            // yields no transitions rather than an error.
            if (!SceneDirectorBasePreviewTimingMapService.TryLoad(story.SceneDirectorBasePreviewTimingMapPath, out var timingMap) ||
                timingMap?.Nodes == null ||
                timingMap.Nodes.Count == 0)
            {
                return Array.Empty<RecipeTransitionSlot>();
            }

            var evidenceResolver = new SceneDirectorRecipeEvidenceResolver();
            // Each index is the node's position in the unfiltered list, kept before blank tokens
            // are dropped. Duplicate tokens, compared case-insensitively, keep their first
            // occurrence.
            var nodeLookup = timingMap.Nodes
                .Select((node, index) => new TransitionNodeReference(node, index))
                .Where(x => x.Node != null && !string.IsNullOrWhiteSpace(x.Node.Token))
                .GroupBy(x => x.Node.Token, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
            var slots = new List<RecipeTransitionSlot>();
            var shorts = SceneDirectorRecipeShortsEnergyBudget.Resolve(options.Strength);
            // The loop stops once this many slots exist, even if boundaries remain.
            var targetCount = profile.ResolveTransitionCount(options.Strength, rawSlots.Count);
            for (var rawIndex = 0; rawIndex < rawSlots.Count && slots.Count < targetCount; rawIndex++)
            {
                // Subtle considers only even boundaries plus the last one. For example, with 4 raw
                // slots it uses indexes 0, 2 and 3; with 5 it uses 0, 2 and 4.
                if (options.Strength == SceneDirectorRecipeLookStrength.Subtle &&
                    rawIndex % 2 == 1 &&
                    rawIndex != rawSlots.Count - 1)
                {
                    continue;
                }

                var rawSlot = rawSlots[rawIndex];
                // An unknown or blank token yields a null node at index 0, which becomes empty
                // evidence below.
                var sourceNode = ResolveTransitionNode(nodeLookup, rawSlot.StartToken);
                var targetNode = ResolveTransitionNode(nodeLookup, rawSlot.EndToken);
                var sourceEvidence = sourceNode.Node == null
                    ? EmptyTransitionEvidence(sourceNode.Index, "MissingSourceNode")
                    : evidenceResolver.Resolve(sourceNode.Node, sourceNode.Index);
                var targetEvidence = targetNode.Node == null
                    ? EmptyTransitionEvidence(targetNode.Index, "MissingTargetNode")
                    : evidenceResolver.Resolve(targetNode.Node, targetNode.Index);
                // The current slot list is passed so the picker can avoid repeating the previous
                // effect and penalize effects already used.
                var spec = PickDynamicTransitionSpec(transitionPlan, rawIndex, slots, sourceEvidence, targetEvidence, options.Strength);
                var evidenceScore = ScoreTransitionEvidence(sourceEvidence, targetEvidence, shorts);
                var gesture = ResolveDynamicTransitionGesture(spec, sourceEvidence, targetEvidence, options.Strength, evidenceScore);
                var range = ResolveStableDynamicTransitionRange(rawSlot, spec, options.Strength, evidenceScore, shorts, baseDuration, totalDurationSeconds);
                // The spec intensity is multiplied by the general strength scale and the
                // evidence-driven scale, then bounded to 0.18..1.46.
                var intensity = Clamp(
                    spec.Intensity * ResolveIntensityScale(options.Strength) * ResolveDynamicTransitionIntensityScale(options.Strength, evidenceScore, shorts),
                    0.18d,
                    1.46d);
                // Bold shortens fade-out by 18%. The result stays between the clean padding
                // constant and 0.42 seconds.
                var fadeOut = Clamp(
                    spec.FadeOutSeconds * (options.Strength == SceneDirectorRecipeLookStrength.Bold ? 0.82d : 1d),
                    RecipeTransitionCleanPaddingBeforeSeconds,
                    0.42d);
                var reason = BuildTransitionEvidenceReason(spec, sourceEvidence, targetEvidence, evidenceScore, options.Strength);
                // The slot carries both the adjusted range and the original boundary time, so the
                // raw cut point is kept alongside the stretched window.
                slots.Add(new RecipeTransitionSlot(
                    rawSlot.StartToken,
                    rawSlot.EndToken,
                    range.Start,
                    range.End,
                    rawSlot.BoundaryTimeSeconds,
                    spec.EffectId,
                    spec.Label,
                    gesture.DirectionHint,
                    gesture.GestureToken,
                    gesture.StyleToken,
                    gesture.StartX,
                    gesture.StartY,
                    gesture.EndX,
                    gesture.EndY,
                    gesture.AngleDegrees,
                    intensity,
                    range.Duration,
                    fadeOut,
                    true,
                    evidenceScore,
                    shorts.RetentionPressure,
                    reason));
                // Logs each selection with both the adjusted range and the raw boundary range, so
                // timing changes can be compared.
                Log.Information(
                    "[RECIPE_DYNAMIC_TRANSITION_SELECTED] Recipe={Recipe} Strength={Strength} Boundary={Boundary} Effect={Effect} Score={Score:F3} Range=({Start:F3}->{End:F3}) Duration={Duration:F3} RawRange=({RawStart:F3}->{RawEnd:F3}) SourceEdge={SourceEdge:F3} TargetEdge={TargetEdge:F3} Gesture=({StartX:F2},{StartY:F2})->({EndX:F2},{EndY:F2}) Reason={Reason}",
                    recipe.Key,
                    options.Strength,
                    rawSlot.StartToken + "->" + rawSlot.EndToken,
                    spec.EffectId,
                    evidenceScore,
                    range.Start,
                    range.End,
                    range.Duration,
                    rawSlot.StartSeconds,
                    rawSlot.EndSeconds,
                    sourceEvidence.FullFrame?.EdgeEnergy ?? 0d,
                    targetEvidence.FullFrame?.EdgeEnergy ?? 0d,
                    gesture.StartX,
                    gesture.StartY,
                    gesture.EndX,
                    gesture.EndY,
                    reason);
            }

            // The summary is logged only when at least one slot was built.
            if (slots.Count > 0)
            {
                Log.Information(
                    "[RECIPE_DYNAMIC_TRANSITION_PLAN_BUILT] Recipe={Recipe} Strength={Strength} Selected={Selected} Boundaries={Boundaries} RetentionPressure={Retention:F2} Aggression={Aggression:F2}",
                    recipe.Key,
                    options.Strength,
                    slots.Count,
                    rawSlots.Count,
                    shorts.RetentionPressure,
                    shorts.TransitionAggression);
            }

            return slots;
        }

        /// <summary>
        /// Looks a token up in the node index, returning a null node and index 0 when the token is
        /// blank or not found.
        /// </summary>
        private static (SceneDirectorBasePreviewNodeTiming? Node, int Index) ResolveTransitionNode(
            IReadOnlyDictionary<string, TransitionNodeReference> lookup,
            string token)
        {
            return !string.IsNullOrWhiteSpace(token) && lookup.TryGetValue(token!, out var reference)
                ? (reference.Node, reference.Index)
                : (null, 0);
        }

        /// <summary>
        /// Negative indexes are raised to 0 so the placeholder node key stays well formed.
        /// </summary>
        private static VisualEvidenceMap EmptyTransitionEvidence(int index, string reason)
        {
            var nodeIndex = Math.Max(0, index);
            return new VisualEvidenceMap
            {
                NodeIndex = nodeIndex,
                NodeKey = $"Node:{nodeIndex}",
                FullFrame = VisualEvidenceSnapshot.Empty(reason),
                Summary = $"Transition evidence unavailable: {reason}"
            };
        }

        /// <summary>
        /// Uses PickTransitionSpec's choice when the plan is null or empty. Otherwise it takes the
        /// highest-scoring spec; LINQ ordering is stable, so ties go to the earlier plan entry.
        /// </summary>
        private static RecipeTransitionSpec PickDynamicTransitionSpec(
            IReadOnlyList<RecipeTransitionSpec> transitionPlan,
            int rawIndex,
            IReadOnlyList<RecipeTransitionSlot> slots,
            VisualEvidenceMap sourceEvidence,
            VisualEvidenceMap targetEvidence,
            SceneDirectorRecipeLookStrength strength)
        {
            var fallback = PickTransitionSpec(transitionPlan, rawIndex, slots.ToList());
            if (transitionPlan == null || transitionPlan.Count == 0)
            {
                return fallback;
            }

            var source = sourceEvidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
            var target = targetEvidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
            var picked = transitionPlan
                .OrderByDescending(x => ScoreTransitionSpec(x, source, target, strength, slots))
                .FirstOrDefault() ?? fallback;
            // If the best spec repeats the previous slot's effect, the best different effect
            // replaces it when it scores within 0.10. For example, if the repeat scores 0.60, an
            // alternative at 0.55 wins but one at 0.48 does not.
            if (slots.Count > 0 &&
                string.Equals(slots[^1].EffectId, picked.EffectId, StringComparison.OrdinalIgnoreCase))
            {
                var nonRepeating = transitionPlan
                    .OrderByDescending(x => ScoreTransitionSpec(x, source, target, strength, slots))
                    .FirstOrDefault(x => !string.Equals(x.EffectId, picked.EffectId, StringComparison.OrdinalIgnoreCase));
                if (nonRepeating != null &&
                    ScoreTransitionSpec(nonRepeating, source, target, strength, slots) >
                    ScoreTransitionSpec(picked, source, target, strength, slots) - 0.10d)
                {
                    picked = nonRepeating;
                }
            }

            return picked;
        }

        /// <summary>
        /// Starts every spec at 0.42 and adds evidence terms only for the three effect ids named
        /// below; other ids keep the base score. Any earlier use of the same effect costs 0.08, and
        /// Bold adds a little for high-intensity specs.
        /// </summary>
        private static double ScoreTransitionSpec(
            RecipeTransitionSpec spec,
            VisualEvidenceSnapshot source,
            VisualEvidenceSnapshot target,
            SceneDirectorRecipeLookStrength strength,
            IReadOnlyList<RecipeTransitionSlot> slots)
        {
            // Source energy favors bright lines, edges and flow; target release favors feature
            // support and confidence.
            var sourceEnergy = Clamp01(source.BrightLineScore * 0.28d + source.EdgeEnergy * 0.28d + source.FlowScore * 0.26d + source.DetailDensity * 0.08d);
            var targetRelease = Clamp01(target.FeatureSupport * 0.42d + target.BrightLineScore * 0.18d + target.LumaRange * 0.16d + target.Confidence * 0.18d);
            // Compares brightness between frames, with the luma range weighted at a quarter, so a
            // big light or dark jump favors the gate.
            var targetContrast = Math.Abs(target.LumaMean + target.LumaRange * 0.25d - (source.LumaMean + source.LumaRange * 0.25d));
            var score = 0.42d;
            if (string.Equals(spec.EffectId, "VS|Transition.SD.DiagonalTear", StringComparison.OrdinalIgnoreCase))
            {
                score += sourceEnergy * 0.18d + Math.Max(source.DetailDensity, target.DetailDensity) * 0.08d + Math.Max(source.FlowScore, target.FlowScore) * 0.10d;
            }

            if (string.Equals(spec.EffectId, "VS|Transition.SD.Gate", StringComparison.OrdinalIgnoreCase))
            {
                score += targetRelease * 0.18d + target.DarkPocketScore * 0.08d + targetContrast * 0.10d;
            }

            if (string.Equals(spec.EffectId, "VS|Transition.SD.ForwardPush", StringComparison.OrdinalIgnoreCase))
            {
                score += Math.Max(source.FlowScore, target.FlowScore) * 0.18d + target.FeatureSupport * 0.10d;
            }

            if (slots.Any(x => string.Equals(x.EffectId, spec.EffectId, StringComparison.OrdinalIgnoreCase)))
            {
                score -= 0.08d;
            }

            if (strength == SceneDirectorRecipeLookStrength.Bold)
            {
                score += spec.Intensity * 0.04d;
            }

            return Clamp01(score);
        }

        /// <summary>
        /// Gives the evidence score that drives duration, intensity, gesture and style. The weights
        /// sum to 1.0 and the result is clamped. Retention pressure adds a constant per strength
        /// regardless of the frames.
        /// </summary>
        private static double ScoreTransitionEvidence(
            VisualEvidenceMap sourceEvidence,
            VisualEvidenceMap targetEvidence,
            SceneDirectorRecipeShortsEnergyBudget shorts)
        {
            var source = sourceEvidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
            var target = targetEvidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
            var sourceAction = shorts.ScoreActionEvidence(source);
            var targetRelease = shorts.ScoreActionEvidence(target);
            var targetSupport = Clamp01(target.FeatureSupport * 0.40d + target.BrightLineScore * 0.22d + target.LumaRange * 0.16d + target.Confidence * 0.22d);
            var contrast = Math.Abs(target.LumaMean + target.LumaRange * 0.30d - (source.LumaMean + source.LumaRange * 0.30d));
            return Clamp01(
                sourceAction * 0.22d +
                targetRelease * 0.28d +
                targetSupport * 0.28d +
                contrast * 0.12d +
                shorts.RetentionPressure * 0.10d);
        }

        /// <summary>
        /// Starts from evidence-derived coordinates. Below an evidence score of 0.28 it reverts to
        /// the spec's own coordinates and uses a "stable-boundary" style. Bold with enough evidence
        /// projects the path toward the frame edges with a 0.08 inset; other strengths use the
        /// evidence points as they are.
        /// </summary>
        private static DynamicTransitionGesture ResolveDynamicTransitionGesture(
            RecipeTransitionSpec spec,
            VisualEvidenceMap sourceEvidence,
            VisualEvidenceMap targetEvidence,
            SceneDirectorRecipeLookStrength strength,
            double evidenceScore)
        {
            var startX = ResolveTransitionStartX(sourceEvidence, spec.StartX);
            var startY = ResolveTransitionStartY(sourceEvidence, spec.StartY);
            var endX = ResolveTransitionEndX(targetEvidence, spec.EndX);
            var endY = ResolveTransitionEndY(targetEvidence, spec.EndY);

            if (evidenceScore < 0.28d)
            {
                startX = spec.StartX;
                startY = spec.StartY;
                endX = spec.EndX;
                endY = spec.EndY;
            }
            else if (strength == SceneDirectorRecipeLookStrength.Bold)
            {
                var projected = ProjectGestureTowardEdges(startX, startY, endX, endY, 0.08d);
                startX = projected.StartX;
                startY = projected.StartY;
                endX = projected.EndX;
                endY = projected.EndY;
            }

            // Atan2 gives degrees in -180..180. With y growing downward, positive angles turn
            // clockwise on screen.
            var angle = Math.Atan2(endY - startY, endX - startX) * 180d / Math.PI;
            var direction = ResolveDirectionToken(startX, startY, endX, endY, spec.DirectionHint);
            var gesture = ResolveGestureToken(spec, direction);
            // The style falls back to "evidence" when the spec has no style token of its own.
            var style = evidenceScore < 0.28d ? "stable-boundary" : string.IsNullOrWhiteSpace(spec.StyleToken) ? "evidence" : spec.StyleToken!;
            return new DynamicTransitionGesture(
                gesture,
                direction,
                style,
                startX,
                startY,
                endX,
                endY,
                angle);
        }
    }
}
