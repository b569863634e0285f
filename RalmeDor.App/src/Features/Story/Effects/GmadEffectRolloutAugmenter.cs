/*
 * Rewrites a story's video effect plan so that segments overlapping an approved action window
 * carry the resolved action family's parameters, and reports what changed. Apply picks the render
 * or preview plan snapshot from the session state and runs the story-level gates in CanRollOut. It
 * then walks the plan's segments, splitting motion and payoff-accent segments at the window edges.
 * Each segment is weighted by coverage, role and narrative multipliers, then filtered through the
 * rollout gate, the eligibility checks and the creator lock. Survivors get an effect id rewrite or
 * layer upsert, then per-role parameter blending, then rollout marker keys. The plan and its
 * segments are changed in place; the returned telemetry only counts and summarizes that work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Effects;

/// <summary>
/// Holds no instance state: the only field is the static logger, and all per-call state lives in
/// Apply's locals, the rollout gate it creates and the plan it mutates.
/// </summary>
public sealed class GmadEffectRolloutAugmenter
{
    /// <summary>
    /// Logger tagged with this class as source context. Information lines mark a skipped or
    /// finished rollout; debug lines record why individual segments were skipped or taken over.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<GmadEffectRolloutAugmenter>();

    /// <summary>
    /// Mutates the plan's segments, and possibly its segment list, in place. isRenderPlan chooses
    /// which session snapshot is read and labels every log line Render or Preview. Each exit path
    /// returns a new telemetry object, and a null story or plan returns defaults without logging.
    /// </summary>
    public GmadEffectRolloutTelemetry Apply(
        VideoStoryCardData story,
        StoryRevealSessionState? state,
        VideoStoryEffectPlan? plan,
        bool isRenderPlan)
    {
        if (story == null || plan == null)
        {
            return new GmadEffectRolloutTelemetry();
        }

        // When the session offers no snapshot with extraction data, a default snapshot stands in,
        // and the telemetry and gates below read from it the same way.
        var snapshot = ResolveSnapshot(state, isRenderPlan) ?? new GmadPlanSnapshot();
        // AmbientOnly here reflects only the plan status; the story's ForceAmbientOnly flag is
        // folded in later, for the gate and the parameter markers, but never into this telemetry
        // value.
        var telemetry = new GmadEffectRolloutTelemetry
        {
            AmbientOnly = snapshot.Resolution.Status == GmadPlanStatus.AmbientCarry
        };
        telemetry.FamilyLabel = snapshot.Resolution.PrimaryFamily != GmadActionFamily.None
            ? snapshot.Resolution.PrimaryFamily.ToString()
            : "None";

        // Evaluated once per story. CanRollOut uses it to decide facial-family suppression, and
        // the loop uses it for the per-segment creator lock.
        var explicitCreatorOverride = HasExplicitCreatorMotionEffect(story);
        // skipReason is read only when rollout is refused; the soft-allow labels CanRollOut sets
        // on success are not used here.
        if (!CanRollOut(story, snapshot, explicitCreatorOverride, out var skipReason))
        {
            telemetry.Summary = $"GMAD rollout inactive: {skipReason}";
            Log.Information(
                "[GMAD_EFFECT_ROLLOUT_SKIP] Source={Source} Reason={Reason} Family={Family}",
                isRenderPlan ? "Render" : "Preview",
                skipReason,
                telemetry.FamilyLabel);
            return telemetry;
        }

        // Profile and policy are both looked up by the same primary family, so they always
        // describe the same family for the rest of the call.
        var profile = GmadEffectFamilyCatalog.Resolve(snapshot.Resolution.PrimaryFamily);
        var policy = MicroLifeExecutorPolicyCatalog.Resolve(snapshot.Resolution.PrimaryFamily);
        // Ambient-only mode is on when either the plan status says ambient carry or the story
        // forces it, and it drives the gate's behaviour and the weight multiplier below.
        var effectiveAmbientOnly = telemetry.AmbientOnly || (story.Gmad?.ForceAmbientOnly ?? false);
        var rolloutGate = new MicroLifeRolloutGate(policy, effectiveAmbientOnly);
        // The window is the approved timing span widened by the policy's pads, and its start never
        // goes below zero. Example: timing 3.0 to 5.0 s with lead 0.4 and tail 0.6 gives a window
        // of 2.6 to 5.6 s.
        var windowStart = Math.Max(
            0d,
            snapshot.Timing.StartSeconds - policy.LeadPadSeconds);
        var windowEnd = snapshot.Timing.EndSeconds + policy.TailPadSeconds;
        // Frame-border RippleAim or PhosphorBreath plans whose hook strategy mentions
        // EnvironmentalOmen, in the escalation-setup or early-reveal zone, get an extra-wide
        // window.
        if (snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.FrameBorder
            && (snapshot.Resolution.PrimaryFamily == GmadActionFamily.RippleAim
                || snapshot.Resolution.PrimaryFamily == GmadActionFamily.PhosphorBreath)
            && !string.IsNullOrWhiteSpace(snapshot.HookStrategyFamily)
            && snapshot.HookStrategyFamily.IndexOf("EnvironmentalOmen", StringComparison.OrdinalIgnoreCase) >= 0
            && snapshot.Timing != null
            && snapshot.Timing.Zone is GmadNarrativeZone.EscalationSetup or GmadNarrativeZone.EarlyReveal)
        {
            // Continuing the example, 2.6 to 5.6 s becomes 1.5 to 7.8 s; a window starting near
            // zero is clipped at zero, so only its end grows.
            windowStart = Math.Max(0d, windowStart - 1.1);
            windowEnd += 2.2;
        }

        // The small floor keeps the coverage division below from dividing by zero when the pads
        // and timing collapse the window to nothing.
        var windowDuration = Math.Max(0.001d, windowEnd - windowStart);

        // ToList copies the segment order before the loop, so the split pieces IsolateActiveWindow
        // adds to the plan are not visited again in this call and the plan can change while it is
        // walked.
        foreach (var source in plan.OrderedSegments.ToList())
        {
            if (!source.Overlaps(windowStart, windowEnd))
            {
                continue;
            }

            // From here on, segment may be the clipped middle piece rather than the original; only
            // that piece is tuned, and the prefix and suffix pieces keep the original parameters.
            var segment = IsolateActiveWindow(plan, source, windowStart, windowEnd);
            // Creates a case-insensitive parameter dictionary when the segment has none, so every
            // later write lands in one shared dictionary.
            var effectParams = segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var overlapStart = Math.Max(windowStart, segment.StartSeconds);
            var overlapEnd = Math.Min(windowEnd, segment.EndSeconds);
            var overlapDuration = Math.Max(0d, overlapEnd - overlapStart);
            // Overlaps of half a millisecond or less are treated as touching edges and skipped.
            if (overlapDuration <= 0.0005d)
            {
                continue;
            }

            // Coverage is the share of the window the segment fills, kept between 0.28 and 1.
            // Example: 0.5 s of overlap in a 5 s window gives 0.1, raised to 0.28, so a short
            // segment still gets a usable weight.
            var overlapCoverage = Math.Clamp(overlapDuration / windowDuration, 0.28d, 1d);
            // Coverage times the role weight times the narrative discipline factor. For a
            // full-window motion segment with a fallback target in SceneA this is 1 × 1 × 0.4292.
            var weight = overlapCoverage * ResolveSegmentWeight(segment);
            weight *= ResolveNarrativeDiscipline(snapshot, segment);
            // The weak-evidence flag is set by a fallback target binding or by a hook risk summary
            // naming weak target evidence or competing promises, the same text CanRollOut checks
            // as weakHook.
            var useWeakEvidenceFallback = snapshot.TargetBinding?.UsedFallback == true
                || (!string.IsNullOrWhiteSpace(snapshot.HookRiskSummary)
                    && (snapshot.HookRiskSummary.IndexOf("WeakTargetEvidence", StringComparison.OrdinalIgnoreCase) >= 0
                        || snapshot.HookRiskSummary.IndexOf("CompetingPromises", StringComparison.OrdinalIgnoreCase) >= 0));
            var seedStory = story.Gmad?.PreferWeakerFallback ?? false;
            if (seedStory)
            {
                // A story that prefers a weaker fallback loses 8% of weight on every segment
                // before the caps and floors below.
                weight *= 0.92d;
            }
            if (useWeakEvidenceFallback && !rolloutGate.IsAmbientOnly)
            {
                // Caps weight at 0.48 for transition and reveal segments and at 0.42 for the rest.
                // The cap is skipped in ambient-only mode, where the policy multiplier reduces
                // weight instead.
                weight = Math.Min(weight, segment.Role is VideoStoryEffectRole.Transition or VideoStoryEffectRole.Reveal ? 0.48d : 0.42d);
            }
            if (rolloutGate.IsAmbientOnly)
            {
                // In ambient-only mode the weight is scaled by the policy's ambient multiplier,
                // whatever the segment role.
                weight *= policy.AmbientWeightMultiplier;
            }
            // The floors come after the discipline factor, the caps and the ambient multiplier. A
            // segment spanning the timing peak gets the policy's peak floor for motion or payoff
            // accent, and other motion segments get the plain motion floor, so a weight of zero
            // from the discipline factor can be raised again here.
            if (segment.StartSeconds <= snapshot.Timing.PeakSeconds && segment.EndSeconds >= snapshot.Timing.PeakSeconds)
            {
                if (segment.Role == VideoStoryEffectRole.Motion)
                {
                    weight = Math.Max(weight, policy.MinPeakMotionWeight);
                }
                else if (segment.Role == VideoStoryEffectRole.PayoffAccent)
                {
                    weight = Math.Max(weight, policy.MinPeakAccentWeight);
                }
            }
            else if (segment.Role == VideoStoryEffectRole.Motion)
            {
                weight = Math.Max(weight, policy.MinMotionWeight);
            }
            // The gate applies the family policy per segment and remembers earlier applications
            // through MarkApplied, so its verdict depends on which segments were already taken in
            // this call.
            if (!rolloutGate.TryAllow(segment, out var policyReason))
            {
                // Checking the level first avoids building the log arguments for every skipped
                // segment when debug logging is off.
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                {
                    Log.Debug(
                        "[GMAD_EFFECT_ROLLOUT_SKIP_SEGMENT] Source={Source} Family={Family} Segment={SegmentId} Role={Role} Reason={Reason}",
                        isRenderPlan ? "Render" : "Preview",
                        telemetry.FamilyLabel,
                        segment.Id,
                        segment.Role,
                        policyReason);
                }
                continue;
            }

            // Computed once per segment and passed both to the eligibility check and to the
            // creator lock below, so both see the same takeover decision.
            var allowOceanThreatBuildTakeover = IsOceanThreatBuildTakeover(snapshot, segment);
            if (!IsEligibleForSegment(
                    snapshot,
                    segment,
                    allowOceanThreatBuildTakeover,
                    out var segmentSkipReason))
            {
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                {
                    Log.Debug(
                        "[GMAD_EFFECT_ROLLOUT_SKIP_ELIGIBILITY] Source={Source} Family={Family} Segment={SegmentId} Role={Role} Reason={Reason}",
                        isRenderPlan ? "Render" : "Preview",
                        telemetry.FamilyLabel,
                        segment.Id,
                        segment.Role,
                        segmentSkipReason);
                }
                continue;
            }

            // With a creator-chosen global effect, motion and reveal segments are left alone
            // unless the narrow EnvironmentalOmen takeover applies. Transition and payoff-accent
            // segments are not protected here.
            if (explicitCreatorOverride && ShouldPreserveCreatorMotion(segment) && !allowOceanThreatBuildTakeover)
            {
                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                {
                    Log.Debug(
                        "[GMAD_EFFECT_ROLLOUT_CREATOR_LOCK] Source={Source} Family={Family} Segment={SegmentId} Role={Role} Effect={Effect}",
                        isRenderPlan ? "Render" : "Preview",
                        telemetry.FamilyLabel,
                        segment.Id,
                        segment.Role,
                        segment.EffectId ?? "<null>");
                }
                continue;
            }

            if (allowOceanThreatBuildTakeover && Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
            {
                Log.Debug(
                    "[GMAD_EFFECT_ROLLOUT_OWNER_TAKEOVER] Source={Source} Family={Family} Segment={SegmentId} Role={Role} Effect={Effect}",
                    isRenderPlan ? "Render" : "Preview",
                    telemetry.FamilyLabel,
                    segment.Id,
                    segment.Role,
                    segment.EffectId ?? "<null>");
            }

            // The policy's per-role clamp has the final say on weight. A result of about zero
            // drops the segment before any effect id or parameter is touched.
            weight = policy.ClampWeight(segment.Role, weight);
            if (weight <= 0.0005d)
            {
                continue;
            }

            // The effect id or layer is settled before parameters are blended, so the profile
            // parameters and markers below apply to whatever effect the segment now carries.
            RewriteEffectId(segment, snapshot, profile, policy, weight, ref telemetry);

            // Transition and reveal segments keep their effect ids, because RewriteEffectId
            // returns early for them, and receive only the transition parameter set.
            if (segment.Role is VideoStoryEffectRole.Transition or VideoStoryEffectRole.Reveal)
            {
                ApplyTransitionProfile(segment, snapshot, profile, weight);
                VideoStoryEffectLayerParity.MergeSegmentParamsIntoLayers(
                    segment,
                    effectParams,
                    includeIdentityFields: true,
                    StoryEffectFamilyRole.Base,
                    StoryEffectFamilyRole.Build,
                    StoryEffectFamilyRole.Accent,
                    StoryEffectFamilyRole.Lock);
                // Marker keys record the rollout decision as numbers on the segment parameters;
                // enum values are stored as their numeric casts.
                effectParams["gmadRolloutActive"] = 1d;
                effectParams["gmadRolloutWeight"] = weight;
                // This marker is written only on transition and reveal segments, since their
                // effect id was left unchanged.
                effectParams["gmadRolloutRespectedTransitionOwner"] = 1d;
                effectParams["gmadRolloutAmbient"] = telemetry.AmbientOnly ? 1d : 0d;
                effectParams["gmadRolloutAmbientOnly"] = effectiveAmbientOnly ? 1d : 0d;
                effectParams["gmadRolloutFamily"] = (double)snapshot.Resolution.PrimaryFamily;
                effectParams["gmadRolloutZone"] = (double)snapshot.Timing.Zone;
                effectParams["gmadRolloutPeakSec"] = snapshot.Timing.PeakSeconds;
                effectParams["gmadRolloutPolicyMode"] = (double)policy.Mode;
                effectParams["gmadRolloutSuppressBaseMotion"] = policy.SuppressBaseMotionOnPeak ? 1d : 0d;
                // Transition segments are counted in their own tally and in SegmentsTouched below,
                // so the motion and transition counts always add up to SegmentsTouched.
                telemetry.TransitionSegmentsTouched++;
                rolloutGate.MarkApplied(segment);
            }
            else
            {
                // Any role other than transition or reveal takes the motion parameter set,
                // including pre-hook and payoff-accent segments.
                ApplyMotionProfile(segment, snapshot, profile, weight);
                VideoStoryEffectLayerParity.MergeSegmentParamsIntoLayers(
                    segment,
                    effectParams,
                    includeIdentityFields: true,
                    StoryEffectFamilyRole.Base,
                    StoryEffectFamilyRole.Build,
                    StoryEffectFamilyRole.Accent,
                    StoryEffectFamilyRole.Lock);
                telemetry.MotionSegmentsTouched++;
                effectParams["gmadRolloutActive"] = 1d;
                effectParams["gmadRolloutWeight"] = weight;
                effectParams["gmadRolloutAmbient"] = telemetry.AmbientOnly ? 1d : 0d;
                effectParams["gmadRolloutAmbientOnly"] = effectiveAmbientOnly ? 1d : 0d;
                effectParams["gmadRolloutFamily"] = (double)snapshot.Resolution.PrimaryFamily;
                effectParams["gmadRolloutZone"] = (double)snapshot.Timing.Zone;
                effectParams["gmadRolloutPeakSec"] = snapshot.Timing.PeakSeconds;
                effectParams["gmadRolloutPolicyMode"] = (double)policy.Mode;
                effectParams["gmadRolloutSuppressBaseMotion"] = policy.SuppressBaseMotionOnPeak ? 1d : 0d;
                rolloutGate.MarkApplied(segment);
            }

            telemetry.SegmentsTouched++;
        }

        // Applied is true only if at least one segment made it past every gate and the weight
        // clamp.
        telemetry.Applied = telemetry.SegmentsTouched > 0;
        telemetry.Summary = telemetry.Applied
            ? $"Family={telemetry.FamilyLabel}; Segments={telemetry.SegmentsTouched}; Motion={telemetry.MotionSegmentsTouched}; Transition={telemetry.TransitionSegmentsTouched}; Rewrites={telemetry.EffectRewrites}; Ambient={telemetry.AmbientOnly}; Policy={policy.Mode}; Gate={rolloutGate.BuildSummary()}"
            : $"GMAD rollout found no overlapping segments for {telemetry.FamilyLabel}.";

        Log.Information(
            "[GMAD_EFFECT_ROLLOUT] Source={Source} Family={Family} Ambient={Ambient} Policy={Policy} Segments={Segments} Motion={Motion} Transition={Transition} Rewrites={Rewrites} Summary={Summary}",
            isRenderPlan ? "Render" : "Preview",
            telemetry.FamilyLabel,
            telemetry.AmbientOnly,
            policy.Mode,
            telemetry.SegmentsTouched,
            telemetry.MotionSegmentsTouched,
            telemetry.TransitionSegmentsTouched,
            telemetry.EffectRewrites,
            telemetry.Summary);

        return telemetry;
    }

    /// <summary>
    /// Prefers the render or preview snapshot matching the request and falls back to the shared
    /// snapshot. A snapshot counts only if its Extraction is present; otherwise null is returned.
    /// </summary>
    private static GmadPlanSnapshot? ResolveSnapshot(StoryRevealSessionState? state, bool isRenderPlan)
    {
        if (state == null)
        {
            return null;
        }

        var primary = isRenderPlan ? state.RenderGmadPlanSnapshot : state.PreviewGmadPlanSnapshot;
        if (primary?.Extraction != null)
        {
            return primary;
        }

        return state.GmadPlanSnapshot?.Extraction != null ? state.GmadPlanSnapshot : null;
    }

    /// <summary>
    /// Story-level gate evaluated in a fixed order: GMAD switch, snapshot, family, timing approval,
    /// plan status, ambient permission, facial suppression, hook strength, then combined weak
    /// evidence. The first failing check supplies the reason.
    /// </summary>
    private static bool CanRollOut(
        VideoStoryCardData story,
        GmadPlanSnapshot snapshot,
        bool creatorMotionLocked,
        out string reason)
    {
        // Hook authority counts as locked if either the snapshot says so or the story's applied
        // scene-understanding plan is owner-locked. A locked hook bypasses both hook-strength
        // blocks below.
        var hookAuthorityLocked = snapshot?.HookAuthorityLocked == true
            || story?.HookEngine?.AppliedPlan?.SceneUnderstandingPlan?.OwnerLocked == true;
        var allowWeakEvidenceCarryBridge =
            snapshot?.HookAuthorityLocked != true
            && snapshot?.ForbidDownstreamFallback != true
            && snapshot?.ForbidDownstreamReinterpretation != true
            && story?.HookEngine?.AppliedPlan?.SceneUnderstandingPlan?.AllowWeakEvidenceVisibleCarry == true;

        if (story.Gmad == null || !story.Gmad.Enabled)
        {
            reason = "GMAD disabled.";
            return false;
        }

        if (snapshot == null || snapshot.Resolution == null)
        {
            reason = "No GMAD snapshot available.";
            return false;
        }

        if (snapshot.Resolution.PrimaryFamily == GmadActionFamily.None)
        {
            reason = "No resolved GMAD family.";
            return false;
        }

        // A rejected timing reports its own veto reason when it has one, and a generic message
        // otherwise.
        if (snapshot.Timing == null || !snapshot.Timing.IsApproved)
        {
            reason = string.IsNullOrWhiteSpace(snapshot.Timing?.VetoReason)
                ? "GMAD timing not approved."
                : snapshot.Timing.VetoReason;
            return false;
        }

        // Both groups of rejected statuses prefer the resolution's stated reason and fall back to
        // a message naming the status.
        if (snapshot.Resolution.Status is GmadPlanStatus.NoUsefulAction or GmadPlanStatus.Skipped)
        {
            reason = string.IsNullOrWhiteSpace(snapshot.Resolution.ResolutionReason)
                ? $"GMAD state is {snapshot.Resolution.Status}."
                : snapshot.Resolution.ResolutionReason;
            return false;
        }

        if (snapshot.Resolution.Status is GmadPlanStatus.RejectedByHookAlignment or GmadPlanStatus.RejectedByQuality)
        {
            reason = string.IsNullOrWhiteSpace(snapshot.Resolution.ResolutionReason)
                ? $"GMAD state is {snapshot.Resolution.Status}."
                : snapshot.Resolution.ResolutionReason;
            return false;
        }

        // Ambient-carry plans need the story's own permission; without it the whole rollout is
        // refused, not just scaled down.
        if (snapshot.Resolution.Status == GmadPlanStatus.AmbientCarry && !story.Gmad.AllowAmbientCarry)
        {
            reason = "Ambient-only plan exists, but ambient carry is disabled.";
            return false;
        }

        // With metamorphosis on, facial families run only when the story carries a creator-chosen
        // motion effect.
        if (story.MetamorphosisEnabled
            && IsStillImageFacialFamily(snapshot.Resolution.PrimaryFamily)
            && !creatorMotionLocked)
        {
            reason = "Still-image facial family suppressed. Fix=Use a creator-selected motion effect or a non-facial GMAD family.";
            return false;
        }

        // The ocean exception applies only when decisiveness is strictly between 0 and 0.45. The
        // visible-build exception has its own score floor of 0.72 and is checked separately.
        var allowOceanThreatGmadException = snapshot.HookDecisivenessScore > 0d
            && snapshot.HookDecisivenessScore < 0.45d
            && IsOceanThreatGmadException(snapshot);
        var allowOceanThreatVisibleBuildException = IsOceanThreatVisibleBuildException(snapshot);
        // Decisiveness strictly between 0 and 0.18 blocks rollout unless the hook is locked or an
        // exception applies. Example: 0.15 yields "Hook decisiveness 0.15 is too weak for
        // rollout." A score of exactly 0 is not caught here and falls to the combined check below.
        if (!hookAuthorityLocked
            && (snapshot.HookDecisivenessScore is > 0d and < 0.18d)
            && !allowOceanThreatGmadException
            && !allowOceanThreatVisibleBuildException)
        {
            reason = $"Hook decisiveness {snapshot.HookDecisivenessScore:0.00} is too weak for rollout.";
            return false;
        }

        // A target counts as fallback when the binding used a fallback, the plan is ambient carry,
        // or the resolution reason mentions fallback or restrained confidence.
        var fallbackTarget = snapshot.TargetBinding.UsedFallback
            || snapshot.Resolution.Status == GmadPlanStatus.AmbientCarry
            || snapshot.Resolution.ResolutionReason.IndexOf("fallback", StringComparison.OrdinalIgnoreCase) >= 0
            || snapshot.Resolution.ResolutionReason.IndexOf("restrained confidence", StringComparison.OrdinalIgnoreCase) >= 0;
        var weakHook = !string.IsNullOrWhiteSpace(snapshot.HookRiskSummary)
            && (snapshot.HookRiskSummary.IndexOf("WeakTargetEvidence", StringComparison.OrdinalIgnoreCase) >= 0
                || snapshot.HookRiskSummary.IndexOf("CompetingPromises", StringComparison.OrdinalIgnoreCase) >= 0);
        // The two comparisons reduce to a score below 0.12, which includes zero and negative
        // scores.
        var nearZeroHookEvidence = snapshot.HookDecisivenessScore <= 0d || snapshot.HookDecisivenessScore < 0.12d;

        // Blocks only when weak targeting or a weak hook meets near-zero evidence. Example: a
        // fallback target with decisiveness 0.10 and no lock or exception is refused, while the
        // same target at 0.30 passes with a soft reason.
        if (!hookAuthorityLocked && (fallbackTarget || weakHook) && nearZeroHookEvidence && !allowOceanThreatVisibleBuildException)
        {
            reason = "GMAD rollout remains blocked because both hook evidence and target confidence are near-zero.";
            return false;
        }

        // On success the reason names a soft rollout when evidence was weak, and is empty
        // otherwise.
        reason = fallbackTarget || weakHook
            ? (hookAuthorityLocked ? "HookAuthorityLockedSoftRollout" : "SoftAllowWeakEvidence")
            : string.Empty;
        _ = allowWeakEvidenceCarryBridge;
        return true;
    }

    /// <summary>
    /// True only when all six conditions hold: EnvironmentalOmen strategy, a threshold-pressure or
    /// payoff-handoff action, a frame-border or origin-point target, one of three families, an
    /// early build zone, and decisiveness at least 0.72 with confidence at least 0.70.
    /// </summary>
    private static bool IsOceanThreatVisibleBuildException(GmadPlanSnapshot snapshot)
    {
        if (snapshot == null || snapshot.Resolution == null || snapshot.TargetBinding == null || snapshot.Timing == null)
        {
            return false;
        }

        var oceanThreat = !string.IsNullOrWhiteSpace(snapshot.HookStrategyFamily)
            && snapshot.HookStrategyFamily.IndexOf("EnvironmentalOmen", StringComparison.OrdinalIgnoreCase) >= 0;
        var thresholdPromise = !string.IsNullOrWhiteSpace(snapshot.HookActionSummary)
            && (snapshot.HookActionSummary.IndexOf("ThresholdPressure", StringComparison.OrdinalIgnoreCase) >= 0
                || snapshot.HookActionSummary.IndexOf("PayoffHandoff", StringComparison.OrdinalIgnoreCase) >= 0);
        var strongTargetBinding = snapshot.TargetBinding.PrimaryTarget is GmadTargetKind.FrameBorder or GmadTargetKind.OriginPoint;
        var weakFamily = snapshot.Resolution.PrimaryFamily is GmadActionFamily.RippleAim
            or GmadActionFamily.PhosphorBreath
            or GmadActionFamily.ResonanceSurface;
        var earlyBuildZone = snapshot.Timing.Zone is GmadNarrativeZone.EscalationSetup or GmadNarrativeZone.EarlyReveal or GmadNarrativeZone.EmpathyHandoff;
        var evidenceComfortablyAboveFloor = snapshot.HookDecisivenessScore >= 0.72d
            && snapshot.HookConfidenceScore >= 0.70d;

        return oceanThreat && thresholdPromise && strongTargetBinding && weakFamily && earlyBuildZone && evidenceComfortablyAboveFloor;
    }

    /// <summary>
    /// A story counts as having a creator motion effect when its global effect id is set, is not a
    /// pass-through effect per the catalog, and differs from the one id named below.
    /// </summary>
    private static bool HasExplicitCreatorMotionEffect(VideoStoryCardData story)
    {
        if (story == null || string.IsNullOrWhiteSpace(story.GlobalEffectId))
        {
            return false;
        }

        if (VideoStoryEffectCatalog.IsPassThrough(story.GlobalEffectId))
        {
            return false;
        }

        // This id is compared case-insensitively and is treated the same as having no creator
        // effect.
        return !string.Equals(story.GlobalEffectId, "VS|Motion.CineAnchorFlow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true for every Motion or Reveal segment; transition, pre-hook and payoff-accent
    /// segments are never preserved by this test.
    /// </summary>
    private static bool ShouldPreserveCreatorMotion(VideoStoryEffectSegment segment)
    {
        if (segment == null)
        {
            return false;
        }

        return segment.Role == VideoStoryEffectRole.Motion
            || segment.Role == VideoStoryEffectRole.Reveal;
    }

    /// <summary>
    /// Narrower than the visible-build exception: motion segments in SceneA or SceneB only, two
    /// families, frame-border targets only, with the same score floors.
    /// </summary>
    private static bool IsOceanThreatBuildTakeover(
        GmadPlanSnapshot snapshot,
        VideoStoryEffectSegment segment)
    {
        if (snapshot == null || snapshot.Resolution == null || snapshot.TargetBinding == null || segment == null)
        {
            return false;
        }

        if (segment.Role != VideoStoryEffectRole.Motion)
        {
            return false;
        }

        if (segment.Phase is not (VideoStoryScenePhase.SceneA or VideoStoryScenePhase.SceneB))
        {
            return false;
        }

        var oceanThreat = !string.IsNullOrWhiteSpace(snapshot.HookStrategyFamily)
            && snapshot.HookStrategyFamily.IndexOf("EnvironmentalOmen", StringComparison.OrdinalIgnoreCase) >= 0;
        var weakFamily = snapshot.Resolution.PrimaryFamily is GmadActionFamily.RippleAim or GmadActionFamily.PhosphorBreath;
        var frameBoundTarget = snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.FrameBorder;
        var evidenceComfortablyAboveFloor = snapshot.HookDecisivenessScore >= 0.72d
            && snapshot.HookConfidenceScore >= 0.70d;

        return oceanThreat && weakFamily && frameBoundTarget && evidenceComfortablyAboveFloor;
    }

    /// <summary>
    /// Either the EnvironmentalOmen strategy or an ocean, water or abyss mention in the risk
    /// summary qualifies, but only with a non-fallback target binding and one of three families.
    /// CanRollOut also requires decisiveness strictly between 0 and 0.45.
    /// </summary>
    private static bool IsOceanThreatGmadException(GmadPlanSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return false;
        }

        var oceanThreat = !string.IsNullOrWhiteSpace(snapshot.HookStrategyFamily)
            && snapshot.HookStrategyFamily.IndexOf("EnvironmentalOmen", StringComparison.OrdinalIgnoreCase) >= 0;
        var oceanSignals = !string.IsNullOrWhiteSpace(snapshot.HookRiskSummary)
            && (snapshot.HookRiskSummary.IndexOf("ocean", StringComparison.OrdinalIgnoreCase) >= 0
                || snapshot.HookRiskSummary.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
                || snapshot.HookRiskSummary.IndexOf("abyss", StringComparison.OrdinalIgnoreCase) >= 0);

        if (!oceanThreat && !oceanSignals)
        {
            return false;
        }

        if (snapshot.TargetBinding == null || snapshot.TargetBinding.UsedFallback)
        {
            return false;
        }

        return snapshot.Resolution.PrimaryFamily is
            GmadActionFamily.RippleAim
            or GmadActionFamily.PhosphorBreath
            or GmadActionFamily.ResonanceSurface;
    }

    /// <summary>
    /// The four facial families are also part of IsLocalNarrativeAction, so they pick up its
    /// tighter radius and intensity caps as well.
    /// </summary>
    private static bool IsStillImageFacialFamily(GmadActionFamily family)
    {
        return family is GmadActionFamily.ParallaxGlance
            or GmadActionFamily.SmileFilament
            or GmadActionFamily.BlinkEcho
            or GmadActionFamily.GazeShift;
    }

    /// <summary>
    /// Chooses the effect the segment should carry and either upserts it as a layer or replaces the
    /// effect id. Only EffectRewrites in telemetry changes, which is why it is passed by ref.
    /// </summary>
    private static void RewriteEffectId(
        VideoStoryEffectSegment segment,
        GmadPlanSnapshot snapshot,
        GmadEffectFamilyProfile profile,
        MicroLifeExecutorPolicy policy,
        double weight,
        ref GmadEffectRolloutTelemetry telemetry)
    {
        // Roles the policy does not allow, and transition or reveal roles, keep their effect
        // untouched.
        if (!policy.AllowsRole(segment.Role))
        {
            return;
        }

        if (segment.Role is VideoStoryEffectRole.Transition or VideoStoryEffectRole.Reveal)
        {
            return;
        }

        var current = segment.EffectId ?? string.Empty;
        var allowOceanThreatBuildTakeover = IsOceanThreatBuildTakeover(snapshot, segment);
        // An effect id counts as creator-chosen when it is non-empty, not the pass-through id, and
        // does not contain GMAD. Motion segments under the ocean takeover lose that status.
        var hasExplicitCreatorMotion =
            !string.IsNullOrWhiteSpace(current) &&
            !string.Equals(current, "VS|PassThrough", StringComparison.OrdinalIgnoreCase) &&
            current.IndexOf("GMAD", StringComparison.OrdinalIgnoreCase) < 0 &&
            (!allowOceanThreatBuildTakeover || segment.Role != VideoStoryEffectRole.Motion);
        var hasExplicitCreatorAccent =
            segment.Role == VideoStoryEffectRole.PayoffAccent &&
            !string.IsNullOrWhiteSpace(current) &&
            !string.Equals(current, "VS|PassThrough", StringComparison.OrdinalIgnoreCase) &&
            current.IndexOf("GMAD", StringComparison.OrdinalIgnoreCase) < 0;

        // Payoff accents take the accent effect when the policy prefers accents. Otherwise,
        // nearness to the peak or a payoff phase or role chooses between accent and motion by the
        // same preference, and all other cases get the motion effect. Example: peak 4.0 s and
        // segment 4.05 to 5.0 s counts as near the peak, since 4.05 is at most 4.08.
        var desired = segment.Role == VideoStoryEffectRole.PayoffAccent && policy.IsAccentPreferred
            ? profile.AccentEffectId
            : (profile.PreferAccentOnPeak && (segment.Contains(snapshot.Timing.PeakSeconds)
                    || (segment.StartSeconds <= snapshot.Timing.PeakSeconds + 0.08d && segment.EndSeconds >= snapshot.Timing.PeakSeconds - 0.08d))) ||
              (profile.PreferAccentOnPayoff && (segment.Phase == VideoStoryScenePhase.Payoff || segment.Role == VideoStoryEffectRole.PayoffAccent))
                  ? policy.IsAccentPreferred ? profile.AccentEffectId : profile.MotionEffectId
                  : profile.MotionEffectId;

        if (snapshot.Resolution.PrimaryFamily == GmadActionFamily.ChromaticBreath
            && segment.Role == VideoStoryEffectRole.PayoffAccent)
        {
            // Preserve the creator-selected payoff accent for thematic chromatic stories.
            // Family metadata remains useful through telemetry without forcing a second accent stack.
            return;
        }

        if (snapshot.TargetBinding.UsedFallback && segment.Role == VideoStoryEffectRole.PayoffAccent)
        {
            // Do not inject or chase a payoff accent when the target was a fallback guess.
            return;
        }

        // An incompatible target leaves the effect as it is, even though the parameters may still
        // be tuned afterwards.
        if (!IsTargetCompatibleForFamily(
                snapshot.Resolution.PrimaryFamily,
                snapshot.TargetBinding.PrimaryTarget,
                segment.Role))
        {
            return;
        }

        if (snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.FaceRegion)
        {
            // Face-bound micro beats want to look like a reflection correction, not a decorative
            // green sweep or gaze-path animation sitting on top of a still memory.
            if (string.Equals(desired, "VS|GMAD.LocalBlink", StringComparison.OrdinalIgnoreCase)
                || string.Equals(desired, "VS|GMAD.LocalSmileCurve", StringComparison.OrdinalIgnoreCase))
            {
                desired = "VS|GMAD.ReflectionMismatch";
            }
        }

        // Layered segments always receive the layer, before the creator-preservation check below:
        // payoff accents on the Accent layer at depth 30, other roles on the Build layer at depth
        // 20.
        if (segment.HasEffectLayers)
        {
            var targetRole = segment.Role == VideoStoryEffectRole.PayoffAccent ? StoryEffectFamilyRole.Accent : StoryEffectFamilyRole.Build;
            var inheritBase = segment.Role == VideoStoryEffectRole.PayoffAccent ? 0.56d : 0.58d;
            var inheritBuild = segment.Role == VideoStoryEffectRole.PayoffAccent ? 1d : 0.9d;
            var targetDepth = segment.Role == VideoStoryEffectRole.PayoffAccent ? 30 : 20;
            var baseline = segment.OrderedLayers.FirstOrDefault(layer => layer.Role == targetRole);
            // A rewrite is counted when no layer of the target role existed or its effect id
            // differed from the desired one.
            var changed = baseline == null || !string.Equals(baseline.EffectId, desired, StringComparison.OrdinalIgnoreCase);
            // The layer weight is kept within 0.2 to 1.25. Protected transition windows forbid
            // suppression, and only accent layers lock their parameters.
            VideoStoryEffectLayerParity.UpsertLayer(
                segment,
                targetRole,
                desired,
                segment.EffectParams,
                targetDepth,
                inheritBase,
                inheritBuild,
                Math.Clamp(weight, 0.2d, 1.25d),
                allowSuppress: !segment.ProtectTransitionWindow,
                lockParams: segment.Role == VideoStoryEffectRole.PayoffAccent,
                lockReason: "Wave08 GMAD accent injection");
            if (changed)
            {
                telemetry.EffectRewrites++;
            }
            return;
        }

        if ((hasExplicitCreatorMotion || hasExplicitCreatorAccent) && !allowOceanThreatBuildTakeover)
        {
            // Preserve creator selection even if GMAD planning succeeded.
            // Rollout strengthens timing/params only when no authoritative base effect exists.
            return;
        }

        // Without layers, the id is replaced only when it differs and the weight is at least 0.1,
        // so very light touches tune parameters without swapping the effect.
        if (!string.Equals(segment.EffectId, desired, StringComparison.OrdinalIgnoreCase) && weight >= 0.1d)
        {
            segment.EffectId = desired;
            telemetry.EffectRewrites++;
        }
    }

    /// <summary>
    /// Blends the segment's motion parameters toward the target anchor and the family profile,
    /// scaled by weight. Absent keys default to the target value, so a fresh segment lands exactly
    /// on it.
    /// </summary>
    private static void ApplyMotionProfile(
        VideoStoryEffectSegment segment,
        GmadPlanSnapshot snapshot,
        GmadEffectFamilyProfile profile,
        double weight)
    {
        var effectParams = segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var anchorX = snapshot.TargetBinding.AnchorX;
        var anchorY = snapshot.TargetBinding.AnchorY;
        // Radius comes from the bound target scaled by the profile and clamped to the profile
        // range. Local narrative families are then capped at 0.18.
        var radius = Clamp(snapshot.TargetBinding.Radius * profile.RadiusMultiplier, profile.RadiusMin, profile.RadiusMax);
        var localNarrativeAction = IsLocalNarrativeAction(snapshot.Resolution.PrimaryFamily);

        if (localNarrativeAction)
        {
            radius = Math.Min(radius, 0.18d);
        }

        // The manual intensity scale defaults to 1 and is kept between 0.45 and 1.25, or 1.1 for
        // local narrative families.
        var settingsScale = Clamp(snapshot.Settings?.ManualIntensityScale ?? 1d, 0.45d, localNarrativeAction ? 1.1d : 1.25d);

        // Position moves toward the anchor by AnchorBlend × weight, limited to 1. Example:
        // existing 0.3, anchor 0.7, blend 0.5, weight 0.8 gives 0.3 + 0.4 × 0.4 = 0.46.
        effectParams["centerX"] = Blend(Get(effectParams, "centerX", anchorX), anchorX, profile.AnchorBlend * weight);
        effectParams["centerY"] = Blend(Get(effectParams, "centerY", anchorY), anchorY, profile.AnchorBlend * weight);
        effectParams["radius"] = Blend(Get(effectParams, "radius", radius), radius, 0.62d * weight);
        effectParams["secondaryX"] = Blend(Get(effectParams, "secondaryX", anchorX), anchorX, profile.SecondaryBlend * weight);
        effectParams["secondaryY"] = Blend(Get(effectParams, "secondaryY", anchorY), anchorY, profile.SecondaryBlend * weight);
        effectParams["secondaryRadius"] = Blend(Get(effectParams, "secondaryRadius", radius * 0.82d), Math.Max(profile.RadiusMin, radius * 0.82d), 0.54d * weight);
        // Multipliers are eased in by weight. Example: strength 1, profile multiplier 1.3, weight
        // 0.5, scale 1 gives 1.15, kept within 0.36 to 2.4.
        effectParams["strength"] = Clamp(Get(effectParams, "strength", 1d) * Blend(1d, profile.StrengthMultiplier, weight) * settingsScale, 0.36, 2.4);
        effectParams["speed"] = Clamp(Get(effectParams, "speed", 0.16d) * Blend(1d, profile.SpeedMultiplier, weight), 0.04, 0.48);
        // Reads the lowercase key first and then the capitalized one. Both spellings are written
        // so they stay equal even when the dictionary came in with a case-sensitive comparer.
        effectParams["intensity"] = Clamp(Get(effectParams, "intensity", Get(effectParams, "Intensity", 1d)) * Blend(1d, profile.IntensityMultiplier, weight) * settingsScale, 0.04, 2.8);
        effectParams["Intensity"] = effectParams["intensity"];
        // Additive boosts scale with weight and are kept within 0 to 1, or 0 to 0.25 for the drift
        // values, so repeated passes saturate rather than grow.
        effectParams["lifeAmount"] = Clamp(Get(effectParams, "lifeAmount", 0d) + profile.LifeBoost * weight, 0d, 1d);
        effectParams["particleAmount"] = Clamp(Get(effectParams, "particleAmount", 0d) + profile.ParticleBoost * weight, 0d, 1d);
        effectParams["lightPulseAmount"] = Clamp(Get(effectParams, "lightPulseAmount", 0d) + profile.PulseBoost * weight, 0d, 1d);
        effectParams["shadowAmount"] = Clamp(Get(effectParams, "shadowAmount", 0d) + profile.ShadowBoost * weight, 0d, 1d);
        effectParams["sourceDrift"] = Clamp(Get(effectParams, "sourceDrift", 0d) + profile.DriftBoost * weight, 0d, 0.25d);
        effectParams["destDrift"] = Clamp(Get(effectParams, "destDrift", 0d) + profile.DriftBoost * weight * 1.1d, 0d, 0.25d);
        effectParams["pulse"] = Clamp(Get(effectParams, "pulse", 1d) + profile.PulseBoost * weight * 0.6d, 0.7d, 2.2d);
        effectParams["zoom"] = Clamp(Blend(Get(effectParams, "zoom", profile.Zoom), profile.Zoom, 0.72d * weight), 0.004d, 0.06d);
        effectParams["edgeBoost"] = Clamp(Blend(Get(effectParams, "edgeBoost", profile.EdgeBoost), profile.EdgeBoost, 0.72d * weight), 0.08d, 0.8d);
        // lifeProfile is 0 when the profile preserves readability and 1 otherwise.
        effectParams["lifeProfile"] = profile.PreserveReadability ? 0d : 1d;
        // Readability caps run after the blends and only lower values, more tightly for local
        // narrative families.
        if (profile.PreserveReadability)
        {
            effectParams["strength"] = Math.Min(effectParams["strength"], localNarrativeAction ? 0.96d : 1.1d);
            effectParams["speed"] = Math.Min(effectParams["speed"], localNarrativeAction ? 0.16d : 0.2d);
            effectParams["lightPulseAmount"] = Math.Min(effectParams["lightPulseAmount"], localNarrativeAction ? 0.12d : 0.2d);
            effectParams["particleAmount"] = Math.Min(effectParams["particleAmount"], localNarrativeAction ? 0.06d : 0.1d);
            effectParams["radius"] = Math.Min(Get(effectParams, "radius", radius), localNarrativeAction ? 0.18d : 0.24d);
            effectParams["secondaryRadius"] = Math.Min(Get(effectParams, "secondaryRadius", radius * 0.82d), localNarrativeAction ? 0.16d : 0.22d);
        }

        // Escalation applies to EnvironmentalOmen stories bound to the frame border in SceneB,
        // RevealToC or Payoff, with full boost in Payoff and 0.72 elsewhere.
        var isOceanThreatEscalation = !string.IsNullOrWhiteSpace(snapshot.HookStrategyFamily)
            && snapshot.HookStrategyFamily.IndexOf("EnvironmentalOmen", StringComparison.OrdinalIgnoreCase) >= 0
            && snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.FrameBorder
            && (segment.Phase == VideoStoryScenePhase.SceneB
                || segment.Phase == VideoStoryScenePhase.RevealToC
                || segment.Phase == VideoStoryScenePhase.Payoff);
        if (isOceanThreatEscalation)
        {
            var boost = segment.Phase == VideoStoryScenePhase.Payoff ? 1d : 0.72d;
            // The upper limits here also pull larger values down. Example: strength 2.0 becomes
            // 2.16 and is then clamped to 1.2.
            effectParams["strength"] = Clamp(Get(effectParams, "strength", 1d) * (1d + 0.08d * boost), 0.36, 1.2);
            effectParams["speed"] = Clamp(Get(effectParams, "speed", 0.16d) * (1d + 0.06d * boost), 0.04, 0.22);
            effectParams["intensity"] = Clamp(Get(effectParams, "intensity", Get(effectParams, "Intensity", 1d)) * (1d + 0.06d * boost), 0.04, 1.1);
            effectParams["Intensity"] = effectParams["intensity"];
            effectParams["lightPulseAmount"] = Clamp(Get(effectParams, "lightPulseAmount", 0d) + 0.04d * boost, 0d, 0.16d);
            effectParams["shadowAmount"] = Clamp(Get(effectParams, "shadowAmount", 0d) + 0.03d * boost, 0d, 0.16d);
            effectParams["particleAmount"] = Clamp(Get(effectParams, "particleAmount", 0d) + 0.02d * boost, 0d, 0.08d);
            effectParams["sourceDrift"] = Clamp(Get(effectParams, "sourceDrift", 0d) + 0.004d * boost, 0d, 0.08d);
            effectParams["destDrift"] = Clamp(Get(effectParams, "destDrift", 0d) + 0.006d * boost, 0d, 0.08d);
            effectParams["gmadOceanEscalationActive"] = 1d;
        }
    }

    /// <summary>
    /// Transition counterpart of the motion profile: it moves anchor, secondary and target-motion
    /// keys toward the bound target, under lower intensity ceilings than the motion path.
    /// </summary>
    private static void ApplyTransitionProfile(
        VideoStoryEffectSegment segment,
        GmadPlanSnapshot snapshot,
        GmadEffectFamilyProfile profile,
        double weight)
    {
        var effectParams = segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var anchorX = snapshot.TargetBinding.AnchorX;
        var anchorY = snapshot.TargetBinding.AnchorY;
        var radius = Clamp(snapshot.TargetBinding.Radius * profile.RadiusMultiplier, profile.RadiusMin, profile.RadiusMax);
        var localNarrativeAction = IsLocalNarrativeAction(snapshot.Resolution.PrimaryFamily);

        if (localNarrativeAction)
        {
            radius = Math.Min(radius, 0.18d);
        }

        // Settings scale is kept within 0.45 to 1.2, or 1.08 for local narrative families.
        var settingsScale = Clamp(snapshot.Settings?.ManualIntensityScale ?? 1d, 0.45d, localNarrativeAction ? 1.08d : 1.2d);
        effectParams["anchorX"] = Blend(Get(effectParams, "anchorX", anchorX), anchorX, profile.AnchorBlend * weight);
        effectParams["anchorY"] = Blend(Get(effectParams, "anchorY", anchorY), anchorY, profile.AnchorBlend * weight);
        effectParams["secondaryX"] = Blend(Get(effectParams, "secondaryX", anchorX), anchorX, profile.SecondaryBlend * weight);
        effectParams["secondaryY"] = Blend(Get(effectParams, "secondaryY", anchorY), anchorY, profile.SecondaryBlend * weight);
        effectParams["targetMotionCenterX"] = Blend(Get(effectParams, "targetMotionCenterX", anchorX), anchorX, 0.7d * weight);
        effectParams["targetMotionCenterY"] = Blend(Get(effectParams, "targetMotionCenterY", anchorY), anchorY, 0.7d * weight);
        effectParams["targetMotionRadius"] = Blend(Get(effectParams, "targetMotionRadius", radius), radius, 0.6d * weight);
        effectParams["targetSecondaryX"] = Blend(Get(effectParams, "targetSecondaryX", anchorX), anchorX, 0.6d * weight);
        effectParams["targetSecondaryY"] = Blend(Get(effectParams, "targetSecondaryY", anchorY), anchorY, 0.6d * weight);
        effectParams["targetSecondaryRadius"] = Blend(Get(effectParams, "targetSecondaryRadius", radius * 0.84d), Math.Max(profile.RadiusMin, radius * 0.84d), 0.56d * weight);
        effectParams["ParamG"] = Blend(Get(effectParams, "ParamG", anchorX), anchorX, 0.5d * weight);
        effectParams["ParamH"] = Blend(Get(effectParams, "ParamH", anchorY), anchorY, 0.5d * weight);
        effectParams["ParamI"] = Blend(Get(effectParams, "ParamI", anchorX), anchorX, 0.62d * weight);
        // ParamJ moves toward 0.82 minus 0.6 × PulseBoost, never below 0.42. Example: PulseBoost
        // 0.5 gives a target of 0.52, reached by 0.44 × weight.
        effectParams["ParamJ"] = Blend(Get(effectParams, "ParamJ", 0.82d), Math.Max(0.42d, 0.82d - profile.PulseBoost * 0.6d), 0.44d * weight);
        // ParamK starts at 0.6 when absent, is scaled by the eased presence multiplier, and stays
        // within 0 to 1.
        effectParams["ParamK"] = Clamp(Get(effectParams, "ParamK", 0.6d) * Blend(1d, profile.TransitionPresenceMultiplier, weight), 0d, 1d);
        // Intensity is capped at 1.1, or 0.96 for local narrative families, and the capitalized
        // alias is kept equal.
        effectParams["intensity"] = Clamp(Get(effectParams, "intensity", Get(effectParams, "Intensity", 1d)) * Blend(1d, profile.TransitionIntensityMultiplier, weight) * settingsScale, 0.04, localNarrativeAction ? 0.96d : 1.1d);
        effectParams["Intensity"] = effectParams["intensity"];
        effectParams["targetMotionIntensity"] = Clamp(Get(effectParams, "targetMotionIntensity", 0.22d) * Blend(1d, profile.IntensityMultiplier, weight) * settingsScale, 0.04, localNarrativeAction ? 0.56d : 0.72d);
        effectParams["targetMotionLifeAmount"] = Clamp(Get(effectParams, "targetMotionLifeAmount", 0d) + profile.LifeBoost * weight, 0d, localNarrativeAction ? 0.18d : 0.28d);
        effectParams["targetParticleAmount"] = Clamp(Get(effectParams, "targetParticleAmount", 0d) + profile.ParticleBoost * weight, 0d, localNarrativeAction ? 0.06d : 0.1d);
        effectParams["targetLightPulseAmount"] = Clamp(Get(effectParams, "targetLightPulseAmount", 0d) + profile.PulseBoost * weight, 0d, localNarrativeAction ? 0.1d : 0.16d);
        effectParams["targetShadowAmount"] = Clamp(Get(effectParams, "targetShadowAmount", 0d) + profile.ShadowBoost * weight, 0d, localNarrativeAction ? 0.12d : 0.18d);
        effectParams["targetSourceDrift"] = Clamp(Get(effectParams, "targetSourceDrift", 0d) + profile.DriftBoost * weight, 0d, localNarrativeAction ? 0.06d : 0.1d);
        effectParams["targetDestDrift"] = Clamp(Get(effectParams, "targetDestDrift", 0d) + profile.DriftBoost * weight * 1.08d, 0d, localNarrativeAction ? 0.06d : 0.1d);
    }

    /// <summary>
    /// Splits a motion or payoff-accent segment so that only its in-window part is tuned. Other
    /// roles, and overlaps that are too thin, return the segment unchanged.
    /// </summary>
    private static VideoStoryEffectSegment IsolateActiveWindow(
        VideoStoryEffectPlan plan,
        VideoStoryEffectSegment segment,
        double windowStart,
        double windowEnd)
    {
        if (plan == null || segment == null)
        {
            return segment!;
        }

        if (segment.Role != VideoStoryEffectRole.Motion && segment.Role != VideoStoryEffectRole.PayoffAccent)
        {
            return segment;
        }

        var overlapStart = Math.Max(segment.StartSeconds, windowStart);
        var overlapEnd = Math.Min(segment.EndSeconds, windowEnd);
        if (overlapEnd <= overlapStart + 0.0005d)
        {
            return segment;
        }

        var prefixDuration = overlapStart - segment.StartSeconds;
        var suffixDuration = segment.EndSeconds - overlapEnd;
        // When both edges stick out less than 0.08 s, the whole segment is tuned rather than
        // split.
        if (prefixDuration < 0.08d && suffixDuration < 0.08d)
        {
            return segment;
        }

        // Example: segment 0 to 10 s with window 2.6 to 5.6 s becomes 0 to 2.6, 2.6 to 5.6 and 5.6
        // to 10, and the middle piece is returned. Any leftover edge longer than 0.001 s becomes
        // its own piece.
        var splits = new List<VideoStoryEffectSegment>();

        if (prefixDuration > 0.001d)
        {
            splits.Add(CloneSegment(segment, segment.StartSeconds, overlapStart));
        }

        var activeSegment = CloneSegment(segment, overlapStart, overlapEnd);
        splits.Add(activeSegment);

        if (suffixDuration > 0.001d)
        {
            splits.Add(CloneSegment(segment, overlapEnd, segment.EndSeconds));
        }

        // The original is removed from the plan and each piece is added back through plan.Add, so
        // the plan never holds both the original and its pieces.
        plan.Segments.Remove(segment);
        foreach (var split in splits)
        {
            plan.Add(split);
        }

        return activeSegment;
    }

    /// <summary>
    /// Each clone gets a new id in GUID "N" format (32 hex digits, no hyphens), so the pieces never
    /// share the original's id.
    /// </summary>
    private static VideoStoryEffectSegment CloneSegment(VideoStoryEffectSegment segment, double start, double end)
    {
        var clone = segment.CloneClipped(start, end);
        clone.Id = Guid.NewGuid().ToString("N");
        return clone;
    }

    /// <summary>
    /// Returns a multiplier between 0 and 1 that weakens segments on shaky targets, in SceneA, or
    /// in transition and reveal roles. Missing snapshot parts give 0.
    /// </summary>
    private static double ResolveNarrativeDiscipline(
        GmadPlanSnapshot snapshot,
        VideoStoryEffectSegment segment)
    {
        if (snapshot == null || snapshot.Resolution == null || snapshot.TargetBinding == null || segment == null)
        {
            return 0d;
        }

        var weight = 1d;
        var localNarrativeAction = IsLocalNarrativeAction(snapshot.Resolution.PrimaryFamily);

        // Example: a motion segment in SceneA with a fallback target and weak confidence, not a
        // local family, gets 0.58 × 0.72 × 0.74 ≈ 0.309. A payoff accent with a fallback target
        // gets 0.
        if (snapshot.TargetBinding.UsedFallback)
        {
            weight *= segment.Role == VideoStoryEffectRole.PayoffAccent ? 0d : 0.58d;
        }

        if (snapshot.TargetBinding.Confidence <= GmadTargetConfidence.Weak)
        {
            weight *= segment.Role == VideoStoryEffectRole.PayoffAccent ? 0d : 0.72d;
        }

        // Local narrative families on an incompatible target drop to 0 straight away, skipping the
        // later multipliers.
        if (localNarrativeAction && !IsTargetCompatibleForFamily(
                snapshot.Resolution.PrimaryFamily,
                snapshot.TargetBinding.PrimaryTarget,
                segment.Role))
        {
            return 0d;
        }

        if (segment.Role == VideoStoryEffectRole.PayoffAccent && localNarrativeAction)
        {
            weight *= 0d;
        }

        if (segment.Phase == VideoStoryScenePhase.SceneA && !localNarrativeAction)
        {
            weight *= 0.74d;
        }

        if (segment.Role == VideoStoryEffectRole.Reveal || segment.Role == VideoStoryEffectRole.Transition)
        {
            weight *= 0.68d;
        }

        return Clamp(weight, 0d, 1d);
    }

    /// <summary>
    /// Per-segment veto. It rejects segments whose target does not fit the family, payoff accents
    /// on fallback or flicker-style families, and motion segments with weak evidence.
    /// </summary>
    private static bool IsEligibleForSegment(
        GmadPlanSnapshot snapshot,
        VideoStoryEffectSegment segment,
        bool allowOceanThreatBuildTakeover,
        out string reason)
    {
        if (snapshot == null || snapshot.Resolution == null || snapshot.TargetBinding == null)
        {
            reason = "Missing GMAD snapshot context.";
            return false;
        }

        if (!IsTargetCompatibleForFamily(
                snapshot.Resolution.PrimaryFamily,
                snapshot.TargetBinding.PrimaryTarget,
                segment.Role))
        {
            reason = $"Target {snapshot.TargetBinding.PrimaryTarget} does not fit family {snapshot.Resolution.PrimaryFamily}.";
            return false;
        }

        if (segment.Role == VideoStoryEffectRole.PayoffAccent)
        {
            if (snapshot.TargetBinding.UsedFallback)
            {
                reason = "Payoff accent rejected because target is fallback-driven.";
                return false;
            }

            if (snapshot.Resolution.PrimaryFamily == GmadActionFamily.PostrasteroChorus ||
                snapshot.Resolution.PrimaryFamily == GmadActionFamily.ChromaticBreath)
            {
                reason = "Flicker-style families are not allowed to own payoff accents.";
                return false;
            }
        }

        // ShouldPreserveCreatorMotion is always true for Motion, so every motion segment outside
        // the takeover needs decisiveness of at least 0.72 and confidence of at least 0.68,
        // whether or not the story has a creator effect.
        if (segment.Role == VideoStoryEffectRole.Motion &&
            ShouldPreserveCreatorMotion(segment) &&
            !allowOceanThreatBuildTakeover)
        {
            if (snapshot.HookDecisivenessScore < 0.72d || snapshot.HookConfidenceScore < 0.68d)
            {
                reason = "Creator motion preserved because GMAD evidence is not strong enough for takeover.";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    private static bool IsTargetCompatibleForFamily(
        GmadActionFamily family,
        GmadTargetKind target,
        VideoStoryEffectRole role)
    {
        // Families not listed accept any target. RippleAim accepts VeilBetweenCB for every role
        // except payoff accents.
        return family switch
        {
            GmadActionFamily.PostrasteroChorus =>
                target == GmadTargetKind.VeilBetweenAB,
            GmadActionFamily.ChromaticBreath =>
                target is GmadTargetKind.VeilBetweenCB or GmadTargetKind.VeilBetweenAB,
            GmadActionFamily.DeliberateBlur =>
                target == GmadTargetKind.FaceRegion,
            GmadActionFamily.GraceReveal =>
                target == GmadTargetKind.SubjectMask,
            GmadActionFamily.PhosphorBreath =>
                target == GmadTargetKind.FrameBorder,
            GmadActionFamily.LensTremor =>
                target is GmadTargetKind.VeilBetweenCB or GmadTargetKind.VeilBetweenABC,
            GmadActionFamily.EdgeShimmer =>
                target is GmadTargetKind.NarrativeAxis or GmadTargetKind.BackgroundRegion,
            GmadActionFamily.RippleAim => role == VideoStoryEffectRole.PayoffAccent
                ? target is GmadTargetKind.OriginPoint
                    or GmadTargetKind.NarrativeAxis
                    or GmadTargetKind.VeilBetweenABC
                    or GmadTargetKind.BackgroundRegion
                : target is GmadTargetKind.OriginPoint
                    or GmadTargetKind.NarrativeAxis
                    or GmadTargetKind.VeilBetweenCB
                    or GmadTargetKind.VeilBetweenABC
                    or GmadTargetKind.BackgroundRegion,
            _ => true
        };
    }

    /// <summary>
    /// Local narrative families get smaller radii, lower caps and stricter discipline in the
    /// methods above.
    /// </summary>
    private static bool IsLocalNarrativeAction(GmadActionFamily family)
    {
        return family is GmadActionFamily.ParallaxGlance
            or GmadActionFamily.SmileFilament
            or GmadActionFamily.BlinkEcho
            or GmadActionFamily.GazeShift
            or GmadActionFamily.DisplacementHint
            or GmadActionFamily.ChromaticBreath
            or GmadActionFamily.GraceReveal;
    }

    /// <summary>
    /// Role weight used by the coverage product. Payoff accents start above 1, and unlisted roles
    /// get 0.9.
    /// </summary>
    private static double ResolveSegmentWeight(VideoStoryEffectSegment segment)
    {
        return segment.Role switch
        {
            VideoStoryEffectRole.PreHook => 0.82d,
            VideoStoryEffectRole.Motion => 1d,
            VideoStoryEffectRole.Reveal => 0.94d,
            VideoStoryEffectRole.Transition => 0.98d,
            VideoStoryEffectRole.PayoffAccent => 1.08d,
            _ => 0.9d
        };
    }

    /// <summary>
    /// Returns the stored value when the key exists, otherwise the fallback, so the blends above
    /// can start from the target value.
    /// </summary>
    private static double Get(Dictionary<string, double> p, string key, double fallback)
        => p.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Linear interpolation whose amount is clamped to 0 to 1, so weight × factor products above 1
    /// land exactly on the target.
    /// </summary>
    private static double Blend(double from, double to, double amount)
    {
        amount = Math.Clamp(amount, 0d, 1d);
        return from + ((to - from) * amount);
    }

    private static double Clamp(double value, double min, double max)
    {
        // NaN and both infinities return the minimum, so even a positive infinity ends at the
        // lower bound.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return min;
        }

        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
