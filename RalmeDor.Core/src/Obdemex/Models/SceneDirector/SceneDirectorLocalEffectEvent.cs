/*
 * A LocalEffect-kind timeline event that names an effect and carries numeric and string parameters
 * by name. It can also hold an optional toy, behavior and target, a preview mode that defaults to
 * Proxy, an adjustment stack, and an optional parent event id.
 */
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorLocalEffectEvent : SceneDirectorEventBase
{
    public string EffectId { get; set; } = string.Empty;
    
    /// <summary>
    /// Each instance starts with its own empty dictionaries; keys are parameter names.
    /// </summary>
    public Dictionary<string, double> NumericParams { get; set; } = new();
    public Dictionary<string, string> StringParams { get; set; } = new();
    
    public string? ToyId { get; set; }
    public string? BehaviorId { get; set; }
    
    public SceneDirectorPreviewQualityHint PreviewMode { get; set; } = SceneDirectorPreviewQualityHint.Proxy;
    public bool UsesSimplifiedLivePreview { get; set; } = true;
    
    public SceneDirectorTargetBinding? TargetBinding { get; set; }

    public SceneDirectorAdjustmentStack AdjustmentStack { get; set; } = new();

    /// <summary>
    /// The video segment a beat effect is attached to, when it has one.
    /// </summary>
    public Guid? ParentEventId { get; set; }

    public SceneDirectorLocalEffectEvent()
    {
        Kind = SceneDirectorEventKind.LocalEffect;
    }
}
