/*
 * Builds a FilmicDecisionContract for an ordered list of visual story nodes and fills in each
 * node's archetype, scene role and reveal governance along the way. The steps are chained:
 * archetypes are classified per node, then roles are resolved over the whole list, then reveal
 * governance is planned per node, then sequence relations are analyzed. Only then is one decision
 * built per node from its role, archetype, governance and first outgoing relation. Per-node lists
 * are also concatenated into contract-level lists. The last step derives sequence-wide values,
 * namely the selected hook, the reveal policies and a weighted confidence score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic
{
    public sealed class FilmicDecisionEngineService
    {
        /// <summary>
        /// The five collaborators are created once per service instance, so every Build call on
        /// that instance reuses the same objects.
        /// </summary>
        private readonly SceneArchetypeClassifier _archetypes = new SceneArchetypeClassifier();
        private readonly SceneDramaticRoleResolver _roles = new SceneDramaticRoleResolver();
        private readonly VisualSequenceRelationAnalyzer _relations = new VisualSequenceRelationAnalyzer();
        private readonly RevealGovernancePlanner _revealGovernance = new RevealGovernancePlanner();
        private readonly FocusGuidancePlanner _focusGuidance = new FocusGuidancePlanner();

        /// <summary>
        /// Mutates the nodes it is given, overwriting Archetype, SceneRole (through the role
        /// resolver) and RevealGovernance, so callers see those values on their own node objects
        /// after the call.
        /// </summary>
        public FilmicDecisionContract Build(Guid storyId, IReadOnlyList<VisualStoryNode> nodes, HookNarrativeDescriptor narrative = null, HookTimingDescriptor timing = null)
        {
            // Null descriptors are replaced with fresh default instances, so the classifier, role
            // resolver and relation analyzer always receive non-null narrative and timing objects.
            narrative ??= new HookNarrativeDescriptor();
            timing ??= new HookTimingDescriptor();
            FilmicDecisionContract contract = new() { StoryId = storyId };

            // A null or empty node list returns a contract holding only the StoryId and this one
            // diagnostic. SelectedHookStrategy, RevealPolicies and Confidence are never assigned
            // on this path.
            if (nodes == null || nodes.Count == 0)
            {
                contract.Diagnostics.Add("Filmic decision skipped because no visual story nodes were available.");
                return contract;
            }

            // Every node gets its archetype before any role is resolved, so the role resolver sees
            // a fully classified list rather than a partly classified one.
            foreach (VisualStoryNode node in nodes)
            {
                node.Archetype = _archetypes.Classify(node, narrative);
            }

            // Roles are resolved over the whole list in one call, and the loops below read
            // node.SceneRole. Running this after the decision loop would leave decisions with
            // stale or default roles.
            _roles.ResolveInPlace(nodes, narrative, timing);

            foreach (VisualStoryNode node in nodes)
            {
                // Governance is planned per node with the total node count. Its
                // ProtectedVisualRegions become the decision's ProtectedZones, and
                // BuildDecisionDiagnostics reads its DefaultVisibilityLevel, so this loop must
                // finish before decisions are built.
                node.RevealGovernance = _revealGovernance.Plan(node, nodes.Count);
            }

            // Relations are analyzed only after archetype, role and governance are set on every
            // node. The same list is later reused for transitions, hook selection, reveal policies
            // and confidence.
            var relations = _relations.Analyze(nodes, narrative, timing);
            contract.SequenceRelations.AddRange(relations);

            for (int i = 0; i < nodes.Count; i++)
            {
                VisualStoryNode node = nodes[i];
                // Only the first relation whose FromNodeId matches this node is used. Any further
                // outgoing relations for the same node are ignored here, though they still count
                // in the contract-wide lists and averages. A node with no outgoing relation gets
                // null, which yields an empty transition list and no OutgoingRelation diagnostic.
                // The lookup is a linear scan of all relations for each node.
                VisualSequenceRelation relationOut = relations.FirstOrDefault(x => x.FromNodeId == node.NodeId);

                // Each helper works from the node alone, or from the node plus its chosen outgoing
                // relation. ProtectedZones is a new list built from the governance regions, so
                // later changes to that list do not alter the node's profile.
                FilmicNodeDecision decision = new()
                {
                    NodeId = node.NodeId,
                    SceneRole = node.SceneRole,
                    Archetype = node.Archetype,
                    HookStrategies = ResolveHookStrategies(node),
                    FocusGuidance = _focusGuidance.Plan(node),
                    MotionPolicies = ResolveMotionPolicies(node),
                    TransitionPolicies = ResolveTransitionPolicies(node, relationOut),
                    ProtectedZones = node.RevealGovernance.ProtectedVisualRegions.ToList(),
                    IntensityFloor = ResolveIntensityFloor(node),
                    IntensityCeiling = ResolveIntensityCeiling(node),
                    Diagnostics = BuildDecisionDiagnostics(node, relationOut),
                    AnimationReadinessHint = ResolveAnimationHint(node)
                };

                // The contract-level lists are plain concatenations in node order, with no
                // de-duplication. For example, two FalseCalm-role nodes each add the same
                // restraint motion policy, so it appears twice in contract.MotionPolicies.
                contract.NodeDecisions.Add(decision);
                contract.FocusGuidance.AddRange(decision.FocusGuidance);
                contract.MotionPolicies.AddRange(decision.MotionPolicies);
                contract.TransitionPolicies.AddRange(decision.TransitionPolicies);
                contract.AnimationReadinessHints.Add(decision.AnimationReadinessHint);
                contract.ProtectedZones.AddRange(decision.ProtectedZones);
            }

            // This runs after the loop because it reads contract.NodeDecisions, which is only
            // filled by that loop.
            contract.SelectedHookStrategy = ResolveSelectedHookStrategy(contract, nodes, relations);
            contract.RevealPolicies.AddRange(BuildRevealPolicies(nodes, relations));
            contract.Confidence = ResolveContractConfidence(nodes, relations);
            // The summary diagnostics are appended after any diagnostics added earlier, and they
            // report node and relation counts plus the chosen hook.
            contract.Diagnostics.Add($"Filmic nodes={nodes.Count}");
            contract.Diagnostics.Add("Filmic selected hook=" + contract.SelectedHookStrategy);
            contract.Diagnostics.Add($"Filmic relations={relations.Count}");
            return contract;
        }

        private static void ApplyFoundationalGovernance(VisualStoryNode node, int count)
        {
            var profile = node.RevealGovernance ?? new RevealGovernanceProfile();
            profile.DefaultVisibilityLevel = node.SceneRole.Kind switch
            {
                FilmicSceneRoleKind.FalseCalm => RevealVisibilityLevel.HintOnly,
                FilmicSceneRoleKind.EnvironmentalOmen => RevealVisibilityLevel.HintOnly,
                FilmicSceneRoleKind.HiddenThreatSetup => RevealVisibilityLevel.HintOnly,
                FilmicSceneRoleKind.SuspicionBuild => RevealVisibilityLevel.Localizable,
                FilmicSceneRoleKind.ThreatApproach => RevealVisibilityLevel.Localizable,
                FilmicSceneRoleKind.Escalation => RevealVisibilityLevel.Localizable,
                FilmicSceneRoleKind.PartialReveal => RevealVisibilityLevel.Confirmable,
                FilmicSceneRoleKind.Confirmation => RevealVisibilityLevel.Confirmable,
                FilmicSceneRoleKind.PayoffReveal => RevealVisibilityLevel.Unrestricted,
                FilmicSceneRoleKind.TruthLock => RevealVisibilityLevel.Unrestricted,
                FilmicSceneRoleKind.Aftershock => RevealVisibilityLevel.Confirmable,
                _ => RevealVisibilityLevel.Localizable
            };

            profile.AllowedHintDepth = node.SceneRole.Kind switch
            {
                FilmicSceneRoleKind.FalseCalm => 0.24,
                FilmicSceneRoleKind.EnvironmentalOmen => 0.28,
                FilmicSceneRoleKind.HiddenThreatSetup => 0.30,
                FilmicSceneRoleKind.SuspicionBuild => 0.36,
                FilmicSceneRoleKind.ThreatApproach => 0.46,
                FilmicSceneRoleKind.Escalation => 0.52,
                FilmicSceneRoleKind.PartialReveal => 0.64,
                FilmicSceneRoleKind.PayoffReveal => 0.92,
                FilmicSceneRoleKind.TruthLock => 1.0,
                _ => 0.40
            };

            profile.AllowedConfirmationDepth = node.SceneRole.Kind switch
            {
                FilmicSceneRoleKind.FalseCalm => 0.16,
                FilmicSceneRoleKind.EnvironmentalOmen => 0.22,
                FilmicSceneRoleKind.HiddenThreatSetup => 0.24,
                FilmicSceneRoleKind.SuspicionBuild => 0.32,
                FilmicSceneRoleKind.ThreatApproach => 0.42,
                FilmicSceneRoleKind.Escalation => 0.52,
                FilmicSceneRoleKind.PartialReveal => 0.70,
                FilmicSceneRoleKind.Confirmation => 0.82,
                FilmicSceneRoleKind.PayoffReveal => 1.0,
                FilmicSceneRoleKind.TruthLock => 1.0,
                FilmicSceneRoleKind.Aftershock => 0.92,
                _ => 0.36
            };

            profile.RevealOwnership = node.SceneRole.Kind is FilmicSceneRoleKind.PayoffReveal or FilmicSceneRoleKind.TruthLock ? "PayoffNode" : $"Node{Math.Max(1, node.SequenceIndex + 1)}";
            profile.RevealDirectionHints.Clear();
            profile.RevealEscalationRules.Clear();
            profile.RevealDirectionHints.Add(node.SceneRole.Kind switch
            {
                FilmicSceneRoleKind.FalseCalm => "Protect late reveal regions and let the promise breathe.",
                FilmicSceneRoleKind.EnvironmentalOmen => "Guide the eye into atmosphere before naming the threat.",
                FilmicSceneRoleKind.PartialReveal => "Localize the truth but do not surrender the full payoff yet.",
                FilmicSceneRoleKind.PayoffReveal => "The frame may now confirm previously protected information.",
                FilmicSceneRoleKind.TruthLock => "Hold focus long enough that the viewer cannot miss the payoff.",
                _ => "Carry forward only the readable promise."
            });
            profile.RevealEscalationRules.Add(node.SceneRole.Kind is FilmicSceneRoleKind.PayoffReveal or FilmicSceneRoleKind.TruthLock
                ? "Final node may confirm previously protected information."
                : "Do not fully expose payoff-owned zones yet.");

            profile.ProtectedVisualRegions = profile.ProtectedVisualRegions.Where(x => x != null).ToList();
            profile.ForbiddenEarlyRevealRegions = profile.ForbiddenEarlyRevealRegions.Where(x => x != null).ToList();

            if (node.VisualTargets.ProtectedLateRevealRegion != null && !ContainsRegion(profile.ForbiddenEarlyRevealRegions, node.VisualTargets.ProtectedLateRevealRegion))
                profile.ForbiddenEarlyRevealRegions.Add(node.VisualTargets.ProtectedLateRevealRegion);
            if (node.VisualTargets.PayoffRegion != null && node.SceneRole.Kind != FilmicSceneRoleKind.PayoffReveal && node.SceneRole.Kind != FilmicSceneRoleKind.TruthLock && !ContainsRegion(profile.ProtectedVisualRegions, node.VisualTargets.PayoffRegion))
                profile.ProtectedVisualRegions.Add(node.VisualTargets.PayoffRegion);
            if (node.VisualTargets.ThreatRegion != null && node.SceneRole.Kind is FilmicSceneRoleKind.FalseCalm or FilmicSceneRoleKind.EnvironmentalOmen && !ContainsRegion(profile.ProtectedVisualRegions, node.VisualTargets.ThreatRegion))
                profile.ProtectedVisualRegions.Add(node.VisualTargets.ThreatRegion);

            profile.Summary = $"{node.SceneRole.Kind} • {profile.DefaultVisibilityLevel} • Hint {profile.AllowedHintDepth:0.00} • Confirm {profile.AllowedConfirmationDepth:0.00}";
            node.RevealGovernance = profile;
        }

        private static bool ContainsRegion(List<NormalizedRegion> regions, NormalizedRegion candidate)
        {
            foreach (NormalizedRegion region in regions)
            {
                if (region.Kind == candidate.Kind && Math.Abs(region.X - candidate.X) < 0.0001 && Math.Abs(region.Y - candidate.Y) < 0.0001 && Math.Abs(region.Width - candidate.Width) < 0.0001 && Math.Abs(region.Height - candidate.Height) < 0.0001)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the archetype to exactly one primary hook label, then adjusts it by scene role. A
        /// FalseCalm role puts "False Calm" first: archetype CorridorPull with role FalseCalm gives
        /// ["False Calm", "Corridor Pull"]. A HiddenThreatSetup role appends "Delayed Presence":
        /// HiddenWatcher gives ["Hidden Watcher", "Delayed Presence"]. The result always has at
        /// least one entry.
        /// </summary>
        private static List<string> ResolveHookStrategies(VisualStoryNode node)
        {
            List<string> output = [];
            switch (node.Archetype.Kind)
            {
                case SceneArchetypeKind.ReflectionAnomaly:
                    output.Add("Reflection Mismatch");
                    break;
                case SceneArchetypeKind.HauntedHallway:
                case SceneArchetypeKind.DoorThresholdSuspense:
                    output.Add("Threshold Tension");
                    break;
                case SceneArchetypeKind.CorridorPull:
                    output.Add("Corridor Pull");
                    break;
                case SceneArchetypeKind.DarkWaterThreat:
                case SceneArchetypeKind.SurfaceDisturbance:
                    output.Add("Surface Disturbance");
                    break;
                case SceneArchetypeKind.HiddenWatcher:
                    output.Add("Hidden Watcher");
                    break;
                case SceneArchetypeKind.FaceDreadCloseUp:
                case SceneArchetypeKind.OcularFixation:
                    output.Add("Ocular Fixation");
                    break;
                case SceneArchetypeKind.DistantFigureScaleThreat:
                    output.Add("Scale Dread");
                    break;
                case SceneArchetypeKind.FalseCalmVoid:
                    output.Add("False Calm");
                    break;
                default:
                    output.Add("Environmental Omen");
                    break;
            }

            // Inserting at index 0 matters because ResolveSelectedHookStrategy takes the first
            // entry of the first node's list as the contract's selected hook.
            if (node.SceneRole.Kind == FilmicSceneRoleKind.FalseCalm && !output.Contains("False Calm")) output.Insert(0, "False Calm");
            if (node.SceneRole.Kind == FilmicSceneRoleKind.HiddenThreatSetup && !output.Contains("Delayed Presence")) output.Add("Delayed Presence");
            // Distinct keeps the first occurrence of each label in its original order, comparing
            // case-insensitively, so the label placed at index 0 stays there.
            return output.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<string> ResolveFocusGuidance(VisualStoryNode node)
        {
            List<string> output = [];
            VisualTargetMap targets = node.VisualTargets;

            if (targets.PrimarySubjectRegion != null) output.Add("Land first on the primary subject region.");
            if (targets.DoorwayThresholdRegion != null) output.Add("Then test the threshold / doorway region for tension.");
            if (targets.ReflectionRegion != null) output.Add("Cross-check the reflection region after the subject read.");
            if (targets.RevealRegion != null) output.Add("Only then let attention drift toward the reveal hotspot.");
            if (targets.SafeNegativeSpace != null) output.Add("Leave controlled uncertainty alive inside the negative space.");

            if (output.Count == 0) output.Add("Keep focus centered and conservative.");
            return output;
        }

        /// <summary>
        /// Always emits one base policy chosen by archetype group, then up to two additions, so the
        /// list holds one to three entries.
        /// </summary>
        private static List<string> ResolveMotionPolicies(VisualStoryNode node)
        {
            // A node without VisualAnalysis is read through a default instance, so
            // CorridorLikelihood takes that type's default value instead of throwing.
            VisualAnalysisResult analysis = node.VisualAnalysis ?? new VisualAnalysisResult();
            List<string> output = [];

            if (node.Archetype.Kind is SceneArchetypeKind.FaceDreadCloseUp or SceneArchetypeKind.OcularFixation)
                output.Add("Prefer local face-adjacent motion over global drift.");
            else if (node.Archetype.Kind is SceneArchetypeKind.DarkWaterThreat or SceneArchetypeKind.ReflectionAnomaly or SceneArchetypeKind.SurfaceDisturbance)
                output.Add("Prefer surface-bound anomalies instead of scene-wide turbulence.");
            else
                output.Add("Prefer local guided motion over full-frame motion.");

            // The comparison is strict. A HauntedHallway node with CorridorLikelihood 0.50 gets no
            // pull policy, while 0.51 does. DoorThresholdSuspense and CorridorPull archetypes get
            // it at any likelihood.
            if (analysis.CorridorLikelihood > 0.50 || node.Archetype.Kind is SceneArchetypeKind.DoorThresholdSuspense or SceneArchetypeKind.CorridorPull)
                output.Add("Allow restrained inward pull along the threshold axis.");

            if (node.SceneRole.Kind is FilmicSceneRoleKind.FalseCalm or FilmicSceneRoleKind.EnvironmentalOmen)
                output.Add("Restraint matters more than spectacle in the opening read.");

            return output;
        }

        /// <summary>
        /// Yields at most one policy. It is based only on the relation kind, so the node argument
        /// does not affect the result.
        /// </summary>
        private static List<string> ResolveTransitionPolicies(VisualStoryNode node, VisualSequenceRelation relationOut)
        {
            List<string> output = [];
            // With no outgoing relation the list is empty, and the node adds nothing to
            // contract.TransitionPolicies.
            if (relationOut == null) return output;

            switch (relationOut.RelationType)
            {
                case VisualSequenceRelationKind.PayoffIgnition:
                    output.Add("Transition should hand off cleanly into the payoff without leaking it early.");
                    break;
                case VisualSequenceRelationKind.RevealHandoff:
                    output.Add("Transition may localize the answer, but keep payoff-owned zones controlled.");
                    break;
                case VisualSequenceRelationKind.Contradiction:
                    output.Add("Transition should break viewer comfort fast, but remain readable.");
                    break;
                case VisualSequenceRelationKind.Approach:
                    output.Add("Transition should feel like a pull toward the threat, not a random cut.");
                    break;
                // Every relation kind not listed above falls back to this neutral policy.
                default:
                    output.Add("Transition should preserve the current promise before escalation.");
                    break;
            }

            return output;
        }

        /// <summary>
        /// Reads node.RevealGovernance directly, so it depends on governance having been planned
        /// for every node beforehand, as Build does.
        /// </summary>
        private static List<string> BuildDecisionDiagnostics(VisualStoryNode node, VisualSequenceRelation relationOut)
        {
            List<string> output =
            [
                $"Role={node.SceneRole.Kind}",
                $"Archetype={node.Archetype.Kind}",
                $"DefaultVisibility={node.RevealGovernance.DefaultVisibilityLevel}"
            ];
            // Strength is formatted to two decimals, for example 0.456 becomes "0.46".
            if (relationOut != null) output.Add($"OutgoingRelation={relationOut.RelationType} {relationOut.Strength:0.00}");
            return output;
        }

        /// <summary>
        /// Returns one fixed hint per archetype group. Any archetype not listed, including
        /// FalseCalmVoid and HiddenWatcher, gets the conservative default.
        /// </summary>
        private static string ResolveAnimationHint(VisualStoryNode node)
        {
            switch (node.Archetype.Kind)
            {
                case SceneArchetypeKind.FaceDreadCloseUp:
                case SceneArchetypeKind.OcularFixation:
                    return "High local micro-animation potential around face / eyes.";
                case SceneArchetypeKind.HauntedHallway:
                case SceneArchetypeKind.DoorThresholdSuspense:
                case SceneArchetypeKind.CorridorPull:
                    return "Good threshold pull / doorway tension potential.";
                case SceneArchetypeKind.DarkWaterThreat:
                case SceneArchetypeKind.ReflectionAnomaly:
                case SceneArchetypeKind.SurfaceDisturbance:
                    return "Good surface anomaly potential.";
                case SceneArchetypeKind.DistantFigureScaleThreat:
                    return "Good slow scale / silhouette confirmation potential.";
                default:
                    return "Use conservative, readable local motion first.";
            }
        }

        /// <summary>
        /// The floor rises steadily from FalseCalm at 0.16 to TruthLock at 0.70. Roles not listed,
        /// such as Confirmation and Aftershock, use 0.28.
        /// </summary>
        private static double ResolveIntensityFloor(VisualStoryNode node) => node.SceneRole.Kind switch
        {
            FilmicSceneRoleKind.FalseCalm => 0.16,
            FilmicSceneRoleKind.EnvironmentalOmen => 0.20,
            FilmicSceneRoleKind.HiddenThreatSetup => 0.24,
            FilmicSceneRoleKind.SuspicionBuild => 0.30,
            FilmicSceneRoleKind.ThreatApproach => 0.38,
            FilmicSceneRoleKind.Escalation => 0.42,
            FilmicSceneRoleKind.PartialReveal => 0.52,
            FilmicSceneRoleKind.PayoffReveal => 0.64,
            FilmicSceneRoleKind.TruthLock => 0.70,
            _ => 0.28
        };

        /// <summary>
        /// For every listed role the ceiling stays above the floor from ResolveIntensityFloor. For
        /// example, ThreatApproach spans 0.38 to 0.80, and unlisted roles span 0.28 to 0.78.
        /// PayoffReveal and TruthLock allow the full 1.00.
        /// </summary>
        private static double ResolveIntensityCeiling(VisualStoryNode node) => node.SceneRole.Kind switch
        {
            FilmicSceneRoleKind.FalseCalm => 0.52,
            FilmicSceneRoleKind.EnvironmentalOmen => 0.58,
            FilmicSceneRoleKind.HiddenThreatSetup => 0.62,
            FilmicSceneRoleKind.SuspicionBuild => 0.72,
            FilmicSceneRoleKind.ThreatApproach => 0.80,
            FilmicSceneRoleKind.Escalation => 0.86,
            FilmicSceneRoleKind.PartialReveal => 0.90,
            FilmicSceneRoleKind.PayoffReveal => 1.00,
            FilmicSceneRoleKind.TruthLock => 1.00,
            _ => 0.78
        };

        /// <summary>
        /// Returns the first hook label of the first node decision when it has one. Otherwise it
        /// checks for a Contradiction relation, then an Approach relation, and finally falls back
        /// to "Environmental Omen".
        /// </summary>
        private static string ResolveSelectedHookStrategy(FilmicDecisionContract contract, IReadOnlyList<VisualStoryNode> nodes, IReadOnlyList<VisualSequenceRelation> relations)
        {
            FilmicNodeDecision first = contract.NodeDecisions.FirstOrDefault();
            if (first != null && first.HookStrategies.Count > 0) return first.HookStrategies[0];
            if (relations.Any(x => x.RelationType == VisualSequenceRelationKind.Contradiction)) return "False Calm";
            if (relations.Any(x => x.RelationType == VisualSequenceRelationKind.Approach)) return "Threshold Tension";
            return "Environmental Omen";
        }

        /// <summary>
        /// Adds rules in a fixed order, with the local-beat rule always last. Three nodes with a
        /// RevealHandoff relation but no PayoffIgnition give three policies, while a single node
        /// with no relations gives only the final rule.
        /// </summary>
        private static IEnumerable<string> BuildRevealPolicies(IReadOnlyList<VisualStoryNode> nodes, IReadOnlyList<VisualSequenceRelation> relations)
        {
            List<string> output = [];
            // A single-node sequence has no early and late nodes, so this protection rule is left
            // out.
            if (nodes.Count > 1) output.Add("Early nodes may hint, but payoff-owned regions stay protected until the late sequence.");
            if (relations.Any(x => x.RelationType == VisualSequenceRelationKind.RevealHandoff)) output.Add("Reveal authority should hand off progressively, not jump to full confirmation.");
            if (relations.Any(x => x.RelationType == VisualSequenceRelationKind.PayoffIgnition)) output.Add("The final handoff must clarify the payoff instead of muddying it with extra motion.");
            output.Add("Local reveal beats should outrank full-frame spoilers.");
            return output;
        }

        /// <summary>
        /// Each node scores 0.45 × analysis confidence (0 when VisualAnalysis is null) + 0.30 ×
        /// archetype confidence + 0.25 × role confidence, clamped to 0..1. The node average and the
        /// relation strength average are then blended 72/28. For example, node inputs 0.8, 0.6 and
        /// 0.4 give 0.36 + 0.18 + 0.10 = 0.64. With a relation average of 0.5, the total is 0.64 ×
        /// 0.72 + 0.5 × 0.28 = 0.6008. With no relations, the result cannot exceed 0.72.
        /// </summary>
        private static double ResolveContractConfidence(IReadOnlyList<VisualStoryNode> nodes, IReadOnlyList<VisualSequenceRelation> relations)
        {
            double nodeAverage = nodes.Count == 0 ? 0 : nodes.Average(x => Clamp01(((x.VisualAnalysis?.Confidence ?? 0) * 0.45) + (x.Archetype.Confidence * 0.30) + (x.SceneRole.Confidence * 0.25)));
            double relationAverage = relations.Count == 0 ? 0 : relations.Average(x => x.Strength);
            return Clamp01((nodeAverage * 0.72) + (relationAverage * 0.28));
        }

        /// <summary>
        /// Pins scores into 0..1, so strength or confidence inputs outside that range cannot push
        /// the contract confidence out of bounds.
        /// </summary>
        private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
    }
}
