namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>
/// One source window of a remix candidate: where it sits on the timeline, which part of the
/// source it plays, and the evidence and semantic scores it was chosen by.
/// </summary>
public sealed class BeatMusicCandidateSourceWindow
{
    public string CandidateId { get; set; } = string.Empty;
    public string SlotLabel { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public double TimelineStartSeconds { get; set; }
    public double TimelineEndSeconds { get; set; }
    public double SourceStartSeconds { get; set; }
    public double SourceEndSeconds { get; set; }
    public double Score { get; set; }
    public double LoopRisk { get; set; }
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.5;
    public double FlashRisk { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string SemanticKey { get; set; } = string.Empty;
    public string SemanticBundle { get; set; } = string.Empty;
    public double SemanticImpactScore { get; set; }
    public double SemanticActionScore { get; set; }
    public double SemanticSubjectScore { get; set; }
    public double SemanticBoringScore { get; set; }
    public double SemanticConfidence { get; set; }
    public bool SemanticModelBacked { get; set; }
}
