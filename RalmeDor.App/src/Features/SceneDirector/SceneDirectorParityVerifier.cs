/*
 * Compares three sets of Scene Director event ids for one session: the enabled visible events, the
 * render events of the projected plan, and the render events of the committed plan. Set
 * differences between them, repeated event signatures, inverted start and end times and Obdemex
 * ownership each produce a count. The counts decide one parity flag and a message, and are all
 * returned in a summary record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorParityVerifier
{
    public SceneDirectorParitySummary Build(SceneDirectorSessionController sessionController)
    {
        var liveEventIds = new HashSet<Guid>(
            sessionController.GetVisibleEvents()
                .Where(x => x.IsEnabled)
                .Select(x => x.EventId));

        var projectedEvents = sessionController.SessionState.ProjectedPlan.RenderEvents.ToList();
        var projectedEventIds = new HashSet<Guid>(projectedEvents.Select(x => x.EventId));

        // Takes the committed snapshot's plan first, then the active story's plan, then an empty
        // list. With neither plan present, every projected id counts as missing from the committed
        // set.
        var committedEvents = (sessionController.SessionState.CommittedSnapshot?.CommittedProjectedPlan
            ?? sessionController.ActiveStoryData?.SceneDirectorProjectedPlan)
            ?.RenderEvents
            ?.ToList()
            ?? new List<SceneDirectorEventBase>();
        var committedEventIds = new HashSet<Guid>(committedEvents.Select(x => x.EventId));

        // Each count is a set difference of ids, so an id repeated within one list counts once.
        // For example, live {A,B} against projected {B,C} gives 1 missing and 1 extra.
        var liveMissingInProjection = liveEventIds.Except(projectedEventIds).Count();
        var liveExtraProjectionItems = projectedEventIds.Except(liveEventIds).Count();
        // Counts projected ids that are absent from the committed set; the next line counts the
        // reverse.
        var committedMissingInProjection = projectedEventIds.Except(committedEventIds).Count();
        var projectedExtraVersusCommitted = committedEventIds.Except(projectedEventIds).Count();
        var stateDriftCount = liveMissingInProjection + committedMissingInProjection;
        var usingSceneDirectorVisuals = sessionController.ActiveStoryData?.SceneDirectorRenderOverrideEnabled ?? false;
        var activeVisualOwnershipSummary = usingSceneDirectorVisuals
            ? "Hook timing + structure, Scene Director visuals"
            : "Hook visuals";
        // Each group of identical signatures adds its size minus one, so three identical events
        // add 2. The signature includes the event id, so only events that share an id can group
        // together.
        var duplicateProjectionCount = projectedEvents
            .GroupBy(BuildSignature)
            .Where(x => x.Count() > 1)
            .Sum(x => x.Count() - 1);
        var invalidTimingCount = projectedEvents.Count(x => x.EndTimeSeconds < x.StartTimeSeconds);
        // A Obdemex-sourced item counts as drift unless its ownership is None or Disabled.
        var ownerDriftCount = projectedEvents.Count(x =>
            x.Source == SceneDirectorEventSource.Obdemex &&
            x.OwnershipState != SceneDirectorOwnershipState.None &&
            x.OwnershipState != SceneDirectorOwnershipState.Disabled);

        // Any nonzero check fails parity; the two extra counts are summed into one figure for the
        // summary.
        var matches = stateDriftCount == 0 &&
                      liveExtraProjectionItems + projectedExtraVersusCommitted == 0 &&
                      duplicateProjectionCount == 0 &&
                      invalidTimingCount == 0 &&
                      ownerDriftCount == 0;
        // When parity holds, the message depends on which side owns the visuals; otherwise it
        // lists the individual drift counts.
        var message = matches
            ? usingSceneDirectorVisuals
                ? $"Render parity looks stable. Scene Director visuals are aligned with the current timeline and the committed projection while Hook keeps only timing and structure. {projectedEventIds.Count} projected item(s)."
                : $"Render parity looks stable. Hook visuals remain active until apply. {projectedEventIds.Count} projected item(s)."
            : $"Render parity drift detected. Live missing {liveMissingInProjection}, live extra {liveExtraProjectionItems}, committed missing {committedMissingInProjection}, committed extra {projectedExtraVersusCommitted}, duplicate projection items {duplicateProjectionCount}, owner drift {ownerDriftCount}. Current owner summary: {activeVisualOwnershipSummary}.";

        return new SceneDirectorParitySummary(
            matches,
            projectedEventIds.Count,
            stateDriftCount,
            liveExtraProjectionItems + projectedExtraVersusCommitted,
            usingSceneDirectorVisuals,
            activeVisualOwnershipSummary,
            message,
            duplicateProjectionCount,
            invalidTimingCount,
            ownerDriftCount);
    }

    /// <summary>
    /// Times are rounded to three decimals before formatting, so 2.0001 and 2.0004 both become
    /// 2.000 and compare equal.
    /// </summary>
    private static string BuildSignature(SceneDirectorEventBase evt)
    {
        return string.Join("|",
            evt.EventId,
            evt.Kind,
            evt.MediaUnitId ?? string.Empty,
            Math.Round(evt.StartTimeSeconds, 3).ToString("F3"),
            Math.Round(evt.EndTimeSeconds, 3).ToString("F3"),
            evt.Source,
            evt.OwnershipState,
            evt.IsEnabled ? "1" : "0");
    }
}
