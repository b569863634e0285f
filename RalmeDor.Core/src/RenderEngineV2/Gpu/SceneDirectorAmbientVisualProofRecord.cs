namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// The proof flags, hashes and file paths of one ambient effect, copied from its diagnostic record.
/// </summary>
public sealed class SceneDirectorAmbientVisualProofRecord
{
    /// <summary>
    /// Every flag defaults to false, so a record that was never filled reads as having no proof at
    /// all.
    /// </summary>
    public bool RealPixelDeltaReady { get; set; }
    public bool EstimatedDeltaOnly { get; set; }
    public bool PreviewProofAvailable { get; set; }
    public bool FinalProofAvailable { get; set; }
    public bool PreviewFinalPlanMatched { get; set; }
    public bool SegmentBakeTruth { get; set; }
    public bool StrictBakedOutputUsed { get; set; }
    public bool ProofSummaryAvailable { get; set; }
    public bool SourceFrameReady { get; set; }
    public bool BakedFrameReady { get; set; }
    public bool DeltaFrameReady { get; set; }
    public bool MaterialBindingCriticalReady { get; set; }
    public bool DepthSampled { get; set; }
    public bool SupportSampled { get; set; }
    public bool AtlasSampled { get; set; }
    public bool ProtectionSampled { get; set; }
    public double PreviewFinalProofHash { get; set; }
    public double MaterialBindingProofHash { get; set; }
    /// <summary>
    /// The paths default to empty rather than null, so a reader can test them with
    /// string.IsNullOrEmpty without a separate null check.
    /// </summary>
    public string BakedOutputPath { get; set; } = string.Empty;
    public string ProofSummaryPath { get; set; } = string.Empty;
    public string SourceFramePath { get; set; } = string.Empty;
    public string BakedFramePath { get; set; } = string.Empty;
    public string DeltaFramePath { get; set; } = string.Empty;
}
