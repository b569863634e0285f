/*
 * Turns a creator recipe into scene-director timeline events: local effects built from effect
 * moments and boundary transitions built from transition slots. Every event gets a fresh id,
 * built-in projection ownership, the recipe key and title, the strength and the apply time.
 * BuildEffectMoments and BuildTransitionSlots first ask the dynamic planners for candidates. If
 * those return nothing, they log a fallback and spread the recipe's fixed plan over preview-timing
 * nodes or story boundary slots, scaling durations and intensities by strength. BuildTimingStamp
 * fingerprints the timing inputs, and two builders turn the placement counts into user-facing
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook
{
    public sealed partial class SceneDirectorRecipeLookComposer
    {
        /// <summary>
        /// Copies the moment's time window, media unit, ids and normalized target geometry into a
        /// new local effect event at stack order 240, below the 320 used for transitions. It then
        /// fills the parameter and metadata dictionaries and runs the recipe helpers. Target and
        /// time-range normalization run last, so they see the values every helper has written.
        /// </summary>
        private static SceneDirectorLocalEffectEvent CreateLocalEvent(
            CreatorRecipeDefinition recipe,
            SceneDirectorRecipeLookOptions options,
            RecipeEffectMoment moment,
            string groupId,
            DateTime appliedUtc)
        {
            var item = new SceneDirectorLocalEffectEvent
            {
                EventId = Guid.NewGuid(),
                Source = SceneDirectorEventSource.BuiltIn,
                OwnershipState = SceneDirectorOwnershipState.Projection,
                LockState = SceneDirectorEventLockState.None,
                IsEnabled = true,
                StartTimeSeconds = moment.StartSeconds,
                EndTimeSeconds = moment.EndSeconds,
                StackOrder = 240,
                Label = "Recipe · " + moment.Label,
                Notes = moment.Reason + " You can move, edit, or delete this recipe-made effect anytime.",
                MediaUnitId = moment.MediaUnitId,
                GroupId = groupId,
                EffectId = moment.EffectId,
                ToyId = moment.ToyId,
                TargetBinding = new SceneDirectorTargetBinding
                {
                    Kind = moment.TargetKind,
                    XNorm = moment.X,
                    YNorm = moment.Y,
                    WidthNorm = moment.Width,
                    HeightNorm = moment.Height,
                    RadiusNorm = moment.Radius,
                    Label = recipe.Title + " focus",
                    SuggestedSemanticTag = "Recipe focus"
                },
                PreviewMode = SceneDirectorPreviewQualityHint.SimplifiedLive,
                UsesSimplifiedLivePreview = true,
                CreatedAtUtc = appliedUtc,
                UpdatedAtUtc = appliedUtc
            };

            // Both values go through Clamp, so NaN or infinity becomes 0. A moment intensity of
            // 0.95 scaled by the Bold factor 1.12 gives 1.064, which is stored as 1.
            item.NumericParams["Intensity"] = Clamp01(moment.Intensity);
            item.NumericParams["Spread"] = Clamp01(moment.Spread);
            // Strength is stored here as its enum integer, and the smart shape kind is kept both
            // as its name and as its integer.
            item.NumericParams["RecipeStrength"] = (int)options.Strength;
            item.StringParams[MarkerKey] = MarkerValue;
            item.StringParams["CreatorRecipeKey"] = recipe.Key;
            item.StringParams["CreatorRecipeTitle"] = recipe.Title;
            item.StringParams["Why"] = moment.Reason;
            item.StringParams["RecipeSmartShapeKind"] = moment.SmartShapeKind.ToString();
            // A null smart shape intent is stored as an empty string, so the key is always
            // present.
            item.StringParams["RecipeSmartShapeIntent"] = moment.SmartShapeIntent ?? string.Empty;
            item.NumericParams["RecipeSmartShapeKind"] = (int)moment.SmartShapeKind;
            // The following helpers run in a fixed order, and any key written by more than one of
            // them keeps the value from the last writer.
            SceneDirectorEffectRecipeMarker.ApplyTo(item, moment.LayerRecipe);
            // The ownership marker is written again, this time into projection metadata, which is
            // separate from the StringParams entry set just above.
            MarkRecipeEvent(item, recipe, options, appliedUtc);
            ApplyRecipeDecisionMetadata(item, moment.LayerRecipe);
            SceneDirectorRecipeStyleResolver.ApplyTo(item, recipe, options, moment);
            ApplyAmbientProParams(item, options, moment);
            ApplyRecipeEffectJobV2(item, recipe, options, moment);
            // Normalization runs only after every helper has set timing and target values.
            item.TargetBinding.Normalize();
            item.NormalizeTimeRange();
            return item;
        }

        /// <summary>
        /// Builds a boundary transition from a slot whose times are already locked to the boundary
        /// between StartToken and EndToken. The slot intensity is clamped twice with different
        /// ranges. A slot intensity of 1.30 becomes event intensity 1.30 (range 0.18 to 1.35) and
        /// gesture magnitude 1.25 (range 0.20 to 1.25). Fade-out is capped at 0.42 seconds.
        /// </summary>
        private static SceneDirectorTransitionEvent CreateTransitionEvent(
            CreatorRecipeDefinition recipe,
            SceneDirectorRecipeLookOptions options,
            RecipeTransitionSlot slot,
            string groupId,
            DateTime appliedUtc)
        {
            var item = new SceneDirectorTransitionEvent
            {
                EventId = Guid.NewGuid(),
                Source = SceneDirectorEventSource.BuiltIn,
                OwnershipState = SceneDirectorOwnershipState.Projection,
                LockState = SceneDirectorEventLockState.None,
                IsEnabled = true,
                StartTimeSeconds = slot.StartSeconds,
                EndTimeSeconds = slot.EndSeconds,
                StackOrder = 320,
                Label = "Recipe · " + slot.Label,
                Notes = "Recipe transition snapped to the real image boundary. Manual edits stay safe.",
                MediaUnitId = slot.StartToken,
                GroupId = groupId,
                TransitionEffectId = slot.EffectId,
                Placement = SceneDirectorTransitionPlacement.Boundary,
                Intensity = Clamp(slot.Intensity, 0.18, 1.35),
                DurationSecondsOverride = slot.DurationSeconds,
                FadeOutSeconds = Clamp(slot.FadeOutSeconds, RecipeTransitionCleanPaddingBeforeSeconds, 0.42),
                DirectionalHint = slot.DirectionHint,
                BoundaryStartMediaUnitId = slot.StartToken,
                BoundaryEndMediaUnitId = slot.EndToken,
                Gesture = new SceneDirectorTransitionGesture
                {
                    StartXNorm = slot.StartX,
                    StartYNorm = slot.StartY,
                    EndXNorm = slot.EndX,
                    EndYNorm = slot.EndY,
                    GestureToken = slot.GestureToken,
                    StyleToken = slot.StyleToken,
                    Magnitude = Clamp(slot.Intensity, 0.20, 1.25),
                    AngleDegrees = slot.AngleDegrees,
                    IsEdgeBiased = true
                },
                CreatedAtUtc = appliedUtc,
                UpdatedAtUtc = appliedUtc
            };

            // Snap distance 0 and status Exact are written as fixed values, because the slot times
            // come straight from the boundary slot and no snapping happens here.
            item.ProjectionNumericMetadata["TransitionBoundaryStartSeconds"] = slot.StartSeconds;
            item.ProjectionNumericMetadata["TransitionBoundaryEndSeconds"] = slot.EndSeconds;
            item.ProjectionNumericMetadata["TransitionBoundaryTimeSeconds"] = slot.BoundaryTimeSeconds;
            item.ProjectionNumericMetadata["TransitionBoundarySnapDistanceSeconds"] = 0;
            item.ProjectionNumericMetadata["RecipeBoundaryLockedTransition"] = 1;
            item.ProjectionStringMetadata["TransitionBoundarySnapStatus"] = "Exact";
            item.ProjectionStringMetadata["TransitionBoundarySnapReason"] = "RecipeBoundaryLocked";
            item.ProjectionStringMetadata["TransitionBoundarySnapSource"] = "CreatorRecipeBoundarySlot";
            item.ProjectionStringMetadata["TransitionBoundarySource"] = "CreatorRecipeBoundarySlot";
            item.ProjectionStringMetadata["TransitionBoundarySnapTarget"] = slot.StartToken + "->" + slot.EndToken;
            // Only dynamic slots carry evidence metadata. Both scores are clamped to 0..1, and the
            // default notes are replaced with text that embeds the evidence reason; a null reason
            // adds nothing to the text and is stored as an empty string.
            if (slot.DynamicEvidence)
            {
                item.ProjectionNumericMetadata["RecipeDynamicTransition"] = 1;
                item.ProjectionNumericMetadata["RecipeTransitionEvidenceScore"] = Clamp01(slot.EvidenceScore);
                item.ProjectionNumericMetadata["RecipeTransitionRetentionPressure"] = Clamp01(slot.RetentionPressure);
                item.ProjectionStringMetadata["RecipeTransitionEvidenceReason"] = slot.EvidenceReason ?? string.Empty;
                item.Notes = "Dynamic recipe transition follows the real visual boundary. " + slot.EvidenceReason + " Manual edits stay safe.";
            }

            Log.Information("[RECIPE_TRANSITION_BOUNDARY_LOCKED] Recipe={Recipe} EventId={EventId} Boundary={Boundary} Start={Start:F3} End={End:F3} BoundaryTime={BoundaryTime:F3} Dynamic={Dynamic}", recipe.Key, item.EventId, slot.StartToken + "->" + slot.EndToken, slot.StartSeconds, slot.EndSeconds, slot.BoundaryTimeSeconds, slot.DynamicEvidence);
            // The ownership marker is applied after the boundary metadata, and the gesture is
            // normalized before the time range.
            MarkRecipeEvent(item, recipe, options, appliedUtc);
            item.Gesture.Normalize();
            item.NormalizeTimeRange();
            return item;
        }


        /// <summary>
        /// Copies the layer recipe's decision, support, evidence and semantic data into projection
        /// metadata. It does nothing if either argument is null, stores null strings as empty, and
        /// copies the scores unclamped.
        /// </summary>
        private static void ApplyRecipeDecisionMetadata(SceneDirectorEventBase sceneEvent, SceneDirectorEffectLayerRecipe recipe)
        {
            if (sceneEvent == null || recipe == null)
            {
                return;
            }

            sceneEvent.ProjectionStringMetadata["CreatorRecipeDecisionKey"] = recipe.RecipeDecisionKey ?? string.Empty;
            sceneEvent.ProjectionStringMetadata["CreatorRecipeSupportMapSummary"] = recipe.RecipeSupportMapSummary ?? string.Empty;
            sceneEvent.ProjectionStringMetadata["CreatorRecipeEvidenceSummary"] = recipe.RecipeEvidenceSummary ?? string.Empty;
            sceneEvent.ProjectionStringMetadata["CreatorRecipeSemanticBundle"] = recipe.RecipeSemanticBundle ?? string.Empty;
            sceneEvent.ProjectionNumericMetadata["CreatorRecipeCandidateScore"] = recipe.RecipeCandidateScore;
            sceneEvent.ProjectionNumericMetadata["CreatorRecipeStaticSizeRisk"] = recipe.RecipeStaticSizeRisk;
            sceneEvent.ProjectionNumericMetadata["CreatorRecipeSemanticScore"] = recipe.RecipeSemanticScore;
        }

        /// <summary>
        /// Writes the ownership marker and recipe identity into projection metadata for both event
        /// kinds. Strength is stored as its name and as its integer, and the apply time uses the
        /// round-trip "O" format. None of the arguments are null-checked.
        /// </summary>
        private static void MarkRecipeEvent(SceneDirectorEventBase sceneEvent, CreatorRecipeDefinition recipe, SceneDirectorRecipeLookOptions options, DateTime appliedUtc)
        {
            sceneEvent.ProjectionStringMetadata[MarkerKey] = MarkerValue;
            sceneEvent.ProjectionStringMetadata["CreatorRecipeKey"] = recipe.Key;
            sceneEvent.ProjectionStringMetadata["CreatorRecipeTitle"] = recipe.Title;
            sceneEvent.ProjectionStringMetadata["CreatorRecipeStrength"] = options.Strength.ToString();
            sceneEvent.ProjectionStringMetadata["CreatorRecipeAppliedUtc"] = appliedUtc.ToString("O");
            sceneEvent.ProjectionStringMetadata["CreatorRecipeLayer"] = "Recipe";
            sceneEvent.ProjectionNumericMetadata["CreatorRecipeLookOwner"] = 1;
            sceneEvent.ProjectionNumericMetadata["CreatorRecipeStrength"] = (int)options.Strength;
        }

        /// <summary>
        /// Maps strength to an intensity multiplier: Subtle 0.72, Bold 1.12, and 0.92 for any other
        /// value. For example, a spec intensity of 0.90 becomes 0.648 on Subtle.
        /// </summary>
        private static double ResolveIntensityScale(SceneDirectorRecipeLookStrength strength)
        {
            return strength switch
            {
                SceneDirectorRecipeLookStrength.Subtle => 0.72,
                SceneDirectorRecipeLookStrength.Bold => 1.12,
                _ => 0.92
            };
        }

        /// <summary>
        /// Maps strength to a duration multiplier: Subtle 0.82, Bold 1.12, and 1.0 otherwise. A
        /// 1.0-second spec becomes 0.82 seconds on Subtle, before the duration clamp in
        /// BuildEffectMoments.
        /// </summary>
        private static double ResolveDurationScale(SceneDirectorRecipeLookStrength strength)
        {
            return strength switch
            {
                SceneDirectorRecipeLookStrength.Subtle => 0.82,
                SceneDirectorRecipeLookStrength.Bold => 1.12,
                _ => 1.0
            };
        }

        /// <summary>
        /// Builds the summary line: counts, the base motion label, the profile's own line for this
        /// strength and a safety sentence chosen by FillEmptySpotsOnly. The refresh and skipped
        /// sentences each carry a leading space and appear only when their count is above zero.
        /// </summary>
        private static string BuildCreatorSummary(
            CreatorRecipeDefinition recipe,
            SceneDirectorRecipeLookProfile profile,
            SceneDirectorRecipeLookOptions options,
            int effects,
            int transitions,
            int replaceCount,
            int manualProtected,
            int skippedConflicts)
        {
            string safety = options.FillEmptySpotsOnly
                ? "Manual edits stay untouched. Obvovo fills open spots only."
                : "Manual edits stay untouched. Obvovo refreshes its own recipe layer.";
            string refresh = replaceCount > 0 ? $" Refreshes {replaceCount} older recipe-made event(s)." : string.Empty;
            string skipped = skippedConflicts > 0 ? $" Skipped {skippedConflicts} crowded spot(s) to protect your manual work." : string.Empty;
            return $"{recipe.Title}: {effects} local effects, {transitions} boundary transitions, {SceneDirectorBaseMotionModeHelper.GetLabel(recipe.BaseMotionMode)} motion. {profile.BuildCreatorLine(options.Strength)} {safety}{refresh}{skipped} Manual edits protected: {manualProtected}.";
        }

        private static string BuildApplyMessage(CreatorRecipeDefinition recipe, SceneDirectorRecipeLookResult result)
        {
            // The skipped sentence is added only when conflicts were skipped; with zero it adds an
            // empty string.
            string skipped = result.SkippedConflicts > 0 ? $" {result.SkippedConflicts} crowded spot(s) were skipped." : string.Empty;
            return $"{recipe.Title} look placed. {result.AddedEffects} effects, {result.AddedTransitions} transitions. Manual edits stayed safe.{skipped}";
        }

        /// <summary>
        /// Small fingerprint of the current screenplay/timing projection.
        /// The source video path is excluded.
        /// </summary>
        public static string BuildTimingStamp(VideoStoryCardData story, double totalDurationSeconds)
        {
            // A null story gives an empty stamp instead of throwing.
            if (story == null)
            {
                return string.Empty;
            }

            // The timing map's last-write ticks let the stamp change when the file is rewritten at
            // the same path. A missing path, a missing file or any exception while reading the
            // time all leave 0.
            string timingPath = story.SceneDirectorBasePreviewTimingMapPath ?? string.Empty;
            long timingLastWrite = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(timingPath) && File.Exists(timingPath))
                {
                    timingLastWrite = File.GetLastWriteTimeUtc(timingPath).Ticks;
                }
            }
            catch
            {
                timingLastWrite = 0;
            }

            int clipCount = story.Clips?.Count ?? 0;
            int storyLineCount = story.StoryLines?.Count ?? 0;
            int orderedPrimaryVideos = story.GetOrderedPrimaryVideoCount();

            // Duration is written with three decimals, so changes smaller than a millisecond leave
            // the stamp unchanged. With no timing path, 12.5 seconds, 3 clips, 5 lines and 2
            // primary videos, the stamp is "|0|12.500|clips:3|lines:5|primaryVideos:2".
            return $"{timingPath}|{timingLastWrite}|{totalDurationSeconds:0.000}|clips:{clipCount}|lines:{storyLineCount}|primaryVideos:{orderedPrimaryVideos}";
        }

        /// <summary>
        /// Chooses the plan entry for a boundary by cycling through the plan. When the plan is null
        /// or empty, it returns a fixed default forward push instead.
        /// </summary>
        private static RecipeTransitionSpec PickTransitionSpec(
            IReadOnlyList<RecipeTransitionSpec> transitionPlan,
            int rawIndex,
            List<RecipeTransitionSlot> slots)
        {
            if (transitionPlan == null || transitionPlan.Count == 0)
            {
                return Transition("VS|Transition.SD.ForwardPush", "Clean push", "push-right", "right", "clean", 0.10, 0.50, 0.90, 0.50, 0, 0.90, 1.020, 0.14);
            }

            // rawIndex wraps around the plan: with 3 specs, index 4 picks entry 1.
            RecipeTransitionSpec chosen = transitionPlan[rawIndex % transitionPlan.Count];
            // With fewer than two earlier slots, no repeat check is possible, so the cycled choice
            // stands.
            if (slots.Count < 2)
            {
                return chosen;
            }

            RecipeTransitionSlot last = slots[^1];
            RecipeTransitionSlot prior = slots[^2];
            bool repeatsLast = string.Equals(last.EffectId, chosen.EffectId, StringComparison.OrdinalIgnoreCase);
            bool repeatsPrior = string.Equals(prior.EffectId, chosen.EffectId, StringComparison.OrdinalIgnoreCase);
            // A swap happens only when the choice would be the third use of the same effect in a
            // row, compared case-insensitively.
            if (!repeatsLast || !repeatsPrior)
            {
                return chosen;
            }

            // Steps forward through the plan to the first spec whose effect differs from the last
            // slot's. With plan [A, B], the last two slots both A and rawIndex 2, the cycled
            // choice is A, so offset 1 returns B. If every spec shares one effect, the loop finds
            // none and the original choice is returned.
            for (int offset = 1; offset < transitionPlan.Count; offset++)
            {
                RecipeTransitionSpec candidate = transitionPlan[(rawIndex + offset) % transitionPlan.Count];
                if (!string.Equals(last.EffectId, candidate.EffectId, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return chosen;
        }

        /// <summary>
        /// Positional factory that passes its arguments to the RecipeEffectSpec constructor in the
        /// same order.
        /// </summary>
        private static RecipeEffectSpec Effect(
            string toyId,
            string effectId,
            string label,
            string reason,
            double nodePhase,
            SceneDirectorTargetKind targetKind,
            double x,
            double y,
            double width,
            double height,
            double radius,
            double intensity,
            double spread,
            double durationSeconds)
        {
            return new RecipeEffectSpec(toyId, effectId, label, reason, nodePhase, targetKind, x, y, width, height, radius, intensity, spread, durationSeconds);
        }

        /// <summary>
        /// Positional factory for RecipeTransitionSpec, used by the default push above.
        /// </summary>
        private static RecipeTransitionSpec Transition(
            string effectId,
            string label,
            string gestureToken,
            string directionHint,
            string styleToken,
            double startX,
            double startY,
            double endX,
            double endY,
            double angleDegrees,
            double intensity,
            double durationSeconds,
            double fadeOutSeconds)
        {
            return new RecipeTransitionSpec(effectId, label, gestureToken, directionHint, styleToken, startX, startY, endX, endY, angleDegrees, intensity, durationSeconds, fadeOutSeconds);
        }

        /// <summary>
        /// Limits a value to 0..1; NaN and infinities become 0.
        /// </summary>
        private static double Clamp01(double value)
        {
            return Clamp(value, 0, 1);
        }

        /// <summary>
        /// Non-finite input returns min, including positive infinity: Clamp(+∞, 0.2, 1.25) gives
        /// 0.2, not 1.25. Finite values are bounded first by min, then by max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return min;
            }
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Produces effect moments from preview-timing nodes. The profile sets how many are wanted;
        /// with no nodes or a count of zero or less, the result is an empty list. Dynamic moments
        /// win whenever there are any. Otherwise the chosen node indexes are paired in order with
        /// the fixed plan specs, and the number made is the smaller of the two counts.
        /// </summary>
        private static IReadOnlyList<RecipeEffectMoment> BuildEffectMoments(
            SceneDirectorBasePreviewTimingMap map,
            double totalDurationSeconds,
            CreatorRecipeDefinition recipe,
            SceneDirectorRecipeLookOptions options)
        {
            var profile = SceneDirectorRecipeLookProfile.Resolve(recipe.Key);
            int desiredCount = profile.ResolveEffectCount(options.Strength, map.Nodes.Count);
            var moments = new List<RecipeEffectMoment>();
            if (map.Nodes.Count == 0 || desiredCount <= 0)
            {
                return moments;
            }

            IReadOnlyList<RecipeEffectMoment> dynamicMoments = BuildDynamicEffectMoments(map, totalDurationSeconds, recipe, options, profile);
            if (dynamicMoments.Count > 0)
            {
                return dynamicMoments;
            }

            Log.Information("[RECIPE_DYNAMIC_PLAN_FALLBACK] Recipe={Recipe} Strength={Strength} Reason=NoDynamicCandidates", recipe.Key, options.Strength);

            var specs = ResolveEffectPlan(recipe.Key, options.Strength).ToList();
            var chosenNodes = PickNodeIndexes(map.Nodes.Count, desiredCount);
            for (int i = 0; i < chosenNodes.Count && i < specs.Count; i++)
            {
                SceneDirectorBasePreviewNodeTiming node = map.Nodes[chosenNodes[i]];
                RecipeEffectSpec spec = specs[i];
                // The scaled spec duration is kept between 0.42 seconds and the larger of 0.44 or
                // 74% of the node. For a 1.2-second spec at scale 1.0 on a 2-second node, the
                // limits are 0.42 and 1.48, so 1.2 stays.
                double duration = Clamp(spec.DurationSeconds * ResolveDurationScale(options.Strength), 0.42, Math.Max(0.44, node.DurationSeconds * 0.74));
                // Centers the effect on the node point given by NodePhase, then keeps it at least
                // 0.04 seconds inside the node start and, where room allows, 0.04 before the node
                // end. For a node from 10 to 12 with phase 0.5 and duration 1.2, the start is 11 −
                // 0.6 = 10.4, inside the bounds 10.04 to 10.76.
                double start = Clamp(
                    node.StartSeconds + (node.DurationSeconds * spec.NodePhase) - (duration * 0.5),
                    node.StartSeconds + 0.04,
                    Math.Max(node.StartSeconds + 0.05, node.EndSeconds - duration - 0.04));
                // End is capped 0.03 seconds before the node end; in the example, min(11.97, 11.6)
                // gives 11.6.
                double end = Math.Min(node.EndSeconds - 0.03, start + duration);
                // A window of 0.18 seconds or less is stretched to 0.18 seconds where the node end
                // allows it.
                if (end <= start + 0.18)
                {
                    end = Math.Min(node.EndSeconds, start + 0.18);
                }

                // The planner receives the node bounds and the proposed window. The moment takes
                // the planner's planned start and end, not the start and end computed above.
                SceneDirectorEffectLayerRecipe layerRecipe = SceneDirectorEffectRecipePlanner.Plan(
                    recipe.Key,
                    options.Strength,
                    spec.EffectId,
                    spec.TargetKind,
                    spec.X,
                    spec.Y,
                    spec.Width,
                    spec.Height,
                    spec.Radius,
                    node.StartSeconds,
                    node.EndSeconds,
                    start,
                    end,
                    node.SourcePath);

                // Fallback moments carry no smart target shape and an empty intent. Intensity is
                // scaled by strength here and clamped only when the event is created.
                moments.Add(new RecipeEffectMoment(
                    spec.ToyId,
                    spec.EffectId,
                    spec.Label,
                    spec.Reason,
                    layerRecipe.PlannedStartSeconds,
                    layerRecipe.PlannedEndSeconds,
                    node.Token,
                    spec.TargetKind,
                    spec.X,
                    spec.Y,
                    spec.Width,
                    spec.Height,
                    spec.Radius,
                    spec.Intensity * ResolveIntensityScale(options.Strength),
                    spec.Spread,
                    SceneDirectorRecipeSmartTargetShape.None,
                    string.Empty,
                    layerRecipe));
            }

            return moments;
        }

        /// <summary>
        /// Produces transition slots at story boundaries. Boundary slots are built once with the
        /// recipe's transition duration and passed to the dynamic planner. If that planner returns
        /// slots, they are used as they are; otherwise the fixed plan fills boundaries until the
        /// profile's desired count is reached.
        /// </summary>
        private static IReadOnlyList<RecipeTransitionSlot> BuildTransitionSlots(
            VideoStoryCardData story,
            CreatorRecipeDefinition recipe,
            SceneDirectorRecipeLookOptions options,
            double totalDurationSeconds)
        {
            var transitionPlan = ResolveTransitionPlan(recipe.Key, options.Strength).ToList();
            var profile = SceneDirectorRecipeLookProfile.Resolve(recipe.Key);
            double recipeTransitionDuration = ResolveTransitionDuration(recipe, options.Strength);

            var boundarySlots = SceneDirectorBoundarySlotService
                .BuildSlots(story, recipeTransitionDuration, totalDurationSeconds)
                .ToList();

            IReadOnlyList<RecipeTransitionSlot> dynamicSlots = BuildDynamicTransitionSlots(
                story,
                recipe,
                options,
                totalDurationSeconds,
                boundarySlots,
                transitionPlan,
                profile,
                recipeTransitionDuration);
            if (dynamicSlots.Count > 0)
            {
                return dynamicSlots;
            }

            Log.Information("[RECIPE_DYNAMIC_TRANSITION_FALLBACK] Recipe={Recipe} Strength={Strength} Reason=NoDynamicTransitionEvidence", recipe.Key, options.Strength);

            int desiredTransitionCount = profile.ResolveTransitionCount(options.Strength, boundarySlots.Count);

            List<RecipeTransitionSlot> slots = new();
            for (int i = 0; i < boundarySlots.Count && slots.Count < desiredTransitionCount; i++)
            {
                // Subtle uses slightly less frequent use, not permission to be flat.
                if (options.Strength == SceneDirectorRecipeLookStrength.Subtle && (i % 2 == 1) && i != boundarySlots.Count - 1)
                {
                    continue;
                }

                // The raw boundary index drives plan rotation, so skipped boundaries still advance
                // which spec comes next.
                RecipeTransitionSpec spec = PickTransitionSpec(transitionPlan, i, slots);

                SceneDirectorBoundarySlot boundary = boundarySlots[i];
                // Uses the spec's own duration when it is positive, otherwise the recipe duration,
                // kept between 0.34 and 2.18 seconds.
                double recipeDuration = Clamp(spec.DurationSeconds > 0
                        ? spec.DurationSeconds
                        : recipeTransitionDuration,
                    0.340,
                    2.180);

                // The helper fits the range to this boundary, with the whole video from 0 to
                // totalDurationSeconds as the outer limit.
                DynamicTransitionRange bodyRange = ResolveBoundaryLockedRecipeTransitionRange(
                    boundary,
                    recipeDuration,
                    options.Strength,
                    0.0,
                    totalDurationSeconds);

                // Fallback slots are marked non-dynamic, with zero scores and an empty reason, so
                // CreateTransitionEvent writes no evidence metadata for them.
                slots.Add(new RecipeTransitionSlot(
                    boundary.StartToken,
                    boundary.EndToken,
                    bodyRange.Start,
                    bodyRange.End,
                    boundary.BoundaryTimeSeconds,
                    spec.EffectId,
                    spec.Label,
                    spec.DirectionHint,
                    spec.GestureToken,
                    spec.StyleToken,
                    spec.StartX,
                    spec.StartY,
                    spec.EndX,
                    spec.EndY,
                    spec.AngleDegrees,
                    spec.Intensity * ResolveIntensityScale(options.Strength),
                    bodyRange.Duration,
                    spec.FadeOutSeconds,
                    false,
                    0,
                    0,
                    ""));
            }

            return slots;
        }

        /// <summary>
        /// Creator standard is not maximum density. This keeps recipe layers moving but prevents
        /// busy images from receiving effects on every possible node.
        /// </summary>
        private static int ResolveProfessionalDesiredCount(
            int desired,
            SceneDirectorRecipeLookStrength strength,
            int nodeCount,
            IReadOnlyList<SceneDirectorRecipeEffectCandidate> candidates)
        {
            // With no nodes, the requested count is returned, raised to 0 if negative.
            if (nodeCount <= 0)
            {
                return Math.Max(0, desired);
            }

            // Counts distinct nodes that have at least one candidate with a semantic score of 0.42
            // or more and a non-blank semantic bundle. A null list counts as empty and null
            // entries are skipped.
            int supportedNodeCount = (candidates ?? Array.Empty<SceneDirectorRecipeEffectCandidate>())
                .Where(x => x != null && x.SemanticScore >= 0.42 && !string.IsNullOrWhiteSpace(x.SemanticBundle))
                .Select(x => x.NodeIndex)
                .Distinct()
                .Count();

            // Because floor equals nodeCount and hardCap is never below it, the result is never
            // less than the node count.
            int floor = nodeCount;
            // Extra allowance above desired: Subtle adds 1 only if any node is supported, Bold
            // adds up to one per node (at least 1), and other strengths add at most 2.
            int ceiling = strength switch
            {
                SceneDirectorRecipeLookStrength.Subtle => supportedNodeCount > 0 ? 1 : 0,
                SceneDirectorRecipeLookStrength.Bold => Math.Min(nodeCount, Math.Max(1, supportedNodeCount)),
                _ => Math.Min(2, supportedNodeCount)
            };
            // Upper limit: Subtle allows one more than the node count, Bold twice the node count,
            // and other strengths add up to half the node count, but never more than 2.
            int hardCap = strength switch
            {
                SceneDirectorRecipeLookStrength.Subtle => Math.Max(floor, nodeCount + 1),
                SceneDirectorRecipeLookStrength.Bold => Math.Max(floor, nodeCount * 2),
                _ => Math.Max(floor, nodeCount + Math.Min(2, Math.Max(0, nodeCount / 2)))
            };
            // Example for the default strength with 4 nodes, 3 supported and desired 3: floor 4,
            // ceiling 2, hardCap 6, so the result is min(6, max(4, 5)) = 5.
            return Math.Min(hardCap, Math.Max(floor, desired + ceiling));
        }
    }
}
