/*
 * Defines the mutable data holders that a hook generation run fills and the engine state keeps.
 * HookRunResult gathers one run's output: the HookTimingDescriptor, scores, descriptors and a list
 * of HookSuggestion, each of which wraps a HookPlan. HookEngineState keeps user settings together
 * with the last suggestion list, the selected index and the applied plan. Its HasAppliedMasterPlan
 * flag comes from the applied plan's IsMasterExecutionPlan. Members marked JsonIgnore are computed
 * views or runtime flags, so System.Text.Json neither writes nor reads them.
 */
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Holds two sets of beat times for one run: the optional existing ones and the suggested ones.
/// Alongside them it keeps the early-section scores, the timing windows and a text reason for each
/// suggested beat.
/// </summary>
public sealed class HookTimingDescriptor
{
    public double AudioDurationSeconds { get; set; }
    public bool HasVoiceover { get; set; }

    /// <summary>
    /// The existing beats are nullable, so a missing value stays null rather than being read as
    /// zero. The suggested beats below are plain doubles and start at 0.
    /// </summary>
    public double? ExistingBeat1Seconds { get; set; }
    public double? ExistingBeat2Seconds { get; set; }
    public double? ExistingBeat3Seconds { get; set; }

    public double SuggestedBeat1Seconds { get; set; }
    public double SuggestedBeat2Seconds { get; set; }
    public double SuggestedBeat3Seconds { get; set; }

    public double HookCompressionScore { get; set; }
    public double EarlyAudioPeakScore { get; set; }
    public double EarlySpeechEnergyScore { get; set; }
    public double EarlyNarrativeImportanceScore { get; set; }

    /// <summary>
    /// These two flags only record which timing path was taken; nothing in this type checks them
    /// against the window fields.
    /// </summary>
    public bool CueDrivenTimingUsed { get; set; }
    public bool UsedNarrationTimingMap { get; set; }
    /// <summary>
    /// Each window stays null until it is assigned, so readers must handle a missing window.
    /// </summary>
    public TimingWindow? PreHookWindow { get; set; }
    public TimingWindow? Beat1Window { get; set; }
    public TimingWindow? Beat2Window { get; set; }
    public TimingWindow? Beat3Window { get; set; }
    public TimingWindow? Reveal12Window { get; set; }
    public TimingWindow? Reveal23Window { get; set; }
    public TimingWindow? PayoffLockWindow { get; set; }
    public TimingConfidenceLevel TimingConfidenceLevel { get; set; }

    /// <summary>
    /// The reasons start as empty strings, not null, so they can be concatenated or displayed
    /// without null checks.
    /// </summary>
    public string Beat1Reason { get; set; } = string.Empty;
    public string Beat2Reason { get; set; } = string.Empty;
    public string Beat3Reason { get; set; } = string.Empty;
}

