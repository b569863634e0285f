/*
 * Describes one directed link between two visual story nodes, with its kind, reason, strength,
 * payoff flag and carried-over regions; strings and the target list start empty rather than null.
 */
namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class VisualSequenceRelation
{
    public Guid FromNodeId { get; set; }
    public Guid ToNodeId { get; set; }
    public VisualSequenceRelationKind RelationType { get; set; }
    public string Reason { get; set; } = string.Empty;
    public double Strength { get; set; }
    public bool PayoffDependency { get; set; }
    public List<FilmicTargetRegionKind> CarryoverTargets { get; set; } = new();
    public string EscalationDirection { get; set; } = string.Empty;
}
