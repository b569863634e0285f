/*
 * Decides which hook plan counts as the story's applied authority plan and repairs the hook engine
 * state in place when it can. A plan qualifies only when it is authority-locked and already
 * carries a HookExecutionPlan. ResolveAppliedAuthorityPlan keeps a qualifying applied plan as it
 * is. Otherwise FindUpgradeableAuthorityPlan searches the suggestions for a qualifying plan, which
 * is then written back into AppliedPlan, SelectedSuggestionIndex and LastPlanHash. If no plan
 * qualifies, ClearInvalidAppliedAuthorityPlan drops locked plans that have no execution plan.
 * Separate gate helpers turn an NLRS contract snapshot into permission flags, and a mutable
 * session-state class holds per-story reveal results.
 */
using System;
using System.Linq;
using Serilog;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Integration.HookV2;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.MicroAnimation;
using VideoStoryCardData = RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData;

namespace RalmeDor.App.Features.Story.Integration.HookV2
{
    internal static class HookAuthorityStateResolver
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(HookAuthorityStateResolver));

        /// <summary>
        /// Returns null when the story or its hook state is null, or when no qualifying plan can be
        /// found. Calling this can mutate story.HookEngine: it either upgrades the applied plan or
        /// clears an invalid one. When allowUpgrade is false, a recovered plan is returned without
        /// being stored, but the clearing step still runs when nothing is recovered.
        /// </summary>
        public static HookPlan? ResolveAppliedAuthorityPlan(VideoStoryCardData story, bool allowUpgrade = true)
        {
            var hook = story?.HookEngine;
            if (hook is null)
                return null;

            // Fast path: a plan that is already applied and qualifies is returned untouched, with
            // no logging and no state change.
            if (IsMasterAuthorityPlan(hook.AppliedPlan))
                return hook.AppliedPlan;

            var recovered = FindUpgradeableAuthorityPlan(hook);
            if (recovered is null)
            {
                // The warning fires only for a locked applied plan that lacks an execution plan.
                // An unlocked or null applied plan falls through silently, and the clear call
                // below then leaves it alone.
                if (hook.AppliedPlan?.HookAuthorityLocked == true && hook.AppliedPlan.HookExecutionPlan is null)
                {
                    Log.Warning(
                        "[HOOK_AUTHORITY_REJECTED] Reason=MissingHookExecutionPlan PlanHash={PlanHash} Type={Type} Family={Family} Fix=Use only authority plans that already carry HookExecutionPlan.",
                        hook.AppliedPlan.PlanHash ?? string.Empty,
                        hook.AppliedPlan.HookAuthoritySelectedType ?? string.Empty,
                        hook.AppliedPlan.HookAuthoritySelectedFamily ?? string.Empty);
                }

                ClearInvalidAppliedAuthorityPlan(hook);
                return null;
            }

            // Read-only mode: the caller gets the candidate, but AppliedPlan, the index and
            // LastPlanHash keep their old values.
            if (!allowUpgrade)
                return recovered;

            if (!ReferenceEquals(hook.AppliedPlan, recovered))
            {
                hook.AppliedPlan = recovered;
                // ResolveUpgradeSource runs after these assignments, so it inspects the already
                // updated index and applied plan.
                hook.SelectedSuggestionIndex = ResolveSuggestionIndex(hook, recovered);
                hook.LastPlanHash = recovered.PlanHash ?? string.Empty;
                Log.Information(
                    "[HOOK_AUTHORITY_UPGRADE] Action=UpgradeAppliedPlan Source={Source} PlanHash={PlanHash} Type={Type} Family={Family} Owner={Owner}",
                    ResolveUpgradeSource(hook, recovered),
                    recovered.PlanHash ?? string.Empty,
                    recovered.HookAuthoritySelectedType ?? string.Empty,
                    recovered.HookAuthoritySelectedFamily ?? string.Empty,
                    recovered.HookExecutionPlan?.ImmutableOwner.ToString() ?? string.Empty);
            }

            // Final guard: whatever now sits in AppliedPlan must pass the same
            // lock-and-execution-plan test before it is returned.
            if (!IsMasterAuthorityPlan(hook.AppliedPlan))
            {
                Log.Warning(
                    "[HOOK_AUTHORITY_REJECTED] Reason=ResolvedPlanMissingHookExecutionPlan PlanHash={PlanHash} Type={Type} Family={Family}",
                    hook.AppliedPlan?.PlanHash ?? string.Empty,
                    hook.AppliedPlan?.HookAuthoritySelectedType ?? string.Empty,
                    hook.AppliedPlan?.HookAuthoritySelectedFamily ?? string.Empty);
                ClearInvalidAppliedAuthorityPlan(hook);
                return null;
            }

            return hook.AppliedPlan;
        }

        /// <summary>
        /// Has the same side effects as ResolveAppliedAuthorityPlan, including upgrading or
        /// clearing hook state.
        /// </summary>
        public static bool HasAppliedAuthorityPlan(VideoStoryCardData story, bool allowUpgrade = true)
            => ResolveAppliedAuthorityPlan(story, allowUpgrade) is not null;

        /// <summary>
        /// Search order: the applied plan, then the selected suggestion, then the first qualifying
        /// suggestion whose hash matches the applied plan's hash, then one matching LastPlanHash,
        /// then a sole qualifying suggestion, then tie-breaks among several. Example: two
        /// qualifying suggestions, index -1, both hashes blank: every step misses, so the result is
        /// null.
        /// </summary>
        private static HookPlan? FindUpgradeableAuthorityPlan(HookEngineState hook)
        {
            if (hook is null)
                return null;

            if (IsMasterAuthorityPlan(hook.AppliedPlan))
                return hook.AppliedPlan;

            // An index of -1 or one past the end means nothing is selected, so the lookup is
            // skipped instead of throwing.
            if (hook.SelectedSuggestionIndex >= 0 && hook.SelectedSuggestionIndex < hook.Suggestions.Count)
            {
                var selectedPlan = hook.Suggestions[hook.SelectedSuggestionIndex]?.Plan;
                if (IsMasterAuthorityPlan(selectedPlan))
                    return selectedPlan;
            }

            // Only the applied plan's hash is used here, so an unqualified applied plan can still
            // lead to its qualifying twin among the suggestions. The comparison is ordinal and
            // ignores case.
            if (!string.IsNullOrWhiteSpace(hook.AppliedPlan?.PlanHash))
            {
                var matchingApplied = hook.Suggestions
                    .Select(x => x?.Plan)
                    .FirstOrDefault(x => IsMasterAuthorityPlan(x) &&
                                         string.Equals(x!.PlanHash, hook.AppliedPlan!.PlanHash, StringComparison.OrdinalIgnoreCase));
                if (matchingApplied is not null)
                    return matchingApplied;
            }

            if (!string.IsNullOrWhiteSpace(hook.LastPlanHash))
            {
                var matchingLast = hook.Suggestions
                    .Select(x => x?.Plan)
                    .FirstOrDefault(x => IsMasterAuthorityPlan(x) &&
                                         string.Equals(x!.PlanHash, hook.LastPlanHash, StringComparison.OrdinalIgnoreCase));
                if (matchingLast is not null)
                    return matchingLast;
            }

            // IsMasterAuthorityPlan also rejects null entries, so the list holds only usable
            // plans.
            var lockedAuthorityPlans = hook.Suggestions
                .Select(x => x?.Plan)
                .Where(IsMasterAuthorityPlan)
                .ToList();

            // Exactly one candidate is unambiguous, even if no hash or index points to it.
            if (lockedAuthorityPlans.Count == 1)
                return lockedAuthorityPlans[0];

            // With several candidates, a plan is chosen only if the applied hash, the last hash or
            // the selected index identifies it; otherwise null is returned rather than guessing.
            if (lockedAuthorityPlans.Count > 1)
            {
                var matchingApplied = !string.IsNullOrWhiteSpace(hook.AppliedPlan?.PlanHash)
                    ? lockedAuthorityPlans.FirstOrDefault(x => string.Equals(x!.PlanHash, hook.AppliedPlan!.PlanHash, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (matchingApplied is not null)
                    return matchingApplied;

                var matchingLast = !string.IsNullOrWhiteSpace(hook.LastPlanHash)
                    ? lockedAuthorityPlans.FirstOrDefault(x => string.Equals(x!.PlanHash, hook.LastPlanHash, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (matchingLast is not null)
                    return matchingLast;

                var selectedPlan = hook.SelectedSuggestionIndex >= 0 && hook.SelectedSuggestionIndex < hook.Suggestions.Count
                    ? hook.Suggestions[hook.SelectedSuggestionIndex]?.Plan
                    : null;
                if (IsMasterAuthorityPlan(selectedPlan))
                    return selectedPlan;
            }

            return null;
        }

        /// <summary>
        /// Acts only when the applied plan is locked but has no execution plan. In that case it
        /// nulls AppliedPlan, resets the index to -1 if the selected suggestion has the same
        /// defect, and blanks LastPlanHash if the first suggestion with that hash has it. In every
        /// other case the state is left unchanged.
        /// </summary>
        private static void ClearInvalidAppliedAuthorityPlan(HookEngineState hook)
        {
            if (hook is null)
                return;

            if (hook.AppliedPlan?.HookAuthorityLocked == true && hook.AppliedPlan.HookExecutionPlan is null)
            {
                hook.AppliedPlan = null;
                if (hook.SelectedSuggestionIndex >= 0 && hook.SelectedSuggestionIndex < hook.Suggestions.Count)
                {
                    var plan = hook.Suggestions[hook.SelectedSuggestionIndex]?.Plan;
                    if (plan?.HookAuthorityLocked == true && plan.HookExecutionPlan is null)
                        hook.SelectedSuggestionIndex = -1;
                }

                if (!string.IsNullOrWhiteSpace(hook.LastPlanHash))
                {
                    var last = hook.Suggestions
                        .Select(x => x?.Plan)
                        .FirstOrDefault(x => string.Equals(x?.PlanHash, hook.LastPlanHash, StringComparison.OrdinalIgnoreCase));
                    if (last?.HookAuthorityLocked == true && last.HookExecutionPlan is null)
                        hook.LastPlanHash = string.Empty;
                }
            }
        }

        /// <summary>
        /// The single acceptance rule shared by every method here: HookAuthorityLocked is true and
        /// HookExecutionPlan is non-null.
        /// </summary>
        private static bool IsMasterAuthorityPlan(HookPlan? plan)
            => plan?.HookAuthorityLocked == true && plan.HookExecutionPlan is not null;

        /// <summary>
        /// Finds where the candidate sits in Suggestions, first by reference and then by a
        /// non-blank hash. Example: suggestions [X with hash "ab", Y with hash "CD"], candidate
        /// with hash "cd": X does not match, Y matches ignoring case, so the result is 1. With no
        /// match, the current index is kept.
        /// </summary>
        private static int ResolveSuggestionIndex(HookEngineState? hook, HookPlan candidate)
        {
            if (hook is null || candidate is null)
                return -1;

            for (var index = 0; index < hook.Suggestions.Count; index++)
            {
                var plan = hook.Suggestions[index]?.Plan;
                if (ReferenceEquals(plan, candidate))
                    return index;
                if (plan is not null &&
                    !string.IsNullOrWhiteSpace(plan.PlanHash) &&
                    string.Equals(plan.PlanHash, candidate.PlanHash, StringComparison.OrdinalIgnoreCase))
                    return index;
            }

            return hook.SelectedSuggestionIndex;
        }

        /// <summary>
        /// Produces only a label for the upgrade log, checking the selected suggestion, then the
        /// applied hash, then the last hash. Any candidate that none of these explain is labelled
        /// SingleLockedSuggestion.
        /// </summary>
        private static string ResolveUpgradeSource(HookEngineState? hook, HookPlan candidate)
        {
            if (hook is null || candidate is null)
                return "Unknown";

            if (hook.SelectedSuggestionIndex >= 0 && hook.SelectedSuggestionIndex < hook.Suggestions.Count)
            {
                var selected = hook.Suggestions[hook.SelectedSuggestionIndex]?.Plan;
                if (ReferenceEquals(selected, candidate))
                    return "SelectedSuggestion";
                if (selected is not null &&
                    !string.IsNullOrWhiteSpace(selected.PlanHash) &&
                    string.Equals(selected.PlanHash, candidate.PlanHash, StringComparison.OrdinalIgnoreCase))
                    return "SelectedSuggestionHash";
            }

            if (!string.IsNullOrWhiteSpace(hook.AppliedPlan?.PlanHash) &&
                string.Equals(hook.AppliedPlan!.PlanHash, candidate.PlanHash, StringComparison.OrdinalIgnoreCase))
                return "AppliedPlanHash";

            if (!string.IsNullOrWhiteSpace(hook.LastPlanHash) &&
                string.Equals(hook.LastPlanHash, candidate.PlanHash, StringComparison.OrdinalIgnoreCase))
                return "LastPlanHash";

            return "SingleLockedSuggestion";
        }
    }

    /// <summary>
    /// Turns an NLRS contract snapshot into permission flags. A null or unavailable snapshot is
    /// never locked and permits nothing.
    /// </summary>
    internal static class HookNlrsAuthorityGate
    {
        public static bool IsAuthorityLocked(HookNlrsContractSnapshot? snapshot)
            => snapshot?.IsAvailable == true && snapshot.HookAuthorityLocked;

        /// <summary>
        /// A locked snapshot stays read-only if any one of the three forbid flags is set; locked
        /// with all three clear still allows rewrites.
        /// </summary>
        public static bool ShouldStayReadOnly(HookNlrsContractSnapshot? snapshot)
            => IsAuthorityLocked(snapshot) &&
               (snapshot!.ForbidDownstreamReinterpretation ||
                snapshot.ForbidDownstreamSyntheticHints ||
                snapshot.ForbidLegacySemanticFallback);

        /// <summary>
        /// Same rule as AllowsSyntheticHints: the snapshot must be available and not read-only.
        /// </summary>
        public static bool AllowsPolicyRewrite(HookNlrsContractSnapshot? snapshot)
            => snapshot?.IsAvailable == true && !ShouldStayReadOnly(snapshot);

        public static bool AllowsSyntheticHints(HookNlrsContractSnapshot? snapshot)
            => snapshot?.IsAvailable == true && !ShouldStayReadOnly(snapshot);

        /// <summary>
        /// Unavailable snapshots report HookAuthorityMissing. Otherwise SequenceScaleReady selects
        /// which of the two owner chains is reported.
        /// </summary>
        public static string DescribeOwner(HookNlrsContractSnapshot? snapshot)
        {
            if (snapshot is null || snapshot.IsAvailable != true)
                return "HookAuthorityMissing";

            return snapshot.SequenceScaleReady
                ? "HookEngineV3.SceneDirector>Execution"
                : "HookAuthority>NLRSReadModel>GMADExecutor>Render";
        }
    }
}

namespace RalmeDor.App.Features.Story.Integration
{
    /// <summary>
    /// Mutable per-story holder for reveal results. Its snapshot, timeline, plan and report members
    /// start as new instances, and the summary strings start empty, never null.
    /// </summary>
    public sealed class StoryRevealSessionState
    {
        public string Fingerprint { get; set; } = string.Empty;
        public bool IsEligible { get; set; }
        public string EligibilityReason { get; set; } = string.Empty;
        public bool EffectiveBeatMarkersEnabled { get; set; }
        public bool UsesDerivedBeatStructure { get; set; }
        public double ResolvedDurationSeconds { get; set; }
        public double? SuggestedBeat1Seconds { get; set; }
        public double GmadCreatorTruthScore { get; set; }
        public bool SceneAuthorityLocked { get; set; }
        public double HookNlrsConfidenceScore { get; set; }
        public double HookNlrsDecisivenessScore { get; set; }
        public string ActivationSummary { get; set; } = string.Empty;
        public string EffectGovernanceSummary { get; set; } = string.Empty;
        public string AnimationSummary { get; set; } = string.Empty;
        public string GmadSummary { get; set; } = string.Empty;
        public string GmadUiState { get; set; } = string.Empty;
        public string GmadReadinessSummary { get; set; } = string.Empty;
        public string GmadRenderProofSummary { get; set; } = string.Empty;
        public string GmadFallbackSummary { get; set; } = string.Empty;
        public string GmadParityFingerprint { get; set; } = string.Empty;
        public string GmadTruthSourceSummary { get; set; } = string.Empty;
        public string GmadDetectionSummary { get; set; } = string.Empty;
        public string GmadTruthSummary { get; set; } = string.Empty;
        public string GmadTruthHardCapReason { get; set; } = string.Empty;
        public string GmadCapabilitySummary { get; set; } = string.Empty;
        public string GmadYouTubeSummary { get; set; } = string.Empty;
        public string GmadValidationSummary { get; set; } = string.Empty;
        public string GmadReleaseGateCategory { get; set; } = string.Empty;
        public string GmadReleaseGateSummary { get; set; } = string.Empty;
        public string HookNlrsStrategyFamily { get; set; } = string.Empty;
        public string HookNlrsSummary { get; set; } = string.Empty;
        public string HookNlrsRiskSummary { get; set; } = string.Empty;
        public string HookNlrsTargetSummary { get; set; } = string.Empty;
        public string HookNlrsPrimaryEventSummary { get; set; } = string.Empty;
        public string HookNlrsForbiddenSummary { get; set; } = string.Empty;
        public string SceneAuthoritySummary { get; set; } = string.Empty;
        public string SceneAuthorityDetectionSummary { get; set; } = string.Empty;
        public string SceneAuthorityTheme { get; set; } = string.Empty;
        public SceneUnderstandingPlan? SceneAuthorityPlan { get; set; }
        public double? AuthoritativeBeat2Seconds { get; set; }
        public double? AuthoritativeBeat3Seconds { get; set; }
        public double? CtaPassiveStartSeconds { get; set; }
        public GmadPlanSnapshot GmadPlanSnapshot { get; set; } = new();
        public GmadPlanSnapshot PreviewGmadPlanSnapshot { get; set; } = new();
        public GmadPlanSnapshot RenderGmadPlanSnapshot { get; set; } = new();
        public VideoStoryEffectPlan? PreviewPlan { get; set; }
        public VideoStoryEffectPlan? RenderPlan { get; set; }
        public HookNlrsContractSnapshot HookNlrsContract { get; set; } = new();
        public StoryNarrationTimeline Timeline { get; set; } = new();
        public RevealPlan RevealPlan { get; set; } = new();
        public StoryTimingQualityReport QualityReport { get; set; } = new();
        /// <summary>
        /// Both timestamps are taken in UTC when the object is constructed.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastAccessUtc { get; set; } = DateTime.UtcNow;
    }
}
