using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.Core.Media.Evidence;

/// <summary>
/// What was measured in a video clip: the probe values, the sampled motion curve and the action
/// peaks, windows and alignment hints derived from it.
/// </summary>
public sealed class VideoEvidenceProfile
{
    public double DurationSeconds { get; set; }
    public double Fps { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool HasAudio { get; set; }
    public VisualEvidenceMap? RepresentativeVisualEvidence { get; set; }
    public double AverageVisualStrength { get; set; }
    public double AverageMotionPotential { get; set; }
    public double MotionIntensity { get; set; }
    public double AverageActionEnergy { get; set; }
    public double MotionAnalyzerConfidence { get; set; }
    public double LoopSafetyScore { get; set; }
    public double TrimSafetyScore { get; set; }
    public List<double> BestFrameTimeCandidates { get; set; } = new();
    public List<double> LowMotionZonesSeconds { get; set; } = new();
    public List<VideoEvidenceSampleFrame> SampledFrames { get; set; } = new();
    public List<VideoMotionPoint> MotionCurve { get; set; } = new();
    public List<VideoActionPeak> ActionPeaks { get; set; } = new();
    public List<VideoSourceWindowHint> BestSourceWindows { get; set; } = new();
    public List<VideoDropAlignmentHint> DropAlignmentHints { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
}

public sealed class VideoEvidenceSampleFrame
{
    public double TimeSeconds { get; set; }
    public double VisualStrength { get; set; }
    public double MotionPotential { get; set; }
    public double FlashRisk { get; set; }
}

public sealed class VideoMotionPoint
{
    public double TimeSeconds { get; set; }
    public double MotionScore { get; set; }
    public double Confidence { get; set; }
}

public sealed class VideoActionPeak
{
    public double TimeSeconds { get; set; }
    public double Strength { get; set; }
    public double Confidence { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class VideoSourceWindowHint
{
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double Score { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class VideoDropAlignmentHint
{
    public double ActionPeakSeconds { get; set; }
    public double PreferredSourceInSeconds { get; set; }
    public double Confidence { get; set; }
    public string Reason { get; set; } = string.Empty;
}
