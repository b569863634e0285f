/*
 * Turns a story card, its reveal session state, an effect plan and a GMAD plan snapshot into a
 * GmadReadinessSnapshot that the UI shows as badge, state, detail and next-action text. Evaluate
 * returns early with a read-only result when the story is null, the card setting is disabled or
 * the snapshot is null. Otherwise it runs availability, truth scoring, parity comparison,
 * retention heuristics, validation and the release gate. Availability feeds truth scoring, and
 * both feed validation and the release gate. Their results decide whether the plan is actionable,
 * ambient-only, hard-capped or blocked, and private helpers pick the wording. Some log lines are
 * throttled through static key and timestamp pairs shared by every instance.
 */
using System;
using System.Collections.Generic;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Diagnostics;

/// <summary>
/// All collaborators and throttle fields are static, so every instance and every caller shares
/// them, and separate evaluations can suppress each other's repeated log lines.
/// </summary>
public sealed class GmadReadinessEvaluator
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<GmadReadinessEvaluator>();
    private static readonly RalmeDor.App.Features.Story.Animation.GmadFamilyAvailabilityService AvailabilityService = new();
    private static readonly GmadTruthScoreBuilder TruthScoreBuilder = new();
    private static readonly RalmeDor.App.Features.Story.Optimization.YouTubeRetentionHeuristics YouTubeEvaluator = new();
    private static readonly RalmeDor.App.Features.Story.Validation.VideoStoryTruthValidationRunner ValidationRunner = new();
    private static readonly RalmeDor.App.Features.Story.Validation.VideoStoryReleaseGateEvaluator ReleaseGateEvaluator = new();
    /// <summary>
    /// Key and time of the last throttled GMAD_UI_READONLY line; the early returns in Evaluate log
    /// that tag without touching this pair.
    /// </summary>
    private static string _lastReadonlyLogKey = string.Empty;
    private static DateTime _lastReadonlyLogUtc = DateTime.MinValue;
    /// <summary>
    /// Separate pair for GMAD_USER_FIX_REQUIRED, so throttling one tag never hides the other.
    /// </summary>
    private static string _lastFixRequiredLogKey = string.Empty;
    private static DateTime _lastFixRequiredLogUtc = DateTime.MinValue;

    /// <summary>
    /// isRenderPlan says which side plan is: true means plan is the render plan and state holds the
    /// preview plan, false the reverse. It swaps the parity fingerprint sources and the Source
    /// label in logs. story, state, plan and snapshot may all be null.
    /// </summary>
    public GmadReadinessSnapshot Evaluate(
        VideoStoryCardData? story,
        Integration.StoryRevealSessionState? state,
        VideoStoryEffectPlan? plan,
        GmadPlanSnapshot? snapshot,
        bool isRenderPlan)
    {
        // Starts as read-only Waiting; each later branch overrides only the fields that differ,
        // and AccentBrush keeps the class default until a branch sets it.
        var readiness = new GmadReadinessSnapshot
        {
            HasStory = story is not null,
            HasSnapshot = snapshot is not null,
            IsReadOnly = true,
            BadgeText = "Waiting",
            UiStateText = "Read-only",
            SummaryText = "GMAD is waiting for a reliable action plan.",
            DetailText = "The micro-animation contract is not actionable yet.",
            NextActionText = "Give the story a clearer narrated event, valid images, and a plausible target."
        };

        // Early returns log unthrottled, so a card that stays unbound logs on every call.
        if (story is null)
        {
            readiness.DetailText = "No VideoStory card is bound yet.";
            readiness.DiagnosticLines.Add("Story missing");
            Log.Information("[{Tag}] Source={Source} Reason={Reason}", "GMAD_UI_READONLY", Source(isRenderPlan), readiness.DetailText);
            return readiness;
        }

        // A card without GMAD settings gets the defaults, so whether it counts as enabled then
        // depends on CreateDefaults.
        var settings = story.Gmad ?? GmadCardSettings.CreateDefaults();
        if (!settings.Enabled)
        {
            readiness.BadgeText = "Disabled";
            readiness.AccentBrush = "#FF9099A6";
            readiness.DetailText = "GMAD is disabled on this card.";
            readiness.NextActionText = "Enable GMAD to restore preview/render parity.";
            readiness.DiagnosticLines.Add("Card setting disabled");
            Log.Information("[{Tag}] Source={Source} Reason={Reason}", "GMAD_UI_READONLY", Source(isRenderPlan), readiness.DetailText);
            return readiness;
        }

        // Checked after the enabled flag, so a disabled card reports Disabled even when no
        // snapshot exists.
        if (snapshot is null)
        {
            readiness.BadgeText = "Waiting";
            readiness.AccentBrush = "#FFFFD27A";
            readiness.DetailText = "No GMAD snapshot exists yet.";
            readiness.NextActionText = "Refresh the plan so cue extraction and timing can run once.";
            readiness.DiagnosticLines.Add("Snapshot missing");
            Log.Information("[{Tag}] Source={Source} Reason={Reason}", "GMAD_UI_READONLY", Source(isRenderPlan), readiness.DetailText);
            return readiness;
        }

        var availability = AvailabilityService.Evaluate(story, state, plan, snapshot, isRenderPlan);
        var truth = TruthScoreBuilder.Build(story, state, plan, snapshot, availability, isRenderPlan);
        // Compare takes the preview fingerprint first and the render fingerprint second: in render
        // mode the preview one comes from state and the render one from plan, in preview mode the
        // reverse. Either may be null when the other plan is absent.
        var parity = GmadParityVerifier.Compare(
            isRenderPlan ? state?.PreviewPlan?.GmadParityFingerprint : plan?.GmadParityFingerprint,
            isRenderPlan ? plan?.GmadParityFingerprint : state?.RenderPlan?.GmadParityFingerprint);
        var youTube = YouTubeEvaluator.Evaluate(story, snapshot, plan);
        var validation = ValidationRunner.Run(story, state, plan, snapshot, truth, availability, isRenderPlan);
        var releaseGate = ReleaseGateEvaluator.Evaluate(snapshot, truth, availability, validation);

        readiness.TruthScore = truth;
        readiness.SummaryText = snapshot.BuildSummary();
        readiness.ParitySummaryText = parity.SummaryText;
        // The plan's fallback text wins when it has visible characters; otherwise state's is used,
        // and a null state gives an empty string. Example: a plan summary of spaces falls through
        // to state.
        readiness.FallbackSummaryText = !string.IsNullOrWhiteSpace(plan?.GmadFallbackSummary) ? plan.GmadFallbackSummary : state?.GmadFallbackSummary ?? string.Empty;
        readiness.YouTubeSummaryText = youTube.Summary;
        readiness.ValidationSummaryText = validation.Summary;
        readiness.ReleaseGateCategoryText = releaseGate.Category.ToString();
        readiness.ReleaseGateSummaryText = releaseGate.Summary;
        // Lines go in a fixed order: resolution, target and timing first, then truth, heuristic,
        // validation and gate lines, then the optional labelled extras below.
        readiness.DiagnosticLines.Add($"Status={snapshot.Resolution.Status}");
        readiness.DiagnosticLines.Add($"Family={snapshot.Resolution.PrimaryFamily}");
        readiness.DiagnosticLines.Add("Target=" + snapshot.TargetBinding.DisplayLabel);
        readiness.DiagnosticLines.Add($"Zone={snapshot.Timing.Zone}");
        readiness.DiagnosticLines.AddRange(truth.DiagnosticLines);
        readiness.DiagnosticLines.Add(youTube.Summary);
        readiness.DiagnosticLines.Add(validation.Summary);
        readiness.DiagnosticLines.Add(releaseGate.Summary);
        readiness.DiagnosticLines.AddRange(validation.DiagnosticLines);
        readiness.DiagnosticLines.AddRange(releaseGate.Checklist);
        if (!string.IsNullOrWhiteSpace(readiness.FallbackSummaryText))
        {
            readiness.DiagnosticLines.Add("Fallback=" + readiness.FallbackSummaryText);
        }

        if (!string.IsNullOrWhiteSpace(readiness.ParitySummaryText))
        {
            readiness.DiagnosticLines.Add("Parity=" + readiness.ParitySummaryText);
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Extraction?.TruthSourceSummary))
        {
            readiness.DiagnosticLines.Add("Truth=" + snapshot.Extraction.TruthSourceSummary);
        }

        // Same plan-first priority as the fallback text, written with the test inverted.
        var detection = string.IsNullOrWhiteSpace(plan?.GmadDetectionSummary) ? state?.GmadDetectionSummary ?? string.Empty : plan.GmadDetectionSummary;
        if (!string.IsNullOrWhiteSpace(detection))
        {
            readiness.DiagnosticLines.Add("Detection=" + detection);
        }

        // Actionable needs all three: the snapshot is actionable, truth allows a ready claim, and
        // the gate ranks above PreviewOnly in enum order. Example: an actionable snapshot with
        // CanClaimReady but a PreviewOnly gate stays read-only.
        var actionFamilyAvailable = snapshot.IsActionable && truth.CanClaimReady && releaseGate.Category > RalmeDor.App.Features.Story.Validation.VideoStoryReleaseGateCategory.PreviewOnly;
        readiness.IsActionable = actionFamilyAvailable;
        readiness.IsReadOnly = !actionFamilyAvailable;
        // Set from status alone, so a hard-capped or blocked result can still be ambient-only and
        // then takes the ambient log path below.
        readiness.IsAmbientOnly = snapshot.Resolution.Status == GmadPlanStatus.AmbientOnly;
        // With hook authority locked, an ambient status, missing family, missing executor or
        // ambiguous target is treated as expected and disables the three guarded blockers below:
        // timing veto, missing executor and ambiguous target.
        var safeHookAuthorityBlocker = snapshot.HookAuthorityLocked
            && (snapshot.Resolution.Status == GmadPlanStatus.AmbientOnly
                || snapshot.Resolution.PrimaryFamily == GmadActionFamily.None
                || truth.ExecutorAvailability == GmadExecutorAvailabilityState.FamilyNotImplemented
                || truth.TargetCertainty == GmadVisualTargetCertaintyState.Ambiguous);
        // A vetoed status, a parity mismatch or an InternalBuildOnly gate block render whatever
        // the hook lock; a timing veto blocks only under StrictTimingLaw. Example: locked hook,
        // ambiguous target, no veto, no mismatch and a PreviewOnly gate leave BlocksRender false.
        readiness.BlocksRender = snapshot.Resolution.Status == GmadPlanStatus.Vetoed
            || (!safeHookAuthorityBlocker && !string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason) && settings.StrictTimingLaw)
            || (!safeHookAuthorityBlocker && truth.ExecutorAvailability == GmadExecutorAvailabilityState.FamilyNotImplemented)
            || (!safeHookAuthorityBlocker && truth.TargetCertainty == GmadVisualTargetCertaintyState.Ambiguous)
            || truth.RenderTrust == GmadRenderTrustState.BlockedParityMismatch
            || releaseGate.Category == RalmeDor.App.Features.Story.Validation.VideoStoryReleaseGateCategory.InternalBuildOnly;

        // This path returns before the throttled logs, so actionable results log on every call.
        if (actionFamilyAvailable)
        {
            readiness.BadgeText = "Actionable";
            readiness.AccentBrush = "#FF7FE0B4";
            readiness.UiStateText = "Actionable";
            readiness.DetailText = $"Creator truth {truth.FinalScore:0.0}: {truth.Summary}";
            readiness.NextActionText = "Preview once, verify the visible beat, then render.";
            // Built after UiStateText is set, because the proof reads the mode and truth score
            // from readiness.
            readiness.RenderProofText = GmadRenderProofBuilder.Build(plan, snapshot, readiness);
            Log.Information(
                "[{Tag}] Source={Source} Family={Family} Target={Target} Peak={Peak:F3} CreatorTruth={Truth:F1}",
                "GMAD_UI_ACTIONABLE",
                Source(isRenderPlan),
                snapshot.Resolution.PrimaryFamily,
                snapshot.TargetBinding.PrimaryTarget,
                snapshot.Timing.PeakSeconds,
                truth.FinalScore);
            if (isRenderPlan)
            {
                Log.Information("[{Tag}] {Proof}", "GMAD_RENDER_PROOF", readiness.RenderProofText);
            }

            return readiness;
        }

        // Non-actionable branches are tried in order: a hard cap wins even over ambient-only, then
        // ambient-only, then generic read-only or blocked.
        if (truth.IsHardCapped)
        {
            readiness.BadgeText = "Truth guarded";
            readiness.AccentBrush = readiness.BlocksRender ? "#FFFF8A8A" : "#FFFFD27A";
            readiness.UiStateText = readiness.BlocksRender ? "Blocked" : "Read-only guarded";
            readiness.DetailText = $"Creator truth {truth.FinalScore:0.0} is capped. {truth.HardCapReason}";
            // Goes straight to the truth-specific hints; BuildNextAction would reach the same
            // helper for a capped score.
            readiness.NextActionText = BuildTruthNextAction(snapshot, truth);
        }
        else if (readiness.IsAmbientOnly)
        {
            readiness.BadgeText = "Ambient only";
            readiness.AccentBrush = "#FF7FD7FF";
            readiness.UiStateText = "Read-only ambient";
            readiness.DetailText = BuildDetail(snapshot, readiness, truth, releaseGate);
            readiness.NextActionText = BuildNextAction(snapshot, readiness, truth, releaseGate);
        }
        else
        {
            readiness.BadgeText = readiness.BlocksRender ? "Blocked" : "Read-only";
            readiness.AccentBrush = readiness.BlocksRender ? "#FFFF8A8A" : "#FFFFD27A";
            readiness.UiStateText = readiness.BlocksRender ? "Blocked" : "Read-only";
            readiness.DetailText = BuildDetail(snapshot, readiness, truth, releaseGate);
            readiness.NextActionText = BuildNextAction(snapshot, readiness, truth, releaseGate);
        }

        // Built only after the branch above sets UiStateText, which the proof records as Mode.
        readiness.RenderProofText = GmadRenderProofBuilder.Build(plan, snapshot, readiness);
        if (readiness.IsAmbientOnly)
        {
            Log.Information("[{Tag}] Source={Source} Detail={Detail}", "GMAD_AMBIENT_ONLY", Source(isRenderPlan), readiness.DetailText);
        }
        else
        {
            // The key holds source, status, rounded score and detail, so a change in any of them
            // logs at once, while an identical repeat within 2 seconds is dropped.
            var fixRequiredLogKey = $"{Source(isRenderPlan)}|{snapshot.Resolution.Status}|{truth.FinalScore:0.0}|{readiness.DetailText}";
            if (ShouldEmit(ref _lastFixRequiredLogKey, ref _lastFixRequiredLogUtc, fixRequiredLogKey, 2))
            {
                Log.Information(
                    "[{Tag}] Source={Source} Status={Status} CreatorTruth={Truth:F1} Detail={Detail}",
                    "GMAD_USER_FIX_REQUIRED",
                    Source(isRenderPlan),
                    snapshot.Resolution.Status,
                    truth.FinalScore,
                    readiness.DetailText);
            }
        }

        // Throttled for every non-actionable result, ambient-only ones included.
        var readonlyLogKey = $"{Source(isRenderPlan)}|{readiness.UiStateText}|{readiness.DetailText}";
        if (ShouldEmit(ref _lastReadonlyLogKey, ref _lastReadonlyLogUtc, readonlyLogKey, 2))
        {
            Log.Information("[{Tag}] Source={Source} State={State} Detail={Detail}", "GMAD_UI_READONLY", Source(isRenderPlan), readiness.UiStateText, readiness.DetailText);
        }
        // The render proof is logged on every render evaluation, without throttling.
        if (isRenderPlan)
        {
            Log.Information("[{Tag}] {Proof}", "GMAD_RENDER_PROOF", readiness.RenderProofText);
        }
        return readiness;
    }

    /// <summary>
    /// Returns the first reason that applies: a hard cap with a reason, timing veto, ambient-only,
    /// weak target binding, a gate at or below PreviewOnly, the resolver reason, then the truth
    /// summary. A hard cap with blank reason text falls through to the later checks.
    /// </summary>
    private static string BuildDetail(
        GmadPlanSnapshot snapshot,
        GmadReadinessSnapshot readiness,
        GmadTruthScoreSnapshot truth,
        RalmeDor.App.Features.Story.Validation.VideoStoryReleaseGateSnapshot releaseGate)
    {
        if (truth.IsHardCapped && !string.IsNullOrWhiteSpace(truth.HardCapReason))
        {
            return $"Creator truth {truth.FinalScore:0.0} is capped. {truth.HardCapReason}";
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason))
        {
            return "Timing veto: " + snapshot.Timing.VetoReason;
        }

        if (readiness.IsAmbientOnly)
        {
            return "GMAD stayed in ambient carry because no stronger visible action was safely approvable.";
        }

        // Any confidence at or below Low counts as weak, so this relies on GmadTargetConfidence
        // ordering.
        if (snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.Unknown || snapshot.TargetBinding.Confidence <= GmadTargetConfidence.Low)
        {
            return $"Target binding is too weak: {snapshot.TargetBinding.DisplayLabel} ({snapshot.TargetBinding.Confidence}). {snapshot.TargetBinding.Reason}";
        }

        // Relies on gate category enum order, like the actionable test in Evaluate.
        if (releaseGate.Category <= RalmeDor.App.Features.Story.Validation.VideoStoryReleaseGateCategory.PreviewOnly)
        {
            return $"Release gate is still {releaseGate.Category}. {releaseGate.FailureReason}";
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Resolution.ResolutionReason))
        {
            return snapshot.Resolution.ResolutionReason;
        }

        return truth.Summary;
    }

    /// <summary>
    /// Follows BuildDetail's order so the advice matches the shown detail, but any hard cap goes to
    /// BuildTruthNextAction even without reason text, and the last steps become a switch on the
    /// gate category.
    /// </summary>
    private static string BuildNextAction(
        GmadPlanSnapshot snapshot,
        GmadReadinessSnapshot readiness,
        GmadTruthScoreSnapshot truth,
        RalmeDor.App.Features.Story.Validation.VideoStoryReleaseGateSnapshot releaseGate)
    {
        if (truth.IsHardCapped)
        {
            return BuildTruthNextAction(snapshot, truth);
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason))
        {
            return "Move the narrated action away from the protected reveal/payoff window or relax the timing conflict upstream.";
        }

        if (readiness.IsAmbientOnly)
        {
            return "Keep the ambient carry or rewrite the narration/script so one visible action is unmistakably promised.";
        }

        if (snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.Unknown || snapshot.TargetBinding.Confidence <= GmadTargetConfidence.Low)
        {
            return "Give the promised action a clearer visible target in the image so binding stops guessing.";
        }

        // Only InternalBuildOnly gets its own hint; PreviewOnly and every other category get the
        // generic resolver advice.
        return releaseGate.Category switch
        {
            RalmeDor.App.Features.Story.Validation.VideoStoryReleaseGateCategory.InternalBuildOnly => "Do not trust this externally yet. Fix the visible promise, executor coverage, and parity first.",
            _ => "Strengthen the narrated/scripted event so one family clearly wins the resolver and can be visibly executed."
        };
    }

    /// <summary>
    /// Checks gaps in order: missing executor, ambiguous target, preview not covering the action,
    /// unproven parity, then the resolver's reason, ending with a fixed fallback text.
    /// </summary>
    private static string BuildTruthNextAction(GmadPlanSnapshot snapshot, GmadTruthScoreSnapshot truth)
    {
        if (truth.ExecutorAvailability == GmadExecutorAvailabilityState.FamilyNotImplemented)
        {
            return "Pick a family with a real visible executor or add the missing executor before claiming readiness.";
        }

        if (truth.TargetCertainty == GmadVisualTargetCertaintyState.Ambiguous)
        {
            return "Improve the image/script so GMAD can bind a real target instead of guessing.";
        }

        if (truth.PreviewVisibility is GmadPreviewVisibilityState.Blocked or GmadPreviewVisibilityState.NotVisibleInPreview)
        {
            return "Open a preview window that actually covers the planned GMAD action before trusting what you see.";
        }

        if (truth.RenderTrust == GmadRenderTrustState.ParityUnproven)
        {
            return "Rebuild preview and render plans so parity proof exists before shipping the action.";
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Resolution.ResolutionReason))
        {
            return snapshot.Resolution.ResolutionReason;
        }

        return "Fix the missing capability gate before claiming GMAD is ready.";

    }

    /// <summary>
    /// Returns false only when key matches the last emitted key ordinally and fewer than
    /// cooldownSeconds have passed. A suppressed call leaves the timestamp alone, so a steady
    /// repeat still emits about once per cooldown. Example: the same key at 0s and 1.5s suppresses
    /// the second; at 2.0s it emits. Only the last key is kept, so keys A, B, A all emit.
    /// </summary>
    private static bool ShouldEmit(ref string lastKey, ref DateTime lastUtc, string key, double cooldownSeconds)
    {
        var now = DateTime.UtcNow;
        if (string.Equals(lastKey, key, StringComparison.Ordinal) && (now - lastUtc).TotalSeconds < cooldownSeconds)
        {
            return false;
        }

        lastKey = key;
        lastUtc = now;
        return true;
    }

    private static string Source(bool isRenderPlan) => isRenderPlan ? "Render" : "Preview";
}
