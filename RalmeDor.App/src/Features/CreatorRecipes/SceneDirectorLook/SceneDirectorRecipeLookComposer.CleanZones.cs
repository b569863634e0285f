/*
 * Helpers for transition clean zones: AddCleanZone pads, clamps and appends time windows to a
 * caller's list, and MergeRecipeTransitionCleanZones sorts and fuses that list.
 * ResolveTransitionBoundarySeconds picks the time a transition gesture crosses, and
 * CloneLayerRecipeWithTimeRange copies an effect layer recipe pinned to an explicit time range.
 * The partial class also holds its loggers and small private types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

using RalmeDor.Core.Obdemex;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    /// <summary>
    /// Copies every listed setting from the source recipe but replaces the timing, turning off
    /// full-node duration so the given start and end are used. A null recipe is passed back as
    /// null.
    /// </summary>
    private static SceneDirectorEffectLayerRecipe CloneLayerRecipeWithTimeRange(
        SceneDirectorEffectLayerRecipe recipe,
        double startSeconds,
        double endSeconds)
    {
        if (recipe is null)
        {
            return recipe!;
        }

        // The transition gesture already owns its temporal lifecycle.  Preserve
        // the detected glint/shadow/modulation range instead of stretching it to
        // the full node so the overlay does not remain embedded after handoff.
        return new SceneDirectorEffectLayerRecipe
        {
            Region = recipe.Region,
            Features = recipe.Features,
            Anchor = recipe.Anchor,
            Intent = recipe.Intent,
            IntegrationProfile = recipe.IntegrationProfile,
            SourceProfile = recipe.SourceProfile,
            RiskProfile = recipe.RiskProfile,
            ApplicationMode = recipe.ApplicationMode,
            LayerPlan = recipe.LayerPlan,
            PreferFullNodeDuration = false,
            PlannedStartSeconds = startSeconds,
            PlannedEndSeconds = endSeconds,
            FeatureResponse = recipe.FeatureResponse,
            LightInfluence = recipe.LightInfluence,
            ShadowInfluence = recipe.ShadowInfluence,
            AtmosphereInfluence = recipe.AtmosphereInfluence,
            DistortionInfluence = recipe.DistortionInfluence,
            HighlightTame = recipe.HighlightTame,
            CaptionAvoidance = recipe.CaptionAvoidance,
            LocalityLimit = recipe.LocalityLimit,
            TemporalStability = recipe.TemporalStability,
            SecondaryX = recipe.SecondaryX,
            SecondaryY = recipe.SecondaryY,
            RecipeDecisionKey = recipe.RecipeDecisionKey,
            RecipeSupportMapSummary = recipe.RecipeSupportMapSummary,
            RecipeEvidenceSummary = recipe.RecipeEvidenceSummary,
            RecipeSemanticBundle = recipe.RecipeSemanticBundle,
            RecipeCandidateScore = recipe.RecipeCandidateScore,
            RecipeStaticSizeRisk = recipe.RecipeStaticSizeRisk,
            RecipeSemanticScore = recipe.RecipeSemanticScore,
            ImageSourcePath = recipe.ImageSourcePath,
        };
    }


    private static double ResolveTransitionBoundarySeconds(SceneDirectorTransitionEvent transition)
    {
        // Metadata wins only when the key exists and holds a positive value; a zero or negative
        // entry falls through to the midpoint.
        if (transition?.ProjectionNumericMetadata is not null &&
            transition.ProjectionNumericMetadata.TryGetValue("TransitionBoundaryTimeSeconds", out var boundary) &&
            boundary > 0.0)
        {
            return boundary;
        }

        // The boundary that the gesture normally crosses is the center of the event window.
        return (Math.Max(0.0, transition?.StartTimeSeconds ?? 0.0) + Math.Max(0.0, transition?.EndTimeSeconds ?? 0.0)) * 0.5;
    }

    /// <summary>
    /// A null list is ignored. The boundary and source are stored unchanged; only start and end are
    /// padded and clamped.
    /// </summary>
    private static void AddCleanZone(
        List<RecipeTransitionCleanZone> zones,
        double startSeconds,
        double endSeconds,
        double boundarySeconds,
        string source,
        double totalDurationSeconds)
    {
        if (zones is null)
        {
            return;
        }

        // Both ends are clamped into the range from zero to the total duration, with a negative
        // total treated as zero. A window lying entirely past the end collapses to zero length
        // there.
        var start = Clamp(
            startSeconds - RecipeTransitionCleanPaddingBeforeSeconds,
            0.0,
            Math.Max(0.0, totalDurationSeconds));
        var end = Clamp(
            endSeconds + RecipeTransitionCleanPaddingAfterSeconds,
            0.0,
            Math.Max(0.0, totalDurationSeconds));

        // Windows shorter than 0.1 seconds after clamping are dropped. This includes collapsed or
        // inverted windows, where end is not after start.
        if (end - start < 0.100)
        {
            return;
        }

        zones.Add(new RecipeTransitionCleanZone(start, end, boundarySeconds, source));
    }

    private static IReadOnlyList<RecipeTransitionCleanZone> MergeRecipeTransitionCleanZones(List<RecipeTransitionCleanZone> zones)
    {
        if (zones is null || zones.Count == 0)
        {
            return Array.Empty<RecipeTransitionCleanZone>();
        }

        // OrderBy is stable, so zones with equal starts keep their insertion order. Sorting by
        // start lets the loop compare each zone only with the last merged one.
        var ordered = zones
            .OrderBy(x => x.StartSeconds)
            .ToList();

        var merged = new List<RecipeTransitionCleanZone> { ordered[0] };
        for (var i = 1; i < ordered.Count; i++)
        {
            var next = ordered[i];
            var current = merged[merged.Count - 1];
            // With a tolerance of zero, [1, 3] and [2.5, 5] fuse into [1, 5]. A zone fully inside
            // the current one leaves its end unchanged, because the larger end is kept.
            if (next.StartSeconds <= current.EndSeconds + RecipeTransitionCleanMergeToleranceSeconds)
            {
                // The fused zone keeps the earlier zone's start and boundary time and joins both
                // sources with ";". A chain of merges therefore accumulates every source name.
                merged[merged.Count - 1] = new RecipeTransitionCleanZone(
                    current.StartSeconds,
                    Math.Max(current.EndSeconds, next.EndSeconds),
                    current.BoundaryTimeSeconds,
                    current.Source + ";" + next.Source);
            }
            else
            {
                merged.Add(next);
            }
        }

        return merged;
    }
private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<SceneDirectorRecipeLookComposer>();
private static readonly Serilog.ILogger SemanticRecipeLog = Serilog.Log.ForContext(typeof(SceneDirectorRecipeLookComposer));

    /// <summary>
    /// Pairs a preview node timing with its index.
    /// </summary>
    private sealed class TransitionNodeReference
    {
        public TransitionNodeReference(SceneDirectorBasePreviewNodeTiming node, int index)
        {
            Node = node;
            Index = index;
        }

        public SceneDirectorBasePreviewNodeTiming Node { get; }
        public int Index { get; }
    }

    /// <summary>
    /// Describes a gesture's direction and style tokens, its start and end points and its angle in
    /// degrees.
    /// </summary>
    private readonly record struct DynamicTransitionGesture(string GestureToken, string DirectionHint, string StyleToken, double StartX, double StartY, double EndX, double EndY, double AngleDegrees);
    private readonly record struct DynamicTransitionRange(double Start, double End, double Duration);

    /// <summary>
    /// Describes one effect to place: its identifiers, label and reason, the phase within its node,
    /// the target kind, its geometry, intensity, spread and duration.
    /// </summary>
    private sealed record RecipeEffectSpec(
        string ToyId,
        string EffectId,
        string Label,
        string Reason,
        double NodePhase,
        SceneDirectorTargetKind TargetKind,
        double X,
        double Y,
        double Width,
        double Height,
        double Radius,
        double Intensity,
        double Spread,
        double DurationSeconds);
}
