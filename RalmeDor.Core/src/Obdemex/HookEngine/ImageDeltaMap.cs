/*
 * Records how framing and tension change between two nodes of a route as signed shifts, along with
 * what must stay hidden and what is promised; Summary gives a one-line readout.
 */
namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Описывает переход между двумя кадрами (image_nodes) внутри одного route.
/// </summary>
public sealed class ImageDeltaMap
{
    public int FromNodeIndex { get; set; }
    public int ToNodeIndex { get; set; }
    public string FromLabel { get; set; } = string.Empty;
    public string ToLabel { get; set; } = string.Empty;
    public string RelationTag { get; set; } = string.Empty;
    public double SubjectScaleShift { get; set; }
    public double ThreatExplicitnessShift { get; set; }
    public double EnergyConcentrationShift { get; set; }
    public double ViewerCertaintyShift { get; set; }
    public double FaceDominanceShift { get; set; }
    public string EnvironmentState { get; set; } = string.Empty;
    public bool HiddenUntilPayoff { get; set; }
    public string MustRemainHidden { get; set; } = string.Empty;
    public string PromiseToKeep { get; set; } = string.Empty;

    /// <summary>
    /// The format signs nonzero values and prints zero without a sign, so 0.25 shows as +0.25 and 0
    /// as 0.00; only three of the five shifts appear.
    /// </summary>
    public string Summary =>
        $"{FromNodeIndex}->{ToNodeIndex} {RelationTag} subject={SubjectScaleShift:+0.00;-0.00;0.00} threat={ThreatExplicitnessShift:+0.00;-0.00;0.00} certainty={ViewerCertaintyShift:+0.00;-0.00;0.00}";
}
