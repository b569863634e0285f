/*
 * Sorts Scene Director effect segments into a timeline without conflicts, and picks one transition
 * per scene boundary for rendering. NormalizePreparedSegments walks the candidates in a fixed
 * order and builds an accepted list. For each candidate it calls ResolveTransitionConflicts or
 * ResolveVisualConflicts, and these can trim or remove entries that were accepted earlier. Segment
 * objects are changed in place, so the callers' segment instances carry the clamped and trimmed
 * times. NormalizePreparedSegmentsForRender and EnforceTransitionReplaceWindow use
 * BuildTransitionBoundaryKey to collapse transitions that share a boundary.
 * CompareTransitionCandidates decides which one survives.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Services;
using RalmeDor.Core.Models;
namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    internal static partial class SceneDirectorPlanOverlayService
    {
        /// <summary>
        /// Returns a new list of the surviving pairs. Pairs with a null event or segment are
        /// dropped, and the remaining segment instances are clamped and trimmed in place.
        /// </summary>
        private static List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> NormalizePreparedSegments(
            List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> preparedSegments)
        {
            // Within one start time, transitions come first and longer segments before shorter
            // ones, so visuals are later trimmed around transitions that are already placed.
            // Changing this order changes which segment wins a conflict.
            var ordered = preparedSegments
                .Where(x => x.Event != null && x.Segment != null)
                .OrderBy(x => x.Segment.StartSeconds)
                .ThenBy(x => IsTransitionSegment(x.Segment) ? 0 : 1)
                .ThenByDescending(x => GetSegmentDurationSeconds(x.Segment))
                .ThenBy(x => x.Event.StackOrder)
                .ThenBy(x => x.Event.EventId)
                .ToList();

            List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> accepted = new();
            foreach ((RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase evt, VideoStoryEffectSegment candidate) in ordered)
            {
                if (evt == null || candidate == null)
                {
                    continue;
                }

                // Clamps to a non-negative, non-inverted range. For example, -0.3..0.02 becomes
                // 0..0.02, which is then discarded by the 0.05 s minimum below.
                candidate.StartSeconds = System.Math.Max(0d, candidate.StartSeconds);
                candidate.EndSeconds = System.Math.Max(candidate.StartSeconds, candidate.EndSeconds);
                if (GetSegmentDurationSeconds(candidate) < 0.05)
                {
                    continue;
                }

                // Both resolvers use a 0.06 s proximity guard and a 0.22 s minimum for a stable
                // visual. They may also change or remove entries already in accepted.
                bool keep = IsTransitionSegment(candidate)
                    ? ResolveTransitionConflicts(accepted, candidate, 0.06d, 0.22d)
                    : ResolveVisualConflicts(accepted, evt, candidate, 0.06d, 0.22d);
                if (!keep)
                {
                    continue;
                }

                accepted.Add((evt, candidate));
            }

            // The final order repeats the processing order but drops the duration tiebreak, so
            // equal-start segments of the same kind are ordered by stack order and then by event
            // id.
            return accepted
                .OrderBy(x => x.Segment.StartSeconds)
                .ThenBy(x => IsTransitionSegment(x.Segment) ? 0 : 1)
                .ThenBy(x => x.Event.StackOrder)
                .ThenBy(x => x.Event.EventId)
                .ToList();
        }

        /// <summary>
        /// Returns true when the candidate transition should be accepted. Nearby accepted
        /// transitions are either allowed to win, or removed. Nearby accepted visuals are trimmed
        /// away from the transition window, or removed when too little of them would remain.
        /// </summary>
        private static bool ResolveTransitionConflicts(
            List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> accepted,
            VideoStoryEffectSegment current,
            double transitionGuardSeconds,
            double minimumStableVisualSeconds)
        {
            // Walks backwards so that RemoveAt(i) does not shift entries that are still to be
            // visited.
            for (int i = accepted.Count - 1; i >= 0; i--)
            {
                VideoStoryEffectSegment other = accepted[i].Segment;
                // The guard widens the check to neighbours that end or start within
                // transitionGuardSeconds of the candidate, not only to true overlaps.
                if (other == null || !SegmentsOverlapOrTouchWithin(other, current, transitionGuardSeconds))
                {
                    continue;
                }

                if (IsTransitionSegment(other))
                {
                    bool sameCarrier = HasSameCarrierRoute(other, current);
                    bool sameEffect = string.Equals(other.EffectId ?? string.Empty, current.EffectId ?? string.Empty, System.StringComparison.OrdinalIgnoreCase);
                    // A duplicate on the same route and effect survives only if it is longer by
                    // more than the epsilon. Near-equal lengths favour the newer candidate.
                    if (sameCarrier && sameEffect)
                    {
                        if (GetSegmentDurationSeconds(other) > GetSegmentDurationSeconds(current) + TransitionBoundaryEpsilonSeconds)
                        {
                            return false;
                        }
                        accepted.RemoveAt(i);
                        continue;
                    }

                    // A different transition nearby wins if it is at least as long. Example: an
                    // accepted 3.0–3.5 (0.5 s) against a candidate 3.4–3.6 (0.2 s) rejects the
                    // candidate.
                    if (GetSegmentDurationSeconds(other) >= GetSegmentDurationSeconds(current))
                    {
                        return false;
                    }

                    accepted.RemoveAt(i);
                    continue;
                }

                // Visuals within the guard that do not actually overlap are left untouched, but
                // they are still removed if shorter than the stable minimum. This can hit local or
                // behaviour effects that were accepted with only 0.05 s.
                if (!TryTrimSegmentAwayFromWindow(other, current.StartSeconds, current.EndSeconds, minimumStableVisualSeconds))
                {
                    accepted.RemoveAt(i);
                }
            }

            return GetSegmentDurationSeconds(current) >= 0.05d;
        }

        /// <summary>
        /// Returns true when the candidate visual can be added, possibly after its own start or end
        /// has been trimmed. Already accepted visuals are never changed here. Only the candidate
        /// yields or is rejected.
        /// </summary>
        private static bool ResolveVisualConflicts(
            List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> accepted,
            RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase currentSceneEvent,
            VideoStoryEffectSegment current,
            double transitionGuardSeconds,
            double minimumStableVisualSeconds)
        {
            if (GetSegmentDurationSeconds(current) < 0.05d)
            {
                return false;
            }

            // Local effect and behaviour events skip every overlap rule and need only the 0.05 s
            // minimum duration.
            if (currentSceneEvent is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent
                || currentSceneEvent is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorBehaviorEvent)
            {
                return true;
            }

            // A short visual next to a transition whose route differs from its own is dropped,
            // rather than left as a brief flash across the ownership change.
            if (GetSegmentDurationSeconds(current) < minimumStableVisualSeconds && HasNearTransitionOwnershipShift(accepted, current, transitionGuardSeconds))
            {
                return false;
            }

            // The guard is 0 here, so only overlapping or exactly touching segments are
            // considered. Trims can build up across several accepted entries.
            for (int i = accepted.Count - 1; i >= 0; i--)
            {
                VideoStoryEffectSegment other = accepted[i].Segment;
                if (other == null || !SegmentsOverlapOrTouchWithin(other, current, 0d))
                {
                    continue;
                }

                if (IsTransitionSegment(other))
                {
                    // The candidate yields to transitions, and the side left longer is kept. If
                    // neither side reaches the stable minimum, the candidate is rejected.
                    if (!TryTrimSegmentAwayFromWindow(current, other.StartSeconds, other.EndSeconds, minimumStableVisualSeconds))
                    {
                        return false;
                    }
                    continue;
                }

                if (!HasSameCarrierRoute(other, current))
                {
                    // A visual on a different route cannot share time with the candidate, so the
                    // candidate is trimmed to avoid it.
                    if (!TryTrimSegmentAwayFromWindow(current, other.StartSeconds, other.EndSeconds, minimumStableVisualSeconds))
                    {
                        return false;
                    }
                    continue;
                }

                // On the same route, overlap is allowed unless the existing segment spans the
                // candidate (within the epsilon) and is at least as long. Partial overlaps on the
                // same route pass.
                bool existingCoversCandidate = other.StartSeconds <= current.StartSeconds + TransitionBoundaryEpsilonSeconds
                    && other.EndSeconds >= current.EndSeconds - TransitionBoundaryEpsilonSeconds;
                if (existingCoversCandidate && GetSegmentDurationSeconds(other) >= GetSegmentDurationSeconds(current))
                {
                    return false;
                }
            }

            // Rechecked after the trims, because they can shrink the candidate below the 0.22 s
            // stable minimum.
            return GetSegmentDurationSeconds(current) >= minimumStableVisualSeconds;
        }

        /// <summary>
        /// True when any accepted transition within the guard of current runs on a different phase
        /// route than current.
        /// </summary>
        private static bool HasNearTransitionOwnershipShift(
            List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> accepted,
            VideoStoryEffectSegment current,
            double transitionGuardSeconds)
        {
            foreach (VideoStoryEffectSegment other in accepted.Select(x => x.Segment))
            {
                if (other == null || !IsTransitionSegment(other) || !SegmentsOverlapOrTouchWithin(other, current, transitionGuardSeconds))
                {
                    continue;
                }

                if (!HasSameCarrierRoute(other, current))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cuts the segment down to its longer side outside [blockStart, blockEnd], and returns
        /// whether what remains is long enough. The segment is only changed when true is returned.
        /// Example: segment 2.0–5.0 with block 2.8–3.2 gives before 0.8 and after 1.8, so Start
        /// becomes 3.2.
        /// </summary>
        private static bool TryTrimSegmentAwayFromWindow(
            VideoStoryEffectSegment segment,
            double blockStart,
            double blockEnd,
            double minimumStableVisualSeconds)
        {
            if (segment == null)
            {
                return false;
            }

            // No overlap, so nothing is trimmed. The result reports only whether the segment is
            // long enough to keep.
            if (segment.EndSeconds <= blockStart || segment.StartSeconds >= blockEnd)
            {
                return GetSegmentDurationSeconds(segment) >= minimumStableVisualSeconds;
            }

            double beforeDuration = System.Math.Max(0d, blockStart - segment.StartSeconds);
            double afterDuration = System.Math.Max(0d, segment.EndSeconds - blockEnd);
            // When both sides are equal, the leading side is kept and the end is cut at
            // blockStart.
            if (beforeDuration >= afterDuration && beforeDuration >= minimumStableVisualSeconds)
            {
                segment.EndSeconds = blockStart;
                return true;
            }

            if (afterDuration > beforeDuration && afterDuration >= minimumStableVisualSeconds)
            {
                segment.StartSeconds = blockEnd;
                return true;
            }

            // Neither side reaches the minimum. An example is a segment inside the block, or
            // 2.0–2.1 against a block from 2.05, which leaves a 0.05 s front and no tail.
            return false;
        }

        /// <summary>
        /// True when the segments overlap, or when the gap between them is at most guardSeconds.
        /// With a guard of 0, exactly touching segments (end == start) still count.
        /// </summary>
        private static bool SegmentsOverlapOrTouchWithin(
            VideoStoryEffectSegment left,
            VideoStoryEffectSegment right,
            double guardSeconds)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (left.Overlaps(right.StartSeconds, right.EndSeconds) || right.Overlaps(left.StartSeconds, left.EndSeconds))
            {
                return true;
            }

            // Example: left ends at 4.0 and right starts at 4.05, so the gap is 0.05. That passes
            // a 0.06 guard but fails a guard of 0.
            double gap = left.EndSeconds <= right.StartSeconds
                ? right.StartSeconds - left.EndSeconds
                : right.EndSeconds <= left.StartSeconds
                    ? left.StartSeconds - right.EndSeconds
                    : 0d;
            return gap <= guardSeconds;
        }

        /// <summary>
        /// Compares both phase keys without regard to case, treating null as empty. Two segments
        /// with no phase keys therefore count as the same route.
        /// </summary>
        private static bool HasSameCarrierRoute(VideoStoryEffectSegment left, VideoStoryEffectSegment right)
        {
            return string.Equals(left?.PrimaryPhaseKey ?? string.Empty, right?.PrimaryPhaseKey ?? string.Empty, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(left?.SecondaryPhaseKey ?? string.Empty, right?.SecondaryPhaseKey ?? string.Empty, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Either the role flag or the effect catalog is enough to mark a segment as a transition.
        /// </summary>
        private static bool IsTransitionSegment(VideoStoryEffectSegment segment)
        {
            if (segment == null)
            {
                return false;
            }

            return segment.Role == VideoStoryEffectRole.Transition || VideoStoryEffectCatalog.IsTransition(segment.EffectId);
        }

        /// <summary>
        /// Clamped at 0, so inverted ranges and null segments both read as zero length.
        /// </summary>
        private static double GetSegmentDurationSeconds(VideoStoryEffectSegment segment)
        {
            return segment == null ? 0d : System.Math.Max(0d, segment.EndSeconds - segment.StartSeconds);
        }

        /// <summary>
        /// In render mode, logs at Information level with the residual hook count and the summary.
        /// In preview mode, logs at Debug level and leaves those two values out.
        /// </summary>
        private static void WriteApplyTelemetry(
            bool renderPlan,
            string projectionSource,
            int projectionEvents,
            int injected,
            int removedOverlap,
            int removedResidual,
            int removedInjected,
            int revision,
            string summary)
        {
            if (renderPlan)
            {
                Log.Information(
                    "[SCENE_DIRECTOR_RENDER_PROJECTION_APPLIED] Mode={Mode} ProjectionSource={ProjectionSource} ProjectionEvents={ProjectionEvents} Injected={Injected} RemovedOverlap={RemovedOverlap} ResidualHookSegmentsRemoved={ResidualHookSegmentsRemoved} ExistingInjectedRemoved={ExistingInjectedRemoved} Revision={Revision} Summary={Summary}",
                    "RENDER",
                    projectionSource,
                    projectionEvents,
                    injected,
                    removedOverlap,
                    removedResidual,
                    removedInjected,
                    revision,
                    summary);
                return;
            }

            Log.Debug(
                "[SCENE_DIRECTOR_PREVIEW_PROJECTION_APPLIED] ProjectionSource={ProjectionSource} ProjectionEvents={ProjectionEvents} Injected={Injected} RemovedOverlap={RemovedOverlap} ExistingInjectedRemoved={ExistingInjectedRemoved} Revision={Revision}",
                projectionSource,
                projectionEvents,
                injected,
                removedOverlap,
                removedInjected,
                revision);
        }

        /// <summary>
        /// Keeps one transition per boundary key, picked by CompareTransitionCandidates.
        /// Transitions without a usable key are kept alongside the non-transition segments. A null
        /// input gives a new empty list, and an empty input is returned as the same instance.
        /// </summary>
        private static List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> NormalizePreparedSegmentsForRender(
            List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> preparedSegments)
        {
            if (preparedSegments == null || preparedSegments.Count == 0)
            {
                return preparedSegments ?? new List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>();
            }

            var preferredTransitionsByBoundary = new Dictionary<string, (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>(System.StringComparer.OrdinalIgnoreCase);
            var nonTransitionSegments = new List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>();

            foreach ((RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment) item in preparedSegments)
            {
                if (item.Event is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent transitionEvent)
                {
                    nonTransitionSegments.Add(item);
                    continue;
                }

                // The event is passed in so that its boundary phase keys can fill in when the
                // segment lacks them.
                string boundaryKey = BuildTransitionBoundaryKey(item.Segment, transitionEvent);
                if (string.IsNullOrWhiteSpace(boundaryKey))
                {
                    nonTransitionSegments.Add(item);
                    continue;
                }

                if (!preferredTransitionsByBoundary.TryGetValue(boundaryKey, out var existing))
                {
                    preferredTransitionsByBoundary[boundaryKey] = item;
                    continue;
                }

                // The newcomer replaces the stored one only when strictly preferred. On a tie the
                // first one seen keeps the boundary.
                if (CompareTransitionCandidates(item, existing) > 0)
                {
                    Log.Warning(
                        "[SD_TRANSITION_RENDER_SKIPPED_DUPLICATE_BOUNDARY] Boundary={Boundary} SkippedEvent={SkippedEvent} WinnerEvent={WinnerEvent} Reason=OnlyOneTransitionPerBoundary",
                        boundaryKey,
                        existing.Event.EventId,
                        item.Event.EventId);
                    preferredTransitionsByBoundary[boundaryKey] = item;
                    continue;
                }

                Log.Warning(
                    "[SD_TRANSITION_RENDER_SKIPPED_DUPLICATE_BOUNDARY] Boundary={Boundary} SkippedEvent={SkippedEvent} WinnerEvent={WinnerEvent} Reason=OnlyOneTransitionPerBoundary",
                    boundaryKey,
                    item.Event.EventId,
                    existing.Event.EventId);
            }

            // The dictionary's value order is not relied on, because the sort below sets the final
            // order.
            List<(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> finalSegments = new(
                preferredTransitionsByBoundary.Values.Concat(nonTransitionSegments));
            // Events whose Kind is Transition sort ahead of all others, including transition
            // events that were kept because they had no key. Each group is then ordered by time,
            // stack order and id.
            return finalSegments
                .OrderByDescending(x => x.Event.Kind == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventKind.Transition ? 1 : 0)
                .ThenBy(x => x.Segment.StartSeconds)
                .ThenBy(x => x.Segment.EndSeconds)
                .ThenBy(x => x.Event.StackOrder)
                .ThenBy(x => x.Event.EventId)
                .ToList();
        }

        /// <summary>
        /// Removes every other transition in the plan that has the same boundary key as transition,
        /// whatever its position in time, and returns how many were removed. Only segment data is
        /// used for the key, because no event is passed.
        /// </summary>
        private static int EnforceTransitionReplaceWindow(
            VideoStoryEffectPlan plan,
            VideoStoryEffectSegment transition)
        {
            if (plan == null || transition == null)
            {
                return 0;
            }

            string transitionBoundaryKey = BuildTransitionBoundaryKey(transition, null);
            if (string.IsNullOrWhiteSpace(transitionBoundaryKey))
            {
                return 0;
            }

            // The matches are collected into a list first, so that plan.Segments is not changed
            // while it is being enumerated.
            var overlapped = plan.Segments
                .Where(x => x != null)
                .Where(x => !ReferenceEquals(x, transition))
                .Where(x => x.Role == VideoStoryEffectRole.Transition || VideoStoryEffectCatalog.IsTransition(x.EffectId))
                .Where(x => string.Equals(BuildTransitionBoundaryKey(x, null), transitionBoundaryKey, System.StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (VideoStoryEffectSegment conflict in overlapped)
            {
                plan.Segments.Remove(conflict);
            }

            return overlapped.Count;
        }

        /// <summary>
        /// A positive result means left is preferred. The checks run in order: locked first, then
        /// source rank, then an explicit boundary pair, then the longer segment, then the later
        /// update time, then the higher stack order, and finally the event id as a deterministic
        /// last tiebreak.
        /// </summary>
        private static int CompareTransitionCandidates(
            (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment) left,
            (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase Event, VideoStoryEffectSegment Segment) right)
        {
            int result = BoolCompare(left.Event.IsLocked, right.Event.IsLocked);
            if (result != 0)
            {
                return result;
            }

            result = GetTransitionSourceRank(left.Event.Source).CompareTo(GetTransitionSourceRank(right.Event.Source));
            if (result != 0)
            {
                return result;
            }

            result = BoolCompare(left.Event is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent leftTransition && leftTransition.HasExplicitBoundaryPair(),
                right.Event is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent rightTransition && rightTransition.HasExplicitBoundaryPair());
            if (result != 0)
            {
                return result;
            }

            result = left.Segment.DurationSeconds.CompareTo(right.Segment.DurationSeconds);
            if (result != 0)
            {
                return result;
            }

            result = left.Event.UpdatedAtUtc.CompareTo(right.Event.UpdatedAtUtc);
            if (result != 0)
            {
                return result;
            }

            result = left.Event.StackOrder.CompareTo(right.Event.StackOrder);
            if (result != 0)
            {
                return result;
            }

            // The "N" format gives 32 hex digits with no hyphens, so the ordinal comparison is
            // stable across runs.
            return string.CompareOrdinal(left.Event.EventId.ToString("N"), right.Event.EventId.ToString("N"));
        }

        /// <summary>
        /// Ranks true above false: (true, false) gives 1 and (false, true) gives -1.
        /// </summary>
        private static int BoolCompare(bool left, bool right)
        {
            if (left == right)
            {
                return 0;
            }

            return left ? 1 : -1;
        }

        /// <summary>
        /// Higher means preferred: Timeline (4) over Manual (3) over Ai (2), and any other source
        /// gets 1.
        /// </summary>
        private static int GetTransitionSourceRank(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventSource source)
        {
            return source switch
            {
                RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventSource.Timeline => 4,
                RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventSource.Manual => 3,
                RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventSource.Ai => 2,
                _ => 1
            };
        }

        /// <summary>
        /// Builds a key that names the scene boundary a transition crosses. Keys from the order
        /// parameters come first. Otherwise the key is built as "source-&gt;target" from the
        /// canonicalised phase keys. It is empty when either side is missing, or when both sides
        /// are the same phase.
        /// </summary>
        private static string BuildTransitionBoundaryKey(
            VideoStoryEffectSegment segment,
            RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent transitionEvent)
        {
            if (TryBuildOrderBoundaryKey(segment, out string orderBoundaryKey))
            {
                return orderBoundaryKey;
            }

            string sourcePhaseKey = !string.IsNullOrWhiteSpace(segment?.PrimaryPhaseKey)
                ? segment.PrimaryPhaseKey
                : string.Empty;
            string targetPhaseKey = !string.IsNullOrWhiteSpace(segment?.SecondaryPhaseKey)
                ? segment.SecondaryPhaseKey
                : string.Empty;

            // If either key is blank, both are taken from the event. The out parameters overwrite
            // both values, including one the segment did supply.
            if (string.IsNullOrWhiteSpace(sourcePhaseKey) || string.IsNullOrWhiteSpace(targetPhaseKey))
            {
                transitionEvent?.TryGetBoundaryPhaseKeys(out sourcePhaseKey, out targetPhaseKey);
            }

            sourcePhaseKey = CanonicalizePhaseKey(sourcePhaseKey);
            targetPhaseKey = CanonicalizePhaseKey(targetPhaseKey);

            if (string.IsNullOrWhiteSpace(sourcePhaseKey) || string.IsNullOrWhiteSpace(targetPhaseKey))
            {
                return string.Empty;
            }

            // A transition from a phase into itself names no boundary, so it gets no key and is
            // not deduplicated.
            if (string.Equals(sourcePhaseKey, targetPhaseKey, System.StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return $"{sourcePhaseKey}->{targetPhaseKey}";
        }

        /// <summary>
        /// Succeeds only when both order parameters are present. Otherwise the caller falls back to
        /// the phase keys.
        /// </summary>
        private static bool TryBuildOrderBoundaryKey(
            VideoStoryEffectSegment segment,
            out string boundaryKey)
        {
            boundaryKey = string.Empty;
            if (segment?.EffectParams == null)
            {
                return false;
            }

            if (!segment.EffectParams.TryGetValue("sceneDirectorBoundaryStartOrder", out double startOrder)
                || !segment.EffectParams.TryGetValue("sceneDirectorBoundaryEndOrder", out double endOrder))
            {
                return false;
            }

            // Math.Round uses banker's rounding here. For example, 2.4 and 3.0 give "Order:2->3",
            // and 2.5 rounds to 2.
            boundaryKey = $"Order:{(int)System.Math.Round(startOrder)}->{(int)System.Math.Round(endOrder)}";
            return true;
        }

    }
}
