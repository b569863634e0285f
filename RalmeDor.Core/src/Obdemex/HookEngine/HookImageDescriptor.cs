namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Measures of one still image (or the average of a cluster of images). Positions are
/// normalized frame fractions and every score is a 0..1 ratio. Exists is false when the image
/// could not be read, and every measure is then zero.
/// </summary>
public sealed class HookImageDescriptor
{
    public string Path { get; set; } = string.Empty;
    public bool Exists { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double AspectRatio { get; set; }
    public double AverageLuma { get; set; }
    public double Contrast { get; set; }
    public double EdgeDensity { get; set; }
    public double CenterEnergy { get; set; }
    public double DarkEdgeCoverage { get; set; }
    public double LowDetailRegionRatio { get; set; }
    public double SubjectX { get; set; } = 0.5;
    public double SubjectY { get; set; } = 0.5;
    public double LeftEnergy { get; set; }
    public double RightEnergy { get; set; }
    public double TopEnergy { get; set; }
    public double BottomEnergy { get; set; }
    public double SymmetryScore { get; set; }
    public double ReflectionOpportunity { get; set; }
    public double DepthOpportunity { get; set; }
    public double LeakSurface { get; set; }
    public double FacePresenceProxy { get; set; }
    public double EyeFocusProxy { get; set; }
}
