/*
 * Holds the mutable state of one scene in the visual story. The analysis service, the role
 * resolver and the relation analyzer read and write its properties. Every reference-type property
 * starts non-null, and each new instance gets its own NodeId.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class VisualStoryNode
{
    public Guid NodeId { get; set; } = Guid.NewGuid();
    public int SequenceIndex { get; set; }
    public VisualStorySourceKind SourceKind { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string MediaRef { get; set; } = string.Empty;
    public string LegacySlotLabel { get; set; } = string.Empty;
    public double DurationHint { get; set; }
    public VisualAnalysisResult VisualAnalysis { get; set; } = new();
    public VisualEvidenceMap VisualEvidence { get; set; } = new();
    public SceneSemanticProbeResult SemanticScene { get; set; } = new();
    public SceneDramaticRoleDescriptor SceneRole { get; set; } = new();
    public SceneArchetypeDescriptor Archetype { get; set; } = new();
    public string DramaticIntent { get; set; } = string.Empty;
    public RevealGovernanceProfile RevealGovernance { get; set; } = new();
    public List<string> HookSuitability { get; set; } = new();
    public VisualTargetMap VisualTargets { get; set; } = new();
    public List<string> AnimationPotential { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();

    /// <summary>
    /// This checks only that the path text is present. AnalyzeNode also requires that the file
    /// exists.
    /// </summary>
    public bool HasSource => !string.IsNullOrWhiteSpace(SourcePath);

    /// <summary>
    /// With no label, falls back to a one-based name, so SequenceIndex 0 shows as "Node 1".
    /// </summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(LegacySlotLabel) ? $"Node {SequenceIndex + 1}" : LegacySlotLabel;
}
