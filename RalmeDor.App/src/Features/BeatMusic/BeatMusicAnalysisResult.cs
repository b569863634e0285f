namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Beat map of one song: tempo, counts and the beat, drop and high-energy times in seconds.
/// </summary>
public sealed class BeatMusicAnalysisResult
{
    public int Bpm { get; set; } = 128;
    public int StrongBeatCount { get; set; }
    public int DropCount { get; set; }
    public double DurationSeconds { get; set; }
    public List<double> BeatMarkersSeconds { get; set; } = new();
    public List<double> DropMarkersSeconds { get; set; } = new();
    public List<double> HighEnergyMarkersSeconds { get; set; } = new();
}
