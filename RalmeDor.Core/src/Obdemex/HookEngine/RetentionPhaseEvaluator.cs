/*
 * Repairs a scene arc plan in place so every phase carries role-based progress, pressure,
 * intensity and payoff settings, then scores the phases and stores a pass/fail evaluation back on
 * the arc. EvaluateAndRepair drives the flow: RepairArcContract applies per-role floors and flags,
 * EnforcePressureLadder makes each later role's pressure exceed the one before it, and
 * EnforceGlobalContracts sets fixed arc-wide guarantees. Only after that repair are phases scored
 * by SceneProgressScorer in Order, checked by PhaseComplianceValidator and combined into a
 * weighted mean. The result is attached to the arc and summarized into its risk notes. The
 * remaining classes are the data shapes these steps read and write.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine
{
    public static class RetentionPhaseEvaluator
    {
        /// <summary>
        /// Mutates the arc as well as returning the result. A null arc gets an empty result with
        /// only its summary built, and nothing is repaired or stored.
        /// </summary>
        public static RetentionEvaluationResult EvaluateAndRepair(
            SceneArcPlan arc,
            HookScoreSet scores,
            HookNarrativeDescriptor narrative,
            HookTimingDescriptor timing)
        {
            var result = new RetentionEvaluationResult();
            if (arc == null)
            {
                result.Summary = result.BuildSummary();
                return result;
            }

            // The repair must come before scoring so the scorer and validator see the floored
            // values. The returned flag only reports whether any value moved. Repair also
            // guarantees arc.Phases is non-null for the query below.
            var adjusted = RepairArcContract(arc);
            // OrderBy is stable, so phases that share an Order keep their list order.
            var cards = arc.Phases
                .OrderBy(x => x.Order)
                .Select(x => SceneProgressScorer.Score(arc, x, scores, narrative, timing))
                .ToList();

            var issues = PhaseComplianceValidator.Validate(arc, cards);
            var score = ComputeWeightedScore(cards);
            // Both conditions must hold. A 0.70 score with one "Error" issue fails, and so does a
            // 0.63 score with no issues. The Severity checks are exact, case-sensitive string
            // matches.
            var passed = score >= 0.64 && !issues.Any(x => x.Severity == "Critical" || x.Severity == "Error");

            result.Score = score;
            result.Passed = passed;
            result.PlanAdjusted = adjusted;
            result.PhaseCards = cards;
            result.Issues = issues;
            result.Summary = result.BuildSummary();

            // The result is attached before MergeRiskNotes runs, and that method rebuilds the same
            // summary into the arc's note list.
            arc.RetentionEvaluation = result;
            MergeRiskNotes(arc, result);
            return result;
        }

        /// <summary>
        /// Returns true if any phase or arc-wide value was altered. Numeric floors, pressure and
        /// intensity ceilings are only raised here. The boolean guarantee flags, however, are
        /// forced to the role's value in either direction.
        /// </summary>
        private static bool RepairArcContract(SceneArcPlan arc)
        {
            var changed = false;
            if (arc.Phases == null)
            {
                arc.Phases = new List<ScenePhasePlan>();
            }

            foreach (var phase in arc.Phases.OrderBy(x => x.Order))
            {
                // A missing guarantee is created on the phase itself. Creating it does not set
                // changed, but the blank-text checks below then will.
                var guarantee = phase.ProgressGuarantee ?? (phase.ProgressGuarantee = new ProgressGuarantee());
                // The floor depends on arc length for the Build and Handoff roles. For example,
                // Build2 gets 0.68 when NodeCount is 5 and 0.64 when NodeCount is 3.
                var minFloor = ResolveMinimumProgressFloor(phase.PhaseRole, arc.NodeCount);
                if (guarantee.MinimumProgressScore < minFloor)
                {
                    guarantee.MinimumProgressScore = minFloor;
                    changed = true;
                }

                // These four flags are fully determined by role. For example, a PreHook phase that
                // had MustEscalate true is reset to false, and AnchorRead must escalate and reveal
                // but not increase pressure. Only PreHook and LockResolve may hold static.
                var mustEscalate = phase.PhaseRole is ScenePhaseRole.Hook or ScenePhaseRole.AnchorRead or ScenePhaseRole.Build1 or ScenePhaseRole.Build2 or ScenePhaseRole.Handoff or ScenePhaseRole.Peak or ScenePhaseRole.Payoff;
                var mustReveal = phase.PhaseRole is ScenePhaseRole.Hook or ScenePhaseRole.AnchorRead or ScenePhaseRole.Build1 or ScenePhaseRole.Build2 or ScenePhaseRole.Payoff;
                var mustPressure = phase.PhaseRole is ScenePhaseRole.Build1 or ScenePhaseRole.Build2 or ScenePhaseRole.Handoff or ScenePhaseRole.Peak or ScenePhaseRole.Payoff;
                var allowHold = phase.PhaseRole is ScenePhaseRole.PreHook or ScenePhaseRole.LockResolve;

                if (guarantee.MustEscalate != mustEscalate)
                {
                    guarantee.MustEscalate = mustEscalate;
                    changed = true;
                }
                if (guarantee.MustRevealNewInformation != mustReveal)
                {
                    guarantee.MustRevealNewInformation = mustReveal;
                    changed = true;
                }
                if (guarantee.MustIncreasePressure != mustPressure)
                {
                    guarantee.MustIncreasePressure = mustPressure;
                    changed = true;
                }
                if (guarantee.AllowStaticHold != allowHold)
                {
                    guarantee.AllowStaticHold = allowHold;
                    changed = true;
                }

                // Text fields are only filled when blank, so any existing wording is kept.
                if (string.IsNullOrWhiteSpace(guarantee.RequiredVisibleChange))
                {
                    guarantee.RequiredVisibleChange = ResolveRequiredVisibleChange(phase.PhaseRole);
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(guarantee.FailureMode))
                {
                    guarantee.FailureMode = ResolveFailureMode(phase.PhaseRole);
                    changed = true;
                }

                // Pressure is raised to the role floor before the ladder runs, so the ladder works
                // from floored values.
                var pressureFloor = ResolvePressureFloor(phase.PhaseRole);
                if (phase.Pressure < pressureFloor)
                {
                    phase.Pressure = pressureFloor;
                    changed = true;
                }

                var intensityFloor = ResolveIntensityFloor(phase.PhaseRole);
                if (phase.IntensityFloor < intensityFloor)
                {
                    phase.IntensityFloor = intensityFloor;
                    changed = true;
                }

                // The ceiling is never lowered. A Build1 ceiling of 0.5 becomes 0.76, while 0.9
                // stays. The tolerance keeps float noise from counting as a change.
                var intensityCeiling = Math.Max(phase.IntensityCeiling, ResolveIntensityCeiling(phase.PhaseRole));
                if (Math.Abs(phase.IntensityCeiling - intensityCeiling) > 0.0001)
                {
                    phase.IntensityCeiling = intensityCeiling;
                    changed = true;
                }

                // Only Peak, Payoff and LockResolve get an active payoff contract. Other roles'
                // contracts are left as they are.
                if (phase.PhaseRole is ScenePhaseRole.Peak or ScenePhaseRole.Payoff or ScenePhaseRole.LockResolve)
                {
                    var payoff = phase.PayoffContract ?? (phase.PayoffContract = new PayoffContract());
                    if (!payoff.IsActive)
                    {
                        payoff.IsActive = true;
                        changed = true;
                    }
                    if (!payoff.PreserveMystery)
                    {
                        payoff.PreserveMystery = true;
                        changed = true;
                    }
                    if (!payoff.RequireLockResolve)
                    {
                        payoff.RequireLockResolve = true;
                        changed = true;
                    }
                    // HideUntilPayoff is forced only for Peak and Payoff. LockResolve keeps
                    // whatever value it had.
                    if (phase.PhaseRole != ScenePhaseRole.LockResolve && !payoff.HideUntilPayoff)
                    {
                        payoff.HideUntilPayoff = true;
                        changed = true;
                    }
                    // Only the Payoff phase is pushed to the last node. With NodeCount 6 the
                    // earliest index becomes 5, and with NodeCount 0 or 1 it becomes 0.
                    if (payoff.EarliestNodeIndex < Math.Max(0, arc.NodeCount - 1) && phase.PhaseRole == ScenePhaseRole.Payoff)
                    {
                        payoff.EarliestNodeIndex = Math.Max(0, arc.NodeCount - 1);
                        changed = true;
                    }
                    if (string.IsNullOrWhiteSpace(payoff.ReleaseMode))
                    {
                        payoff.ReleaseMode = phase.PhaseRole == ScenePhaseRole.LockResolve ? "Resolve" : "Payoff";
                        changed = true;
                    }
                }
            }

            // Using `|=` rather than `||` means both enforcers always run, even after an earlier
            // change.
            changed |= EnforcePressureLadder(arc);
            changed |= EnforceGlobalContracts(arc);
            return changed;
        }

        /// <summary>
        /// The bumps run in chain order, so each step uses the pressure the step before may have
        /// just raised. Example: with Build1 at 0.70, Build2 rises to at least 0.76 and Handoff to
        /// at least 0.79 (above its 0.74 floor). Peak then rises to at least 0.85. Payoff's 0.92
        /// floor already clears 0.89.
        /// </summary>
        private static bool EnforcePressureLadder(SceneArcPlan arc)
        {
            var changed = false;
            changed |= BumpPhaseAbove(arc, ScenePhaseRole.Build2, ScenePhaseRole.Build1, 0.06);
            changed |= BumpPhaseAbove(arc, ScenePhaseRole.Handoff, ScenePhaseRole.Build2, 0.03);
            changed |= BumpPhaseAbove(arc, ScenePhaseRole.Peak, ScenePhaseRole.Handoff, 0.06);
            changed |= BumpPhaseAbove(arc, ScenePhaseRole.Payoff, ScenePhaseRole.Peak, 0.04);

            var payoff = arc.FindPhase(ScenePhaseRole.Payoff);
            var lockResolve = arc.FindPhase(ScenePhaseRole.LockResolve);
            // This is the one place pressure is lowered: LockResolve must sit at least 0.18 below
            // Payoff, with 0.48 as the lowest cap. With Payoff at 0.92 the cap is 0.74, so a
            // LockResolve pressure of 0.80 drops to 0.74.
            if (payoff != null && lockResolve != null)
            {
                var lockCeiling = Math.Max(0.48, payoff.Pressure - 0.18);
                if (lockResolve.Pressure > lockCeiling)
                {
                    lockResolve.Pressure = lockCeiling;
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Sets the arc-level guarantee and payoff contract to fixed values, independent of the
        /// phases. The arc must escalate, increase pressure and reveal information, and may not
        /// hold static. Its minimum progress is at least 0.58.
        /// </summary>
        private static bool EnforceGlobalContracts(SceneArcPlan arc)
        {
            var changed = false;
            if (arc.GlobalProgressGuarantee == null)
            {
                arc.GlobalProgressGuarantee = new ProgressGuarantee();
                changed = true;
            }
            if (arc.GlobalProgressGuarantee.MinimumProgressScore < 0.58)
            {
                arc.GlobalProgressGuarantee.MinimumProgressScore = 0.58;
                changed = true;
            }
            if (!arc.GlobalProgressGuarantee.MustEscalate)
            {
                arc.GlobalProgressGuarantee.MustEscalate = true;
                changed = true;
            }
            if (!arc.GlobalProgressGuarantee.MustIncreasePressure)
            {
                arc.GlobalProgressGuarantee.MustIncreasePressure = true;
                changed = true;
            }
            if (!arc.GlobalProgressGuarantee.MustRevealNewInformation)
            {
                arc.GlobalProgressGuarantee.MustRevealNewInformation = true;
                changed = true;
            }
            if (arc.GlobalProgressGuarantee.AllowStaticHold)
            {
                arc.GlobalProgressGuarantee.AllowStaticHold = false;
                changed = true;
            }

            if (arc.PayoffContract == null)
            {
                arc.PayoffContract = new PayoffContract();
                changed = true;
            }
            if (!arc.PayoffContract.IsActive)
            {
                arc.PayoffContract.IsActive = true;
                changed = true;
            }
            if (!arc.PayoffContract.HideUntilPayoff)
            {
                arc.PayoffContract.HideUntilPayoff = true;
                changed = true;
            }
            if (!arc.PayoffContract.PreserveMystery)
            {
                arc.PayoffContract.PreserveMystery = true;
                changed = true;
            }
            if (!arc.PayoffContract.RequireLockResolve)
            {
                arc.PayoffContract.RequireLockResolve = true;
                changed = true;
            }
            // This mirrors the Payoff phase rule: the arc-wide payoff may not start before the
            // last node index, clamped at 0.
            if (arc.PayoffContract.EarliestNodeIndex < Math.Max(0, arc.NodeCount - 1))
            {
                arc.PayoffContract.EarliestNodeIndex = Math.Max(0, arc.NodeCount - 1);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Earlier "RetentionEval:" notes are removed so that repeated evaluations leave exactly
        /// one. Issue summaries from the first four issues are added only if the exact text is not
        /// already present. Issue notes from earlier runs are not removed.
        /// </summary>
        private static void MergeRiskNotes(SceneArcPlan arc, RetentionEvaluationResult evaluation)
        {
            arc.GlobalRetentionRisk ??= new RetentionRiskProfile();
            var notes = arc.GlobalRetentionRisk.Notes ?? (arc.GlobalRetentionRisk.Notes = new List<string>());
            notes.RemoveAll(x => x.StartsWith("RetentionEval:", StringComparison.Ordinal));
            notes.Add("RetentionEval:" + evaluation.BuildSummary());
            foreach (var issue in evaluation.Issues.Take(4))
            {
                var summary = issue.BuildSummary();
                if (!notes.Contains(summary))
                {
                    notes.Add(summary);
                }
            }
        }

        /// <summary>
        /// Computes a weighted mean of ComplianceScore, where Payoff and Build2 weigh most and
        /// unlisted roles such as PreHook and AnchorRead weigh 0.85. Example: Hook 0.8 (weight
        /// 1.15) and Payoff 0.6 (weight 1.24) give (0.92 + 0.744) / 2.39 ≈ 0.696. Empty or null
        /// input scores 0.
        /// </summary>
        private static double ComputeWeightedScore(IReadOnlyList<RetentionPhaseScorecard> cards)
        {
            if (cards == null || cards.Count == 0)
            {
                return 0;
            }

            double score = 0;
            double weights = 0;
            foreach (var card in cards)
            {
                var weight = card.PhaseRole switch
                {
                    ScenePhaseRole.Hook => 1.15,
                    ScenePhaseRole.Build1 => 1.1,
                    ScenePhaseRole.Build2 => 1.18,
                    ScenePhaseRole.Handoff => 1.05,
                    ScenePhaseRole.Peak => 1.08,
                    ScenePhaseRole.Payoff => 1.24,
                    ScenePhaseRole.LockResolve => 0.9,
                    _ => 0.85
                };
                score += card.ComplianceScore * weight;
                weights += weight;
            }

            // The clamp keeps the result in [0, 1] even if card scores fall outside that range.
            return weights <= 0.0001 ? 0 : Math.Clamp(score / weights, 0, 1);
        }

        /// <summary>
        /// Raises the target's pressure to the baseline's plus delta, capped at 1.0. It never
        /// lowers pressure. It returns false when either role is absent or the target is already
        /// high enough. FindPhase uses the first phase with each role, so duplicate-role phases
        /// after the first are not adjusted here.
        /// </summary>
        private static bool BumpPhaseAbove(SceneArcPlan arc, ScenePhaseRole targetRole, ScenePhaseRole baseRole, double delta)
        {
            var target = arc.FindPhase(targetRole);
            var baseline = arc.FindPhase(baseRole);
            if (target == null || baseline == null)
            {
                return false;
            }

            // With a baseline of 0.97 and a delta of 0.06, the minimum caps at 1.0 rather than
            // 1.03.
            var minimum = Math.Min(1.0, baseline.Pressure + delta);
            if (target.Pressure >= minimum)
            {
                return false;
            }

            target.Pressure = minimum;
            return true;
        }

        private static double ResolveMinimumProgressFloor(ScenePhaseRole role, int nodeCount)
        {
            // Arcs with more than three nodes get stricter Build and Handoff progress floors.
            bool longArc = nodeCount > 3;
            return role switch
            {
                ScenePhaseRole.PreHook => 0.42,
                ScenePhaseRole.Hook => 0.52,
                ScenePhaseRole.AnchorRead => 0.54,
                ScenePhaseRole.Build1 => longArc ? 0.6 : 0.58,
                ScenePhaseRole.Build2 => longArc ? 0.68 : 0.64,
                ScenePhaseRole.Handoff => longArc ? 0.72 : 0.68,
                ScenePhaseRole.Peak => 0.76,
                ScenePhaseRole.Payoff => 0.82,
                ScenePhaseRole.LockResolve => 0.52,
                _ => 0.5
            };
        }

        /// <summary>
        /// Pressure floors climb from PreHook through Payoff. LockResolve sits in the lower middle,
        /// and the ladder cap above can pull it down further.
        /// </summary>
        private static double ResolvePressureFloor(ScenePhaseRole role)
        {
            return role switch
            {
                ScenePhaseRole.PreHook => 0.22,
                ScenePhaseRole.Hook => 0.4,
                ScenePhaseRole.AnchorRead => 0.46,
                ScenePhaseRole.Build1 => 0.58,
                ScenePhaseRole.Build2 => 0.68,
                ScenePhaseRole.Handoff => 0.74,
                ScenePhaseRole.Peak => 0.84,
                ScenePhaseRole.Payoff => 0.92,
                ScenePhaseRole.LockResolve => 0.56,
                _ => 0.4
            };
        }

        /// <summary>
        /// Per role, each intensity floor stays below that role's ceiling in the next table. Repair
        /// only raises a phase's stored values, though, and does not compare them with each other.
        /// </summary>
        private static double ResolveIntensityFloor(ScenePhaseRole role)
        {
            return role switch
            {
                ScenePhaseRole.PreHook => 0.12,
                ScenePhaseRole.Hook => 0.24,
                ScenePhaseRole.AnchorRead => 0.3,
                ScenePhaseRole.Build1 => 0.46,
                ScenePhaseRole.Build2 => 0.58,
                ScenePhaseRole.Handoff => 0.62,
                ScenePhaseRole.Peak => 0.76,
                ScenePhaseRole.Payoff => 0.88,
                ScenePhaseRole.LockResolve => 0.42,
                _ => 0.24
            };
        }

        /// <summary>
        /// This is used only as a lower bound for a phase's ceiling. A higher existing ceiling is
        /// kept.
        /// </summary>
        private static double ResolveIntensityCeiling(ScenePhaseRole role)
        {
            return role switch
            {
                ScenePhaseRole.PreHook => 0.42,
                ScenePhaseRole.Hook => 0.56,
                ScenePhaseRole.AnchorRead => 0.66,
                ScenePhaseRole.Build1 => 0.76,
                ScenePhaseRole.Build2 => 0.84,
                ScenePhaseRole.Handoff => 0.9,
                ScenePhaseRole.Peak => 0.96,
                ScenePhaseRole.Payoff => 1.0,
                ScenePhaseRole.LockResolve => 0.72,
                _ => 0.8
            };
        }

        /// <summary>
        /// This fills RequiredVisibleChange only when the guarantee's text is blank. PreHook and
        /// unlisted roles get the generic sentence.
        /// </summary>
        private static string ResolveRequiredVisibleChange(ScenePhaseRole role)
        {
            return role switch
            {
                ScenePhaseRole.Hook => "Hook must promise a readable change immediately.",
                ScenePhaseRole.AnchorRead => "Anchor must become clearer, not flatter.",
                ScenePhaseRole.Build1 => "Build1 must introduce the first clear escalation.",
                ScenePhaseRole.Build2 => "Build2 must be visibly stronger than Build1.",
                ScenePhaseRole.Handoff => "Handoff must preserve forward pull into payoff.",
                ScenePhaseRole.Peak => "Peak must compress attention before release.",
                ScenePhaseRole.Payoff => "Payoff must release the protected promise.",
                ScenePhaseRole.LockResolve => "LockResolve must leave a clean final read.",
                _ => "Phase must avoid a static hold."
            };
        }

        /// <summary>
        /// AnchorRead, Peak and PreHook have no entry here and fall to the generic failure text.
        /// </summary>
        private static string ResolveFailureMode(ScenePhaseRole role)
        {
            return role switch
            {
                ScenePhaseRole.Hook => "Weak promise or late hook.",
                ScenePhaseRole.Build1 => "Middle stagnation starts too early.",
                ScenePhaseRole.Build2 => "Build2 does not feel stronger than Build1.",
                ScenePhaseRole.Handoff => "The story loses forward pull before payoff.",
                ScenePhaseRole.Payoff => "Protected reveal leaks too early or lands too soft.",
                ScenePhaseRole.LockResolve => "Ending remains too noisy to read.",
                _ => "Phase lacks clear visible progression."
            };
        }
    }

    /// <summary>
    /// Holds one phase's scores as filled by the scorer. ComplianceScore is the value that feeds
    /// the weighted arc score, and the other scores appear only in the summary here.
    /// </summary>
    public sealed class RetentionPhaseScorecard
    {
        public int Order { get; set; }
        public ScenePhaseRole PhaseRole { get; set; }
        public double PromiseScore { get; set; }
        public double ProgressScore { get; set; }
        public double PressureScore { get; set; }
        public double PayoffScore { get; set; }
        public double LockResolveScore { get; set; }
        public double ComplianceScore { get; set; }
        public bool Passed { get; set; }
        public List<string> Notes { get; set; } = new();

        public string BuildSummary()
        {
            // Shows at most the first two notes, joined by " | ". For example, notes ["a","b","c"]
            // render as " (a | b)". No notes adds nothing.
            var notes = Notes.Count == 0 ? string.Empty : $" ({string.Join(" | ", Notes.Take(2))})";
            return $"{PhaseRole}: promise={PromiseScore:0.00}; progress={ProgressScore:0.00}; pressure={PressureScore:0.00}; payoff={PayoffScore:0.00}; lock={LockResolveScore:0.00}; compliance={ComplianceScore:0.00}{notes}";
        }
    }

    /// <summary>
    /// Holds per-dimension risk values and free-text notes. At arc level, the notes list also
    /// collects the evaluation summary and issue summaries.
    /// </summary>
    public sealed class RetentionRiskProfile
    {
        public double ClarityRisk { get; set; }
        public double StagnationRisk { get; set; }
        public double PayoffLeakRisk { get; set; }
        public double OverexposureRisk { get; set; }
        public double OffTargetRisk { get; set; }
        public List<string> Notes { get; set; } = new();
        /// <summary>
        /// Only stagnation, clarity and leak risk can trigger intervention, each at 0.6 or above.
        /// Overexposure and off-target risk never do.
        /// </summary>
        public bool NeedsIntervention => StagnationRisk >= 0.6 || ClarityRisk >= 0.6 || PayoffLeakRisk >= 0.6;

        /// <summary>
        /// Notes is copied into a new list, so adding to or removing from the clone's notes leaves
        /// the original's list untouched.
        /// </summary>
        public RetentionRiskProfile Clone()
        {
            return new RetentionRiskProfile
            {
                ClarityRisk = ClarityRisk,
                StagnationRisk = StagnationRisk,
                PayoffLeakRisk = PayoffLeakRisk,
                OverexposureRisk = OverexposureRisk,
                OffTargetRisk = OffTargetRisk,
                Notes = Notes.ToList()
            };
        }

        public string BuildSummary()
        {
            return $"clarity={ClarityRisk:0.00}; stagnation={StagnationRisk:0.00}; leak={PayoffLeakRisk:0.00}; over={OverexposureRisk:0.00}; offTarget={OffTargetRisk:0.00}";
        }
    }

    /// <summary>
    /// Holds an arc of ordered phases plus arc-wide contracts and guarantees. The evaluator repairs
    /// it in place and hangs its last RetentionEvaluation on it.
    /// </summary>
    public sealed class SceneArcPlan
    {
        public string Version { get; set; } = "SceneArcPlan.v1";
        public bool IsAvailable { get; set; }
        public bool SequenceScaleReady { get; set; } = true;
        public SceneArcType ArcType { get; set; }
        public string PrimaryTheme { get; set; } = string.Empty;
        public string SecondaryTheme { get; set; } = string.Empty;
        public double ArcConfidence { get; set; }
        public RetentionEvaluationResult RetentionEvaluation { get; set; }
        /// <summary>
        /// NodeCount sets both the long-arc threshold (more than 3) and the last-node index used
        /// for the earliest payoff position.
        /// </summary>
        public int NodeCount { get; set; }
        public List<int> KeyNodeIndices { get; set; } = new();
        public List<ScenePhasePlan> Phases { get; set; } = new();
        public List<ImageDeltaMap> ImageDeltas { get; set; } = new();
        public TargetPriorityList GlobalTargetPriorities { get; set; } = new();
        public AllowedFamilyMatrix GlobalAllowedFamilies { get; set; } = new();
        public ForbiddenFamilyMatrix GlobalForbiddenFamilies { get; set; } = new();
        public RetentionRiskProfile GlobalRetentionRisk { get; set; } = new();
        public PayoffContract PayoffContract { get; set; } = new();
        public ProgressGuarantee GlobalProgressGuarantee { get; set; } = new();
        public string Summary { get; set; } = string.Empty;

        /// <summary>
        /// Returns the first phase with the role, or null if there is none. LINQ throws on a null
        /// Phases list, which is why repair replaces a null list before the ladder calls this.
        /// </summary>
        public ScenePhasePlan FindPhase(ScenePhaseRole role)
        {
            return Phases.FirstOrDefault(x => x.PhaseRole == role);
        }

        public string BuildCompactSummary()
        {
            // The two counts fall back to 0 when their lists are null.
            var phaseCount = Phases?.Count ?? 0;
            var deltaCount = ImageDeltas?.Count ?? 0;
            return $"Arc={ArcType}; Nodes={NodeCount}; Phases={phaseCount}; Deltas={deltaCount}; Theme={PrimaryTheme}; Allowed={GlobalAllowedFamilies.BuildSummary()}; Risk={GlobalRetentionRisk.BuildSummary()}";
        }
    }

    /// <summary>
    /// Describes one phase of an arc: its node range, owner tags, pressure and intensity band, and
    /// the contracts the evaluator repairs by role.
    /// </summary>
    public sealed class ScenePhasePlan
    {
        public int Order { get; set; }
        public string PhaseKey { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public ScenePhaseRole PhaseRole { get; set; }
        public int StartNodeIndex { get; set; }
        public int EndNodeIndex { get; set; }
        public int PrimaryNodeIndex { get; set; }
        public string PrimaryOwnerTag { get; set; } = string.Empty;
        public string SecondaryOwnerTag { get; set; } = string.Empty;
        public string PressureCarrierTag { get; set; } = string.Empty;
        public double Pressure { get; set; }
        public double Confidence { get; set; }
        public double IntensityFloor { get; set; }
        /// <summary>
        /// The ceiling defaults to 1.0, so repair's Math.Max leaves a new phase at 1.0 unless the
        /// ceiling is set lower first.
        /// </summary>
        public double IntensityCeiling { get; set; } = 1.0;
        public AllowedFamilyMatrix AllowedFamilies { get; set; } = new();
        public ForbiddenFamilyMatrix ForbiddenFamilies { get; set; } = new();
        public TargetPriorityList TargetPriorities { get; set; } = new();
        public ProgressGuarantee ProgressGuarantee { get; set; } = new();
        public PayoffContract PayoffContract { get; set; } = new();
        public RetentionRiskProfile RetentionRisk { get; set; } = new();
        public PhaseExecutionGovernance ExecutionGovernance { get; set; } = new();
        public List<string> Notes { get; set; } = new();

        /// <summary>
        /// Produces a one-line description for logs or notes, including the phase's execution
        /// governance summary.
        /// </summary>
        public string BuildCompactSummary()
        {
            return $"{PhaseRole} nodes={StartNodeIndex}->{EndNodeIndex} owner={PrimaryOwnerTag}/{SecondaryOwnerTag} pressure={Pressure:0.00}; exec={ExecutionGovernance.BuildSummary()}";
        }
    }
}
