/*
 * Produces a RetentionPhaseScorecard for one scene phase. Score computes five sub-scores in 0..1
 * (promise, progress, pressure, payoff, lock-resolve) from the phase's guarantees and contracts,
 * arc node counts, hook scores and narrative traits. It blends them with weights chosen by phase
 * role and compares the blend against a role-specific pass floor. The helpers are pure static
 * functions, and notes record which guarantees and contracts the phase carries.
 */
using System;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine;

public static class SceneProgressScorer
{
    public static RetentionPhaseScorecard Score(SceneArcPlan arc, ScenePhasePlan phase, HookScoreSet scores, HookNarrativeDescriptor narrative, HookTimingDescriptor timing)
    {
        // Null inputs become empty defaults so the helpers can read them without checks. Timing
        // stays nullable because the payoff and lock-resolve helpers handle null themselves.
        if (arc == null) arc = new SceneArcPlan();
        if (phase == null) phase = new ScenePhasePlan();
        if (scores == null) scores = new HookScoreSet();
        if (narrative == null) narrative = new HookNarrativeDescriptor();

        var promiseScore = ComputePromiseScore(arc, phase, scores, narrative);
        var progressScore = ComputeProgressScore(arc, phase, scores, narrative);
        var pressureScore = ComputePressureScore(arc, phase, scores, narrative);
        var payoffScore = ComputePayoffScore(arc, phase, narrative, timing);
        var lockResolveScore = ComputeLockResolveScore(arc, phase, timing);

        double compliance;
        // The five weights in every branch sum to 1.0, so compliance stays within 0..1. Emphasis
        // shifts from promise in early roles to payoff and lock-resolve in late ones, and only
        // LockResolve and the default branch weight the lock-resolve score.
        switch (phase.PhaseRole)
        {
            case ScenePhaseRole.PreHook:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.45, wb: 0.25, wc: 0.30, wd: 0.00, we: 0.00);
                break;
            case ScenePhaseRole.Hook:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.42, wb: 0.28, wc: 0.30, wd: 0.00, we: 0.00);
                break;
            case ScenePhaseRole.AnchorRead:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.34, wb: 0.34, wc: 0.32, wd: 0.00, we: 0.00);
                break;
            case ScenePhaseRole.Build1:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.12, wb: 0.46, wc: 0.42, wd: 0.00, we: 0.00);
                break;
            case ScenePhaseRole.Build2:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.10, wb: 0.44, wc: 0.46, wd: 0.00, we: 0.00);
                break;
            case ScenePhaseRole.Handoff:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.08, wb: 0.40, wc: 0.40, wd: 0.12, we: 0.00);
                break;
            case ScenePhaseRole.Peak:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.05, wb: 0.20, wc: 0.35, wd: 0.40, we: 0.00);
                break;
            case ScenePhaseRole.Payoff:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.00, wb: 0.12, wc: 0.18, wd: 0.70, we: 0.00);
                break;
            case ScenePhaseRole.LockResolve:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.00, wb: 0.18, wc: 0.12, wd: 0.18, we: 0.52);
                break;
            default:
                compliance = Weighted(
                    promiseScore, progressScore, pressureScore, payoffScore, lockResolveScore,
                    wa: 0.20, wb: 0.30, wc: 0.30, wd: 0.10, we: 0.10);
                break;
        }

        // Passed compares the raw blend with the role's floor. Because the weights sum to 1 and
        // each sub-score is clamped, this matches the clamped ComplianceScore.
        var scorecard = new RetentionPhaseScorecard
        {
            Order = phase.Order,
            PhaseRole = phase.PhaseRole,
            PromiseScore = promiseScore,
            ProgressScore = progressScore,
            PressureScore = pressureScore,
            PayoffScore = payoffScore,
            LockResolveScore = lockResolveScore,
            ComplianceScore = Clamp01(compliance),
            Passed = compliance >= ResolvePassFloor(phase.PhaseRole),
        };

        if (phase.ProgressGuarantee.MustEscalate) scorecard.Notes.Add("Escalation required.");
        if (phase.ProgressGuarantee.MustRevealNewInformation) scorecard.Notes.Add("New information required.");
        if (phase.PayoffContract.IsActive) scorecard.Notes.Add("Payoff contract active.");
        if (phase.RetentionRisk.NeedsIntervention) scorecard.Notes.Add("Retention risk elevated.");
        return scorecard;
    }

    private static double ComputePromiseScore(SceneArcPlan arc, ScenePhasePlan phase, HookScoreSet scores, HookNarrativeDescriptor narrative)
    {
        // Priority and family scores are tiered: 0.75/0.74 when the phase has its own rules,
        // 0.62/0.58 when only the arc-wide list has rules, and 0.28/0.22 otherwise. For example,
        // phase priorities, no families anywhere and a narrative score of 0.5 give 0.255 + 0.17 +
        // 0.0704 ≈ 0.495.
        var priorityScore = phase.TargetPriorities?.Rules.Count > 0 ? 0.75 : arc.GlobalTargetPriorities?.Rules.Count > 0 ? 0.62 : 0.28;
        var narrativeScore = Clamp01(narrative.MysteryScore * 0.30 + narrative.DiscoveryScore * 0.22 + scores.CuriosityPotentialScore * 0.24 + scores.NarrativeClarityScore * 0.24);
        var familyScore = phase.AllowedFamilies?.Rules.Count > 0 ? 0.74 : arc.GlobalAllowedFamilies?.Rules.Count > 0 ? 0.58 : 0.22;
        return Clamp01(priorityScore * 0.34 + narrativeScore * 0.34 + familyScore * 0.32);
    }

    private static double ComputeProgressScore(SceneArcPlan arc, ScenePhasePlan phase, HookScoreSet scores, HookNarrativeDescriptor narrative)
    {
        // A minimum of 0.01 or less is treated as unset and replaced by 0.42.
        var explicitGuarantee = phase.ProgressGuarantee.MinimumProgressScore > 0.01 ? phase.ProgressGuarantee.MinimumProgressScore : 0.42;
        var newInfo = phase.ProgressGuarantee.MustRevealNewInformation ? 0.18 : 0.06;
        var escalation = phase.ProgressGuarantee.MustEscalate ? 0.16 : 0.04;
        var pressure = phase.ProgressGuarantee.MustIncreasePressure ? 0.14 : 0.04;
        // This is the share of arc nodes the phase covers, counted inclusively. Nodes 2..4 of a
        // 10-node arc give 3/10 = 0.3, and an arc of one node or fewer gets 0.25.
        var structural = arc.NodeCount <= 1 ? 0.25 : Clamp01((double)(phase.EndNodeIndex - phase.StartNodeIndex + 1) / Math.Max(1, arc.NodeCount));
        var staticHoldPenalty = phase.ProgressGuarantee.AllowStaticHold ? 0.10 : 0.00;
        var narrativeBoost = Clamp01(scores.CuriosityPotentialScore * 0.45 + narrative.UnresolvedPremiseScore * 0.30 + narrative.PayoffDependencyScore * 0.25);
        // The three guarantee flags add fixed bonuses, 0.48 with all set and 0.12 with none, while
        // allowing a static hold subtracts 0.10.
        return Clamp01(explicitGuarantee * 0.34 + newInfo + escalation + pressure + structural * 0.10 + narrativeBoost * 0.16 - staticHoldPenalty);
    }

    private static double ComputePressureScore(SceneArcPlan arc, ScenePhasePlan phase, HookScoreSet scores, HookNarrativeDescriptor narrative)
    {
        // The base weights sum to 1.0. Risks are inverted so that lower clarity or stagnation risk
        // raises the score.
        var intensity = phase.Pressure * 0.54
            + phase.IntensityFloor * 0.10
            + phase.IntensityCeiling * 0.10
            + (1.0 - phase.RetentionRisk.ClarityRisk) * 0.08
            + (1.0 - phase.RetentionRisk.StagnationRisk) * 0.08
            + scores.RetentionPotentialScore * 0.10;
        // Late roles add up to 0.05 for shock before the final clamp.
        if (phase.PhaseRole is ScenePhaseRole.Handoff or ScenePhaseRole.Peak or ScenePhaseRole.Payoff or ScenePhaseRole.LockResolve)
            intensity += narrative.ShockScore * 0.05;
        return Clamp01(intensity);
    }

    private static double ComputePayoffScore(SceneArcPlan arc, ScenePhasePlan phase, HookNarrativeDescriptor narrative, HookTimingDescriptor timing)
    {
        // Without an active contract, Payoff and LockResolve phases score low at 0.20, while other
        // roles get a neutral 0.45.
        if (!phase.PayoffContract.IsActive)
            return phase.PhaseRole is ScenePhaseRole.Payoff or ScenePhaseRole.LockResolve ? 0.20 : 0.45;

        var hidePayoff = phase.PayoffContract.HideUntilPayoff ? 0.22 : 0.06;
        var mystery = phase.PayoffContract.PreserveMystery ? 0.18 : 0.06;
        var releaseMode = !string.IsNullOrWhiteSpace(phase.PayoffContract.ReleaseMode) ? 0.14 : 0.05;
        var visual = !string.IsNullOrWhiteSpace(phase.PayoffContract.VisualPromise) ? 0.14 : 0.05;
        var reward = !string.IsNullOrWhiteSpace(phase.PayoffContract.Reward) ? 0.16 : 0.04;
        // Earliness is the earliest payoff node divided by the last node index: 0 at the first
        // node and 1 at the last. An arc of one node or fewer gets 0.70.
        var earliness = arc.NodeCount <= 1 ? 0.70 : Clamp01((double)phase.PayoffContract.EarliestNodeIndex / Math.Max(1, arc.NodeCount - 1));
        var narrativeDependency = Clamp01(narrative.PayoffDependencyScore * 0.55 + narrative.DiscoveryScore * 0.45);
        // Timing scores 0.60 when beat 3 is suggested after beat 2, 0.40 otherwise, and 0.52
        // without timing data.
        var timingDependency = timing == null ? 0.52 : Clamp01(timing.SuggestedBeat3Seconds > timing.SuggestedBeat2Seconds ? 0.60 : 0.40);
        // The fixed contract parts reach at most 0.84, and the weighted terms add up to 0.16, so a
        // full contract reaches exactly 1.0.
        return Clamp01(hidePayoff + mystery + releaseMode + visual + reward + earliness * 0.08 + narrativeDependency * 0.05 + timingDependency * 0.03);
    }

    private static double ComputeLockResolveScore(SceneArcPlan arc, ScenePhasePlan phase, HookTimingDescriptor timing)
    {
        // Phases other than LockResolve get a constant here, and among those roles only the
        // default branch of Score gives it any weight.
        if (phase.PhaseRole != ScenePhaseRole.LockResolve)
            return phase.PayoffContract.RequireLockResolve ? 0.64 : 0.44;

        var required = phase.PayoffContract.RequireLockResolve ? 0.24 : 0.08;
        var hold = phase.ProgressGuarantee.AllowStaticHold ? 0.14 : 0.04;
        // This band peaks when pressure is 0.58. Pressure 0.88 gives 1 - 0.30 = 0.70.
        var intensityBand = Clamp01(1.0 - Math.Abs(phase.Pressure - 0.58));
        // The intensity floor plus clarity headroom, clamped to 1. For example, a floor of 0.3
        // with a clarity risk of 0.5 gives 0.8.
        var intensityMid = Clamp01(phase.IntensityFloor + (1.0 - phase.RetentionRisk.ClarityRisk));
        var timingDependency = timing == null ? 0.50 : Clamp01(timing.SuggestedBeat3Seconds > 0.0 ? 0.64 : 0.42);
        return Clamp01(required + hold + intensityBand * 0.26 + intensityMid * 0.20 + timingDependency * 0.16);
    }

    /// <summary>
    /// Floors rise from 0.50 at PreHook to 0.72 at Payoff, LockResolve drops back to 0.60, and
    /// unlisted roles use 0.56.
    /// </summary>
    private static double ResolvePassFloor(ScenePhaseRole role)
    {
        return role switch
        {
            ScenePhaseRole.PreHook => 0.50,
            ScenePhaseRole.Hook => 0.56,
            ScenePhaseRole.AnchorRead => 0.58,
            ScenePhaseRole.Build1 => 0.60,
            ScenePhaseRole.Build2 => 0.64,
            ScenePhaseRole.Handoff => 0.66,
            ScenePhaseRole.Peak => 0.68,
            ScenePhaseRole.Payoff => 0.72,
            ScenePhaseRole.LockResolve => 0.60,
            _ => 0.56,
        };
    }

    /// <summary>
    /// A plain weighted sum with no normalization, so callers must pass weights summing to 1 to
    /// stay in 0..1.
    /// </summary>
    private static double Weighted(double a, double b, double c, double d, double e, double wa, double wb, double wc, double wd, double we)
    {
        return a * wa + b * wb + c * wc + d * wd + e * we;
    }

    private static double Clamp01(double value)
    {
        return Math.Clamp(value, 0.0, 1.0);
    }
}
