/*
 * Lays a creator recipe's look onto a Scene Director timeline as effect and transition events, and
 * can also preview or undo that work. BuildSummary and Apply plan in the same order: timing map,
 * profile, transition slots, effect moments, clean zones around the transitions, then clean-zone
 * filtering of the effects. Only Apply writes to the timeline, to the story's base motion settings
 * and to the card's metadata. Apply first snapshots the timeline's events and targets and the
 * story's two motion settings, and puts them back if any later step throws. IsRecipeLookEvent
 * recognises recipe-made events by the MarkerKey/MarkerValue pair and, optionally, by recipe key.
 * The remaining helpers score visual evidence, pick dead-zone fills and fill in effect parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    /// <summary>
    /// IsRecipeLookEvent treats an event as recipe-made only when its ProjectionStringMetadata
    /// holds this key with MarkerValue, compared case-insensitively. Apply also reuses MarkerValue
    /// as the "true" text for the fill-empty-only card flag.
    /// </summary>
    public const string MarkerKey = "CreatorRecipeLook";
    public const string MarkerValue = "true";
    public const string GroupPrefix = "creator-recipe-look:";
    private const double RecipeTransitionCleanPaddingBeforeSeconds = 0.08;
    private const double RecipeTransitionCleanPaddingAfterSeconds = 0.12;
    private const double RecipeTransitionCleanMinimumEffectSeconds = 0.22;
    private const double RecipeTransitionCleanMergeToleranceSeconds = 0.015;

    /// <summary>
    /// Writes tuned numeric parameters onto a local ambient effect event. It does nothing when the
    /// event or the moment is null. Every event gets Intensity, AtmosphereMode and
    /// SourcePreserving. Only four effect ids, matched case-insensitively, also get their own
    /// parameter set. Any other id keeps just the three shared values.
    /// </summary>
    private static void ApplyAmbientProParams(
        SceneDirectorLocalEffectEvent local,
        SceneDirectorRecipeLookOptions options,
        RecipeEffectMoment moment)
    {
        if (local == null || moment == null) return;

        // Subtle maps to 0.14 and Bold to 0.30. Every other strength maps to 0.22. All three
        // already lie inside the 0.12–0.30 bounds passed to Clamp below.
        var strength = options.Strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => 0.14d,
            SceneDirectorRecipeLookStrength.Bold => 0.30d,
            _ => 0.22d,
        };

        // A null EffectId becomes empty, so it matches none of the four ids and only the shared
        // parameters are written.
        var toyId = local.EffectId ?? string.Empty;
        // A spread of zero or less falls back to 0.42 before Clamp01, so a moment with no spread
        // still gets visible ambient density. For example, spread 0 gives 0.42, and the dust
        // branch then writes a density of 0.42 × 0.48 = 0.2016.
        var ambientSpread = Clamp01(moment.Spread <= 0 ? 0.42 : moment.Spread);
        var direction = ResolveDirection(moment);

        local.NumericParams["Intensity"] = Clamp(strength, 0.12, 0.30);
        local.NumericParams["AtmosphereMode"] = 1.0;
        local.NumericParams["SourcePreserving"] = 1.0;

        if (string.Equals(toyId, "VS|SD.Ambient.Dust", StringComparison.OrdinalIgnoreCase))
        {
            // Of the four branches, only density, shimmer, frost or particles scale with the
            // spread. Their other values are fixed, and direction comes from the moment's
            // position.
            Write(local, density: ambientSpread * 0.48, speed: 0.22, direction: direction, foreground: 0.08, lens: 0.025, depth: 0.42);
            return;
        }
        if (string.Equals(toyId, "VS|SD.Ambient.HeatHaze", StringComparison.OrdinalIgnoreCase))
        {
            WriteHeat(local, shimmer: ambientSpread * 0.62, speed: 0.40, warmth: 0.46, distortion: 0.38, bloom: 0.04);
            return;
        }
        if (string.Equals(toyId, "VS|SD.Ambient.FrostLens", StringComparison.OrdinalIgnoreCase))
        {
            WriteFrost(local, frost: ambientSpread * 0.5, creep: 0.14, crystals: 0.42, breath: 0.07, edge: 0.46);
            return;
        }
        if (string.Equals(toyId, "VS|SD.Ambient.Wind", StringComparison.OrdinalIgnoreCase))
        {
            // This is the last branch, so it needs no return. Any id that reaches here without
            // matching keeps only the shared parameters.
            WriteWind(local, particles: ambientSpread * 0.56, speed: 0.48, direction: direction, gust: 0.28, depth: 0.42);
        }
    }

    /// <summary>
    /// Writes the six dust-style keys. Each value passes through Clamp01. Speed and Direction share
    /// key names with WriteWind, and Depth does too.
    /// </summary>
    private static void Write(SceneDirectorLocalEffectEvent e, double density, double speed, double direction, double foreground, double lens, double depth)
    {
        e.NumericParams["Density"] = Clamp01(density);
        e.NumericParams["Speed"] = Clamp01(speed);
        e.NumericParams["Direction"] = Clamp01(direction);
        e.NumericParams["Foreground"] = Clamp01(foreground);
        e.NumericParams["LensAmount"] = Clamp01(lens);
        e.NumericParams["Depth"] = Clamp01(depth);
    }

    /// <summary>
    /// Writes the heat-haze keys. Each value is passed through Clamp01. Speed uses the same key as
    /// the dust and wind writers.
    /// </summary>
    private static void WriteHeat(SceneDirectorLocalEffectEvent e, double shimmer, double speed, double warmth, double distortion, double bloom)
    {
        e.NumericParams["Shimmer"] = Clamp01(shimmer);
        e.NumericParams["Speed"] = Clamp01(speed);
        e.NumericParams["Warmth"] = Clamp01(warmth);
        e.NumericParams["Distortion"] = Clamp01(distortion);
        e.NumericParams["Bloom"] = Clamp01(bloom);
    }

    /// <summary>
    /// Writes the frost keys. Each value is passed through Clamp01. None of these key names overlap
    /// with the other writers.
    /// </summary>
    private static void WriteFrost(SceneDirectorLocalEffectEvent e, double frost, double creep, double crystals, double breath, double edge)
    {
        e.NumericParams["Frost"] = Clamp01(frost);
        e.NumericParams["Creep"] = Clamp01(creep);
        e.NumericParams["Crystals"] = Clamp01(crystals);
        e.NumericParams["Breath"] = Clamp01(breath);
        e.NumericParams["EdgeAmount"] = Clamp01(edge);
    }

    /// <summary>
    /// Writes the wind keys. Each value is passed through Clamp01. Direction and Depth reuse the
    /// dust writer's key names.
    /// </summary>
    private static void WriteWind(SceneDirectorLocalEffectEvent e, double particles, double speed, double direction, double gust, double depth)
    {
        e.NumericParams["Particles"] = Clamp01(particles);
        e.NumericParams["Speed"] = Clamp01(speed);
        e.NumericParams["Direction"] = Clamp01(direction);
        e.NumericParams["Gust"] = Clamp01(gust);
        e.NumericParams["Depth"] = Clamp01(depth);
    }

    /// <summary>
    /// Derives a direction value from where the moment sits in the frame. There is no null check,
    /// so callers pass a non-null moment, as ApplyAmbientProParams ensures.
    /// </summary>
    private static double ResolveDirection(RecipeEffectMoment moment)
    {
        // A moment on the right half (X ≥ 0.5) gets 0.08, and one on the left gets 0.58.
        var xBias = moment.X >= 0.5 ? 0.08 : 0.58;
        // Adds 0.12 when the moment is farther from centre vertically than horizontally. For
        // example, X 0.7 and Y 0.1 give |0.4| > |0.2|, so the result is 0.08 + 0.12 = 0.20.
        var yBias = Math.Abs(moment.Y - 0.5) > Math.Abs(moment.X - 0.5) ? 0.12 : 0.0;
        return Clamp01(xBias + yBias);
    }

    /// <summary>
    /// Previews what Apply would do without changing the timeline, story or card, and card is not
    /// read. AddedEffects counts moments left after clean-zone filtering only. The manual-conflict
    /// checks that Apply makes per moment and per slot are not run, so Apply can add fewer.
    /// </summary>
    public SceneDirectorRecipeLookResult BuildSummary(
        ObdemexCardData card,
        VideoStoryCardData story,
        SceneDirectorTimeline timeline,
        double totalDurationSeconds,
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options)
    {
        if (!CanCompose(story, timeline, recipe, out var failure))
        {
            return SceneDirectorRecipeLookResult.Fail(failure);
        }

        var timingMap = LoadTimingMap(story);
        var profile = SceneDirectorRecipeLookProfile.Resolve(recipe.Key);
        var plannedTransitions = BuildTransitionSlots(story, recipe, options, totalDurationSeconds);
        var plannedEffects = BuildEffectMoments(timingMap, totalDurationSeconds, recipe, options);
        var cleanZones = BuildRecipeTransitionCleanZones(timeline, plannedTransitions, totalDurationSeconds);
        // The final false argument is where this differs from Apply, which passes true. Skipped
        // moments are reported to the summary as conflicts.
        var cleanedEffects = ApplyRecipeTransitionCleanZones(plannedEffects, cleanZones, recipe.Key, options.Strength, out var cleanStats, false);
        // Reports the recipe's existing events as removed even when ReplaceExistingRecipeEvents is
        // off. Clean zones here are also built against a timeline that still holds them.
        var existingRecipeEvents = CountRecipeEvents(timeline, recipe.Key);
        var manualEvents = CountManualEvents(timeline);
        var summary = BuildCreatorSummary(recipe, profile, options, cleanedEffects.Count, plannedTransitions.Count, existingRecipeEvents, manualEvents, cleanStats.Skipped);
        return new SceneDirectorRecipeLookResult
        {
            Ok = true,
            RecipeKey = recipe.Key,
            RecipeTitle = recipe.Title,
            BaseMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(recipe.BaseMotionMode),
            Summary = summary,
            Message = summary,
            AddedEffects = cleanedEffects.Count,
            AddedTransitions = plannedTransitions.Count,
            RemovedRecipeEvents = existingRecipeEvents,
            ManualEventsProtected = manualEvents,
        };
    }

    /// <summary>
    /// Places the recipe look on the live timeline and records it on the card. CanCompose runs
    /// before the card check, so a missing story or timeline is reported ahead of a missing card. A
    /// null options object falls back to defaults.
    /// </summary>
    public SceneDirectorRecipeLookResult Apply(
        ObdemexCardData card,
        VideoStoryCardData story,
        SceneDirectorTimeline timeline,
        double totalDurationSeconds,
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options)
    {
        if (!CanCompose(story, timeline, recipe, out var failure))
        {
            return SceneDirectorRecipeLookResult.Fail(failure);
        }

        if (card == null)
        {
            return SceneDirectorRecipeLookResult.Fail("Recipe look needs an active Story Card.");
        }

        if (options == null)
        {
            options = new SceneDirectorRecipeLookOptions();
        }

        // AppliedUtc is taken once. Every event created below and the card's applied stamp share
        // this single time.
        var result = new SceneDirectorRecipeLookResult
        {
            Ok = true,
            RecipeKey = recipe.Key,
            RecipeTitle = recipe.Title,
            BaseMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(recipe.BaseMotionMode),
            AppliedUtc = DateTime.UtcNow,
        };

        // ToList keeps new lists of the same event and target references, so a rollback restores
        // which events are present and their order. It does not restore changes made inside an
        // existing event object.
        var eventsBefore = timeline.Events.ToList();
        var targetsBefore = timeline.Targets.ToList();
        var baseMotionModeBefore = story.SceneDirectorBaseMotionMode;
        var videoSourceFinalRenderBefore = story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled;
        try
        {
            // A DeepMotion mode the user already picked is kept instead of the recipe's mode. Any
            // other mode is replaced by the recipe's normalized mode below.
            var userSelectedBaseMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(story.SceneDirectorBaseMotionMode);
            if (userSelectedBaseMotionMode == SceneDirectorBaseMotionMode.DeepMotion)
            {
                result.BaseMotionMode = SceneDirectorBaseMotionMode.DeepMotion;
                Log.Information(
                    "[CREATOR_RECIPE_SD_LOOK_PRESERVE_DEEP_MOTION] CardId={CardId} Recipe={Recipe} RecipeMotion={RecipeMotion} PreservedMotion=DeepMotion Reason=UserSelectedMotionMode",
                    card?.Id ?? Guid.Empty,
                    recipe.Key,
                    recipe.BaseMotionMode);
            }

            var timingMap = LoadTimingMap(story);
            var profile = SceneDirectorRecipeLookProfile.Resolve(recipe.Key);

            var groupId = BuildGroupId(recipe.Key);
            // Old recipe events are removed before clean zones and conflicts are computed. Because
            // of this order, the recipe's previous events cannot block or trim the new ones.
            if (options.ReplaceExistingRecipeEvents)
            {
                result.RemovedRecipeEvents = RemoveRecipeEvents(timeline, recipe.Key);
            }

            // The story's motion settings are updated before BuildTransitionSlots receives the
            // story, so anything it reads from the story already reflects the new mode.
            story.SceneDirectorBaseMotionMode = result.BaseMotionMode;
            story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled = SceneDirectorBaseMotionModeHelper.ShouldEnableVideoSourceFinalRender(result.BaseMotionMode);
            var plannedTransitions = BuildTransitionSlots(story, recipe, options, totalDurationSeconds);
            var plannedEffects = BuildEffectMoments(timingMap, totalDurationSeconds, recipe, options);
            var cleanZones = BuildRecipeTransitionCleanZones(timeline, plannedTransitions, totalDurationSeconds);
            var plannedEffectsAfterClean = ApplyRecipeTransitionCleanZones(plannedEffects, cleanZones, recipe.Key, options.Strength, out var cleanStats, true);
            // Moments dropped by clean zones and manual conflicts found below add to the same
            // SkippedConflicts total.
            result.SkippedConflicts += cleanStats.Skipped;

            foreach (var moment in plannedEffectsAfterClean)
            {
                // Each effect is checked over its start-to-end span. A conflicting moment is
                // counted as skipped and not placed.
                if (HasManualConflict(timeline, moment.StartSeconds, moment.EndSeconds, includeTransitions: false, fillEmptyOnly: options.FillEmptySpotsOnly))
                {
                    result.SkippedConflicts++;
                    continue;
                }

                var local = CreateLocalEvent(recipe, options, moment, groupId, result.AppliedUtc);
                // Effects are inserted at their start time under the moment's media unit id.
                timeline.AddOrReplaceEvent(local, moment.StartSeconds, moment.MediaUnitId);
                result.AddedEffects++;
            }

            // Transitions are placed after all effects, so their conflict checks see the effects
            // just added.
            foreach (var slot in plannedTransitions)
            {
                if (HasManualTransitionConflict(timeline, slot, options.FillEmptySpotsOnly))
                {
                    result.SkippedConflicts++;
                    continue;
                }

                var transition = CreateTransitionEvent(recipe, options, slot, groupId, result.AppliedUtc);
                timeline.AddOrReplaceEvent(transition, slot.BoundaryTimeSeconds, slot.StartToken);
                result.AddedTransitions++;
            }

            // Sorting once after every insert keeps the events ordered. MarkDirty then flags the
            // timeline as changed.
            timeline.SortEventsInPlace();
            timeline.MarkDirty();

            // Metadata is created case-insensitive when absent. Removing the dismissed key lets a
            // newly applied look count as not dismissed.
            card.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            card.Metadata["creatorRecipeSceneDirectorLookAppliedKey"] = recipe.Key;
            card.Metadata["creatorRecipeSceneDirectorLookAppliedTitle"] = recipe.Title;
            card.Metadata["creatorRecipeSceneDirectorLookAppliedUtc"] = result.AppliedUtc.ToString("O");
            card.Metadata["creatorRecipeSceneDirectorLookStrength"] = options.Strength.ToString();
            card.Metadata["creatorRecipeSceneDirectorLookFillEmptyOnly"] = options.FillEmptySpotsOnly ? MarkerValue : "false";
            card.Metadata["creatorRecipeSceneDirectorLookTimingStamp"] = BuildTimingStamp(story, totalDurationSeconds);
            card.Metadata["creatorRecipeSceneDirectorLookProfileMood"] = profile.Mood;
            card.Metadata["creatorRecipeSceneDirectorLookProfilePayoff"] = profile.PayoffBehavior;
            card.Metadata.Remove("creatorRecipeSceneDirectorLookDismissedKey");
            card.LastEditedAt = DateTime.UtcNow;
            // Counted after placement, so the total reflects the timeline as it now stands.
            result.ManualEventsProtected = CountManualEvents(timeline);
            result.Summary = BuildCreatorSummary(recipe, profile, options, result.AddedEffects, result.AddedTransitions, result.RemovedRecipeEvents, result.ManualEventsProtected, result.SkippedConflicts);
            result.Message = BuildApplyMessage(recipe, result);
            Log.Information(
                "[CREATOR_RECIPE_SD_LOOK_APPLIED] CardId={CardId} Recipe={Recipe} Strength={Strength} PreviousMotion={PreviousMotion} Motion={Motion} AddedEffects={AddedEffects} AddedTransitions={AddedTransitions} RemovedRecipeEvents={Removed} SkippedConflicts={Skipped} CleanZones={CleanZones} CleanTrimmed={CleanTrimmed} CleanSplit={CleanSplit} CleanSkipped={CleanSkipped}",
                card.Id,
                recipe.Key,
                options.Strength,
                userSelectedBaseMotionMode,
                result.BaseMotionMode,
                result.AddedEffects,
                result.AddedTransitions,
                result.RemovedRecipeEvents,
                result.SkippedConflicts,
                cleanStats.ZoneCount,
                cleanStats.Trimmed,
                cleanStats.Split,
                cleanStats.Skipped);
            return result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CREATOR_RECIPE_SD_LOOK_APPLY_FAIL] CardId={CardId} Recipe={Recipe}", card?.Id, recipe?.Key);
            // The timeline and the story's motion mode are put back as they were before the apply.
            timeline.Events.Clear();
            foreach (var sceneEvent in eventsBefore) timeline.Events.Add(sceneEvent);
            timeline.Targets.Clear();
            foreach (var target in targetsBefore) timeline.Targets.Add(target);
            story.SceneDirectorBaseMotionMode = baseMotionModeBefore;
            story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled = videoSourceFinalRenderBefore;
            return SceneDirectorRecipeLookResult.Fail("Recipe look could not be placed. Your current edit was not intentionally changed.");
        }
    }

    /// <summary>
    /// Removes every event tagged with this recipe's key and clears the eight applied-look keys
    /// from the card metadata. It does not put back the story's base motion mode, and the result
    /// reports whatever mode the story now holds.
    /// </summary>
    public SceneDirectorRecipeLookResult Reset(
        ObdemexCardData card,
        VideoStoryCardData story,
        SceneDirectorTimeline timeline,
        CreatorRecipeDefinition recipe)
    {
        if (card == null || story == null || timeline == null || recipe == null)
        {
            return SceneDirectorRecipeLookResult.Fail("Recipe look reset needs an active Story Card and Scene Director timeline.");
        }

        var removed = RemoveRecipeEvents(timeline, recipe.Key);
        // Events are sorted even when none were removed, but the timeline is marked dirty only
        // when at least one event went.
        timeline.SortEventsInPlace();
        if (removed > 0)
        {
            timeline.MarkDirty();
        }

        card.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        card.Metadata.Remove("creatorRecipeSceneDirectorLookAppliedKey");
        card.Metadata.Remove("creatorRecipeSceneDirectorLookAppliedTitle");
        card.Metadata.Remove("creatorRecipeSceneDirectorLookAppliedUtc");
        card.Metadata.Remove("creatorRecipeSceneDirectorLookStrength");
        card.Metadata.Remove("creatorRecipeSceneDirectorLookFillEmptyOnly");
        card.Metadata.Remove("creatorRecipeSceneDirectorLookTimingStamp");
        card.Metadata.Remove("creatorRecipeSceneDirectorLookProfileMood");
        card.Metadata.Remove("creatorRecipeSceneDirectorLookProfilePayoff");
        card.LastEditedAt = DateTime.UtcNow;

        Log.Information("[CREATOR_RECIPE_SD_LOOK_RESET] CardId={CardId} Recipe={Recipe} RemovedRecipeEvents={Removed}", card.Id, recipe.Key, removed);
        return new SceneDirectorRecipeLookResult
        {
            Ok = true,
            RecipeKey = recipe.Key,
            RecipeTitle = recipe.Title,
            RemovedRecipeEvents = removed,
            ManualEventsProtected = CountManualEvents(timeline),
            BaseMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(story.SceneDirectorBaseMotionMode),
            Summary = removed > 0
                ? $"Removed {removed} recipe-made events. Manual edits stayed untouched."
                : "No recipe-made Scene Director events were found. Manual edits stayed untouched.",
            Message = removed > 0
                ? $"Removed {removed} recipe-made events."
                : "No recipe-made Scene Director events were found.",
        };
    }

    /// <summary>
    /// Returns false for a null event or a missing or mismatched marker. A null or whitespace
    /// recipeKey accepts recipe events of any recipe. Otherwise CreatorRecipeKey must equal the
    /// trimmed recipeKey, ignoring case; the stored key itself is not trimmed.
    /// </summary>
    public static bool IsRecipeLookEvent(SceneDirectorEventBase sceneEvent, string? recipeKey = null)
    {
        if (sceneEvent == null) return false;
        if (!sceneEvent.ProjectionStringMetadata.TryGetValue(MarkerKey, out var marker) ||
            !string.Equals(marker, MarkerValue, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(recipeKey)) return true;
        return sceneEvent.ProjectionStringMetadata.TryGetValue("CreatorRecipeKey", out var key) &&
               string.Equals(key, recipeKey.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the preconditions in order and stops at the first failure with its message. The
    /// timing map must load and hold at least one node, so callers that run afterwards can rely on
    /// a non-empty map.
    /// </summary>
    private static bool CanCompose(
        VideoStoryCardData story,
        SceneDirectorTimeline timeline,
        CreatorRecipeDefinition recipe,
        out string failure)
    {
        failure = string.Empty;
        if (story == null)
        {
            failure = "Recipe look needs an active Story Card.";
            return false;
        }
        if (timeline == null)
        {
            failure = "Recipe look needs an open Scene Director timeline.";
            return false;
        }
        if (recipe == null || string.IsNullOrWhiteSpace(recipe.Key))
        {
            failure = "Pick a creator recipe before applying a Scene Director look.";
            return false;
        }
        if (!SceneDirectorBasePreviewTimingMapService.TryLoad(story.SceneDirectorBasePreviewTimingMapPath, out var map) ||
            map.Nodes.Count < 1)
        {
            failure = "Create voice + timing first. Recipe looks snap effects and transitions to the real image timing.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Falls back to an empty map when loading fails. Callers run it after CanCompose has already
    /// required a loadable map.
    /// </summary>
    private static SceneDirectorBasePreviewTimingMap LoadTimingMap(VideoStoryCardData story)
    {
        return SceneDirectorBasePreviewTimingMapService.TryLoad(story.SceneDirectorBasePreviewTimingMapPath, out var map)
            ? map
            : new SceneDirectorBasePreviewTimingMap();
    }

    /// <summary>
    /// Tops up the picked effects with dead-zone fills, one per node, visiting nodes in ascending
    /// index. Nodes that already have a pick or that read well on their own are skipped. It returns
    /// a new list, and the picked list passed in is not changed.
    /// </summary>
    private static IReadOnlyList<SceneDirectorRecipeEffectCandidate> AddDeadZoneFillCandidates(
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> picked,
        IReadOnlyList<SceneDirectorRecipeEffectCandidate> candidates,
        IReadOnlyDictionary<int, VisualEvidenceMap> nodeEvidence,
        SceneDirectorRecipeShortsEnergyBudget shorts,
        SceneDirectorRecipeStrengthBudget budget,
        SceneDirectorRecipeLookStrength strength,
        int desired,
        int nodeCount)
    {
        var list = picked.ToList();
        // For desired 3 and 5 nodes, Subtle targets 3, Bold targets max(3, min(10, 8)) = 8, and
        // other strengths target 5. Subtle therefore never adds beyond desired.
        var targetCount = strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => desired,
            SceneDirectorRecipeLookStrength.Bold => Math.Max(desired, Math.Min(nodeCount * 2, desired + nodeCount)),
            _ => Math.Max(desired, nodeCount),
        };

        foreach (var pair in nodeEvidence.OrderBy(x => x.Key))
        {
            if (list.Count >= targetCount) break;
            if (list.Any(x => x.NodeIndex == pair.Key)) continue;
            // Nodes without a full-frame snapshot are scored on an empty snapshot instead of being
            // skipped.
            var frame = pair.Value?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
            var deadZone = shorts.ScoreDeadZone(frame);
            var focus = shorts.ScoreFocusClarity(frame);
            // A node is left empty only when its dead-zone score is below the budget threshold and
            // its focus clarity is above 0.38.
            if (deadZone < budget.DeadZoneFillThreshold && focus > 0.38)
            {
                Log.Information(
                    "[RECIPE_NODE_EMPTY_REASON] Node={Node} Reason=ReadableWithoutLocalEvent DeadZone={DeadZone:F3} Focus={Focus:F3} Confidence={Confidence:F3}",
                    pair.Key,
                    deadZone,
                    focus,
                    frame.Confidence);
                continue;
            }

            // Among this node's candidates with a dead-zone fill role, Attention candidates get a
            // 0.08 bonus when ranking. The highest ranked candidate wins.
            var fill = candidates
                .Where(x => x.NodeIndex == pair.Key && IsDeadZoneFillRole(x.Capability.Role))
                .OrderByDescending(x => x.Score + (x.Capability.Role == SceneDirectorRecipeEffectRole.Attention ? 0.08 : 0))
                .FirstOrDefault();
            if (fill == null)
            {
                Log.Information(
                    "[RECIPE_NODE_EMPTY_REASON] Node={Node} Reason=NoSafeDeadZoneCandidate DeadZone={DeadZone:F3} Focus={Focus:F3}",
                    pair.Key,
                    deadZone,
                    focus);
                continue;
            }

            // The edits change the candidate object itself. For example, a dead-zone score of 0.5
            // raises the Score by 0.08 + 0.05 = 0.13 before Clamp01, and for non-Bold strengths
            // intensity and duration become 74% and 82% of their values.
            fill.IsDeadZoneSupport = true;
            fill.Score = Clamp01(fill.Score + deadZone * 0.16 + 0.05);
            fill.Intensity *= strength == SceneDirectorRecipeLookStrength.Bold ? 0.92 : 0.74;
            fill.DurationSeconds *= strength == SceneDirectorRecipeLookStrength.Bold ? 0.95 : 0.82;
            fill.Reason = $"Dead-zone fill: this node had low visual motion/focus, so the recipe added a subtle {fill.Capability.Label} instead of leaving only base motion.";
            list.Add(fill);
            Log.Information(
                "[RECIPE_DEAD_ZONE_FILL_SELECTED] Node={Node} Effect={Effect} DeadZone={DeadZone:F3} Focus={Focus:F3} Score={Score:F3}",
                pair.Key,
                fill.Capability.ToyId,
                deadZone,
                focus,
                fill.Score);
        }

        return list;
    }

    /// <summary>
    /// Picks the region with the highest ScoreHeroRegion score. It falls back to PrimaryRegion when
    /// no non-null region exists or the best score is below 0.16, and returns null only when
    /// evidence is null.
    /// </summary>
    private static VisualEvidenceRegion? ResolveHeroRegion(VisualEvidenceMap? evidence, bool isPayoffNode)
    {
        if (evidence == null)
        {
            return null;
        }

        var full = evidence.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
        var bestRegion = evidence.Regions
            .Where(x => x != null)
            .Select(x => new { Region = x, Score = ScoreHeroRegion(x, full, isPayoffNode) })
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();
        return bestRegion == null || bestRegion.Score < 0.16 ? evidence.PrimaryRegion : bestRegion.Region;
    }

    /// <summary>
    /// Scores a region as 0.38 × its confidence plus a term for its kind, drawn from full-frame
    /// measures. For example, a Subject with confidence 0.5, FeatureSupport 0.6 and full Confidence
    /// 0.5 scores 0.19 + 0.144 + 0.07 = 0.404. A SoftMood region with confidence 0 scores 0.14,
    /// below the 0.16 cutoff.
    /// </summary>
    private static double ScoreHeroRegion(VisualEvidenceRegion region, VisualEvidenceSnapshot full, bool isPayoffNode)
    {
        var confidence = region.Confidence * 0.38;
        var kindScore = region.Kind switch
        {
            VisualEvidenceRegionKind.BrightLine => full.BrightLineScore * 0.34 + full.FlowScore * 0.20,
            VisualEvidenceRegionKind.DarkPocket => full.DarkPocketScore * 0.42 + full.LumaRange * 0.16,
            VisualEvidenceRegionKind.Texture => full.EdgeEnergy * 0.26 + full.FlowScore * 0.30,
            VisualEvidenceRegionKind.FeatureCluster => full.FeatureSupport * 0.28 + (isPayoffNode ? 0.18 : 0.04),
            VisualEvidenceRegionKind.Subject => full.FeatureSupport * 0.24 + full.Confidence * 0.14,
            VisualEvidenceRegionKind.SoftMood => 0.14,
            _ => 0.06,
        };
        return Clamp01(confidence + kindScore);
    }
}
