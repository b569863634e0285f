namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>A source window remembered with a feedback signal, for the local ranker.</summary>
public sealed class BeatMusicRankerMemoryWindow
{
    public string SourcePath { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string SemanticKey { get; set; } = string.Empty;
    public string SemanticBundle { get; set; } = string.Empty;
    public double SourceStartSeconds { get; set; }
    public double SourceEndSeconds { get; set; }
    public double Score { get; set; }
    public double LoopRisk { get; set; }
    public double FlashRisk { get; set; }
    public double SemanticImpactScore { get; set; }
    public double SemanticActionScore { get; set; }
    public double SemanticSubjectScore { get; set; }
}
