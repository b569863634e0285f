/*
 * Counts anomalies in a session's authored timeline and in its projected render plan, and packs
 * the counts into one report. Analyze copies the events, targets and render events into lists,
 * treating a null timeline or plan as empty, and passes them to private counters. Events are
 * compared by a text signature and a target id, both derived from the event subtype.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorStressHarness
{
    public SceneDirectorStressReport Analyze(SceneDirectorSessionController sessionController)
    {
        var timeline = sessionController.ActiveTimeline;
        var plan = sessionController.SessionState.ProjectedPlan;
        // A negative total becomes 0, so with no duration any event ending more than 0.001 s after
        // zero counts as invalid.
        var totalDuration = Math.Max(0d, sessionController.SessionState.TotalDurationSeconds);
        var events = timeline?.Events?.ToList() ?? new List<SceneDirectorEventBase>();
        var targets = timeline?.Targets?.ToList() ?? new List<SceneDirectorTargetBinding>();
        var renderEvents = plan?.RenderEvents?.ToList() ?? new List<SceneDirectorEventBase>();

        // Only the extra copies count: three events sharing one signature add 2.
        var duplicateEvents = CountDuplicateSignatures(events);
        var duplicateRenderEvents = CountDuplicateSignatures(renderEvents);
        var tinyEvents = events.Count(x => x.DurationSeconds <= 0.12d);
        var tinyRenderEvents = renderEvents.Count(x => x.DurationSeconds <= 0.12d);
        var disabledRenderEvents = renderEvents.Count(x => !x.IsEnabled);
        // An event is invalid if it starts before 0, ends more than 0.001 s past the total, or
        // ends before it starts; with a 10 s total, an end of 10.0005 still passes.
        var invalidEvents = events.Count(x => x.StartTimeSeconds < 0d || x.EndTimeSeconds > totalDuration + 0.001d || x.EndTimeSeconds < x.StartTimeSeconds);
        var invalidRenderEvents = renderEvents.Count(x => x.StartTimeSeconds < 0d || x.EndTimeSeconds > totalDuration + 0.001d || x.EndTimeSeconds < x.StartTimeSeconds);
        // A target is an orphan when no authored event points to its id; render events are not
        // checked.
        var orphanTargets = targets.Count(x => !events.Any(evt => GetTargetId(evt) == x.TargetId));
        var overlapConflicts = CountTargetOverlaps(events);
        var sourceConflictSegments = CountSourceMixedSegments(renderEvents);
        var generatedWhileLocked = renderEvents.Count(x => x.Source == SceneDirectorEventSource.Generated &&
                                                            x.OwnershipState != SceneDirectorOwnershipState.AutoOwned &&
                                                            x.OwnershipState != SceneDirectorOwnershipState.OverlapOwned);

        return new SceneDirectorStressReport(
            events.Count,
            renderEvents.Count,
            duplicateEvents,
            duplicateRenderEvents,
            tinyEvents,
            tinyRenderEvents,
            disabledRenderEvents,
            invalidEvents,
            overlapConflicts,
            orphanTargets,
            invalidRenderEvents,
            sourceConflictSegments,
            generatedWhileLocked);
    }

    private static int CountDuplicateSignatures(IEnumerable<SceneDirectorEventBase> events)
    {
        return events
            .GroupBy(BuildSignature)
            .Where(x => x.Count() > 1)
            .Sum(x => x.Count() - 1);
    }

    private static int CountTargetOverlaps(IReadOnlyList<SceneDirectorEventBase> events)
    {
        var count = 0;
        // Only local effect and behavior events carry a target, so all other kinds are skipped.
        var grouped = events.Where(x => GetTargetId(x).HasValue).GroupBy(x => GetTargetId(x)!.Value);
        foreach (var group in grouped)
        {
            // After sorting by start and then by end, each event is compared only with its
            // predecessor. A long event [0,10] over [1,2], [3,4] and [5,6] therefore counts 1
            // overlap, not 3. A start within 0.001 s of the previous end does not count.
            var ordered = group.OrderBy(x => x.StartTimeSeconds).ThenBy(x => x.EndTimeSeconds).ToList();
            for (var index = 1; index < ordered.Count; index++)
            {
                if (ordered[index].StartTimeSeconds < ordered[index - 1].EndTimeSeconds - 0.001d)
                    count++;
            }
        }

        return count;
    }

    private static int CountSourceMixedSegments(IReadOnlyList<SceneDirectorEventBase> renderEvents)
    {
        // Render events with the same start, end (both rounded to milliseconds) and media unit
        // form a segment, and a segment counts once if its events come from more than one source.
        return renderEvents
            .GroupBy(x => $"{Math.Round(x.StartTimeSeconds, 3):F3}|{Math.Round(x.EndTimeSeconds, 3):F3}|{x.MediaUnitId ?? string.Empty}")
            .Count(x => x.Select(evt => evt.Source).Distinct().Count() > 1);
    }

    /// <summary>
    /// Two events share a signature only if their kind, source, media unit, target, subtype fields,
    /// millisecond-rounded times, stack order and enabled state all agree.
    /// </summary>
    private static string BuildSignature(SceneDirectorEventBase evt)
    {
        var targetKey = GetTargetId(evt)?.ToString("D") ?? string.Empty;
        var semanticKey = evt switch
        {
            SceneDirectorLocalEffectEvent local => $"L:{local.EffectId}:{local.ToyId}:{local.BehaviorId}",
            SceneDirectorBehaviorEvent behavior => $"B:{behavior.BehaviorId}:{behavior.Category}",
            SceneDirectorTransitionEvent transition => $"T:{transition.TransitionEffectId}:{transition.Placement}:{transition.BoundaryStartMediaUnitId}:{transition.BoundaryEndMediaUnitId}",
            _ => evt.Kind.ToString()
        };

        return string.Join("|",
            evt.Kind,
            evt.Source,
            evt.MediaUnitId ?? string.Empty,
            targetKey,
            semanticKey,
            Math.Round(evt.StartTimeSeconds, 3).ToString("F3"),
            Math.Round(evt.EndTimeSeconds, 3).ToString("F3"),
            evt.StackOrder,
            evt.IsEnabled ? "1" : "0");
    }

    private static Guid? GetTargetId(SceneDirectorEventBase evt)
    {
        return evt switch
        {
            SceneDirectorLocalEffectEvent local => local.TargetBinding?.TargetId,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding?.TargetId,
            _ => null
        };
    }
}
