/*
 * Scores how well an effect capability fits the scene's semantic probe results, and decides
 * whether two semantic candidates may share a node as a bundle pair. It separates user-protected
 * timeline events from recipe-generated ones, so recipe passes can count, remove and detect
 * conflicts without touching user work. It also sizes effect and transition counts by strength,
 * spreads effects across nodes, and places each transition window around its media boundary. Clean
 * zones are built from recipe transition slots plus existing enabled transitions and merged. Each
 * raw effect moment then has those zones cut out of it. WindowsOverlap and its 0.04 s tolerance
 * are shared by the conflict checks and the zone subtraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.SceneDirector;
using CoreModels = RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    /// <summary>
    /// Adds independent bonuses and returns the sum through Clamp01: 0.70 for a primary effect
    /// match, 0.48 for a support match, and an intent bonus that depends on the capability's role
    /// or family. For example, an Energy capability matching the primary effect under
    /// SubjectHighlight sums to 0.70 + 0.36 = 1.06 before Clamp01. A null capability or score gives
    /// 0.
    /// </summary>
    private static double ScoreSemanticScoreFit(SceneDirectorRecipeEffectCapability capability, RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticScore score)
    {
        if (capability == null || score == null)
        {
            return 0.0;
        }

        // A capability can match both the primary and the support id, so both bonuses may stack on
        // top of the intent bonus.
        var fit = 0.0;
        if (EffectMatches(capability, score.PrimaryEffectId))
        {
            fit += 0.70;
        }

        if (EffectMatches(capability, score.SupportEffectId))
        {
            fit += 0.48;
        }

        // Each intent gives its larger value only to matching roles or families; the rest get 0.02
        // to 0.06. LedScreenActive instead subtracts 0.04 on a mismatch, and intents not listed
        // add nothing.
        fit += score.Intent switch
        {
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.DeliverableReveal =>
                capability.Role is SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.LocalLight ? 0.34 : 0.04,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.SubjectHighlight =>
                capability.Role is SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal ? 0.36 : 0.06,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.CalmAtmosphere =>
                capability.Role is SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.LocalLight ? 0.3 : 0.04,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.EmotionalRunnerInnocence =>
                capability.Role is SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.LocalLight ? 0.42 : 0.02,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.GlassTransparency =>
                capability.Family == SceneDirectorRecipeEffectFamily.Depth || capability.Role == SceneDirectorRecipeEffectRole.Dust ? 0.38 : 0.02,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.LedScreenActive =>
                capability.Role is SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.LocalLight ? 0.2 : -0.04,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.VideoEditorPreview =>
                capability.Family is SceneDirectorRecipeEffectFamily.Overlay or SceneDirectorRecipeEffectFamily.Atmosphere ? 0.26 : 0.02,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.PetVideoCallback =>
                capability.Role is SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.LocalLight ? 0.28 : 0.02,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.GameEffectCandidate =>
                capability.Role is SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.LocalLight ? 0.36 : 0.04,
            RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticIntentKind.CheckoutSuccess =>
                capability.Role is SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.Energy ? 0.38 : 0.02,
            _ => 0.0,
        };

        return Clamp01(fit);
    }

    /// <summary>
    /// Matches either by case-insensitive equality with EffectId, or when the effect id contains
    /// the capability's ToyId text anywhere in it. A blank effect id never matches.
    /// </summary>
    private static bool EffectMatches(SceneDirectorRecipeEffectCapability capability, string effectId)
    {
        if (capability == null || string.IsNullOrWhiteSpace(effectId))
        {
            return false;
        }

        // The blank-ToyId guard matters because IndexOf with an empty search string returns 0,
        // which would make every effect id match.
        return string.Equals(capability.EffectId, effectId, StringComparison.OrdinalIgnoreCase)
               || (!string.IsNullOrWhiteSpace(capability.ToyId) && effectId.IndexOf(capability.ToyId, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static (bool IsPrimary, bool IsSupport, string Key, string Bundle, double Score)
        ResolveSemanticFlags(SceneDirectorRecipeEffectCapability capability, RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticProbeResult semantic)
    {
        // Ranks the entries from TopScores(5) by fit × score × weight. Weight is floored at 0.05,
        // so a zero or negative weight lowers an entry's rank without zeroing or inverting it. A
        // null semantic result leaves best null.
        var best = semantic?.TopScores(5)
            .Where(x => x != null)
            .Select(x => new { Score = x, Fit = ScoreSemanticScoreFit(capability, x) })
            .OrderByDescending(x => x.Fit * x.Score.Score * Math.Max(0.05, x.Score.Weight))
            .FirstOrDefault();
        // A best fit at or below 0.05 means no semantic link. The result then uses empty strings
        // rather than nulls, so callers can compare bundles without null checks.
        if (best == null || best.Fit <= 0.05)
        {
            return (false, false, string.Empty, string.Empty, 0.0);
        }

        var primary = EffectMatches(capability, best.Score.PrimaryEffectId);
        var support = EffectMatches(capability, best.Score.SupportEffectId);
        // Weight only affects ranking and is left out of the contribution. For example, Score 0.8
        // and Fit 0.9 give 0.72.
        var contribution = Clamp01(best.Score.Score * best.Fit);
        return (primary, support, best.Score.Key, best.Score.RecommendedBundle, contribution);
    }

    /// <summary>
    /// Allows a candidate only if it has a bundle and reaches the budget's minimum bundle score.
    /// When the budget forbids support layers on the payoff, it must also reach 0.62. An already
    /// picked candidate on the same node must share its bundle (case-insensitive), with exactly one
    /// of the two being primary. An empty picked list always yields false.
    /// </summary>
    private static bool IsSemanticBundlePairAllowed(
        SceneDirectorRecipeEffectCandidate candidate,
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> picked,
        SceneDirectorRecipeStrengthBudget budget)
    {
        if (candidate == null ||
            string.IsNullOrWhiteSpace(candidate.SemanticBundle) ||
            candidate.SemanticScore < budget.MinimumBundleScore)
        {
            return false;
        }

        if (!budget.AllowSupportLayerOnPayoff && candidate.SemanticScore < 0.62)
        {
            return false;
        }

        return picked.Any(x =>
            x.NodeIndex == candidate.NodeIndex &&
            string.Equals(x.SemanticBundle, candidate.SemanticBundle, StringComparison.OrdinalIgnoreCase) &&
            x.IsSemanticPrimary != candidate.IsSemanticPrimary &&
            (x.IsSemanticPrimary || candidate.IsSemanticPrimary));
    }

    private static void LogNodeSemanticEvidence(
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        int nodeIndex,
        RalmeDor.Core.Obdemex.SceneUnderstanding.SceneSemanticProbeResult semantic)
    {
        var best = semantic?.BestScore;
        SemanticRecipeLog.Information(
            "[RECIPE_SEMANTIC_NODE] Recipe={Recipe} Strength={Strength} Node={Node} ModelBacked={ModelBacked} Fallback={Fallback} Confidence={Confidence:F3} Best={Best} Bundle={Bundle} Primary={Primary} Support={Support} Reason={Reason}",
            recipe?.Key ?? "<none>",
            options?.Strength.ToString() ?? "<none>",
            nodeIndex,
            semantic?.ModelBacked ?? false,
            semantic?.FallbackUsed ?? false,
            semantic?.Confidence ?? 0.0,
            best?.Key ?? "<none>",
            best?.RecommendedBundle ?? string.Empty,
            best?.PrimaryEffectId ?? string.Empty,
            best?.SupportEffectId ?? string.Empty,
            semantic?.FallbackReason ?? string.Empty);
    }

    /// <summary>
    /// Collects the ids into a list before removing, so the timeline's event collection is not
    /// changed while it is being enumerated. User-owned recipe events are kept. The return value is
    /// the number of ids passed to RemoveEvent.
    /// </summary>
    private static int RemoveRecipeEvents(CoreModels.SceneDirector.SceneDirectorTimeline timeline, string recipeKey)
    {
        var ids = timeline.Events
            .Where(x => IsRecipeLookEvent(x, recipeKey) && !IsUserOwnedRecipeEvent(x))
            .Select(x => x.EventId)
            .ToList();
        foreach (var id in ids)
        {
            timeline.RemoveEvent(id);
        }

        return ids.Count;
    }

    /// <summary>
    /// Uses the same predicate as RemoveRecipeEvents, so the count equals what a removal would
    /// target. A null timeline or event list gives 0.
    /// </summary>
    private static int CountRecipeEvents(CoreModels.SceneDirector.SceneDirectorTimeline timeline, string recipeKey)
    {
        return timeline?.Events?.Count(x => IsRecipeLookEvent(x, recipeKey) && !IsUserOwnedRecipeEvent(x)) ?? 0;
    }

    private static int CountManualEvents(CoreModels.SceneDirector.SceneDirectorTimeline timeline)
    {
        return timeline?.Events?.Count(IsProtectedUserEvent) ?? 0;
    }

    /// <summary>
    /// True when any enabled protected event overlaps the window by at least 0.04 s. Protected
    /// transition events are ignored unless includeTransitions is set.
    /// </summary>
    private static bool HasManualConflict(
        CoreModels.SceneDirector.SceneDirectorTimeline timeline,
        double start,
        double end,
        bool includeTransitions,
        bool fillEmptyOnly)
    {
        return timeline.Events.Any(x =>
            IsProtectedUserEvent(x) &&
            x.IsEnabled &&
            (includeTransitions || x is not CoreModels.SceneDirector.SceneDirectorTransitionEvent) &&
            WindowsOverlap(x.StartTimeSeconds, x.EndTimeSeconds, start, end));
    }

    /// <summary>
    /// Returns on the first enabled protected event that conflicts. A user transition on the same
    /// start and end media tokens (case-insensitive) conflicts whatever its timing, and any
    /// protected event of any type conflicts when its time overlaps the slot window.
    /// </summary>
    private static bool HasManualTransitionConflict(
        CoreModels.SceneDirector.SceneDirectorTimeline timeline,
        RecipeTransitionSlot slot,
        bool fillEmptyOnly)
    {
        foreach (var item in timeline.Events)
        {
            if (!IsProtectedUserEvent(item) || !item.IsEnabled)
            {
                continue;
            }

            if (item is CoreModels.SceneDirector.SceneDirectorTransitionEvent transition &&
                string.Equals(transition.BoundaryStartMediaUnitId, slot.StartToken, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(transition.BoundaryEndMediaUnitId, slot.EndToken, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (WindowsOverlap(item.StartTimeSeconds, item.EndTimeSeconds, slot.StartSeconds, slot.EndSeconds))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Order matters. Recipe-look events that are not user-owned are rejected first.
    /// Rule-recommended events that are suggested, accepted or unknown are rejected next, and this
    /// applies even when they are locked or otherwise user-owned. Every event that passes both
    /// checks counts as protected.
    /// </summary>
    private static bool IsProtectedUserEvent(CoreModels.SceneDirector.SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent == null)
        {
            return false;
        }

        if (IsRecipeLookEvent(sceneEvent, recipeKey: null) && !IsUserOwnedRecipeEvent(sceneEvent))
        {
            return false;
        }

        if (sceneEvent.Source == CoreModels.SceneDirector.SceneDirectorEventSource.RuleRecommended &&
            (sceneEvent.OwnershipState == CoreModels.SceneDirector.SceneDirectorOwnershipState.Suggested ||
             sceneEvent.OwnershipState == CoreModels.SceneDirector.SceneDirectorOwnershipState.Accepted ||
             sceneEvent.OwnershipState == CoreModels.SceneDirector.SceneDirectorOwnershipState.Unknown))
        {
            return false;
        }

        return IsUserOwnedRecipeEvent(sceneEvent) || !IsRecipeLookEvent(sceneEvent, recipeKey: null);
    }

    /// <summary>
    /// Any one signal marks an event as user-owned: a manual source, any lock state other than
    /// Unlocked, a confirmed, edited, locked or deleted ownership state, or a
    /// "sceneDirectorUserOwned" metadata value of at least 0.5. Because Deleted counts,
    /// RemoveRecipeEvents leaves deleted recipe events in place.
    /// </summary>
    private static bool IsUserOwnedRecipeEvent(CoreModels.SceneDirector.SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent == null)
        {
            return false;
        }

        if (sceneEvent.Source == CoreModels.SceneDirector.SceneDirectorEventSource.UserManual ||
            sceneEvent.LockState != CoreModels.SceneDirector.SceneDirectorEventLockState.Unlocked)
        {
            return true;
        }

        if (sceneEvent.OwnershipState == CoreModels.SceneDirector.SceneDirectorOwnershipState.ConfirmedByUser ||
            sceneEvent.OwnershipState == CoreModels.SceneDirector.SceneDirectorOwnershipState.Edited ||
            sceneEvent.OwnershipState == CoreModels.SceneDirector.SceneDirectorOwnershipState.Locked ||
            sceneEvent.OwnershipState == CoreModels.SceneDirector.SceneDirectorOwnershipState.Deleted)
        {
            return true;
        }

        return sceneEvent.ProjectionNumericMetadata != null &&
               sceneEvent.ProjectionNumericMetadata.TryGetValue("sceneDirectorUserOwned", out var ownedFlag) &&
               ownedFlag >= 0.5;
    }

    /// <summary>
    /// Windows overlap only when they share at least 0.04 s. For example, [1.0, 2.0] against [1.97,
    /// 3.0] gives 1.97 &lt;= 1.96, which is false, so merely touching windows never conflict.
    /// Against [1.9, 3.0] it gives 1.9 &lt;= 1.96, which is true.
    /// </summary>
    private static bool WindowsOverlap(double leftStart, double leftEnd, double rightStart, double rightEnd)
    {
        var overlapStart = Math.Max(leftStart, rightStart);
        var overlapEnd = Math.Min(leftEnd, rightEnd);
        return overlapStart <= overlapEnd - 0.04;
    }

    private static string BuildGroupId(string recipeKey)
    {
        // A null key becomes "recipe", and the key is trimmed and lowercased, so keys differing
        // only in case or surrounding whitespace map to the same group id.
        return GroupPrefix + (recipeKey ?? "recipe").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Asks for 2 effects when Subtle, 4 when Bold and 3 otherwise, capped at the node count. For
    /// example, Bold with 3 nodes gives 3.
    /// </summary>
    private static int ResolveEffectCount(SceneDirectorRecipeLookStrength strength, int nodeCount)
    {
        if (nodeCount <= 0)
        {
            return 0;
        }

        var requested = strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => 2,
            SceneDirectorRecipeLookStrength.Bold => 4,
            _ => 3,
        };
        return Math.Min(requested, Math.Max(1, nodeCount));
    }

    /// <summary>
    /// Subtle takes half the boundaries rounded up (5 boundaries give 3), Bold takes up to 8, and
    /// other strengths take up to 5.
    /// </summary>
    private static int ResolveTransitionCount(SceneDirectorRecipeLookStrength strength, int boundaryCount)
    {
        if (boundaryCount <= 0)
        {
            return 0;
        }

        return strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => Math.Min(boundaryCount, Math.Max(1, (boundaryCount + 1) / 2)),
            SceneDirectorRecipeLookStrength.Bold => Math.Min(boundaryCount, 8),
            _ => Math.Min(boundaryCount, 5),
        };
    }

    /// <summary>
    /// Returns sorted, distinct node indexes. A single pick goes to the last node. Otherwise the
    /// picks spread evenly from the first node to the last: 5 nodes and 3 picks give i × 4 / 2,
    /// which is 0, 2 and 4.
    /// </summary>
    private static List<int> PickNodeIndexes(int nodeCount, int desired)
    {
        if (nodeCount <= 0 || desired <= 0)
        {
            return new List<int>();
        }

        if (desired == 1)
        {
            return new List<int> { Math.Max(0, nodeCount - 1) };
        }

        var values = new List<int>();
        for (var i = 0; i < desired; i++)
        {
            // Math.Round defaults to round-half-to-even, so duplicates can appear. For example, 2
            // nodes and 3 picks give 0, 0.5 rounding to 0, and 1, and the duplicate 0 is skipped.
            var index = (int)Math.Round(i * (nodeCount - 1) / Math.Max(1d, desired - 1));
            if (!values.Contains(index))
            {
                values.Add(index);
            }
        }

        // Fills any shortfall with the lowest unused indexes. When desired exceeds nodeCount the
        // loop runs out of nodes first, so the list can be shorter than desired, as with [0, 1] in
        // the example above.
        for (var i = 0; values.Count < desired && i < nodeCount; i++)
        {
            if (!values.Contains(i))
            {
                values.Add(i);
            }
        }

        values.Sort();
        return values;
    }

    /// <summary>
    /// Clamps the requested duration to a strength range (Subtle 0.46–0.86, Bold 0.72–1.36,
    /// otherwise 0.58–1.10). It then starts the window a lead time before the boundary. For
    /// example, Subtle with 0.6 requested, evidence 0.5 and boundary 10: lead = 0.16 + 0.5 × 0.04 =
    /// 0.18 (under the cap of 0.252), so the window is 9.82–10.42.
    /// </summary>
    private static DynamicTransitionRange ResolveBoundaryLockedRecipeTransitionRange(
        SceneDirectorBoundarySlot raw,
        double requestedDurationSeconds,
        SceneDirectorRecipeLookStrength strength,
        double evidenceScore,
        double totalDurationSeconds)
    {
        // The end limit is at least 0.18 s past the boundary, so a boundary at or beyond the total
        // duration still leaves room after it.
        var maxEnd = Math.Max(Math.Max(totalDurationSeconds, raw.EndSeconds), raw.BoundaryTimeSeconds + 0.18);
        var maximumDuration = strength == SceneDirectorRecipeLookStrength.Bold
            ? 1.36
            : strength == SceneDirectorRecipeLookStrength.Subtle ? 0.86 : 1.10;
        var minimumDuration = strength == SceneDirectorRecipeLookStrength.Bold
            ? 0.72
            : strength == SceneDirectorRecipeLookStrength.Subtle ? 0.46 : 0.58;
        var duration = Clamp(requestedDurationSeconds, minimumDuration, maximumDuration);
        var minimumEffectSeconds = strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => 0.16,
            SceneDirectorRecipeLookStrength.Bold => 0.30,
            _ => RecipeTransitionCleanMinimumEffectSeconds,
        };
        var requiredDuration = minimumEffectSeconds + Clamp01(evidenceScore) *
            (strength == SceneDirectorRecipeLookStrength.Bold ? RecipeTransitionCleanPaddingBeforeSeconds : 0.04);
        // Capping the lead at 42% of the duration keeps the boundary in the early part of the
        // window.
        requiredDuration = Math.Min(requiredDuration, duration * 0.42);
        var start = Math.Max(0d, raw.BoundaryTimeSeconds - requiredDuration);
        var end = start + duration;
        // A window running past the end limit is pulled back, and its start is floored at 0, so
        // near the edges the span can be shorter than the clamped duration.
        if (end > maxEnd)
        {
            end = maxEnd;
            start = Math.Max(0d, end - duration);
        }

        // These two guards re-anchor the window if the boundary falls outside it. Start moves to
        // the boundary minus the lesser of the padding constant and 20% of the duration, and end
        // moves to at least 0.18 s past the boundary within the end limit.
        if (raw.BoundaryTimeSeconds < start)
        {
            start = Math.Max(0d, raw.BoundaryTimeSeconds -
                Math.Min(RecipeTransitionCleanPaddingBeforeSeconds, duration * 0.20));
        }

        if (raw.BoundaryTimeSeconds > end)
        {
            end = Math.Min(maxEnd, raw.BoundaryTimeSeconds + Math.Max(0.18, duration * 0.5));
        }

        // Duration is recomputed from the final edges with a 0.18 s floor, so a window narrower
        // than 0.18 s reports a duration larger than end minus start.
        duration = Math.Max(0.18, end - start);
        return new DynamicTransitionRange(start, end, duration);
    }

    /// <summary>
    /// Adds one zone per recipe transition slot, labelled by its media tokens, and one per enabled
    /// transition already on the timeline, whoever owns it, labelled by event id. The combined list
    /// goes through MergeRecipeTransitionCleanZones.
    /// </summary>
    private static IReadOnlyList<RecipeTransitionCleanZone> BuildRecipeTransitionCleanZones(
        CoreModels.SceneDirector.SceneDirectorTimeline timeline,
        IReadOnlyList<RecipeTransitionSlot> transitionSlots,
        double totalDurationSeconds)
    {
        var zones = new List<RecipeTransitionCleanZone>();
        if (transitionSlots != null)
        {
            foreach (var slot in transitionSlots)
            {
                AddCleanZone(zones, slot.StartSeconds, slot.EndSeconds, slot.BoundaryTimeSeconds,
                    "RecipeSlot:" + slot.StartToken + "->" + slot.EndToken, totalDurationSeconds);
            }
        }

        if (timeline?.Events != null)
        {
            foreach (var transition in timeline.Events.OfType<CoreModels.SceneDirector.SceneDirectorTransitionEvent>()
                         .Where(x => x.IsEnabled))
            {
                var boundary = ResolveTransitionBoundarySeconds(transition);
                AddCleanZone(zones, transition.StartTimeSeconds, transition.EndTimeSeconds, boundary,
                    $"ExistingTransition:{transition.EventId:N}", totalDurationSeconds);
            }
        }

        return MergeRecipeTransitionCleanZones(zones);
    }

    /// <summary>
    /// Stats Input and ZoneCount are set before the early exits. An empty or null input returns an
    /// empty array with Output left at 0. With no zones, the input list itself is returned
    /// unchanged.
    /// </summary>
    private static IReadOnlyList<RecipeEffectMoment> ApplyRecipeTransitionCleanZones(
        IReadOnlyList<RecipeEffectMoment> rawMoments,
        IReadOnlyList<RecipeTransitionCleanZone> cleanZones,
        string recipeKey,
        SceneDirectorRecipeLookStrength strength,
        out RecipeTransitionCleanStats stats,
        bool logResult = true)
    {
        stats = new RecipeTransitionCleanStats
        {
            Input = rawMoments?.Count ?? 0,
            ZoneCount = cleanZones?.Count ?? 0,
        };

        if (rawMoments == null || rawMoments.Count == 0)
        {
            return Array.Empty<RecipeEffectMoment>();
        }

        if (cleanZones == null || cleanZones.Count == 0)
        {
            stats.Output = rawMoments.Count;
            if (logResult)
            {
                Log.Information(
                    "[TRANSITION_CLEAN_ZONE_APPLIED] Recipe={Recipe} Strength={Strength} Input={Input} Output={Output} Zones=0 Trimmed=0 Split=0 Skipped=0",
                    recipeKey, strength, stats.Input, stats.Output);
            }

            return rawMoments;
        }

        var output = new List<RecipeEffectMoment>();
        foreach (var moment in rawMoments)
        {
            // Every moment is split around the zones. A moment with no surviving segment is
            // counted as skipped and dropped from the output.
            var segments = SubtractCleanZones(moment.StartSeconds, moment.EndSeconds, cleanZones).ToList();
            if (segments.Count == 0)
            {
                stats.Skipped++;
                if (logResult)
                {
                    Log.Information(
                        "[TRANSITION_CLEAN_ZONE_EFFECT_SKIPPED] Recipe={Recipe} Effect={Effect} Start={Start:F3} End={End:F3} Reason=InsideTransitionCleanZone",
                        recipeKey, moment.EffectId, moment.StartSeconds, moment.EndSeconds);
                }

                continue;
            }

            if (segments.Count > 1)
            {
                stats.Split++;
            }

            // A moment counts as trimmed when it was split, or when its single segment moved
            // either edge by more than 10 ms. Every split moment is therefore also counted as
            // trimmed.
            var trimmed = segments.Count != 1 ||
                          Math.Abs(segments[0].Start - moment.StartSeconds) > 0.010 ||
                          Math.Abs(segments[0].End - moment.EndSeconds) > 0.010;
            if (trimmed)
            {
                stats.Trimmed++;
            }

            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                var reason = trimmed
                    ? moment.Reason + " Transition clean-zone protected."
                    : moment.Reason;
                // The record copy keeps every other field of the moment. The layer recipe is
                // cloned to each segment's own time range, and the reason text gets the clean-zone
                // note only on trimmed moments.
                output.Add(moment with
                {
                    StartSeconds = segment.Start,
                    EndSeconds = segment.End,
                    Reason = reason,
                    LayerRecipe = CloneLayerRecipeWithTimeRange(moment.LayerRecipe, segment.Start, segment.End),
                });

                if (trimmed && logResult)
                {
                    Log.Information(
                        "[TRANSITION_CLEAN_ZONE_EFFECT_TRIMMED] Recipe={Recipe} Effect={Effect} Segment={Segment} Start={Start:F3} End={End:F3} OriginalStart={OriginalStart:F3} OriginalEnd={OriginalEnd:F3}",
                        recipeKey, moment.EffectId, index + 1, segment.Start, segment.End, moment.StartSeconds, moment.EndSeconds);
                }
            }
        }

        stats.Output = output.Count;
        if (logResult)
        {
            Log.Information(
                "[TRANSITION_CLEAN_ZONE_APPLIED] Recipe={Recipe} Strength={Strength} Input={Input} Output={Output} Zones={Zones} Trimmed={Trimmed} Split={Split} Skipped={Skipped}",
                recipeKey, strength, stats.Input, stats.Output, stats.ZoneCount, stats.Trimmed, stats.Split, stats.Skipped);
        }

        return output;
    }

    /// <summary>
    /// Subtracts the zones one at a time from the current set of pieces, keeping the parts before
    /// and after each zone. Pieces shorter than RecipeTransitionCleanMinimumEffectSeconds are
    /// dropped. For example, a moment from 2.0 to 5.0 and a zone from 3.0 to 3.6 leave 2.0–3.0 and
    /// 3.6–5.0, if each reaches that minimum.
    /// </summary>
    private static IEnumerable<(double Start, double End)> SubtractCleanZones(
        double start,
        double end,
        IReadOnlyList<RecipeTransitionCleanZone> cleanZones)
    {
        var intervals = new List<(double Start, double End)> { (start, end) };
        foreach (var zone in cleanZones)
        {
            var next = new List<(double Start, double End)>();
            foreach (var interval in intervals)
            {
                // Overlaps under 0.04 s do not count, so a zone that barely touches a piece leaves
                // it whole.
                if (!WindowsOverlap(interval.Start, interval.End, zone.StartSeconds, zone.EndSeconds))
                {
                    next.Add(interval);
                    continue;
                }

                var beforeEnd = Math.Min(interval.End, zone.StartSeconds);
                if (beforeEnd - interval.Start >= RecipeTransitionCleanMinimumEffectSeconds)
                {
                    next.Add((interval.Start, beforeEnd));
                }

                var afterStart = Math.Max(interval.Start, zone.EndSeconds);
                if (interval.End - afterStart >= RecipeTransitionCleanMinimumEffectSeconds)
                {
                    next.Add((afterStart, interval.End));
                }
            }

            intervals = next;
            // Stops early once nothing is left, since later zones cannot restore time that has
            // already been removed.
            if (intervals.Count == 0)
            {
                break;
            }
        }

        // This final length filter also drops a moment shorter than the minimum that no zone
        // touched, so such moments are counted as skipped by the caller.
        return intervals.Where(x => x.End - x.Start >= RecipeTransitionCleanMinimumEffectSeconds)
            .OrderBy(x => x.Start)
            .ToList();
    }
}
