/*
 * Turns a scene understanding plan, hook scores, narrative and focus data, and an optional scene
 * pack into a phased arc plan over a sequence of story nodes. BuildSceneArcPlan first resolves the
 * nodes. From them and the inputs it derives an arc type, a payoff contract, target and family
 * rules, a retention risk profile and a progress guarantee. These global results feed two passes:
 * one delta for each adjacent node pair, and nine fixed phases whose node windows are fractions of
 * the last node index. Each phase derives its own rules from the globals through their Clone
 * methods. The finished plan then goes through the retention evaluator, and its summary is built
 * last.
 */
using System.IO;
using System.Text.Json;
using Serilog;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding;

public sealed partial class SceneUnderstandingController
{
    /// <summary>
    /// Rounding mode used by MapNode. Start rounds down, End rounds up, Middle rounds to nearest.
    /// </summary>
    private enum MidpointBias
    {
        /// <summary>
        /// Used for phase window starts. Floor keeps the start at or before the scaled position, so
        /// 1.84 gives node 1.
        /// </summary>
        Start = 0,
        /// <summary>
        /// Used for phase window ends. Ceiling keeps the end at or after the scaled position, so
        /// 1.84 gives node 2.
        /// </summary>
        End = 1,
        /// <summary>
        /// MapNode sends this case to Math.Round, so 1.84 gives 2 and 1.32 gives 1.
        /// </summary>
        Middle = 2
    }

    /// <summary>
    /// Builds the phased arc over the story nodes. The order matters: the node count drives the
    /// payoff contract, retention and progress rules, and all of those feed the phase plans. Repair
    /// runs once the whole plan exists.
    /// </summary>
    private static SceneArcPlan BuildSceneArcPlan(
        HookEngineContext context,
        SceneUnderstandingPlan plan,
        HookNarrativeDescriptor narrative,
        HookScoreSet scores,
        HookSceneFocusProfile focus,
        ScenePackUnderstanding? scenePack)
    {
        // Null inputs get empty defaults, so a partial caller still gets a complete plan.
        context ??= new HookEngineContext();
        plan ??= new SceneUnderstandingPlan();
        narrative ??= new HookNarrativeDescriptor();
        scores ??= new HookScoreSet();
        focus ??= new HookSceneFocusProfile();

        // Every later index (the payoff's earliest node, delta endpoints, phase windows, key
        // nodes) is a position in this list.
        List<VisualStoryNode> nodes = ResolveStoryNodes(context, scenePack);
        // The count is at least 1. ResolveStoryNodes always returns at least one node, so this is
        // a second guard for the index math below.
        int nodeCount = Math.Max(1, nodes.Count);
        // With a scene pack the arc comes from the pack's arc kind and the theme is ignored. The
        // arc type later picks payoff wording and decides whether RealityBreak is forbidden.
        SceneArcType arcType = ResolveArcType(plan.PrimaryTheme, scenePack, narrative, scores);
        // Must come before BuildImageDeltas and BuildPhasePlans, since both read its earliest node
        // index, promise and hidden element.
        PayoffContract payoffContract = BuildPayoffContract(plan, arcType, nodeCount, scenePack);
        // Theme and focus thresholds choose the targets. Each phase later takes a clone of this
        // list and boosts it.
        TargetPriorityList globalTargets = BuildGlobalTargetPriorities(plan, focus, scenePack);
        // Starts from the plan's preferred strategy family. The phase builders clone it and re-add
        // their own support families.
        AllowedFamilyMatrix globalAllowed = BuildGlobalAllowedFamilies(plan, scenePack);
        // Takes the arc type, so it has to run after ResolveArcType.
        ForbiddenFamilyMatrix globalForbidden = BuildGlobalForbiddenFamilies(plan, scenePack, arcType);
        RetentionRiskProfile retention = BuildRetentionRiskProfile(scores, narrative, scenePack, nodeCount);
        // Progress rules depend on retention risk: stagnation risk of 0.6 or more raises the
        // minimum progress score.
        ProgressGuarantee globalProgress = BuildGlobalProgressGuarantee(nodeCount, retention);
        // Deltas are built from adjacent node pairs only. They do not depend on the phase windows.
        List<ImageDeltaMap> deltas = BuildImageDeltas(nodes, plan, payoffContract, scenePack);
        // Every phase gets its node window, its pressure and its clones of the global rules from
        // these arguments, in the fixed order PreHook to LockResolve.
        List<ScenePhasePlan> phaseRoles = BuildPhasePlans(
            plan,
            nodeCount,
            globalAllowed,
            globalForbidden,
            globalTargets,
            payoffContract,
            retention,
            globalProgress,
            scenePack);

        // ArcConfidence takes the higher of plan and pack confidence, clamped to [0, 1]. For
        // example, plan 0.40 with pack 0.70 gives 0.70, and no pack gives the plan's value.
        // KeyNodeIndices collects every phase's start, primary and end node, without duplicates
        // and in ascending order. With five nodes that is 0, 1, 2, 3, 4; with one node it is just
        // 0. SecondaryTheme holds the preferred strategy family's name, not a second theme.
        SceneArcPlan result = new()
        {
            Version = "SceneArcPlan.v1",
            IsAvailable = plan.IsAvailable,
            SequenceScaleReady = true,
            ArcType = arcType,
            ArcConfidence = Math.Clamp(Math.Max(plan.Confidence, scenePack?.Confidence ?? 0d), 0d, 1d),
            PrimaryTheme = plan.PrimaryTheme.ToString(),
            SecondaryTheme = plan.PreferredStrategyFamily.ToString(),
            NodeCount = nodeCount,
            GlobalTargetPriorities = globalTargets,
            GlobalAllowedFamilies = globalAllowed,
            GlobalForbiddenFamilies = globalForbidden,
            GlobalRetentionRisk = retention,
            PayoffContract = payoffContract,
            GlobalProgressGuarantee = globalProgress,
            ImageDeltas = deltas,
            Phases = phaseRoles,
            KeyNodeIndices = phaseRoles.SelectMany(x => (IEnumerable<int>)new[] { x.StartNodeIndex, x.PrimaryNodeIndex, x.EndNodeIndex }).Distinct().OrderBy(x => x).ToList()
        };
        // Repair runs on the finished plan. The summary is built after it so that it reflects any
        // repairs.
        result.RetentionEvaluation = RetentionPhaseEvaluator.EvaluateAndRepair(result, scores, narrative, null);
        result.Summary = result.BuildCompactSummary();
        return result;
    }

