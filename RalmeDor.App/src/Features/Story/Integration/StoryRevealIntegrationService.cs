/*
 * Decides whether a story card may use the legacy ordered-story reveal path, and builds a per-card
 * session state for it that is cached in memory. GetOrBuild first resolves a usable duration and
 * checks eligibility, which in turn depends on IsLegacyRuntimeAllowed. It then hashes the card's
 * timing, effects, hook plan, motion, micro-life, GMAD settings and narration into a fingerprint
 * that keys a concurrent cache. On a miss it runs a fixed pipeline: hook contract, cues, narration
 * timeline, reveal plan, leak protection, timing evaluation and GMAD plan snapshots. On every
 * call, hit or miss, the returned state's duration and beat-derived fields are overwritten from
 * the current card.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RalmeDor.App.Features.Story.Detection;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Integration.HookV2;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.CueExtraction;
using RalmeDor.Core.Obdemex.MicroAnimation.Resolution;
using RalmeDor.Core.Obdemex.MicroAnimation.Targeting;
using RalmeDor.Core.Obdemex.MicroAnimation.Timing;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.Features.Story.Integration;

public sealed class StoryRevealIntegrationService
{
    private static readonly ILogger Log = Serilog.Log.ForContext<StoryRevealIntegrationService>();
    /// <summary>
    /// Process-wide instance; the static ResolveEffectiveBeatMarkersEnabled calls through it
    /// because IsLegacyRuntimeAllowed is an instance method.
    /// </summary>
    public static StoryRevealIntegrationService Shared { get; } = new();

    /// <summary>
    /// Keyed by the hex fingerprint from BuildFingerprint, so cards whose fingerprinted fields
    /// match share one state object. ConcurrentDictionary.GetOrAdd may run its factory more than
    /// once under contention, keeping only one result.
    /// </summary>
    private readonly ConcurrentDictionary<string, StoryRevealSessionState> _cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Pipeline stages created once and reused by every cache miss on this instance.
    /// </summary>
    private readonly StoryCueExtractor _cueExtractor = new();
    private readonly NarrationZoneExtractor _zoneExtractor = new();
    private readonly RevealPlanner _revealPlanner = new();
    private readonly PayoffLeakProtector _payoffLeakProtector = new();
    private readonly StoryTimingCoach _timingCoach = new();
    private readonly GmadCueExtractor _gmadCueExtractor = new();
    private readonly GmadActionResolver _gmadResolver = new();
    private readonly GmadTargetBinder _gmadTargetBinder = new();
    private readonly GmadActionTimingPlanner _gmadTimingPlanner = new();

    /// <summary>
    /// Same gate as EvaluateEligibility with the reason dropped.
    /// </summary>
    public bool ShouldUseNlrs(VideoStoryCardData story, double totalDurationSeconds)
    {
        return EvaluateEligibility(story, totalDurationSeconds).IsEligible;
    }


    /// <summary>
    /// Returns false, with a human-readable reason, when Scene Director authoring exists or hook
    /// authority is locked; the reason is empty only on success.
    /// </summary>
    public bool IsLegacyRuntimeAllowed(VideoStoryCardData story, out string reason)
    {
        if (story is null)
        {
            reason = "Story is null.";
            return false;
        }

        // Any single signal is enough: an override flag, projected render events, or any events,
        // targets, mood or attention fields.
        var hasSceneDirectorAuthoring =
            story.SceneDirectorRenderOverrideEnabled ||
            story.SceneDirectorProjectedPlan?.RenderEventCount > 0 ||
            story.SceneDirector?.HasAnyEvents() == true ||
            story.SceneDirector?.HasAnyTargets() == true ||
            story.SceneDirector?.HasAnyMoodFields() == true ||
            story.SceneDirector?.HasAnyAttentionFields() == true;

        if (hasSceneDirectorAuthoring)
        {
            reason = "Scene Director authoring/projection is present. Legacy StoryReveal/Beat fallback is disabled.";
            return false;
        }

        // Both outcomes of this branch return false; resolving the authority plan only selects
        // which reason text is reported.
        if (story.HookEngine?.AppliedPlan?.HookAuthorityLocked == true)
        {
            var authorityPlan = HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(story, allowUpgrade: true);
            if (authorityPlan is null || authorityPlan.HookExecutionPlan is null)
            {
                reason = "Hook authority is locked but no valid HookExecutionPlan is available. Ordered/NLRS fallback is blocked until a master plan is applied.";
                return false;
            }

            reason = "Hook authority master plan is active. Ordered/NLRS fallback is disabled.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks run in order and the first failure wins: null card, legacy runtime blocked, fewer
    /// than 2 ordered images, duration at or below 0.25 s, then no beat markers and no stored
    /// Beat2/Beat3. A passing result carries informational notes rather than an empty reason.
    /// </summary>
    public (bool IsEligible, string Reason) EvaluateEligibility(VideoStoryCardData story, double totalDurationSeconds)
    {
        if (story is null)
            return (false, "Story is null.");

        if (!IsLegacyRuntimeAllowed(story, out var legacyDisabledReason))
            return (false, legacyDisabledReason);

        // The hook image counts toward eligibility here, while BuildFingerprint lists paths and
        // counts with it excluded.
        var orderedImageCount = story.GetOrderedStillImageCount(includeHookImage: true);
        if (orderedImageCount < 2)
            return (false, $"Ordered story image count too small ({orderedImageCount}).");

        // Same 0.25 s threshold that ResolveDuration uses to accept a value, so a duration it
        // resolved above that passes here.
        if (totalDurationSeconds <= 0.25)
            return (false, $"Duration too small ({totalDurationSeconds:F3}s).");

        var usesStoredBeatStructure = HasUsableBeatStructure(story);
        if (!story.BeatMarkersEnabled && !usesStoredBeatStructure)
            return (false, "BeatMarkersEnabled=false and no usable Beat2/Beat3 structure exists.");

        var reasonBuilder = new StringBuilder();

        // Notes are appended with trailing spaces and trimmed at the end. Example: markers off,
        // Beat2 = 3.0, Beat1 = 0 and 4 images yields the derived-beat note, the Beat1 note and the
        // coverage-valid note.
        if (!story.BeatMarkersEnabled && usesStoredBeatStructure)
            reasonBuilder.Append("Beat mode derived from existing Beat2/Beat3 structure without mutating the card. ");

        if (story.Beat1StartSeconds <= 0.05)
            reasonBuilder.Append("Beat1 remains card-owned and will be derived inside the ordered-story read model only. ");

        // Exactly 2 ordered images pass the gate but are reported as the conservative mode with no
        // payoff node.
        if (orderedImageCount < 3)
            reasonBuilder.Append("Ordered story sequence has no payoff node yet, so ordered-story reveal planning runs in conservative 2-image mode.");
        else
            reasonBuilder.Append("Beat+ordered-story+duration+phase coverage valid.");

        return (true, reasonBuilder.ToString().Trim());
    }

    /// <summary>
    /// Throws ArgumentNullException for a null card and InvalidOperationException prefixed with
    /// [NLRS_DISABLED] when ineligible, so callers should check EvaluateEligibility first if they
    /// want no exception.
    /// </summary>
    public StoryRevealSessionState GetOrBuild(VideoStoryCardData story, double totalDurationSeconds)
    {
        if (story is null)
            throw new ArgumentNullException(nameof(story));

        // Duration is resolved before the eligibility check, so a zero or negative request falls
        // back to card values instead of failing the 0.25 s test.
        var resolvedDuration = ResolveDuration(story, totalDurationSeconds);
        var eligibility = EvaluateEligibility(story, resolvedDuration);
        if (!eligibility.IsEligible)
            throw new InvalidOperationException("[NLRS_DISABLED] " + eligibility.Reason);

        // The fingerprint uses the resolved duration quantized to 0.05 s, so nearby durations such
        // as 10.01 and 10.02 both map to 10.00 and share a cache entry.
        var fingerprint = BuildFingerprint(story, resolvedDuration);

        var state = _cache.GetOrAdd(fingerprint, _ =>
        {
            // The hook contract is extracted first because cue merging, timeline hints, reveal
            // hints, quality hints and the GMAD snapshots all take it as input.
            var hookNlrsContract = HookNlrsContractAdapter.Extract(story, resolvedDuration);
            var cues = HookNlrsContractAdapter.MergeCues(
                _cueExtractor.Extract(story, resolvedDuration),
                hookNlrsContract,
                resolvedDuration);
            // Order matters: the timeline is built from the merged cues and receives hook hints
            // before the reveal plan reads it.
            var timeline = _zoneExtractor.Extract(story, resolvedDuration, cues);
            HookNlrsPolicyApplier.ApplyTimelineHints(timeline, hookNlrsContract, resolvedDuration);

            var revealPlan = _revealPlanner.Build(story, timeline, RevealRuleSet.V1);
            // Hook reveal hints are applied before the leak protector, so enforcement sees and can
            // adjust the hinted plan; the coach then scores the final plan.
            HookNlrsPolicyApplier.ApplyRevealHints(revealPlan, timeline, hookNlrsContract, resolvedDuration);
            _payoffLeakProtector.Enforce(revealPlan, timeline, RevealRuleSet.V1);
            var qualityReport = _timingCoach.Evaluate(story, timeline, revealPlan, RevealRuleSet.V1);
            HookNlrsPolicyApplier.ApplyQualityHints(qualityReport, hookNlrsContract);

            // The strategy family prefers the hook authority's selected family only when authority
            // is locked and that family is non-blank. Event summaries join the three
            // highest-importance hints, and each of the three GMAD snapshots comes from its own
            // BuildGmadPlanSnapshot call.
            var newState = new StoryRevealSessionState
            {
                Fingerprint = fingerprint,
                IsEligible = eligibility.IsEligible,
                EffectiveBeatMarkersEnabled = ResolveEffectiveBeatMarkersEnabled(story),
                UsesDerivedBeatStructure = !story.BeatMarkersEnabled && HasUsableBeatStructure(story),
                ResolvedDurationSeconds = resolvedDuration,
                SuggestedBeat1Seconds = ResolveSuggestedBeat1Seconds(story, resolvedDuration),
                EligibilityReason = eligibility.Reason,
                HookNlrsContract = hookNlrsContract,
                HookNlrsStrategyFamily = hookNlrsContract.HookAuthorityLocked && !string.IsNullOrWhiteSpace(hookNlrsContract.HookAuthoritySelectedFamily)
                    ? hookNlrsContract.HookAuthoritySelectedFamily
                    : hookNlrsContract.StrategyFamilyLabel,
                HookNlrsSummary = hookNlrsContract.BuildSummary(),
                HookNlrsRiskSummary = hookNlrsContract.RiskSummary,
                HookNlrsTargetSummary = hookNlrsContract.TargetWishSummary,
                HookNlrsPrimaryEventSummary = string.Join(" \u0095 ", hookNlrsContract.EventHints.OrderByDescending(x => x.Importance).Take(3).Select(x => x.Summary)),
                HookNlrsForbiddenSummary = string.Join(" \u0095 ", hookNlrsContract.ForbiddenInterpretations.Take(3)),
                HookNlrsConfidenceScore = hookNlrsContract.ConfidenceScore,
                HookNlrsDecisivenessScore = hookNlrsContract.DecisivenessScore,
                Timeline = timeline,
                RevealPlan = revealPlan,
                QualityReport = qualityReport,
                AuthoritativeBeat2Seconds = ResolveAuthoritativeBeat2(story, revealPlan),
                AuthoritativeBeat3Seconds = ResolveAuthoritativeBeat3(story, timeline, revealPlan),
                CtaPassiveStartSeconds = timeline.CtaStartSeconds,
                // Preview and render each get their own snapshot of the same plan.
                GmadPlanSnapshot = BuildGmadPlanSnapshot(story, resolvedDuration, hookNlrsContract),
                PreviewGmadPlanSnapshot = BuildGmadPlanSnapshot(story, resolvedDuration, hookNlrsContract),
                RenderGmadPlanSnapshot = BuildGmadPlanSnapshot(story, resolvedDuration, hookNlrsContract),
                CreatedUtc = DateTime.UtcNow,
                LastAccessUtc = DateTime.UtcNow
            };
            // Assigned after the initializer because the summary reads the authoritative beats,
            // reveal plan and quality report set there.
            newState.ActivationSummary = BuildActivationSummary(newState);
            // Built from the general snapshot, not the preview or render copies.
            newState.GmadSummary = newState.GmadPlanSnapshot.BuildSummary();

            // Missing authoritative beats are logged as the text "null" rather than a number.
            Log.Information(
                "[VS_ORDERED_PLAN_BUILT] Eligible={Eligible} Fingerprint={Fingerprint} Duration={Duration:F3} Zones={Zones} Tracks={Tracks} Warnings={Warnings} Beat2={Beat2} Beat3={Beat3} HookStrategy={HookStrategy} HookDecisiveness={HookDecisiveness:F2} AuthorityLocked={AuthorityLocked} Authority={Authority} Reason={Reason}",
                newState.IsEligible,
                newState.Fingerprint,
                resolvedDuration,
                timeline.Zones.Count,
                revealPlan.Tracks.Count,
                qualityReport.Warnings.Count,
                newState.AuthoritativeBeat2Seconds?.ToString("F3") ?? "null",
                newState.AuthoritativeBeat3Seconds?.ToString("F3") ?? "null",
                newState.HookNlrsStrategyFamily,
                newState.HookNlrsDecisivenessScore,
                hookNlrsContract.HookAuthorityLocked,
                hookNlrsContract.HookAuthoritySummary,
                newState.EligibilityReason);

            Log.Debug(
                "[VS_ORDERED_DIAGNOSTIC_GATE] Fingerprint={Fingerprint} BlocksRender={BlocksRender} BlockingCount={BlockingCount} WarningCount={WarningCount} Score={Score:F1} HookSummary={HookSummary} NextAction={NextAction}",
                newState.Fingerprint,
                qualityReport.BlocksRender,
                qualityReport.BlockingCount,
                qualityReport.WarningCount,
                qualityReport.TimingQualityScore,
                newState.HookNlrsSummary,
                qualityReport.NextBestAction);

            // Logged only when the state reports a locked scene authority that has a plan.
            if (newState.SceneAuthorityLocked && newState.SceneAuthorityPlan is not null)
            {
                Log.Information(
                    "[SCENE_PLAN_ORDERED_LOCK] Fingerprint={Fingerprint} Theme={Theme} Summary={Summary}",
                    newState.Fingerprint,
                    newState.SceneAuthorityTheme,
                    newState.SceneAuthoritySummary);
            }

            // Filmic details are logged only when the hook contract reports a filmic contract.
            if (hookNlrsContract.FilmicContractAvailable)
            {
                Log.Debug(
                    "[VS_FILMIC_SESSION] Fingerprint={Fingerprint} Hook={Hook} FilmicConfidence={Confidence:F2} Protected={Protected} LateLocks={LateLocks} Focus={Focus} Reveal={Reveal}",
                    newState.Fingerprint,
                    hookNlrsContract.FilmicHookStrategy,
                    hookNlrsContract.FilmicConfidenceScore,
                    hookNlrsContract.FilmicProtectedZoneCount,
                    hookNlrsContract.FilmicLateRevealZoneCount,
                    hookNlrsContract.FilmicFocusGuidanceSummary,
                    hookNlrsContract.FilmicRevealPolicySummary);
            }

            return newState;
        });

        // Runs for cached and new states alike, mutating the shared object every caller holds.
        // Timeline, plans and reports keep the values from the first build, while the duration is
        // replaced with this call's exact resolved value even when the cache key came from a
        // quantized neighbour.
        state.LastAccessUtc = DateTime.UtcNow;
        state.ResolvedDurationSeconds = resolvedDuration;
        state.EffectiveBeatMarkersEnabled = ResolveEffectiveBeatMarkersEnabled(story);
        state.UsesDerivedBeatStructure = !story.BeatMarkersEnabled && HasUsableBeatStructure(story);
        state.SuggestedBeat1Seconds = ResolveSuggestedBeat1Seconds(story, resolvedDuration);
        return state;
    }

    /// <summary>
    /// The card's GMAD plan: narration cues, the resolved action, its target (bound to the
    /// regions detected in the zone's story image) and its timing, with the hook contract's
    /// reading attached.
    /// </summary>
    private GmadPlanSnapshot BuildGmadPlanSnapshot(VideoStoryCardData story, double totalDurationSeconds, HookNlrsContractSnapshot hook)
    {
        // A card without GMAD settings uses the defaults, and those defaults are stored on the
        // snapshot.
        var settings = story.Gmad ?? GmadCardSettings.CreateDefaults();
        var extraction = _gmadCueExtractor.Extract(story, totalDurationSeconds);
        var resolution = _gmadResolver.Resolve(extraction, settings);
        // Visual target detection runs only when the resolver selected an action; otherwise the
        // binder receives null detection.
        var detection = resolution.HasSelectedAction ? VisualTargetAvailabilityService.Shared.Detect(story, resolution) : null;
        // Each stage consumes the outputs of all earlier ones, so extraction, resolution, binding
        // and timing must run in this order.
        var binding = _gmadTargetBinder.Bind(story, extraction, resolution, detection);
        var timing = _gmadTimingPlanner.Plan(story, extraction, resolution, binding, totalDurationSeconds, settings);
        return new GmadPlanSnapshot
        {
            Settings = settings,
            Extraction = extraction,
            Resolution = resolution,
            TargetBinding = binding,
            Timing = timing,
            HookStrategyFamily = hook.StrategyFamilyLabel,
            HookActionSummary = hook.ActionContractSummary,
            HookRiskSummary = hook.RiskSummary,
            HookTargetSummary = hook.TargetWishSummary,
            HookForbiddenSummary = string.Join(" \u0095 ", hook.ForbiddenInterpretations.Take(3)),
            HookConfidenceScore = hook.ConfidenceScore,
            HookDecisivenessScore = hook.DecisivenessScore,
            HookAuthorityLocked = hook.HookAuthorityLocked,
            ForbidDownstreamFallback = hook.ForbidDownstreamFallback,
            ForbidDownstreamReinterpretation = hook.ForbidDownstreamReinterpretation,
            HookAuthoritySummary = hook.HookAuthoritySummary
        };
    }

    /// <summary>
    /// Beat2 and Beat3 are nullable; the pattern `is &gt; 0.05` is false for null, so only a stored
    /// value strictly above 0.05 s counts.
    /// </summary>
    private static bool HasUsableBeatStructure(VideoStoryCardData story)
    {
        if (story is null)
            return false;

        return (story.Beat2StartSeconds is > 0.05)
            || (story.Beat3StartSeconds is > 0.05);
    }

    /// <summary>
    /// Blocked legacy runtime forces false even when BeatMarkersEnabled is true; otherwise either
    /// explicit markers or stored Beat2/Beat3 are enough.
    /// </summary>
    private static bool ResolveEffectiveBeatMarkersEnabled(VideoStoryCardData story)
    {
        if (story is null)
            return false;

        if (!StoryRevealIntegrationService.Shared.IsLegacyRuntimeAllowed(story, out _))
            return false;

        return story.BeatMarkersEnabled || HasUsableBeatStructure(story);
    }

    /// <summary>
    /// A stored Beat1 above 0.05 s is returned as is; otherwise a value is derived from the
    /// duration and Beat2, and the result is null only for a null card.
    /// </summary>
    private static double? ResolveSuggestedBeat1Seconds(VideoStoryCardData story, double totalDurationSeconds)
    {
        if (story is null)
            return null;

        if (story.Beat1StartSeconds > 0.05)
            return story.Beat1StartSeconds;

        // Without a stored Beat2, 34% of the duration with a 1 s floor stands in. Example: 10 s
        // gives max(1.0, 3.4) = 3.4.
        var baseBeat2 = story.Beat2StartSeconds ?? Math.Max(1.0, totalDurationSeconds * 0.34);
        // Durations of 19 s or more use a fixed 2.2 s; shorter ones use 11% with a 0.35 s floor,
        // e.g. 10 s gives 1.1.
        var desiredBeat1 = totalDurationSeconds >= 19.0
            ? 2.2
            : Math.Max(0.35, totalDurationSeconds * 0.11);

        // Keeps Beat1 at least 0.35 s before Beat2 and never below 0.35 s. Example: 20 s with
        // Beat2 = 1.5 gives min(2.2, 1.15) = 1.15; 10 s with no Beat2 gives min(1.1, 3.05) = 1.1.
        return Math.Max(0.35, Math.Min(desiredBeat1, Math.Max(0.35, baseBeat2 - 0.35)));
    }

    /// <summary>
    /// A hook-applied Beat2 wins only when an applied authority plan resolves and the card holds a
    /// value above 0.01 s. Otherwise, Beat2 is the earliest window on track 1 that is not
    /// Hidden, and the result is null if track 1 has no such window.
    /// </summary>
    private static double? ResolveAuthoritativeBeat2(VideoStoryCardData story, RevealPlan revealPlan)
    {
        // HasAppliedHookTiming passes when either beat is above 0.01 s, so Beat2 itself is checked
        // again before it is used.
        if (HasAppliedHookTiming(story) &&
            story.Beat2StartSeconds is { } hookAppliedBeat2 &&
            hookAppliedBeat2 > 0.01)
        {
            return hookAppliedBeat2;
        }

        // A null reveal plan or a missing track 1 also produces null.
        var firstHinted = revealPlan?.GetTrack(1)?.Windows
            .Where(w => w.State != RevealState.Hidden)
            .OrderBy(w => w.StartSeconds)
            .FirstOrDefault();

        if (firstHinted is null)
            return null;

        return firstHinted.StartSeconds;
    }

    /// <summary>
    /// Uses the hook-applied Beat3 when valid, else the earliest Full window on track 2, else the
    /// timeline's payoff start, which may itself be null.
    /// </summary>
    private static double? ResolveAuthoritativeBeat3(VideoStoryCardData story, StoryNarrationTimeline timeline, RevealPlan revealPlan)
    {
        if (HasAppliedHookTiming(story) &&
            story.Beat3StartSeconds is { } hookAppliedBeat3 &&
            hookAppliedBeat3 > 0.01)
        {
            return hookAppliedBeat3;
        }

        // Projecting to double? makes FirstOrDefault return null rather than 0 when no Full window
        // exists, so the payoff fallback can be reached.
        var firstVisible = revealPlan?.GetTrack(2)?.Windows
            .Where(w => w.State == RevealState.Full)
            .OrderBy(w => w.StartSeconds)
            .Select(w => (double?)w.StartSeconds)
            .FirstOrDefault();

        if (firstVisible.HasValue)
            return firstVisible.Value;

        return timeline?.PayoffStartSeconds;
    }

    /// <summary>
    /// True only when an applied authority plan resolves and at least one of Beat2 or Beat3 is
    /// above 0.01 s.
    /// </summary>
    private static bool HasAppliedHookTiming(VideoStoryCardData story)
    {
        var plan = HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(story, allowUpgrade: true);
        if (plan is null)
            return false;

        return (story.Beat2StartSeconds is > 0.01)
            || (story.Beat3StartSeconds is > 0.01);
    }

    /// <summary>
    /// Builds the single-line activation text; RevealPlan and QualityReport are read without null
    /// checks, so they must already be set on the state.
    /// </summary>
    private static string BuildActivationSummary(StoryRevealSessionState state)
    {
        var beat2 = state.AuthoritativeBeat2Seconds?.ToString("F3") ?? "null";
        var beat3 = state.AuthoritativeBeat3Seconds?.ToString("F3") ?? "null";
        var strategyFamily = string.IsNullOrWhiteSpace(state.HookNlrsStrategyFamily) ? "none" : state.HookNlrsStrategyFamily;
        var events = string.IsNullOrWhiteSpace(state.HookNlrsPrimaryEventSummary) ? "none" : state.HookNlrsPrimaryEventSummary;
        var beatMode = state.EffectiveBeatMarkersEnabled ? "effective" : "off";
        var beatSource = state.UsesDerivedBeatStructure ? "derived" : "stored";

        // The filmic fields are appended only when the contract reports them; otherwise the suffix
        // is empty.
        var filmicSummary = state.HookNlrsContract?.FilmicContractAvailable == true
            ? $"; Filmic={state.HookNlrsContract.FilmicHookStrategy}; FilmicProtected={state.HookNlrsContract.FilmicProtectedZoneCount}; FilmicLateLocks={state.HookNlrsContract.FilmicLateRevealZoneCount}; FilmicFocus={state.HookNlrsContract.FilmicFocusGuidanceSummary}; FilmicReveal={state.HookNlrsContract.FilmicRevealPolicySummary}"
            : string.Empty;

        var owner = HookNlrsAuthorityGate.DescribeOwner(state.HookNlrsContract);
        // Shows the strategy family only when hook authority is locked; any other case reads
        // "authority-missing".
        var hookDisplay = state.HookNlrsContract?.HookAuthorityLocked == true ? strategyFamily : "authority-missing";
        return $"Eligible={state.IsEligible}; BeatMode={beatMode}; BeatSource={beatSource}; Beat1={state.SuggestedBeat1Seconds?.ToString("F3") ?? "null"}; Beat2={beat2}; Beat3={beat3}; PayoffProtected={state.RevealPlan.HasPayoffProtection}; Score={state.QualityReport.TimingQualityScore:F1}; Hook={hookDisplay}; HookDecisiveness={state.HookNlrsDecisivenessScore:F2}; HookEvents={events}{filmicSummary}; Owner={owner}";
    }

    /// <summary>
    /// Takes the first value above 0.25 s from: the request, narration duration, story end,
    /// estimated voice duration, total timeline duration; otherwise 6 s. Example: request 0,
    /// narration 0, story end 12 gives 12.
    /// </summary>
    private static double ResolveDuration(VideoStoryCardData story, double requestedDurationSeconds)
    {
        if (requestedDurationSeconds > 0.25)
            return requestedDurationSeconds;

        if (story.NarrationDurationSeconds > 0.25)
            return story.NarrationDurationSeconds;

        if (story.StoryEndSeconds > 0.25)
            return story.StoryEndSeconds;

        var estimatedVoice = story.GetEstimatedVoiceDurationSeconds();
        if (estimatedVoice > 0.25)
            return estimatedVoice;

        var timeline = story.GetTotalTimelineDurationSeconds();
        if (timeline > 0.25)
            return timeline;

        return 6.0;
    }

    /// <summary>
    /// Zero, negative, NaN and infinite inputs become 0. Others round to the nearest 0.05 s with
    /// midpoints away from zero, e.g. 10.03 / 0.05 = 200.6 rounds to 201, giving 10.05, and F2
    /// formatting hides floating-point noise.
    /// </summary>
    private static double QuantizeTimingForFingerprint(double seconds)
    {
        if (seconds <= 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            return 0.0;

        const double quantum = 0.05;
        return Math.Round(seconds / quantum, MidpointRounding.AwayFromZero) * quantum;
    }

    /// <summary>
    /// Any change to a field listed here produces a new key and a full pipeline rebuild; changes to
    /// fields not listed reuse the cached state. Fields are pipe-separated so adjacent values
    /// cannot run together.
    /// </summary>
    private static string BuildFingerprint(VideoStoryCardData story, double totalDurationSeconds)
    {
        var sb = new StringBuilder(4096);
        sb.Append(QuantizeTimingForFingerprint(totalDurationSeconds).ToString("F2")).Append('|');
        sb.Append(story.BeatMarkersEnabled).Append('|');
        sb.Append(ResolveEffectiveBeatMarkersEnabled(story)).Append('|');
        sb.Append(story.MetamorphosisEnabled).Append('|');

        // Paths are written in order, so reordering images changes the key; the hook image is
        // excluded here.
        foreach (var path in story.GetOrderedStillImagePaths(includeHookImage: false))
            sb.Append(path ?? string.Empty).Append('|');

        sb.Append(story.GetOrderedStillImageCount(includeHookImage: false)).Append('|');
        sb.Append(QuantizeTimingForFingerprint(story.Beat1StartSeconds).ToString("F2")).Append('|');
        sb.Append(QuantizeTimingForFingerprint(story.Beat2StartSeconds ?? 0).ToString("F2")).Append('|');
        sb.Append(QuantizeTimingForFingerprint(story.Beat3StartSeconds ?? 0).ToString("F2")).Append('|');
        sb.Append(QuantizeTimingForFingerprint(story.NarrationDurationSeconds).ToString("F2")).Append('|');
        sb.Append(QuantizeTimingForFingerprint(story.StoryEndSeconds).ToString("F2")).Append('|');
        sb.Append(story.GlobalEffectId ?? string.Empty).Append('|');
        sb.Append(story.PreHookEffectId ?? string.Empty).Append('|');
        sb.Append(story.Beat1EffectId ?? string.Empty).Append('|');
        sb.Append(story.Beat2EffectId ?? string.Empty).Append('|');
        sb.Append(story.Beat3EffectId ?? string.Empty).Append('|');
        sb.Append(story.Beat1TransitionEffectId ?? string.Empty).Append('|');
        sb.Append(story.Beat2TransitionEffectId ?? string.Empty).Append('|');
        // The applied plan's hash, label, summaries and decisiveness are all included, so editing
        // any of them invalidates the cached state.
        sb.Append(story.HookEngine?.AppliedPlan?.PlanHash ?? string.Empty).Append('|');
        sb.Append(story.HookEngine?.LastPlanHash ?? string.Empty).Append('|');
        sb.Append(story.HookEngine?.AppliedPlan?.StrategyFamilyLabel ?? string.Empty).Append('|');
        sb.Append(story.HookEngine?.AppliedPlan?.ActionContractSummary ?? string.Empty).Append('|');
        sb.Append(story.HookEngine?.AppliedPlan?.TargetWishSummary ?? string.Empty).Append('|');
        sb.Append(story.HookEngine?.AppliedPlan?.RiskSummary ?? string.Empty).Append('|');
        sb.Append((story.HookEngine?.AppliedPlan?.DecisivenessScore ?? 0).ToString("F3")).Append('|');
        sb.Append((story.DirectorMotion?.Strength ?? 0).ToString("F3")).Append('|');
        sb.Append((story.DirectorMotion?.NoiseScale ?? 0).ToString("F3")).Append('|');
        sb.Append((story.DirectorMotion?.Speed ?? 0).ToString("F3")).Append('|');
        sb.Append((story.DirectorReveal?.Intensity ?? 0).ToString("F3")).Append('|');
        sb.Append((story.DirectorPayoff?.Intensity ?? 0).ToString("F3")).Append('|');
        sb.Append(story.MicroLife?.Enabled ?? false).Append('|');
        sb.Append(story.MicroLife?.SequenceFamily ?? string.Empty).Append('|');
        sb.Append(story.MicroLife?.PreferredDriverLane ?? string.Empty).Append('|');
        sb.Append(story.MicroLife?.PersistentProfileId ?? string.Empty).Append('|');
        sb.Append(story.MicroLife?.RevealProfileId ?? string.Empty).Append('|');
        sb.Append(story.MicroLife?.PayoffProfileId ?? string.Empty).Append('|');
        sb.Append((story.MicroLife?.PersistentAmount ?? 0).ToString("F3")).Append('|');
        sb.Append((story.MicroLife?.RevealAmount ?? 0).ToString("F3")).Append('|');
        sb.Append((story.MicroLife?.PayoffAmount ?? 0).ToString("F3")).Append('|');
        sb.Append(story.Gmad?.Enabled ?? false).Append('|');
        sb.Append(story.Gmad?.ForceAmbientOnly ?? false).Append('|');
        sb.Append(story.Gmad?.PreferWeakerFallback ?? false).Append('|');
        sb.Append(story.Gmad?.FreezePlan ?? false).Append('|');
        sb.Append((story.Gmad?.ManualIntensityScale ?? 1.0).ToString("F3")).Append('|');
        sb.Append((story.Gmad?.ForcedFamily ?? RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily.Auto).ToString()).Append('|');
        sb.Append((story.Gmad?.LockedTarget ?? RalmeDor.Core.Obdemex.MicroAnimation.GmadTargetKind.Unknown).ToString()).Append('|');

        // Narration lines are sorted by OrderIndex first, so the key depends on their order value,
        // quantized duration and text, not on the order in which they are returned.
        foreach (var line in story.GetNarrationLines().OrderBy(l => l.OrderIndex))
        {
            sb.Append(line.OrderIndex).Append(':');
            sb.Append(QuantizeTimingForFingerprint(line.DurationSeconds).ToString("F2")).Append(':');
            sb.Append(line.Text ?? string.Empty).Append('|');
        }

        // Forbidden interpretations are written in their stored order, so reordering them changes
        // the key.
        if (story.HookEngine?.AppliedPlan?.ForbiddenInterpretations is not null)
        {
            foreach (var forbidden in story.HookEngine.AppliedPlan.ForbiddenInterpretations)
                sb.Append("FORBID:").Append(forbidden ?? string.Empty).Append('|');
        }

        if (story.HookEngine?.AppliedPlan?.NarrativeSegments is not null)
        {
            // Segments are sorted by Index, then written with three-decimal ratios, anchor and
            // text.
            foreach (var seg in story.HookEngine.AppliedPlan.NarrativeSegments.OrderBy(x => x.Index))
            {
                sb.Append("HOOKSEG:")
                  .Append(seg.Index).Append(':')
                  .Append(seg.StartRatio.ToString("F3")).Append(':')
                  .Append(seg.EndRatio.ToString("F3")).Append(':')
                  .Append(seg.PreferredAnchor).Append(':')
                  .Append(seg.Text ?? string.Empty).Append('|');
            }
        }

        // SHA-256 over the UTF-8 text, returned by Convert.ToHexString as 64 uppercase hex
        // characters, which keeps cache keys a fixed length however long the card is.
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        return Convert.ToHexString(sha.ComputeHash(bytes));
    }


}
