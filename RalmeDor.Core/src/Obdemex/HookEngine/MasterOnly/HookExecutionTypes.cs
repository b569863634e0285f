/*
 * Holds the settings for executing a hook plan: one class of prohibition flags and one plan
 * object. The plan carries scene timing windows, the delivery pack, allowed class lists, a remap
 * policy, per-node segments with visual evidence, and summary text. Neither class checks or
 * enforces anything; callers fill in the values. The plan's ordered-segment view and its summary
 * string are rebuilt from the current state each time they are read.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

/// <summary>
/// Every flag defaults to true, so a new instance forbids all listed behaviours until a caller
/// clears one.
/// </summary>
public sealed class HookExecutionForbiddenRules
{
    public bool ForbidBeatDerivedWindows { get; set; } = true;
    public bool ForbidLegacyStartMidEndRouting { get; set; } = true;
    public bool ForbidSemanticFamilyReinterpretation { get; set; } = true;
    public bool ForbidSilentFallback { get; set; } = true;
    public bool ForbidHydratingBeatStructureBackIntoStory { get; set; } = true;
    public bool ForbidTailNodeRelapse { get; set; } = true;

    /// <summary>
    /// Prints flags as short label=value pairs in a fixed order, joined by "; ".
    /// </summary>
    public override string ToString() =>
        $"BeatDerived={ForbidBeatDerivedWindows}; LegacyKeys={ForbidLegacyStartMidEndRouting}; SemanticReinterpret={ForbidSemanticFamilyReinterpretation}; SilentFallback={ForbidSilentFallback}; TailRelapse={ForbidTailNodeRelapse}";
}

public sealed class HookExecutionPlan
{
    public string PlanId { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public int OrderedNodeCount { get; set; }
    public double TotalDurationSeconds { get; set; }
    public double SceneAHoldStartSeconds { get; set; }
    public double SceneAHoldEndSeconds { get; set; }
    public double RevealABStartSeconds { get; set; }
    public double RevealABEndSeconds { get; set; }
    /// <summary>
    /// This count is stored apart from SceneBBuildSteps; nothing here keeps the two in step.
    /// </summary>
    public int SceneBBuildStepCount { get; set; }
    public List<HookExecutionSegmentRole> SceneBBuildSteps { get; set; } = [];
    public double RevealBCStartSeconds { get; set; }
    public double RevealBCEndSeconds { get; set; }
    public double SceneCPayoffStartSeconds { get; set; }
    public double SceneCPayoffEndSeconds { get; set; }
    public double TailHoldEndSeconds { get; set; }
    public bool PreHookEnabled { get; set; }
    public HookDeliveryPackId DeliveryPackId { get; set; }
    public HookDeliveryClass PrimaryDeliveryClass { get; set; }
    public List<HookMotionClass> AllowedMotionClasses { get; set; } = [];
    public List<HookAccentClass> AllowedAccentClasses { get; set; } = [];
    public List<HookTransitionClass> AllowedTransitionClasses { get; set; } = [];
    public List<HookLocalAugmentClass> AllowedLocalAugmentClasses { get; set; } = [];
    public HookExecutionForbiddenRules ForbiddenRules { get; set; } = new();
    public HookExecutionRemapPolicy RemapPolicy { get; set; } = new();
    /// <summary>
    /// Defaults to requiring tail coverage and to the HookAuthorityV2 owner unless a caller sets
    /// otherwise.
    /// </summary>
    public bool TailCoverageRequired { get; set; } = true;
    public HookAuthorityOwner ImmutableOwner { get; set; } = HookAuthorityOwner.HookAuthorityV2;
    public List<HookExecutionSegment> Segments { get; set; } = [];
    /// <summary>
    /// Sorts lazily on each enumeration without changing Segments. Ties on start fall back to end
    /// and then to NodeIndex, so segments at 1.0→2.0 and 1.0→1.5 come out with the 1.5 one first.
    /// </summary>
    public IEnumerable<HookExecutionSegment> OrderedSegments =>
        Segments.OrderBy(x => x.StartSeconds).ThenBy(x => x.EndSeconds).ThenBy(x => x.NodeIndex);
    /// <summary>
    /// Keyed by node index; a node with no entry has no visual evidence recorded.
    /// </summary>
    public Dictionary<int, VisualEvidenceMap> VisualEvidenceByNode { get; set; } = [];
    public string SequenceRoutingSummary { get; set; } = string.Empty;
    public string StoryTimingExecutionSummary { get; set; } = string.Empty;
    public List<string> StoryTimingExecutionLines { get; set; } = [];

    /// <summary>
    /// Times print with two decimals in the current culture, so 3.456 shows as 3.46.
    /// </summary>
    public string Summary =>
        $"Owner={ImmutableOwner}; Nodes={OrderedNodeCount}; Delivery={DeliveryPackId}/{PrimaryDeliveryClass}; SceneA={SceneAHoldStartSeconds:0.00}->{SceneAHoldEndSeconds:0.00}; SceneBSteps={SceneBBuildStepCount}; Payoff={SceneCPayoffStartSeconds:0.00}->{SceneCPayoffEndSeconds:0.00}; Tail={TailHoldEndSeconds:0.00}; Routing={SequenceRoutingSummary}";
}
