/*
 * Computes a diagnostic creator-truth score from 0 to 100 for a GMAD plan snapshot. Each
 * availability state maps to a fixed sub-score, the sub-scores are combined with fixed weights,
 * and advisory and diagnostic text lines are collected. Build is the only entry point: it gathers
 * source facts through BuildSources, runs the two shared evaluators, fills every sub-score, sums
 * the weighted total, and then writes summaries and lines. The isRenderPlan flag tells which side
 * the passed plan stands for, preview or render, and the session state supplies the other side.
 * GmadTruthScoreSnapshot carries the whole result back to the caller.
 */
using System;
using System.Globalization;
using System.Linq;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.Features.Story.Optimization;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class GmadTruthScoreBuilder
{
    /// <summary>
    /// Static evaluators shared by every builder instance and every Build call.
    /// </summary>
    private static readonly VisualPromiseEvaluator PromiseEvaluator = new();
    private static readonly YouTubeRetentionHeuristics YouTubeEvaluator = new();

    /// <summary>
    /// Every sub-score is assigned here, but the ready flag and the summaries come from separate
    /// steps whose order matters. With a null snapshot, only the availability states are copied
    /// into the result.
    /// </summary>
    public GmadTruthScoreSnapshot Build(
        VideoStoryCardData? story,
        StoryRevealSessionState? state,
        VideoStoryEffectPlan? plan,
        GmadPlanSnapshot? snapshot,
        GmadFamilyAvailabilitySnapshot availability,
        bool isRenderPlan)
    {
        var result = new GmadTruthScoreSnapshot
        {
            Family = snapshot?.Resolution.PrimaryFamily ?? GmadActionFamily.Unknown,
            FamilyAvailability = availability.FamilyState,
            ExecutorAvailability = availability.ExecutorAvailability,
            TargetCertainty = availability.TargetCertainty,
            PreviewVisibility = availability.PreviewVisibility,
            RenderTrust = availability.RenderTrust
        };

        // Early exit: all sub-scores and FinalScore stay 0, DiagnosticLines stays empty and Family
        // is Unknown.
        if (snapshot == null)
        {
            result.Summary = "GMAD truth unavailable because no snapshot exists yet.";
            result.CapabilitySummary = "Selected • targetable • executable • preview-visible • render-trustworthy are all unknown.";
            result.CanClaimReady = false;
            return result;
        }

        var sources = BuildSources(story, state, plan, snapshot, availability, isRenderPlan);
        var promise = PromiseEvaluator.Evaluate(story, snapshot, availability);
        var youTube = YouTubeEvaluator.Evaluate(story, snapshot, plan);
        // Hook alignment is kept apart so it can be blended into VisualPromiseTruth below; it
        // never enters the weighted sum on its own.
        var hookAlignmentTruth = BuildHookAlignmentTruth(snapshot, availability);

        // Approved timing scores 100. Otherwise the score is 55 when an action was at least
        // selected, and 20 when none was.
        result.TimingTruth = snapshot.Timing.IsApproved
            ? 100d
            : snapshot.Resolution.HasSelectedAction ? 55d : 20d;
        // States not listed fall to 25, which ranks above AmbientFallbackOnly (20) and
        // AdvisoryUnavailable (15).
        result.FamilyFitTruth = availability.FamilyState switch
        {
            GmadFamilyAvailabilityState.ExactSelectedFamily => 92d,
            GmadFamilyAvailabilityState.CloseFamilyVariant => 68d,
            GmadFamilyAvailabilityState.FallbackFamilyPreserved => 44d,
            GmadFamilyAvailabilityState.AmbientFallbackOnly => 20d,
            GmadFamilyAvailabilityState.AdvisoryUnavailable => 15d,
            _ => 25d
        };
        // NoTarget is the only listed state scoring 0; unlisted states get 30.
        result.TargetTruth = availability.TargetCertainty switch
        {
            GmadVisualTargetCertaintyState.TrustworthyDetectionBacked => 96d,
            GmadVisualTargetCertaintyState.TimingBackedHeuristic => 74d,
            GmadVisualTargetCertaintyState.HeuristicFallback => 42d,
            GmadVisualTargetCertaintyState.NoTarget => 0d,
            _ => 30d
        };
        // None scores 0 and unlisted states 25, so an unknown executor state ranks just above
        // DegradedExecutor.
        result.ExecutorTruth = availability.ExecutorAvailability switch
        {
            GmadExecutorAvailabilityState.DedicatedVisibleExecutor => 96d,
            GmadExecutorAvailabilityState.SharedVisibleExecutor => 58d,
            GmadExecutorAvailabilityState.DegradedExecutor => 22d,
            GmadExecutorAvailabilityState.None => 0d,
            _ => 25d
        };
        // FallbackOnly (18) ranks below unlisted states (30).
        result.PreviewVisibilityTruth = availability.PreviewVisibility switch
        {
            GmadPreviewVisibilityState.StrongActionWindow => 100d,
            GmadPreviewVisibilityState.WeakActionWindow => 78d,
            GmadPreviewVisibilityState.FallbackOnly => 18d,
            GmadPreviewVisibilityState.None => 0d,
            _ => 30d
        };
        // MissingParity (28) scores above ParityMismatch (18): missing proof is penalised less
        // than proof that disagrees.
        result.RenderParityTruth = availability.RenderTrust switch
        {
            GmadRenderTrustState.ProvenParity => 96d,
            GmadRenderTrustState.ParityMismatch => 18d,
            GmadRenderTrustState.MissingParity => 28d,
            _ => 35d
        };
        result.AssetSuitabilityTruth = BuildAssetTruth(sources);
        result.YouTubeRestraintTruth = youTube.Score;
        // Blends 78% of the evaluator's promise score with 22% hook alignment. For example,
        // promise 80 and hook 60 give 62.4 + 13.2 = 75.6.
        result.VisualPromiseTruth = Math.Clamp((promise.Score * 0.78d) + (hookAlignmentTruth * 0.22d), 0d, 100d);
        result.DetectionTruth = BuildDetectionTruth(snapshot, availability, promise);
        // The summary gains the hook strategy and action only when a hook action summary is
        // present.
        result.VisualPromiseSummary = string.IsNullOrWhiteSpace(snapshot.HookActionSummary)
            ? promise.Summary
            : $"{promise.Summary} | HookV2={snapshot.HookStrategyFamily} | Action={snapshot.HookActionSummary}";
        result.DetectionSummary = string.IsNullOrWhiteSpace(snapshot.HookTargetSummary)
            ? snapshot.TargetBinding.Reason
            : snapshot.TargetBinding.Reason + " | HookTargets=" + snapshot.HookTargetSummary;

        // The weights sum to 1.00, so when every sub-score is 100 the raw score is 100. The
        // YouTube and promise scores come from the evaluators and are not clamped here.
        var rawScore =
            (result.TimingTruth * 0.16d) +
            (result.FamilyFitTruth * 0.14d) +
            (result.TargetTruth * 0.12d) +
            (result.ExecutorTruth * 0.12d) +
            (result.PreviewVisibilityTruth * 0.08d) +
            (result.RenderParityTruth * 0.08d) +
            (result.AssetSuitabilityTruth * 0.05d) +
            (result.YouTubeRestraintTruth * 0.10d) +
            (result.VisualPromiseTruth * 0.10d) +
            (result.DetectionTruth * 0.05d);

        // The score is final before advisories run; ApplyAdvisories only adds text and never
        // lowers it.
        result.FinalScore = GmadTruthContracts.ClampScore(rawScore);
        ApplyAdvisories(result, availability, sources, promise);
        // Readiness does not depend on FinalScore. It needs a selected action and a family state
        // that is neither advisory-unavailable nor ambient-fallback-only.
        result.CanClaimReady = snapshot.Resolution.HasSelectedAction &&
            result.FamilyAvailability != GmadFamilyAvailabilityState.AdvisoryUnavailable &&
            result.FamilyAvailability != GmadFamilyAvailabilityState.AmbientFallbackOnly;
        // CapabilitySummary must be set before BuildSummary, which embeds it. AddDiagnosticLines
        // runs last, so score lines follow any advisory lines.
        result.CapabilitySummary = BuildCapabilitySummary(result);
        result.Summary = BuildSummary(result, sources);
        AddDiagnosticLines(result, sources, youTube);
        return result;
    }

    /// <summary>
    /// Reduces the inputs to yes/no facts plus a duration for asset scoring, advisories and
    /// summaries.
    /// </summary>
    private static GmadTruthSourceSnapshot BuildSources(
        VideoStoryCardData? story,
        StoryRevealSessionState? state,
        VideoStoryEffectPlan? plan,
        GmadPlanSnapshot snapshot,
        GmadFamilyAvailabilitySnapshot availability,
        bool isRenderPlan)
    {
        var narration = snapshot.Extraction?.FullNarrationText ?? string.Empty;
        var hasLines = story?.StoryLines?.Any(x => x != null && !string.IsNullOrWhiteSpace(x.Text)) == true;
        // When plan is the render plan, the preview plan is read from state. When plan is the
        // preview plan, the render plan is read from state.
        var hasPreviewPlan = isRenderPlan ? state?.PreviewPlan != null : plan != null;
        var hasRenderPlan = isRenderPlan ? plan != null : state?.RenderPlan != null;
        // The fingerprint is taken from the preview side first and from the render side only when
        // the preview one is blank. hasParity therefore means a fingerprint exists somewhere, not
        // that the two sides match; matching comes from RenderTrust.
        var parityFingerprint = isRenderPlan
            ? state?.PreviewPlan?.GmadParityFingerprint
            : plan?.GmadParityFingerprint;
        if (string.IsNullOrWhiteSpace(parityFingerprint))
        {
            parityFingerprint = isRenderPlan
                ? plan?.GmadParityFingerprint
                : state?.RenderPlan?.GmadParityFingerprint;
        }
        var hasParity = !string.IsNullOrWhiteSpace(parityFingerprint);

        // The image flags check the disk with File.Exists, so a path to a deleted file counts as
        // missing. The duration uses the plan only when it is above 0.01 s, then the extraction
        // timeline, and otherwise 0.
        return new GmadTruthSourceSnapshot
        {
            HasNarrationText = !string.IsNullOrWhiteSpace(narration),
            HasScriptLines = hasLines,
            HasTimingApproval = snapshot.Timing.IsApproved,
            HasSelectedFamily = snapshot.Resolution.PrimaryFamily != GmadActionFamily.Unknown,
            UsedFamilyFallback = availability.FamilyState == GmadFamilyAvailabilityState.CloseFamilyVariant || availability.IsFallbackOnly,
            HasVisualTarget = availability.TargetCertainty != GmadVisualTargetCertaintyState.NoTarget,
            UsedTargetFallback = snapshot.TargetBinding.UsedFallback,
            HasPreviewPlan = hasPreviewPlan,
            PreviewCanShowActionWindow = availability.PreviewVisibility is GmadPreviewVisibilityState.StrongActionWindow or GmadPreviewVisibilityState.WeakActionWindow,
            HasRenderPlan = hasRenderPlan,
            HasRenderParityFingerprint = hasParity,
            RenderParityMatches = availability.RenderTrust == GmadRenderTrustState.ProvenParity,
            HasRenderableExecutor = availability.ExecutorAvailability is GmadExecutorAvailabilityState.SharedVisibleExecutor or GmadExecutorAvailabilityState.DedicatedVisibleExecutor,
            HasDedicatedVisibleExecutor = availability.ExecutorAvailability == GmadExecutorAvailabilityState.DedicatedVisibleExecutor,
            HasStartImage = !string.IsNullOrWhiteSpace(story?.ImageStartPath) && System.IO.File.Exists(story.ImageStartPath),
            HasMidImage = !string.IsNullOrWhiteSpace(story?.ImageMidPath) && System.IO.File.Exists(story.ImageMidPath),
            HasEndImage = !string.IsNullOrWhiteSpace(story?.ImageEndPath) && System.IO.File.Exists(story.ImageEndPath),
            IsAmbientOnly = snapshot.Resolution.Status == GmadPlanStatus.AmbientOnly,
            TotalDurationSeconds = plan is { TotalDurationSeconds: > 0.01d }
                ? plan.TotalDurationSeconds
                : snapshot.Extraction?.Timeline?.TotalDurationSeconds ?? 0d
        };
    }

    /// <summary>
    /// Caps at 100 with all three images and some text (35 + 35 + 20 + 10). For example, start and
    /// end images with narration give 65.
    /// </summary>
    private static double BuildAssetTruth(GmadTruthSourceSnapshot sources)
    {
        double score = 0d;
        if (sources.HasStartImage)
        {
            score += 35d;
        }

        if (sources.HasMidImage)
        {
            score += 35d;
        }

        if (sources.HasEndImage)
        {
            score += 20d;
        }

        if (sources.HasNarrationText || sources.HasScriptLines)
        {
            score += 10d;
        }

        return Math.Clamp(score, 0d, 100d);
    }

    /// <summary>
    /// Builds a 0–100 hook alignment score from a base plus bonuses and penalties.
    /// </summary>
    private static double BuildHookAlignmentTruth(GmadPlanSnapshot snapshot, GmadFamilyAvailabilitySnapshot availability)
    {
        // A missing hook strategy family gives a flat 52, just under the 58 base used when a
        // strategy exists.
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.HookStrategyFamily))
        {
            return 52d;
        }

        double score = 58d;
        if (snapshot.HookConfidenceScore > 0d)
        {
            // Confidence adds up to 18 points, reaching the cap at confidence 1.0 or more.
            score += Math.Min(18d, snapshot.HookConfidenceScore * 18d);
        }

        if (snapshot.HookDecisivenessScore > 0d)
        {
            // Decisiveness is scaled by 16 but capped at 14, so the bonus saturates at 0.875.
            score += Math.Min(14d, snapshot.HookDecisivenessScore * 16d);
        }

        // Matching is a case-insensitive substring search for the primary family's enum name
        // inside the free-text summary.
        if (!string.IsNullOrWhiteSpace(snapshot.HookActionSummary) &&
            snapshot.HookActionSummary.IndexOf(snapshot.Resolution.PrimaryFamily.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 10d;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.HookTargetSummary) &&
            snapshot.HookTargetSummary.IndexOf(snapshot.TargetBinding.PrimaryTarget.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 8d;
        }

        // Low decisiveness in (0, 0.18) is penalised after earning its small bonus. For example,
        // 0.1 gives +1.6 − 12 = −10.4 overall.
        if (snapshot.HookDecisivenessScore > 0d && snapshot.HookDecisivenessScore < 0.18d)
        {
            score -= 12d;
        }

        // Applies only when the primary family is MirrorStare and the forbidden summary mentions
        // "reflection".
        if (!string.IsNullOrWhiteSpace(snapshot.HookForbiddenSummary) &&
            snapshot.HookForbiddenSummary.IndexOf("reflection", StringComparison.OrdinalIgnoreCase) >= 0 &&
            snapshot.Resolution.PrimaryFamily == GmadActionFamily.MirrorStare)
        {
            score -= 22d;
        }

        if (availability.TargetCertainty == GmadVisualTargetCertaintyState.NoTarget)
        {
            score -= 18d;
        }

        // The bonuses can reach 58 + 18 + 14 + 10 + 8 = 108, so the clamp matters at the top as
        // well as the bottom.
        return Math.Clamp(score, 0d, 100d);
    }

    /// <summary>
    /// Real visual detection on the binding outranks every availability-based value. The remaining
    /// cases are chosen by TargetCertainty.
    /// </summary>
    private static double BuildDetectionTruth(
        GmadPlanSnapshot snapshot,
        GmadFamilyAvailabilitySnapshot availability,
        VisualPromiseSnapshot promise)
    {
        if (snapshot.TargetBinding.UsedVisualDetection)
        {
            // Confidence 0.70 or more gives 94, 0.45 to 0.70 gives 80, and anything lower still
            // gives 62.
            return snapshot.TargetBinding.DetectionConfidence >= 0.70d
                ? 94d
                : snapshot.TargetBinding.DetectionConfidence >= 0.45d
                    ? 80d
                    : 62d;
        }

        if (availability.TargetCertainty == GmadVisualTargetCertaintyState.HeuristicFallback)
        {
            // Heuristic targets are scored lower (34 instead of 52) when the promise demands a
            // literal visible action.
            return promise.RequiresLiteralVisibleAction ? 34d : 52d;
        }

        if (availability.TargetCertainty == GmadVisualTargetCertaintyState.TimingBackedHeuristic)
        {
            return 72d;
        }

        if (availability.TargetCertainty == GmadVisualTargetCertaintyState.TrustworthyDetectionBacked)
        {
            return 88d;
        }

        // NoTarget and any unlisted certainty state score 0.
        return 0d;
    }

    /// <summary>
    /// Adds paired "Advisory=" and "AdvisoryReason=" lines for each weak capability. Several
    /// advisories can fire for one snapshot.
    /// </summary>
    private static void ApplyAdvisories(
        GmadTruthScoreSnapshot result,
        GmadFamilyAvailabilitySnapshot availability,
        GmadTruthSourceSnapshot sources,
        VisualPromiseSnapshot promise)
    {
        // The hard-cap fields are reset here and no branch below sets them, so IsHardCapped stays
        // false after Build.
        result.IsHardCapped = false;
        result.HardCapReason = string.Empty;

        if (availability.ExecutorAvailability == GmadExecutorAvailabilityState.None)
        {
            result.DiagnosticLines.Add("Advisory=NoVisibleExecutor");
            result.DiagnosticLines.Add("AdvisoryReason=Selected family has no visible executor in the current runtime.");
        }

        if (availability.TargetCertainty == GmadVisualTargetCertaintyState.NoTarget)
        {
            result.DiagnosticLines.Add("Advisory=NoTrustworthyTarget");
            result.DiagnosticLines.Add("AdvisoryReason=Selected family has no trustworthy visual target.");
        }

        if (availability.PreviewVisibility is GmadPreviewVisibilityState.None or GmadPreviewVisibilityState.FallbackOnly)
        {
            result.DiagnosticLines.Add("Advisory=PreviewWindowWeak");
            result.DiagnosticLines.Add("AdvisoryReason=Current preview window cannot fully prove the selected GMAD action.");
        }

        // Missing parity is reported only when both a preview plan and a render plan exist.
        if (availability.RenderTrust == GmadRenderTrustState.MissingParity)
        {
            if (sources.HasPreviewPlan && sources.HasRenderPlan)
            {
                result.DiagnosticLines.Add("Advisory=MissingParity");
                result.DiagnosticLines.Add("AdvisoryReason=Preview/render parity proof is missing.");
            }
        }
        else if (availability.RenderTrust == GmadRenderTrustState.ParityMismatch)
        {
            result.DiagnosticLines.Add("Advisory=ParityMismatch");
            result.DiagnosticLines.Add("AdvisoryReason=Preview/render parity does not match.");
        }

        // Fires only when a fallback family was used and the plan status is AmbientOnly.
        if (sources.UsedFamilyFallback && sources.IsAmbientOnly)
        {
            result.DiagnosticLines.Add("Advisory=AmbientFallbackOnly");
            result.DiagnosticLines.Add("AdvisoryReason=Family was only preserved through fallback/ambient carry.");
        }

        if (promise.HasLiteralPromise && !promise.MatchesSelectedFamily)
        {
            result.DiagnosticLines.Add("Advisory=PromiseMismatch");
            result.DiagnosticLines.Add($"AdvisoryReason=Literal promise '{promise.PromiseToken}' does not match the selected family.");
        }

        // Any executor other than a dedicated visible one triggers this advisory, shared visible
        // executors included.
        if (promise.RequiresLiteralVisibleAction &&
            availability.ExecutorAvailability != GmadExecutorAvailabilityState.DedicatedVisibleExecutor)
        {
            result.DiagnosticLines.Add("Advisory=LiteralPromiseWithoutDedicatedExecutor");
            result.DiagnosticLines.Add("AdvisoryReason=A literal promised action exists, but there is no dedicated visible executor capable of carrying it truthfully.");
        }

        if (promise.RequiresLiteralVisibleAction &&
            availability.TargetCertainty == GmadVisualTargetCertaintyState.HeuristicFallback)
        {
            result.DiagnosticLines.Add("Advisory=LiteralPromiseOnHeuristicFallback");
            result.DiagnosticLines.Add("AdvisoryReason=Literal promised action is running on heuristic target fallback instead of trustworthy detection.");
        }
    }

    /// <summary>
    /// Lists the raw enum names for the five capability states.
    /// </summary>
    private static string BuildCapabilitySummary(GmadTruthScoreSnapshot result) =>
        $"Selected={result.FamilyAvailability}; Targetable={result.TargetCertainty}; Executable={result.ExecutorAvailability}; PreviewVisible={result.PreviewVisibility}; RenderTrust={result.RenderTrust}";

    /// <summary>
    /// FinalScore is formatted with one decimal in the invariant culture.
    /// </summary>
    private static string BuildSummary(GmadTruthScoreSnapshot result, GmadTruthSourceSnapshot sources) =>
        $"Creator truth {result.FinalScore.ToString("0.0", CultureInfo.InvariantCulture)} for {result.Family}. {result.CapabilitySummary}. Promise={result.VisualPromiseSummary}. Detection={result.DetectionSummary}. Sources: {sources.BuildSummary()}";

    private static void AddDiagnosticLines(
        GmadTruthScoreSnapshot result,
        GmadTruthSourceSnapshot sources,
        YouTubeRetentionSnapshot youtube)
    {
        // These format specifiers use the current culture, so the decimal separator can differ
        // from the one in Summary.
        result.DiagnosticLines.Add($"CreatorTruth={result.FinalScore:0.0}");
        result.DiagnosticLines.Add($"TimingTruth={result.TimingTruth:0.0}");
        result.DiagnosticLines.Add($"FamilyFitTruth={result.FamilyFitTruth:0.0}");
        result.DiagnosticLines.Add($"TargetTruth={result.TargetTruth:0.0}");
        result.DiagnosticLines.Add($"ExecutorTruth={result.ExecutorTruth:0.0}");
        result.DiagnosticLines.Add($"PreviewTruth={result.PreviewVisibilityTruth:0.0}");
        result.DiagnosticLines.Add($"RenderTruth={result.RenderParityTruth:0.0}");
        result.DiagnosticLines.Add($"AssetTruth={result.AssetSuitabilityTruth:0.0}");
        result.DiagnosticLines.Add($"YoutubeTruth={result.YouTubeRestraintTruth:0.0}");
        result.DiagnosticLines.Add($"PromiseTruth={result.VisualPromiseTruth:0.0}");
        result.DiagnosticLines.Add($"DetectionTruth={result.DetectionTruth:0.0}");
        result.DiagnosticLines.Add($"Promise={result.VisualPromiseSummary}");
        result.DiagnosticLines.Add($"Detection={result.DetectionSummary}");
        result.DiagnosticLines.Add(youtube.Summary);
        result.DiagnosticLines.Add(sources.BuildSummary());
    }
}

