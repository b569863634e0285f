/*
 * Picks the scene archetype that best fits a story node by scoring twelve candidates from its
 * visual analysis, target regions and narrative scores. Each Compute method passes its inputs to
 * Weighted, which returns a weighted mean between 0 and 1. Region presence counts as 0 or 1, and
 * Inverse is used where a missing signal favours the archetype. Classify ranks the scores, takes
 * the top one, and falls back to EnvironmentalOmen when even that is near zero. It then lists
 * close contenders as evidence. Null inputs are replaced with defaults, so a missing node or
 * narrative still yields a descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class SceneArchetypeClassifier
{
    public SceneArchetypeDescriptor Classify(VisualStoryNode node, HookNarrativeDescriptor narrative = null)
    {
        narrative ??= new HookNarrativeDescriptor();
        node ??= new VisualStoryNode();
        var analysis = node.VisualAnalysis ?? new VisualAnalysisResult();
        var targets = node.VisualTargets ?? new VisualTargetMap();

        // Sorted highest score first. Ties break by the enum order of SceneArchetypeKind, so equal
        // scores always resolve to the same kind.
        var scores = new List<(SceneArchetypeKind Kind, double Score, string Evidence)>
        {
            (SceneArchetypeKind.ReflectionAnomaly, ComputeReflectionAnomaly(analysis, targets, narrative), "Reflection / mirror surface dominates the scene read."),
            (SceneArchetypeKind.HauntedHallway, ComputeHauntedHallway(analysis, targets, narrative), "Corridor / threshold pressure dominates without a clean human focal confirmation."),
            (SceneArchetypeKind.DoorThresholdSuspense, ComputeDoorThresholdSuspense(analysis, targets, narrative), "Threshold geometry plus focal confirmation suggests doorway suspense."),
            (SceneArchetypeKind.DarkWaterThreat, ComputeDarkWaterThreat(analysis, targets, narrative), "Surface / water tension dominates the frame."),
            (SceneArchetypeKind.HiddenWatcher, ComputeHiddenWatcher(analysis, targets, narrative), "Off-center threat / face evidence implies a watcher rather than an overt subject."),
            (SceneArchetypeKind.FaceDreadCloseUp, ComputeFaceDreadCloseUp(analysis, targets, narrative), "Close face pressure dominates and reduces environmental read."),
            (SceneArchetypeKind.OcularFixation, ComputeOcularFixation(analysis, targets, narrative), "Eye / face anchoring dominates the scene."),
            (SceneArchetypeKind.DistantFigureScaleThreat, ComputeDistantFigureScaleThreat(analysis, targets, narrative), "Small subject inside large negative space creates scale dread."),
            (SceneArchetypeKind.FalseCalmVoid, ComputeFalseCalmVoid(analysis, targets, narrative), "Negative space and restraint dominate the opening read."),
            (SceneArchetypeKind.SurfaceDisturbance, ComputeSurfaceDisturbance(analysis, targets, narrative), "Surface anomaly is readable without full water-threat ownership."),
            (SceneArchetypeKind.CorridorPull, ComputeCorridorPull(analysis, targets, narrative), "Depth + vanishing pull outweighs doorway framing."),
            (SceneArchetypeKind.EnvironmentalOmen, ComputeEnvironmentalOmen(analysis, targets, narrative), "Environment reads as omen but not as one narrow archetype.")
        }.OrderByDescending(x => x.Score).ThenBy(x => x.Kind).ToList();

        var best = scores.FirstOrDefault();
        // A near-zero winner is replaced by EnvironmentalOmen with a floor of 0.28. For example,
        // analysis.Confidence 0.8 gives max(0.28, 0.44) = 0.44.
        if (best.Score <= 0.001)
        {
            best = (SceneArchetypeKind.EnvironmentalOmen, Math.Max(0.28, analysis.Confidence * 0.55), "No stronger archetype won, so the scene falls back to environmental omen.");
        }

        // Evidence keeps, in rank order, at most three entries scoring at least the higher of 0.18
        // and the winner minus 0.12. With a winner of 0.62 the cutoff is 0.50, so 0.62, 0.55 and
        // 0.51 are listed and 0.49 is not.
        var descriptor = new SceneArchetypeDescriptor
        {
            Kind = best.Kind,
            Confidence = Clamp01(best.Score),
            Summary = BuildSummary(best.Kind, best.Score),
            Evidence = scores
                .Where(x => x.Score >= Math.Max(0.18, best.Score - 0.12))
                .Take(3)
                .Select(x => $"{x.Kind} {x.Score:0.00} • {x.Evidence}")
                .ToList()
        };

        // The list is empty when the winner scored under 0.18. It is also empty after the
        // fallback, whose cutoff is at least 0.18 while every ranked score is at most 0.001. In
        // either case the winner's own text is used alone.
        if (descriptor.Evidence.Count == 0)
        {
            descriptor.Evidence.Add(best.Evidence);
        }

        return descriptor;
    }

    /// <summary>
    /// The score is clamped and printed with two decimals, for example "HauntedHallway • 0.57".
    /// </summary>
    private static string BuildSummary(SceneArchetypeKind kind, double score)
    {
        return $"{kind} • {Clamp01(score):0.00}";
    }

    /// <summary>
    /// The weights here, as in every Compute method, sum to 1.00. For example, values 0.8, 1, 0.5,
    /// 0.2 and 0.4 give 0.272 + 0.18 + 0.07 + 0.032 + 0.072 = 0.626.
    /// </summary>
    private static double ComputeReflectionAnomaly(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var s1 = targets.ReflectionRegion != null ? 1.0 : 0.0;
        return Weighted(new[] { analysis.ReflectionLikelihood, s1, analysis.SymmetryEstimate, narrative.SurrealScore, narrative.MysteryScore }, new[] { 0.34, 0.18, 0.14, 0.16, 0.18 });
    }

    /// <summary>
    /// This method shares its corridor and threshold inputs with ComputeDoorThresholdSuspense. It
    /// rewards the absence of a face through Inverse, while the doorway method rewards a face, and
    /// that is what separates the two archetypes.
    /// </summary>
    private static double ComputeHauntedHallway(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var s1 = targets.DoorwayThresholdRegion != null ? 1.0 : 0.0;
        return Weighted(new[] { analysis.CorridorLikelihood, analysis.DepthEstimate, s1, Inverse(analysis.FaceLikelihood), narrative.HorrorScore, narrative.MysteryScore }, new[] { 0.26, 0.18, 0.18, 0.12, 0.16, 0.10 });
    }

    private static double ComputeDoorThresholdSuspense(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var s1 = targets.DoorwayThresholdRegion != null ? 1.0 : 0.0;
        return Weighted(new[] { analysis.CorridorLikelihood, s1, analysis.FaceLikelihood, narrative.DiscoveryScore, narrative.PayoffDependencyScore }, new[] { 0.28, 0.20, 0.16, 0.18, 0.18 });
    }

    /// <summary>
    /// Reflection likelihood is scaled by 0.7 before clamping, so it counts for less than water
    /// evidence here.
    /// </summary>
    private static double ComputeDarkWaterThreat(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var s1 = targets.WaterSurfaceRegion != null ? 1.0 : 0.0;
        return Weighted(new[] { analysis.WaterSurfaceLikelihood, s1, analysis.ReflectionLikelihood * 0.7, narrative.HorrorScore, narrative.MysteryScore }, new[] { 0.34, 0.18, 0.12, 0.18, 0.18 });
    }

    /// <summary>
    /// Measures how far the threat sits from horizontal centre, saturating at 0.35 away. CenterX
    /// 0.675 gives 0.175 / 0.35 = 0.5, CenterX 0.15 gives 1.0, and a missing threat region gives 0.
    /// </summary>
    private static double ComputeHiddenWatcher(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var offsetPressure = 0.0;
        if (targets.ThreatRegion != null)
        {
            offsetPressure = Clamp01(Math.Abs(targets.ThreatRegion.CenterX - 0.5) / 0.35);
        }

        return Weighted(new[] { analysis.FaceLikelihood, offsetPressure, analysis.DepthEstimate, Inverse(analysis.SymmetryEstimate), narrative.HorrorScore, narrative.UnresolvedPremiseScore }, new[] { 0.20, 0.18, 0.12, 0.12, 0.18, 0.20 });
    }

    /// <summary>
    /// A larger subject and shallower depth raise this score. A 0.6 by 0.5 subject box contributes
    /// an area of 0.30.
    /// </summary>
    private static double ComputeFaceDreadCloseUp(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var area = MeasureArea(targets.PrimarySubjectRegion);
        return Weighted(new[] { analysis.FaceLikelihood, area, Inverse(analysis.DepthEstimate), narrative.HorrorScore, narrative.ShockScore }, new[] { 0.34, 0.18, 0.16, 0.16, 0.16 });
    }

    /// <summary>
    /// This is the only archetype without a region or geometry input, and FaceLikelihood carries
    /// the largest weight, 0.42.
    /// </summary>
    private static double ComputeOcularFixation(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        return Weighted(new[] { analysis.FaceLikelihood, analysis.Confidence, narrative.MysteryScore, narrative.HorrorScore }, new[] { 0.42, 0.20, 0.20, 0.18 });
    }

    /// <summary>
    /// Subject area enters inverted, so smaller figures score higher. Negative space is the
    /// SafeNegativeSpace area when present, otherwise the summed NegativeSpaceRegions areas capped
    /// at 1, so 0.3 + 0.5 + 0.4 = 1.2 becomes 1.0.
    /// </summary>
    private static double ComputeDistantFigureScaleThreat(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var area = MeasureArea(targets.PrimarySubjectRegion);
        var negative = targets.SafeNegativeSpace != null ? MeasureArea(targets.SafeNegativeSpace) : Clamp01(analysis.NegativeSpaceRegions.Sum(MeasureArea));
        return Weighted(new[] { analysis.DepthEstimate, Inverse(area), negative, narrative.MysteryScore, narrative.PayoffDependencyScore }, new[] { 0.24, 0.18, 0.22, 0.18, 0.18 });
    }

    /// <summary>
    /// Uses the same negative-space measure as ComputeDistantFigureScaleThreat. With no face or
    /// reflection, the two Inverse terms alone contribute 0.16 + 0.10 = 0.26.
    /// </summary>
    private static double ComputeFalseCalmVoid(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var negative = targets.SafeNegativeSpace != null ? MeasureArea(targets.SafeNegativeSpace) : Clamp01(analysis.NegativeSpaceRegions.Sum(MeasureArea));
        return Weighted(new[] { negative, Inverse(analysis.FaceLikelihood), Inverse(analysis.ReflectionLikelihood), narrative.MysteryScore, narrative.UnresolvedPremiseScore }, new[] { 0.28, 0.16, 0.10, 0.22, 0.24 });
    }

    /// <summary>
    /// Takes the stronger of water and reflection likelihood, and the presence flag is set by
    /// either region.
    /// </summary>
    private static double ComputeSurfaceDisturbance(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var s1 = targets.ReflectionRegion != null || targets.WaterSurfaceRegion != null ? 1.0 : 0.0;
        return Weighted(new[] { Math.Max(analysis.WaterSurfaceLikelihood, analysis.ReflectionLikelihood), s1, narrative.DiscoveryScore, narrative.SurrealScore }, new[] { 0.38, 0.18, 0.22, 0.22 });
    }

    /// <summary>
    /// Unlike ComputeHauntedHallway, this ignores faces and gives depth a higher weight.
    /// </summary>
    private static double ComputeCorridorPull(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var s1 = targets.DoorwayThresholdRegion != null ? 1.0 : 0.0;
        return Weighted(new[] { analysis.CorridorLikelihood, analysis.DepthEstimate, s1, narrative.DiscoveryScore, narrative.MysteryScore }, new[] { 0.28, 0.24, 0.14, 0.16, 0.18 });
    }

    /// <summary>
    /// The environmental signal is the strongest of the corridor, reflection and water likelihoods.
    /// The target flag is set by either a reveal region or a threat region.
    /// </summary>
    private static double ComputeEnvironmentalOmen(VisualAnalysisResult analysis, VisualTargetMap targets, HookNarrativeDescriptor narrative)
    {
        var environmentalSignal = Clamp01(Math.Max(analysis.CorridorLikelihood, Math.Max(analysis.ReflectionLikelihood, analysis.WaterSurfaceLikelihood)));
        var targetSignal = targets.RevealRegion != null || targets.ThreatRegion != null ? 1.0 : 0.0;
        return Weighted(new[] { analysis.Confidence, environmentalSignal, targetSignal, narrative.MysteryScore, narrative.UnresolvedPremiseScore }, new[] { 0.24, 0.22, 0.14, 0.20, 0.20 });
    }

    /// <summary>
    /// A null region counts as zero area, and the product is capped at 1.
    /// </summary>
    private static double MeasureArea(NormalizedRegion region)
    {
        if (region == null) return 0.0;
        return Clamp01(region.Width * region.Height);
    }

    /// <summary>
    /// Averages over the shorter of the two lists and clamps each value to 0..1 first. A near-zero
    /// weight total returns 0 instead of dividing.
    /// </summary>
    private static double Weighted(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        var total = 0.0;
        var denom = 0.0;
        var count = Math.Min(values.Count, weights.Count);
        for (var i = 0; i < count; i++)
        {
            total += Clamp01(values[i]) * weights[i];
            denom += weights[i];
        }

        if (denom <= 0.0001)
        {
            return 0.0;
        }

        return Clamp01(total / denom);
    }

    private static double Inverse(double value) => 1.0 - Clamp01(value);

    private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));
}
