/*
 * Describes one detected visual target as a box with a confidence and a provider, with a center
 * and radius derived from the box.
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation.Detection;

public sealed class VisualTargetCandidate
{
    public VisualTargetKind Kind { get; set; }
    public double Confidence { get; set; }
    public bool IsHeuristic { get; set; }
    public string SourceProvider { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double CenterX => X + (Width * 0.5);
    public double CenterY => Y + (Height * 0.5);
    /// <summary>
    /// Half the larger side, kept between 0.06 and 0.45; a 0.2 by 0.5 box gives 0.25.
    /// </summary>
    public double Radius => Math.Clamp(Math.Max(Width, Height) * 0.5, 0.06, 0.45);
    public List<string> Notes { get; set; } = new();

    public string BuildSummary()
    {
        return $"{Kind} {Confidence:0.00} via {SourceProvider} @ ({CenterX:0.00},{CenterY:0.00}) r={Radius:0.00}";
    }
}
