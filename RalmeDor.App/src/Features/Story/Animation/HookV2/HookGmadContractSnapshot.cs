/*
 * Collects one hook analysis result as a mutable bag of flags, scores, text summaries and two hint
 * lists: timed event hints and target hints. The two lookup methods rank matching hints and return
 * the top one, or null when nothing matches. BuildSummary flattens the snapshot into a single
 * diagnostic line. It reads the event hints, the delivery and truth fields and the optional
 * authority and scene text. Callers fill the properties first; nothing here validates or
 * recomputes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.App.Features.Story.Animation.HookV2;

namespace RalmeDor.App.Features.Story.Animation.HookV2
{
    /// <summary>
    /// One suggested event over a time window, in seconds. Importance is the sort key used by
    /// FindPrimary and BuildSummary.
    /// </summary>
    public sealed class HookGmadEventHint
    {
        public HookGmadEventKind Kind { get; set; }
        public GmadActionFamily PreferredFamily { get; set; }
        public GmadTargetKind PreferredTarget { get; set; }
        public GmadNarrativeZone PreferredZone { get; set; }
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public double Importance { get; set; }
        public string SourceText { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public bool IsCoupled { get; set; }
        public bool IsSynthetic { get; set; }
        /// <summary>
        /// Renders as family-&gt;target, then the window and importance to two decimals. For
        /// example, start 1.5, end 2.25 and importance 0.8 give "1.50-2.25s imp=0.80". " synthetic"
        /// is appended only when IsSynthetic is set.
        /// </summary>
        public string Summary => $"{PreferredFamily}->{PreferredTarget} {StartSeconds:0.00}-{EndSeconds:0.00}s imp={Importance:0.00}{(IsSynthetic ? " synthetic" : string.Empty)}";
    }

    /// <summary>
    /// One suggested target with a confidence value that FindTarget ranks on.
    /// </summary>
    public sealed class HookGmadTargetHint
    {
        public GmadTargetKind Target { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// Defaults to true, so a hint created without setting this still counts as needing
        /// detection.
        /// </summary>
        public bool RequiresDetection { get; set; } = true;
        public string Reason { get; set; } = string.Empty;
        public string Summary => $"{Target} {Confidence:0.00} • {Reason}";
    }

    /// <summary>
    /// Plain container; its properties are independent setters with no cross-checks between flags
    /// and scores.
    /// </summary>
    public sealed class HookGmadContractSnapshot
    {
        public bool IsAvailable { get; set; }
        public double ConfidenceScore { get; set; }
        public double DecisivenessScore { get; set; }
        public bool HookAuthorityLocked { get; set; }
        public bool ForbidDownstreamFallback { get; set; }
        public bool ForbidDownstreamReinterpretation { get; set; }
        public bool ForbidDownstreamSyntheticHints { get; set; }
        public bool ForbidLegacySemanticFallback { get; set; }
        public bool SequenceScaleReady { get; set; }
        public HookDeliveryPackId DeliveryPackId { get; set; }
        public HookDeliveryClass PrimaryDeliveryClass { get; set; }
        public HookExecutionPlan ExecutionPlan { get; set; }
        public bool LowDecisiveness { get; set; }
        public bool HasCompetingPromises { get; set; }
        public bool WeakTargetEvidence { get; set; }
        public bool EarlyRevealRisk { get; set; }
        public bool WeakPayoffEvidence { get; set; }
        public bool ForbidPrimaryReflectionBias { get; set; }
        public bool ForbidGenericLeakForDoor { get; set; }
        public bool ForbidHardResetBeforeTransition { get; set; }
        public bool OceanThreatTheme { get; set; }
        public double OceanThreatScore { get; set; }
        public bool ForbidFacialFallback { get; set; }
        public bool ForbidApertureFallback { get; set; }
        public bool ForbidReflectionFallback { get; set; }
        public bool PreferWaterSurfacePrimary { get; set; }
        public bool PreferCreatureSupport { get; set; }
        public bool PreferLiteralVisibleAction { get; set; }
        public bool PreferGlobalEnvironmentAction { get; set; }
        public bool RequireTargetProofForLocalActions { get; set; }
        public bool ReadabilitySensitive { get; set; }
        public bool FavorReadableMidBuild { get; set; }
        public bool InfernalTransformationTheme { get; set; }
        public double InfernalTransformationScore { get; set; }
        public string StrategyFamilyLabel { get; set; } = string.Empty;
        public string PrimarySceneReading { get; set; } = string.Empty;
        public string ActionContractSummary { get; set; } = string.Empty;
        public string TargetWishSummary { get; set; } = string.Empty;
        public string RiskSummary { get; set; } = string.Empty;
        public string AlternativeSummary { get; set; } = string.Empty;
        public string ForbiddenSummary { get; set; } = string.Empty;
        public string HookAuthoritySummary { get; set; } = string.Empty;
        public string HookAuthoritySelectedFamily { get; set; } = string.Empty;
        public string HookAuthoritySelectedType { get; set; } = string.Empty;
        public HookDeliveryTruthState DeliveryTruthState { get; set; } = HookDeliveryTruthState.Unknown;
        /// <summary>
        /// Starts at 2 unless a caller overrides it.
        /// </summary>
        public int SceneBBuildStepCount { get; set; } = 2;
        public string SceneUnderstandingSummary { get; set; } = string.Empty;
        public string SceneTruthSummary { get; set; } = string.Empty;
        /// <summary>
        /// Every list is initialised to an empty instance, so the lookups and BuildSummary can
        /// enumerate without null checks unless a caller assigns null.
        /// </summary>
        public List<string> ForbiddenInterpretations { get; set; } = new();
        public List<HookGmadEventHint> EventHints { get; set; } = new();
        public List<HookGmadTargetHint> TargetHints { get; set; } = new();
        public List<string> Diagnostics { get; set; } = new();

        /// <summary>
        /// Keeps hints whose Kind is in the given set, takes the highest Importance and breaks ties
        /// by the earlier StartSeconds. For example, two hints at importance 0.9 starting at 3s and
        /// 1s return the 1s hint. It returns null when nothing matches, including when it is called
        /// with no kinds.
        /// </summary>
        public HookGmadEventHint FindPrimary(params HookGmadEventKind[] kinds)
            => EventHints.Where(x => kinds.Contains(x.Kind)).OrderByDescending(x => x.Importance).ThenBy(x => x.StartSeconds).FirstOrDefault();

        /// <summary>
        /// Returns the highest-Confidence hint for that target, or null if none. Because LINQ
        /// ordering is stable, ties keep list order.
        /// </summary>
        public HookGmadTargetHint FindTarget(GmadTargetKind kind)
            => TargetHints.Where(x => x.Target == kind).OrderByDescending(x => x.Confidence).FirstOrDefault();

        /// <summary>
        /// Lists at most three events, by descending Importance, joined with " • ", or "none" when
        /// the list is empty. The Authority part appears only while HookAuthorityLocked is set. The
        /// Scene part appears only when SceneUnderstandingSummary has non-whitespace text.
        /// </summary>
        public string BuildSummary() => $"HookV2={StrategyFamilyLabel}; Delivery={DeliveryPackId}/{PrimaryDeliveryClass}; Truth={DeliveryTruthState}; Decisiveness={DecisivenessScore:0.00}{(HookAuthorityLocked ? "; Authority=" + HookAuthoritySummary : string.Empty)}; Events={(EventHints.Count == 0 ? "none" : string.Join(" • ", EventHints.OrderByDescending(x => x.Importance).Take(3).Select(x => x.Summary)))}{(string.IsNullOrWhiteSpace(SceneUnderstandingSummary) ? string.Empty : "; Scene=" + SceneUnderstandingSummary)}";
    }
}
