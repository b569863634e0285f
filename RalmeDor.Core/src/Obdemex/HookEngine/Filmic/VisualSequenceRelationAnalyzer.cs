/*
 * Describes how each pair of adjacent nodes relates, as a VisualSequenceRelation. Analyze walks
 * the pairs and passes each one to BuildRelation. BuildRelation applies a fixed order of rules to
 * pick the relation kind, then computes strength and carryover target kinds. Several rules and the
 * intensity weights read each node's SceneRole.Kind, so results depend on the roles assigned
 * beforehand. This MeasureIntensity weights by role rather than by archetype, so its values differ
 * from the resolver's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class VisualSequenceRelationAnalyzer
{
    /// <summary>
    /// A null list, or one with fewer than two nodes, returns an empty list. Otherwise n nodes give
    /// n − 1 relations, in order.
    /// </summary>
    public List<VisualSequenceRelation> Analyze(
        IReadOnlyList<VisualStoryNode> nodes,
        HookNarrativeDescriptor? narrative = null,
        HookTimingDescriptor? timing = null)
    {
        narrative ??= new HookNarrativeDescriptor();
        timing ??= new HookTimingDescriptor();

        List<VisualSequenceRelation> relations = new();
        if (nodes is null || nodes.Count < 2)
        {
            return relations;
        }

        for (int i = 0; i < nodes.Count - 1; i++)
        {
            VisualStoryNode from = nodes[i];
            VisualStoryNode to = nodes[i + 1];
            relations.Add(BuildRelation(from, to, i, nodes.Count, narrative, timing));
        }

        return relations;
    }

    private static VisualSequenceRelation BuildRelation(
        VisualStoryNode from,
        VisualStoryNode to,
        int index,
        int count,
        HookNarrativeDescriptor narrative,
        HookTimingDescriptor timing)
    {
        double fromIntensity = MeasureIntensity(from, narrative);
        double toIntensity = MeasureIntensity(to, narrative);
        double delta = toIntensity - fromIntensity;
        // Unknown archetypes never count as a match, so two unclassified nodes are not treated as
        // the same archetype.
        bool sameArchetype = from.Archetype.Kind != SceneArchetypeKind.Unknown && from.Archetype.Kind == to.Archetype.Kind;
        // This is true only for the pair that ends at the last node. With five nodes, that is
        // index 3.
        bool finalHop = index == count - 2;
        // For example, a FalseCalm node at 0.40 followed by a different archetype at 0.55 counts
        // as a contradiction, because 0.55 > 0.52.
        bool contradiction =
            (from.SceneRole.Kind == FilmicSceneRoleKind.FalseCalm ||
             from.SceneRole.Kind == FilmicSceneRoleKind.EnvironmentalOmen) &&
            toIntensity > fromIntensity + 0.12 &&
            !sameArchetype;

        VisualSequenceRelationKind relationType;
        string reason;
        string direction;
        // Earlier rules shadow later ones. A same-archetype pair with delta 0.09 misses the 0.10
        // escalation test. Unless the approach rule applies, it becomes AtmosphereCarryover, so
        // the 0.08 escalation rule never covers same-archetype pairs.
        if (finalHop &&
            (to.SceneRole.Kind == FilmicSceneRoleKind.PayoffReveal ||
             to.SceneRole.Kind == FilmicSceneRoleKind.TruthLock))
        {
            relationType = VisualSequenceRelationKind.PayoffIgnition;
            reason = "Final handoff into the payoff scene should ignite the answer, not wander around it.";
            direction = "Forward";
        }
        else if (to.SceneRole.Kind == FilmicSceneRoleKind.PartialReveal ||
                 to.SceneRole.Kind == FilmicSceneRoleKind.Confirmation)
        {
            relationType = VisualSequenceRelationKind.RevealHandoff;
            reason = "Next node owns a more concrete reveal duty than the previous one.";
            direction = "Forward";
        }
        else if (contradiction)
        {
            relationType = VisualSequenceRelationKind.Contradiction;
            reason = "The sequence shifts from calm/omen into a stronger threat read.";
            direction = "Break";
        }
        else if (sameArchetype && delta >= 0.10)
        {
            // Within same-archetype escalation, only a distant-figure archetype is reported as an
            // escalating reveal.
            relationType = from.Archetype.Kind == SceneArchetypeKind.DistantFigureScaleThreat
                ? VisualSequenceRelationKind.EscalatingReveal
                : VisualSequenceRelationKind.Escalation;
            reason = "The next node confirms the same archetype with stronger legibility.";
            direction = "Forward";
        }
        else if (from.Archetype.Kind == SceneArchetypeKind.CorridorPull ||
                 to.Archetype.Kind == SceneArchetypeKind.CorridorPull ||
                 to.SceneRole.Kind == FilmicSceneRoleKind.ThreatApproach)
        {
            relationType = VisualSequenceRelationKind.Approach;
            reason = "Depth / threshold cues suggest movement toward the threat or answer.";
            direction = "Forward";
        }
        else if (sameArchetype)
        {
            relationType = VisualSequenceRelationKind.AtmosphereCarryover;
            reason = "The next node carries atmosphere forward more than it changes the scene truth.";
            direction = "Hold";
        }
        else if (delta >= 0.08)
        {
            relationType = VisualSequenceRelationKind.Escalation;
            reason = "The next node increases pressure, contrast, or certainty.";
            direction = "Forward";
        }
        else
        {
            relationType = VisualSequenceRelationKind.VisualEcho;
            reason = "The next node echoes the previous scene without a strong escalation cue.";
            direction = "Sideways";
        }

        return new VisualSequenceRelation
        {
            FromNodeId = from.NodeId,
            ToNodeId = to.NodeId,
            RelationType = relationType,
            Strength = ComputeStrength(from, to, delta, sameArchetype, finalHop),
            Reason = reason,
            CarryoverTargets = ResolveCarryoverTargets(from, to),
            EscalationDirection = direction,
            PayoffDependency = finalHop || relationType is VisualSequenceRelationKind.PayoffIgnition or VisualSequenceRelationKind.RevealHandoff
        };
    }

    /// <summary>
    /// Takes every region kind found in either node's target map and keeps only the seven listed
    /// kinds, in the listed order. Other kinds, such as SafeNegativeSpace, are dropped. A kind
    /// found in both maps appears once.
    /// </summary>
    private static List<FilmicTargetRegionKind> ResolveCarryoverTargets(VisualStoryNode from, VisualStoryNode to)
    {
        HashSet<FilmicTargetRegionKind> kinds = new();
        AddPresentKinds(kinds, from.VisualTargets);
        AddPresentKinds(kinds, to.VisualTargets);
        return new[]
        {
            FilmicTargetRegionKind.PrimarySubjectRegion,
            FilmicTargetRegionKind.ThreatRegion,
            FilmicTargetRegionKind.RevealRegion,
            FilmicTargetRegionKind.DoorwayThresholdRegion,
            FilmicTargetRegionKind.ReflectionRegion,
            FilmicTargetRegionKind.WaterSurfaceRegion,
            FilmicTargetRegionKind.PayoffRegion
        }.Where(kinds.Contains).ToList();
    }

    /// <summary>
    /// A null map adds nothing. Null regions and regions of kind None are skipped.
    /// </summary>
    private static void AddPresentKinds(HashSet<FilmicTargetRegionKind> kinds, VisualTargetMap map)
    {
        if (kinds is null || map is null)
        {
            return;
        }

        foreach (NormalizedRegion region in map.Regions)
        {
            if (region is not null && region.Kind != FilmicTargetRegionKind.None)
            {
                kinds.Add(region.Kind);
            }
        }
    }

    /// <summary>
    /// The base is 0.34. Each confidence adds up to 0.18, the size of the delta adds up to 0.22,
    /// and bonuses are 0.06 for the same archetype and 0.10 for the final hop. For example,
    /// confidences 0.5 and 0.6, delta −0.1, different archetypes and the final hop give 0.34 + 0.09
    /// + 0.108 + 0.022 + 0.10 = 0.66. Falls and rises in intensity add strength equally.
    /// </summary>
    private static double ComputeStrength(
        VisualStoryNode from,
        VisualStoryNode to,
        double delta,
        bool sameArchetype,
        bool finalHop)
    {
        double baseConfidence = from.VisualAnalysis?.Confidence ?? 0.0;
        double nextConfidence = to.VisualAnalysis?.Confidence ?? 0.0;
        return Clamp01(
            0.34 +
            baseConfidence * 0.18 +
            nextConfidence * 0.18 +
            Math.Abs(delta) * 0.22 +
            (sameArchetype ? 0.06 : 0.0) +
            (finalHop ? 0.10 : 0.0));
    }

    /// <summary>
    /// The part weights 0.42, 0.34 and 0.24, and the weights inside each sub-score, each sum to 1.
    /// The largest possible total is 0.916, so the outer clamp never engages. Both nodes use the
    /// same narrative, so the narrative term cancels in delta. The comparisons therefore depend
    /// only on role and visual analysis.
    /// </summary>
    private static double MeasureIntensity(VisualStoryNode node, HookNarrativeDescriptor narrative)
    {
        VisualAnalysisResult analysis = node.VisualAnalysis ?? new VisualAnalysisResult();
        double roleBoost = node.SceneRole.Kind switch
        {
            FilmicSceneRoleKind.PayoffReveal => 0.80,
            FilmicSceneRoleKind.TruthLock => 0.78,
            FilmicSceneRoleKind.PartialReveal => 0.68,
            FilmicSceneRoleKind.Escalation => 0.64,
            FilmicSceneRoleKind.ThreatApproach => 0.62,
            FilmicSceneRoleKind.HiddenThreatSetup => 0.48,
            FilmicSceneRoleKind.FalseCalm => 0.30,
            FilmicSceneRoleKind.EnvironmentalOmen => 0.36,
            _ => 0.46
        };
        double analysisScore =
            Clamp01(
                analysis.FaceLikelihood * 0.20 +
                analysis.CorridorLikelihood * 0.18 +
                analysis.ReflectionLikelihood * 0.14 +
                analysis.WaterSurfaceLikelihood * 0.12 +
                analysis.DepthEstimate * 0.12 +
                analysis.Confidence * 0.24);
        double narrativeScore =
            Clamp01(
                narrative.ShockScore * 0.30 +
                narrative.MysteryScore * 0.24 +
                narrative.DiscoveryScore * 0.18 +
                narrative.PayoffDependencyScore * 0.16 +
                narrative.HorrorScore * 0.12);
        return Clamp01(roleBoost * 0.42 + analysisScore * 0.34 + narrativeScore * 0.24);
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0.0, Math.Min(1.0, value));
    }
}
