/*
 * Grades one plan against fixed thresholds and returns a release tier together with a readable
 * checklist. Evaluate derives five booleans from the availability and plan snapshots and records
 * them, with the truth score and golden pass rate, in the checklist. It then walks a ladder of
 * tiers from lowest to highest, and the first condition that holds decides the category. IsPassing
 * and Summary are filled in last from that category. Each call builds a new snapshot and keeps no
 * state between calls.
 */
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;

namespace RalmeDor.App.Features.Story.Validation;

public sealed class VideoStoryReleaseGateEvaluator
{
    public VideoStoryReleaseGateSnapshot Evaluate(
        GmadPlanSnapshot snapshot,
        GmadTruthScoreSnapshot truth,
        GmadFamilyAvailabilitySnapshot availability,
        VideoStoryTruthValidationReport validation)
    {
        var release = new VideoStoryReleaseGateSnapshot();
        // Availability is not part of this check. When any of the other three inputs is null, the
        // method returns early with Category left at its default value and IsPassing false.
        if (snapshot is null || truth is null || validation is null)
        {
            release.Summary = "Release gate unavailable because one or more core inputs are missing.";
            release.FailureReason = "Missing snapshot/truth/validation.";
            release.Checklist.Add("Missing snapshot/truth/validation");
            return release;
        }

        // When a dedicated executor is required, only DedicatedAvailable counts as ready;
        // otherwise AmbientOnly is accepted as well.
        var visibleExecutorReady = availability.RequiresDedicatedExecutor
            ? availability.ExecutorAvailability == GmadExecutorAvailabilityState.DedicatedAvailable
            : availability.ExecutorAvailability == GmadExecutorAvailabilityState.DedicatedAvailable ||
              availability.ExecutorAvailability == GmadExecutorAvailabilityState.AmbientOnly;
        var parityOk = availability.RenderTrust == GmadRenderTrustState.RenderBacked;
        var previewWindowOk = availability.PreviewVisibility == GmadPreviewVisibilityState.InPreviewWindow ||
                              availability.PreviewVisibility == GmadPreviewVisibilityState.Bounded;
        // This compares underlying enum values, so every certainty state numbered at or above
        // BoundedResolved counts as on target.
        var targetOk = availability.TargetCertainty >= GmadVisualTargetCertaintyState.BoundedResolved;
        var resolvedOk = snapshot.Resolution.Status != GmadPlanStatus.Ambient;

        // Rounding here is for display only: a FinalScore of 71.96 shows as 72.0 while the ladder
        // below still treats it as under 72, and a PassRate of 0.55 shows as 55%.
        release.Checklist.Add($"TruthScore={truth.FinalScore:0.0}");
        release.Checklist.Add($"ValidationPassRate={validation.PassRate:0%}");
        release.Checklist.Add($"Parity={parityOk}");
        release.Checklist.Add($"PreviewWindow={previewWindowOk}");
        release.Checklist.Add($"TargetOk={targetOk}");
        release.Checklist.Add($"ExecutorOk={visibleExecutorReady}");
        release.Checklist.Add($"AmbientOnly={snapshot.Resolution.Status == GmadPlanStatus.Ambient}");

        // Tiers are tested from the lowest upward and the first true condition wins, so resolvedOk
        // only matters for the top tier. Example: a score of 75, a pass rate of 0.70, and preview,
        // parity and target all true clears the first two tests, then matches score < 80 and lands
        // on ExternalAlphaReady.
        if (!snapshot.IsActionable || !visibleExecutorReady || truth.FinalScore < 60)
        {
            release.Category = VideoStoryReleaseGateCategory.InternalBuildOnly;
            release.FailureReason = "Core capability is still too weak for trustable external use.";
        }
        else if (truth.FinalScore < 72 || validation.PassRate < 0.55 || !previewWindowOk)
        {
            release.Category = VideoStoryReleaseGateCategory.InternalAlphaReady;
            release.FailureReason = "The system can be exercised internally, but still misleads too easily for outside users.";
        }
        else if (truth.FinalScore < 80 || validation.PassRate < 0.65 || !parityOk || !targetOk)
        {
            release.Category = VideoStoryReleaseGateCategory.ExternalAlphaReady;
            release.FailureReason = "The system is useful enough for guided outside testing, but not yet beta-stable.";
        }
        else if (truth.FinalScore < 88 || validation.PassRate < 0.80 || !resolvedOk)
        {
            release.Category = VideoStoryReleaseGateCategory.BetaCandidate;
            release.FailureReason = "The system is approaching product trust, but still needs stronger consistency before production claims.";
        }
        else
        {
            release.Category = VideoStoryReleaseGateCategory.ProductionCandidate;
            release.FailureReason = string.Empty;
        }

        // This compares underlying enum values, so whether a tier counts as passing depends on its
        // number relative to ExternalAlphaReady. The early-return path never reaches this line, so
        // it leaves IsPassing false.
        release.IsPassing = (int)release.Category >= (int)VideoStoryReleaseGateCategory.ExternalAlphaReady;
        release.Summary = $"ReleaseGate={release.Category}; Truth={truth.FinalScore:0.0}; Golden={validation.PassRate:0%}; Parity={parityOk}; Target={targetOk}; Executor={visibleExecutorReady}";
        return release;
    }
}
