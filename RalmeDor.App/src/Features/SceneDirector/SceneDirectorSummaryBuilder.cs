/*
 * Turns release-gate, stress and parity results into two status strings for a creator: a one-line
 * headline and a detail line of metrics. Both methods check the gate first and return blocked text
 * ahead of any other state. When the gate is not blocked, the headline walks a fixed priority of
 * preview surface, hook plan, pending apply and override flags.
 */
namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorSummaryBuilder
{
    public string BuildCreatorHeadline(
        SceneDirectorReleaseGateEvaluator.SceneDirectorReleaseGateResult gate,
        bool overrideActive,
        bool hasPendingApply,
        bool hasPreviewSurface,
        bool hasHookPlan)
    {
        // The checks are ordered so the first true condition wins: a blocked gate hides every
        // later state, and pending apply with override active must be tested before pending apply
        // alone.
        if (gate.IsBlocked)
            return gate.Headline;

        if (!hasPreviewSurface)
            return "Stage is waiting for a preview surface before you can direct on top of the shot.";

        if (!hasHookPlan)
            return "Manual mode is ready. Hook ideas are optional, not required.";

        if (hasPendingApply && overrideActive)
            return "Scene Director owns the shot, but the current edit is newer than the committed render truth.";

        if (hasPendingApply)
            return "Scene Director changes are prepared, but render still needs an apply pass.";

        if (!overrideActive)
            return "Hook visuals still own the shot until you apply the current Scene Director pass.";

        return "Scene Director visuals are committed and ready to own the shot.";
    }

    public string BuildCreatorDetail(
        SceneDirectorStressReport stress,
        SceneDirectorParitySummary parity,
        SceneDirectorReleaseGateEvaluator.SceneDirectorReleaseGateResult gate,
        bool hasCommittedProjection,
        int committedRenderEvents,
        bool hasFreshBasePreview,
        bool hasPendingApply)
    {
        if (gate.IsBlocked)
        {
            // Blocked detail keeps the missing and extra parity counts apart rather than summing
            // them.
            return $"Blockers: {gate.Detail}. Render events {stress.RenderEventCount}, committed projection {committedRenderEvents}, duplicates {stress.DuplicateRenderEvents}, parity missing {parity.MissingInProjection}, parity extra {parity.ExtraInProjection}.";
        }

        var previewState = hasFreshBasePreview ? "fresh" : "stale";
        var committedState = hasCommittedProjection
            ? $"committed projection {committedRenderEvents}"
            : "no committed projection";
        var applyState = hasPendingApply ? "apply pending" : "apply clean";
        // Parity drift adds the missing and extra counts, so 2 missing and 1 extra reads "parity
        // drift 3".
        return $"Render events {stress.RenderEventCount} · {committedState} · preview {previewState} · {applyState} · parity drift {parity.MissingInProjection + parity.ExtraInProjection} · micro windows {stress.MicroRenderEvents} · overlap warnings {stress.OverlappingTargetEvents} · orphan targets {stress.OrphanTargetCount}.";
    }
}
