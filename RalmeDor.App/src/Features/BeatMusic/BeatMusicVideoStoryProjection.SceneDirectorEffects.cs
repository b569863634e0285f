/*
 * Turns beat-synced FX events into Scene Director local effect events layered over the beat video
 * segments. It then commits the resulting timeline, projected render plan, commit state and
 * snapshot onto the video story card. ApplySceneDirectorBeatEffects drives the flow: it builds the
 * segments, chooses which beat events to keep (optionally stacking automatic mix events with up to
 * 32 manual overlays), and caps them through SelectProjectionEventsForBeatVariantContract. Each
 * kept event becomes one local event, or one per overlapped segment when it is sliced.
 * StampBeatFxExecutionTruth records an effect's source offset and trigger-gate result in both
 * parameter and metadata dictionaries, and IsBeatFxSkipped reads a skip flag back from numeric or
 * string parameters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static partial class BeatMusicVideoStoryProjection
    {
        /// <summary>
        /// Recomputes where in the source media the effect starts and writes that offset, the clip
        /// bounds, the previous offset and pass flags into both NumericParams and
        /// ProjectionNumericMetadata. String values are mirrored into StringParams and
        /// ProjectionStringMetadata, and user-owned events also log a gate line and an offset proof
        /// line. Video segment values win over prepared slot values, which win over the fallback
        /// defaults.
        /// </summary>
        private static void StampBeatFxExecutionTruth(
            SceneDirectorLocalEffectEvent? local,
            BeatFxProEvent beatEvent,
            BeatMusicPreparedMediaSlot preparedSlot,
            SceneDirectorVideoEvent? videoSegment,
            double start,
            double end,
            string renderScope,
            string triggerMode,
            double motionEvidence,
            double motionGate,
            bool skipped,
            string skipReason)
        {
            // Nothing is stamped unless both the local event and its source beat event are
            // present.
            if (local == null || beatEvent == null)
            {
                return;
            }

            // Clip timeline start is floored at 0 and the end is kept at or after the start. When
            // neither the segment nor the slot gives an end, this effect's end is used instead.
            var clipStart = Math.Max(0d, videoSegment?.StartTimeSeconds ?? preparedSlot?.TimelineStartSeconds ?? 0d);
            var clipEnd = Math.Max(clipStart, videoSegment?.EndTimeSeconds ?? preparedSlot?.TimelineEndSeconds ?? end);
            var clipSourceStart = Math.Max(0d, videoSegment?.SourceInSeconds ?? preparedSlot?.SourceInSeconds ?? 0d);
            // When no source-out is known, the source end is the source start plus the clip's
            // timeline length, which treats the clip as playing at normal speed.
            var clipSourceEnd = Math.Max(clipSourceStart, videoSegment?.SourceOutSeconds ?? preparedSlot?.SourceOutSeconds ?? clipSourceStart + Math.Max(0d, clipEnd - clipStart));
            // The prior offset only feeds the log and the BeatFxOldSourceOffsetSeconds record; it
            // has no effect on the new value.
            var oldOffset = local.NumericParams.TryGetValue("sourceOffsetSeconds", out var previousOffset)
                ? previousOffset
                : 0d;
            // The offset is the clip's source-in plus how far the effect starts into the clip, so
            // an effect starting before the clip gets the source-in itself. Example: clipStart 10,
            // clipSourceStart 2 and start 12.5 give 4.5.
            var computedOffset = clipSourceStart + Math.Max(0d, start - clipStart);
            // Clamping applies only when the source range is longer than a millisecond, and the
            // upper bound stays one millisecond short of the source end. In the example, a source
            // end of 4 clamps 4.5 to 3.999.
            if (clipSourceEnd > clipSourceStart + 0.001)
            {
                computedOffset = Math.Clamp(
                    computedOffset,
                    clipSourceStart,
                    Math.Max(clipSourceStart, clipSourceEnd - 0.001));
            }
            computedOffset = Math.Max(0d, computedOffset);

            local.NumericParams["sourceOffsetSeconds"] = computedOffset;
            local.NumericParams["sceneDirectorSourceOffsetSeconds"] = computedOffset;
            local.NumericParams["BeatFxComputedSourceOffsetSeconds"] = computedOffset;
            local.NumericParams["BeatFxOldSourceOffsetSeconds"] = oldOffset;
            local.NumericParams["BeatFxSourceClipTimelineStart"] = clipStart;
            local.NumericParams["BeatFxSourceClipTimelineEnd"] = clipEnd;
            local.NumericParams["BeatFxSourceClipSourceOffset"] = clipSourceStart;
            // The proof compares the stored offset with the unclamped formula, so it fails
            // whenever clamping moved the value by more than 0.01. The example above moved by
            // 0.501, so it fails.
            local.NumericParams["BeatFxSourceOffsetProofPass"] = Math.Abs(computedOffset - (clipSourceStart + Math.Max(0d, start - clipStart))) <= 0.01 ? 1d : 0d;
            // The gate flag is the inverse of skipped, stored as 1 or 0.
            local.NumericParams["BeatFxTriggerGatePass"] = skipped ? 0d : 1d;
            local.ProjectionNumericMetadata["sourceOffsetSeconds"] = computedOffset;
            local.ProjectionNumericMetadata["sceneDirectorSourceOffsetSeconds"] = computedOffset;
            local.ProjectionNumericMetadata["BeatFxComputedSourceOffsetSeconds"] = computedOffset;
            local.ProjectionNumericMetadata["BeatFxOldSourceOffsetSeconds"] = oldOffset;
            local.ProjectionNumericMetadata["BeatFxSourceClipTimelineStart"] = clipStart;
            local.ProjectionNumericMetadata["BeatFxSourceClipTimelineEnd"] = clipEnd;
            local.ProjectionNumericMetadata["BeatFxSourceClipSourceOffset"] = clipSourceStart;
            // The metadata copies reuse the values just written to NumericParams, so both
            // dictionaries agree.
            local.ProjectionNumericMetadata["BeatFxSourceOffsetProofPass"] = local.NumericParams["BeatFxSourceOffsetProofPass"];
            local.ProjectionNumericMetadata["BeatFxTriggerGatePass"] = local.NumericParams["BeatFxTriggerGatePass"];
            local.StringParams["BeatFxExecutionTruthRepair"] = "true";
            local.StringParams["BeatFxSkipReason"] = skipReason ?? string.Empty;
            // Three decimals with the invariant culture keep the string form the same in every
            // locale.
            local.StringParams["SceneDirectorSourceOffsetSeconds"] = computedOffset.ToString("0.000", CultureInfo.InvariantCulture);
            local.ProjectionStringMetadata["BeatFxExecutionTruthRepair"] = "true";
            local.ProjectionStringMetadata["BeatFxSkipReason"] = skipReason ?? string.Empty;
            local.ProjectionStringMetadata["SceneDirectorSourceOffsetSeconds"] = computedOffset.ToString("0.000", CultureInfo.InvariantCulture);
            // Diagnostic logging is limited to user-owned events.
            if (beatEvent.IsUserOwned)
            {
                Log.Debug(
                    "[BEAT_FX_TRIGGER_GATE] EffectId={EffectId} UserOwned={UserOwned} TriggerMode={TriggerMode} MotionRequired={MotionRequired} MotionEvidence={MotionEvidence:F3} MotionGate={MotionGate:F3} Skipped={Skipped} IntensityScale={IntensityScale:F3} RenderScope={RenderScope} Reason={Reason}",
                    beatEvent.EffectId,
                    beatEvent.IsUserOwned,
                    triggerMode,
                    beatEvent.MotionRequired,
                    motionEvidence,
                    motionGate,
                    skipped,
                    motionGate,
                    renderScope,
                    string.IsNullOrWhiteSpace(skipReason) ? "Pass" : skipReason);
                // The proof result is logged as a boolean by testing the stored 1 or 0 against
                // 0.5.
                Log.Debug(
                    "[BEAT_FX_SEGMENT_OFFSET_PROOF] EffectId={EffectId} TimelineStart={TimelineStart:F3} TimelineEnd={TimelineEnd:F3} SourceClipTimelineStart={SourceClipTimelineStart:F3} SourceClipSourceOffset={SourceClipSourceOffset:F3} ComputedSourceOffset={ComputedSourceOffset:F3} OldSourceOffset={OldSourceOffset:F3} Pass={Pass}",
                    beatEvent.EffectId,
                    start,
                    end,
                    clipStart,
                    clipSourceStart,
                    computedOffset,
                    oldOffset,
                    local.NumericParams["BeatFxSourceOffsetProofPass"] >= 0.5);
            }
        }

        /// <summary>
        /// A missing local event counts as skipped. Otherwise the event is skipped if its numeric
        /// BeatFxSkipped is at least 0.5, or its string BeatFxSkipped equals true in any letter
        /// case.
        /// </summary>
        private static bool IsBeatFxSkipped(SceneDirectorLocalEffectEvent? local)
        {
            if (local == null)
            {
                return true;
            }

            if (local.NumericParams.TryGetValue("BeatFxSkipped", out var skipped) && skipped >= 0.5)
            {
                return true;
            }

            return local.StringParams.TryGetValue("BeatFxSkipped", out var text) &&
                   string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds the Scene Director timeline from scratch for this beat card and replaces the
        /// story's timeline, projected plan, commit state and committed snapshot with it. Video
        /// segments enter the timeline first, then local FX events in projection order.
        /// </summary>
        private static void ApplySceneDirectorBeatEffects(
            BeatMusicCardData data,
            VideoStoryCardData story,
            double duration,
            BeatMusicRenderPackage package)
        {
            var timeline = new SceneDirectorTimeline
            {
                ModelVersion = 14
            };
            var segments = BuildBeatVideoSegments(package);
            var effectIndex = 0;

            foreach (var segment in segments)
            {
                BeatLabTrueOverlayCarrierContract.StampVideoSegment(segment, data);
                timeline.Events.Add(segment);
            }

            // Local effect indexes continue after the segment count, so the first FX event gets
            // index segments.Count. The index grows only when a local event is actually created.
            effectIndex = segments.Count;
            // Any one of these three lock or carrier checks turns on stacking of the committed mix
            // with manual overlays.
            var requestedFxOverlayLock = BeatLabSelectedMixCarrierLock.IsFxOverlayLockRequested(data) ||
                                         BeatLabSelectedMixCarrierLock.IsLocked(data) ||
                                         BeatLabTrueOverlayCarrierContract.IsActive(data);
            // Events already prepared in the package take priority; events are built from the card
            // data only when the package has none.
            var beatEvents = package.EffectEvents.Count > 0
                ? package.EffectEvents
                : BeatFxProEventBuilder.Build(data, duration);
            var preservedCommittedMixEvents = false;
            if (requestedFxOverlayLock)
            {
                var sourceMixEvents = beatEvents.Count;
                var autoMixEvents = beatEvents
                    .Where(IsVariantAutoBeatLabRenderEvent)
                    .OrderBy(x => x.PeakTimeSeconds)
                    .ThenBy(x => x.EffectId, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Manual overlays are capped at the 32 with the earliest peaks, with ties broken
                // by effect id.
                var manualOverlayEvents = beatEvents
                    .Where(IsManualBeatLabOverlayRenderEvent)
                    .OrderBy(x => x.PeakTimeSeconds)
                    .ThenBy(x => x.EffectId, StringComparer.OrdinalIgnoreCase)
                    .Take(32)
                    .ToList();
                // Stacking replaces the event list only when at least one manual overlay exists.
                // When it does, events that are neither automatic mix nor manual overlay are
                // dropped, as are events 0.04 seconds long or shorter. At equal peaks, manual
                // overlays sort ahead because true orders before false in the descending sort.
                if (manualOverlayEvents.Count > 0)
                {
                    beatEvents = autoMixEvents
                        .Concat(manualOverlayEvents)
                        .Where(x => x.EndTimeSeconds > x.StartTimeSeconds + 0.04)
                        .OrderBy(x => x.PeakTimeSeconds)
                        .ThenByDescending(IsManualBeatLabOverlayRenderEvent)
                        .ThenBy(x => x.EffectId, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // When no automatic events survive selection, this flag raises the projection
                    // cap from 32 to 80.
                    preservedCommittedMixEvents = true;
                    Log.Information(
                        "[BEAT_LAB_COMMITTED_MIX_EVENT_STACK] InputEvents={InputEvents} AutoInstancesKept={AutoKept} ManualInstancesKept={ManualKept} TotalKept={TotalKept} Suppressed={Suppressed} Contract=BaseVariantMixPlusManualOverlay NoPlacementCollapse=true AutoCap=BeatContractNoEarlyCap ManualCap=32",
                        sourceMixEvents,
                        autoMixEvents.Count,
                        manualOverlayEvents.Count,
                        beatEvents.Count,
                        Math.Max(0, sourceMixEvents - beatEvents.Count));
                }
                else
                {
                    // Without manual overlays the original list is kept unchanged and the stacking
                    // is reported as skipped.
                    Log.Warning(
                        "[BEAT_LAB_COMMITTED_MIX_EVENT_STACK_SKIPPED] InputEvents={InputEvents} Reason=NoManualUserFx KeepOriginalEvents=true",
                        sourceMixEvents);
                }
            }
            // In this method the report only feeds the log line below; beatEvents itself is not
            // reassigned.
            var userFxSoloGate = BeatMusicSoloGateFilter.CreateReport(data, beatEvents);
            if (userFxSoloGate.Active)
            {
                Log.Information(
                    "[USER_HEROFX_SOLO_GATE] Projection=true UserFxKept={UserFxKept} GeneratedFxSuppressed={GeneratedFxSuppressed} IncludeGeneratedAccents=false",
                    userFxSoloGate.KeptUserOwnedCount,
                    userFxSoloGate.SuppressedGeneratedCount);
            }
            var projectionEvents = SelectProjectionEventsForBeatVariantContract(
                beatEvents,
                duration,
                preservedCommittedMixEvents,
                out var projectionCap,
                out var projectionLimited);
            LogBeatVariantProjectionEventContract(
                beatEvents,
                projectionEvents,
                duration,
                preservedCommittedMixEvents,
                projectionCap,
                projectionLimited);

            foreach (var beatEvent in projectionEvents)
            {
                // An event that should span several video segments is split into one local event
                // per overlapping segment, instead of being placed at its peak.
                if (ShouldSliceAcrossBeatVideoSegments(beatEvent, segments, duration))
                {
                    foreach (var segment in ResolveOverlappingVideoSegments(segments, beatEvent, duration))
                    {
                        // Each slice's reference time is the midpoint of the overlap between the
                        // event and the segment, clamped to the story duration. Example: an event
                        // from 3 to 7 over a segment from 5 to 10 overlaps from 5 to 7, so the
                        // slice resolves its slots at 6.
                        var peak = Math.Clamp(
                            (Math.Max(beatEvent.StartTimeSeconds, segment.StartTimeSeconds) +
                             Math.Min(beatEvent.EndTimeSeconds, segment.EndTimeSeconds)) * 0.5,
                            0d,
                            duration);
                        var slotForSegment = ResolvePreparedSlotAt(package, peak);
                        var mediaSlotForSegment = ResolveSlotAt(data, peak);
                        var sliced = CreateLocalBeatEvent(beatEvent, effectIndex, mediaSlotForSegment, slotForSegment, segment);
                        // A slice that cannot be created is skipped without consuming an effect
                        // index.
                        if (sliced == null)
                        {
                            continue;
                        }

                        BeatLabTrueOverlayCarrierContract.StampLocalFxOverlay(sliced, data);
                        effectIndex++;
                        // The slice id is derived from both the original event id and the segment
                        // id. The original id, start and end are kept in the parameters so each
                        // slice can be traced back to its source event.
                        sliced.EventId = DeriveSegmentEventId(beatEvent.EventId, segment.EventId);
                        sliced.StringParams["BeatFxFullClipSlice"] = "true";
                        sliced.StringParams["BeatFxFullClipOriginalEventId"] = beatEvent.EventId.ToString("D");
                        sliced.ProjectionStringMetadata["BeatFxFullClipSlice"] = "true";
                        sliced.ProjectionStringMetadata["BeatFxFullClipOriginalEventId"] = beatEvent.EventId.ToString("D");
                        // The recorded original bounds are clamped to 0 and the story duration.
                        sliced.NumericParams["BeatFxFullClipOriginalStart"] = Math.Max(0d, beatEvent.StartTimeSeconds);
                        sliced.NumericParams["BeatFxFullClipOriginalEnd"] = Math.Min(duration, beatEvent.EndTimeSeconds);
                        sliced.ProjectionNumericMetadata["BeatFxFullClipOriginalStart"] = sliced.NumericParams["BeatFxFullClipOriginalStart"];
                        sliced.ProjectionNumericMetadata["BeatFxFullClipOriginalEnd"] = sliced.NumericParams["BeatFxFullClipOriginalEnd"];
                        StampBeatGrid(sliced, data, duration);
                        timeline.Events.Add(sliced);
                    }
                    continue;
                }

                // Unsliced events resolve their prepared slot, media slot and video segment at the
                // event's peak time.
                var slot = ResolvePreparedSlotAt(package, beatEvent.PeakTimeSeconds);
                var mediaSlot = ResolveSlotAt(data, beatEvent.PeakTimeSeconds);
                var videoSegment = ResolveVideoSegmentAt(
                    segments,
                    beatEvent.PeakTimeSeconds,
                    slot);
                var local = CreateLocalBeatEvent(beatEvent, effectIndex, mediaSlot, slot, videoSegment);
                if (local == null)
                {
                    continue;
                }

                BeatLabTrueOverlayCarrierContract.StampLocalFxOverlay(local, data);
                effectIndex++;
                StampBeatGrid(local, data, duration);
                timeline.Events.Add(local);
            }

            // Both contract logs run after all local events exist, so they can compare the input,
            // selected and projected events.
            BeatVariantVisualContract.LogVisualRotationContract(
                projectionEvents,
                timeline.Events.OfType<SceneDirectorLocalEffectEvent>(),
                duration);
            BeatVariantVisualContract.LogFullChainTruthContract(
                beatEvents,
                projectionEvents,
                timeline.Events.OfType<SceneDirectorLocalEffectEvent>(),
                duration);

            // Bumping the revision and clearing the unsaved flag mark this timeline as a new
            // committed state. The plan, commit state and snapshot all record this same revision.
            timeline.Revision++;
            timeline.HasUnsavedChanges = false;
            story.SceneDirector = timeline;
            var projectedPlan = new SceneDirectorProjectedPlan
            {
                ModelVersion = 14,
                TimelineRevision = timeline.Revision,
                GeneratedAtUtc = DateTime.UtcNow
            };
            // The projected plan lists every timeline event, video segments included, in timeline
            // order.
            foreach (var renderEvent in timeline.Events)
            {
                projectedPlan.RenderEvents.Add(renderEvent);
            }
            story.SceneDirectorProjectedPlan = projectedPlan;
            story.SceneDirectorProjectedAtUtc = projectedPlan.GeneratedAtUtc;
            story.SceneDirectorRenderOverrideEnabled = true;
            story.SceneDirectorProjectionSummary =
                package.BuildSummary() +
                " Beat Card prepared media and FX inputs; Scene Director committed layer owns beat visuals; RenderEngineV2 executes.";
            story.SceneDirectorCommitState = new SceneCommitState
            {
                HasCommittedSceneDirectorState = true,
                ContractLocked = true,
                TruthOwner = SceneTruthOwner.Timeline,
                LastCommittedAtUtc = projectedPlan.GeneratedAtUtc,
                CommittedTimelineRevision = timeline.Revision,
                CommitSource = "BeatMusicCard",
                CommitSummary = $"Beat Card projected {projectedPlan.RenderEventCount} beat effects."
            };
            // The snapshot reuses the plan's timestamp and the timeline revision, so all committed
            // records agree.
            story.SceneDirectorCommittedSnapshot = new SceneDirectorSnapshot
            {
                Version = 14,
                SavedAtUtc = projectedPlan.GeneratedAtUtc,
                TimelineRevision = timeline.Revision,
                SceneDirectorEnabled = true,
                RenderOverrideEnabled = true,
                ProjectedAtUtc = projectedPlan.GeneratedAtUtc,
                ProjectionSummary = story.SceneDirectorProjectionSummary,
                Timeline = timeline,
                CommittedProjectedPlan = projectedPlan
            };
        }

        /// <summary>
        /// Filters, orders and caps the beat events to project. An event is kept only if it is not
        /// null, its peak lies in [0, duration) and it lasts over 0.04 seconds. Kept events are
        /// ordered by peak, then with manual overlays first, then by effect id.
        /// </summary>
        private static IReadOnlyList<BeatFxProEvent> SelectProjectionEventsForBeatVariantContract(
            IReadOnlyList<BeatFxProEvent> input,
            double duration,
            bool additiveProjection,
            out int projectionCap,
            out bool projectionLimited)
        {
            var ordered = (input ?? Array.Empty<BeatFxProEvent>())
                .Where(x => x != null)
                .Where(x => x.PeakTimeSeconds >= 0 && x.PeakTimeSeconds < duration)
                .Where(x => x.EndTimeSeconds > x.StartTimeSeconds + 0.04)
                .OrderBy(x => x.PeakTimeSeconds)
                .ThenByDescending(IsManualBeatLabOverlayRenderEvent)
                .ThenBy(x => x.EffectId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var autoBeatLabCount = ordered.Count(IsVariantAutoBeatLabRenderEvent);
            var userOverlayCount = ordered.Count(IsManualBeatLabOverlayRenderEvent);
            // With any automatic mix event, the cap is the larger of the event count and the
            // automatic plus manual count, limited to 360. The list is therefore trimmed only
            // above 360 events; for example, 400 events give a cap of 360.
            if (autoBeatLabCount > 0)
            {
                projectionCap = Math.Min(360, Math.Max(ordered.Count, autoBeatLabCount + userOverlayCount));
            }
            else
            {
                // Without automatic events, the cap is 80 for a stacked projection and 32
                // otherwise.
                projectionCap = additiveProjection ? 80 : 32;
            }
            // Only a list over the cap goes through distributed selection; otherwise the ordered
            // list is returned whole.
            projectionLimited = ordered.Count > projectionCap;
            return projectionLimited
                ? SelectDistributedProjectionEvents(ordered, projectionCap, duration)
                : ordered;
        }
    }
}
