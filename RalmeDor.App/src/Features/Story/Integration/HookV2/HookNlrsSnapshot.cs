/*
 * Holds one analysis result as a mutable bag of flags, scores, time windows, text summaries and a
 * list of timed event hints, with no validation on any setter. FindPrimary picks the strongest
 * hint among the requested kinds. BuildSummary turns the snapshot into a single
 * semicolon-separated line for diagnostics. Every field except those two methods read is just
 * stored and handed on.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Timing;

namespace RalmeDor.App.Features.Story.Integration.HookV2;

/// <summary>
/// One timed event hint: its kind, preferred zone, span in seconds and an importance weight;
/// nothing checks that EndSeconds is not before StartSeconds.
/// </summary>
public sealed class HookNlrsEventHint
{
    public HookNlrsEventKind Kind { get; set; }
    public StoryZoneType PreferredZone { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double Importance { get; set; }
    public bool IsCoupled { get; set; }
    public bool IsSynthetic { get; set; }
    public string SourceText { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// For example, start 1.5, end 3.25 and importance 0.8 render as "Kind 1.50-3.25s Zone
    /// imp=0.80", with " synthetic" appended only when IsSynthetic is set; the numbers use the
    /// current culture's decimal separator.
    /// </summary>
    public string Summary => $"{Kind} {StartSeconds:0.00}-{EndSeconds:0.00}s {PreferredZone} imp={Importance:0.00}" + (IsSynthetic ? " synthetic" : string.Empty);
}

public sealed class HookNlrsContractSnapshot
{
    /// <summary>
    /// Most of these flags and scores are not read anywhere in this class; only the theme,
    /// authority, filmic and Require* members feed BuildSummary.
    /// </summary>
    public bool IsAvailable { get; set; }
    public double ConfidenceScore { get; set; }
    public double DecisivenessScore { get; set; }
    public bool HookAuthorityLocked { get; set; }
    public bool ForbidDownstreamFallback { get; set; }
    public bool ForbidDownstreamReinterpretation { get; set; }
    public bool ForbidDownstreamSyntheticHints { get; set; }
    public bool ForbidLegacySemanticFallback { get; set; }
    public bool SequenceScaleReady { get; set; }
    public bool LowDecisiveness { get; set; }
    public bool HasCompetingPromises { get; set; }
    public bool EarlyRevealRisk { get; set; }
    public bool WeakTargetEvidence { get; set; }
    public bool WeakPayoffEvidence { get; set; }
    public bool ForbidPrimaryReflectionBias { get; set; }
    public bool ForbidHardResetBeforeTransition { get; set; }
    public bool ForbidGenericLeakForDoor { get; set; }
    public bool ProtectPayoffAggressively { get; set; }
    public bool OceanThreatTheme { get; set; }
    public double OceanThreatScore { get; set; }
    public bool ForbidFacialFallback { get; set; }
    public bool ForbidApertureFallback { get; set; }

    public bool RequireImmediateHookImpact { get; set; }
    public bool RequireMonotonicReveal { get; set; }
    public bool RequireMidEscalationLadder { get; set; }
    public bool RequirePrePayoffIgnition { get; set; }
    public bool InfernalTransformationTheme { get; set; }
    public double InfernalTransformationScore { get; set; }
    public bool FilmicContractAvailable { get; set; }
    public double FilmicConfidenceScore { get; set; }
    public int FilmicProtectedZoneCount { get; set; }
    public int FilmicLateRevealZoneCount { get; set; }
    public bool ProtectLateRevealFromHook { get; set; }
    public bool RequireReadableFinalLock { get; set; }
    public bool PreferThresholdGuidance { get; set; }
    public bool PreferReflectionCrosscheck { get; set; }
    /// <summary>
    /// Each Start/End pair is a window in seconds; BuildSummary shows a window only when its end is
    /// strictly after its start, so the default 0-0 pair never appears.
    /// </summary>
    public double HookImpactStartSeconds { get; set; }
    public double HookImpactEndSeconds { get; set; }
    public double MidEscalation1StartSeconds { get; set; }
    public double MidEscalation1EndSeconds { get; set; }
    public double MidEscalation2StartSeconds { get; set; }
    public double MidEscalation2EndSeconds { get; set; }
    public double PrePayoffStartSeconds { get; set; }
    public double PrePayoffEndSeconds { get; set; }

    /// <summary>
    /// Keeps only the hints whose Kind is among the arguments, takes the highest Importance and
    /// breaks ties by the earliest StartSeconds; returns null when nothing matches, including when
    /// no kinds are passed.
    /// </summary>
    public HookNlrsEventHint? FindPrimary(params HookNlrsEventKind[] kinds)
        => EventHints
            .Where(x => kinds.Contains(x.Kind))
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();

    public string BuildSummary()
    {
        // Lists at most the three most important hints, joined with " • ", or "none" when the list
        // is empty; hints of equal importance keep their list order because the sort is stable.
        var events = EventHints.Count == 0 ? "none" : string.Join(" • ", EventHints.OrderByDescending(x => x.Importance).Take(3).Select(x => x.Summary));
        var auth = HookAuthorityLocked ? $"; Authority={HookAuthoritySelectedFamily}/{HookAuthoritySelectedType}; Controller={HookAuthorityControllerVersion}" : string.Empty;
        // The infernal theme wins over the ocean theme, so at most one theme segment is ever
        // written even if both flags are set.
        var theme = InfernalTransformationTheme ? $"; Theme=InfernalTransformation {InfernalTransformationScore:0.00}" : (OceanThreatTheme ? $"; Theme=OceanThreat {OceanThreatScore:0.00}" : string.Empty);
        var filmic = FilmicContractAvailable ? $"; Filmic={FilmicHookStrategy}; FilmicConf={FilmicConfidenceScore:0.00}; Protected={FilmicProtectedZoneCount}; LateLocks={FilmicLateRevealZoneCount}" : string.Empty;
        var choreography = string.Empty;
        // Each choreography window needs both its Require flag and a positive length. For example,
        // RequireImmediateHookImpact with 0.00-0.00 adds nothing, while 0.20-1.10 adds ";
        // HookImpact=0.20-1.10s".
        if (RequireImmediateHookImpact && HookImpactEndSeconds > HookImpactStartSeconds)
        {
            choreography = $"; HookImpact={HookImpactStartSeconds:0.00}-{HookImpactEndSeconds:0.00}s";
        }

        if (RequireMidEscalationLadder && MidEscalation1EndSeconds > MidEscalation1StartSeconds)
        {
            choreography += $"; B1={MidEscalation1StartSeconds:0.00}-{MidEscalation1EndSeconds:0.00}s";
            // The second escalation window is checked only inside the first one's branch, so a
            // valid B2 is dropped when B1 is empty or RequireMidEscalationLadder is off.
            if (MidEscalation2EndSeconds > MidEscalation2StartSeconds)
            {
                choreography += $"; B2={MidEscalation2StartSeconds:0.00}-{MidEscalation2EndSeconds:0.00}s";
            }
        }

        if (RequirePrePayoffIgnition && PrePayoffEndSeconds > PrePayoffStartSeconds)
        {
            choreography += $"; PrePayoff={PrePayoffStartSeconds:0.00}-{PrePayoffEndSeconds:0.00}s";
        }

        // The segments are always written in this fixed order: family label, decisiveness,
        // authority, theme, filmic, windows, events. An empty StrategyFamilyLabel yields
        // "HookV2=;".
        return $"HookV2={StrategyFamilyLabel}; Decisiveness={DecisivenessScore:0.00}{auth}{theme}{filmic}{choreography}; Events={events}";
    }

    public string StrategyFamilyLabel { get; set; } = string.Empty;
    public string PrimarySceneReading { get; set; } = string.Empty;
    public string ActionContractSummary { get; set; } = string.Empty;
    public string TargetWishSummary { get; set; } = string.Empty;
    public string RiskSummary { get; set; } = string.Empty;
    public string AlternativeSummary { get; set; } = string.Empty;
    public string HookAuthorityControllerVersion { get; set; } = string.Empty;
    public string HookAuthoritySummary { get; set; } = string.Empty;
    public string HookAuthoritySelectedType { get; set; } = string.Empty;
    public string HookAuthoritySelectedFamily { get; set; } = string.Empty;
    public string SceneTruthSummary { get; set; } = string.Empty;
    public string FilmicHookStrategy { get; set; } = string.Empty;
    public string FilmicNodeSummary { get; set; } = string.Empty;
    public string FilmicRelationSummary { get; set; } = string.Empty;
    public string FilmicFocusGuidanceSummary { get; set; } = string.Empty;
    public string FilmicRevealPolicySummary { get; set; } = string.Empty;
    public string FilmicRevealOwnershipSummary { get; set; } = string.Empty;
    public string FilmicVisibilitySummary { get; set; } = string.Empty;
    public string FilmicProtectedZoneSummary { get; set; } = string.Empty;
    /// <summary>
    /// Neither ForbiddenInterpretations nor Diagnostics is read by this class's methods.
    /// </summary>
    public List<string> ForbiddenInterpretations { get; set; } = new();
    /// <summary>
    /// This list is the only source for FindPrimary and BuildSummary, and both enumerate it
    /// directly, so replacing it with null makes them throw.
    /// </summary>
    public List<HookNlrsEventHint> EventHints { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
}
