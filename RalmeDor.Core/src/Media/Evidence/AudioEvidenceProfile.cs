using System.Collections.Generic;

namespace RalmeDor.Core.Media.Evidence;

/// <summary>
/// Beat analysis of an audio file: tempo, beat markers with their strengths, and drop and
/// high-energy times.
/// </summary>
public sealed class AudioEvidenceProfile
{
    public double DurationSeconds { get; set; }
    public int Bpm { get; set; }
    public double Confidence { get; set; }
    public bool FallbackUsed { get; set; }
    public string Analyzer { get; set; } = string.Empty;
    public List<AudioEvidenceBeatMarker> BeatMarkers { get; set; } = new();
    public List<double> DropMarkersSeconds { get; set; } = new();
    public List<double> HighEnergyMarkersSeconds { get; set; } = new();
}

public sealed class AudioEvidenceBeatMarker
{
    public double TimeSeconds { get; set; }
    public double Energy { get; set; }
    public double CutStrength { get; set; }
    public double EffectStrength { get; set; }
    public bool IsDrop { get; set; }
    public double Confidence { get; set; }
}