/// <summary>
/// Plan is created with a new HookPlan, so a fresh suggestion never has a null Plan unless a caller
/// assigns null.
/// </summary>
public sealed class HookSuggestion
{
    public int Rank { get; set; }
    public HookPlan Plan { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public string IntensityBadge { get; set; } = string.Empty;
    public string BeatSummary { get; set; } = string.Empty;
    public string DecisionSummary { get; set; } = string.Empty;
}

/// <summary>
/// The nullable contract and decision members stay null until a stage assigns them. The descriptors
/// and lists start as new instances, so callers can add diagnostics, suggestions or story nodes
/// without creating the container first.
/// </summary>
public sealed class HookRunResult
{
    public HookActionContract? ActionContract { get; set; }
    public NarrationTimingMap? NarrationTiming { get; set; }
    public string? TimingSourceSummary { get; set; }
    public FilmicDecisionContract? FilmicDecision { get; set; }
    public bool UsedSequenceBootstrap { get; set; }
    public HookAuthorityDecision? AuthorityDecision { get; set; }
    public RetentionEvaluationResult? RetentionEvaluation { get; set; }
    public HookPlan? SelectedPlan { get; set; }
    public HookEngineContext Context { get; set; } = new();
    public HookScoreSet Scores { get; set; } = new();
    public HookImageDescriptor Image1 { get; set; } = new();
    public HookImageDescriptor Image2 { get; set; } = new();
    public HookImageDescriptor Image3 { get; set; } = new();
    public HookNarrativeDescriptor Narrative { get; set; } = new();
    public HookTimingDescriptor Timing { get; set; } = new();
    public List<VisualStoryNode> StoryNodes { get; set; } = new();
    public List<HookSuggestion> Suggestions { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
    public List<string> RejectedStrategies { get; set; } = new();
    /// <summary>
    /// The internal setter means only code in the same assembly can assign this value. HookPlan has
    /// a public property with the same name.
    /// </summary>
    public string DiagnosticLogSummary { get; internal set; } = string.Empty;
}

/// <summary>
/// Persisted per-session engine settings together with the results of the last run.
/// </summary>
public sealed class HookEngineState
{
    public HookMode Mode { get; set; }
    /// <summary>
    /// The boolean defaults are asymmetric. MicroLifeEnabled, KeepManualTiming and AvoidHardCuts
    /// start true, while KeepManualRevealStructure and LockHookType start false.
    /// </summary>
    public bool MicroLifeEnabled { get; set; } = true;
    public HookIntensityPreference IntensityPreference { get; set; } = HookIntensityPreference.Medium;
    public bool KeepManualTiming { get; set; } = true;
    public bool KeepManualRevealStructure { get; set; }
    public bool AvoidHardCuts { get; set; } = true;
    public bool LockHookType { get; set; }
    /// <summary>
    /// LockedHookType is nullable and independent of LockHookType; nothing here keeps the two
    /// consistent.
    /// </summary>
    public HookType? LockedHookType { get; set; }

    /// <summary>
    /// The initializer reads the feature gate when the object is constructed. During
    /// System.Text.Json deserialization a stored value, when present, is assigned after this and
    /// replaces it.
    /// </summary>
    public bool UseStoryTimingUnitV1 { get; set; } = StoryTimingUnitFeatureGate.IsStoryTimingUnitV1Enabled;

    /// <summary>
    /// The default -1 is outside any valid index of Suggestions, so a fresh state refers to no
    /// entry.
    /// </summary>
    public int SelectedSuggestionIndex { get; set; } = -1;
    public DateTime? LastRunUtc { get; set; }
    public string? LastPreviewPath { get; set; }
    public string? LastPreviewError { get; set; }
    /// <summary>
    /// LastPreviewFresh is a stored flag; nothing in this type updates it when the plan hashes
    /// change.
    /// </summary>
    public bool LastPreviewFresh { get; set; }
    public string LastPlanHash { get; set; } = string.Empty;
    public string LastPreviewPlanHash { get; set; } = string.Empty;
    public HookPlan? AppliedPlan { get; set; }
    public List<HookSuggestion> Suggestions { get; set; } = new();

    /// <summary>
    /// Because it is ignored by JSON, IsGenerating is always false on a freshly deserialized state.
    /// </summary>
    [JsonIgnore]
    public bool IsGenerating { get; set; }

    /// <summary>
    /// Yields false when AppliedPlan is null. Otherwise it forwards to the plan, which requires
    /// both the authority lock and an execution plan.
    /// </summary>
    [JsonIgnore]
    public bool HasAppliedMasterPlan => AppliedPlan?.IsMasterExecutionPlan ?? false;
}

/// <summary>
/// Describes a complete hook: the hook type, beat times and durations, motion and micro-life
/// amounts, anchors, effect ids and diagnostic summaries. It can also carry an optional
/// HookExecutionPlan, which the computed flags below use to choose between master and compatibility
/// behaviour.
/// </summary>
public sealed class HookPlan
{
    public HookType HookType { get; set; }

    public double PersistentMicroLifeAmount { get; set; }
    public double RevealMicroLifeAmount { get; set; }
    public double PayoffMicroLifeAmount { get; set; }
    public double ConfidenceScore { get; set; }
    public double RetentionPotentialScore { get; set; }

