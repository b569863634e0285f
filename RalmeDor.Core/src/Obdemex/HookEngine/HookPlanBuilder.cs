/*
 * Builds a HookPlan for one hook type by creating a base plan and passing that same mutable object
 * through a fixed chain of stages, each of which may overwrite what an earlier stage set. The
 * chain is: confidence, summaries and beats; authority lock; strategy or ocean-threat preset; lock
 * again; delivery preset; narrative windows; the external timing advisors; transition id
 * promotion. The plan is then hashed. When the authority lock is set, an execution plan is
 * attached and its timings are copied back into the beat fields, and the plan is hashed again.
 * HookAuthorityLocked is the shared flag that later stages check before moving beats. Because
 * later writes win, reordering these calls changes which timings and ids survive into the final
 * plan and its hash.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

namespace RalmeDor.Core.Obdemex.HookEngine
{
    /// <summary>
    /// Holds no instance state: BuildPlan is the only instance member, and every helper is static
    /// and works only on the arguments it is given.
    /// </summary>
    public sealed class HookPlanBuilder
    {
        /// <summary>
        /// Copies the delivery contract's pack, class, truth state, scene A hold and scene B step
        /// count onto the plan. On an unlocked plan it may also lengthen Beat1 and the first
        /// transition. It then appends the delivery summary to the action summary and the pack id
        /// to the strategy label.
        /// </summary>
        private static void ApplyDeliveryPreset(
            HookPlan plan,
            DeliveryV2.HookDeliveryContract delivery,
            HookTimingDescriptor timing)
        {
            // BuildPlan passes contract?.DeliveryContract, so a missing contract or a contract
            // with no delivery part leaves the plan exactly as the presets left it.
            if (plan == null || delivery == null)
                return;

            plan.DeliveryContract = delivery;
            plan.DeliveryPackId = delivery.DeliveryPackId;
            plan.PrimaryDeliveryClass = delivery.PrimaryDeliveryClass;
            plan.DeliveryTruthState = delivery.TruthState;
            plan.SceneAHoldMinSeconds = delivery.SceneAHoldMinSeconds;
            plan.SceneBBuildStepCount = delivery.SceneBBuildStepCount;
            plan.RequireSceneBStaging = delivery.RequireSceneBStaging;
            plan.DeliveryPlanSummary = delivery.Summary;
            plan.DeliveryClassSummary = $"Pack={delivery.DeliveryPackId}; Class={delivery.PrimaryDeliveryClass}; Truth={delivery.TruthState}";

            // A locked plan still receives the delivery fields above, but its beats and transition
            // durations are left alone.
            if (!plan.HookAuthorityLocked)
            {
                // This can only raise Beat1, never lower it; e.g. a hold minimum of 3.0 with Beat1
                // at 2.4 gives 3.0, while a hold minimum of 2.0 keeps 2.4.
                if (delivery.SceneAHoldMinSeconds > plan.Beat1Seconds)
                    plan.Beat1Seconds = delivery.SceneAHoldMinSeconds;

                // Three or more scene B build steps give the first transition at least 1.55 s;
                // e.g. a preset value of 1.26 becomes 1.55, while 1.60 is kept because of
                // Math.Max.
                if (delivery.SceneBBuildStepCount >= 3)
                    plan.Transition12DurationSeconds = Math.Max(plan.Transition12DurationSeconds, 1.55);
            }

            // Appends with a " | " separator rather than replacing, so the contract summary and
            // the Arc= part added in BuildBase stay ahead of the delivery summary.
            if (!string.IsNullOrWhiteSpace(plan.ActionContractSummary))
                plan.ActionContractSummary += " | " + delivery.Summary;
            else
                plan.ActionContractSummary = delivery.Summary;

            // An empty label becomes the pack id alone; otherwise the pack id is chained on, e.g.
            // "DoorRevealSuspense | " followed by the pack id.
            plan.StrategyFamilyLabel = string.IsNullOrWhiteSpace(plan.StrategyFamilyLabel)
                ? delivery.DeliveryPackId.ToString()
                : $"{plan.StrategyFamilyLabel} | {delivery.DeliveryPackId}";
        }

        /// <summary>
        /// Creates the starting plan: confidence, beats, default durations, summary strings and the
        /// explanation and warning lists drawn from the action contract. Every later stage in
        /// BuildPlan mutates the plan this returns.
        /// </summary>
        private static HookPlan BuildBase(
            HookEngineContext context,
            HookScoreSet scores,
            HookTimingDescriptor timing,
            HookType hookType,
            HookActionContract contract,
            HookStrategyFamily family,
            HookAuthorityDecision authority)
        {
            // The result of this policy gates whether the context's existing beats may be used as
            // the middle choice below.
            var manualBeats = StoryTimingOwnershipPolicy.ShouldHonorManualBeats(context);
            // Each beat is resolved on its own by priority: locked authority beats first, then the
            // context's existing beat when manual beats are honored and that value is present,
            // otherwise the timing suggestion. So a context with only Beat1 set still takes Beat2
            // and Beat3 from the suggestions.
            double beat1 = authority?.UseLockedBeats == true ? authority.LockedBeat1Seconds : manualBeats && context.ExistingBeat1Seconds != null ? context.ExistingBeat1Seconds.Value : timing.SuggestedBeat1Seconds;
            double beat2 = authority?.UseLockedBeats == true ? authority.LockedBeat2Seconds : manualBeats && context.ExistingBeat2Seconds != null ? context.ExistingBeat2Seconds.Value : timing.SuggestedBeat2Seconds;
            double beat3 = authority?.UseLockedBeats == true ? authority.LockedBeat3Seconds : manualBeats && context.ExistingBeat3Seconds != null ? context.ExistingBeat3Seconds.Value : timing.SuggestedBeat3Seconds;
            // Contract confidence is used only when it is above zero; otherwise the score set's
            // suggestion confidence is used. PreviewSeconds is audio length held to 8–10 s: 12 s
            // gives 10, 9 s gives 9, and 5 s, or audio of 0.05 s or less, gives 8. Alternatives
            // are the top two non-primary hypotheses, wishes the top four and risks the top three,
            // each formatted with two decimals and joined by " • ". A contract with empty lists
            // yields empty strings rather than the "No …" texts.
            HookPlan plan = new HookPlan
            {
                HookType = hookType,
                ConfidenceScore = contract != null && contract.Confidence > 0d ? contract.Confidence : scores.SuggestionConfidenceScore,
                ConfidenceState = ToConfidence(contract != null && contract.Confidence > 0d ? contract.Confidence : scores.SuggestionConfidenceScore),
                RetentionPotentialScore = scores.RetentionPotentialScore,
                Beat1Seconds = beat1,
                Beat2Seconds = beat2,
                Beat3Seconds = beat3,
                CompatibilityBeatFieldsOnly = true,
                StartOwnership = "Sequence opening cluster",
                PreviewSeconds = Math.Max(8d, Math.Min(10d, timing.AudioDurationSeconds > 0.05 ? timing.AudioDurationSeconds : 8d)),
                Transition12DurationSeconds = 1.44,
                Transition23DurationSeconds = 1.62,
                RevealFadeSeconds = 0.5,
                TransitionFadeSeconds = 0.3,
                StrategyFamilyLabel = family != HookStrategyFamily.Unknown ? family.ToString() : hookType.ToString(),
                ActionContractSummary = contract?.Summary ?? "No action contract.",
                DecisivenessScore = contract?.Decisiveness ?? 0d,
                AlternativeSummary = contract == null ? "No alternatives." : string.Join(" • ", contract.Hypotheses.Where(x => !x.IsPrimary).OrderByDescending(x => x.Score).Take(2).Select(x => $"{x.Family} {x.Score:0.00}")),
                TargetWishSummary = contract == null ? "No target wishes." : string.Join(" • ", contract.TargetWishes.OrderByDescending(x => x.Confidence).Take(4).Select(x => $"{x.Kind} {x.Confidence:0.00}")),
                RiskSummary = contract == null ? "No risks." : string.Join(" • ", contract.Risks.OrderByDescending(x => x.Severity).Take(3).Select(x => $"{x.Kind} {x.Severity:0.00}")),
                SceneUnderstandingPlan = contract?.SceneUnderstandingPlan,
                SceneArcPlan = contract?.SceneUnderstandingPlan?.SceneArcPlan
            };

            // SceneArcPlan comes only from the contract, so this block runs only when a contract
            // is present. Its compact summary goes both into the action summary and to the front
            // of the explanation list.
            if (plan.SceneArcPlan != null)
            {
                // The bare "Arc=" form is used only when the contract summary is empty or
                // whitespace, because a null summary has already become "No action contract.".
                plan.ActionContractSummary = string.IsNullOrWhiteSpace(plan.ActionContractSummary) ? "Arc=" + plan.SceneArcPlan.BuildCompactSummary() : plan.ActionContractSummary + " | Arc=" + plan.SceneArcPlan.BuildCompactSummary();
                // Later stages also insert at index 0, so in the final list the narrative-window
                // note comes first, then the preset note, then this arc line, then the event lines
                // added below.
                plan.WhyThisSuggestion.Insert(0, "Scene arc: " + plan.SceneArcPlan.BuildCompactSummary());
            }

            if (contract != null)
            {
                // Takes the first four forbidden interpretations in the contract's own order, with
                // no sorting.
                plan.ForbiddenInterpretations = contract.ForbiddenInterpretations.Take(4).ToList();
                // The three most important events each become one line, e.g. "ActionKind →
                // TargetWish (2.0-3.5s): reason", with times shown to one decimal.
                foreach (HookActionEvent contractEvent in contract.Events.OrderByDescending(x => x.Importance).Take(3))
                    plan.WhyThisSuggestion.Add($"{contractEvent.ActionKind} → {contractEvent.TargetWish} ({contractEvent.StartSeconds:0.0}-{contractEvent.EndSeconds:0.0}s): {contractEvent.Reason}");
                // Only the two most severe risks become warnings. Every one is coded LowConfidence
                // whatever its kind, and severity 0.65 or more is labelled "Warning" while lower
                // values, e.g. 0.5, are labelled "Info".
                foreach (HookRiskFlag risk in contract.Risks.OrderByDescending(x => x.Severity).Take(2))
                {
                    plan.Warnings.Add(new HookWarning
                    {
                        Code = HookWarningCode.LowConfidence,
                        Title = risk.Kind.ToString(),
                        Message = risk.Message,
                        Severity = risk.Severity >= 0.65 ? "Warning" : "Info"
                    });
                }
            }

            return plan;
        }

        /// <summary>
        /// Public entry point. Context, scores and timing are required; the contract, an explicit
        /// strategy family and the authority decision are optional and change which presets,
        /// windows and locks apply.
        /// </summary>
        public HookPlan BuildPlan(
            HookType hookType,
            HookEngineContext context,
            HookScoreSet scores,
            HookTimingDescriptor timing,
            HookActionContract? contract = null,
            HookStrategyFamily? strategyFamily = null,
            HookAuthorityDecision? authority = null)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (scores == null) throw new ArgumentNullException(nameof(scores));
            if (timing == null) throw new ArgumentNullException(nameof(timing));

            // The intensity scalar multiplies the tease, reveal and payoff intensities in the
            // presets: Low gives 0.88, High gives 1.18, and any other preference gives 1.0.
            double scalar = context.IntensityPreference switch
            {
                HookIntensityPreference.Low => 0.88,
                HookIntensityPreference.High => 1.18,
                _ => 1.0
            };

            // Family precedence: an explicit argument wins, then the authority's primary family,
            // then the contract's, and Unknown only when none is given. Unknown is one of the
            // families that allows the ocean-threat preset.
            HookStrategyFamily family = strategyFamily ?? authority?.PrimaryFamily ?? contract?.PrimaryFamily ?? HookStrategyFamily.Unknown;
            HookPlan plan = BuildBase(context, scores, timing, hookType, contract, family, authority);
            // The lock is applied after BuildBase and before the presets. The strategy preset
            // below assigns its own transition and pre-hook durations, so the lock is applied
            // again after it, and ApplyDeliveryPreset and ApplyNarrativeWindows check
            // HookAuthorityLocked before touching beats.
            ApplyAuthorityLock(plan, authority, hookType, family);

            // Computed once from the context's combined text and shared by the strategy preset and
            // the narrative-window builder, so both see the same ocean verdict and route id.
            HookOceanThreatAnalysis analysis = HookOceanThreatAnalyzer.AnalyzeText(HookOceanThreatAnalyzer.BuildCombinedText(context));
            bool ocean = analysis.IsOceanThreat;
            double oceanScore = analysis.Score;

            // Overwrites the effect ids, transition and pre-hook durations, intensities and the
            // descriptive texts that BuildBase set up.
            ApplyStrategyPreset(plan, family, context, scores, timing, contract, scalar, ocean, oceanScore);
            // Because the locked pre-hook value goes through Math.Max, a longer pre-hook from the
            // preset survives this second pass, while the locked transition durations replace the
            // preset's outright.
            ApplyAuthorityLock(plan, authority, hookType, family);
            ApplyDeliveryPreset(plan, contract?.DeliveryContract, timing);
            // Runs after the delivery preset, so on an unlocked plan the window-derived beats and
            // transitions replace the delivery adjustments to Beat1 and the first transition.
            ApplyNarrativeWindows(plan, context, timing, contract, analysis);
            // Both advisors run after plan.NarrativeWindows has been set, and they receive the
            // authority decision.
            HookTimingFusionAdvisor.ApplyNarrationTimingWindows(plan, context, timing, authority);
            // The null-forgiving operator here is redundant at run time, because scores was
            // already checked for null at the top of this method.
            HookTimingFusionAdvisor.ApplyCinematicTimingFusion(plan, context, timing, contract, scores! , narrative: null, authority: authority);
            // Runs after every stage that can set a transition id, so the hash below always sees
            // the promoted ids.
            PromoteStandardTransitions(plan);
            // This first hash exists so the execution plan is built from a plan that already has a
            // PlanHash. AttachExecutionPlan also stamps the execution plan's PlanId and
            // Fingerprint with it.
            plan.PlanHash = ComputePlanHash(plan);

            // Returns without attaching anything unless the plan is authority-locked; the next
            // call then does nothing when no execution plan is attached.
            AttachExecutionPlan(plan, context, timing);
            // Copies execution timings back into the beat and transition fields, so the plan hash
            // must be computed again after it.
            ApplyCompatibilityBeatFieldsFromExecutionPlan(plan);
            // Rehashing here makes the final hash cover the execution-plan fields and the
            // rewritten beats; the block below restamps PlanId and Fingerprint so they equal this
            // final hash rather than the first one.
            plan.PlanHash = ComputePlanHash(plan);

            if (plan.HookExecutionPlan != null)
            {
                plan.HookExecutionPlan.PlanId = plan.PlanHash;
                plan.HookExecutionPlan.Fingerprint = plan.PlanHash;
            }

            return plan;
        }

        /// <summary>
        /// Normalizes both transition ids through PromoteStandardTransitionId; a null plan is
        /// ignored.
        /// </summary>
        private static void PromoteStandardTransitions(HookPlan plan)
        {
            if (plan == null)
                return;

            plan.Transition12EffectId = PromoteStandardTransitionId(plan.Transition12EffectId);
            plan.Transition23EffectId = PromoteStandardTransitionId(plan.Transition23EffectId);
        }

        /// <summary>
        /// Records the authority decision on the plan and optionally forces locked beats and
        /// durations. A null authority leaves the plan unlocked and keeps
        /// CompatibilityBeatFieldsOnly at the true value BuildBase set.
        /// </summary>
        private static void ApplyAuthorityLock(HookPlan plan, HookAuthorityDecision? authority, HookType hookType, HookStrategyFamily family)
        {
            if (plan == null || authority == null)
                return;

            // The authority fields are written even when IsLocked is false; only the lock flag and
            // the compatibility flag reflect IsLocked.
            plan.HookAuthorityLocked = authority.IsLocked;
            plan.HookAuthorityControllerVersion = authority.ControllerVersion;
            plan.HookAuthoritySelectedType = authority.PrimaryHookType.ToString();
            plan.HookAuthoritySelectedFamily = authority.PrimaryFamily.ToString();
            plan.HookAuthoritySummary = $"Authority={authority.ControllerVersion}; Candidate={family}/{hookType}; Primary={authority.PrimaryFamily}/{authority.PrimaryHookType}; SceneLocked={authority.SceneOwnerLocked}";
            plan.CompatibilityBeatFieldsOnly = !authority.IsLocked;

            // UseLockedBeats is checked on its own, so beats can be forced even on an authority
            // decision that is not locked.
            if (authority.UseLockedBeats)
            {
                plan.Beat1Seconds = authority.LockedBeat1Seconds;
                plan.Beat2Seconds = authority.LockedBeat2Seconds;
                plan.Beat3Seconds = authority.LockedBeat3Seconds;
            }

            if (authority.UseLockedDurations)
            {
                // The pre-hook duration can only grow, e.g. a preset value of 0.12 against a
                // locked value of 0.08 stays 0.12, whereas both transition durations are replaced
                // directly.
                plan.PreHookDurationSeconds = Math.Max(plan.PreHookDurationSeconds, authority.LockedPreHookDurationSeconds);
                plan.Transition12DurationSeconds = authority.LockedTransition12DurationSeconds;
                plan.Transition23DurationSeconds = authority.LockedTransition23DurationSeconds;
            }
        }

        /// <summary>
        /// Maps blank ids and three listed ids, compared case-insensitively, to the three-stage
        /// gate id; any other id is returned unchanged.
        /// </summary>
        private static string PromoteStandardTransitionId(string? effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
                return "VS|Transition.CineThreeStageGate";

            // Returns the canonical spelling even for an input that differs only in case, so every
            // matching id ends up with one casing in the plan and in its hash.
            if (string.Equals(effectId, "VS|Transition.CineThreeStageGate", StringComparison.OrdinalIgnoreCase))
                return "VS|Transition.CineThreeStageGate";

            if (string.Equals(effectId, "VS|Transition.CineForwardGate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effectId, "VS|Transition.RevealTearMorph", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effectId, "VS|Transition.InkRevealMorph", StringComparison.OrdinalIgnoreCase))
            {
                return "VS|Transition.CineThreeStageGate";
            }

            return effectId;
        }

        /// <summary>
        /// Public and static so it can also be called outside BuildPlan. It does nothing to an
        /// unlocked plan; otherwise it builds the execution plan, stamps it with the plan hash and
        /// clears CompatibilityBeatFieldsOnly.
        /// </summary>
        public static HookPlan AttachExecutionPlan(HookPlan plan, HookEngineContext context, HookTimingDescriptor timing)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (!plan.HookAuthorityLocked) return plan;

            // Fills in a missing hash so PlanId and Fingerprint are never blank, even when this is
            // called on a plan that was never hashed.
            if (string.IsNullOrWhiteSpace(plan.PlanHash))
                plan.PlanHash = ComputePlanHash(plan);

            var executionBuilder = new MasterOnly.HookExecutionPlanBuilder();
            // A null context or timing is replaced with a freshly constructed default instance
            // instead of being passed on as null.
            plan.HookExecutionPlan = executionBuilder.Build(plan, context ?? new HookEngineContext(), timing ?? new HookTimingDescriptor());
            plan.HookExecutionPlan.PlanId = plan.PlanHash;
            plan.HookExecutionPlan.Fingerprint = plan.PlanHash;
            plan.CompatibilityBeatFieldsOnly = false;
            return plan;
        }

        /// <summary>
        /// Makes the execution plan the source of the legacy beat fields: Beat1 is the end of the
        /// scene A hold, Beat2 the end of the A→B reveal, and Beat3 the start of the scene C
        /// payoff.
        /// </summary>
        private static void ApplyCompatibilityBeatFieldsFromExecutionPlan(HookPlan plan)
        {
            if (plan?.HookExecutionPlan == null) return;

            HookExecutionPlan execution = plan.HookExecutionPlan;
            plan.DeliveryPackId = execution.DeliveryPackId;
            plan.PrimaryDeliveryClass = execution.PrimaryDeliveryClass;
            // The hold minimum becomes the actual hold length, never negative; e.g. a hold from
            // 0.4 to 3.1 gives 2.7.
            plan.SceneAHoldMinSeconds = Math.Max(0d, execution.SceneAHoldEndSeconds - execution.SceneAHoldStartSeconds);
            // The build step count is only raised, never lowered, by the execution plan.
            plan.SceneBBuildStepCount = Math.Max(plan.SceneBBuildStepCount, execution.SceneBBuildStepCount);
            plan.Beat1Seconds = execution.SceneAHoldEndSeconds;
            plan.Beat2Seconds = execution.RevealABEndSeconds;
            plan.Beat3Seconds = execution.SceneCPayoffStartSeconds;
            // Durations change only for windows with positive length; e.g. an A→B reveal from 3.0
            // to 4.4 gives 1.4, while an empty or inverted window keeps the earlier duration.
            if (execution.RevealABEndSeconds > execution.RevealABStartSeconds)
                plan.Transition12DurationSeconds = execution.RevealABEndSeconds - execution.RevealABStartSeconds;
            if (execution.RevealBCEndSeconds > execution.RevealBCStartSeconds)
                plan.Transition23DurationSeconds = execution.RevealBCEndSeconds - execution.RevealBCStartSeconds;
            plan.CompatibilityBeatFieldsOnly = false;
        }

        /// <summary>
        /// Fingerprints the fields listed below by serializing them as JSON and hashing the UTF-8
        /// text with SHA-256, giving a 64-character uppercase hex string. Fields not listed, such
        /// as explanations, warnings, confidence and delivery summaries, do not affect the hash,
        /// and adding, removing or renaming members here changes every hash.
        /// </summary>
        public static string ComputePlanHash(HookPlan plan)
        {
            var payload = new
            {
                plan.HookType,
                plan.StrategyFamilyLabel,
                plan.ActionContractSummary,
                plan.DecisivenessScore,
                plan.Beat1Seconds,
                plan.Beat2Seconds,
                plan.Beat3Seconds,
                plan.MotionEffectId,
                plan.Transition12EffectId,
                plan.Transition23EffectId,
                plan.Beat1EffectId,
                plan.Beat2EffectId,
                plan.Beat3EffectId,
                plan.PreHookEffectId,
                plan.PreHookDurationSeconds,
                plan.DirectorMotionStrength,
                plan.DirectorMotionNoiseScale,
                plan.DirectorMotionSpeed,
                plan.TeaseIntensity,
                plan.RevealIntensity,
                plan.PayoffIntensity,
                plan.MicroLifeEnabled,
                plan.SequenceFamily,
                plan.PersistentMicroLifeProfileId,
                plan.RevealMicroLifeProfileId,
                plan.PayoffMicroLifeProfileId,
                plan.PersistentMicroLifeAmount,
                plan.RevealMicroLifeAmount,
                plan.PayoffMicroLifeAmount,
                plan.SecondaryAnchorX,
                plan.SecondaryAnchorY,
                plan.SecondaryAnchorRadius,
                plan.TransitionSoftness,
                plan.TargetPresenceBias,
                plan.SourceDriftAmount,
                plan.DestinationDriftAmount,
                plan.PersistentParticleAmount,
                plan.PersistentLightingPulseAmount,
                plan.PersistentShadowBreathAmount,
                plan.RevealCarryOverAmount,
                plan.PayoffCarryOverAmount,
                plan.AnchorInheritance,
                plan.TransitionMotionBoost,
                plan.FilmicSelectedHookStrategy,
                plan.FilmicNodeSummary,
                plan.FilmicRelationSummary,
                plan.FilmicFocusGuidanceSummary,
                plan.FilmicMotionPolicySummary,
                plan.FilmicTransitionPolicySummary,
                plan.FilmicRevealPolicySummary,
                plan.FilmicRevealOwnershipSummary,
                plan.FilmicVisibilitySummary,
                plan.FilmicProtectedZoneSummary,
                plan.FilmicProtectedZoneCount,
                plan.FilmicLateRevealZoneCount,
                plan.FilmicConfidenceScore,
                plan.HookAuthorityLocked,
                plan.HookAuthorityControllerVersion,
                plan.HookAuthoritySummary,
                plan.HookAuthoritySelectedType,
                plan.HookAuthoritySelectedFamily,
                plan.ForbiddenInterpretations,
                NarrativeWindows = plan.NarrativeWindows == null ? null : new
                {
                    plan.NarrativeWindows.RouteId,
                    plan.NarrativeWindows.HookImpactStart,
                    plan.NarrativeWindows.HookImpactEnd,
                    plan.NarrativeWindows.Beat2Start,
                    plan.NarrativeWindows.Transition1End,
                    plan.NarrativeWindows.MidEscalation1Start,
                    plan.NarrativeWindows.MidEscalation2Start,
                    plan.NarrativeWindows.PrePayoffStart,
                    plan.NarrativeWindows.Transition2Start,
                    plan.NarrativeWindows.PayoffStart,
                    plan.NarrativeWindows.PayoffHoldEnd
                },
                ExecutionPlan = plan.HookExecutionPlan == null ? null : new
                {
                    plan.HookExecutionPlan.OrderedNodeCount,
                    plan.HookExecutionPlan.TotalDurationSeconds,
                    plan.HookExecutionPlan.SceneAHoldStartSeconds,
                    plan.HookExecutionPlan.SceneAHoldEndSeconds,
                    plan.HookExecutionPlan.RevealABStartSeconds,
                    plan.HookExecutionPlan.RevealABEndSeconds,
                    plan.HookExecutionPlan.SceneBBuildStepCount,
                    plan.HookExecutionPlan.RevealBCStartSeconds,
                    plan.HookExecutionPlan.RevealBCEndSeconds,
                    plan.HookExecutionPlan.SceneCPayoffStartSeconds,
                    plan.HookExecutionPlan.SceneCPayoffEndSeconds,
                    plan.HookExecutionPlan.TailHoldEndSeconds,
                    plan.HookExecutionPlan.DeliveryPackId,
                    plan.HookExecutionPlan.PrimaryDeliveryClass,
                    plan.HookExecutionPlan.ImmutableOwner,
                    plan.HookExecutionPlan.TailCoverageRequired
                }
            };
            // The nested window and execution-plan objects serialize as JSON null when absent, so
            // attaching an execution plan alone changes the hash.
            string raw = System.Text.Json.JsonSerializer.Serialize(payload);
            byte[] bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Sets plan.NarrativeWindows, taking them from the contract or building them, and on an
        /// unlocked plan derives beats and transition durations from them.
        /// </summary>
        private static void ApplyNarrativeWindows(
            HookPlan plan,
            HookEngineContext context,
            HookTimingDescriptor timing,
            HookActionContract? contract,
            HookOceanThreatAnalysis analysis)
        {
            // The total is the largest of the timing audio length, Beat3 plus 0.75 and the context
            // audio length, where audio of 0.05 s or less counts as 0. Example: timing audio 0,
            // Beat3 at 9.0 and context audio 12 give 12.
            double totalDurationSeconds = Math.Max(
                timing.AudioDurationSeconds > 0.05 ? timing.AudioDurationSeconds : 0d,
                Math.Max(plan.Beat3Seconds + 0.75, context.AudioDurationSeconds > 0.05 ? context.AudioDurationSeconds : 0d));
            // The 8 s floor applies even with no audio at all; e.g. Beat3 at 5.0 with no audio
            // gives 5.75, which is raised to 8.
            totalDurationSeconds = Math.Max(totalDurationSeconds, 8d);

            // Contract windows are cloned so that normalizing them here does not change the
            // contract's own instance.
            HookNarrativeWindows windows = contract?.NarrativeWindows != null
                ? CloneNarrativeWindows(contract.NarrativeWindows)
                : BuildNarrativeWindowsFromPlan(plan, context, timing, totalDurationSeconds, analysis);
            windows.ValidateAndNormalize(totalDurationSeconds);
            plan.NarrativeWindows = windows;

            // Writes back a separate copy, so the contract then carries the normalized windows
            // without sharing one object with the plan.
            if (contract != null)
                contract.NarrativeWindows = CloneNarrativeWindows(windows);

            // Example: Beat2Start 4.6 and Transition1End 6.2 give a first transition of 1.6.
            // Lengths under 0.25 are raised to 0.25, and the pre-hook is raised to the impact
            // window's length but never below 0.08.
            if (!plan.HookAuthorityLocked)
            {
                plan.Beat1Seconds = windows.HookImpactEnd;
                plan.Beat2Seconds = windows.Beat2Start;
                plan.Beat3Seconds = windows.PayoffStart;
                plan.Transition12DurationSeconds = Math.Max(0.25, windows.Transition1End - windows.Beat2Start);
                plan.Transition23DurationSeconds = Math.Max(0.25, windows.PayoffStart - windows.Transition2Start);
                plan.PreHookDurationSeconds = Math.Max(plan.PreHookDurationSeconds, Math.Max(0.08, windows.HookImpactEnd - windows.HookImpactStart));
            }

            // The route note is inserted at index 0, so it heads the explanation list ahead of the
            // preset's note.
            if (analysis.IsOceanThreat)
            {
                plan.WhyThisSuggestion.Insert(0, "Narrative windows protected by " + windows.RouteId + ": impact, staggered mid escalation, and prepared payoff handoff.");
            }
            else
            {
                plan.WhyThisSuggestion.Insert(0, "Narrative windows protected by " + windows.RouteId + ": guarded reveal ownership and delayed payoff.");
            }
        }

        /// <summary>
        /// Chooses one of three window layouts: story timing when the policy says story timing owns
        /// the beats, the ocean layout when the analysis flags an ocean threat, and otherwise the
        /// default layout based on the plan's current beats.
        /// </summary>
        private static HookNarrativeWindows BuildNarrativeWindowsFromPlan(
            HookPlan plan,
            HookEngineContext context,
            HookTimingDescriptor timing,
            double totalDurationSeconds,
            HookOceanThreatAnalysis analysis)
        {
            if (StoryTimingOwnershipPolicy.ShouldStoryTimingOwnBeats(context))
            {
                var storyWindows = BuildNarrativeWindowsFromStoryTiming(timing, totalDurationSeconds, analysis);
                storyWindows.ValidateAndNormalize(totalDurationSeconds);
                return storyWindows;
            }

            // With fewer than three resolved nodes, the default layout pushes the pre-payoff,
            // second transition and payoff toward the very end.
            bool has3Nodes = context.ResolvedNodeCount >= 3;
            if (analysis.IsOceanThreat)
            {
                // Fractions of the total with fixed floors. For a 20 s total: impact ends at 1.4,
                // Beat2 at 4.8, the first transition ends at 6.2, the escalations start at 8.8 and
                // 11.6, pre-payoff at 15.8, the second transition at 17.0 (its floor) and payoff
                // at 18.0 (its floor). For short totals the floors win, e.g. an 8 s total gives
                // Beat2 at 4.6.
                var oceanWindows = new HookNarrativeWindows
                {
                    HookImpactStart = 0d,
                    HookImpactEnd = Math.Min(totalDurationSeconds, Math.Max(1.1, totalDurationSeconds * 0.07)),
                    Beat2Start = Clamp(totalDurationSeconds * 0.24, 4.6, Math.Min(6.2, totalDurationSeconds - 4.0)),
                    Transition1End = Clamp(totalDurationSeconds * 0.31, 5.6, Math.Min(7.2, totalDurationSeconds - 3.2)),
                    MidEscalation1Start = Clamp(totalDurationSeconds * 0.44, 8.2, Math.Min(10.4, totalDurationSeconds - 2.6)),
                    MidEscalation2Start = Clamp(totalDurationSeconds * 0.58, 11.0, Math.Min(13.8, totalDurationSeconds - 2.0)),
                    PrePayoffStart = Clamp(totalDurationSeconds * 0.79, 15.8, Math.Min(17.8, totalDurationSeconds - 1.2)),
                    Transition2Start = Clamp(totalDurationSeconds * 0.84, 17.0, Math.Min(18.6, totalDurationSeconds - 0.9)),
                    PayoffStart = Clamp(totalDurationSeconds * 0.88, 18.0, Math.Min(19.2, totalDurationSeconds - 0.45)),
                    PayoffHoldEnd = totalDurationSeconds,
                    OceanThreatTheme = true,
                    ProtectedTimingRoute = true,
                    RequireMonotonicReveal = true,
                    RouteId = analysis.RouteId.Length == 0 ? "OceanThreatSequenceNarrativeRoute" : analysis.RouteId
                };
                oceanWindows.ValidateAndNormalize(totalDurationSeconds);
                return oceanWindows;
            }

            // For a 10 s total, Beat2 at 3.5, Beat3 at 8.5 and three nodes: impact ends at 0.9,
            // Beat2 at 3.5, the first transition ends at 4.5, the escalations start at 5.6 and
            // 6.8, pre-payoff at 8.0, the second transition at 8.6 and payoff at 8.5. With fewer
            // nodes, pre-payoff is 8.4, the transition 9.2 and payoff 10.
            var defaultWindows = new HookNarrativeWindows
            {
                HookImpactStart = 0d,
                HookImpactEnd = Math.Min(totalDurationSeconds, Math.Max(0.9, totalDurationSeconds * 0.06)),
                Beat2Start = Clamp(plan.Beat2Seconds > 0.05 ? plan.Beat2Seconds : totalDurationSeconds * 0.34, 2.8, totalDurationSeconds * 0.52),
                Transition1End = Clamp((plan.Beat2Seconds > 0.05 ? plan.Beat2Seconds : totalDurationSeconds * 0.34) + Math.Max(1.0, totalDurationSeconds * 0.08), 3.6, totalDurationSeconds * 0.62),
                MidEscalation1Start = Clamp(totalDurationSeconds * 0.56, 5.0, totalDurationSeconds * 0.70),
                MidEscalation2Start = Clamp(totalDurationSeconds * 0.68, 6.4, totalDurationSeconds * 0.80),
                PrePayoffStart = has3Nodes ? Clamp(totalDurationSeconds * 0.80, 7.2, totalDurationSeconds * 0.88) : totalDurationSeconds * 0.84,
                Transition2Start = has3Nodes ? Clamp(totalDurationSeconds * 0.86, 7.8, totalDurationSeconds * 0.93) : totalDurationSeconds * 0.92,
                PayoffStart = has3Nodes ? Clamp(plan.Beat3Seconds > 0.05 ? plan.Beat3Seconds : totalDurationSeconds * 0.90, 8.2, totalDurationSeconds - 0.2) : totalDurationSeconds,
                PayoffHoldEnd = totalDurationSeconds,
                OceanThreatTheme = false,
                ProtectedTimingRoute = true,
                RequireMonotonicReveal = true,
                RouteId = "DefaultSequenceNarrativeRoute"
            };
            defaultWindows.ValidateAndNormalize(totalDurationSeconds);
            return defaultWindows;
        }

        /// <summary>
        /// Takes each window from the story timing where present and falls back to fractions of the
        /// total, with each fallback kept after the previous point. For a 10 s total with no
        /// windows, the hook ends at 1.6, Beat2 starts at 3.0, the first transition ends at 3.24,
        /// the second transition runs 5.8–7.2, and the payoff runs from 8.0 to 10.
        /// </summary>
        private static HookNarrativeWindows BuildNarrativeWindowsFromStoryTiming(
            HookTimingDescriptor timing,
            double totalDurationSeconds,
            HookOceanThreatAnalysis analysis)
        {
            double hookStart = timing.PreHookWindow?.StartSeconds ?? 0d;
            double hookEnd = timing.Beat1Window?.EndSeconds ?? Math.Min(totalDurationSeconds, Math.Max(0.9, totalDurationSeconds * 0.16));
            double beat2Start = timing.Beat2Window?.StartSeconds ?? Math.Max(hookEnd + 0.35, totalDurationSeconds * 0.3);
            double transition1End = timing.Reveal12Window?.EndSeconds ?? Math.Max(beat2Start + 0.24, hookEnd + 0.4);
            double reveal23Start = timing.Reveal23Window?.StartSeconds ?? Math.Max(transition1End + 0.4, totalDurationSeconds * 0.58);
            double reveal23End = timing.Reveal23Window?.EndSeconds ?? Math.Max(reveal23Start + 0.28, totalDurationSeconds * 0.72);
            // The payoff-lock window takes priority over the Beat3 window for both the start and
            // the end of the payoff.
            double payoffStart = timing.PayoffLockWindow?.StartSeconds ?? timing.Beat3Window?.StartSeconds ?? Math.Max(reveal23End + 0.2, totalDurationSeconds * 0.8);
            double payoffEnd = timing.PayoffLockWindow?.EndSeconds ?? timing.Beat3Window?.EndSeconds ?? totalDurationSeconds;

            // The escalations sit about one third and two thirds of the way from Beat2 to the
            // second transition, at least just after the previous point. In the 10 s example, mid1
            // is 3.924, mid2 4.904 and pre-payoff 7.6, the payoff start less 0.4.
            double mid1 = Math.Max(transition1End + 0.2, beat2Start + Math.Max(0.35, (reveal23Start - beat2Start) * 0.33));
            double mid2 = Math.Max(mid1 + 0.18, beat2Start + Math.Max(0.55, (reveal23Start - beat2Start) * 0.68));
            double prePayoffStart = Math.Max(reveal23End + 0.08, payoffStart - Math.Max(0.3, totalDurationSeconds * 0.04));

            return new HookNarrativeWindows
            {
                HookImpactStart = Math.Max(0d, hookStart),
                HookImpactEnd = hookEnd,
                Beat2Start = beat2Start,
                Transition1End = transition1End,
                MidEscalation1Start = mid1,
                MidEscalation2Start = mid2,
                PrePayoffStart = prePayoffStart,
                Transition2Start = reveal23Start,
                PayoffStart = payoffStart,
                PayoffHoldEnd = Math.Max(payoffEnd, totalDurationSeconds),
                OceanThreatTheme = analysis.IsOceanThreat,
                ProtectedTimingRoute = true,
                RequireMonotonicReveal = true,
                RouteId = analysis.IsOceanThreat ? "StoryTimingOceanThreatRoute" : "StoryTimingNarrativeRoute"
            };
        }

        /// <summary>
        /// Copies only the members listed here into a new instance; a member added to
        /// HookNarrativeWindows must also be added here, or clones and the contract write-back will
        /// lose it.
        /// </summary>
        private static HookNarrativeWindows CloneNarrativeWindows(HookNarrativeWindows windows)
        {
            return new HookNarrativeWindows
            {
                HookImpactStart = windows.HookImpactStart,
                HookImpactEnd = windows.HookImpactEnd,
                Beat2Start = windows.Beat2Start,
                Transition1End = windows.Transition1End,
                MidEscalation1Start = windows.MidEscalation1Start,
                MidEscalation2Start = windows.MidEscalation2Start,
                PrePayoffStart = windows.PrePayoffStart,
                Transition2Start = windows.Transition2Start,
                PayoffStart = windows.PayoffStart,
                PayoffHoldEnd = windows.PayoffHoldEnd,
                RequireMonotonicReveal = windows.RequireMonotonicReveal,
                OceanThreatTheme = windows.OceanThreatTheme,
                ProtectedTimingRoute = windows.ProtectedTimingRoute,
                RouteId = windows.RouteId
            };
        }

        /// <summary>
        /// Unlike Math.Clamp, which throws when min exceeds max, this raises max to min, so the
        /// result is min; e.g. Clamp(1.92, 4.6, 4.0) returns 4.6.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (max < min) max = min;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Scores of 0.72 and above give High, 0.52 up to 0.72 gives Medium, and anything lower
        /// gives Low; e.g. 0.6 gives Medium.
        /// </summary>
        private static HookConfidenceState ToConfidence(double score)
        {
            if (score >= 0.72d) return HookConfidenceState.High;
            if (score >= 0.52d) return HookConfidenceState.Medium;
            return HookConfidenceState.Low;
        }

        /// <summary>
        /// Reveal intensity below 0.85 gives "Subtle" and above 1.08 gives "Punchy"; anything in
        /// between, inclusive, gives "Balanced".
        /// </summary>
        private static string ToIntensityLabel(double value)
        {
            if (value < 0.85d) return "Subtle";
            if (value > 1.08d) return "Punchy";
            return "Balanced";
        }

        /// <summary>
        /// An ocean threat combined with a generic family takes the ocean preset and returns early;
        /// every other case sets the full group of effect ids, durations, intensities and texts for
        /// one family. The durations set here may later be replaced by the lock, delivery, window
        /// and execution stages.
        /// </summary>
        private static void ApplyStrategyPreset(HookPlan plan, HookStrategyFamily family, HookEngineContext context, HookScoreSet scores, HookTimingDescriptor timing, HookActionContract? contract, double scalar, bool oceanThreat, double oceanThreatScore)
        {
            if (oceanThreat && ShouldUseOceanThreatPreset(family))
            {
                ApplyOceanThreatPreset(plan, context, scalar, oceanThreatScore);
                return;
            }

            // Families without their own case, including EnvironmentalOmen, PayoffProtection and
            // Unknown when no ocean threat was found, take the default branch.
            switch (family)
            {
                case HookStrategyFamily.ThresholdLightTension:
                    plan.Explanation = "The hook reads as threshold-light tension: the scene should feel alive first, then the light event should punctuate the corridor instead of arriving as a random late spike.";
                    plan.RevealCurve = "Escalation under unstable light";
                    plan.MotionStyle = "Tense ambient carry";
                    plan.RevealTarget = context.ResolvedNodeCount >= 3 ? "Build cluster, then protected payoff cluster" : "Build cluster";
                    plan.MotionEffectId = "VS|Motion.CineAnchorFlow";
                    plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat3EffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookEffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookDurationSeconds = 0.08d;
                    plan.DirectorMotionStrength = 1.65d;
                    plan.DirectorMotionNoiseScale = 1.12d;
                    plan.DirectorMotionSpeed = 0.12d;
                    plan.TeaseIntensity = 0.66d * scalar;
                    plan.RevealIntensity = 0.84d * scalar;
                    plan.PayoffIntensity = 0.96d * scalar;
                    plan.Transition12DurationSeconds = 1.26d;
                    plan.Transition23DurationSeconds = 1.54d;
                    plan.RevealFadeSeconds = 0.44d;
                    plan.TransitionFadeSeconds = 0.28d;
                    plan.WhyThisSuggestion.Insert(0, "Primary reading is light-driven corridor pressure, not generic reflection leakage.");
                    break;
                case HookStrategyFamily.DoorRevealSuspense:
                    plan.Explanation = "The hook reads as aperture suspense. The engine should treat the door/window opening as a specific event instead of smearing the whole scene into a leak.";
                    plan.RevealCurve = "Aperture suspense";
                    plan.MotionStyle = "Threshold breathing";
                    plan.RevealTarget = context.ResolvedNodeCount >= 3 ? "Door-led handoff into the build cluster, then payoff cluster" : "Door-led reveal";
                    plan.MotionEffectId = "VS|Motion.CineAnchorFlow";
                    plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat3EffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookEffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookDurationSeconds = 0.08d;
                    plan.DirectorMotionStrength = 1.54d;
                    plan.DirectorMotionNoiseScale = 1.08d;
                    plan.DirectorMotionSpeed = 0.10d;
                    plan.TeaseIntensity = 0.62d * scalar;
                    plan.RevealIntensity = 0.8d * scalar;
                    plan.PayoffIntensity = 0.92d * scalar;
                    plan.Transition12DurationSeconds = 1.2d;
                    plan.Transition23DurationSeconds = 1.5d;
                    plan.RevealFadeSeconds = 0.42d;
                    plan.TransitionFadeSeconds = 0.28d;
                    plan.WhyThisSuggestion.Insert(0, "Primary reading is aperture suspense with localized opening pressure.");
                    break;
                case HookStrategyFamily.ReflectionMismatch:
                    plan.Explanation = "The hook reads as reflection mismatch. Keep the wrongness local and reflective instead of turning the whole frame into an arbitrary pull.";
                    plan.RevealCurve = "Localized mismatch";
                    plan.MotionStyle = "Reflective drift";
                    plan.RevealTarget = context.ResolvedNodeCount >= 3 ? "Localized mismatch in the build cluster, then payoff cluster" : "Localized mismatch";
                    // This is the only branch that drives the overall motion and Beat2 with the
                    // reflection drift effect; Beat1, Beat3 and the pre-hook keep the anchor flow.
                    plan.MotionEffectId = "VS|ReflectionDrift";
                    plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat2EffectId = "VS|ReflectionDrift";
                    plan.Beat3EffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookEffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookDurationSeconds = 0.10d;
                    plan.DirectorMotionStrength = 1.36d;
                    plan.DirectorMotionNoiseScale = 1.02d;
                    plan.DirectorMotionSpeed = 0.10d;
                    plan.TeaseIntensity = 0.58d * scalar;
                    plan.RevealIntensity = 0.76d * scalar;
                    plan.PayoffIntensity = 0.88d * scalar;
                    plan.Transition12DurationSeconds = 1.22d;
                    plan.Transition23DurationSeconds = 1.48d;
                    plan.RevealFadeSeconds = 0.42d;
                    plan.TransitionFadeSeconds = 0.28d;
                    plan.WhyThisSuggestion.Insert(0, "Reflection behavior is strong enough to justify a dedicated reflective reading.");
                    break;
                case HookStrategyFamily.PredatorApproach:
                case HookStrategyFamily.PresenceBehindSubject:
                    plan.Explanation = "The hook reads as local approach pressure. The scene should feel like something is closing in, not like a generic center wobble.";
                    plan.RevealCurve = "Pressure then handoff";
                    plan.MotionStyle = "Parallax pressure";
                    plan.RevealTarget = context.ResolvedNodeCount >= 3 ? "Subject pressure in the build cluster, then payoff cluster" : "Subject pressure";
                    plan.MotionEffectId = "VS|Motion.CineAnchorFlow";
                    plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat3EffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookEffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookDurationSeconds = 0.10d;
                    plan.DirectorMotionStrength = 1.82d;
                    plan.DirectorMotionNoiseScale = 1.10d;
                    plan.DirectorMotionSpeed = 0.14d;
                    plan.TeaseIntensity = 0.64d * scalar;
                    plan.RevealIntensity = 0.82d * scalar;
                    plan.PayoffIntensity = 0.96d * scalar;
                    plan.Transition12DurationSeconds = 1.18d;
                    plan.Transition23DurationSeconds = 1.46d;
                    plan.RevealFadeSeconds = 0.42d;
                    plan.TransitionFadeSeconds = 0.28d;
                    plan.WhyThisSuggestion.Insert(0, "Primary reading is local approach pressure around the subject.");
                    break;
                case HookStrategyFamily.SlowTransformationDread:
                    plan.Explanation = "The hook reads as infernal slow transformation dread. Image B must escalate visibly instead of collapsing into a generic hold or environmental fallback.";
                    plan.RevealCurve = "Ignition into corruption escalation";
                    plan.MotionStyle = "Restrained infernal build";
                    plan.RevealTarget = context.ResolvedNodeCount >= 3 ? "Infernal build cluster, then payoff lock" : "Infernal build cluster";
                    plan.MotionEffectId = "VS|Motion.CineAnchorFlow";
                    plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
                    // This is the only branch that gives Beat3 the payoff-lock effect instead of
                    // the anchor flow.
                    plan.Beat3EffectId = "VS|Motion.CinePayoffLock";
                    plan.PreHookEffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookDurationSeconds = 0.10d;
                    plan.DirectorMotionStrength = 1.58d;
                    plan.DirectorMotionNoiseScale = 1.02d;
                    plan.DirectorMotionSpeed = 0.11d;
                    plan.TeaseIntensity = 0.60d * scalar;
                    plan.RevealIntensity = 0.86d * scalar;
                    plan.PayoffIntensity = 0.94d * scalar;
                    plan.Transition12DurationSeconds = 1.16d;
                    plan.Transition23DurationSeconds = 1.40d;
                    plan.RevealFadeSeconds = 0.40d;
                    plan.TransitionFadeSeconds = 0.26d;
                    plan.WhyThisSuggestion.Insert(0, "Primary reading is infernal transformation; image B must escalate with hook-owned build pressure.");
                    break;
                default:
                    plan.Explanation = "The hook stays conservative: protect readability, avoid accidental leaks, and let stronger downstream evidence decide the micro-action.";
                    plan.RevealCurve = "Protected escalation";
                    plan.MotionStyle = "Supportive drift";
                    plan.RevealTarget = context.ResolvedNodeCount >= 3 ? "Build cluster, then protected payoff cluster" : "Build cluster";
                    plan.MotionEffectId = "VS|Motion.CineAnchorFlow";
                    plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
                    plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
                    plan.Beat3EffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookEffectId = "VS|Motion.CineAnchorFlow";
                    plan.PreHookDurationSeconds = 0.12d;
                    plan.DirectorMotionStrength = 1.56d;
                    plan.DirectorMotionNoiseScale = 1.12d;
                    plan.DirectorMotionSpeed = 0.12d;
                    plan.TeaseIntensity = 0.62d * scalar;
                    plan.RevealIntensity = 0.80d * scalar;
                    plan.PayoffIntensity = 0.92d * scalar;
                    plan.Transition12DurationSeconds = 1.24d;
                    plan.Transition23DurationSeconds = 1.52d;
                    plan.RevealFadeSeconds = 0.44d;
                    plan.TransitionFadeSeconds = 0.28d;
                    plan.WhyThisSuggestion.Insert(0, "Conservative fallback keeps reveal truth protected when strategy decisiveness is low.");
                    break;
            }

            // The label follows the scaled reveal intensity; e.g. threshold-light's 0.84 gives
            // 0.9912 under High, which is "Balanced", and 0.7392 under Low, which is "Subtle".
            plan.OpeningIntensity = ToIntensityLabel(plan.RevealIntensity);
        }

        /// <summary>
        /// Only these three families give way to the ocean preset; a specific family such as
        /// DoorRevealSuspense keeps its own preset even when an ocean threat is detected.
        /// </summary>
        private static bool ShouldUseOceanThreatPreset(HookStrategyFamily family)
        {
            return family == HookStrategyFamily.EnvironmentalOmen || family == HookStrategyFamily.PayoffProtection || family == HookStrategyFamily.Unknown;
        }

        /// <summary>
        /// Scales intensities with the threat score and sets the label and effects for the ocean
        /// case, replacing the family preset entirely.
        /// </summary>
        private static void ApplyOceanThreatPreset(HookPlan plan, HookEngineContext context, double scalar, double oceanThreatScore)
        {
            // The score is floored at 0.56 and capped at 1.0; e.g. 0.3 becomes 0.56, which at
            // scalar 1.0 gives tease 0.7848, reveal 0.976 and payoff 1.076.
            double threat = Math.Clamp(Math.Max(0.56, oceanThreatScore), 0.56, 1.0);
            // The label becomes EnvironmentalOmen even when the resolved family was Unknown or
            // PayoffProtection, replacing whatever BuildBase set.
            plan.StrategyFamilyLabel = HookStrategyFamily.EnvironmentalOmen.ToString();
            plan.Explanation = "The hook reads as an ocean-scale threat: start with an immediate pressure strike, then reveal the abyssal mass in forward-only stages instead of behaving like a local face or corridor scene.";
            plan.RevealCurve = "Impact then abyssal rise";
            plan.MotionStyle = "Pressure swell";
            plan.RevealTarget = context.ResolvedNodeCount >= 3 ? "Threat-build cluster, then delayed payoff surface" : "Threat-build cluster";
            plan.MotionEffectId = "VS|Motion.CineAnchorFlow";
            plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
            plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
            plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
            plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
            plan.Beat3EffectId = "VS|Motion.CineAnchorFlow";
            plan.PreHookEffectId = "VS|Motion.CineAnchorFlow";
            plan.PreHookDurationSeconds = 0.18d;
            plan.DirectorMotionStrength = 1.86d;
            plan.DirectorMotionNoiseScale = 1.10d;
            plan.DirectorMotionSpeed = 0.14d;
            plan.TeaseIntensity = (0.74d + (threat * 0.08d)) * scalar;
            plan.RevealIntensity = (0.92d + (threat * 0.10d)) * scalar;
            plan.PayoffIntensity = (1.02d + (threat * 0.10d)) * scalar;
            plan.Transition12DurationSeconds = 1.02d;
            plan.Transition23DurationSeconds = 1.10d;
            plan.RevealFadeSeconds = 0.34d;
            plan.TransitionFadeSeconds = 0.22d;
            // Fixed at "Punchy" instead of going through ToIntensityLabel, which would give
            // "Balanced" for a reveal of, e.g., 0.976.
            plan.OpeningIntensity = "Punchy";
            plan.WhyThisSuggestion.Insert(0, "Ocean threat override rejected local face/corridor fallbacks and promoted an immediate hull-impact opener.");
            // Removes, case-insensitively, any warning whose message mentions the center-only
            // wobble phrase, including risk warnings added in BuildBase; null warnings and
            // warnings without a message are kept.
            plan.Warnings.RemoveAll(w => w != null && w.Message != null && w.Message.IndexOf("center-only wobble", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
