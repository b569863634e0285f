/*
 * Turns scene-director check results into a release decision. Each failed condition adds a fixed
 * code to either a blocking list or a warning list, in a set order. The lists then choose one of
 * three headlines and are joined into display strings, with "READY" used when both are empty.
 * Evaluate reads only its arguments and keeps no state.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorReleaseGateEvaluator
{
    public SceneDirectorReleaseGateResult Evaluate(
        SceneDirectorValidationResult validation,
        SceneDirectorStressReport stress,
        SceneDirectorParitySummary parity,
        bool hasPreview,
        bool hasHookPlan,
        bool hasPendingApply,
        bool overrideActive)
    {
        var blockers = new List<string>();
        var warnings = new List<string>();

        if (!hasPreview) blockers.Add("PREVIEW_MISSING");
        if (!hasHookPlan) warnings.Add("HOOK_PLAN_MISSING");
        if (hasPendingApply) warnings.Add("PENDING_APPLY");

        if (!validation.IsValid) blockers.Add("TIMELINE_INVALID");
        if (!parity.IsAligned) blockers.Add("PARITY_DRIFT");

        if (stress.DuplicateRenderEvents > 0) blockers.Add("DUPLICATE_RENDER_EVENTS");
        if (stress.OutOfRangeRenderEvents > 0) blockers.Add("OUT_OF_RANGE_RENDER_EVENTS");
        if (stress.SourceMixedSegments > 0) blockers.Add("MIXED_SOURCE_SEGMENTS");
        if (stress.OwnerMixedSegments > 0) blockers.Add("MIXED_OWNER_SEGMENTS");

        if (stress.DisabledRenderEvents > 0) warnings.Add("DISABLED_RENDER_EVENTS");
        if (stress.MicroRenderEvents > 0) warnings.Add("MICRO_RENDER_WINDOWS");
        if (stress.OverlappingTargetEvents > 0) warnings.Add("OVERLAPPING_TARGET_EVENTS");
        if (stress.OrphanTargetCount > 0) warnings.Add("ORPHAN_TARGETS");

        // Blocks only when an override is active here but the parity summary does not report one;
        // the reverse case adds nothing.
        if (overrideActive && !parity.OverrideActive)
            blockers.Add("OWNER_SUMMARY_DRIFT");

        // Blockers take priority over warnings, so one blocker and three warnings give the blocked
        // headline with a count of 1.
        var headline = blockers.Count > 0
            ? $"Release gate blocked. {blockers.Count} blocking issue(s) need to be cleared first."
            : warnings.Count > 0
                ? $"Release gate open with caution. {warnings.Count} non-blocking warning(s) remain."
                : "Release gate open. Scene Director looks coherent for preview and render testing.";

        // Blocker codes come before warning codes, and Distinct drops any repeated code.
        var detail = string.Join(" · ", blockers.Concat(warnings).Distinct().DefaultIfEmpty("READY"));

        return new SceneDirectorReleaseGateResult(blockers, warnings, headline, detail);
    }

    public sealed record SceneDirectorReleaseGateResult(
        IReadOnlyList<string> Blockers,
        IReadOnlyList<string> Warnings,
        string Headline,
        string Detail)
    {
        public bool IsBlocked => Blockers.Count > 0;

        /// <summary>
        /// Unlike Detail, this keeps duplicates and separates codes with " | ".
        /// </summary>
        public string CompactFlags =>
            string.Join(" | ", Blockers.Concat(Warnings).DefaultIfEmpty("READY"));
    }
}
