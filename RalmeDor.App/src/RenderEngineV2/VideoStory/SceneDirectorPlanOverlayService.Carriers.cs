/*
 * Helpers for laying SceneDirector segments over a VideoStoryEffectPlan. Given a time window, they
 * find a carrier segment in the plan, either the last structure-only carrier when the window
 * starts at or past its end, or a segment matched by phase keys. Segments are classified by
 * numeric flags in EffectParams and by effect-id prefixes, and transition boundary metadata is
 * turned into reveal values. Lists of prepared (event, segment) pairs are cleaned by cutting local
 * visuals out of padded transition zones and by removing duplicates. The boundary epsilon and
 * padding constants are shared by the carrier lookup, the reveal values and the zone logic.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    internal static partial class SceneDirectorPlanOverlayService
    {
        /// <summary>
        /// Returns a carrier for the window [start, end], or null. The timeline-tail carrier is
        /// tried first. Otherwise it looks among overlapping segments (in render mode, only
        /// structure-only carriers) for an exact match on both phase keys. If stable-node matching
        /// is allowed, it then falls back to a looser key match. In both passes the largest overlap
        /// wins and ties go to the longer segment.
        /// </summary>
        private static VideoStoryEffectSegment? FindCarrierSegment(
            VideoStoryEffectPlan? plan,
            double start,
            double end,
            bool renderPlan,
            string? preferredPrimaryPhaseKey,
            string? preferredSecondaryPhaseKey,
            bool allowStableNodeCarrierMatch)
        {
            if (plan == null)
            {
                return null;
            }

            // The tail check runs before the phase-key check, so in render mode a tail carrier is
            // returned even when both preferred keys are blank.
            if (TryFindTimelineTailCarrier(plan, start, end, renderPlan, out var tailCarrier))
            {
                return tailCarrier;
            }

            // Phase-key matching needs at least one preferred key, so when both are blank and no
            // tail carrier was found the result is null.
            if (string.IsNullOrWhiteSpace(preferredPrimaryPhaseKey)
                && string.IsNullOrWhiteSpace(preferredSecondaryPhaseKey))
            {
                return null;
            }

            var candidates = plan.Segments
                .Where(x => x != null)
                .Where(x => x.Overlaps(start, end))
                .Where(x => !renderPlan || IsStructureOnlyCarrier(x))
                .ToList();

            // Example: for window 10–14, segment A at 8–12 overlaps by 2s and B at 11–20 by 3s, so
            // B wins; equal overlaps are settled by segment length.
            var exact = candidates
                .Where(x => PhaseKeyEquals(x.PrimaryPhaseKey, preferredPrimaryPhaseKey)
                            && PhaseKeyEquals(x.SecondaryPhaseKey, preferredSecondaryPhaseKey))
                .OrderByDescending(x => GetOverlapSeconds(x, start, end))
                .ThenByDescending(x => x.EndSeconds - x.StartSeconds)
                .FirstOrDefault();

            if (exact != null)
            {
                return exact;
            }

            // Without permission for the looser match, a missing exact match means no carrier at
            // all.
            if (!allowStableNodeCarrierMatch)
            {
                return null;
            }

            return candidates
                .Where(x => IsStableNodeCarrierMatch(x, preferredPrimaryPhaseKey, preferredSecondaryPhaseKey))
                .OrderByDescending(x => GetOverlapSeconds(x, start, end))
                .ThenByDescending(x => x.EndSeconds - x.StartSeconds)
                .FirstOrDefault();
        }

        /// <summary>
        /// Succeeds only in render mode. It picks the structure-only carrier that ends last, with
        /// ties going to the later start. The window start, clamped at 0, must lie at or after that
        /// carrier's end (within epsilon) and not beyond the plan end (within epsilon). This covers
        /// windows that fall after every carrier.
        /// </summary>
        private static bool TryFindTimelineTailCarrier(
            VideoStoryEffectPlan? plan,
            double start,
            double end,
            bool renderPlan,
            out VideoStoryEffectSegment? carrier)
        {
            carrier = null;

            if (!renderPlan || plan == null)
            {
                return false;
            }

            var compareStart = Math.Max(0.0, start);
            var tail = plan.Segments
                .Where(x => x != null)
                .Where(IsStructureOnlyCarrier)
                .OrderByDescending(x => x.EndSeconds)
                .ThenByDescending(x => x.StartSeconds)
                .FirstOrDefault();

            if (tail == null)
            {
                return false;
            }

            // The tail region begins where the last carrier ends, so a start earlier than that end
            // (less epsilon) is handled by the normal overlap search instead.
            var tailStart = tail.EndSeconds;
            if (compareStart < tailStart - TransitionBoundaryEpsilonSeconds)
            {
                return false;
            }

            // The plan duration is used only when it is finite and above epsilon; otherwise the
            // end is the later of the tail's end and the requested end. Example: duration 0, tail
            // ends at 30, end 32 gives planEnd 32, so a start of 31 is accepted.
            var planEnd = plan.TotalDurationSeconds > TransitionBoundaryEpsilonSeconds
                && !double.IsNaN(plan.TotalDurationSeconds)
                && !double.IsInfinity(plan.TotalDurationSeconds)
                    ? plan.TotalDurationSeconds
                    : Math.Max(tail.EndSeconds, end);

            if (compareStart > planEnd + TransitionBoundaryEpsilonSeconds)
            {
                return false;
            }

            carrier = tail;
            return true;
        }

        /// <summary>
        /// True when the injected segment begins at or after the carrier's end, with epsilon slack;
        /// null on either side yields false.
        /// </summary>
        private static bool IsTimelineTailCarrierExtension(
            VideoStoryEffectSegment carrier,
            VideoStoryEffectSegment injected)
        {
            if (carrier == null || injected == null)
            {
                return false;
            }

            return injected.StartSeconds >= carrier.EndSeconds - TransitionBoundaryEpsilonSeconds;
        }

        /// <summary>
        /// Matches a carrier to a stable-node request: the preferred primary must be non-blank and
        /// equal to the preferred secondary after trimming, ignoring case. The carrier's primary
        /// must equal that key and its secondary must be blank. Example: preferred "A"/"a" and
        /// carrier "A"/"" match; carrier "A"/"B" does not.
        /// </summary>
        private static bool IsStableNodeCarrierMatch(
            VideoStoryEffectSegment carrier,
            string? preferredPrimaryPhaseKey,
            string? preferredSecondaryPhaseKey)
        {
            if (carrier == null)
            {
                return false;
            }

            var preferredPrimary = NormalizePhaseKey(preferredPrimaryPhaseKey);
            var preferredSecondary = NormalizePhaseKey(preferredSecondaryPhaseKey);
            var carrierPrimary = NormalizePhaseKey(carrier.PrimaryPhaseKey);
            var carrierSecondary = NormalizePhaseKey(carrier.SecondaryPhaseKey);

            if (string.IsNullOrWhiteSpace(preferredPrimary))
            {
                return false;
            }

            if (!string.Equals(preferredPrimary, preferredSecondary, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(carrierPrimary, preferredPrimary, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(carrierSecondary);
        }

        /// <summary>
        /// A base boundary carrier has the sceneDirectorBaseBoundary flag at 1 or more and two
        /// non-blank phase keys that PhaseKeyEquals treats as different.
        /// </summary>
        private static bool IsBaseBoundaryCarrier(VideoStoryEffectSegment segment)
        {
            return segment?.EffectParams != null
                   && segment.EffectParams.TryGetValue("sceneDirectorBaseBoundary", out var v)
                   && v >= 1.0
                   && !string.IsNullOrWhiteSpace(segment.PrimaryPhaseKey)
                   && !string.IsNullOrWhiteSpace(segment.SecondaryPhaseKey)
                   && !PhaseKeyEquals(segment.PrimaryPhaseKey, segment.SecondaryPhaseKey);
        }

        /// <summary>
        /// EnsureLayerModel runs first so that the layer collections are ready before they are
        /// read. When the ROI runtime builder succeeds, its layers are returned unchanged.
        /// Otherwise each ordered layer is cloned, and the clone's ExecutionOrder is set to its
        /// position (0, 1, 2…) and its Notes are overwritten. These edits land on the objects Clone
        /// returns.
        /// </summary>
        private static List<VideoStoryEffectLayer> StripToSceneDirectorVisualLayers(VideoStoryEffectSegment injected)
        {
            injected.EnsureLayerModel();

            if (SceneDirectorRoiRuntimeLayerBuilder.TryBuild(injected, out var roiRuntimeLayers))
            {
                return roiRuntimeLayers;
            }

            return injected.OrderedLayers
                .Select((layer, order) =>
                {
                    var clone = layer.Clone();
                    clone.ExecutionOrder = order;
                    clone.Notes = "SceneDirector visual layer";
                    return clone;
                })
                .ToList();
        }

        /// <summary>
        /// The visual-owner flag must be 1 or more, and a structure-only carrier never counts as a
        /// visual segment even when it has that flag.
        /// </summary>
        private static bool IsSceneDirectorVisualSegment(VideoStoryEffectSegment? segment)
        {
            return segment?.EffectParams != null
                   && segment.EffectParams.TryGetValue("sceneDirectorVisualOwner", out var v)
                   && v >= 1.0
                   && !IsStructureOnlyCarrier(segment);
        }

        /// <summary>
        /// Flags are stored as doubles; a missing key, a null parameter map or a value below 1.0
        /// all mean the flag is off.
        /// </summary>
        private static bool IsStructureOnlyCarrier(VideoStoryEffectSegment? segment)
        {
            return segment?.EffectParams != null
                   && segment.EffectParams.TryGetValue("structureOnlyCarrier", out var v)
                   && v >= 1.0;
        }

        /// <summary>
        /// Structure-only carriers and SceneDirector visual segments are excluded first. A segment
        /// then counts as a hook visual if it is a catalog transition or if its own effect id or
        /// any layer's effect id starts with "VS|Family.". A null layer list yields false through
        /// the == true comparison.
        /// </summary>
        private static bool IsHookVisualSegment(VideoStoryEffectSegment? segment)
        {
            if (segment == null || IsSceneDirectorVisualSegment(segment) || IsStructureOnlyCarrier(segment))
            {
                return false;
            }

            if (VideoStoryEffectCatalog.IsTransition(segment.EffectId))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(segment.EffectId)
                && segment.EffectId.StartsWith("VS|Family.", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return segment.EffectLayers?.Any(layer =>
                       !string.IsNullOrWhiteSpace(layer?.EffectId)
                       && layer.EffectId.StartsWith("VS|Family.", StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// <summary>
        /// Blank, pass-through and transition ids are rejected before the prefix test, so a
        /// transition id never counts as motion even if its text would match.
        /// </summary>
        private static bool IsMotionLikeCarrierEffectId(string? effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
            {
                return false;
            }

            if (VideoStoryEffectCatalog.IsPassThrough(effectId))
            {
                return false;
            }

            if (VideoStoryEffectCatalog.IsTransition(effectId))
            {
                return false;
            }

            return string.Equals(effectId, "VS|Motion.CineAnchorFlow", StringComparison.OrdinalIgnoreCase)
                   || effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Length of the intersection of the segment with the interval. Example: segment 8–12 and
        /// interval 10–14 give 2. Disjoint ranges produce a negative difference, which is clamped
        /// to 0.
        /// </summary>
        private static double GetOverlapSeconds(VideoStoryEffectSegment segment, double intervalStart, double intervalEnd)
        {
            var overlapStart = Math.Max(intervalStart, segment.StartSeconds);
            var overlapEnd = Math.Min(intervalEnd, segment.EndSeconds);
            return Math.Max(0.0, overlapEnd - overlapStart);
        }

        /// <summary>
        /// Null and whitespace-only keys both become empty, so later blank checks and comparisons
        /// treat them alike.
        /// </summary>
        private static string NormalizePhaseKey(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Writes reveal and boundary values for a transition into the given dictionary. The
        /// duration is floored at epsilon so that the division below stays finite when end equals
        /// or precedes start.
        /// </summary>
        private static void ApplySceneDirectorTransitionBoundaryLock(
            Dictionary<string, double> values,
            SceneDirectorTransitionEvent transitionEvent,
            double start,
            double end)
        {
            var duration = Math.Max(TransitionBoundaryEpsilonSeconds, end - start);

            if (transitionEvent.ProjectionNumericMetadata.TryGetValue(
                    "TransitionBoundaryTimeSeconds",
                    out var boundaryTimeSeconds))
            {
                values["sceneDirectorBasePreviewBoundaryTimeSec"] = boundaryTimeSeconds;

                // Converts the boundary time to a 0–1 position in the window and derives a reveal
                // delay from it by subtracting 0.015, clamped to 0–0.94. Example: start 10, end
                // 12, boundary 11 gives progress 0.5 and delay 0.485.
                var normalizedBoundaryTime = Math.Clamp((boundaryTimeSeconds - start) / duration, 0.0, 1.0);
                var targetRevealAdvanceSeconds = 0.0150;
                var boundaryRevealDelay = Math.Clamp(
                    normalizedBoundaryTime - targetRevealAdvanceSeconds,
                    0.0,
                    0.9400);

                values["transitionBoundaryProgress"] = normalizedBoundaryTime;
                values["transitionBoundaryHardLock"] = 1.0;

                // An existing delay is only ever raised to the boundary-derived value, never
                // lowered, and the gamma is raised to at least 1.10.
                if (!values.TryGetValue("targetRevealDelay", out var existingTargetRevealDelay)
                    || existingTargetRevealDelay < boundaryRevealDelay)
                {
                    values["targetRevealDelay"] = boundaryRevealDelay;
                }

                if (!values.TryGetValue("targetRevealGamma", out var existingTargetRevealGamma)
                    || existingTargetRevealGamma < 1.10)
                {
                    values["targetRevealGamma"] = 1.10;
                }
            }
            else
            {
                // Without boundary metadata, defaults are written only where no value exists yet:
                // delay equal to the before-padding constant and gamma 1.12.
                if (!values.ContainsKey("targetRevealDelay"))
                {
                    values["targetRevealDelay"] = TransitionCleanZonePaddingBeforeSeconds;
                }

                if (!values.ContainsKey("targetRevealGamma"))
                {
                    values["targetRevealGamma"] = 1.120;
                }
            }

            // Boundary start and end are copied independently of whether a boundary time was
            // present.
            if (transitionEvent.ProjectionNumericMetadata.TryGetValue(
                    "TransitionBoundaryStartSeconds",
                    out var boundaryStartSeconds))
            {
                values["sceneDirectorBasePreviewBoundaryStartSec"] = boundaryStartSeconds;
            }

            if (transitionEvent.ProjectionNumericMetadata.TryGetValue(
                    "TransitionBoundaryEndSeconds",
                    out var boundaryEndSeconds))
            {
                values["sceneDirectorBasePreviewBoundaryEndSec"] = boundaryEndSeconds;
            }
        }

        /// <summary>
        /// Builds clean zones from every transition entry, recognised by event type, segment role
        /// or catalog id. Each zone is padded before (clamped at 0) and after, degenerate zones are
        /// dropped, and the rest are sorted by start. Transition entries and segments that are not
        /// local visuals pass through unchanged. User-final events are kept whole but stamped with
        /// any zone conflict. Every other local visual is cut against the zones, and its surviving
        /// fragments keep the original event.
        /// </summary>
        private static List<(SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> EnforceTransitionCleanZones(
            List<(SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)> preparedSegments,
            bool renderPlan)
        {
            if (preparedSegments == null || preparedSegments.Count == 0)
            {
                // A null list becomes a new empty list; an empty list is returned as is.
                return preparedSegments ?? new();
            }

            var zones = preparedSegments
                .Where(x => x.Event is SceneDirectorTransitionEvent
                            || x.Segment.Role == VideoStoryEffectRole.Transition
                            || VideoStoryEffectCatalog.IsTransition(x.Segment.EffectId))
                .Select(x => new TransitionCleanZone(
                    Math.Max(0.0, x.Segment.StartSeconds - TransitionCleanZonePaddingBeforeSeconds),
                    x.Segment.EndSeconds + TransitionCleanZonePaddingAfterSeconds,
                    x.Event.EventId,
                    x.Segment.EffectId ?? "<transition>"))
                .Where(x => x.EndSeconds > x.StartSeconds + TransitionBoundaryEpsilonSeconds)
                .OrderBy(x => x.StartSeconds)
                .ToList();

            if (zones.Count == 0)
            {
                return preparedSegments;
            }

            var cleaned = new List<(SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>();
            var trimmedCount = 0;
            var removedCount = 0;

            foreach (var entry in preparedSegments)
            {
                if (entry.Event is SceneDirectorTransitionEvent
                    || entry.Segment.Role == VideoStoryEffectRole.Transition
                    || VideoStoryEffectCatalog.IsTransition(entry.Segment.EffectId))
                {
                    cleaned.Add(entry);
                    continue;
                }

                if (!IsSceneDirectorLocalVisual(entry.Segment))
                {
                    cleaned.Add(entry);
                    continue;
                }

                if (SceneDirectorFinalAuthorityContract.IsUserFinalEvent(entry.Event))
                {
                    StampUserCleanZoneConflictIfNeeded(entry.Segment, zones, entry.Event.EventId);
                    cleaned.Add(entry);
                    continue;
                }

                // Each zone is applied in turn to every fragment left by earlier zones; once
                // nothing remains, the later zones are skipped and the entry disappears.
                var fragments = new List<VideoStoryEffectSegment> { entry.Segment };
                foreach (var zone in zones)
                {
                    var next = new List<VideoStoryEffectSegment>();
                    foreach (var fragment in fragments)
                    {
                        AddFragmentsOutsideZone(fragment, zone, next, ref removedCount, ref trimmedCount);
                    }

                    fragments = next;
                    if (fragments.Count == 0)
                    {
                        break;
                    }
                }

                foreach (var fragment in fragments)
                {
                    cleaned.Add((entry.Event, fragment));
                }
            }

            // Logged only for render plans and only when some segment was actually trimmed or
            // removed.
            if ((trimmedCount > 0 || removedCount > 0) && renderPlan)
            {
                Log.Information(
                    "[SD_TRANSITION_CLEAN_ZONE_APPLIED] Mode=RENDER Zones={Zones} Trimmed={Trimmed} Removed={Removed} PaddingBefore={Before:F3} PaddingAfter={After:F3} Reason=NoLocalMaskEffectsDuringTransitions",
                    zones.Count,
                    trimmedCount,
                    removedCount,
                    TransitionCleanZonePaddingBeforeSeconds,
                    TransitionCleanZonePaddingAfterSeconds);
            }

            // Sorted by start, end, stack order and event id so that the output order does not
            // depend on input order.
            return cleaned
                .OrderBy(x => x.Segment.StartSeconds)
                .ThenBy(x => x.Segment.EndSeconds)
                .ThenBy(x => x.Event.StackOrder)
                .ThenBy(x => x.Event.EventId)
                .ToList();
        }

        /// <summary>
        /// Removes duplicate prepared entries. Lists with fewer than two entries are returned as
        /// is, and null becomes an empty list. Entries are visited with user-final events first,
        /// then user-sourced ones, then by start and stack order. User-final entries are
        /// deduplicated only by exact EventId. All other entries are deduplicated by their built
        /// key, and the first one in that order wins, so a user-sourced entry beats a non-user
        /// entry with the same key.
        /// </summary>
        private static List<(SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>
            DeduplicateSceneDirectorPreparedSegments(List<(SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>? preparedSegments)
        {
            if (preparedSegments == null || preparedSegments.Count < 2)
            {
                return preparedSegments ?? new List<(SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>();
            }

            var output = new List<(SceneDirectorEventBase Event, VideoStoryEffectSegment Segment)>();
            // Keys are compared ignoring case, so two keys that differ only in letter case count
            // as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenUserEventIds = new HashSet<Guid>();
            var skipped = 0;
            var userKept = 0;

            foreach (var entry in preparedSegments
                         .OrderByDescending(x => SceneDirectorFinalAuthorityContract.IsUserFinalEvent(x.Event) ? 1 : 0)
                         .ThenByDescending(x => x.Event.Source == SceneDirectorEventSource.User ? 1 : 0)
                         .ThenBy(x => x.Segment.StartSeconds)
                         .ThenBy(x => x.Event.StackOrder))
            {
                if (SceneDirectorFinalAuthorityContract.IsUserFinalEvent(entry.Event))
                {
                    // A user-final event id seen a second time is dropped; distinct user-final
                    // events are never merged, even when their segments are identical.
                    if (!seenUserEventIds.Add(entry.Event.EventId))
                    {
                        skipped++;
                        Log.Debug(
                            "[SD_USER_DUPLICATE_EVENT_ID_SKIPPED] EventId={EventId} Effect={Effect} Start={Start:F3} End={End:F3} Reason=ExactSameUserEventIdAlreadyMaterialized",
                            entry.Event.EventId,
                            entry.Segment.EffectId ?? "<none>",
                            entry.Segment.StartSeconds,
                            entry.Segment.EndSeconds);
                        continue;
                    }

                    userKept++;
                    output.Add(entry);
                    continue;
                }

                var key = BuildPreparedDedupeKey(entry.Event, entry.Segment);
                if (!seen.Add(key))
                {
                    skipped++;
                    continue;
                }

                output.Add(entry);
            }

            // Only non-user duplicates and repeated user event ids add to the skipped count that
            // triggers this log.
            if (skipped > 0)
            {
                Log.Information(
                    "[SD_PREPARED_SEGMENT_DEDUPED] Skipped={Skipped} UserEventsKeptWithoutDedupe={UserKept} Reason=OnlyNonUserSegmentsAreDedupeEligible",
                    skipped,
                    userKept);
            }

            // Re-sorted into the same timeline order as the clean-zone output, which undoes the
            // priority order used for deduplication.
            return output
                .OrderBy(x => x.Segment.StartSeconds)
                .ThenBy(x => x.Segment.EndSeconds)
                .ThenBy(x => x.Event.StackOrder)
                .ThenBy(x => x.Event.EventId)
                .ToList();
        }
    }
}
