/*
 * Builds the grounding result for one frame from a story node's visual analysis and target map,
 * running the scene analysis service first if the node has no analysis summary. Each confidence
 * comes from a target region, with a fallback to an analysis likelihood or a fixed constant. Map
 * regions become region findings, and derived foreground, payoff, eye, mouth and environment
 * regions are added after them. All regions are then turned into a deduplicated candidate
 * snapshot, which supplies the eye and mouth confidences. The snapshot must therefore be built
 * after every region is added and before those confidences are read.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding.Providers;

public sealed class LocalHeuristicGroundingProvider : IVisionGroundingProvider
{
    /// <summary>
    /// One analysis service instance serves every call on this provider.
    /// </summary>
    private readonly VisualSceneAnalysisService _visualAnalysis = new VisualSceneAnalysisService();

    public VisionGroundingResult Analyze(VisualStoryNode node, string imagePath, int index)
    {
        // A missing node is replaced by a placeholder built from the index and path, with a
        // 1-based slot label.
        if (node == null)
            node = new VisualStoryNode { SequenceIndex = index, SourcePath = imagePath, LegacySlotLabel = $"Image {index + 1}" };

        if (node.VisualAnalysis == null || string.IsNullOrWhiteSpace(node.VisualAnalysis.Summary))
            node = _visualAnalysis.AnalyzeNode(node);

        // Empty defaults keep the rest of the method working when analysis or targets are still
        // null.
        VisualAnalysisResult analysis = node.VisualAnalysis ?? new VisualAnalysisResult();
        VisualTargetMap targets = node.VisualTargets ?? new VisualTargetMap();

        // Fallback chains: threat uses 0.56 when silhouette regions exist and 0.18 otherwise,
        // including a null list. Payoff falls back to the larger of threat and reveal only from
        // the third frame (index 2) on; before that it uses 0.10.
        VisionGroundingResult result = new VisionGroundingResult
        {
            TargetMap = targets,
            WaterSurfaceConfidence = analysis.WaterSurfaceLikelihood,
            FaceConfidence = analysis.FaceLikelihood,
            ReflectionConfidence = analysis.ReflectionLikelihood,
            CorridorConfidence = analysis.CorridorLikelihood,
            ThreatRegionConfidence = targets.ThreatRegion?.Confidence ?? (analysis.SilhouetteRegions?.Count > 0 ? 0.56 : 0.18),
            SubjectZoneConfidence = targets.PrimarySubjectRegion?.Confidence ?? analysis.FaceLikelihood,
            RevealZoneConfidence = targets.RevealRegion?.Confidence ?? targets.ContrastHotspotRegion?.Confidence ?? 0.12,
            PayoffZoneConfidence = targets.PayoffRegion?.Confidence ?? (index >= 2 ? Math.Max(targets.ThreatRegion?.Confidence ?? 0.0, targets.RevealRegion?.Confidence ?? 0.0) : 0.10),
            ForegroundZoneConfidence = targets.PrimarySubjectRegion?.Confidence ?? 0.18,
            BackgroundZoneConfidence = targets.SafeNegativeSpace?.Confidence ?? 0.18,
            ThresholdZoneConfidence = targets.DoorwayThresholdRegion?.Confidence ?? analysis.CorridorLikelihood,
            LightSourceConfidence = targets.ContrastHotspotRegion?.Confidence ?? 0.10,
            HorizonConfidence = targets.WaterSurfaceRegion?.Confidence ?? 0.10
        };

        // AddRegion skips null regions, so only targets the map actually holds become findings.
        AddRegion(result, targets.PrimarySubjectRegion, SceneRegionRoleKind.Subject, "VisualTargetMap");
        AddRegion(result, targets.ThreatRegion, SceneRegionRoleKind.Threat, "VisualTargetMap");
        AddRegion(result, targets.RevealRegion, SceneRegionRoleKind.Reveal, "VisualTargetMap");
        AddRegion(result, targets.PayoffRegion, SceneRegionRoleKind.Payoff, "VisualTargetMap");
        AddRegion(result, targets.SafeNegativeSpace, SceneRegionRoleKind.Background, "VisualTargetMap");
        AddRegion(result, targets.ReflectionRegion, SceneRegionRoleKind.Reflection, "VisualTargetMap");
        AddRegion(result, targets.WaterSurfaceRegion, SceneRegionRoleKind.WaterSurface, "VisualTargetMap");
        AddRegion(result, targets.DoorwayThresholdRegion, SceneRegionRoleKind.Threshold, "VisualTargetMap");
        AddRegion(result, targets.ContrastHotspotRegion, SceneRegionRoleKind.LightSource, "VisualTargetMap");

        // Derived regions go after the map regions; the environment step runs last because it adds
        // its envelope only when no Environment region exists yet.
        AddDerivedForeground(result, targets.PrimarySubjectRegion, targets.ThreatRegion);
        AddDerivedPayoff(result, index, targets.PayoffRegion, targets.ThreatRegion, targets.RevealRegion);
        AddDerivedFaceTargets(result, targets.PrimarySubjectRegion, analysis.FaceLikelihood);
        AddDerivedEnvironment(result);

        result.DetectionSnapshot = BuildSnapshot(result);
        result.EyeConfidence = result.DetectionSnapshot.TryGetBest(VisualTargetKind.Eyes)?.Confidence ?? 0.0;
        result.MouthConfidence = result.DetectionSnapshot.TryGetBest(VisualTargetKind.Mouth)?.Confidence ?? 0.0;
        // A light-source candidate can only raise this value, never lower it.
        result.LightSourceConfidence = Math.Max(result.LightSourceConfidence, result.DetectionSnapshot.TryGetBest(VisualTargetKind.LightSource)?.Confidence ?? 0.0);
        result.Summary = $"subject={result.SubjectZoneConfidence:0.00}; threat={result.ThreatRegionConfidence:0.00}; reveal={result.RevealZoneConfidence:0.00}; payoff={result.PayoffZoneConfidence:0.00}; zones={result.Regions.Count}; candidates={result.DetectionSnapshot.Candidates.Count}";
        result.Diagnostics.Add(result.Summary);
        return result;
    }

    private static void AddRegion(VisionGroundingResult result, NormalizedRegion region, SceneRegionRoleKind role, string source)
    {
        if (result == null || region == null)
            return;

        result.Regions.Add(new VisionRegionFinding
        {
            Role = role,
            Label = region.Label,
            Source = source,
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
            Confidence = region.Confidence
        });
    }

    /// <summary>
    /// Widens the subject, or the threat if there is no subject, by 0.04 on each side, caps each
    /// side at 0.42 and keeps the box inside the frame. Example: X 0.70 and width 0.30 give X 0.66
    /// and width min(0.34, 0.38) = 0.34, ending at 1.0.
    /// </summary>
    private static void AddDerivedForeground(VisionGroundingResult result, NormalizedRegion subject, NormalizedRegion threat)
    {
        NormalizedRegion seed = subject ?? threat;
        if (seed == null)
            return;

        result.Regions.Add(new VisionRegionFinding
        {
            Role = SceneRegionRoleKind.Foreground,
            Label = "Foreground Focus",
            Source = "Derived.Foreground",
            X = Math.Max(0.0, seed.X - 0.04),
            Y = Math.Max(0.0, seed.Y - 0.04),
            Width = Math.Min(1.0 - Math.Max(0.0, seed.X - 0.04), Math.Min(0.42, seed.Width + 0.08)),
            Height = Math.Min(1.0 - Math.Max(0.0, seed.Y - 0.04), Math.Min(0.42, seed.Height + 0.08)),
            Confidence = Math.Max(0.30, seed.Confidence * 0.82),
            IsDerived = true
        });
    }

    /// <summary>
    /// Adds a payoff zone only when the map has none and the frame index is at least 2. It reuses
    /// the threat box, or the reveal box if there is no threat, scaled to 0.88 with a floor of
    /// 0.28; a threat of 0.6 gives 0.528.
    /// </summary>
    private static void AddDerivedPayoff(VisionGroundingResult result, int index, NormalizedRegion payoff, NormalizedRegion threat, NormalizedRegion reveal)
    {
        if (payoff != null)
            return;

        NormalizedRegion seed = index >= 2 ? threat ?? reveal : null;
        if (seed == null)
            return;

        result.Regions.Add(new VisionRegionFinding
        {
            Role = SceneRegionRoleKind.Payoff,
            Label = "Derived Payoff Zone",
            Source = "Derived.Payoff",
            X = seed.X,
            Y = seed.Y,
            Width = seed.Width,
            Height = seed.Height,
            Confidence = Math.Max(0.28, seed.Confidence * 0.88),
            IsDerived = true
        });
    }

    /// <summary>
    /// Needs a subject region and a face likelihood of at least 0.34. Example: subject (0.2, 0.1,
    /// 0.5, 0.6) with face 0.5 gives eyes at X 0.29, Y 0.208, width 0.32, height 0.132 with
    /// confidence 0.42, and a mouth with confidence 0.38.
    /// </summary>
    private static void AddDerivedFaceTargets(VisionGroundingResult result, NormalizedRegion subject, double faceConfidence)
    {
        if (subject == null || faceConfidence < 0.34)
            return;

        result.Regions.Add(new VisionRegionFinding
        {
            Role = SceneRegionRoleKind.Eyes,
            Label = "Derived Eyes",
            Source = "Derived.Face",
            X = subject.X + subject.Width * 0.18,
            Y = subject.Y + subject.Height * 0.18,
            Width = Math.Max(0.06, subject.Width * 0.64),
            Height = Math.Max(0.04, subject.Height * 0.22),
            Confidence = Math.Max(0.30, faceConfidence * 0.84),
            IsDerived = true
        });

        result.Regions.Add(new VisionRegionFinding
        {
            Role = SceneRegionRoleKind.Mouth,
            Label = "Derived Mouth",
            Source = "Derived.Face",
            X = subject.X + subject.Width * 0.24,
            Y = subject.Y + subject.Height * 0.58,
            Width = Math.Max(0.06, subject.Width * 0.52),
            Height = Math.Max(0.04, subject.Height * 0.16),
            Confidence = Math.Max(0.28, faceConfidence * 0.76),
            IsDerived = true
        });
    }

    /// <summary>
    /// The envelope is inset by 0.08 on every side, so it covers the central 84% each way, and its
    /// confidence has a floor of 0.24.
    /// </summary>
    private static void AddDerivedEnvironment(VisionGroundingResult result)
    {
        if (result.Regions.Any(x => x.Role == SceneRegionRoleKind.Environment))
            return;

        result.Regions.Add(new VisionRegionFinding
        {
            Role = SceneRegionRoleKind.Environment,
            Label = "Environment Envelope",
            Source = "Derived.Environment",
            X = 0.08,
            Y = 0.08,
            Width = 0.84,
            Height = 0.84,
            Confidence = Math.Max(0.24, result.BackgroundZoneConfidence),
            IsDerived = true
        });
    }

    private static VisualTargetDetectionSnapshot BuildSnapshot(VisionGroundingResult result)
    {
        VisualTargetDetectionSnapshot snapshot = new VisualTargetDetectionSnapshot();
        snapshot.Diagnostics.Add("Core scene-understanding candidate extraction active.");

        // Threat, Reveal and Payoff roles have no candidate kind and fall to null, so they are
        // left out of the snapshot.
        foreach (VisionRegionFinding region in result.Regions.OrderByDescending(x => x.Confidence))
        {
            VisualTargetCandidate candidate = region.Role switch
            {
                SceneRegionRoleKind.Subject => CreateCandidate(VisualTargetKind.Face, region),
                SceneRegionRoleKind.Eyes => CreateCandidate(VisualTargetKind.Eyes, region),
                SceneRegionRoleKind.Mouth => CreateCandidate(VisualTargetKind.Mouth, region),
                SceneRegionRoleKind.Reflection => CreateCandidate(VisualTargetKind.Reflection, region),
                SceneRegionRoleKind.LightSource => CreateCandidate(VisualTargetKind.LightSource, region),
                SceneRegionRoleKind.Threshold => CreateCandidate(VisualTargetKind.DoorOrWindow, region),
                SceneRegionRoleKind.WaterSurface => CreateCandidate(VisualTargetKind.WaterSurface, region),
                SceneRegionRoleKind.Foreground => CreateCandidate(VisualTargetKind.EnvironmentSurface, region),
                SceneRegionRoleKind.Background => CreateCandidate(VisualTargetKind.EnvironmentSurface, region),
                SceneRegionRoleKind.Environment => CreateCandidate(VisualTargetKind.EnvironmentSurface, region),
                _ => null
            };

            if (candidate != null)
                snapshot.Candidates.Add(candidate);
        }

        // Merges candidates of the same kind whose centers round to the same tenth and keeps the
        // most confident one. For example, two environment surfaces centered near (0.52, 0.48) and
        // (0.46, 0.51) collapse to one.
        snapshot.Candidates = snapshot.Candidates
            .GroupBy(x => new { x.Kind, Cx = Math.Round(x.CenterX, 1), Cy = Math.Round(x.CenterY, 1) })
            .Select(x => x.OrderByDescending(y => y.Confidence).First())
            .ToList();

        snapshot.Diagnostics.Add(snapshot.BuildSummary());
        return snapshot;
    }

    /// <summary>
    /// The region's source, such as "VisualTargetMap" or "Derived.Face", is kept as the provider,
    /// and its label is kept as a note.
    /// </summary>
    private static VisualTargetCandidate CreateCandidate(VisualTargetKind kind, VisionRegionFinding region)
    {
        return new VisualTargetCandidate
        {
            Kind = kind,
            SourceProvider = region.Source,
            Confidence = region.Confidence,
            IsHeuristic = true,
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
            Notes = { region.Label }
        };
    }
}
