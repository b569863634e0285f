/*
 * Copies a filmic decision contract and its visual story nodes onto an existing hook plan. Apply
 * first fills the plan's Filmic* text summaries and zone counts, then runs four helpers in a fixed
 * order: anchors from node regions, intensity floors, guardrail sentences, and merged summaries.
 * The helpers read fields that Apply has just written, such as the late-reveal zone count and the
 * summary strings, so those assignments must come before the calls. Intensities are only raised,
 * text is appended without repeats, and other fields are overwritten, so running Apply twice with
 * the same input adds no duplicate entries.
 */
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class FilmicHookPlanProjector
{
    public void Apply(HookPlan plan, FilmicDecisionContract contract, IReadOnlyList<VisualStoryNode> nodes)
    {
        // A null plan or contract leaves the plan untouched. A null node list is treated as empty,
        // so the node-based summaries below come out empty and the node counts come out zero.
        if (plan == null || contract == null)
            return;

        nodes ??= Array.Empty<VisualStoryNode>();

        plan.FilmicSelectedHookStrategy = contract.SelectedHookStrategy ?? string.Empty;
        // Only the first four node decisions appear, each as its scene role kind and archetype
        // kind separated by a slash. This list is neither filtered nor deduplicated, unlike the
        // policy lists below.
        plan.FilmicNodeSummary = string.Join(" • ", contract.NodeDecisions.Take(4).Select(x => $"{x.SceneRole.Kind}/{x.Archetype.Kind}"));
        plan.FilmicRelationSummary = string.Join(" • ", contract.SequenceRelations.Take(4).Select(x => $"{x.RelationType} {x.Strength:0.00}"));
        // The four policy summaries share one rule: blank entries are dropped, repeats that differ
        // only in case keep their first spelling, and at most five remain. For example, ["Hold",
        // "hold", " ", "Drift"] gives "Hold • Drift".
        plan.FilmicFocusGuidanceSummary = string.Join(" • ", contract.FocusGuidance.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
        plan.FilmicMotionPolicySummary = string.Join(" • ", contract.MotionPolicies.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
        plan.FilmicTransitionPolicySummary = string.Join(" • ", contract.TransitionPolicies.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
        plan.FilmicRevealPolicySummary = string.Join(" • ", contract.RevealPolicies.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
        // Ownership is read from every node but is capped at four distinct non-blank values. Nodes
        // without reveal governance yield null and are filtered out.
        plan.FilmicRevealOwnershipSummary = string.Join(" • ", nodes.Select(x => x.RevealGovernance?.RevealOwnership).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(4));
        // Only the first four nodes are covered. A node without reveal governance still appears,
        // as its label followed by a colon and nothing else.
        plan.FilmicVisibilitySummary = string.Join(" • ", nodes.Select(x => $"{x.DisplayLabel}:{x.RevealGovernance?.DefaultVisibilityLevel}").Take(4));
        plan.FilmicProtectedZoneCount = contract.ProtectedZones?.Count ?? 0;
        // This sums forbidden-early regions over all nodes, not just the first four. A nonzero
        // value later switches the reveal curve and adds guardrail sentences.
        plan.FilmicLateRevealZoneCount = nodes.Sum(x => x.RevealGovernance?.ForbiddenEarlyRevealRegions?.Count ?? 0);
        plan.FilmicProtectedZoneSummary = BuildZoneSummary(contract, nodes);
        plan.FilmicConfidenceScore = contract.Confidence;

        ApplyAnchors(plan, nodes);
        ApplyIntensityCorridors(plan, contract);
        ApplyNarrativeGuardrails(plan, contract, nodes);
        ApplySummaries(plan, contract);

        // These explanation lines reuse the summaries already built. AddUnique compares
        // case-insensitively, so a second Apply with the same contract does not add them again.
        if (!string.IsNullOrWhiteSpace(plan.FilmicSelectedHookStrategy))
        {
            AddUnique(plan.WhyThisSuggestion, "Filmic execution contract: " + plan.FilmicSelectedHookStrategy + ".");
        }

        if (!string.IsNullOrWhiteSpace(plan.FilmicRevealPolicySummary))
        {
            AddUnique(plan.WhyThisSuggestion, "Reveal governance: " + plan.FilmicRevealPolicySummary);
        }

        if (!string.IsNullOrWhiteSpace(plan.FilmicFocusGuidanceSummary))
        {
            AddUnique(plan.WhyThisSuggestion, "Focus guidance: " + plan.FilmicFocusGuidanceSummary);
        }
    }

    /// <summary>
    /// Fills three anchor slots from the first, second and last nodes, each choosing its region by
    /// its own priority of region kinds. With one node, all three slots read that node; with two
    /// nodes, the second and last slots read the same node. A slot whose node has no target map
    /// keeps its previous plan values.
    /// </summary>
    private static void ApplyAnchors(HookPlan plan, IReadOnlyList<VisualStoryNode> nodes)
    {
        if (nodes == null || nodes.Count == 0)
            return;

        var first = PickAnchor(nodes.ElementAtOrDefault(0), FilmicTargetRegionKind.PrimarySubjectRegion, FilmicTargetRegionKind.DoorwayThresholdRegion, FilmicTargetRegionKind.RevealRegion, FilmicTargetRegionKind.ThreatRegion, FilmicTargetRegionKind.ContrastHotspotRegion);
        if (first != null)
        {
            plan.MotionAnchorX = first.CenterX;
            plan.MotionAnchorY = first.CenterY;
            plan.MotionAnchorRadius = ClampRadius(first);
        }

        // ElementAtOrDefault(1) is null only when there is a single node, and then LastOrDefault
        // returns that same node.
        var second = PickAnchor(nodes.ElementAtOrDefault(1) ?? nodes.LastOrDefault(), FilmicTargetRegionKind.RevealRegion, FilmicTargetRegionKind.ThreatRegion, FilmicTargetRegionKind.PrimarySubjectRegion, FilmicTargetRegionKind.DoorwayThresholdRegion, FilmicTargetRegionKind.ContrastHotspotRegion);
        if (second != null)
        {
            plan.Reveal12AnchorX = second.CenterX;
            plan.Reveal12AnchorY = second.CenterY;
            plan.Reveal12Radius = ClampRadius(second);
        }

        var third = PickAnchor(nodes.LastOrDefault(), FilmicTargetRegionKind.PayoffRegion, FilmicTargetRegionKind.RevealRegion, FilmicTargetRegionKind.ThreatRegion, FilmicTargetRegionKind.PrimarySubjectRegion, FilmicTargetRegionKind.ContrastHotspotRegion);
        if (third != null)
        {
            plan.Reveal23AnchorX = third.CenterX;
            plan.Reveal23AnchorY = third.CenterY;
            plan.Reveal23Radius = ClampRadius(third);
            plan.AccentAnchorX = third.CenterX;
            plan.AccentAnchorY = third.CenterY;
            // The accent reuses the payoff anchor at 0.9 of its clamped radius, so its radius lies
            // between 0.108 and 0.288.
            plan.AccentRadius = ClampRadius(third) * 0.9;
        }
    }

    private static void ApplyIntensityCorridors(HookPlan plan, FilmicDecisionContract contract)
    {
        // With no decisions, the intensities, reveal curve and softness are all left as they were.
        if (contract.NodeDecisions.Count == 0)
            return;

        var first = contract.NodeDecisions.First();
        // With more than one decision the index is always 1, so the reveal corridor reads the
        // second decision. With a single decision, first, second and third are the same entry.
        var second = contract.NodeDecisions.Count > 1 ? contract.NodeDecisions[Math.Min(1, contract.NodeDecisions.Count - 1)] : first;
        var third = contract.NodeDecisions.Last();

        // Each intensity is only raised, never lowered. Tease adds 0.08 to the first floor (0.30
        // gives 0.38). Reveal blends the second floor and ceiling 45/55 (0.40 and 0.80 give 0.62).
        // Payoff takes the last ceiling. Each result is clamped to 0..1.
        plan.TeaseIntensity = Math.Max(plan.TeaseIntensity, Clamp01(first.IntensityFloor + 0.08));
        plan.RevealIntensity = Math.Max(plan.RevealIntensity, Clamp01(second.IntensityFloor * 0.45 + second.IntensityCeiling * 0.55));
        plan.PayoffIntensity = Math.Max(plan.PayoffIntensity, Clamp01(third.IntensityCeiling));

        // This relies on FilmicLateRevealZoneCount having been set in Apply before this method is
        // called.
        if (plan.FilmicLateRevealZoneCount > 0)
        {
            plan.RevealCurve = "MonotonicLateReveal";
            plan.TransitionSoftness = Math.Max(plan.TransitionSoftness, 0.62);
        }
    }

    /// <summary>
    /// Each condition appends a fixed sentence through AddUnique, so repeated runs or overlapping
    /// conditions add each sentence only once. The zone counts come from Apply, and nodes is
    /// non-null here because Apply replaces a null list with an empty array.
    /// </summary>
    private static void ApplyNarrativeGuardrails(HookPlan plan, FilmicDecisionContract contract, IReadOnlyList<VisualStoryNode> nodes)
    {
        if (plan.FilmicProtectedZoneCount > 0 || plan.FilmicLateRevealZoneCount > 0)
        {
            AddUnique(plan.ForbiddenInterpretations, "Do not fully expose payoff-owned zones before the late handoff.");
            AddUnique(plan.ForbiddenInterpretations, "Avoid generic full-frame spoilers when protected late-reveal zones exist.");
        }

        if (contract.SequenceRelations.Any(x => x.RelationType == VisualSequenceRelationKind.PayoffIgnition))
        {
            AddUnique(plan.ForbiddenInterpretations, "Do not dilute the final handoff with extra pre-payoff turbulence.");
        }

        if (contract.SequenceRelations.Any(x => x.RelationType == VisualSequenceRelationKind.Contradiction))
        {
            AddUnique(plan.ForbiddenInterpretations, "Do not smooth away contradiction pressure into bland atmosphere.");
        }

        if (nodes.Any(x => x.RevealGovernance?.DefaultVisibilityLevel == RevealVisibilityLevel.HintOnly))
        {
            AddUnique(plan.ForbiddenInterpretations, "Do not convert hint-only opening nodes into early confirmations.");
        }

        if (nodes.Any(x => x.VisualTargets?.ReflectionRegion != null))
        {
            AddUnique(plan.ForbiddenInterpretations, "Do not let reflection behavior become the only primary read too early.");
        }

        if (nodes.Any(x => x.VisualTargets?.DoorwayThresholdRegion != null))
        {
            AddUnique(plan.ForbiddenInterpretations, "Do not leak threshold answers before the viewer feels the pull.");
        }
    }

    /// <summary>
    /// Appends tagged fragments such as "FilmicHook=..." to the plan's existing summaries through
    /// MergeSummary. Blank filmic summaries are skipped, so an existing summary is never cleared.
    /// </summary>
    private static void ApplySummaries(HookPlan plan, FilmicDecisionContract contract)
    {
        if (!string.IsNullOrWhiteSpace(plan.FilmicSelectedHookStrategy))
        {
            plan.ActionContractSummary = MergeSummary(plan.ActionContractSummary, "FilmicHook=" + plan.FilmicSelectedHookStrategy);
        }

        if (!string.IsNullOrWhiteSpace(plan.FilmicFocusGuidanceSummary))
        {
            plan.TargetWishSummary = MergeSummary(plan.TargetWishSummary, "Focus=" + plan.FilmicFocusGuidanceSummary);
        }

        if (!string.IsNullOrWhiteSpace(plan.FilmicRevealPolicySummary))
        {
            plan.RiskSummary = MergeSummary(plan.RiskSummary, "RevealGov=" + plan.FilmicRevealPolicySummary);
        }

        if (!string.IsNullOrWhiteSpace(plan.FilmicRelationSummary))
        {
            plan.AlternativeSummary = MergeSummary(plan.AlternativeSummary, "Relations=" + plan.FilmicRelationSummary);
        }

        if (!string.IsNullOrWhiteSpace(plan.FilmicRevealOwnershipSummary))
        {
            plan.PlacementSummary = MergeSummary(plan.PlacementSummary, "RevealOwnership=" + plan.FilmicRevealOwnershipSummary);
        }

        // When there are no protected zones, the second argument is the current value, so the bias
        // stays as it is; otherwise it is lifted to at least 0.28. A null ProtectedZones counts as
        // no protected zones, as in Apply.
        plan.TargetPresenceBias = Math.Max(plan.TargetPresenceBias, (contract.ProtectedZones?.Count ?? 0) > 0 ? 0.28 : plan.TargetPresenceBias);
    }

    /// <summary>
    /// Tries the preferred kinds in order and, within a kind, takes the highest-confidence region.
    /// If none of those kinds exists, it falls back to the highest-confidence region of any kind.
    /// It returns null only for a null node, a missing target map or an empty region list. Ties
    /// keep list order because OrderByDescending is stable.
    /// </summary>
    private static NormalizedRegion? PickAnchor(VisualStoryNode? node, params FilmicTargetRegionKind[] preferred)
    {
        if (node?.VisualTargets == null)
            return null;

        foreach (var kind in preferred)
        {
            var region = node.VisualTargets.GetByKind(kind).OrderByDescending(x => x.Confidence).FirstOrDefault();
            if (region != null)
                return region;
        }

        return node.VisualTargets.Regions.OrderByDescending(x => x.Confidence).FirstOrDefault();
    }

    /// <summary>
    /// Collects up to four protected zone kinds, then up to four forbidden-early regions taken
    /// across all nodes in order (four in total, not four per node), each prefixed "LateLock:".
    /// Case-insensitive Distinct collapses zones of the same kind into one fragment.
    /// </summary>
    private static string BuildZoneSummary(FilmicDecisionContract contract, IReadOnlyList<VisualStoryNode> nodes)
    {
        var fragments = new List<string>();
        if (contract.ProtectedZones != null)
            foreach (var zone in contract.ProtectedZones.Take(4))
                fragments.Add(zone.Kind.ToString());
        foreach (var item in nodes.SelectMany(x => x.RevealGovernance?.ForbiddenEarlyRevealRegions ?? new List<NormalizedRegion>()).Take(4))
            fragments.Add("LateLock:" + item.Kind);

        return string.Join(" • ", fragments.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private static double ClampRadius(NormalizedRegion region)
    {
        // The radius is 70% of the larger side, clamped to 0.12..0.32. A 0.2 by 0.1 region gives
        // 0.14; a region 0.6 wide gives 0.42, which is cut to 0.32; a 0.1 square rises to 0.12.
        var radius = Math.Max(region.Width, region.Height) * 0.70;
        return Math.Max(0.12, Math.Min(0.32, radius));
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0.0, Math.Min(1.0, value));
    }

    private static string MergeSummary(string existing, string addition)
    {
        if (string.IsNullOrWhiteSpace(addition))
            return existing;
        if (string.IsNullOrWhiteSpace(existing))
            return addition;
        // This ordinal substring test stops repeated Apply calls from appending the same fragment
        // again. It also skips an addition that already appears inside a longer fragment. For
        // example, "A • FilmicHook=X" plus "FilmicHook=X" stays unchanged.
        if (existing.Contains(addition, StringComparison.Ordinal))
            return existing;
        return existing + " • " + addition;
    }

    private static void AddUnique(List<string> items, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        // The case-insensitive check makes "Focus" and "focus" the same entry. Blank values are
        // never added.
        if (!items.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)))
            items.Add(value);
    }
}
