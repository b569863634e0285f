/*
 * Gives each node of an ordered visual story a dramatic role, with a confidence, a summary and a
 * reason. Resolve first sorts the node by position: single node, first, last, second-to-last or
 * middle. It then chooses a role within that group from the node's archetype, a computed intensity
 * and the narrative scores. MeasureIntensity blends an archetype weight, the node's
 * visual-analysis likelihoods and the narrative scores into a 0..1 value. For middle nodes it is
 * also run on the previous node. ResolveInPlace runs Resolve for every index and stores each
 * result in that node's SceneRole.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class SceneDramaticRoleResolver
{
    /// <summary>
    /// Returns an Unknown role with zero confidence for a null or empty list or an out-of-range
    /// index, instead of throwing. The order of the position checks matters. A count of 1 is tested
    /// before index 0, so a lone node never gets an opening role. With two nodes, index 0 is the
    /// opening and index 1 is the final node. The pre-payoff group is reached only from three nodes
    /// up, and the middle group only from four.
    /// </summary>
    public SceneDramaticRoleDescriptor Resolve(
        IReadOnlyList<VisualStoryNode> nodes,
        int index,
        HookNarrativeDescriptor? narrative = null,
        HookTimingDescriptor? timing = null)
    {
        // Missing descriptors are replaced with new instances, so callers may omit them.
        narrative ??= new HookNarrativeDescriptor();
        timing ??= new HookTimingDescriptor();
        if (nodes is null || nodes.Count == 0 || index < 0 || index >= nodes.Count)
        {
            return new SceneDramaticRoleDescriptor
            {
                Kind = FilmicSceneRoleKind.Unknown,
                Confidence = 0.0,
                Summary = "Unknown",
                Reason = "Node index is outside the available sequence."
            };
        }

        VisualStoryNode node = nodes[index];
        VisualAnalysisResult analysis = node.VisualAnalysis ?? new VisualAnalysisResult();
        int nodeCount = nodes.Count;
        // This is the relative position in the sequence. For example, index 3 of 5 nodes gives 3/4
        // = 0.75. A single node gets 0, which avoids dividing by zero.
        double fraction = nodeCount <= 1 ? 0.0 : (double)index / (nodeCount - 1);
        double intensity = MeasureIntensity(node, narrative);
        // The weights sum to 1.0, so the result stays within 0..1 when the scores do. The
        // second-to-last branch is the only reader.
        double payoffPressure =
            Clamp01(
                narrative.MysteryScore * 0.34 +
                narrative.PayoffDependencyScore * 0.28 +
                narrative.ShockScore * 0.20 +
                narrative.DiscoveryScore * 0.18);

        FilmicSceneRoleKind kind;
        string reason;
        if (nodeCount == 1)
        {
            // A lone node has to carry both the opening and the payoff. It opens as a hook only
            // when its intensity reaches 0.58.
            kind = intensity >= 0.58 ? FilmicSceneRoleKind.HookImmediate : FilmicSceneRoleKind.PayoffReveal;
            reason = "Single-node story must open and resolve inside the same scene budget.";
        }
        else if (index == 0)
        {
            // A false-calm archetype or a strong mystery or unresolved premise outranks the omen
            // archetype and the intensity test. An intense first node can therefore still be
            // classed as FalseCalm.
            if (node.Archetype.Kind == SceneArchetypeKind.FalseCalmVoid ||
                narrative.MysteryScore >= 0.54 ||
                narrative.UnresolvedPremiseScore >= 0.50)
            {
                kind = FilmicSceneRoleKind.FalseCalm;
                reason = "Opening scene should promise tension without cashing it out too early.";
            }
            else if (node.Archetype.Kind == SceneArchetypeKind.EnvironmentalOmen)
            {
                kind = FilmicSceneRoleKind.EnvironmentalOmen;
                reason = "Opening scene reads more like atmosphere and omen than direct confrontation.";
            }
            else if (intensity >= 0.64 || analysis.FaceLikelihood >= 0.62)
            {
                kind = FilmicSceneRoleKind.HookImmediate;
                reason = "Opening scene is strong enough to hit directly instead of whispering first.";
            }
            else
            {
                kind = FilmicSceneRoleKind.HiddenThreatSetup;
                reason = "Opening scene should frame the threat without confirming it fully.";
            }
        }
        else if (index == nodeCount - 1)
        {
            // For the last node, fraction is always 1.0. The deciding conditions are therefore at
            // least four nodes, readability and intensity. Because this test comes first,
            // intensity between 0.62 and 0.64 on four or more nodes gives Aftershock, not
            // TruthLock.
            if (nodeCount >= 4 &&
                fraction > 0.86 &&
                narrative.ReadabilityScore >= 0.66 &&
                intensity < 0.64)
            {
                kind = FilmicSceneRoleKind.Aftershock;
                reason = "Final node acts as aftermath because the sequence likely resolved one beat earlier.";
            }
            else if (narrative.ReadabilityScore >= 0.66 && intensity >= 0.62)
            {
                kind = FilmicSceneRoleKind.TruthLock;
                reason = "Final node should not only reveal, but lock the truth clearly for the viewer.";
            }
            else
            {
                kind = FilmicSceneRoleKind.PayoffReveal;
                reason = "Final node owns the clearest confirmation and payoff duty.";
            }
        }
        else if (index == nodeCount - 2)
        {
            // The watcher and distant-figure archetypes are checked before intensity, so they give
            // ThreatApproach however strong the node is.
            if (node.Archetype.Kind == SceneArchetypeKind.HiddenWatcher ||
                node.Archetype.Kind == SceneArchetypeKind.DistantFigureScaleThreat)
            {
                kind = FilmicSceneRoleKind.ThreatApproach;
                reason = "Pre-payoff node reads like the threat stepping closer into legibility.";
            }
            else if (intensity >= 0.58 || payoffPressure >= 0.56)
            {
                kind = FilmicSceneRoleKind.PartialReveal;
                reason = "Pre-payoff node should escalate and localize the answer without fully cashing it out.";
            }
            else
            {
                kind = FilmicSceneRoleKind.Escalation;
                reason = "Pre-payoff node raises pressure before the final confirmation.";
            }
        }
        else
        {
            // Middle indices start at 1 here, so index - 1 is always valid.
            double previousIntensity = MeasureIntensity(nodes[index - 1], narrative);
            // For example, intensity 0.55 after 0.40 gives a delta of 0.15. That passes the 0.12
            // escalation test below, unless an archetype rule matches first.
            double delta = intensity - previousIntensity;

            if (node.Archetype.Kind is SceneArchetypeKind.HiddenWatcher or SceneArchetypeKind.ReflectionAnomaly)
            {
                kind = FilmicSceneRoleKind.SuspicionBuild;
                reason = "Middle node is best used to thicken suspicion rather than reveal too much.";
            }
            else if (node.Archetype.Kind is SceneArchetypeKind.CorridorPull or SceneArchetypeKind.DoorThresholdSuspense)
            {
                kind = FilmicSceneRoleKind.ThreatApproach;
                reason = "Middle node reads like a draw toward the threat or threshold.";
            }
            else if (delta >= 0.12 || intensity >= 0.60)
            {
                kind = FilmicSceneRoleKind.Escalation;
                reason = "Middle node clearly increases pressure relative to the previous scene.";
            }
            else if (narrative.ShockScore >= 0.52 && narrative.DiscoveryScore >= 0.52)
            {
                kind = FilmicSceneRoleKind.TransformationSetup;
                reason = "Narrative cues suggest a change-state setup rather than a plain bridge scene.";
            }
            else
            {
                kind = FilmicSceneRoleKind.SuspicionBuild;
                reason = "Middle node carries pressure forward without resolving it.";
            }
        }

        // The base is 0.45. Analysis confidence adds up to 0.20 and intensity up to 0.15. Position
        // adds 0.14 when fraction is below 0.15 or above 0.85, and 0.06 otherwise. For example,
        // the first of five nodes with analysis confidence 0.5 and intensity 0.6 gives 0.45 + 0.10
        // + 0.14 + 0.09 = 0.78.
        double confidence = Clamp01(
            0.45 +
            analysis.Confidence * 0.20 +
            (Math.Abs(fraction - 0.5) > 0.35 ? 0.14 : 0.06) +
            intensity * 0.15);
        return new SceneDramaticRoleDescriptor
        {
            Kind = kind,
            Confidence = confidence,
            Summary = $"{kind} • {confidence:0.00}",
            Reason = reason
        };
    }

    /// <summary>
    /// A null list is a no-op. Resolve reads only archetypes and visual analysis, never SceneRole,
    /// so writing roles in order does not affect the later nodes' results.
    /// </summary>
    public void ResolveInPlace(
        IReadOnlyList<VisualStoryNode> nodes,
        HookNarrativeDescriptor? narrative = null,
        HookTimingDescriptor? timing = null)
    {
        if (nodes is null)
        {
            return;
        }

        for (int i = 0; i < nodes.Count; i++)
        {
            nodes[i].SceneRole = Resolve(nodes, i, narrative, timing);
        }
    }

    /// <summary>
    /// The three parts are weighted 0.38, 0.36 and 0.26, which sum to 1. For example, a
    /// FaceDreadCloseUp (0.74) with analysis score 0.5 and narrative score 0.4 gives 0.2812 + 0.18
    /// + 0.104 = 0.5652. That is just under the 0.58 threshold used above.
    /// </summary>
    private static double MeasureIntensity(VisualStoryNode node, HookNarrativeDescriptor narrative)
    {
        VisualAnalysisResult analysis = node.VisualAnalysis ?? new VisualAnalysisResult();
        double archetypeBoost = node.Archetype.Kind switch
        {
            SceneArchetypeKind.FaceDreadCloseUp => 0.74,
            SceneArchetypeKind.OcularFixation => 0.68,
            SceneArchetypeKind.HiddenWatcher => 0.63,
            SceneArchetypeKind.ReflectionAnomaly => 0.62,
            SceneArchetypeKind.DarkWaterThreat => 0.60,
            SceneArchetypeKind.DoorThresholdSuspense => 0.58,
            SceneArchetypeKind.HauntedHallway => 0.56,
            SceneArchetypeKind.DistantFigureScaleThreat => 0.54,
            SceneArchetypeKind.CorridorPull => 0.54,
            SceneArchetypeKind.FalseCalmVoid => 0.36,
            SceneArchetypeKind.EnvironmentalOmen => 0.42,
            _ => 0.44
        };
        // The visual weights and the narrative weights below each sum to 1.0, so each sub-score
        // lands in 0..1 before the final blend.
        double analysisScore =
            Clamp01(
                analysis.FaceLikelihood * 0.24 +
                analysis.CorridorLikelihood * 0.18 +
                analysis.ReflectionLikelihood * 0.16 +
                analysis.WaterSurfaceLikelihood * 0.14 +
                analysis.DepthEstimate * 0.14 +
                analysis.Confidence * 0.14);
        double narrativeScore =
            Clamp01(
                narrative.ShockScore * 0.28 +
                narrative.HorrorScore * 0.24 +
                narrative.DiscoveryScore * 0.20 +
                narrative.PayoffDependencyScore * 0.14 +
                narrative.MysteryScore * 0.14);
        return Clamp01(archetypeBoost * 0.38 + analysisScore * 0.36 + narrativeScore * 0.26);
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0.0, Math.Min(1.0, value));
    }
}