    /// <summary>
    /// The three beat times are also formatted by BeatSummary and are the fields that
    /// CanUseCompatibilityBeatFields gates.
    /// </summary>
    public double Beat1Seconds { get; set; }
    public double Beat2Seconds { get; set; }
    public double Beat3Seconds { get; set; }
    public HookNarrativeWindows? NarrativeWindows { get; set; }
    public double Beat3EffectDurationSeconds { get; set; }
    public double PreHookDurationSeconds { get; set; }
    public double DirectorMotionStrength { get; set; }
    public double DirectorMotionNoiseScale { get; set; }
    public double DirectorMotionSpeed { get; set; }
    public double TeaseIntensity { get; set; }
    public double RevealIntensity { get; set; }
    public double PayoffIntensity { get; set; }
    public double DecisivenessScore { get; set; }
    public bool MonsterPayoffSignatureEnabled { get; set; }
    public RalmeDor.Core.Obdemex.SceneUnderstanding.SceneUnderstandingPlan? SceneUnderstandingPlan { get; set; }
    public SceneArcPlan? SceneArcPlan { get; set; }
    public int FilmicProtectedZoneCount { get; set; }
    public int FilmicLateRevealZoneCount { get; set; }
    public double FilmicConfidenceScore { get; set; }

    // Authority/retention fields.
    public bool HookAuthorityLocked { get; set; }
    public bool ForbidDownstreamSyntheticMeaning { get; set; }
    public bool ForbidLegacySemanticFallback { get; set; }
    public bool SequenceScaleReady { get; set; }
    public double RetentionComplianceScore { get; set; }
    public bool RetentionCompliancePassed { get; set; }

    /// <summary>
    /// The delivery contract is nullable. The pack id and class are enum values and take their zero
    /// value when unset.
    /// </summary>
    public RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryContract? DeliveryContract { get; set; }
    public RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryPackId DeliveryPackId { get; set; }
    public RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryClass PrimaryDeliveryClass { get; set; }
    public double SceneAHoldMinSeconds { get; set; }
    public bool RequireSceneBStaging { get; set; }

    // Wish 2 + Wish 7: master runtime truth and delivery truth.
    public RalmeDor.Core.Obdemex.HookEngine.MasterOnly.HookExecutionPlan? HookExecutionPlan { get; set; }

    /// <summary>
    /// Checks only whether the execution plan exists; the authority lock is ignored here.
    /// </summary>
    [JsonIgnore]
    public bool HasExecutionPlan => HookExecutionPlan != null;

    /// <summary>
    /// Both conditions are required. For example, HookAuthorityLocked = true with HookExecutionPlan
    /// = null gives false, and so does an execution plan without the lock.
    /// </summary>
    [JsonIgnore]
    public bool IsMasterExecutionPlan => HookAuthorityLocked && HookExecutionPlan != null;

    /// <summary>
    /// CompatibilityBeatFieldsOnly defaults to true and HookExecutionPlan to null, so a new plan
    /// reports true. Attaching an execution plan turns it false even while the flag stays true.
    /// </summary>
    [JsonIgnore]
    public bool CanUseCompatibilityBeatFields => CompatibilityBeatFieldsOnly && HookExecutionPlan == null;

    /// <summary>Which timeline truth this plan models (master vs compatibility export path).</summary>
    [JsonIgnore]
    public string RuntimeTruthSummary =>
        HookExecutionPlan == null
            ? "CompatibilityBeatFields"
            : $"HookExecutionPlan:{HookExecutionPlan.ImmutableOwner}/{HookExecutionPlan.DeliveryPackId}/{HookExecutionPlan.PrimaryDeliveryClass}";

    /// <summary>
    /// Each beat uses the format "0.0", so Beat1Seconds = 3.0 and Beat2Seconds = 2.44 give "B1 3.0s
    /// • B2 2.4s • …".
    /// </summary>
    [JsonIgnore]
    public string BeatSummary => $"B1 {Beat1Seconds:0.0}s • B2 {Beat2Seconds:0.0}s • B3 {Beat3Seconds:0.0}s";

