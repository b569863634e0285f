/*
 * Turns the image at a node's source path into a VisualAnalysisResult and a target map.
 * AnalyzeNode runs the image analyzer and the heuristics analyzer on the file and builds a target
 * map from their outputs. When the node's own evidence map reports real evidence, its full-frame
 * snapshot is folded in. Most likelihoods take the largest of several competing signals, clamped
 * to 0..1. Helper methods then append hints, regions and focus axes, and the node receives the
 * result, the targets and a summary diagnostic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class VisualSceneAnalysisService
{
    private readonly HookImageAnalyzer _imageAnalyzer = new();
    private readonly HookSceneHeuristicsAnalyzer _heuristicsAnalyzer = new();
    private readonly VisualTargetExtractionService _targets = new();

    /// <summary>
    /// The node is changed in place and returned. A null argument becomes a fresh node with an
    /// empty path, so it falls into the missing-source branch below.
    /// </summary>
    public VisualStoryNode AnalyzeNode(VisualStoryNode node)
    {
        if (node is null)
        {
            node = new VisualStoryNode();
        }

        // For a missing or nonexistent file, VisualAnalysis is replaced with a placeholder and
        // VisualTargets is left as it was.
        if (string.IsNullOrWhiteSpace(node.SourcePath) || !File.Exists(node.SourcePath))
        {
            node.VisualAnalysis = new VisualAnalysisResult
            {
                Summary = "Missing visual source.",
                Diagnostics = new List<string>
                {
                    "Node source path is missing or does not exist."
                }
            };
            node.Diagnostics.Add("Visual analysis skipped because source path is missing.");
            return node;
        }

        HookImageDescriptor descriptor = _imageAnalyzer.Analyze(node.SourcePath);
        HookSceneHeuristicSet heuristics = _heuristicsAnalyzer.Analyze(node.SourcePath);
        VisualTargetMap targets = _targets.Build(descriptor, heuristics);
        // realEvidence is false when the map is null or reports no real evidence. full is set only
        // when realEvidence is true, which is why evidence can be dereferenced below.
        VisualEvidenceMap evidence = node.VisualEvidence;
        bool realEvidence = evidence?.HasRealEvidence ?? false;
        VisualEvidenceSnapshot? full = realEvidence ? evidence!.FullFrame : null;

        VisualAnalysisResult result = new()
        {
            PrimarySubjectDetected = descriptor.Exists,
            DepthEstimate = Clamp01(Math.Max(Math.Max(descriptor.DepthOpportunity, heuristics.CenterVerticalPortalScore), full is null ? 0.0 : full.DarkPocketScore * 0.82)),
            SymmetryEstimate = Clamp01(descriptor.SymmetryScore),
            VanishingPointEstimate = NormalizedPoint.Create(
                realEvidence ? evidence.RecommendedAnchorX : (heuristics.CenterVerticalPortalScore > 0.38 ? 0.5 : descriptor.SubjectX),
                realEvidence ? evidence.RecommendedAnchorY : (heuristics.CenterVerticalPortalScore > 0.38 ? 0.48 : descriptor.SubjectY),
                Math.Max(Math.Max(heuristics.CenterVerticalPortalScore, descriptor.DepthOpportunity), full?.FeatureSupport ?? 0.0)),
            ReflectionLikelihood = Clamp01(Math.Max(descriptor.ReflectionOpportunity, heuristics.ReflectionBandScore)),
            WaterSurfaceLikelihood = Clamp01(Math.Max(descriptor.LeakSurface, heuristics.ReflectionBandScore * 0.9)),
            CorridorLikelihood = Clamp01(Math.Max(Math.Max(heuristics.CenterVerticalPortalScore, heuristics.DoorFrameScore), full is null ? 0.0 : full.FlowScore * 0.66)),
            FaceLikelihood = Clamp01(Math.Max(descriptor.FacePresenceProxy, heuristics.FaceLikeFocusScore)),
            Confidence = Clamp01((descriptor.Exists ? 0.24 : 0.0) + heuristics.Confidence * 0.54 + (full?.Confidence ?? 0.0) * 0.22),
            UsedRealVisualEvidence = realEvidence,
            EvidenceEdgeEnergy = full?.EdgeEnergy ?? 0.0,
            EvidenceBrightLineScore = full?.BrightLineScore ?? 0.0,
            EvidenceDarkPocketScore = full?.DarkPocketScore ?? 0.0,
            EvidenceFlowScore = full?.FlowScore ?? 0.0,
            EvidenceFeatureSupport = full?.FeatureSupport ?? 0.0
        };

        // Hints read the likelihoods set in the initializer, so these calls must follow it.
        AddSubjectHints(result, descriptor, heuristics);
        AddThreatHints(result, descriptor, heuristics);
        AddRegions(result, descriptor, heuristics, targets, evidence);
        AddFocusAxes(result, descriptor, heuristics, targets, evidence);

        result.Summary =
            $"Face={result.FaceLikelihood:0.00} Reflection={result.ReflectionLikelihood:0.00} " +
            $"Corridor={result.CorridorLikelihood:0.00} Depth={result.DepthEstimate:0.00}";
        result.Diagnostics.Add($"Primary subject @ {descriptor.SubjectX:0.00},{descriptor.SubjectY:0.00}");
        result.Diagnostics.Add($"Target map regions={targets.Regions.Count}");
        if (realEvidence)
        {
            result.Diagnostics.Add($"Real visual evidence edge={full!.EdgeEnergy:0.00} brightLine={full.BrightLineScore:0.00} dark={full.DarkPocketScore:0.00} flow={full.FlowScore:0.00}");
        }

        node.VisualAnalysis = result;
        node.VisualTargets = targets;
        node.Diagnostics.Add(result.Summary);
        return node;
    }

    /// <summary>
    /// The face, reflection and threshold hints use the merged likelihoods. The Depth hint tests
    /// the raw DepthOpportunity, not DepthEstimate, so it ignores the portal score and the
    /// dark-pocket evidence.
    /// </summary>
    private static void AddSubjectHints(VisualAnalysisResult result, HookImageDescriptor descriptor, HookSceneHeuristicSet heuristics)
    {
        if (result.FaceLikelihood > 0.46)
        {
            result.SubjectTypeHints.Add("FaceLike");
        }

        if (result.ReflectionLikelihood > 0.44)
        {
            result.SubjectTypeHints.Add("Reflection");
        }

        if (result.CorridorLikelihood > 0.44)
        {
            result.SubjectTypeHints.Add("Threshold");
        }

        if (descriptor.DepthOpportunity > 0.44)
        {
            result.SubjectTypeHints.Add("Depth");
        }
    }

    /// <summary>
    /// These tests use raw descriptor and heuristic scores and are independent of each other. Any
    /// number of hints can be added, including none.
    /// </summary>
    private static void AddThreatHints(VisualAnalysisResult result, HookImageDescriptor descriptor, HookSceneHeuristicSet heuristics)
    {
        if (descriptor.DarkEdgeCoverage > 0.42 || heuristics.EdgeDarknessScore > 0.42)
        {
            result.ThreatTypeHints.Add("DarkEdgePressure");
        }

        if (heuristics.CenterVerticalPortalScore > 0.46)
        {
            result.ThreatTypeHints.Add("ThresholdPull");
        }

        if (descriptor.ReflectionOpportunity > 0.48)
        {
            result.ThreatTypeHints.Add("SurfaceLeak");
        }

        if (descriptor.EyeFocusProxy > 0.48)
        {
            result.ThreatTypeHints.Add("OcularFixation");
        }
    }

    /// <summary>
    /// Target-map regions are added first and evidence regions second. A list can therefore hold
    /// two regions for the same role. Null target regions are skipped.
    /// </summary>
    private static void AddRegions(VisualAnalysisResult result, HookImageDescriptor descriptor, HookSceneHeuristicSet heuristics, VisualTargetMap targets, VisualEvidenceMap? evidence)
    {
        if (targets.SafeNegativeSpace is not null)
        {
            result.NegativeSpaceRegions.Add(targets.SafeNegativeSpace);
        }

        if (targets.RevealRegion is not null)
        {
            result.ContrastHotspots.Add(targets.RevealRegion);
        }

        if (targets.PrimarySubjectRegion is not null)
        {
            result.SilhouetteRegions.Add(targets.PrimarySubjectRegion);
        }

        if (targets.ThreatRegion is not null)
        {
            result.SilhouetteRegions.Add(targets.ThreatRegion);
        }

        if (targets.DoorwayThresholdRegion is not null)
        {
            result.ContrastHotspots.Add(targets.DoorwayThresholdRegion);
        }

        if (evidence?.HasRealEvidence == true)
        {
            if (evidence.BrightLineRegion is not null)
            {
                result.ContrastHotspots.Add(ToFilmicRegion(evidence.BrightLineRegion, FilmicTargetRegionKind.ContrastHotspotRegion));
            }

            if (evidence.DarkPocketRegion is not null)
            {
                result.SilhouetteRegions.Add(ToFilmicRegion(evidence.DarkPocketRegion, FilmicTargetRegionKind.ThreatRegion));
            }

            if (evidence.PrimaryRegion is not null)
            {
                result.SilhouetteRegions.Add(ToFilmicRegion(evidence.PrimaryRegion, FilmicTargetRegionKind.PrimarySubjectRegion));
            }

            // Best may return null, in which case no extra negative-space region is added.
            VisualEvidenceRegion? negative = evidence.Best(VisualEvidenceRegionKind.SafeNegativeSpace);
            if (negative is not null)
            {
                result.NegativeSpaceRegions.Add(ToFilmicRegion(negative, FilmicTargetRegionKind.SafeNegativeSpace));
            }
        }
    }

    /// <summary>
    /// Each axis starts at the subject position. It ends at a region centre, with strength raised
    /// to a floor (0.35, 0.35 or 0.30). For example, a bright-hotspot score of 0.2 becomes 0.35.
    /// </summary>
    private static void AddFocusAxes(VisualAnalysisResult result, HookImageDescriptor descriptor, HookSceneHeuristicSet heuristics, VisualTargetMap targets, VisualEvidenceMap? evidence)
    {
        // A subject coordinate of 0 or below is treated as absent and replaced with the frame
        // centre, 0.5.
        double subjectX = descriptor.SubjectX > 0 ? descriptor.SubjectX : 0.5;
        double subjectY = descriptor.SubjectY > 0 ? descriptor.SubjectY : 0.5;

        if (targets.RevealRegion is not null)
        {
            result.FocusAxes.Add(FocusAxisHint.Create(
                subjectX,
                subjectY,
                targets.RevealRegion.CenterX,
                targets.RevealRegion.CenterY,
                Math.Max(0.35, heuristics.BrightHotspotScore),
                "Subject to reveal hotspot"));
        }

        if (targets.DoorwayThresholdRegion is not null)
        {
            result.FocusAxes.Add(FocusAxisHint.Create(
                subjectX,
                subjectY,
                targets.DoorwayThresholdRegion.CenterX,
                targets.DoorwayThresholdRegion.CenterY,
                Math.Max(0.35, heuristics.CenterVerticalPortalScore),
                "Subject to threshold"));
        }

        if (targets.ReflectionRegion is not null)
        {
            result.FocusAxes.Add(FocusAxisHint.Create(
                subjectX,
                subjectY,
                targets.ReflectionRegion.CenterX,
                targets.ReflectionRegion.CenterY,
                Math.Max(0.30, heuristics.ReflectionBandScore),
                "Subject to reflection band"));
        }

        // The property pattern also checks that the feature line is not null. This axis uses the
        // line's own endpoints instead of the subject position.
        if (evidence?.HasRealEvidence == true && evidence.PrimaryFeatureLine is { } line)
        {
            result.FocusAxes.Add(FocusAxisHint.Create(
                line.StartX,
                line.StartY,
                line.EndX,
                line.EndY,
                Math.Max(0.34, line.Confidence),
                "Real visual-evidence feature line"));
        }
    }

    /// <summary>
    /// Copies the centre, size, confidence and label of an evidence region into a region of the
    /// given filmic kind.
    /// </summary>
    private static NormalizedRegion ToFilmicRegion(VisualEvidenceRegion region, FilmicTargetRegionKind kind)
    {
        return NormalizedRegion.Create(
            kind,
            region.CenterX,
            region.CenterY,
            region.Width,
            region.Height,
            region.Confidence,
            region.Label,
            false);
    }

    private static double Clamp01(double value)
    {
        return Math.Clamp(value, 0.0, 1.0);
    }
}
