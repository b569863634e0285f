namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>An effect remembered with a feedback signal, for the local ranker.</summary>
public sealed class BeatMusicRankerMemoryEffect
{
    public string EffectId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public double TimeSeconds { get; set; }
    public double Intensity { get; set; }
    public double FitScore { get; set; }
}