    /// <summary>
    /// Prefers the arc plan's compact summary and falls back to the scene understanding plan's
    /// ArcSummary. If both are null the result is an empty string.
    /// </summary>
    [JsonIgnore]
    public string PhasePlanSummary =>
        SceneArcPlan?.BuildCompactSummary()
        ?? SceneUnderstandingPlan?.ArcSummary
        ?? string.Empty;

    public string Explanation { get; set; } = string.Empty;
    public bool MicroLifeEnabled { get; set; } = true;
    public string SequenceFamily { get; set; } = string.Empty;
    public string PersistentMicroLifeProfileId { get; set; } = string.Empty;
    public string RevealMicroLifeProfileId { get; set; } = string.Empty;
    public string PayoffMicroLifeProfileId { get; set; } = string.Empty;

    /// <summary>
    /// Every anchor group below defaults its X and Y to 0.50. They differ only in their default
    /// radii: 0.18 here and for the accent, 0.22 for motion and Reveal23, and 0.20 for Reveal12.
    /// </summary>
    public double SecondaryAnchorX { get; set; } = 0.50;
    public double SecondaryAnchorY { get; set; } = 0.50;
    public double SecondaryAnchorRadius { get; set; } = 0.18;
    public double TransitionSoftness { get; set; } = 0.58;
    public double TargetPresenceBias { get; set; } = 0.20;
    public double SourceDriftAmount { get; set; } = 0.05;
    public double DestinationDriftAmount { get; set; } = 0.10;
    public double PersistentParticleAmount { get; set; } = 0.18;
    public double PersistentLightingPulseAmount { get; set; } = 0.08;
    public double PersistentShadowBreathAmount { get; set; } = 0.10;
    public double RevealCarryOverAmount { get; set; } = 0.76;
    public double PayoffCarryOverAmount { get; set; } = 0.66;
    public double AnchorInheritance { get; set; } = 0.80;
    public double TransitionMotionBoost { get; set; } = 0.18;

