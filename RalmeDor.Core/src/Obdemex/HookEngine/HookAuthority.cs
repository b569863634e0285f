/*
 * Records the hook authority's final decision: the chosen hook type and family, locked beat times
 * and durations, a ranked candidate list, and diagnostics. The lock, forbid, beat and duration
 * flags default to true, so a new decision starts locked unless a caller clears them. Allows
 * checks whether a hook type and family pair is permitted. With no candidates it accepts only the
 * primary pair. Otherwise it accepts any non-rejected candidate that matches both values.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookAuthorityCandidate
{
    public int Rank { get; set; }
    public HookType HookType { get; set; }
    public HookStrategyFamily Family { get; set; }
    public double Fit { get; set; }
    public string RejectedReason { get; set; } = string.Empty;
    /// <summary>
    /// As with hypotheses, rejection rests only on RejectedReason holding non-whitespace text.
    /// </summary>
    public bool IsRejected => !string.IsNullOrWhiteSpace(RejectedReason);
    public bool IsPrimary { get; set; }
    /// <summary>
    /// Produces text such as "#1 Family/HookType 0.83", with Fit rounded to two decimals.
    /// </summary>
    public string Summary => $"#{Rank} {Family}/{HookType} {Fit:0.00}";
}

public sealed class HookAuthorityDecision
{
    public Guid CardId { get; set; }
    public HookType PrimaryHookType { get; set; }
    public HookStrategyFamily PrimaryFamily { get; set; }
    public double Confidence { get; set; }
    public double Decisiveness { get; set; }
    public bool SceneOwnerLocked { get; set; }
    public HookDeliveryPackId DeliveryPackId { get; set; }
    public HookDeliveryClass PrimaryDeliveryClass { get; set; }
    public string ControllerVersion { get; set; } = "HookAuthority.v1";
    public bool IsLocked { get; set; } = true;
    public bool ForbidDownstreamFallback { get; set; } = true;
    public bool ForbidDownstreamReinterpretation { get; set; } = true;
    public bool ForbidDownstreamSyntheticMeaning { get; set; } = true;
    public bool ForbidLegacySemanticFallback { get; set; } = true;
    public bool SequenceScaleReady { get; set; } = true;
    public double SceneAHoldMinSeconds { get; set; }
    public bool UseLockedBeats { get; set; } = true;
    public double LockedBeat1Seconds { get; set; }
    public double LockedBeat2Seconds { get; set; }
    public double LockedBeat3Seconds { get; set; }
    public bool UseLockedDurations { get; set; } = true;
    public double LockedPreHookDurationSeconds { get; set; }
    public double LockedTransition12DurationSeconds { get; set; }
    public double LockedTransition23DurationSeconds { get; set; }
    public string PrimaryReason { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string SceneOwnerSummary { get; set; } = string.Empty;
    public string SemanticOwnerChain { get; set; } = "HookEngineV3.SceneDirector>Execution";
    /// <summary>
    /// Until something sets it, the truth state stays RemapRequired.
    /// </summary>
    public HookDeliveryTruthState TruthState { get; set; } = HookDeliveryTruthState.RemapRequired;
    public int SceneBBuildStepCount { get; set; } = 2;
    public bool RequireSceneBStaging { get; set; } = true;
    public List<HookAuthorityCandidate> Candidates { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();

    public bool Allows(HookType hookType, HookStrategyFamily family)
    {
        // With an empty list, the pair must equal both PrimaryHookType and PrimaryFamily exactly.
        if (Candidates.Count == 0)
            return hookType == PrimaryHookType && family == PrimaryFamily;
        // Once candidates exist, the primary fields play no part: the primary pair is allowed only
        // if a non-rejected candidate carries it. Rank, Fit and IsPrimary are ignored, and a
        // rejected candidate never grants a pair.
        return Candidates.Any(x => !x.IsRejected && x.HookType == hookType && x.Family == family);
    }
}