    /// <summary>
    /// Resolves story nodes in three tiers: ordered context nodes, then legacy image paths that
    /// exist on disk, then scene pack frames. A placeholder is used when all three are empty. The
    /// result is never empty.
    /// </summary>
    private static List<VisualStoryNode> ResolveStoryNodes(HookEngineContext context, ScenePackUnderstanding? scenePack)
    {
        List<VisualStoryNode> nodes = new();
        // Nodes without a source path and without a media reference are dropped before sorting.
        List<VisualStoryNode> orderedStoryNodes = context.GetOrderedStoryNodes()
            .Where(x => x is not null && (!string.IsNullOrWhiteSpace(x.SourcePath) || !string.IsNullOrWhiteSpace(x.MediaRef)))
            .OrderBy(x => x.SequenceIndex)
            .ToList();
        // If even one context node survives the filter, the legacy image paths and the pack frames
        // are never consulted.
        if (orderedStoryNodes.Count > 0)
        {
            nodes.AddRange(orderedStoryNodes);
            // This returns before the renumbering loop at the end. Context nodes therefore keep
            // their own SequenceIndex and NodeId values, and the loop runs only for legacy, pack
            // or placeholder nodes.
            return nodes;
        }

        // This second tier is reached only when the context yields no usable story node.
        IReadOnlyList<string> orderedPaths = context.GetOrderedStoryImagePaths();
        for (int i = 0; i < orderedPaths.Count; i++)
        {
            // Paths that are missing or unreadable are skipped, but the label keeps the original
            // position. A skipped second path leaves labels "Node 1" and "Node 3".
            AddLegacyNode(nodes, orderedPaths[i], i, $"Node {i + 1}");
        }

        // Pack frames are used only when the legacy paths produced nothing. They are ordered by
        // their own Index, which may have gaps.
        if (nodes.Count == 0 && scenePack?.Frames is { Count: > 0 })
        {
            // Unlike context nodes, a pack frame is kept even when its chosen source path is
            // empty.
            foreach (SceneFrameUnderstanding frame in scenePack.Frames.OrderBy(x => x.Index))
            {
                // The visual anchor wins over the frame source path. The media reference falls
                // back to that chosen path.
                string sourcePath = string.IsNullOrWhiteSpace(frame.VisualAnchorPath) ? frame.SourcePath ?? string.Empty : frame.VisualAnchorPath;
                // For example, a frame with no media source path and anchor "b.png" gets media
                // reference "b.png".
                string mediaRef = !string.IsNullOrWhiteSpace(frame.MediaSourcePath) ? frame.MediaSourcePath : sourcePath;
                // Video clip frames become VideoFrameSearch nodes and every other media type
                // becomes LegacyHookImage. Role, archetype and analysis confidence all take the
                // pack's overall confidence. Missing grounding values read as 0, and a missing
                // target map becomes an empty one.
                nodes.Add(new VisualStoryNode
                {
                    SequenceIndex = frame.Index,
                    SourceKind = frame.MediaSourceType == StoryMediaSourceType.VideoClip
                        ? VisualStorySourceKind.VideoFrameSearch
                        : VisualStorySourceKind.LegacyHookImage,
                    SourcePath = sourcePath,
                    MediaRef = mediaRef,
                    LegacySlotLabel = $"Node {frame.Index + 1}",
                    SceneRole = new SceneDramaticRoleDescriptor
                    {
                        Kind = frame.SceneRoleKind,
                        Confidence = scenePack.Confidence,
                        Summary = frame.SceneRoleKind.ToString(),
                        Reason = "Scene pack frame fallback."
                    },
                    Archetype = new SceneArchetypeDescriptor
                    {
                        Kind = frame.SceneArchetypeKind,
                        Confidence = scenePack.Confidence,
                        Summary = frame.SceneArchetypeKind.ToString()
                    },
                    VisualTargets = frame.Grounding?.TargetMap ?? new VisualTargetMap(),
                    VisualAnalysis = new VisualAnalysisResult
                    {
                        Confidence = scenePack.Confidence,
                        Summary = frame.Caption?.Caption ?? string.Empty,
                        FaceLikelihood = frame.Grounding?.FaceConfidence ?? 0,
                        ReflectionLikelihood = frame.Grounding?.ReflectionConfidence ?? 0,
                        WaterSurfaceLikelihood = frame.Grounding?.WaterSurfaceConfidence ?? 0,
                        CorridorLikelihood = frame.Grounding?.CorridorConfidence ?? 0
                    },
                    Notes = new List<string>
                    {
                        $"ScenePackMediaType={frame.MediaSourceType}",
                        $"ScenePackMediaRef={mediaRef}",
                        $"ScenePackRepresentativeFrame={frame.UsedRepresentativeFrame}"
                    }
                });
            }
        }

        // The placeholder has no source path or media reference, so downstream estimates read 0
        // for all its missing data.
        if (nodes.Count == 0)
        {
            nodes.Add(new VisualStoryNode
            {
                SequenceIndex = 0,
                LegacySlotLabel = "Node 1"
            });
        }

        // Renumbers nodes 0..n-1 in list order. Delta and phase indices assume this contiguous
        // numbering, whatever the source indices were.
        for (int i = 0; i < nodes.Count; i++)
        {
            nodes[i].SequenceIndex = i;
            // Only empty ids are filled, so ids that are already set stay stable.
            if (nodes[i].NodeId == Guid.Empty)
            {
                nodes[i].NodeId = Guid.NewGuid();
            }
        }

        return nodes;
    }

