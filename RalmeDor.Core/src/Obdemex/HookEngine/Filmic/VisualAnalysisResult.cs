/*
 * Holds the result of analysing one node's image: likelihood scores, evidence values copied from a
 * full-frame snapshot, hint lists, regions, focus axes, a summary and diagnostics.
 * VisualSceneAnalysisService fills it. The role resolver and the sequence relation analyzer read
 * its likelihoods and Confidence.
 */
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class VisualAnalysisResult
{
    public bool PrimarySubjectDetected { get; set; }
    public double DepthEstimate { get; set; }
    public double SymmetryEstimate { get; set; }
    public NormalizedPoint VanishingPointEstimate { get; set; } = new();
    public double ReflectionLikelihood { get; set; }
    public double WaterSurfaceLikelihood { get; set; }
    public double CorridorLikelihood { get; set; }
    public double FaceLikelihood { get; set; }
    public double Confidence { get; set; }
    /// <summary>
    /// True only when the node's evidence map reported real evidence. Otherwise the Evidence*
    /// values below stay 0.
    /// </summary>
    public bool UsedRealVisualEvidence { get; set; }
    public double EvidenceEdgeEnergy { get; set; }
    public double EvidenceBrightLineScore { get; set; }
    public double EvidenceDarkPocketScore { get; set; }
    public double EvidenceFlowScore { get; set; }
    public double EvidenceFeatureSupport { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so the analysis service can append to them directly.
    /// </summary>
    public List<string> SubjectTypeHints { get; set; } = new();
    public List<string> ThreatTypeHints { get; set; } = new();
    public List<NormalizedRegion> NegativeSpaceRegions { get; set; } = new();
    public List<NormalizedRegion> ContrastHotspots { get; set; } = new();
    public List<NormalizedRegion> SilhouetteRegions { get; set; } = new();
    public List<FocusAxisHint> FocusAxes { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public List<string> Diagnostics { get; set; } = new();
}
