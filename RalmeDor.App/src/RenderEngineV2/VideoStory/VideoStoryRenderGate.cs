/*
 * Checks a video story effect plan just before rendering and records what it finds in a shared
 * report, without removing or trimming any plan segment on the path Apply takes. Apply builds a
 * render contract before the checks and another after them. It runs the duplicate,
 * transition-window, micro-slice and plan checks against the plan, then the active-path,
 * release-gate and parity checks against the after contract. Every check adds issues and action
 * notes to one VideoStoryRenderGateReport, and ValidateContractParity recomputes the blocking flag
 * last. The counts are then appended to the plan's summary strings, and a blocked report throws
 * only when a plan is being rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Holds no state of its own apart from the logger; everything produced by one call lives in the
/// report that Apply passes to each helper.
/// </summary>
internal static class VideoStoryRenderGate
{
    /// <summary>
    /// Every entry written through this logger carries Component=VideoStoryRenderGate as a
    /// property.
    /// </summary>
    private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", "VideoStoryRenderGate");

    /// <summary>
    /// Non-transition segments longer than 0.1 ms but shorter than this count as micro-slices.
    /// TryAddClipped also uses it as the shortest piece it keeps.
    /// </summary>
    private const double MinimumStableSliceSeconds = 0.200d;
    private const double TransitionGuardSeconds = 0.010d;
    /// <summary>
    /// Applied on both edges of a transition window, so a segment has to reach more than 2 ms
    /// inside the window to count as overlapping it.
    /// </summary>
    private const double TransitionOverlapEpsilonSeconds = 0.002d;

    /// <summary>
    /// A null story or plan returns at once, with no report, log entry or summary change. The mode
    /// string is carried into both contracts, the report and the log, while renderPlan decides
    /// whether a blocked result throws.
    /// </summary>
    public static void Apply(VideoStoryCardData? story, VideoStoryEffectPlan? plan, bool renderPlan, string mode)
    {
        if (story == null || plan == null)
        {
            return;
        }

        VideoStoryRenderContract beforeContract = VideoStoryRenderContractBuilder.Build(story, plan, renderPlan, mode, "before_gate");
        VideoStoryRenderGateReport report = new()
        {
            GeneratedAtUtc = DateTime.UtcNow,
            Mode = mode,
            CardId = beforeContract.CardId,
            RenderPlan = renderPlan
        };

        // This count is used only for the 4+ image threshold of the legacy phase-key check in
        // ValidatePlan.
        int orderedImageCount = story.GetOrderedStillImageCount(enforceSceneDirectorImageOrder: false);

        // Legacy committed segments are only logged here. Nothing below reads them, so their
        // presence never changes the issues or the outcome.
        if (renderPlan && story.SceneDirectorCommittedStructureSegments != null && story.SceneDirectorCommittedStructureSegments.Count > 0)
        {
            Log.Warning(
                "[RENDER_GATE_LEGACY_COMMITTED_STRUCTURE_PRESENT] Card={CardId} LegacySegments={Segments} Action=Ignored Reason=HookStructureIsSoleOwner",
                beforeContract.CardId,
                story.SceneDirectorCommittedStructureSegments.Count);
        }

        // Hook/SlotPlan is the sole structure owner.  SceneDirector, transition
        // metadata, visual payload and audio remain projections and may not
        // rewrite Start/Middle/End structure at the render boundary.

        NormalizeDuplicateSceneDirectorVisuals(plan, report);
        // Despite their names, these Normalize steps only observe: each one adds issues and action
        // notes to the report and leaves plan.Segments as it is.
        NormalizeDuplicateTransitionOwners(plan, report);
        NormalizeTransitionWindows(plan, report);
        NormalizeMicroSlices(plan, report);
        // ValidatePlan sets WasBlocked from the errors found so far. Issues added later by the
        // active-path checks and the release gate count toward blocking only because
        // ValidateContractParity recomputes WasBlocked on every path.
        ValidatePlan(plan, orderedImageCount, report);
        // The after contract is labelled after_gate. The active-path checks, the release gate, the
        // contract report and the parity check all read it instead of the plan.
        VideoStoryRenderContract afterContract = VideoStoryRenderContractBuilder.Build(story, plan, renderPlan, mode, "after_gate");
        VideoStoryActivePathProofLogger.LogFinalRenderContract(afterContract);
        ValidateActivePathContract(afterContract, report);
        VideoStoryActivePathReleaseGate.Validate(afterContract, report);
        // This fills the before and after counts and the ContractSummary string that goes into
        // DiagnosticLogSummary below.
        PopulateContractReport(beforeContract, afterContract, report);
        ValidateContractParity(story, plan, beforeContract, afterContract, report);
        // The report is written after the parity check, so it holds the final parity state and
        // blocking flag.
        VideoStoryRenderGateDebugWriter.TryWrite(beforeContract, afterContract, report);

        // AppendSummary skips a token that the string already contains anywhere. A second Apply on
        // the same plan therefore does not repeat identical tokens.
        plan.PlanSummary = AppendSummary(plan.PlanSummary, $"RenderGateWarnings={report.WarningCount}");
        plan.PlanSummary = AppendSummary(plan.PlanSummary, $"RenderGateErrors={report.ErrorCount}");
        plan.PlanSummary = AppendSummary(plan.PlanSummary, $"RenderGateNormalized={report.NormalizedCount}");
        plan.PlanSummary = AppendSummary(plan.PlanSummary, "RenderGateParity=" + report.ContractParityState);
        plan.PlanSummary = AppendSummary(plan.PlanSummary, $"RenderGateProjected={afterContract.ProjectedRenderEventCount}");
        // ReleaseGate=Blocked is written whenever any error was counted, even when renderPlan is
        // false; only the throw below depends on renderPlan.
        plan.PlanSummary = AppendSummary(plan.PlanSummary, report.ErrorCount > 0 ? "ReleaseGate=Blocked" : "ReleaseGate=Passed");
        plan.PlanSummary = AppendSummary(plan.PlanSummary, "StructureOwner=Hook");
        plan.PlanSummary = AppendSummary(plan.PlanSummary, "CommittedStructure=Ignored");
        plan.DiagnosticLogSummary = AppendSummary(
            plan.DiagnosticLogSummary,
            "RenderGate Actions=" + string.Join(" | ", report.Actions.Take(6)));
        plan.DiagnosticLogSummary = AppendSummary(
            plan.DiagnosticLogSummary,
            "RenderGate Contract=" + report.ContractSummary);

        Log.Information(
            "[SCENE_DIRECTOR_RENDER_GATE] Mode={Mode} Card={CardId} Normalized={Normalized} Warnings={Warnings} Errors={Errors} Blocked={Blocked}",
            mode,
            report.CardId,
            report.NormalizedCount,
            report.WarningCount,
            report.ErrorCount,
            report.WasBlocked);
        // In other modes a blocked report is still logged and written into the summaries, but no
        // exception is raised.
        if (renderPlan && report.WasBlocked)
        {
            VideoStoryActivePathProofLogger.LogRenderBlockReason(report, afterContract);
            throw new InvalidOperationException($"[SCENE_DIRECTOR_RENDER_GATE_BLOCKED] Card={report.CardId} Errors={report.ErrorCount}. Fix=Inspect RENDER_BLOCK_REASON, ACTIVE_PATH_RELEASE_GATE and FINAL_RENDER_CONTRACT log entries.");
        }
    }

    /// <summary>
    /// Checks the final contract for render paths that would produce nothing or lose Hook
    /// structure. The first check applies to every rendered plan. The other three apply only when
    /// the Scene Director override is active.
    /// </summary>
    private static void ValidateActivePathContract(VideoStoryRenderContract? contract, VideoStoryRenderGateReport report)
    {
        if (contract == null || report == null)
        {
            return;
        }

        // A rendered plan with zero ordered images passes only in video-source mode with at least
        // one source. For example, VideoSourceMode true with VideoSourceCount 0 is still an error.
        if (contract.RenderPlan && contract.OrderedImageCount <= 0 && !(contract.VideoSourceMode && contract.VideoSourceCount > 0))
        {
            AddActivePathIssue(report, "Error", "ACTIVE_PATH_NO_ORDERED_IMAGES", "Final render contract has no ordered images.");
        }

        if (contract.RenderPlan
            && contract.SceneDirectorOverrideActive
            && contract.StructureCarrierCount <= 0)
        {
            AddActivePathIssue(report, "Error", "ACTIVE_PATH_SD_WITHOUT_HOOK_STRUCTURE", "Scene Director render override is active but no Hook structure carriers reached the final contract.");
        }

        if (contract.RenderPlan
            && contract.SceneDirectorOverrideActive
            && contract.TransitionCount > 0
            && (contract.Boundaries == null || contract.Boundaries.Count == 0))
        {
            AddActivePathIssue(report, "Error", "ACTIVE_PATH_TRANSITIONS_WITHOUT_BOUNDARIES", "Scene Director render has transitions but no contract boundaries.");
        }

        // This is the only active-path check with Warning severity, so it does not count toward
        // blocking.
        if (contract.RenderPlan
            && contract.SceneDirectorOverrideActive
            && contract.ProjectedRenderEventCount > 0
            && contract.SceneDirectorVisualCount <= 0)
        {
            AddActivePathIssue(report, "Warning", "ACTIVE_PATH_PROJECTED_EVENTS_WITHOUT_SD_VISUALS", "Scene Director projected events exist but no Scene Director visual segments reached the final contract.");
        }
    }

    /// <summary>
    /// Unlike the plan checks, active-path issues also leave an action note. They can therefore
    /// appear in DiagnosticLogSummary if they fall within the first six actions.
    /// </summary>
    private static void AddActivePathIssue(VideoStoryRenderGateReport report, string severity, string code, string message)
    {
        report.Issues.Add(new VideoStoryRenderGateIssue
        {
            Severity = severity,
            Code = code,
            Message = message
        });
        report.Actions.Add($"ActivePathGuard {severity} {code}: {message}");
    }

    private static void NormalizeDuplicateSceneDirectorVisuals(
        VideoStoryEffectPlan? plan,
        VideoStoryRenderGateReport report)
    {
        // Editor helpers are reported here as EDITOR_HELPER_PRESENT, and ValidatePlan reports the
        // same segments again as EDITOR_HELPER_LEAK.
        List<VideoStoryEffectSegment> editorHelpers = plan.Segments
            .Where(IsEditorHelperVisualSegment)
            .ToList();
        foreach (VideoStoryEffectSegment helper in editorHelpers)
        {
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "EDITOR_HELPER_PRESENT",
                Message = $"Editor helper visual {helper.Id} ({helper.TransitionPurposeSummary}) reached the render gate."
            });
            report.Actions.Add($"Observed editor helper visual {helper.Id} ({helper.TransitionPurposeSummary}) without mutating the plan.");
        }

        // A non-null segment always gets a non-blank key. Two visuals group together only when Id,
        // effect, both phase keys, millisecond-rounded times and purpose all match.
        List<IGrouping<string, VideoStoryEffectSegment>> duplicateSdVisualGroups = plan.Segments
            .Where(x => VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment(x) && x != null && !VideoStoryRenderContractBuilder.IsTransition(x))
            .GroupBy(BuildSceneDirectorVisualDedupKey)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
            .ToList();
        foreach (IGrouping<string, VideoStoryEffectSegment> duplicateGroup in duplicateSdVisualGroups)
        {
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "DUPLICATE_SD_VISUAL_CANDIDATE",
                Message = $"Scene Director visual key {duplicateGroup.Key} reaches the render gate with {duplicateGroup.Count()} copies."
            });
            report.Actions.Add($"Observed duplicate SD visual key {duplicateGroup.Key} with {duplicateGroup.Count()} copies without mutating the plan.");
        }
    }

    private static void NormalizeDuplicateTransitionOwners(
        VideoStoryEffectPlan? plan,
        VideoStoryRenderGateReport report)
    {
        // Transitions whose boundary key is blank are skipped, so they never count as duplicate
        // owners. ValidatePlan repeats this grouping and reports each group again as
        // DUPLICATE_TRANSITION_OWNER.
        List<IGrouping<string, VideoStoryEffectSegment>> groups = plan.Segments
            .Where(VideoStoryRenderContractBuilder.IsTransition)
            .GroupBy(VideoStoryRenderContractBuilder.ResolveBoundaryKey)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
            .ToList();
        foreach (IGrouping<string, VideoStoryEffectSegment> group in groups)
        {
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "DUPLICATE_TRANSITION_OWNER_CANDIDATE",
                Message = $"Boundary {group.Key} reaches the render gate with {group.Count()} transition owners."
            });
            report.Actions.Add("Observed duplicate transition owner set for " + group.Key + " without mutating the plan.");
        }
    }

    private static void NormalizeTransitionWindows(
        VideoStoryEffectPlan? plan,
        VideoStoryRenderGateReport report)
    {
        // Sorting by start and then end only fixes the order of the reported conflicts, because
        // every transition is still compared against every segment.
        IEnumerable<VideoStoryEffectSegment> orderedTransitions = plan.Segments
            .Where(VideoStoryRenderContractBuilder.IsTransition)
            .OrderBy(x => x.StartSeconds)
            .ThenBy(x => x.EndSeconds)
            .ToList();

        foreach (VideoStoryEffectSegment transition in orderedTransitions)
        {
            string boundaryKey = VideoStoryRenderContractBuilder.ResolveBoundaryKey(transition);
            // Other transitions are not excluded. Two transitions that strictly overlap are each
            // reported once from each side, unless one of them is a structure-only carrier.
            List<VideoStoryEffectSegment> conflicts = plan.Segments
                .Where(x => x != null && !ReferenceEquals(x, transition))
                .Where(x => HasStrictTransitionWindowOverlap(x, transition))
                .ToList();

            foreach (VideoStoryEffectSegment segment in conflicts)
            {
                report.Issues.Add(new VideoStoryRenderGateIssue
                {
                    Severity = "Error",
                    Code = "TRANSITION_WINDOW_CONFLICT",
                    Message = $"Boundary {boundaryKey} overlaps with segment {segment.Id} inside the protected transition window."
                });
                report.Actions.Add($"Observed transition window conflict for boundary {boundaryKey} and segment {segment.Id} without mutating the plan.");
            }
        }
    }

    /// <summary>
    /// Warns about short non-transition slices that sit at or inside a transition window. Without
    /// any transition it returns before scanning, so a plan with no transitions never gets these
    /// warnings.
    /// </summary>
    private static void NormalizeMicroSlices(
        VideoStoryEffectPlan? plan,
        VideoStoryRenderGateReport report)
    {
        List<VideoStoryEffectSegment> transitions = plan.Segments
            .Where(VideoStoryRenderContractBuilder.IsTransition)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        if (transitions.Count == 0)
        {
            return;
        }

        List<VideoStoryEffectSegment> microSlices = plan.Segments
            .Where(x => x != null)
            .Where(x => !VideoStoryRenderContractBuilder.IsTransition(x))
            .Where(x => x.DurationSeconds > 0.0001d && x.DurationSeconds < MinimumStableSliceSeconds)
            .ToList();

        foreach (VideoStoryEffectSegment segment in microSlices)
        {
            // A slice touches a transition if one edge lies within 50 ms of the facing transition
            // edge, or if it overlaps the window widened by 20 ms on each side. For example, a
            // slice from 4.80 to 4.96 s against a transition starting at 5.00 s is 0.04 s away and
            // gets a warning.
            bool touchesTransition = transitions.Any(transition =>
                Math.Abs(segment.EndSeconds - transition.StartSeconds) <= 0.050d ||
                Math.Abs(segment.StartSeconds - transition.EndSeconds) <= 0.050d ||
                segment.Overlaps(transition.StartSeconds - 0.020d, transition.EndSeconds + 0.020d));
            if (!touchesTransition)
            {
                continue;
            }
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Warning",
                Code = "UNSTABLE_MICRO_SLICE_PRESENT",
                Message = $"Segment {segment.Id} is a {segment.DurationSeconds:0.000}s micro-slice near a transition window."
            });
            report.Actions.Add($"Observed unstable micro-slice {segment.Id} ({segment.DurationSeconds:0.000}s) without mutating the plan.");
        }
    }

    /// <summary>
    /// Adds the errors that decide blocking so far: bad windows, legacy phase keys, editor helpers,
    /// carrier phase mismatches, duplicate owners and visuals, and non-exclusive transition
    /// windows. None of these checks adds an action note.
    /// </summary>
    private static void ValidatePlan(
        VideoStoryEffectPlan? plan,
        int orderedImageCount,
        VideoStoryRenderGateReport report)
    {
        foreach (VideoStoryEffectSegment segment in plan.Segments.Where(x => x != null))
        {
            // The window must be longer than 0.1 ms. For example, 2.0000 to 2.00005 fails, and so
            // does any end at or before its start.
            if (segment.EndSeconds <= segment.StartSeconds + 0.0001d)
            {
                report.Issues.Add(new VideoStoryRenderGateIssue
                {
                    Severity = "Error",
                    Code = "INVALID_SEGMENT_WINDOW",
                    Message = $"Segment {segment.Id} has invalid window {segment.StartSeconds:0.000}->{segment.EndSeconds:0.000}."
                });
            }

            // Phase keys are flagged only when the story has four or more ordered images. With
            // three images, a PrimaryPhaseKey of "Start" passes.
            if (orderedImageCount >= 4
                && (HasLegacyRepresentativePhaseKey(segment.PrimaryPhaseKey) || HasLegacyRepresentativePhaseKey(segment.SecondaryPhaseKey)))
            {
                report.Issues.Add(new VideoStoryRenderGateIssue
                {
                    Severity = "Error",
                    Code = "LEGACY_PHASEKEY_LEAK",
                    Message = $"Segment {segment.Id} still uses legacy phase routing ({segment.PrimaryPhaseKey}->{segment.SecondaryPhaseKey}) in a 4+ image render."
                });
            }

            if (IsEditorHelperVisualSegment(segment))
            {
                report.Issues.Add(new VideoStoryRenderGateIssue
                {
                    Severity = "Error",
                    Code = "EDITOR_HELPER_LEAK",
                    Message = $"Editor helper segment {segment.Id} ({segment.TransitionPurposeSummary}) reached the final render plan."
                });
            }

            // Only passive Scene Director carriers are checked. The flag counts as set at 1 or
            // more, and a missing flag or a missing EffectParams skips the check.
            if (VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment(segment)
                && segment.EffectParams != null
                && segment.EffectParams.TryGetValue("sceneDirectorCarrierPassive", out double carrierPassive)
                && carrierPassive >= 1d)
            {
                // A hash missing from EffectParams reads as 0, which is also the hash given to a
                // blank phase key. A carrier with no stored hashes and two blank phase keys
                // therefore matches.
                double carrierPrimaryHash = segment.EffectParams.TryGetValue("sceneDirectorCarrierPrimaryHash", out double primaryHash) ? primaryHash : 0d;
                double carrierSecondaryHash = segment.EffectParams.TryGetValue("sceneDirectorCarrierSecondaryHash", out double secondaryHash) ? secondaryHash : 0d;
                double actualPrimaryHash = StableOrdinalIgnoreCaseHash(segment.PrimaryPhaseKey);
                double actualSecondaryHash = StableOrdinalIgnoreCaseHash(segment.SecondaryPhaseKey);
                // Both sides are 32-bit unsigned values widened to double, so == compares them
                // exactly.
                bool exactCarrierPhaseMatch = carrierPrimaryHash == actualPrimaryHash
                    && carrierSecondaryHash == actualSecondaryHash;
                // This is the fallback when the exact pair differs: a segment that uses one phase
                // key for both slots may store only the primary hash, with 0 as the secondary
                // hash.
                bool stableNodeCarrierSelfPhaseMatch = IsStableNodeCarrierPhaseMatch(
                    segment.PrimaryPhaseKey,
                    segment.SecondaryPhaseKey,
                    carrierPrimaryHash,
                    carrierSecondaryHash);

                if (!exactCarrierPhaseMatch && !stableNodeCarrierSelfPhaseMatch)
                {
                    report.Issues.Add(new VideoStoryRenderGateIssue
                    {
                        Severity = "Error",
                        Code = "SCENEDIRECTOR_CARRIER_PHASE_MISMATCH",
                        Message = "Scene Director segment " + segment.Id + " carries passive carrier metadata that does not match its own phase ownership."
                    });
                }
            }
        }

        List<IGrouping<string, VideoStoryEffectSegment>> duplicateTransitions = plan.Segments
            .Where(VideoStoryRenderContractBuilder.IsTransition)
            .GroupBy(VideoStoryRenderContractBuilder.ResolveBoundaryKey)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
            .ToList();
        foreach (IGrouping<string, VideoStoryEffectSegment> group in duplicateTransitions)
        {
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "DUPLICATE_TRANSITION_OWNER",
                Message = $"Boundary {group.Key} still has {group.Count()} transition owners after normalization."
            });
        }

        List<IGrouping<string, VideoStoryEffectSegment>> duplicateSdVisualsAfterNormalization = plan.Segments
            .Where(x => VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment(x) && x != null && !VideoStoryRenderContractBuilder.IsTransition(x))
            .GroupBy(BuildSceneDirectorVisualDedupKey)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
            .ToList();
        foreach (IGrouping<string, VideoStoryEffectSegment> group in duplicateSdVisualsAfterNormalization)
        {
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "DUPLICATE_SD_VISUAL",
                Message = $"Scene Director visual key {group.Key} still has {group.Count()} copies after normalization."
            });
        }

        // The same overlap rule as NormalizeTransitionWindows, but each transition with any
        // conflict adds a single issue, however many segments overlap it.
        foreach (VideoStoryEffectSegment transition in plan.Segments.Where(VideoStoryRenderContractBuilder.IsTransition).ToList())
        {
            string boundaryKey = VideoStoryRenderContractBuilder.ResolveBoundaryKey(transition);
            bool hasConflicts = plan.Segments.Any(segment => !ReferenceEquals(segment, transition) && HasStrictTransitionWindowOverlap(segment, transition));
            if (hasConflicts)
            {
                report.Issues.Add(new VideoStoryRenderGateIssue
                {
                    Severity = "Error",
                    Code = "TRANSITION_WINDOW_NOT_EXCLUSIVE",
                    Message = "Boundary " + boundaryKey + " still contains overlapping non-transition slices inside the transition window."
                });
            }
        }

        // This is a first value only; ValidateContractParity sets WasBlocked again after the
        // active-path and release-gate issues are added.
        report.WasBlocked = report.ErrorCount > 0;
    }

    /// <summary>
    /// Accepts a carrier whose primary hash matches the segment's single phase key and whose
    /// secondary hash is 0. For example, primary "Node3" and secondary " node3 " match when the
    /// carrier stores the hash of "NODE3" and 0. A blank primary key never matches.
    /// </summary>
    private static bool IsStableNodeCarrierPhaseMatch(
        string? segmentPrimaryPhaseKey,
        string? segmentSecondaryPhaseKey,
        double carrierPrimaryHash,
        double carrierSecondaryHash)
    {
        string primary = NormalizePhaseKeyLocal(segmentPrimaryPhaseKey);
        string secondary = NormalizePhaseKeyLocal(segmentSecondaryPhaseKey);
        if (string.IsNullOrWhiteSpace(primary))
        {
            return false;
        }

        if (!string.Equals(primary, secondary, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return carrierPrimaryHash == StableOrdinalIgnoreCaseHashLocal(primary)
               && carrierSecondaryHash == 0d;
    }

    private static string NormalizePhaseKeyLocal(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Computes a 32-bit FNV-1a hash over the trimmed key upper-cased as a whole, and returns 0 for
    /// a blank key.
    /// </summary>
    private static double StableOrdinalIgnoreCaseHashLocal(string? value)
    {
        string normalized = NormalizePhaseKeyLocal(value).ToUpperInvariant();
        if (normalized.Length == 0)
        {
            return 0d;
        }

        unchecked
        {
            const uint offsetBasis = 2166136261;
            const uint prime = 16777619;
            uint hash = offsetBasis;
            for (int i = 0; i < normalized.Length; i++)
            {
                hash ^= normalized[i];
                hash *= prime;
            }

            return hash;
        }
    }

    /// <summary>
    /// A segment conflicts with a transition only if it reaches more than the epsilon past the
    /// window's start and starts more than the epsilon before its end. For example, with a
    /// transition from 5.000 to 5.500 s, a segment ending at 5.001 s passes, while one from 4.0 to
    /// 5.1 s conflicts.
    /// </summary>
    private static bool HasStrictTransitionWindowOverlap(VideoStoryEffectSegment segment, VideoStoryEffectSegment transition)
    {
        if (segment == null || transition == null)
        {
            return false;
        }

        // Structure-only carriers and non-transition Scene Director visuals may sit inside a
        // transition window without counting as a conflict.
        if (VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(segment))
        {
            return false;
        }

        if (VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment(segment) && !VideoStoryRenderContractBuilder.IsTransition(segment))
        {
            return false;
        }

        if (segment.EndSeconds <= transition.StartSeconds + TransitionOverlapEpsilonSeconds)
        {
            return false;
        }

        if (segment.StartSeconds >= transition.EndSeconds - TransitionOverlapEpsilonSeconds)
        {
            return false;
        }

        return segment.StartSeconds < transition.EndSeconds - TransitionOverlapEpsilonSeconds
            && segment.EndSeconds > transition.StartSeconds + TransitionOverlapEpsilonSeconds;
    }

    private static string BuildSceneDirectorVisualDedupKey(VideoStoryEffectSegment segment)
    {
        if (segment == null)
        {
            return string.Empty;
        }

        // The placeholder keeps the key non-blank when Id is missing, so segments with no Id still
        // group together if the other fields match.
        string eventId = string.IsNullOrWhiteSpace(segment.Id) ? "<missing-event-id>" : segment.Id.Trim();
        // Times are rounded to three decimals and formatted with the invariant culture. For
        // example, 1.2341 and 1.2344 both become 1.234, so they can produce the same key.
        return string.Join("|",
            eventId,
            segment.EffectId ?? string.Empty,
            segment.PrimaryPhaseKey ?? string.Empty,
            segment.SecondaryPhaseKey ?? string.Empty,
            Math.Round(segment.StartSeconds, 3).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            Math.Round(segment.EndSeconds, 3).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            segment.TransitionPurposeSummary ?? string.Empty);
    }

    /// <summary>
    /// Matches only Scene Director visual segments whose purpose equals one of six fixed labels.
    /// The comparison ignores case but does not trim, so "Point cue " with a trailing space is not
    /// a helper.
    /// </summary>
    private static bool IsEditorHelperVisualSegment(VideoStoryEffectSegment segment)
    {
        if (segment == null || !VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment(segment))
        {
            return false;
        }

        string purpose = segment.TransitionPurposeSummary ?? string.Empty;
        return string.Equals(purpose, "Point event", StringComparison.OrdinalIgnoreCase)
            || string.Equals(purpose, "Radius event", StringComparison.OrdinalIgnoreCase)
            || string.Equals(purpose, "Area event", StringComparison.OrdinalIgnoreCase)
            || string.Equals(purpose, "Point cue", StringComparison.OrdinalIgnoreCase)
            || string.Equals(purpose, "Circle cue", StringComparison.OrdinalIgnoreCase)
            || string.Equals(purpose, "Area cue", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any key that begins with Start, Mid or End, ignoring case, counts as legacy. For example,
    /// "Ending" and "midpoint" both match, while a blank key never does.
    /// </summary>
    private static bool HasLegacyRepresentativePhaseKey(string? phaseKey)
    {
        if (string.IsNullOrWhiteSpace(phaseKey))
        {
            return false;
        }

        return phaseKey.StartsWith("Start", StringComparison.OrdinalIgnoreCase)
            || phaseKey.StartsWith("Mid", StringComparison.OrdinalIgnoreCase)
            || phaseKey.StartsWith("Middle", StringComparison.OrdinalIgnoreCase)
            || phaseKey.StartsWith("End", StringComparison.OrdinalIgnoreCase);
    }

    private static void SplitSegmentAwayFromWindow(
        VideoStoryEffectPlan plan,
        VideoStoryEffectSegment segment,
        double blockStart,
        double blockEnd,
        VideoStoryRenderGateReport report,
        string boundaryKey)
    {
        plan.Segments.Remove(segment);
        bool leftAdded = TryAddClipped(plan, segment, segment.StartSeconds, Math.Min(segment.EndSeconds, blockStart));
        bool rightAdded = TryAddClipped(plan, segment, Math.Max(segment.StartSeconds, blockEnd), segment.EndSeconds);

        report.WasNormalized = true;
        report.NormalizedCount++;

        if (!leftAdded && !rightAdded)
        {
            report.Actions.Add("Removed " + segment.Id + " from transition window " + boundaryKey);
        }
        else
        {
            report.Actions.Add("Trimmed " + segment.Id + " around transition window " + boundaryKey);
        }
    }

    private static bool TryAddClipped(VideoStoryEffectPlan plan, VideoStoryEffectSegment source, double start, double end)
    {
        if (end - start < MinimumStableSliceSeconds)
        {
            return false;
        }

        VideoStoryEffectSegment segment = source.CloneClipped(start, end);
        segment.Id = Guid.NewGuid().ToString("N");
        if (segment.EndSeconds <= segment.StartSeconds + 0.0001d)
        {
            return false;
        }

        plan.Add(segment);
        return true;
    }

    /// <summary>
    /// A null contract or null list counts as zero. The summary string reads all of its remaining
    /// figures from the after contract.
    /// </summary>
    private static void PopulateContractReport(
        VideoStoryRenderContract? before,
        VideoStoryRenderContract? after,
        VideoStoryRenderGateReport report)
    {
        report.BeforeSegmentCount = before?.Segments?.Count ?? 0;
        report.AfterSegmentCount = after?.Segments?.Count ?? 0;
        report.BeforeBoundaryCount = before?.Boundaries?.Count ?? 0;
        report.AfterBoundaryCount = after?.Boundaries?.Count ?? 0;
        report.ContractSummary =
            $"BeforeSeg={report.BeforeSegmentCount}; AfterSeg={report.AfterSegmentCount}; " +
            $"BeforeBoundary={report.BeforeBoundaryCount}; AfterBoundary={report.AfterBoundaryCount}; " +
            $"Projected={after?.ProjectedRenderEventCount ?? 0}; Visuals={after?.SceneDirectorVisualCount ?? 0}; " +
            $"Carriers={after?.StructureCarrierCount ?? 0}; Transitions={after?.TransitionCount ?? 0}";
    }

    /// <summary>
    /// Compares what the story says it projected with what survived into the after contract. It
    /// sets ContractParityState, and on every path it finishes by recomputing WasBlocked from all
    /// the errors counted so far.
    /// </summary>
    private static void ValidateContractParity(
        VideoStoryCardData? story,
        VideoStoryEffectPlan? plan,
        VideoStoryRenderContract? before,
        VideoStoryRenderContract? after,
        VideoStoryRenderGateReport report)
    {
        // Any PlanSource containing "RENDER", ignoring case, qualifies. For example, "PreRender"
        // does, while a null or blank source does not.
        bool renderPlanSafe(VideoStoryEffectPlan? candidatePlan) =>
            candidatePlan != null &&
            !string.IsNullOrWhiteSpace(candidatePlan.PlanSource) &&
            candidatePlan.PlanSource.Contains("RENDER", StringComparison.OrdinalIgnoreCase);

        bool projectedPlanAttached = story?.SceneDirectorProjectedPlan != null;
        bool renderOverrideEnabled = story?.SceneDirectorRenderOverrideEnabled == true;
        int projectedRenderEventCount = after?.ProjectedRenderEventCount ?? 0;
        int visualCount = after?.SceneDirectorVisualCount ?? 0;
        int carrierCount = after?.StructureCarrierCount ?? 0;
        int transitionCount = after?.TransitionCount ?? 0;

        // The parity states form a ladder, and the first state that applies wins. Without an
        // override or a projected plan, the Hook-only path is accepted with no issue of its own,
        // and WasBlocked is recomputed from the errors found so far.
        if (!renderOverrideEnabled && !projectedPlanAttached)
        {
            report.ContractParityState = "HookOnly";
            report.WasBlocked = report.ErrorCount > 0;
            return;
        }

        // A missing projected plan is an error only for a plan whose source qualifies above;
        // otherwise it is a warning, and the ladder stops here.
        if (renderOverrideEnabled && !projectedPlanAttached)
        {
            report.ContractParityState = "ProjectedPlanMissing";
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = renderPlanSafe(plan) ? "Error" : "Warning",
                Code = "SCENEDIRECTOR_PROJECTED_PLAN_MISSING",
                Message = "Scene Director render override is enabled, but no projected plan is attached to the card."
            });
            report.WasBlocked = report.ErrorCount > 0;
            return;
        }

        // This point is reached only with a projected plan attached. An empty projection is an
        // error under the override and a warning without it.
        if (projectedRenderEventCount <= 0)
        {
            report.ContractParityState = "ProjectedPlanEmpty";
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = renderOverrideEnabled ? "Error" : "Warning",
                Code = "SCENEDIRECTOR_PROJECTED_PLAN_EMPTY",
                Message = "Scene Director projected plan exists, but it contains no render events."
            });
            report.WasBlocked = report.ErrorCount > 0;
            return;
        }

        // The first matching branch wins. For example, 3 projected events with 0 visuals, 2
        // transitions and 4 carriers give StructureOnlyLeak. With 2 visuals and 0 carriers the
        // result is StructureCarrierMissing.
        if (visualCount == 0 && transitionCount == 0)
        {
            report.ContractParityState = "ProjectedPlanDropped";
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "SCENEDIRECTOR_PROJECTED_PLAN_DROPPED",
                Message = $"Projected plan contains {projectedRenderEventCount} render event(s), but no Scene Director visuals or transitions survived into the final render contract."
            });
        }
        else if (visualCount == 0 && carrierCount > 0)
        {
            report.ContractParityState = "StructureOnlyLeak";
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "SCENEDIRECTOR_STRUCTURE_ONLY_LEAK",
                Message = $"Projected plan contains {projectedRenderEventCount} render event(s), but the final render contract only kept structure carriers ({carrierCount}) without visible Scene Director materialization."
            });
        }
        else if (carrierCount == 0)
        {
            report.ContractParityState = "StructureCarrierMissing";
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Error",
                Code = "SCENEDIRECTOR_STRUCTURE_CARRIER_MISSING",
                Message = $"Projected plan contains {projectedRenderEventCount} render event(s), but the final render contract has zero structure carriers. This would allow source fallback between Scene Director events and can corrupt source order."
            });
        }
        else
        {
            report.ContractParityState = "ProjectedActive";
        }

        // Both metadata checks run for every state that reaches this point, including
        // ProjectedActive, and they only add warnings.
        if (after.ProjectedPlanAvailable && string.IsNullOrWhiteSpace(after.ProjectionSummary))
        {
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Warning",
                Code = "SCENEDIRECTOR_PROJECTION_SUMMARY_EMPTY",
                Message = "Projected plan is attached, but SceneDirectorProjectionSummary is empty. Diagnostics will be weaker than expected."
            });
        }

        if (after.ProjectedPlanAvailable && after.ProjectedTimelineRevision <= 0)
        {
            report.Issues.Add(new VideoStoryRenderGateIssue
            {
                Severity = "Warning",
                Code = "SCENEDIRECTOR_PROJECTION_REVISION_EMPTY",
                Message = "Projected plan is attached, but TimelineRevision is not populated. Recovery and parity diagnostics may drift."
            });
        }

        report.WasBlocked = report.ErrorCount > 0;
    }

    /// <summary>
    /// A blank next value leaves the current string unchanged, with null becoming empty. Otherwise
    /// next is appended after "; " unless it already appears as an ordinal substring. For example,
    /// "RenderGateErrors=1" is not added to "X; RenderGateErrors=10".
    /// </summary>
    private static string AppendSummary(string? current, string? next)
    {
        if (string.IsNullOrWhiteSpace(next))
        {
            return current ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(current))
        {
            return next;
        }

        return current.Contains(next, StringComparison.Ordinal)
            ? current
            : current + "; " + next;
    }

    /// <summary>
    /// Uses the same FNV-1a scheme as StableOrdinalIgnoreCaseHashLocal, but upper-cases each
    /// character and does not trim. A key with surrounding spaces hashes differently here than in
    /// that method, which affects which of the two carrier matches in ValidatePlan can succeed.
    /// </summary>
    internal static double StableOrdinalIgnoreCaseHash(string? value)
    {
        // A null or whitespace-only key hashes to 0, the same value that a missing carrier hash
        // reads as.
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0d;
        }

        unchecked
        {
            uint hash = 2166136261;
            for (int i = 0; i < value.Length; i++)
            {
                hash ^= char.ToUpperInvariant(value[i]);
                hash *= 16777619;
            }

            return hash;
        }
    }
}