/// <summary>
/// Result holder that Build fills. Sub-scores and FinalScore are on a 0–100 scale when produced by
/// the builder.
/// </summary>
public sealed class GmadTruthScoreSnapshot
{
    public GmadActionFamily Family { get; set; }
    public GmadFamilyAvailabilityState FamilyAvailability { get; set; }
    public GmadExecutorAvailabilityState ExecutorAvailability { get; set; }
    public GmadVisualTargetCertaintyState TargetCertainty { get; set; }
    public GmadPreviewVisibilityState PreviewVisibility { get; set; }
    public GmadRenderTrustState RenderTrust { get; set; }
    public double TimingTruth { get; set; }
    public double FamilyFitTruth { get; set; }
    public double TargetTruth { get; set; }
    public double ExecutorTruth { get; set; }
    public double PreviewVisibilityTruth { get; set; }
    public double RenderParityTruth { get; set; }
    public double AssetSuitabilityTruth { get; set; }
    public double YouTubeRestraintTruth { get; set; }
    public double VisualPromiseTruth { get; set; }
    public double DetectionTruth { get; set; }
    public double FinalScore { get; set; }
    /// <summary>
    /// Build resets this field to false and never sets it.
    /// </summary>
    public bool IsHardCapped { get; set; }
    public bool CanClaimReady { get; set; }
    public string HardCapReason { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string CapabilitySummary { get; set; } = string.Empty;
    public string VisualPromiseSummary { get; set; } = string.Empty;
    public string DetectionSummary { get; set; } = string.Empty;
    /// <summary>
    /// Advisory lines come first, then one line per sub-score, then the promise, detection, YouTube
    /// and source summaries.
    /// </summary>
    public System.Collections.Generic.List<string> DiagnosticLines { get; set; } = new();
}

/// <summary>
/// Plain data holder for one diagnostic action entry; nothing in this class fills it.
/// </summary>
public sealed class StoryDiagnosticActionItem
{
    public StoryDiagnosticActionKind Kind { get; set; }
    public string PriorityText { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ActionText { get; set; } = string.Empty;
    public string WhyText { get; set; } = string.Empty;
    public string OwnerText { get; set; } = string.Empty;
    public string AccentBrush { get; set; } = "#FF7FD7FF";
    /// <summary>
    /// A flag for marking an entry as render-blocking; no code here reads or sets it.
    /// </summary>
    public bool BlocksRender { get; set; }
}