    public HookConfidenceState ConfidenceState { get; set; } = HookConfidenceState.Medium;
    public string OpeningIntensity { get; set; } = string.Empty;
    public string RevealCurve { get; set; } = string.Empty;
    public string MotionStyle { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the other text fields, which start empty, StartOwnership and RevealTarget start with
    /// descriptive default text.
    /// </summary>
    public string StartOwnership { get; set; } = "Sequence opening anchor";
    public string RevealTarget { get; set; } = "Sequence reveal window";
    public string MotionEffectId { get; set; } = string.Empty;
    public string Transition12EffectId { get; set; } = string.Empty;
    public string Transition23EffectId { get; set; } = string.Empty;
    public string Beat1EffectId { get; set; } = string.Empty;
    public string Beat2EffectId { get; set; } = string.Empty;
    public string Beat3EffectId { get; set; } = string.Empty;
    public double Beat3FadeOutSeconds { get; set; } = 0.42;
    public string PreHookEffectId { get; set; } = string.Empty;

    /// <summary>
    /// PreviewSeconds is a separate default of 8.0 seconds and is not derived from the beat times.
    /// </summary>
    public double PreviewSeconds { get; set; } = 8.0;

    public double MotionAnchorX { get; set; } = 0.50;
    public double MotionAnchorY { get; set; } = 0.50;
    public double MotionAnchorRadius { get; set; } = 0.22;

    public double Reveal12AnchorX { get; set; } = 0.50;
    public double Reveal12AnchorY { get; set; } = 0.50;
    public double Reveal12Radius { get; set; } = 0.20;

    public double Reveal23AnchorX { get; set; } = 0.50;
    public double Reveal23AnchorY { get; set; } = 0.50;
    public double Reveal23Radius { get; set; } = 0.22;

    public double AccentAnchorX { get; set; } = 0.50;
    public double AccentAnchorY { get; set; } = 0.50;
    public double AccentRadius { get; set; } = 0.18;

    /// <summary>
    /// The default transition lengths are 1.55 s and 1.65 s, with shorter fades of 0.52 s for
    /// reveals and 0.32 s for transitions.
    /// </summary>
    public double Transition12DurationSeconds { get; set; } = 1.55;
    public double Transition23DurationSeconds { get; set; } = 1.65;
    public double RevealFadeSeconds { get; set; } = 0.52;
    public double TransitionFadeSeconds { get; set; } = 0.32;
    /// <summary>
    /// NarrativeSegments, WhyThisSuggestion, Warnings, ForbiddenInterpretations and
    /// RetentionComplianceIssues all start as empty lists rather than null.
    /// </summary>
    public List<HookNarrativeSegment> NarrativeSegments { get; set; } = new();

    public string PlacementSummary { get; set; } = string.Empty;
    public List<string> WhyThisSuggestion { get; set; } = new();
    public List<HookWarning> Warnings { get; set; } = new();
    public string StrategyFamilyLabel { get; set; } = string.Empty;
    public string ActionContractSummary { get; set; } = string.Empty;
    public string AlternativeSummary { get; set; } = string.Empty;
    public string TargetWishSummary { get; set; } = string.Empty;
    public string RiskSummary { get; set; } = string.Empty;
    public List<string> ForbiddenInterpretations { get; set; } = new();
    /// <summary>
    /// PlanHash is a plain stored string; this type never computes it.
    /// </summary>
    public string PlanHash { get; set; } = string.Empty;
    public string MonsterPayoffSignatureReason { get; set; } = string.Empty;

    /// <summary>
    /// The Filmic summary strings are display text only; no member of this type reads them.
    /// </summary>
    public string FilmicSelectedHookStrategy { get; set; } = string.Empty;
    public string FilmicNodeSummary { get; set; } = string.Empty;
    public string FilmicRelationSummary { get; set; } = string.Empty;
    public string FilmicFocusGuidanceSummary { get; set; } = string.Empty;
    public string FilmicMotionPolicySummary { get; set; } = string.Empty;
    public string FilmicTransitionPolicySummary { get; set; } = string.Empty;
    public string FilmicRevealPolicySummary { get; set; } = string.Empty;
    public string FilmicRevealOwnershipSummary { get; set; } = string.Empty;
    public string FilmicVisibilitySummary { get; set; } = string.Empty;
    public string FilmicProtectedZoneSummary { get; set; } = string.Empty;

    // Wish 1 + 4 + 6 diagnostics.
    public string SemanticOwnerChain { get; set; } = string.Empty;
    /// <summary>
    /// These authority and retention strings sit beside the typed flags and scores above, and
    /// nothing here keeps the two in agreement.
    /// </summary>
    public string HookAuthorityControllerVersion { get; set; } = string.Empty;
    public string HookAuthoritySummary { get; set; } = string.Empty;
    public string HookAuthoritySelectedType { get; set; } = string.Empty;
    public string HookAuthoritySelectedFamily { get; set; } = string.Empty;
    public string RetentionComplianceSummary { get; set; } = string.Empty;
    public List<string> RetentionComplianceIssues { get; set; } = new();
    public string DiagnosticLogSummary { get; set; } = string.Empty;

    // Wish 7: delivery truth (authoritative Scene A/B/C summary; compatibility Beat1–3 fields remain for export/runtime I/O only).
    public RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryTruthState DeliveryTruthState { get; set; } =
        RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryTruthState.RemapRequired;
    /// <summary>
    /// SceneBBuildStepCount defaults to 2 and is independent of RequireSceneBStaging, which
    /// defaults to false.
    /// </summary>
    public int SceneBBuildStepCount { get; set; } = 2;
    public string DeliveryPlanSummary { get; set; } = string.Empty;
    public string DeliveryClassSummary { get; set; } = string.Empty;

    // Wish 2 + Wish 7.
    public bool CompatibilityBeatFieldsOnly { get; set; } = true;
}
