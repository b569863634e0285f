/*
 * Builds one diagnostics summary for the controller's active timeline, story data and session. It
 * first runs validation, stress analysis and parity checks, then derives booleans for preview
 * surface, hook plan, pending apply and override. Those booleans feed the release gate evaluator,
 * and the gate result plus the reports feed the summary builder. Timeline and story may be null,
 * in which case counts fall back to 0 and flags to false. Each Build call checks the file system
 * through File.Exists. The helper instances are created once per service and reused across calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Coordinates Scene Director validation, regression tooling and rollout gate evaluation.
/// </summary>
public sealed class SceneDirectorDiagnosticsService
{
    private readonly SceneDirectorTimelineValidationService _validationService = new();
    private readonly SceneDirectorStressHarness _stressHarness = new();
    private readonly SceneDirectorParityVerifier _parityVerifier = new();
    private readonly SceneDirectorReleaseGateEvaluator _gateEvaluator = new();
    private readonly SceneDirectorSummaryBuilder _summaryBuilder = new();

    public SceneDirectorDiagnosticsSummary Build(SceneDirectorSessionController sessionController)
    {
        var timeline = sessionController.ActiveTimeline;
        var story = sessionController.ActiveStoryData;
        var session = sessionController.SessionState;

        var validation = _validationService.Validate(timeline);
        var stressReport = _stressHarness.Analyze(sessionController);
        var parityReport = _parityVerifier.Build(sessionController);

        var eventCount = timeline?.Events.Count ?? 0;
        var targetCount = timeline?.Targets.Count ?? 0;
        var moodFieldCount = timeline?.MoodFields.Count ?? 0;
        var attentionFieldCount = timeline?.AttentionFields.Count ?? 0;
        var helperSuggestionCount = session.TargetSuggestions.Count;
        var hookMergeSuggestionCount = session.MergeResult?.HookSuggestionCount ?? 0;
        // Mood and attention fields do not count here, so a timeline that has only those fields
        // still reports the empty state.
        var emptyState = eventCount == 0 && targetCount == 0;

        var hasPreviewSurface = HasPreviewSurface(story);
        var hasHookPlan = HasHookPlan(story);
        // The apply is pending if either the session is dirty or the timeline itself reports
        // unsaved changes.
        var hasPendingApply = session.IsDirty || (timeline?.HasUnsavedChanges ?? false);
        var overrideActive = story?.SceneDirectorRenderOverrideEnabled ?? false;
        // This count comes from the session's current projected plan, while the committed count
        // below may come from a different plan.
        var renderEventCount = session.ProjectedPlan?.RenderEventCount ?? 0;
        // Prefers the plan in the committed snapshot and falls back to the story's stored plan. A
        // plan with zero render events counts as no projection.
        var committedProjectedPlan = session.CommittedSnapshot?.CommittedProjectedPlan ?? story?.SceneDirectorProjectedPlan;
        var committedRenderEventCount = committedProjectedPlan?.RenderEventCount ?? 0;
        var projectionPresent = committedRenderEventCount > 0;
        // This is stricter than HasPreviewSurface, which also accepts a hook or first-frame
        // preview. For example, if only the first-frame file exists, the preview surface is
        // present but BASE_PREVIEW_STALE is still raised.
        var freshBasePreview =
            story?.SceneDirectorBasePreviewFresh == true &&
            !string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewPath) &&
            File.Exists(story.SceneDirectorBasePreviewPath);

        // HasErrors in the returned summary mirrors this gate's IsBlocked, not the validation
        // result directly.
        var gate = _gateEvaluator.Evaluate(
            validation,
            stressReport,
            parityReport,
            hasPreviewSurface,
            hasHookPlan,
            hasPendingApply,
            overrideActive);

        var creatorHeadline = _summaryBuilder.BuildCreatorHeadline(gate, overrideActive, hasPendingApply, hasPreviewSurface, hasHookPlan);
        var creatorDetail = _summaryBuilder.BuildCreatorDetail(
            stressReport,
            parityReport,
            gate,
            projectionPresent,
            committedRenderEventCount,
            freshBasePreview,
            hasPendingApply);
        var compactFlags = BuildFlags(validation, gate, hasPreviewSurface, hasHookPlan, hasPendingApply, overrideActive, projectionPresent, freshBasePreview, helperSuggestionCount);

        return new SceneDirectorDiagnosticsSummary(
            Headline: creatorHeadline,
            Detail: creatorDetail,
            Flags: compactFlags,
            HasErrors: gate.IsBlocked,
            IsEmptyState: emptyState,
            HasPreviewSurface: hasPreviewSurface,
            HasHookPlan: hasHookPlan,
            HasPendingApply: hasPendingApply,
            OverrideActive: overrideActive,
            HelperSuggestionCount: helperSuggestionCount,
            HookSuggestionCount: hookMergeSuggestionCount,
            RenderEventCount: renderEventCount,
            GateFlags: gate.CompactFlags,
            MicroRenderWindowCount: stressReport.MicroRenderEvents,
            DuplicateRenderEventCount: stressReport.DuplicateRenderEvents,
            OverlapWarningCount: stressReport.OverlappingTargetEvents,
            ParityAligned: parityReport.IsAligned,
            OrphanTargetCount: stressReport.OrphanTargetCount);
    }

    /// <summary>
    /// Flags always appear in a fixed order: state flags first, then at most 3 gate blockers, at
    /// most 3 gate warnings, and at most 2 validation error codes. Distinct drops repeats and keeps
    /// the first occurrence. The result is joined with " | ", for example "PENDING_APPLY |
    /// HELPERS_AVAILABLE".
    /// </summary>
    private static string BuildFlags(
        SceneDirectorValidationResult validation,
        SceneDirectorReleaseGateEvaluator.SceneDirectorReleaseGateResult gate,
        bool hasPreview,
        bool hasHookPlan,
        bool hasPendingApply,
        bool overrideActive,
        bool hasCommittedProjection,
        bool hasFreshBasePreview,
        int helperSuggestionCount)
    {
        var flags = new List<string>();

        if (!hasPreview)
        {
            flags.Add("PREVIEW_MISSING");
        }

        if (!hasHookPlan)
        {
            flags.Add("HOOK_PLAN_MISSING");
        }

        if (hasPendingApply)
        {
            flags.Add("PENDING_APPLY");
        }

        if (overrideActive)
        {
            flags.Add("OVERRIDE_ACTIVE");
        }

        if (!hasCommittedProjection)
        {
            flags.Add("COMMITTED_PROJECTION_MISSING");
        }

        if (!hasFreshBasePreview)
        {
            flags.Add("BASE_PREVIEW_STALE");
        }

        if (helperSuggestionCount > 0)
        {
            flags.Add("HELPERS_AVAILABLE");
        }

        flags.AddRange(gate.Blockers.Take(3));
        flags.AddRange(gate.Warnings.Take(3));
        // Only Error-severity issues contribute their codes here, so warnings and lower severities
        // are left out of the flag string.
        flags.AddRange(validation.Issues
            .Where(x => x.Severity == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorValidationSeverity.Error)
            .Select(x => x.Code)
            .Take(2));

        // READY appears only when every state check passes and the gate and validation lists add
        // nothing.
        if (flags.Count == 0)
        {
            flags.Add("READY");
        }

        return string.Join(" | ", flags.Distinct());
    }

    /// <summary>
    /// Three sources are tried in order: the fresh base preview, then the fresh hook engine
    /// preview, then the first-frame preview. The first two need their fresh flag, a non-blank path
    /// and an existing file, while the first-frame preview needs only an existing file.
    /// </summary>
    private static bool HasPreviewSurface(RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData? story)
    {
        if (story is null)
        {
            return false;
        }

        if (story.SceneDirectorBasePreviewFresh &&
            !string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewPath) &&
            File.Exists(story.SceneDirectorBasePreviewPath))
        {
            return true;
        }

        if (story.HookEngine?.LastPreviewFresh == true &&
            !string.IsNullOrWhiteSpace(story.HookEngine.LastPreviewPath) &&
            File.Exists(story.HookEngine.LastPreviewPath))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(story.FirstFramePreviewPath) && File.Exists(story.FirstFramePreviewPath);
    }

    /// <summary>
    /// Any one of these counts as a plan: an applied plan, at least one suggestion, or a recorded
    /// last run time. A run that produced nothing therefore still counts.
    /// </summary>
    private static bool HasHookPlan(RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData? story)
    {
        if (story?.HookEngine is null)
        {
            return false;
        }

        return story.HookEngine.AppliedPlan is not null ||
               (story.HookEngine.Suggestions?.Count ?? 0) > 0 ||
               story.HookEngine.LastRunUtc.HasValue;
    }
}
