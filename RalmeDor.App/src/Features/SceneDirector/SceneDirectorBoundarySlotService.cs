/*
 * Turns the boundaries in a story's BasePreview timing map into transition windows, then picks the
 * window to author at a given playhead. BuildSlots loads the map and clamps each boundary into the
 * usable duration. It then places a fixed-width window around each boundary.
 * TryResolveAuthoringSlot calls BuildSlots and scores every slot by a direction-aware distance
 * from the playhead. It returns the nearest slot, stamped with its distance and snap state, if it
 * lies within the forward limit. No state is kept between calls, and logging goes through
 * SceneDirectorLogGate with a key and minimum interval per message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.SceneDirector.Diagnostics;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Centralizes transition slot selection for Cinematic Scene Director.
/// UI must only consume the resolved slot and never own boundary math again.
/// </summary>
public static class SceneDirectorBoundarySlotService
{
    /// <summary>
    /// Largest distance in seconds between the playhead and the winning boundary; beyond it
    /// TryResolveAuthoringSlot fails. Only forward distances can reach it, because backward ones
    /// are capped far lower.
    /// </summary>
    private const double ForwardSnapMaxDistanceSeconds = 4.0;
    /// <summary>
    /// A boundary lying behind the playhead by more than this gets an infinite distance and is
    /// never chosen.
    /// </summary>
    private const double BackwardSnapMaxDistanceSeconds = 0.35;
    /// <summary>
    /// At or below this distance the slot is reported as already on the boundary rather than
    /// snapped to it.
    /// </summary>
    private const double ExactToleranceSeconds = 0.10;

    private static readonly Serilog.ILogger Log =
        Serilog.Log.ForContext("Component", "SceneDirectorBoundarySlotService");

    /// <summary>
    /// Returns true with slot filled when a boundary qualifies. Example with boundaries at 3.0 and
    /// 6.0: playhead 3.2 sees 3.0 as 0.2 behind and 6.0 as 2.8 ahead, so it picks 3.0, which is
    /// snapped because 0.2 &gt; 0.10. Playhead 3.5 rejects 3.0 (0.5 behind) and picks 6.0 at 2.5.
    /// </summary>
    public static bool TryResolveAuthoringSlot(
        VideoStoryCardData story,
        double playheadSeconds,
        double requestedWindowSeconds,
        double totalDurationSeconds,
        out SceneDirectorBoundarySlot slot)
    {
        // The out parameter must be assigned on every path; callers must ignore it whenever the
        // method returns false.
        slot = default!;
        var slots = BuildSlots(story, requestedWindowSeconds, totalDurationSeconds);
        if (slots.Count == 0)
        {
            SceneDirectorLogGate.Warning(
                Log,
                "SD_BOUNDARY_SLOT_NONE",
                $"duration:{totalDurationSeconds:0.0}",
                TimeSpan.FromSeconds(20),
                "[SD_BOUNDARY_SLOT_NONE] Playhead={Playhead:F3}s Duration={Duration:F3}s Action=SkipTransition Reason=NoBasePreviewTimingMapBoundaries",
                playheadSeconds,
                totalDurationSeconds);
            return false;
        }

        // Prefer the boundary ahead of the playhead; a boundary just passed is
        // accepted only within the backward snap distance.
        SceneDirectorBoundarySlot? best = null;
        // Starting at MaxValue lets the first finite distance win. The strict comparison below
        // keeps the earlier slot, in OrderIndex order, when two distances tie.
        var bestDistance = double.MaxValue;
        foreach (var boundarySlot in slots)
        {
            var directionalDistance = ResolveDirectionalDistance(boundarySlot, playheadSeconds);
            // Infinity marks a boundary too far behind the playhead; it is logged and skipped.
            if (double.IsPositiveInfinity(directionalDistance))
            {
                SceneDirectorLogGate.Debug(
                    Log,
                    "SD_BOUNDARY_SLOT_REJECTED_BACKWARD",
                    $"{boundarySlot.StartToken}->{boundarySlot.EndToken}:{Math.Round(boundarySlot.BoundaryTimeSeconds, 2)}",
                    TimeSpan.FromSeconds(20),
                    "[SD_BOUNDARY_SLOT_REJECTED_BACKWARD] Playhead={Playhead:F3}s Boundary={Boundary} BoundaryTime={BoundaryTime:F3}s Start={Start:F3}s End={End:F3}s MaxBackward={MaxBackward:F3}s Source={Source}",
                    playheadSeconds,
                    $"{boundarySlot.StartToken}->{boundarySlot.EndToken}",
                    boundarySlot.BoundaryTimeSeconds,
                    boundarySlot.StartSeconds,
                    boundarySlot.EndSeconds,
                    BackwardSnapMaxDistanceSeconds,
                    boundarySlot.Source);
                continue;
            }
            if (directionalDistance < bestDistance)
            {
                bestDistance = directionalDistance;
                best = boundarySlot;
            }
        }

        // This log runs even when nothing qualified; the distance is then reported as -1.
        SceneDirectorLogGate.Debug(
            Log,
            "SD_BOUNDARY_SLOT_SELECTION",
            $"{slots.Count}:{best?.StartToken}->{best?.EndToken}:{Math.Round(playheadSeconds, 1)}",
            TimeSpan.FromSeconds(6),
            "[SD_BOUNDARY_SLOT_SELECTION] Playhead={Playhead:F3}s SlotCount={SlotCount} BestBoundary={BestBoundary} BestBoundaryTime={BestBoundaryTime:F3}s BestDistance={BestDistance:F3}s Source={Source}",
            playheadSeconds,
            slots.Count,
            best is null ? "<none>" : $"{best.Value.StartToken}->{best.Value.EndToken}",
            best is null ? -1.0 : best.Value.BoundaryTimeSeconds,
            bestDistance == double.MaxValue || double.IsPositiveInfinity(bestDistance) ? -1.0 : bestDistance,
            best?.Source ?? "<none>");

        // Reached only when every slot was rejected as too far behind.
        if (best is null)
        {
            return false;
        }

        if (bestDistance > ForwardSnapMaxDistanceSeconds)
        {
            SceneDirectorLogGate.Warning(
                Log,
                "SD_BOUNDARY_SLOT_TOO_FAR",
                $"{best.Value.StartToken}->{best.Value.EndToken}:{Math.Round(playheadSeconds, 1)}",
                TimeSpan.FromSeconds(10),
                "[SD_BOUNDARY_SLOT_TOO_FAR] Playhead={Playhead:F3}s Boundary={Boundary} BoundaryTime={BoundaryTime:F3}s Distance={Distance:F3}s MaxForward={MaxForward:F3}s Action=SkipTransition Source={Source}",
                playheadSeconds,
                $"{best.Value.StartToken}->{best.Value.EndToken}",
                best.Value.BoundaryTimeSeconds,
                bestDistance,
                ForwardSnapMaxDistanceSeconds,
                best.Value.Source);
            return false;
        }

        // Both the reason text and WasSnapped below come from the same 0.10 threshold, so they
        // always agree.
        var reason = bestDistance <= ExactToleranceSeconds
            ? "AlreadyOnBasePreviewBoundary"
            : "AutoSnappedToBasePreviewBoundary";

        // Copies the chosen slot, keeping its tokens and window from BuildSlots, and fills in the
        // distance and snap fields that BuildSlots left at zero and false.
        slot = best.Value with
        {
            DistanceSeconds = bestDistance,
            WasSnapped = bestDistance > ExactToleranceSeconds,
            SnapReason = reason
        };

        SceneDirectorLogGate.Information(
            Log,
            "SD_BOUNDARY_SLOT_RESOLVED",
            $"{slot.StartToken}->{slot.EndToken}:{Math.Round(slot.BoundaryTimeSeconds, 2)}:{slot.WasSnapped}",
            TimeSpan.FromSeconds(2),
            "[SD_BOUNDARY_SLOT_RESOLVED] Playhead={Playhead:F3}s Boundary={Boundary} BoundaryTime={BoundaryTime:F3}s Start={Start:F3}s End={End:F3}s Distance={Distance:F3}s WasSnapped={WasSnapped} Reason={Reason} Source={Source}",
            playheadSeconds,
            $"{slot.StartToken}->{slot.EndToken}",
            slot.BoundaryTimeSeconds,
            slot.StartSeconds,
            slot.EndSeconds,
            slot.DistanceSeconds,
            slot.WasSnapped,
            slot.SnapReason,
            slot.Source);
        return true;
    }

    /// <summary>
    /// Returns an empty list for a null story, an unloadable map, or a map without boundaries.
    /// Otherwise it returns one slot per boundary, in OrderIndex order. Public, so callers can list
    /// the slots without resolving one.
    /// </summary>
    public static IReadOnlyList<SceneDirectorBoundarySlot> BuildSlots(
        VideoStoryCardData? story,
        double requestedWindowSeconds,
        double totalDurationSeconds)
    {
        if (story is null)
        {
            return Array.Empty<SceneDirectorBoundarySlot>();
        }

        // Slots come only from the BasePreview timing map; without it there are no slots.
        if (!SceneDirectorBasePreviewTimingMapService.TryLoad(story.SceneDirectorBasePreviewTimingMapPath, out var basePreviewMap))
        {
            SceneDirectorLogGate.Warning(
                Log,
                "SD_BOUNDARY_SLOT_MAP_MISSING",
                story.SceneDirectorBasePreviewTimingMapPath ?? "<null>",
                TimeSpan.FromSeconds(30),
                "[SD_BOUNDARY_SLOT_MAP_MISSING] Preview={Preview} TimingMap={TimingMap} Action=ReturnNoSlots Reason=SceneDirectorMustUseBasePreviewTimingMap",
                story.SceneDirectorBasePreviewPath ?? "<null>",
                story.SceneDirectorBasePreviewTimingMapPath ?? "<null>");
            return Array.Empty<SceneDirectorBoundarySlot>();
        }

        // TryLoad succeeded, so the map is non-null here.
        if (basePreviewMap!.Boundaries.Count == 0)
        {
            return Array.Empty<SceneDirectorBoundarySlot>();
        }

        // The map's own duration takes precedence over the caller's value.
        var safeDurationSeconds = ResolveSafeTotalDuration(basePreviewMap.TotalDurationSeconds, totalDurationSeconds);
        // A non-positive request falls back to 0.8 s. The width is then clamped to 0.28–2.2 s, so
        // 0.8 gives a half window of 0.4 and 5.0 gives 1.1.
        var halfWindow = Math.Clamp(requestedWindowSeconds > 0 ? requestedWindowSeconds : 0.8, 0.28, 2.2) / 2.0;

        var slots = new List<SceneDirectorBoundarySlot>(basePreviewMap.Boundaries.Count);
        // Ordering here fixes the slot order, and so the tie-break in TryResolveAuthoringSlot.
        foreach (var boundary in basePreviewMap.Boundaries.OrderBy(x => x.OrderIndex))
        {
            // Boundaries outside the timeline are pulled onto its ends.
            var safeBoundary = Math.Clamp(boundary.BoundaryTimeSeconds, 0, safeDurationSeconds);
            var windowStart = Math.Max(0.0, safeBoundary - halfWindow);
            // The end is measured from the shifted start, so near zero the window keeps its full
            // width. For boundary 0.1 with half window 0.4, the window is 0–0.8. Only the duration
            // cap can shorten it, as with boundary 9.9 in 10 s, which gives 9.5–10.0.
            var windowEnd = Math.Min(safeDurationSeconds, windowStart + (halfWindow * 2.0));
            if (windowEnd <= windowStart + 0.18)
            {
                windowEnd = Math.Min(safeDurationSeconds, windowStart + 0.18);
            }

            // Distance starts at 0 and the snap flag at false; TryResolveAuthoringSlot replaces
            // them on the copy it returns.
            slots.Add(new SceneDirectorBoundarySlot(
                boundary.StartToken,
                boundary.EndToken,
                windowStart,
                windowEnd,
                safeBoundary,
                0,
                false,
                "BasePreviewTimingMapBoundary",
                "BasePreviewTimingMap"));
        }

        // The summary is also part of the log gate key, so a changed boundary list is logged again
        // without waiting out the interval.
        var summary = string.Join(" | ", slots.Select(x => $"{x.StartToken}->{x.EndToken}@{x.BoundaryTimeSeconds:0.000}s"));
        SceneDirectorLogGate.Debug(
            Log,
            "SD_BOUNDARY_SLOT_BUILD",
            $"{slots.Count}:{safeDurationSeconds:0.0}:{summary}",
            TimeSpan.FromSeconds(30),
            "[SD_BOUNDARY_SLOT_BUILD] SlotCount={SlotCount} Duration={Duration:F3}s Source=BasePreviewTimingMap Slots={Slots}",
            slots.Count,
            safeDurationSeconds,
            summary);
        return slots;
    }

    /// <summary>
    /// Forward distance is unbounded, and backward distance counts up to 0.35. For boundary 5.0,
    /// playhead 4.0 gives 1.0, playhead 5.0 gives 0, playhead 5.2 gives 0.2, and playhead 5.5 gives
    /// infinity.
    /// </summary>
    private static double ResolveDirectionalDistance(SceneDirectorBoundarySlot slot, double playheadSeconds)
    {
        if (playheadSeconds < slot.BoundaryTimeSeconds)
        {
            return slot.BoundaryTimeSeconds - playheadSeconds;
        }

        var backwardDistance = playheadSeconds - slot.BoundaryTimeSeconds;
        if (backwardDistance <= BackwardSnapMaxDistanceSeconds)
        {
            return backwardDistance;
        }

        return double.PositiveInfinity;
    }

    /// <summary>
    /// The map duration is used when above 0.001, otherwise the caller's value. The floor keeps the
    /// upper bound passed to Math.Clamp positive, because Math.Clamp throws when its maximum is
    /// below its minimum.
    /// </summary>
    private static double ResolveSafeTotalDuration(double mapDurationSeconds, double totalDurationSeconds)
    {
        var candidate = mapDurationSeconds > 0.001 ? mapDurationSeconds : totalDurationSeconds;
        return Math.Max(0.001, candidate);
    }
}
