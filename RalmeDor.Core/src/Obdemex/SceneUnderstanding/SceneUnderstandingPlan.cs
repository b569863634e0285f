using RalmeDor.Core.Obdemex.HookEngine;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding;

/// <summary>
/// One scene of the three-scene hook: its owners, role, pressure carrier and confidence.
/// </summary>
public sealed class SceneUnderstandingPhasePlan
{
    public string Label { get; set; } = string.Empty;
    public string PrimaryOwnerTag { get; set; } = string.Empty;
    public string SecondaryOwnerTag { get; set; } = string.Empty;
    public string RoleTag { get; set; } = string.Empty;
    public string PressureCarrierTag { get; set; } = string.Empty;
    public double Pressure { get; set; }
    public double OwnerConfidence { get; set; }
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Data record of a scene-understanding result. It holds no logic apart from the compact summary.
/// </summary>
public sealed class SceneUnderstandingPlan
{
    public bool IsAvailable { get; set; }
    public bool OwnerLocked { get; set; }
    public SceneUnderstandingTheme PrimaryTheme { get; set; }
    public HookStrategyFamily PreferredStrategyFamily { get; set; }
    public double Confidence { get; set; }
    public double ScenePackConfidence { get; set; }
    public SceneArcType ArcType { get; set; }
    public int SequenceNodeCount { get; set; }
    /// <summary>
    /// Has no initializer, so this is null until it is assigned.
    /// </summary>
    public SceneArcPlan SceneArcPlan { get; set; }
    /// <summary>
    /// Reads SceneA, SceneB and SceneC directly. Setting any of them to null makes this throw.
    /// </summary>
    public string BuildCompactSummary() => $"Theme={PrimaryTheme}; Arc={ArcType}; Strategy={PreferredStrategyFamily}; Nodes={SequenceNodeCount}; A={SceneA.PrimaryOwnerTag}/{SceneA.SecondaryOwnerTag}; B={SceneB.PrimaryOwnerTag}/{SceneB.SecondaryOwnerTag}; C={SceneC.PrimaryOwnerTag}/{SceneC.SecondaryOwnerTag}; Locked={OwnerLocked}; Confidence={Confidence:0.00}; Pack={ScenePackConfidence:0.00}";
    public string ControllerVersion { get; set; } = "SceneController.v1";
    /// <summary>
    /// These three switches default to true, so a freshly built plan carries them set.
    /// </summary>
    public bool ForceExecutionOnly { get; set; } = true;
    public bool AllowWeakEvidenceVisibleCarry { get; set; } = true;
    public bool NoPolicyOverride { get; set; } = true;
    public string ModelsSummary { get; set; } = string.Empty;
    public string DetectionSummary { get; set; } = string.Empty;
    public string ThemeSummary { get; set; } = string.Empty;
    public string ScenePackSummary { get; set; } = string.Empty;
    public string RolePlanSummary { get; set; } = string.Empty;
    public string PressurePlanSummary { get; set; } = string.Empty;
    public string ArcSummary { get; set; } = string.Empty;
    public string DeltaSummary { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Both transitions default to the same effect id. The accent and payoff effects default to
    /// empty.
    /// </summary>
    public string PreHookEffectId { get; set; } = "VS|Motion.CineHookPulse";
    public string Transition12EffectId { get; set; } = "VS|Transition.CineThreeStageGate";
    public string Transition23EffectId { get; set; } = "VS|Transition.CineThreeStageGate";
    public string Beat1AccentEffectId { get; set; } = string.Empty;
    public string Beat2AccentEffectId { get; set; } = string.Empty;
    public string PayoffEffectId { get; set; } = string.Empty;
    /// <summary>
    /// Each scene starts with a labelled, non-null plan, so the summary works on a new instance.
    /// </summary>
    public SceneUnderstandingPhasePlan SceneA { get; set; } = new() { Label = "SceneA" };
    public SceneUnderstandingPhasePlan SceneB { get; set; } = new() { Label = "SceneB" };
    public SceneUnderstandingPhasePlan SceneC { get; set; } = new() { Label = "SceneC" };
    public List<string> Diagnostics { get; set; } = new();
}
