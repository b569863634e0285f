/*
 * Checks a scene arc plan against per-phase retention scorecards and returns a list of compliance
 * issues, each with a severity string and suggested fixes. Validate walks the arc's phases in
 * Order and pairs each with the first scorecard of the same phase role. It then runs per-phase
 * checks against score floors and payoff-contract flags, skipping any phase that has no card. Next
 * it compares the pressure values of six fixed roles across the arc, reading them from the arc
 * rather than the cards. The result type counts Critical and Error issues as blocking, so the
 * severity strings chosen here decide whether an evaluation blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine
{
    /// <summary>
    /// Stateless; every call builds a fresh issue list, so the caller owns what it gets back.
    /// </summary>
    public static class PhaseComplianceValidator
    {
        /// <summary>
        /// Returns an empty list, not null, when the arc or cards are null or no cards exist, so
        /// the flow checks also run only when at least one card is present. All per-phase issues
        /// come before the flow issues.
        /// </summary>
        public static List<RetentionComplianceIssue> Validate(SceneArcPlan arc, IReadOnlyList<RetentionPhaseScorecard> cards)
        {
            var issues = new List<RetentionComplianceIssue>();
            if (arc == null || cards == null || cards.Count == 0)
            {
                return issues;
            }

            // Sorting by Order makes issue order follow the arc's sequence rather than the list
            // order of Phases; two phases sharing a role are both checked against the same card.
            foreach (var phase in arc.Phases.OrderBy(x => x.Order))
            {
                // When several cards share a role, only the first is used and the rest are
                // ignored.
                var card = cards.FirstOrDefault(x => x.PhaseRole == phase.PhaseRole);
                if (card == null)
                {
                    continue;
                }

                ValidatePhase(arc, phase, card, issues);
            }

            // Flow checks read pressures from the arc itself, so they also cover roles whose phase
            // had no matching card.
            ValidateFlow(arc, cards, issues);
            return issues;
        }

        private static void ValidatePhase(
            SceneArcPlan arc,
            ScenePhasePlan phase,
            RetentionPhaseScorecard card,
            List<RetentionComplianceIssue> issues)
        {
            // Example: a Payoff card scoring 0.68 is under its 0.70 floor and becomes an Error,
            // while a Hook card at 0.50 under 0.52 is only a Warning; Build2 and Payoff are the
            // only roles that escalate to Error.
            if (card.ComplianceScore < ResolveCriticalFloor(phase.PhaseRole))
            {
                issues.Add(new RetentionComplianceIssue
                {
                    Code = "PhaseBelowFloor",
                    PhaseRole = phase.PhaseRole,
                    Severity = phase.PhaseRole == ScenePhaseRole.Build2 || phase.PhaseRole == ScenePhaseRole.Payoff ? "Error" : "Warning",
                    Message = $"{phase.PhaseRole} compliance is too low ({card.ComplianceScore:0.00}).",
                    SuggestedActions = BuildFixesForRole(phase.PhaseRole)
                });
            }

            // Only Build1, Build2 and Handoff must show progress. The floor is the larger of 0.44
            // and the phase's own minimum, and the 0.001 slack lets near-misses pass: with a
            // minimum of 0.50, a score of 0.4995 passes but 0.498 fails.
            if ((phase.PhaseRole == ScenePhaseRole.Build1 || phase.PhaseRole == ScenePhaseRole.Build2 || phase.PhaseRole == ScenePhaseRole.Handoff)
                && card.ProgressScore + 0.001 < Math.Max(0.44, phase.ProgressGuarantee.MinimumProgressScore))
            {
                issues.Add(new RetentionComplianceIssue
                {
                    Code = "InsufficientProgress",
                    PhaseRole = phase.PhaseRole,
                    Severity = "Error",
                    Message = $"{phase.PhaseRole} does not meet the required visible progress floor.",
                    SuggestedActions = new List<string> { "Increase pressure.", "Reveal new information.", "Tighten target pull." }
                });
            }

            // Peak and Payoff are both held to the payoff contract; the two checks are
            // independent, so an inactive contract that also leaks yields two issues for the same
            // phase.
            if (phase.PhaseRole == ScenePhaseRole.Peak || phase.PhaseRole == ScenePhaseRole.Payoff)
            {
                // This is the only Critical issue the validator produces.
                if (!phase.PayoffContract.IsActive)
                {
                    issues.Add(new RetentionComplianceIssue
                    {
                        Code = "MissingPayoffContract",
                        PhaseRole = phase.PhaseRole,
                        Severity = "Critical",
                        Message = $"{phase.PhaseRole} is missing an active payoff contract.",
                        SuggestedActions = new List<string> { "Activate payoff contract.", "Hide the reward until payoff.", "Protect the reveal." }
                    });
                }

                if (!phase.PayoffContract.HideUntilPayoff)
                {
                    issues.Add(new RetentionComplianceIssue
                    {
                        Code = "PayoffLeakRisk",
                        PhaseRole = phase.PhaseRole,
                        Severity = "Error",
                        Message = $"{phase.PhaseRole} allows early payoff leakage.",
                        SuggestedActions = new List<string> { "Enable HideUntilPayoff.", "Move reveal later.", "Reduce explicit early frames." }
                    });
                }
            }

            // A LockResolve phase that does not require resolving only draws a Warning, which
            // never counts as blocking.
            if (phase.PhaseRole == ScenePhaseRole.LockResolve && !phase.PayoffContract.RequireLockResolve)
            {
                issues.Add(new RetentionComplianceIssue
                {
                    Code = "MissingLockResolve",
                    PhaseRole = phase.PhaseRole,
                    Severity = "Warning",
                    Message = "LockResolve is not explicitly required.",
                    SuggestedActions = new List<string> { "Require lock resolve.", "Leave a clean final read." }
                });
            }
        }

        /// <summary>
        /// Checks a fixed pressure chain: Build2 must beat Build1 by more than 0.04, Handoff must
        /// not drop below Build2, Payoff must not drop below Peak, and LockResolve must sit at
        /// least 0.06 under Payoff.
        /// </summary>
        private static void ValidateFlow(SceneArcPlan arc, IReadOnlyList<RetentionPhaseScorecard> cards, List<RetentionComplianceIssue> issues)
        {
            // A role absent from the arc resolves to 0, which can both raise and hide issues; with
            // no LockResolve phase, its check passes whenever Payoff is at least 0.06.
            var build1 = ResolvePressure(arc, ScenePhaseRole.Build1);
            var build2 = ResolvePressure(arc, ScenePhaseRole.Build2);
            var handoff = ResolvePressure(arc, ScenePhaseRole.Handoff);
            var peak = ResolvePressure(arc, ScenePhaseRole.Peak);
            var payoff = ResolvePressure(arc, ScenePhaseRole.Payoff);
            var lockResolve = ResolvePressure(arc, ScenePhaseRole.LockResolve);

            // Example: with Build1 at 0.60, a Build2 of 0.63 is flagged while 0.66 passes.
            if (build2 <= build1 + 0.04)
            {
                issues.Add(new RetentionComplianceIssue
                {
                    Code = "Build2NotStronger",
                    PhaseRole = ScenePhaseRole.Build2,
                    Severity = "Error",
                    Message = $"Build2 pressure ({build2:0.00}) is not clearly stronger than Build1 ({build1:0.00}).",
                    SuggestedActions = new List<string> { "Raise Build2 pressure.", "Tighten Build2 target.", "Add clearer visual difference." }
                });
            }

            // Equal pressure passes; only a strict drop below Build2 warns.
            if (handoff < build2)
            {
                issues.Add(new RetentionComplianceIssue
                {
                    Code = "HandoffDropsEnergy",
                    PhaseRole = ScenePhaseRole.Handoff,
                    Severity = "Warning",
                    Message = $"Handoff pressure ({handoff:0.00}) drops below Build2 ({build2:0.00}).",
                    SuggestedActions = new List<string> { "Keep handoff above Build2.", "Preserve motion tension." }
                });
            }

            // A Payoff equal to Peak passes; only a strict drop is an Error.
            if (payoff < peak)
            {
                issues.Add(new RetentionComplianceIssue
                {
                    Code = "PayoffBelowPeak",
                    PhaseRole = ScenePhaseRole.Payoff,
                    Severity = "Error",
                    Message = $"Payoff pressure ({payoff:0.00}) sits below Peak ({peak:0.00}).",
                    SuggestedActions = new List<string> { "Increase payoff pressure.", "Delay the biggest release until payoff." }
                });
            }

            // Example: with Payoff at 0.90, any LockResolve above about 0.84 draws the warning.
            if (lockResolve > payoff - 0.06)
            {
                issues.Add(new RetentionComplianceIssue
                {
                    Code = "LockResolveTooHot",
                    PhaseRole = ScenePhaseRole.LockResolve,
                    Severity = "Warning",
                    Message = $"LockResolve pressure ({lockResolve:0.00}) stays too close to payoff ({payoff:0.00}).",
                    SuggestedActions = new List<string> { "Cool the final resolve.", "Let the viewer read the ending." }
                });
            }
        }

        private static double ResolvePressure(SceneArcPlan arc, ScenePhaseRole role)
        {
            // Takes the first phase with the role; a missing phase gives 0 rather than throwing.
            return arc.Phases.FirstOrDefault(x => x.PhaseRole == role)?.Pressure ?? 0d;
        }

        /// <summary>
        /// Floors rise from Hook through Payoff, then drop back for LockResolve; any other role
        /// falls to 0.5.
        /// </summary>
        private static double ResolveCriticalFloor(ScenePhaseRole role)
        {
            return role switch
            {
                ScenePhaseRole.Hook => 0.52,
                ScenePhaseRole.Build1 => 0.58,
                ScenePhaseRole.Build2 => 0.62,
                ScenePhaseRole.Handoff => 0.64,
                ScenePhaseRole.Peak => 0.66,
                ScenePhaseRole.Payoff => 0.7,
                ScenePhaseRole.LockResolve => 0.58,
                _ => 0.5
            };
        }

        /// <summary>
        /// Handoff and Peak have no entry and get the generic pair of fixes; each call builds a new
        /// list, so no two issues share one.
        /// </summary>
        private static List<string> BuildFixesForRole(ScenePhaseRole role)
        {
            return role switch
            {
                ScenePhaseRole.Hook => new List<string> { "Strengthen the promise.", "Clarify the target.", "Increase hook pressure." },
                ScenePhaseRole.Build1 => new List<string> { "Start escalation earlier.", "Reveal one new clue.", "Increase motion intent." },
                ScenePhaseRole.Build2 => new List<string> { "Make Build2 stronger than Build1.", "Tighten payoff teasing.", "Raise pressure." },
                ScenePhaseRole.Payoff => new List<string> { "Protect the final reveal.", "Increase reward clarity.", "Move explicit leakage later." },
                ScenePhaseRole.LockResolve => new List<string> { "Leave a readable final state.", "Resolve the lock cleanly." },
                _ => new List<string> { "Increase visible change.", "Reduce stagnation." }
            };
        }
    }

    /// <summary>
    /// Role switches and transition tuning for a phase's execution; by default all four roles are
    /// allowed, the three intensities are 1, the commit bias is 0.80 and the hard commit lock is
    /// on.
    /// </summary>
    public sealed class PhaseExecutionGovernance
    {
        public bool AllowBaseRole { get; set; } = true;
        public bool AllowBuildRole { get; set; } = true;
        public bool AllowAccentRole { get; set; } = true;
        public bool AllowLockRole { get; set; } = true;
        public bool ForceSingleFamily { get; set; }
        public bool BuildUsesSecondaryFamily { get; set; } = true;
        public TransitionProfileKind TransitionProfile { get; set; }
        public TransitionHandoffPurposeKind TransitionHandoffPurpose { get; set; }
        public double TransitionPressureShare { get; set; }
        public double TransitionGateShare { get; set; }
        public double TransitionCommitShare { get; set; }
        public double TransitionPressureIntensity { get; set; } = 1d;
        public double TransitionGateIntensity { get; set; } = 1d;
        public double TransitionCommitIntensity { get; set; } = 1d;
        public double TransitionPreviewCap { get; set; }
        public double TransitionGateDelay { get; set; }
        public double TransitionCommitBias { get; set; } = 0.80d;
        public double TransitionDominanceClamp { get; set; } = 1d;
        public bool TransitionHardCommitLock { get; set; } = true;

        /// <summary>
        /// Copies each property one by one, so a newly added property must be added here too, or
        /// clones reset it to its default.
        /// </summary>
        public PhaseExecutionGovernance Clone()
        {
            return new PhaseExecutionGovernance
            {
                AllowBaseRole = AllowBaseRole,
                AllowBuildRole = AllowBuildRole,
                AllowAccentRole = AllowAccentRole,
                AllowLockRole = AllowLockRole,
                ForceSingleFamily = ForceSingleFamily,
                BuildUsesSecondaryFamily = BuildUsesSecondaryFamily,
                TransitionProfile = TransitionProfile,
                TransitionHandoffPurpose = TransitionHandoffPurpose,
                TransitionPressureShare = TransitionPressureShare,
                TransitionGateShare = TransitionGateShare,
                TransitionCommitShare = TransitionCommitShare,
                TransitionPressureIntensity = TransitionPressureIntensity,
                TransitionGateIntensity = TransitionGateIntensity,
                TransitionCommitIntensity = TransitionCommitIntensity,
                TransitionPreviewCap = TransitionPreviewCap,
                TransitionGateDelay = TransitionGateDelay,
                TransitionCommitBias = TransitionCommitBias,
                TransitionDominanceClamp = TransitionDominanceClamp,
                TransitionHardCommitLock = TransitionHardCommitLock
            };
        }

        public string BuildSummary()
        {
            // Role flags print as 1 or 0 after short tags; the shares, intensities, gate delay and
            // hard commit lock are left out of the text.
            return $"Roles=B{(AllowBaseRole ? 1 : 0)}/Bu{(AllowBuildRole ? 1 : 0)}/A{(AllowAccentRole ? 1 : 0)}/L{(AllowLockRole ? 1 : 0)}; " +
                   $"Single={ForceSingleFamily}; SecondaryBuild={BuildUsesSecondaryFamily}; Transition={TransitionProfile}; Purpose={TransitionHandoffPurpose}; " +
                   $"Preview={TransitionPreviewCap:0.00}; CommitBias={TransitionCommitBias:0.00}; Dominance={TransitionDominanceClamp:0.00}";
        }
    }

    /// <summary>
    /// Progress requirements for one phase; the validator reads only MinimumProgressScore, and any
    /// value below 0.44 has no effect there.
    /// </summary>
    public sealed class ProgressGuarantee
    {
        public bool MustEscalate { get; set; }
        public bool MustRevealNewInformation { get; set; }
        public bool MustIncreasePressure { get; set; }
        public bool AllowStaticHold { get; set; }
        public double MinimumProgressScore { get; set; }
        public string RequiredVisibleChange { get; set; } = string.Empty;
        public string FailureMode { get; set; } = string.Empty;

        /// <summary>
        /// A shallow copy; the two string properties are shared by reference, which is harmless
        /// because strings are immutable.
        /// </summary>
        public ProgressGuarantee Clone()
        {
            return new ProgressGuarantee
            {
                MustEscalate = MustEscalate,
                MustRevealNewInformation = MustRevealNewInformation,
                MustIncreasePressure = MustIncreasePressure,
                AllowStaticHold = AllowStaticHold,
                MinimumProgressScore = MinimumProgressScore,
                RequiredVisibleChange = RequiredVisibleChange,
                FailureMode = FailureMode
            };
        }

        public string BuildSummary()
        {
            return $"Escalate={MustEscalate}; Reveal={MustRevealNewInformation}; Pressure={MustIncreasePressure}; Static={AllowStaticHold}; Min={MinimumProgressScore:0.00}";
        }
    }

    public sealed class RetentionComplianceIssue
    {
        public string Code { get; set; } = string.Empty;
        public ScenePhaseRole PhaseRole { get; set; }
        /// <summary>
        /// Severity is a free string; only the exact values Critical and Error count as blocking,
        /// so any other spelling or casing never blocks.
        /// </summary>
        public string Severity { get; set; } = "Warning";
        public string Message { get; set; } = string.Empty;
        public List<string> SuggestedActions { get; set; } = new();

        public string BuildSummary()
        {
            // Shows at most the first two suggested actions, joined by a slash, and adds nothing
            // when the list is empty.
            string fixes = SuggestedActions.Count == 0 ? string.Empty : " Fix=" + string.Join(" / ", SuggestedActions.Take(2));
            return $"{Severity}:{PhaseRole}:{Code}:{Message}{fixes}";
        }
    }

    public sealed class RetentionEvaluationResult
    {
        public string Version { get; set; } = "RetentionEvaluator.v1";
        public double Score { get; set; }
        public bool Passed { get; set; }
        public bool PlanAdjusted { get; set; }
        public string Summary { get; set; } = string.Empty;
        public List<RetentionPhaseScorecard> PhaseCards { get; set; } = new();
        public List<RetentionComplianceIssue> Issues { get; set; } = new();
        /// <summary>
        /// True when at least one issue is Critical or Error; Warnings alone leave it false, and
        /// Passed is set separately rather than derived from it.
        /// </summary>
        public bool HasBlockingIssue => Issues.Any(x => x.Severity == "Critical" || x.Severity == "Error");

        public string BuildSummary()
        {
            // The count printed as blocking includes Error issues, and issues with any other
            // severity string are counted in neither total.
            int criticalCount = Issues.Count(x => x.Severity == "Critical" || x.Severity == "Error");
            int warningCount = Issues.Count(x => x.Severity == "Warning");
            return $"score={Score:0.00}; passed={Passed}; adjusted={PlanAdjusted}; blocking={criticalCount}; warnings={warningCount}";
        }
    }
}
