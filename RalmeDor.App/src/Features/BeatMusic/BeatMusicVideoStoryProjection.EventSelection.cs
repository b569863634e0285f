/*
 * Chooses which beat effect events reach a capped video projection, logs whether that choice met
 * its coverage contract, and turns prepared media slots into raw video segment events for the
 * scene director. Selection sorts events into manual and variant-auto kinds through two marker
 * predicates, keeps every manual event that fits, and spreads the remaining room evenly over the
 * timeline. Segment building filters slots to existing prepared videos, orders them by timeline,
 * and gives each its list position as stack order, label number and fallback id input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.BeatMusic;

internal static partial class BeatMusicVideoStoryProjection
{
    /// <summary>
    /// Returns the input unchanged when it already fits the cap; otherwise it fills up to cap
    /// events in three passes: manual overlays by peak time, one auto-pool event per equal time
    /// slice, then the earliest leftovers. Example: cap 10 with 2 manual events and duration 16
    /// leaves 8 slices of 2 s, so slice 3 covers [6, 8).
    /// </summary>
    private static IReadOnlyList<BeatFxProEvent> SelectDistributedProjectionEvents(
        IReadOnlyList<BeatFxProEvent> input,
        int cap,
        double duration)
    {
        if (input.Count <= cap)
        {
            return input;
        }

        var selected = new List<BeatFxProEvent>();
        var selectedIds = new HashSet<Guid>();

        // Ignores null, anything past the cap, and any event whose EventId was already taken, so
        // the three passes never add one event twice.
        void Add(BeatFxProEvent? candidate)
        {
            if (candidate == null || selected.Count >= cap || !selectedIds.Add(candidate.EventId))
            {
                return;
            }

            selected.Add(candidate);
        }

        // Manual events go first, so they can use up the whole cap and leave no room for auto
        // events.
        foreach (var manual in input
            .Where(IsManualBeatLabOverlayRenderEvent)
            .OrderBy(x => x.PeakTimeSeconds))
        {
            Add(manual);
        }

        var remainingBeforePlan = cap - selected.Count;
        if (remainingBeforePlan <= 0)
        {
            return selected.OrderBy(x => x.PeakTimeSeconds).ToList();
        }

        // The pool holds every event not yet chosen, including events that match neither
        // predicate, sorted by peak time and then effect id for a stable order.
        var autoPool = input
            .Where(x => !selectedIds.Contains(x.EventId))
            .OrderBy(x => x.PeakTimeSeconds)
            .ThenBy(x => x.EffectId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // One slice per free slot; the slices are half-open, so an event peaking exactly at the
        // duration falls into no slice and can only come in through the leftover pass.
        var perSegment = Math.Max(1, remainingBeforePlan);
        for (var segmentIndex = 0; segmentIndex < perSegment && selected.Count < cap; segmentIndex++)
        {
            var start = duration * segmentIndex / perSegment;
            var end = duration * (segmentIndex + 1) / perSegment;
            // Within a slice, variant-auto events come first because true sorts after false when
            // ordering descending; ties go to the earliest peak.
            var segmentPick = autoPool
                .Where(x => !selectedIds.Contains(x.EventId))
                .Where(x => x.PeakTimeSeconds >= start && x.PeakTimeSeconds < end)
                .OrderByDescending(IsVariantAutoBeatLabRenderEvent)
                .ThenBy(x => x.PeakTimeSeconds)
                .FirstOrDefault();
            Add(segmentPick);
        }

        // Fills any slots left by empty slices with the earliest unchosen events, which favours
        // the start of the timeline.
        var late = autoPool
            .Where(x => !selectedIds.Contains(x.EventId))
            .OrderBy(x => x.PeakTimeSeconds);
        foreach (var candidate in late)
        {
            Add(candidate);
        }

        // Keeps the first event for each id, then orders by peak time and effect id.
        return selected
            .GroupBy(x => x.EventId)
            .Select(x => x.First())
            .OrderBy(x => x.PeakTimeSeconds)
            .ThenBy(x => x.EffectId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Logs one summary line for a projection; it changes nothing and only reports Pass. Pass holds
    /// when the input has no auto events, or when the projection keeps at least one auto event, has
    /// one peak at or after 9 s, and its last peak is within 1.5 s of the end. Example: duration 12
    /// needs a last peak of at least 10.5.
    /// </summary>
    private static void LogBeatVariantProjectionEventContract(
        IReadOnlyList<BeatFxProEvent> input,
        IReadOnlyList<BeatFxProEvent> projected,
        double duration,
        bool additiveProjection,
        int projectionCap,
        bool projectionLimited)
    {
        // Null lists count as empty, and first and last then log as 0.
        var projectedAscending = (projected ?? Array.Empty<BeatFxProEvent>())
            .OrderBy(x => x.PeakTimeSeconds)
            .ToList();
        var first = projectedAscending.Count == 0 ? 0 : projectedAscending[0].PeakTimeSeconds;
        var last = projectedAscending.Count == 0 ? 0 : projectedAscending[^1].PeakTimeSeconds;
        var after9 = projectedAscending.Count(x => x.PeakTimeSeconds >= 9.0);
        double maxGap = 0;
        for (var i = 1; i < projectedAscending.Count; i++)
        {
            // MaxGap is the largest step between neighbouring peaks after sorting, so it is never
            // negative.
            maxGap = Math.Max(maxGap, Math.Max(0, projectedAscending[i].PeakTimeSeconds - projectedAscending[i - 1].PeakTimeSeconds));
        }
        var inputAutoCount = (input ?? Array.Empty<BeatFxProEvent>()).Count(IsVariantAutoBeatLabRenderEvent);
        var inputManualCount = (input ?? Array.Empty<BeatFxProEvent>()).Count(IsManualBeatLabOverlayRenderEvent);
        var projectedAutoCount = projectedAscending.Count(IsVariantAutoBeatLabRenderEvent);
        var pass = inputAutoCount == 0
            || (projectedAutoCount > 0 && last >= Math.Max(0, duration - 1.5) && after9 > 0);
        Serilog.Log.Information(
            "[BEAT_VARIANT_PROJECTION_EVENT_CONTRACT] Input={Input} AutoInput={AutoInput} ManualInput={ManualInput} Projected={Projected} " +
            "AutoProjected={AutoProjected} Cap={Cap} Limited={Limited} Additive={Additive} First={First:0.000} Last={Last:0.000} After9={After9} MaxGap={MaxGap:0.000} Duration={Duration:0.000} Pass={Pass}",
            input?.Count ?? 0,
            inputAutoCount,
            inputManualCount,
            projectedAscending.Count,
            projectedAutoCount,
            projectionCap,
            projectionLimited,
            additiveProjection,
            first,
            last,
            after9,
            maxGap,
            duration,
            pass);
    }

    /// <summary>
    /// Manual means user-owned and carrying none of the auto markers. The auto predicate looks at
    /// more fields and markers, so a user-owned event with a LookDeck marker, or with an auto
    /// marker only in BeatKind or VariantStyle, counts as both kinds.
    /// </summary>
    private static bool IsManualBeatLabOverlayRenderEvent(BeatFxProEvent? ev)
    {
        if (ev == null || !ev.IsUserOwned)
        {
            return false;
        }

        // An autofx_ placement id rules out manual even when the event is user-owned.
        if ((ev.UserPlacementId ?? string.Empty).StartsWith("autofx_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The fields are joined with spaces, so a marker is found in any of them, with case
        // ignored.
        var marker = $"{ev.Reason} {ev.EffectFitReason} {ev.BindingStatus}";
        if (marker.Contains("VariantAutoFx", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("AutoFxManifest", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("ImportedForBeatLab", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses no ownership check, so ownership alone never rules an event out of the auto kind.
    /// </summary>
    private static bool IsVariantAutoBeatLabRenderEvent(BeatFxProEvent? ev)
    {
        if (ev == null)
        {
            return false;
        }

        if ((ev.UserPlacementId ?? string.Empty).StartsWith("autofx_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var marker = $"{ev.Reason} {ev.EffectFitReason} {ev.BindingStatus} {ev.BeatKind} {ev.VariantStyle}";
        return marker.Contains("VariantAutoFx", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("AutoFxManifest", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("ImportedForBeatLab", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("LookDeckReadableFx", StringComparison.OrdinalIgnoreCase)
            || marker.Contains("LookDeckReadablePreview", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a key from the effect, label, timing, target and direction, with numbers rounded to
    /// three decimals, so events that differ by less than a millisecond in peak or duration get the
    /// same key.
    /// </summary>
    private static string BuildRenderEventFallbackKey(BeatFxProEvent ev)
        => $"{ev.EffectId}|{ev.DisplayName}|{ev.PeakTimeSeconds:0.000}|{ev.DurationSeconds:0.000}|" +
           $"{ev.UserTargetRegion}|{ev.UserBoundPart}|{ev.DirectionX:0.000}|{ev.DirectionY:0.000}";

    /// <summary>
    /// Only reports MISSING_VIDEO_SEGMENT when there is no direct binding, no prepared render path,
    /// and a video segment was given; with no segment at all the status is OK.
    /// </summary>
    private static string ResolveUserHeroBindingStatus(
        bool hasVideoBinding,
        BeatMusicPreparedMediaSlot? preparedSlot,
        SceneDirectorVideoEvent? videoSegment)
    {
        if (hasVideoBinding)
        {
            return "OK";
        }
        if (preparedSlot != null && !string.IsNullOrWhiteSpace(preparedSlot.RenderPath))
        {
            return "OK";
        }
        if (videoSegment == null)
        {
            return "OK";
        }
        return "MISSING_VIDEO_SEGMENT";
    }

    /// <summary>
    /// Tests are done in order and the first match wins, so "HipSwipe" maps to ParticleRibbon and
    /// "StepFlash" to ContactSpark. A null effect id maps to EffectSpecific.
    /// </summary>
    private static string ResolveMotionFxPrimitiveHint(BeatFxProEvent beatEvent)
    {
        var id = beatEvent.EffectId ?? string.Empty;
        if (id.Contains("ColorTrail", StringComparison.OrdinalIgnoreCase))
        {
            return "EnergyRibbon";
        }

        if (id.Contains("Hip", StringComparison.OrdinalIgnoreCase))
        {
            return "ParticleRibbon";
        }

        if (id.Contains("Swipe", StringComparison.OrdinalIgnoreCase)
            || id.Contains("Echo", StringComparison.OrdinalIgnoreCase))
        {
            return "SwipeTrail";
        }

        if (id.Contains("Step", StringComparison.OrdinalIgnoreCase)
            || id.Contains("Spark", StringComparison.OrdinalIgnoreCase))
        {
            return "ContactSpark";
        }

        if (id.Contains("Orbit", StringComparison.OrdinalIgnoreCase))
        {
            return "OrbitField";
        }

        if (id.Contains("Flash", StringComparison.OrdinalIgnoreCase)
            || id.Contains("Pulse", StringComparison.OrdinalIgnoreCase))
        {
            return "LocalizedBeatPop";
        }

        if (id.Contains("Blur", StringComparison.OrdinalIgnoreCase)
            || id.Contains("Smear", StringComparison.OrdinalIgnoreCase))
        {
            return "SmearVector";
        }

        return "EffectSpecific";
    }

    /// <summary>
    /// A slot whose prepared file is not found on disk is left out, so the indices given to
    /// CreateBeatVideoSegment count only the kept slots.
    /// </summary>
    private static IReadOnlyList<SceneDirectorVideoEvent> BuildBeatVideoSegments(BeatMusicRenderPackage package)
        => package.MediaSlots
            .Where(x => x.PreparedAsVideo && File.Exists(x.RenderPath))
            .OrderBy(x => x.TimelineStartSeconds)
            .ThenBy(x => x.TimelineEndSeconds)
            .Select((slot, index) => CreateBeatVideoSegment(slot, index))
            .ToList();

    /// <summary>
    /// Makes timeline and source ranges usable. Example: timeline start -1 with end 0.02 becomes 0
    /// to 0.05, and a source in of 2 with source out 0 becomes 2 to 2.05.
    /// </summary>
    private static SceneDirectorVideoEvent CreateBeatVideoSegment(BeatMusicPreparedMediaSlot slot, int index)
    {
        var start = Math.Max(0, slot.TimelineStartSeconds);
        var end = Math.Max(start + 0.05, slot.TimelineEndSeconds);
        var sourceIn = Math.Max(0, slot.SourceInSeconds);
        var sourceOut = slot.SourceOutSeconds > sourceIn
            ? slot.SourceOutSeconds
            : sourceIn + Math.Max(0.05, end - start);
        // The id must be in GUID form, because Guid.Parse below throws a FormatException on any
        // other text.
        var segmentId = NormalizeRawVideoSegmentId(slot, index);
        // Blank media unit and group ids fall back to ids built from the segment id, so each slot
        // gets its own.
        var mediaUnitId = string.IsNullOrWhiteSpace(slot.MediaUnitId)
            ? $"BeatMedia:{segmentId}"
            : slot.MediaUnitId;
        var groupId = string.IsNullOrWhiteSpace(slot.GroupId)
            ? $"BeatGroup:{segmentId}"
            : slot.GroupId;

        var evt = new SceneDirectorVideoEvent
        {
            EventId = Guid.Parse(segmentId),
            Source = SceneDirectorEventSource.BeatAnalyzer,
            OwnershipState = SceneDirectorOwnershipState.AutoOwned,
            LockState = SceneDirectorEventLockState.AutoEditable,
            StartTimeSeconds = start,
            EndTimeSeconds = end,
            StackOrder = index,
            Label = string.IsNullOrWhiteSpace(slot.Label) ? $"Beat video {index + 1}" : slot.Label,
            SourcePath = slot.RenderPath,
            ProxyVideoPath = slot.RenderPath,
            SourceInSeconds = sourceIn,
            SourceOutSeconds = sourceOut,
            SourceDurationSeconds = Math.Max(sourceOut, slot.DurationSeconds),
            TrackIndex = 0,
            IsPrimaryRawVideoSource = true,
            MediaUnitId = mediaUnitId,
            GroupId = groupId
        };
        // The metadata copies the slot's render path, kinds and binding details so later stages
        // can tell this is a raw beat-card video segment; blank kinds fall back to slot.Kind.
        evt.ProjectionStringMetadata["RawVideoSource"] = "true";
        evt.ProjectionStringMetadata["Origin"] = "BeatMusicCard";
        evt.ProjectionStringMetadata["BeatFxVideoSegment"] = "true";
        evt.ProjectionStringMetadata["BeatFxSlotLabel"] = slot.Label;
        evt.ProjectionStringMetadata["BeatFxOriginalKind"] = string.IsNullOrWhiteSpace(slot.OriginalKind) ? slot.Kind : slot.OriginalKind;
        evt.ProjectionStringMetadata["BeatFxRenderKind"] = string.IsNullOrWhiteSpace(slot.RenderKind) ? slot.Kind : slot.RenderKind;
        evt.ProjectionStringMetadata["BeatFxPreparedPath"] = slot.RenderPath;
        evt.ProjectionStringMetadata["RawVideoSegmentId"] = segmentId;
        evt.ProjectionStringMetadata["MediaUnitId"] = mediaUnitId;
        evt.ProjectionStringMetadata["GroupId"] = groupId;
        evt.ProjectionStringMetadata["BeatFxFinalRenderSegmentBound"] = "true";
        evt.ProjectionStringMetadata["BeatFxVideoBindingState"] = string.IsNullOrWhiteSpace(slot.VideoBindingState)
            ? "PreparedVideoSegmentBound"
            : slot.VideoBindingState;
        evt.ProjectionNumericMetadata["BeatFxPreparedAsVideo"] = slot.PreparedAsVideo ? 1d : 0d;
        evt.ProjectionNumericMetadata["ClipMotionIntensity"] = slot.ClipMotionIntensity;
        evt.ProjectionNumericMetadata["ClipActionPeakSeconds"] = slot.ClipActionPeakSeconds;
        evt.ProjectionNumericMetadata["ClipDropAlignmentConfidence"] = slot.ClipDropAlignmentConfidence;
        evt.ProjectionNumericMetadata["BeatFxFinalRenderSegmentBound"] = 1d;
        // NormalizeVideo runs after all fields and metadata are set, just before the event is
        // returned.
        evt.NormalizeVideo();
        return evt;
    }

}
