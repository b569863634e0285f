using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

/// <summary>
/// The filmic read of a whole story sequence: one decision per node, the relations between
/// consecutive nodes and the flattened guidance, motion, transition and reveal policies.
/// </summary>
public sealed class FilmicDecisionContract
{
    public Guid StoryId { get; set; }
    public string SelectedHookStrategy { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public List<FilmicNodeDecision> NodeDecisions { get; set; } = new();
    public List<VisualSequenceRelation> SequenceRelations { get; set; } = new();
    public List<string> FocusGuidance { get; set; } = new();
    public List<string> MotionPolicies { get; set; } = new();
    public List<string> TransitionPolicies { get; set; } = new();
    public List<string> RevealPolicies { get; set; } = new();
    /// <summary>
    /// One entry per node, index-aligned with NodeDecisions.
    /// </summary>
    public List<string> AnimationReadinessHints { get; set; } = new();
    public List<NormalizedRegion> ProtectedZones { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
}

/// <summary>
/// The filmic decision for one visual story node.
/// </summary>
public sealed class FilmicNodeDecision
{
    public Guid NodeId { get; set; }
    public SceneDramaticRoleDescriptor SceneRole { get; set; } = new();
    public SceneArchetypeDescriptor Archetype { get; set; } = new();
    public List<string> HookStrategies { get; set; } = new();
    public List<string> FocusGuidance { get; set; } = new();
    public List<string> MotionPolicies { get; set; } = new();
    public List<string> TransitionPolicies { get; set; } = new();
    public List<NormalizedRegion> ProtectedZones { get; set; } = new();
    public double IntensityFloor { get; set; }
    public double IntensityCeiling { get; set; }
    public List<string> Diagnostics { get; set; } = new();
    public string AnimationReadinessHint { get; set; } = string.Empty;
}