    /// <summary>
    /// Appends one LegacyHookImage node for a single ordered image path. The caller passes the
    /// path's position as index and as the 1-based label. A rejected path adds nothing, so later
    /// nodes do not shift into its index before renumbering.
    /// </summary>
    private static void AddLegacyNode(List<VisualStoryNode> nodes, string path, int index, string label)
    {
        // A path must exist on disk. The stored path and media reference are always full paths.
        if (nodes is null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        nodes.Add(new VisualStoryNode
        {
            SequenceIndex = index,
            SourceKind = VisualStorySourceKind.LegacyHookImage,
            SourcePath = Path.GetFullPath(path),
            MediaRef = Path.GetFullPath(path),
            LegacySlotLabel = label
        });
    }

    /// <summary>
    /// A pack's arc kind takes precedence over the theme whenever a pack is present, even if its
    /// arc kind maps to Unknown.
    /// </summary>
    private static SceneArcType ResolveArcType(
        SceneUnderstandingTheme theme,
        ScenePackUnderstanding? scenePack,
        HookNarrativeDescriptor narrative,
        HookScoreSet scores)
    {
        // Any non-null pack decides the arc here. Its mapping never produces Ascension or
        // Convergence, so those arcs come only from the theme branch below.
        if (scenePack is not null)
        {
            return scenePack.ArcKind switch
            {
                SceneArcKind.InfernalTransformation => SceneArcType.Transformation,
                SceneArcKind.MonsterReveal => SceneArcType.PredatorReveal,
                SceneArcKind.ReflectionBreach => SceneArcType.Revelation,
                SceneArcKind.CorridorWatcher => SceneArcType.ThresholdCrossing,
                SceneArcKind.SacredAwakening => SceneArcType.Awakening,
                SceneArcKind.OceanThreatRise => SceneArcType.Approach,
                SceneArcKind.SystemWake => SceneArcType.Awakening,
                _ => SceneArcType.Unknown
            };
        }

        // DustWasteland is the only theme that reads the scores. For example, shock 0.50 against
        // discovery 0.50 gives WitnessEscalation, because ties favour shock.
        return theme switch
        {
            SceneUnderstandingTheme.InfernalFire => SceneArcType.Transformation,
            SceneUnderstandingTheme.CreatureDominance => SceneArcType.PredatorReveal,
            SceneUnderstandingTheme.ReflectionBreach => SceneArcType.Revelation,
            SceneUnderstandingTheme.CorridorWatcher => SceneArcType.ThresholdCrossing,
            SceneUnderstandingTheme.ArcaneRitual => SceneArcType.Convergence,
            SceneUnderstandingTheme.SacredCosmic => SceneArcType.Ascension,
            SceneUnderstandingTheme.TechWake => SceneArcType.Awakening,
            SceneUnderstandingTheme.OceanThreat => SceneArcType.Approach,
            SceneUnderstandingTheme.DustWasteland => scores.ShockScore >= narrative.DiscoveryScore ? SceneArcType.WitnessEscalation : SceneArcType.Mystery,
            _ => SceneArcType.Unknown
        };
    }

    /// <summary>
    /// Builds one delta for each adjacent pair of nodes, so n nodes give n-1 deltas. A single node
    /// gets one StaticHold delta instead. Shift values are target minus source, clamped to [-1, 1].
    /// </summary>
    private static List<ImageDeltaMap> BuildImageDeltas(
        IReadOnlyList<VisualStoryNode> nodes,
        SceneUnderstandingPlan plan,
        PayoffContract payoffContract,
        ScenePackUnderstanding? scenePack)
    {
        List<ImageDeltaMap> deltas = new();
        // Unreachable from BuildSceneArcPlan, which always passes at least one node. Called
        // elsewhere with no nodes, it returns an empty list rather than the StaticHold delta.
        if (nodes is null || nodes.Count == 0)
        {
            return deltas;
        }

        // Delta i goes from node i to node i+1. Pack-based estimates use those same positions to
        // read scenePack.Frames. For example, if a node's primary region confidence goes from 0.30
        // to 0.80, SubjectScaleShift is 0.50.
        for (int i = 0; i < nodes.Count - 1; i++)
        {
            VisualStoryNode fromNode = nodes[i];
            VisualStoryNode toNode = nodes[i + 1];
            // Labels fall back to 1-based names, so the delta from position 0 reads "Node 1" to
            // "Node 2". With five nodes the earliest payoff index is 4: deltas into nodes 1 to 3
            // are HiddenUntilPayoff, and the one into node 4 is not.
            ImageDeltaMap delta = new()
            {
                FromNodeIndex = i,
                ToNodeIndex = i + 1,
                FromLabel = string.IsNullOrWhiteSpace(fromNode.DisplayLabel) ? $"Node {i + 1}" : fromNode.DisplayLabel,
                ToLabel = string.IsNullOrWhiteSpace(toNode.DisplayLabel) ? $"Node {i + 2}" : toNode.DisplayLabel,
                RelationTag = ResolveDeltaRelationTag(fromNode, toNode),
                SubjectScaleShift = ClampSigned(EstimatePrimaryRegionConfidence(toNode) - EstimatePrimaryRegionConfidence(fromNode)),
                ThreatExplicitnessShift = ClampSigned(EstimateThreatConfidence(toNode, scenePack, i + 1) - EstimateThreatConfidence(fromNode, scenePack, i)),
                EnergyConcentrationShift = ClampSigned(EstimateEnergyFocus(toNode, scenePack, i + 1) - EstimateEnergyFocus(fromNode, scenePack, i)),
                ViewerCertaintyShift = ClampSigned(EstimateViewerCertainty(toNode) - EstimateViewerCertainty(fromNode)),
                FaceDominanceShift = ClampSigned((toNode.VisualAnalysis?.FaceLikelihood ?? 0d) - (fromNode.VisualAnalysis?.FaceLikelihood ?? 0d)),
                EnvironmentState = ResolveEnvironmentState(plan.PrimaryTheme, toNode, scenePack, i + 1),
                HiddenUntilPayoff = i + 1 < payoffContract.EarliestNodeIndex,
                MustRemainHidden = payoffContract.MustRemainHidden,
                PromiseToKeep = payoffContract.VisualPromise
            };
            deltas.Add(delta);
        }

        // Reached only with one node. A lone node has no transition, so it holds still and stays
        // hidden.
        if (deltas.Count == 0)
        {
            // Shift values keep their defaults here, and the delta points from node 0 to itself.
            deltas.Add(new ImageDeltaMap
            {
                FromNodeIndex = 0,
                ToNodeIndex = 0,
                FromLabel = "Node 1",
                ToLabel = "Node 1",
                RelationTag = "StaticHold",
                PromiseToKeep = payoffContract.VisualPromise,
                MustRemainHidden = payoffContract.MustRemainHidden,
                HiddenUntilPayoff = true
            });
        }

        return deltas;
    }

    /// <summary>
    /// Checks run in priority order: payoff roles first, then escalation, then reveal, then an
    /// archetype change. A null archetype going to a known one counts as a shift.
    /// </summary>
    private static string ResolveDeltaRelationTag(VisualStoryNode from, VisualStoryNode to)
    {
        // A node without a scene role counts as Unknown. Only the target node's role is checked in
        // the first three tests, so the source role never changes the tag.
        FilmicSceneRoleKind toRole = to.SceneRole?.Kind ?? FilmicSceneRoleKind.Unknown;
        if (toRole == FilmicSceneRoleKind.PayoffReveal || toRole == FilmicSceneRoleKind.TruthLock)
        {
            return "PayoffIgnition";
        }

        if (toRole == FilmicSceneRoleKind.Escalation || toRole == FilmicSceneRoleKind.ThreatApproach)
        {
            return "Escalation";
        }

        if (toRole == FilmicSceneRoleKind.PartialReveal || toRole == FilmicSceneRoleKind.Confirmation)
        {
            return "RevealHandoff";
        }

        // Both directions count: a known archetype followed by a missing one also gives
        // ArchetypeShift, because the lifted null kind is not equal to Unknown. Two missing
        // archetypes compare equal and fall through.
        if (to.Archetype?.Kind != from.Archetype?.Kind && to.Archetype?.Kind != SceneArchetypeKind.Unknown)
        {
            return "ArchetypeShift";
        }

        // Reached when the target role matches none of the listed kinds and the archetype kind is
        // unchanged or the target's is Unknown.
        return "AtmosphereCarry";
    }

    /// <summary>
    /// Pack grounding takes priority over the theme. Water is checked before reflection, and
    /// reflection before corridor or threshold; each needs a score of 0.55 or more.
    /// </summary>
    private static string ResolveEnvironmentState(
        SceneUnderstandingTheme theme,
        VisualStoryNode node,
        ScenePackUnderstanding? scenePack,
        int index)
    {
        // index is a position in scenePack.Frames as stored, the same position used for the node
        // in BuildImageDeltas. It is not the frame's own Index value.
        if (scenePack is not null && scenePack.Frames.Count > index)
        {
            SceneFrameUnderstanding frame = scenePack.Frames[index];
            if (frame.Grounding is not null)
            {
                // For example, water 0.60 with reflection 0.90 still gives SurfaceDestabilized,
                // because water is tested first. A score of exactly 0.55 qualifies.
                if (frame.Grounding.WaterSurfaceConfidence >= 0.55d)
                {
                    return "SurfaceDestabilized";
                }

                if (frame.Grounding.ReflectionConfidence >= 0.55d)
                {
                    return "ReflectiveInstability";
                }

                if (frame.Grounding.CorridorConfidence >= 0.55d || frame.Grounding.ThresholdZoneConfidence >= 0.55d)
                {
                    return "ThresholdCompression";
                }
            }
        }

        // Reached when there is no pack, no frame at this position, no grounding, or every
        // grounding score is below 0.55. The ReflectionBreach and CorridorWatcher themes give the
        // same strings as their matching grounding tests.
        return theme switch
        {
            SceneUnderstandingTheme.InfernalFire => "BurningEscalation",
            SceneUnderstandingTheme.OceanThreat => "SubmergedPressure",
            SceneUnderstandingTheme.ReflectionBreach => "ReflectiveInstability",
            SceneUnderstandingTheme.CorridorWatcher => "ThresholdCompression",
            SceneUnderstandingTheme.TechWake => "SystemActivation",
            SceneUnderstandingTheme.SacredCosmic => "CosmicBloom",
            _ => "AmbientCarry"
        };
    }

    /// <summary>
    /// Execution rules per phase. In every role the pressure, gate and commit shares add up to 1.00
    /// (PreHook is 0.12 + 0.70 + 0.18); keep that when tuning. Roles without a case get default
    /// settings.
    /// </summary>
    private static PhaseExecutionGovernance BuildExecutionGovernanceForRole(ScenePhaseRole role)
    {
        // Across the ordered roles the gate share falls steadily from 0.70 to 0.38 and the commit
        // share rises from 0.18 to 0.46. The dominance clamp rises from 0.66 to 1.00. The Lock
        // role is allowed, and the hard commit lock set, from Handoff onward. The Build role is
        // allowed only from AnchorRead through Peak. Single-family mode is forced for PreHook,
        // Hook, Payoff and LockResolve. Build uses the secondary family only in Build1, Build2 and
        // Handoff. The intensity values go above 1.00 from AnchorRead onward, so unlike the shares
        // they are not held to [0, 1].
        return role switch
        {
            ScenePhaseRole.PreHook => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = false,
                AllowAccentRole = false,
                AllowLockRole = false,
                ForceSingleFamily = true,
                BuildUsesSecondaryFamily = false,
                TransitionProfile = TransitionProfileKind.ForwardBridge,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.AttentionTransfer,
                TransitionPressureShare = 0.12d,
                TransitionGateShare = 0.70d,
                TransitionCommitShare = 0.18d,
                TransitionPressureIntensity = 0.82d,
                TransitionGateIntensity = 0.94d,
                TransitionCommitIntensity = 0.82d,
                TransitionPreviewCap = 0.10d,
                TransitionGateDelay = 0.10d,
                TransitionCommitBias = 0.62d,
                TransitionDominanceClamp = 0.66d,
                TransitionHardCommitLock = false
            },
            ScenePhaseRole.Hook => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = false,
                AllowAccentRole = true,
                AllowLockRole = false,
                ForceSingleFamily = true,
                BuildUsesSecondaryFamily = false,
                TransitionProfile = TransitionProfileKind.ForwardBridge,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.AttentionTransfer,
                TransitionPressureShare = 0.14d,
                TransitionGateShare = 0.66d,
                TransitionCommitShare = 0.20d,
                TransitionPressureIntensity = 0.86d,
                TransitionGateIntensity = 1.00d,
                TransitionCommitIntensity = 0.88d,
                TransitionPreviewCap = 0.14d,
                TransitionGateDelay = 0.08d,
                TransitionCommitBias = 0.68d,
                TransitionDominanceClamp = 0.72d,
                TransitionHardCommitLock = false
            },
            ScenePhaseRole.AnchorRead => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = true,
                AllowAccentRole = false,
                AllowLockRole = false,
                ForceSingleFamily = false,
                BuildUsesSecondaryFamily = false,
                TransitionProfile = TransitionProfileKind.ForwardBridge,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.AttentionTransfer,
                TransitionPressureShare = 0.16d,
                TransitionGateShare = 0.62d,
                TransitionCommitShare = 0.22d,
                TransitionPressureIntensity = 0.90d,
                TransitionGateIntensity = 1.02d,
                TransitionCommitIntensity = 0.92d,
                TransitionPreviewCap = 0.18d,
                TransitionGateDelay = 0.06d,
                TransitionCommitBias = 0.72d,
                TransitionDominanceClamp = 0.78d,
                TransitionHardCommitLock = false
            },
            ScenePhaseRole.Build1 => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = true,
                AllowAccentRole = true,
                AllowLockRole = false,
                ForceSingleFamily = false,
                BuildUsesSecondaryFamily = true,
                TransitionProfile = TransitionProfileKind.PressureBridge,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.PressureCarry,
                TransitionPressureShare = 0.20d,
                TransitionGateShare = 0.54d,
                TransitionCommitShare = 0.26d,
                TransitionPressureIntensity = 0.92d,
                TransitionGateIntensity = 1.06d,
                TransitionCommitIntensity = 0.96d,
                TransitionPreviewCap = 0.20d,
                TransitionGateDelay = 0.04d,
                TransitionCommitBias = 0.72d,
                TransitionDominanceClamp = 0.84d,
                TransitionHardCommitLock = false
            },
            ScenePhaseRole.Build2 => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = true,
                AllowAccentRole = true,
                AllowLockRole = false,
                ForceSingleFamily = false,
                BuildUsesSecondaryFamily = true,
                TransitionProfile = TransitionProfileKind.PressureBridge,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.PressureCarry,
                TransitionPressureShare = 0.22d,
                TransitionGateShare = 0.50d,
                TransitionCommitShare = 0.28d,
                TransitionPressureIntensity = 0.96d,
                TransitionGateIntensity = 1.08d,
                TransitionCommitIntensity = 1.00d,
                TransitionPreviewCap = 0.24d,
                TransitionGateDelay = 0.03d,
                TransitionCommitBias = 0.76d,
                TransitionDominanceClamp = 0.88d,
                TransitionHardCommitLock = false
            },
            ScenePhaseRole.Handoff => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = true,
                AllowAccentRole = true,
                AllowLockRole = true,
                ForceSingleFamily = false,
                BuildUsesSecondaryFamily = true,
                TransitionProfile = TransitionProfileKind.ThreeStageHandoff,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.DominanceShift,
                TransitionPressureShare = 0.22d,
                TransitionGateShare = 0.48d,
                TransitionCommitShare = 0.30d,
                TransitionPressureIntensity = 0.98d,
                TransitionGateIntensity = 1.10d,
                TransitionCommitIntensity = 1.04d,
                TransitionPreviewCap = 0.28d,
                TransitionGateDelay = 0.04d,
                TransitionCommitBias = 0.80d,
                TransitionDominanceClamp = 0.92d,
                TransitionHardCommitLock = true
            },
            ScenePhaseRole.Peak => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = true,
                AllowAccentRole = true,
                AllowLockRole = true,
                ForceSingleFamily = false,
                BuildUsesSecondaryFamily = false,
                TransitionProfile = TransitionProfileKind.DominanceGate,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.RevealShield,
                TransitionPressureShare = 0.24d,
                TransitionGateShare = 0.44d,
                TransitionCommitShare = 0.32d,
                TransitionPressureIntensity = 1.02d,
                TransitionGateIntensity = 1.12d,
                TransitionCommitIntensity = 1.12d,
                TransitionPreviewCap = 0.34d,
                TransitionGateDelay = 0.06d,
                TransitionCommitBias = 0.84d,
                TransitionDominanceClamp = 0.96d,
                TransitionHardCommitLock = true
            },
            ScenePhaseRole.Payoff => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = false,
                AllowAccentRole = true,
                AllowLockRole = true,
                ForceSingleFamily = true,
                BuildUsesSecondaryFamily = false,
                TransitionProfile = TransitionProfileKind.DominanceLock,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.PeakToPayoff,
                TransitionPressureShare = 0.24d,
                TransitionGateShare = 0.42d,
                TransitionCommitShare = 0.34d,
                TransitionPressureIntensity = 1.04d,
                TransitionGateIntensity = 1.14d,
                TransitionCommitIntensity = 1.20d,
                TransitionPreviewCap = 0.42d,
                TransitionGateDelay = 0.08d,
                TransitionCommitBias = 0.88d,
                TransitionDominanceClamp = 1.00d,
                TransitionHardCommitLock = true
            },
            ScenePhaseRole.LockResolve => new PhaseExecutionGovernance
            {
                AllowBaseRole = true,
                AllowBuildRole = false,
                AllowAccentRole = false,
                AllowLockRole = true,
                ForceSingleFamily = true,
                BuildUsesSecondaryFamily = false,
                TransitionProfile = TransitionProfileKind.ResolveLock,
                TransitionHandoffPurpose = TransitionHandoffPurposeKind.PayoffSettle,
                TransitionPressureShare = 0.16d,
                TransitionGateShare = 0.38d,
                TransitionCommitShare = 0.46d,
                TransitionPressureIntensity = 0.92d,
                TransitionGateIntensity = 1.00d,
                TransitionCommitIntensity = 1.08d,
                TransitionPreviewCap = 0.20d,
                TransitionGateDelay = 0.02d,
                TransitionCommitBias = 0.94d,
                TransitionDominanceClamp = 1.00d,
                TransitionHardCommitLock = true
            },
            _ => new PhaseExecutionGovernance()
        };
    }

    /// <summary>
    /// All four contract flags are always set, so the contract built here is always active. Reward
    /// falls back to a fixed phrase when the plan has no payoff effect id. ReleaseMode needs a pack
    /// with monster likelihood of at least 0.56, so 0.56 switches it and 0.55 does not.
    /// </summary>
    private static PayoffContract BuildPayoffContract(
        SceneUnderstandingPlan plan,
        SceneArcType arcType,
        int nodeCount,
        ScenePackUnderstanding? scenePack)
    {
        // The earliest reveal is the last node, so the payoff is held to the end. One node gives
        // index 0.
        return new PayoffContract
        {
            IsActive = true,
            HideUntilPayoff = true,
            PreserveMystery = true,
            RequireLockResolve = true,
            EarliestNodeIndex = Math.Max(0, nodeCount - 1),
            VisualPromise = ResolveVisualPromise(plan.PrimaryTheme, arcType),
            MustRemainHidden = ResolveHiddenElement(plan.PrimaryTheme, arcType),
            Reward = string.IsNullOrWhiteSpace(plan.PayoffEffectId) ? "Visible payoff confirmation" : plan.PayoffEffectId,
            ReleaseMode = scenePack is not null && scenePack.PayoffMonsterLikelihood >= 0.56d
                ? "MonsterSignatureReveal"
                : "RevealThenLock"
        };
    }

    /// <summary>
    /// Themes with their own promise win. Other themes fall back to a promise chosen by arc type.
    /// </summary>
    private static string ResolveVisualPromise(SceneUnderstandingTheme theme, SceneArcType arcType)
    {
        // The arc type only matters for themes without their own case. For example, TechWake
        // without a pack maps to Awakening, which has no entry of its own and so gets the generic
        // promise.
        return theme switch
        {
            SceneUnderstandingTheme.InfernalFire => "The corruption must visibly ignite and overtake the scene.",
            SceneUnderstandingTheme.CreatureDominance => "The creature presence must become undeniable.",
            SceneUnderstandingTheme.ReflectionBreach => "The reflective wrongness must finally confirm itself.",
            SceneUnderstandingTheme.CorridorWatcher => "The unseen watcher must stop being only implied.",
            SceneUnderstandingTheme.OceanThreat => "The submerged threat must move from omen to readable approach.",
            _ => arcType switch
            {
                SceneArcType.Transformation => "The subject must visibly transform by the end.",
                SceneArcType.PredatorReveal => "The threat must reveal its real form by the end.",
                SceneArcType.ThresholdCrossing => "The hidden presence must cross into certainty by the end.",
                _ => "The initial promise must be visually kept by the end."
            }
        };
    }

    /// <summary>
    /// Picks the payoff's hidden element, theme first and arc type second, as the promise does. The
    /// themes differ from ResolveVisualPromise: OceanThreat has a promise of its own but no hidden
    /// element. Without a pack it reaches arc type Approach and gets "Final payoff state".
    /// </summary>
    private static string ResolveHiddenElement(SceneUnderstandingTheme theme, SceneArcType arcType)
    {
        return theme switch
        {
            SceneUnderstandingTheme.CreatureDominance => "Full creature dominance",
            SceneUnderstandingTheme.ReflectionBreach => "Explicit reflected contradiction",
            SceneUnderstandingTheme.CorridorWatcher => "Watcher confirmation",
            SceneUnderstandingTheme.InfernalFire => "Final corruption state",
            _ => arcType switch
            {
                SceneArcType.Revelation => "Truth confirmation",
                SceneArcType.Transformation => "Final transformed state",
                SceneArcType.PredatorReveal => "Predator certainty",
                _ => "Final payoff state"
            }
        };
    }

    /// <summary>
    /// Falls through from primary subject region, to reveal region, to overall analysis confidence,
    /// and finally to 0.
    /// </summary>
    private static double EstimatePrimaryRegionConfidence(VisualStoryNode node)
    {
        // The chain moves on only when an earlier step yields null. A region that is present with
        // confidence 0 ends the chain at 0.
        return node?.VisualTargets?.PrimarySubjectRegion?.Confidence
            ?? node?.VisualTargets?.RevealRegion?.Confidence
            ?? node?.VisualAnalysis?.Confidence
            ?? 0d;
    }

    /// <summary>
    /// Threat is the larger of the node's own value and the pack frame's value at the same
    /// position. Missing data counts as 0.
    /// </summary>
    private static double EstimateThreatConfidence(VisualStoryNode node, ScenePackUnderstanding? pack, int index)
    {
        double nodeThreat = node?.VisualTargets?.ThreatRegion?.Confidence ?? 0d;
        // A position past the end of the pack's frames, or a frame without grounding, contributes
        // 0. For example, node threat 0.20 with frame threat 0.65 gives 0.65.
        double packThreat = pack is not null && pack.Frames.Count > index
            ? pack.Frames[index].Grounding?.ThreatRegionConfidence ?? 0d
            : 0d;
        return Math.Max(nodeThreat, packThreat);
    }

    /// <summary>
    /// Energy is the largest of hotspot, payoff region, pack payoff zone and pack light source.
    /// </summary>
    private static double EstimateEnergyFocus(VisualStoryNode node, ScenePackUnderstanding? pack, int index)
    {
        double nodeHot = node?.VisualTargets?.ContrastHotspotRegion?.Confidence ?? 0d;
        double payoff = node?.VisualTargets?.PayoffRegion?.Confidence ?? 0d;
        // The pack's payoff zone and light source are merged first and then compared with the
        // node's hotspot and payoff region. For example, 0.30, 0.50, 0.40 and 0.70 give 0.70.
        double packMetric = pack is not null && pack.Frames.Count > index
            ? Math.Max(pack.Frames[index].Grounding?.PayoffZoneConfidence ?? 0d, pack.Frames[index].Grounding?.LightSourceConfidence ?? 0d)
            : 0d;
        return Math.Max(Math.Max(nodeHot, payoff), packMetric);
    }

    /// <summary>
    /// Certainty is the largest of role confidence, reveal region confidence and face likelihood.
    /// </summary>
    private static double EstimateViewerCertainty(VisualStoryNode node)
    {
        double role = node?.SceneRole?.Confidence ?? 0d;
        double reveal = node?.VisualTargets?.RevealRegion?.Confidence ?? 0d;
        double face = node?.VisualAnalysis?.FaceLikelihood ?? 0d;
        // For example, role 0.40, reveal 0.20 and face 0.90 give 0.90, so a clear face alone can
        // make a node read as certain.
        return Math.Max(role, Math.Max(reveal, face));
    }

    /// <summary>
    /// Keeps every delta shift in [-1, 1]. For example, 1.40 becomes 1 and -0.30 is unchanged.
    /// </summary>
    private static double ClampSigned(double value)
    {
        return Math.Clamp(value, -1d, 1d);
    }

    /// <summary>
    /// Builds the nine phases in fixed order. Order equals the array position, and only Peak,
    /// Payoff and LockResolve carry the live payoff contract.
    /// </summary>
    private static List<ScenePhasePlan> BuildPhasePlans(
        SceneUnderstandingPlan plan,
        int nodeCount,
        AllowedFamilyMatrix globalAllowed,
        ForbiddenFamilyMatrix globalForbidden,
        TargetPriorityList globalTargets,
        PayoffContract payoffContract,
        RetentionRiskProfile retention,
        ProgressGuarantee globalProgress,
        ScenePackUnderstanding? scenePack)
    {
        // The array position becomes each phase's Order, so reordering this array changes Order
        // values and the node windows stay tied to the roles.
        ScenePhaseRole[] ordered = new[]
        {
            ScenePhaseRole.PreHook,
            ScenePhaseRole.Hook,
            ScenePhaseRole.AnchorRead,
            ScenePhaseRole.Build1,
            ScenePhaseRole.Build2,
            ScenePhaseRole.Handoff,
            ScenePhaseRole.Peak,
            ScenePhaseRole.Payoff,
            ScenePhaseRole.LockResolve
        };

        List<ScenePhasePlan> phasePlans = new(ordered.Length);
        for (int i = 0; i < ordered.Length; i++)
        {
            ScenePhaseRole role = ordered[i];
            // Phases map onto the legacy scenes in threes: the first three use A, the middle three
            // B, the last three C.
            SceneUnderstandingPhasePlan legacy = ResolveLegacyPhasePlan(plan, role);
            // Windows of different phases may overlap. With five nodes, Build1 is 0–2 and Build2
            // is 1–3.
            int start = ResolvePhaseIndex(nodeCount, role, start: true);
            int end = ResolvePhaseIndex(nodeCount, role, start: false);
            // For example, Build2 over window 1–3 takes node 2 as its primary node.
            int primaryNode = ResolvePrimaryPhaseNodeIndex(start, end);
            // Phases other than Peak, Payoff and LockResolve get a fresh inactive contract. The
            // Exec note builds a second governance object for the same role, so it shows the same
            // settings as ExecutionGovernance. ManyImageReady uses the same rule of more than
            // three nodes as the multi-beat test in BuildGlobalProgressGuarantee.
            ScenePhasePlan phasePlan = new()
            {
                PhaseRole = role,
                Order = i,
                PhaseKey = role.ToString(),
                Label = ResolvePhaseLabel(role),
                StartNodeIndex = start,
                EndNodeIndex = end,
                PrimaryNodeIndex = primaryNode,
                PrimaryOwnerTag = legacy.PrimaryOwnerTag,
                SecondaryOwnerTag = legacy.SecondaryOwnerTag,
                PressureCarrierTag = legacy.PressureCarrierTag,
                Pressure = ResolvePhasePressure(role, legacy.Pressure, scenePack),
                Confidence = legacy.OwnerConfidence,
                IntensityFloor = ResolveIntensityFloor(role),
                IntensityCeiling = ResolveIntensityCeiling(role),
                AllowedFamilies = BuildAllowedFamiliesForRole(role, plan.PreferredStrategyFamily, globalAllowed),
                ForbiddenFamilies = BuildForbiddenFamiliesForRole(role, plan.PreferredStrategyFamily, globalForbidden),
                TargetPriorities = BuildPhaseTargetPriorities(role, globalTargets),
                ProgressGuarantee = BuildProgressGuaranteeForRole(role, globalProgress),
                PayoffContract = role is ScenePhaseRole.Peak or ScenePhaseRole.Payoff or ScenePhaseRole.LockResolve
                    ? payoffContract
                    : PayoffContract.CreateInactive(),
                RetentionRisk = BuildPhaseRetentionRisk(role, retention),
                ExecutionGovernance = BuildExecutionGovernanceForRole(role),
                Notes = new List<string>
                {
                    legacy.Notes,
                    $"Owner={legacy.PrimaryOwnerTag}/{legacy.SecondaryOwnerTag}",
                    $"Nodes={start}->{end}",
                    $"ManyImageReady={nodeCount > 3}",
                    $"Exec={BuildExecutionGovernanceForRole(role).BuildSummary()}"
                }
            };
            phasePlans.Add(phasePlan);
        }

        return phasePlans;
    }

    /// <summary>
    /// Roles outside the nine listed ones fall back to SceneB, the middle scene.
    /// </summary>
    private static SceneUnderstandingPhasePlan ResolveLegacyPhasePlan(SceneUnderstandingPlan plan, ScenePhaseRole role)
    {
        return role switch
        {
            ScenePhaseRole.PreHook or ScenePhaseRole.Hook or ScenePhaseRole.AnchorRead => plan.SceneA,
            ScenePhaseRole.Build1 or ScenePhaseRole.Build2 or ScenePhaseRole.Handoff => plan.SceneB,
            ScenePhaseRole.Peak or ScenePhaseRole.Payoff or ScenePhaseRole.LockResolve => plan.SceneC,
            _ => plan.SceneB
        };
    }

    /// <summary>
    /// Maps a phase to a node. PreHook and Hook are always node 0, and Payoff and LockResolve are
    /// always the last node. The middle phases use fractions of the last index. With five nodes:
    /// AnchorRead 0–1, Build1 0–2, Build2 1–3, Handoff 2–4, Peak 3–4. With one node every phase is
    /// 0.
    /// </summary>
    private static int ResolvePhaseIndex(int nodeCount, ScenePhaseRole role, bool start)
    {
        nodeCount = Math.Max(1, nodeCount);
        int last = nodeCount - 1;
        // AnchorRead uses 0.18 for both ends, so its window runs from the floor to the ceiling of
        // 0.18 × last. It is a single node whenever that product is whole, for example every phase
        // with one node. With two nodes, every fractional phase spans 0–1.
        return role switch
        {
            ScenePhaseRole.PreHook => 0,
            ScenePhaseRole.Hook => 0,
            ScenePhaseRole.AnchorRead => MapNode(nodeCount, start ? 0.18d : 0.18d, start ? MidpointBias.Start : MidpointBias.End),
            ScenePhaseRole.Build1 => MapNode(nodeCount, start ? 0.24d : 0.46d, start ? MidpointBias.Start : MidpointBias.End),
            ScenePhaseRole.Build2 => MapNode(nodeCount, start ? 0.42d : 0.68d, start ? MidpointBias.Start : MidpointBias.End),
            ScenePhaseRole.Handoff => MapNode(nodeCount, start ? 0.66d : 0.82d, start ? MidpointBias.Start : MidpointBias.End),
            ScenePhaseRole.Peak => MapNode(nodeCount, start ? 0.80d : 0.92d, start ? MidpointBias.Start : MidpointBias.End),
            ScenePhaseRole.Payoff => Math.Max(0, last),
            ScenePhaseRole.LockResolve => Math.Max(0, last),
            _ => Math.Max(0, last)
        };
    }

    /// <summary>
    /// Scales the fraction by the last index and rounds by bias. Start rounds down and End rounds
    /// up, so a phase window never shrinks to miss its fraction. The result stays within [0, last].
    /// </summary>
    private static int MapNode(int nodeCount, double fraction, MidpointBias bias)
    {
        nodeCount = Math.Max(1, nodeCount);
        int last = nodeCount - 1;
        // The fraction is clamped first, so a value such as 1.2 acts as 1.0 and maps to the last
        // node.
        double scaled = last * Math.Clamp(fraction, 0d, 1d);
        // For example, last 4 with fraction 0.46 gives 1.84: Start gives 1, End gives 2 and Middle
        // gives 2.
        int bucket = bias switch
        {
            MidpointBias.Start => (int)Math.Floor(scaled),
            MidpointBias.End => (int)Math.Ceiling(scaled),
            _ => (int)Math.Round(scaled)
        };
        // Guards the bucket after rounding, so it can never fall below 0 or pass the last node.
        return Math.Clamp(bucket, 0, last);
    }

    /// <summary>
    /// An end before the start collapses to the start. Integer division rounds down, so window 0–3
    /// gives node 1.
    /// </summary>
    private static int ResolvePrimaryPhaseNodeIndex(int start, int end)
    {
        if (end < start)
        {
            end = start;
        }

        // For example, window 2–4 gives node 3. A collapsed window such as 3–1 gives node 3.
        return start + ((end - start) / 2);
    }

    /// <summary>
    /// These labels are only for display. PhaseKey keeps the raw enum name, so Hook's key is "Hook"
    /// while its label is "Hook Promise".
    /// </summary>
    private static string ResolvePhaseLabel(ScenePhaseRole role)
    {
        return role switch
        {
            ScenePhaseRole.PreHook => "PreHook",
            ScenePhaseRole.Hook => "Hook Promise",
            ScenePhaseRole.AnchorRead => "Anchor Read",
            ScenePhaseRole.Build1 => "Build 1",
            ScenePhaseRole.Build2 => "Build 2",
            ScenePhaseRole.Handoff => "Handoff",
            ScenePhaseRole.Peak => "Peak Pressure",
            ScenePhaseRole.Payoff => "Payoff",
            ScenePhaseRole.LockResolve => "Lock Resolve",
            _ => role.ToString()
        };
    }

    /// <summary>
    /// Each phase takes the larger of a scaled base pressure and a floor, clamped to [0, 1]. For
    /// example, Build1 with base 0.50 and escalation 0.50 gives max(0.50, 0.58 + 0.09) = 0.67.
    /// </summary>
    private static double ResolvePhasePressure(ScenePhaseRole role, double basePressure, ScenePackUnderstanding? scenePack)
    {
        // Without a pack both terms are 0, so the floors are the fixed constants, for example 0.58
        // for Build1 and 0.84 for Peak.
        double scenePressure = scenePack?.EscalationStrength ?? 0d;
        double scenePayoff = scenePack?.PayoffShiftStrength ?? 0d;
        // The early phases and LockResolve scale the base down; Build1 keeps it; Build2 through
        // Payoff add to it. For example, Peak with base 0.50 and pack payoff 0.50 gives max(0.68,
        // 0.84 + 0.06) = 0.90.
        double pressure = role switch
        {
            ScenePhaseRole.PreHook => Math.Max(basePressure * 0.55d, 0.22d),
            ScenePhaseRole.Hook => Math.Max(basePressure * 0.70d, 0.38d),
            ScenePhaseRole.AnchorRead => Math.Max(basePressure * 0.82d, 0.46d),
            ScenePhaseRole.Build1 => Math.Max(basePressure, 0.58d + (scenePressure * 0.18d)),
            ScenePhaseRole.Build2 => Math.Max(basePressure + 0.10d, 0.68d + (scenePressure * 0.20d)),
            ScenePhaseRole.Handoff => Math.Max(basePressure + 0.12d, 0.72d),
            ScenePhaseRole.Peak => Math.Max(basePressure + 0.18d, 0.84d + (scenePayoff * 0.12d)),
            ScenePhaseRole.Payoff => Math.Max(basePressure + 0.22d, 0.92d),
            ScenePhaseRole.LockResolve => Math.Max(basePressure * 0.70d, 0.58d),
            _ => basePressure
        };

        // For example, Payoff with base 0.90 reaches 1.12 and is clamped to 1.00.
        return Math.Clamp(pressure, 0d, 1d);
    }

    /// <summary>
    /// Floors rise through Payoff (0.88) and drop at LockResolve. Each floor stays below its
    /// matching ceiling.
    /// </summary>
    private static double ResolveIntensityFloor(ScenePhaseRole role)
    {
        // Any role outside the nine falls back to 0.24, under the fallback ceiling of 0.80.
        return role switch
        {
            ScenePhaseRole.PreHook => 0.12d,
            ScenePhaseRole.Hook => 0.24d,
            ScenePhaseRole.AnchorRead => 0.32d,
            ScenePhaseRole.Build1 => 0.46d,
            ScenePhaseRole.Build2 => 0.58d,
            ScenePhaseRole.Handoff => 0.62d,
            ScenePhaseRole.Peak => 0.76d,
            ScenePhaseRole.Payoff => 0.88d,
            ScenePhaseRole.LockResolve => 0.42d,
            _ => 0.24d
        };
    }

    private static double ResolveIntensityCeiling(ScenePhaseRole role)
    {
        // The gap between floor and ceiling is 0.30 at PreHook and narrows to 0.12 at Payoff.
        // LockResolve widens it back to 0.30.
        return role switch
        {
            ScenePhaseRole.PreHook => 0.42d,
            ScenePhaseRole.Hook => 0.56d,
            ScenePhaseRole.AnchorRead => 0.66d,
            ScenePhaseRole.Build1 => 0.76d,
            ScenePhaseRole.Build2 => 0.84d,
            ScenePhaseRole.Handoff => 0.90d,
            ScenePhaseRole.Peak => 0.96d,
            ScenePhaseRole.Payoff => 1.00d,
            ScenePhaseRole.LockResolve => 0.72d,
            _ => 0.80d
        };
    }

    /// <summary>
    /// Global retention risks, each in [0, 1]. Stagnation falls with node count and escalation,
    /// staying within [0.12, 0.94]. For example, five nodes with escalation 0.5 give 0.82 − 0.32 −
    /// 0.12 = 0.38.
    /// </summary>
    private static RetentionRiskProfile BuildRetentionRiskProfile(
        HookScoreSet scores,
        HookNarrativeDescriptor narrative,
        ScenePackUnderstanding? scenePack,
        int nodeCount)
    {
        // Clarity risk is the inverse of the better of narrative clarity and readability.
        double clarity = 1d - Math.Clamp(Math.Max(scores.NarrativeClarityScore, narrative.ReadabilityScore), 0d, 1d);
        // With one node and no pack, stagnation stays at 0.82. Twelve nodes with no escalation
        // give 0.82 − 0.88, which the floor lifts to 0.12. For example, narrative clarity 0.70
        // with readability 0.50 gives clarity risk 0.30.
        double stagnation = Math.Clamp(0.82d - ((nodeCount - 1) * 0.08d) - (scenePack?.EscalationStrength ?? 0d) * 0.24d, 0.12d, 0.94d);
        double payoffLeak = Math.Clamp(scores.DestinationLeakAlreadyVisibleScore, 0d, 1d);
        // For example, pack payoff shift 0.50 with confusion 0.50 gives 0.35 + 0.10 = 0.45.
        // Without a pack only the confusion term is left.
        double overexposure = Math.Clamp((scenePack?.PayoffShiftStrength ?? 0d) * 0.7d + (scores.ConfusionRiskScore * 0.2d), 0d, 1d);
        // Rises as face presence and eye focus fall. With all three scores in [0, 1], the worst
        // case (no face, no eye focus, full confusion) is 0.26 + 0.24 + 0.18 = 0.68.
        double offTarget = Math.Clamp((1d - scores.FacePresenceScore) * 0.26d + (1d - scores.EyeFocusScore) * 0.24d + (scores.ConfusionRiskScore * 0.18d), 0d, 1d);
        // The notes record raw inputs with two decimals, not the derived risks.
        return new RetentionRiskProfile
        {
            ClarityRisk = clarity,
            StagnationRisk = stagnation,
            PayoffLeakRisk = payoffLeak,
            OverexposureRisk = overexposure,
            OffTargetRisk = offTarget,
            Notes = new List<string>
            {
                $"Nodes={nodeCount}",
                $"Escalation={scenePack?.EscalationStrength ?? 0d:0.00}",
                $"Leak={scores.DestinationLeakAlreadyVisibleScore:0.00}"
            }
        };
    }

    /// <summary>
    /// Works on a clone, so the global profile passed in is never changed.
    /// </summary>
    private static RetentionRiskProfile BuildPhaseRetentionRisk(ScenePhaseRole role, RetentionRiskProfile global)
    {
        RetentionRiskProfile adjusted = global.Clone();
        // Phases not listed (AnchorRead, Handoff, Peak, LockResolve) keep the global values. For
        // example, global stagnation 0.38 becomes 0.48 at Hook and 0.54 at Build1, and Build1 leak
        // 0.20 becomes 0.30.
        switch (role)
        {
            case ScenePhaseRole.PreHook:
            case ScenePhaseRole.Hook:
                adjusted.StagnationRisk = Math.Clamp(adjusted.StagnationRisk + 0.10d, 0d, 1d);
                break;
            case ScenePhaseRole.Build1:
            case ScenePhaseRole.Build2:
                adjusted.StagnationRisk = Math.Clamp(adjusted.StagnationRisk + 0.16d, 0d, 1d);
                adjusted.PayoffLeakRisk = Math.Clamp(adjusted.PayoffLeakRisk + 0.10d, 0d, 1d);
                break;
            case ScenePhaseRole.Payoff:
                adjusted.ClarityRisk = Math.Clamp(adjusted.ClarityRisk + 0.10d, 0d, 1d);
                break;
        }

        return adjusted;
    }

    /// <summary>
    /// More than three nodes counts as multi-beat. A stagnation risk of 0.6 or more raises the
    /// minimum progress score, to 0.74 for multi-beat or 0.68 otherwise.
    /// </summary>
    private static ProgressGuarantee BuildGlobalProgressGuarantee(int nodeCount, RetentionRiskProfile retention)
    {
        bool multiBeat = nodeCount > 3;
        // With one node, escalation and new information are not required, but pressure must still
        // rise and static holds stay disallowed. For example, four nodes at stagnation 0.62 give a
        // minimum of 0.74, and two nodes at 0.38 give 0.54. One node with no pack starts at
        // stagnation 0.82 and therefore gets 0.68.
        return new ProgressGuarantee
        {
            MustEscalate = nodeCount > 1,
            MustRevealNewInformation = nodeCount > 1,
            MustIncreasePressure = true,
            AllowStaticHold = false,
            MinimumProgressScore = multiBeat ? (retention.StagnationRisk >= 0.6d ? 0.74d : 0.60d) : (retention.StagnationRisk >= 0.6d ? 0.68d : 0.54d),
            RequiredVisibleChange = multiBeat ? "Every middle cluster must produce a visible escalation handoff; no dead middle windows are allowed." : "Image 2 may not remain a generic static hold.",
            FailureMode = multiBeat ? "Split the middle into build waves and reinforce the attention handoff toward payoff." : (retention.StagnationRisk >= 0.6d ? "Force build reinforcement and localized pressure." : "Escalate by target shift or owner intensity.")
        };
    }

    /// <summary>
    /// Works on a clone. PreHook and LockResolve allow static holds; the other phases keep the
    /// global stricter rules.
    /// </summary>
    private static ProgressGuarantee BuildProgressGuaranteeForRole(ScenePhaseRole role, ProgressGuarantee global)
    {
        // Peak and Payoff get fixed minimums of 0.76 and 0.82 whatever the global value. Only the
        // Build and Handoff phases still follow the global minimum.
        ProgressGuarantee adjusted = global.Clone();
        switch (role)
        {
            case ScenePhaseRole.PreHook:
                adjusted.MustRevealNewInformation = false;
                adjusted.MustIncreasePressure = false;
                adjusted.AllowStaticHold = true;
                adjusted.MinimumProgressScore = 0.10d;
                adjusted.RequiredVisibleChange = "Micro-trigger only.";
                break;
            case ScenePhaseRole.Hook:
            case ScenePhaseRole.AnchorRead:
                // Hook must reveal new information and AnchorRead need not; otherwise the two
                // share the same minimum and visible change text.
                adjusted.MustRevealNewInformation = role == ScenePhaseRole.Hook;
                adjusted.MinimumProgressScore = 0.34d;
                adjusted.RequiredVisibleChange = "The core promise must become readable immediately.";
                break;
            case ScenePhaseRole.Build1:
                // Build1 may be slightly below the global minimum but never below 0.55. Build2 is
                // 0.02 above it and at least 0.64.
                adjusted.MinimumProgressScore = Math.Max(0.55d, global.MinimumProgressScore - 0.06d);
                adjusted.RequiredVisibleChange = "The first build beat must visibly escalate pressure or reveal new structure.";
                adjusted.FailureMode = "Inject a stronger target pull or owner-led movement into Build1.";
                break;
            case ScenePhaseRole.Build2:
                adjusted.MinimumProgressScore = Math.Max(0.64d, global.MinimumProgressScore + 0.02d);
                adjusted.RequiredVisibleChange = "Build2 must be meaningfully stronger than Build1.";
                adjusted.FailureMode = "Split the middle further and raise owner intensity until Build2 clearly beats Build1.";
                break;
            case ScenePhaseRole.Handoff:
                // For example, a global minimum of 0.54 gives Build1 0.55, Build2 0.64 and Handoff
                // 0.62. A global minimum of 0.74 gives 0.68, 0.76 and 0.74.
                adjusted.MinimumProgressScore = Math.Max(0.62d, global.MinimumProgressScore);
                adjusted.RequiredVisibleChange = "The handoff must transfer attention toward the final payoff zone.";
                adjusted.FailureMode = "Tighten focus, reduce drift, and move attention toward the payoff carrier.";
                break;
            case ScenePhaseRole.Peak:
                adjusted.MinimumProgressScore = 0.76d;
                adjusted.RequiredVisibleChange = "Peak pressure must visibly tighten before reward.";
                break;
            case ScenePhaseRole.Payoff:
                adjusted.MustIncreasePressure = false;
                adjusted.MinimumProgressScore = 0.82d;
                adjusted.RequiredVisibleChange = "The payoff must confirm the earlier promise.";
                break;
            case ScenePhaseRole.LockResolve:
                // LockResolve is the only phase that drops the escalation requirement. It still
                // keeps the global MustRevealNewInformation value.
                adjusted.MustEscalate = false;
                adjusted.MustIncreasePressure = false;
                adjusted.AllowStaticHold = true;
                adjusted.MinimumProgressScore = 0.26d;
                adjusted.RequiredVisibleChange = "Lock / resolve window must preserve the revealed truth.";
                break;
        }

        return adjusted;
    }

    /// <summary>
    /// The primary theme target is added first with rank 1 and weight 1.0. Optional support targets
    /// are added after it, and the list is normalized at the end.
    /// </summary>
    private static TargetPriorityList BuildGlobalTargetPriorities(
        SceneUnderstandingPlan plan,
        HookSceneFocusProfile focus,
        ScenePackUnderstanding? scenePack)
    {
        TargetPriorityList priorities = new();
        // Each Add passes the target, rank, weight, keep-in-frame flag and note. The primary
        // target is always kept in frame.
        priorities.Add(ResolvePrimaryTargetWish(plan.PrimaryTheme), 1, 1.0d, true, "Primary theme owner target.");
        // The corridor target comes only from the focus threshold or an environment-led pack. A
        // CorridorWatcher theme does not add it here beyond its primary entry.
        if (focus.ThresholdPriority >= 0.44d || scenePack?.DriverMode == SceneDriverMode.EnvironmentLed)
        {
            priorities.Add(HookTargetWishKind.CorridorCenter, 2, 0.82d, mustKeepInFrame: false, "Threshold / corridor tension remains important.");
        }

        if (focus.ReflectionPriority >= 0.42d || plan.PrimaryTheme == SceneUnderstandingTheme.ReflectionBreach)
        {
            priorities.Add(HookTargetWishKind.ReflectionRegion, 2, 0.86d, mustKeepInFrame: true, "Reflection mismatch support.");
        }

        if (focus.DepthPriority >= 0.46d || plan.PrimaryTheme == SceneUnderstandingTheme.OceanThreat)
        {
            priorities.Add(HookTargetWishKind.WaterSurface, 3, 0.74d, mustKeepInFrame: true, "Depth / water pressure support.");
        }

        // For these two themes the primary target is already Face, so Face is added a second time
        // at rank 2. ReflectionBreach and OceanThreat do the same with their own targets. Merging
        // the duplicates is left to TargetPriorityList.
        if (plan.PrimaryTheme is SceneUnderstandingTheme.CreatureDominance or SceneUnderstandingTheme.InfernalFire)
        {
            priorities.Add(HookTargetWishKind.Face, 2, 0.88d, mustKeepInFrame: true, "Creature / corruption needs readable face pressure.");
        }

        // Normalize runs once, after every target has been added, so the weights are not final
        // until this call.
        priorities.Normalize();
        return priorities;
    }

    private static HookTargetWishKind ResolvePrimaryTargetWish(SceneUnderstandingTheme theme)
    {
        // ArcaneRitual, SacredCosmic, DustWasteland and any unlisted theme all use ShadowEdge.
        return theme switch
        {
            SceneUnderstandingTheme.ReflectionBreach => HookTargetWishKind.ReflectionRegion,
            SceneUnderstandingTheme.CorridorWatcher => HookTargetWishKind.CorridorCenter,
            SceneUnderstandingTheme.OceanThreat => HookTargetWishKind.WaterSurface,
            SceneUnderstandingTheme.TechWake => HookTargetWishKind.LightSource,
            SceneUnderstandingTheme.CreatureDominance => HookTargetWishKind.Face,
            SceneUnderstandingTheme.InfernalFire => HookTargetWishKind.Face,
            _ => HookTargetWishKind.ShadowEdge
        };
    }

    /// <summary>
    /// The preferred family always comes first at weight 1.0, with compatible families added below
    /// it. A subject-led pack adds presence support.
    /// </summary>
    private static AllowedFamilyMatrix BuildGlobalAllowedFamilies(SceneUnderstandingPlan plan, ScenePackUnderstanding? scenePack)
    {
        AllowedFamilyMatrix matrix = new();
        // Families with no case (for example RealityBreak or DoorRevealSuspense) keep only this
        // entry, plus presence support from a subject-led pack.
        matrix.Add(plan.PreferredStrategyFamily, "Scene owner primary family.", 1.0d);
        switch (plan.PreferredStrategyFamily)
        {
            case HookStrategyFamily.EnvironmentalOmen:
                matrix.Add(HookStrategyFamily.ThresholdLightTension, "Compatible atmospheric hook support.", 0.84d);
                matrix.Add(HookStrategyFamily.PresenceBehindSubject, "Allows local pressure without semantic drift.", 0.72d);
                break;
            case HookStrategyFamily.PredatorApproach:
            case HookStrategyFamily.PresenceBehindSubject:
                matrix.Add(HookStrategyFamily.PayoffProtection, "Late-stage payoff safeguard.", 0.70d);
                matrix.Add(HookStrategyFamily.SlowTransformationDread, "Compatible escalation route.", 0.76d);
                break;
            case HookStrategyFamily.ReflectionMismatch:
                matrix.Add(HookStrategyFamily.EnvironmentalOmen, "Ambient carry for reflective scenes.", 0.68d);
                break;
            case HookStrategyFamily.SlowTransformationDread:
                matrix.Add(HookStrategyFamily.PayoffProtection, "Late-stage lock permitted.", 0.74d);
                matrix.Add(HookStrategyFamily.PredatorApproach, "Creature escalation remains valid.", 0.66d);
                break;
        }

        // This can add PresenceBehindSubject a second time, for example when it is already the
        // preferred family or was added at 0.72 for EnvironmentalOmen.
        if (scenePack?.DriverMode == SceneDriverMode.SubjectLed)
        {
            matrix.Add(HookStrategyFamily.PresenceBehindSubject, "Subject-led scene pack can carry local pressure.", 0.60d);
        }

        matrix.Normalize();
        return matrix;
    }

    /// <summary>
    /// Unknown is always forbidden. RealityBreak is allowed only for Ascension, Convergence and
    /// Awakening arcs.
    /// </summary>
    private static ForbiddenFamilyMatrix BuildGlobalForbiddenFamilies(
        SceneUnderstandingPlan plan,
        ScenePackUnderstanding? scenePack,
        SceneArcType arcType)
    {
        ForbiddenFamilyMatrix matrix = new();
        // Added before anything else, so every forbidden matrix and every per-phase clone of it
        // lists Unknown.
        matrix.Add(HookStrategyFamily.Unknown, "Unknown is not a valid scene owner family.");
        // With a pack, only SacredAwakening and SystemWake lead to an arc (Awakening) that lifts
        // this ban. Without a pack the themes that lift it are ArcaneRitual, SacredCosmic and
        // TechWake.
        if (arcType != SceneArcType.Ascension && arcType != SceneArcType.Convergence && arcType != SceneArcType.Awakening)
        {
            matrix.Add(HookStrategyFamily.RealityBreak, "Reality break is withheld until the arc truly supports it.");
        }

        if (plan.PrimaryTheme == SceneUnderstandingTheme.CorridorWatcher)
        {
            matrix.Add(HookStrategyFamily.ReflectionMismatch, "Corridor watcher should not collapse into reflective-only semantics.");
        }

        if (plan.PrimaryTheme == SceneUnderstandingTheme.ReflectionBreach)
        {
            matrix.Add(HookStrategyFamily.DoorRevealSuspense, "Reflection breach should not be reduced to doorway suspense unless explicitly evidenced.");
        }

        // Reads only the pack's driver mode. Without a pack this family is never forbidden here.
        if (scenePack?.DriverMode == SceneDriverMode.EnvironmentLed)
        {
            matrix.Add(HookStrategyFamily.PresenceBehindSubject, "Environment-led sequence should not be forced into subject-only pressure at the arc level.");
        }

        matrix.Normalize();
        return matrix;
    }

    /// <summary>
    /// Works on a clone of the global matrix. Each phase group re-adds the primary family at 1.0
    /// together with its own support families.
    /// </summary>
    private static AllowedFamilyMatrix BuildAllowedFamiliesForRole(ScenePhaseRole role, HookStrategyFamily primary, AllowedFamilyMatrix global)
    {
        // Phases outside the three groups would keep the global clone and only renormalize it. For
        // example, EnvironmentalOmen enters the opening phases at 0.64 even when the global matrix
        // lacks it.
        AllowedFamilyMatrix matrix = global.Clone();
        switch (role)
        {
            case ScenePhaseRole.PreHook:
            case ScenePhaseRole.Hook:
            case ScenePhaseRole.AnchorRead:
                matrix.Add(primary, "Primary owner must define the opening promise.", 1.0d);
                matrix.Add(HookStrategyFamily.EnvironmentalOmen, "Ambient opening support.", 0.64d);
                break;
            case ScenePhaseRole.Build1:
            case ScenePhaseRole.Build2:
            case ScenePhaseRole.Handoff:
                matrix.Add(primary, "Primary owner must carry the middle escalation.", 1.0d);
                matrix.Add(HookStrategyFamily.PresenceBehindSubject, "Local pressure support.", 0.60d);
                matrix.Add(HookStrategyFamily.PredatorApproach, "Approach escalation support.", 0.60d);
                break;
            case ScenePhaseRole.Peak:
            case ScenePhaseRole.Payoff:
            case ScenePhaseRole.LockResolve:
                matrix.Add(primary, "Primary owner must land the payoff arc.", 1.0d);
                matrix.Add(HookStrategyFamily.PayoffProtection, "Late lock safety.", 0.72d);
                break;
        }

        matrix.Normalize();
        return matrix;
    }

    /// <summary>
    /// PayoffProtection is forbidden through Build2, which leaves it available from Handoff onward.
    /// At Peak and Payoff, threshold-light tension is forbidden unless it is the primary family.
    /// </summary>
    private static ForbiddenFamilyMatrix BuildForbiddenFamiliesForRole(ScenePhaseRole role, HookStrategyFamily primary, ForbiddenFamilyMatrix global)
    {
        ForbiddenFamilyMatrix matrix = global.Clone();
        // This forbids PayoffProtection from PreHook through Build2 even when the allowed matrix
        // for those phases already contains it, as happens for PredatorApproach plans.
        if (role is ScenePhaseRole.PreHook or ScenePhaseRole.Hook or ScenePhaseRole.AnchorRead or ScenePhaseRole.Build1 or ScenePhaseRole.Build2)
        {
            matrix.Add(HookStrategyFamily.PayoffProtection, "Payoff-only family cannot front-run the build.");
        }

        if (role is ScenePhaseRole.Peak or ScenePhaseRole.Payoff)
        {
            // Only Peak and Payoff add this ban. Handoff and LockResolve keep the global forbidden
            // set plus nothing new.
            if (primary != HookStrategyFamily.ThresholdLightTension)
            {
                matrix.Add(HookStrategyFamily.ThresholdLightTension, "Threshold-light tension may not replace the late climax owner unless it is the primary reading.");
            }
        }

        matrix.Normalize();
        return matrix;
    }

    /// <summary>
    /// Boosts are made on a clone and then normalized. Handoff, AnchorRead and LockResolve keep the
    /// global weights unchanged.
    /// </summary>
    private static TargetPriorityList BuildPhaseTargetPriorities(ScenePhaseRole role, TargetPriorityList global)
    {
        // Boost is also called for targets the global list may not hold, such as LightSource
        // outside TechWake. What Boost does then is decided by TargetPriorityList.
        TargetPriorityList priorities = global.Clone();
        switch (role)
        {
            case ScenePhaseRole.PreHook:
            case ScenePhaseRole.Hook:
                // Face gets the largest boost at Peak and Payoff (0.14), then in the build phases
                // (0.10), and none in the opening phases.
                priorities.Boost(HookTargetWishKind.LightSource, 0.08d, "Opening interruption support.");
                priorities.Boost(HookTargetWishKind.CorridorCenter, 0.06d, "Opening eye guidance.");
                break;
            case ScenePhaseRole.Build1:
            case ScenePhaseRole.Build2:
                priorities.Boost(HookTargetWishKind.Face, 0.10d, "Middle escalation should become more readable on the subject.");
                priorities.Boost(HookTargetWishKind.ShadowEdge, 0.08d, "Local pressure should move inward.");
                break;
            case ScenePhaseRole.Peak:
            case ScenePhaseRole.Payoff:
                priorities.Boost(HookTargetWishKind.Face, 0.14d, "Late payoff must land on a readable subject zone.");
                priorities.Boost(HookTargetWishKind.ReflectionRegion, 0.06d, "Payoff may confirm secondary reveal zones.");
                break;
        }

        priorities.Normalize();
        return priorities;
    }
}
