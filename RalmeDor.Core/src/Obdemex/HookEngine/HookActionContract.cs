/*
 * Holds the data a hook plan is made of: timed action events, target wishes, scored strategy
 * hypotheses, and one contract that gathers them with its confidence, decisiveness, risks and
 * forbidden readings. Most members are plain settable properties. The computed members turn that
 * data into display summaries and flags. FindPrimaryEvent picks one event of a given kind from the
 * contract's event list.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookActionEvent
{
    public HookActionKind ActionKind { get; set; }
    public string Text { get; set; } = string.Empty;
    public string CueText { get; set; } = string.Empty;
    public HookTargetWishKind TargetWish { get; set; }
    public string ZoneHint { get; set; } = "Build";
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string Reason { get; set; } = string.Empty;
    public double Importance { get; set; }
    public bool IsCoupled { get; set; }

    /// <summary>
    /// Times show one decimal and importance two, for example "ActionKind → TargetWish @ 1.2-3.4s •
    /// 0.75".
    /// </summary>
    public string Summary => $"{ActionKind} → {TargetWish} @ {StartSeconds:0.0}-{EndSeconds:0.0}s • {Importance:0.00}";
}

public sealed class HookTargetWish
{
    public HookTargetWishKind Kind { get; set; }
    public double Confidence { get; set; }
    public bool RequiresDetection { get; set; } = true;
    public string Reason { get; set; } = string.Empty;
    public string Summary => $"{Kind} {Confidence:0.00} • {Reason}";
}

public sealed class HookHypothesis
{
    public HookStrategyFamily Family { get; set; }
    public string Summary { get; set; } = string.Empty;
    public double Score { get; set; }
    public string Why { get; set; } = string.Empty;
    public string RejectedReason { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
    /// <summary>
    /// A hypothesis counts as rejected only when RejectedReason holds non-whitespace text; an empty
    /// or blank reason leaves it active.
    /// </summary>
    public bool IsRejected => !string.IsNullOrWhiteSpace(RejectedReason);
    public string LegacyHookLabel { get; set; } = string.Empty;
}

public sealed class HookActionContract
{
    public string Summary { get; set; } = string.Empty;
    public string PrimarySceneReading { get; set; } = string.Empty;
    public HookStrategyFamily PrimaryFamily { get; set; }
    public double Confidence { get; set; }
    public double Decisiveness { get; set; }
    /// <summary>
    /// The comparison is strict, so a decisiveness of exactly 0.18 is not low, while 0.17 is.
    /// </summary>
    public bool LowDecisiveness => Decisiveness < 0.18;
    public HookNarrativeWindows NarrativeWindows { get; set; }
    public RalmeDor.Core.Obdemex.SceneUnderstanding.SceneUnderstandingPlan? SceneUnderstandingPlan { get; set; }
    public HookDeliveryContract? DeliveryContract { get; set; }
    public List<HookActionEvent> Events { get; set; } = new();
    public List<HookTargetWish> TargetWishes { get; set; } = new();
    public List<HookRiskFlag> Risks { get; set; } = new();
    public List<HookHypothesis> Hypotheses { get; set; } = new();
    public List<string> ForbiddenInterpretations { get; set; } = new();
    public bool HasActionEvents => Events.Count > 0;
    /// <summary>
    /// Among events of the given kind, the highest Importance wins and ties go to the earliest
    /// StartSeconds; returns null when no event matches.
    /// </summary>
    public HookActionEvent? FindPrimaryEvent(HookActionKind kind)
        => Events.Where(x => x.ActionKind == kind).OrderByDescending(x => x.Importance).ThenBy(x => x.StartSeconds).FirstOrDefault();
}
