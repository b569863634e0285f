/*
 * Works out the time range a Scene Director preview loops over around the playhead. With an event,
 * the loop brackets the event and is capped at 2.35 s. Without one, the loop is a short window
 * around the playhead whose lead and tail depend on the target kind, capped at 8 s. Both paths
 * pass through FinalizeRange, which enforces a 0.8 s minimum, the cap and the timeline end. The
 * timeline end comes from the session, or is estimated when the session has none.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public sealed class SceneDirectorLoopPreviewService
{
    private const double MinimumLoopDurationSeconds = 0.8;
    private const double MaximumEventLoopDurationSeconds = 2.35;
    private const double MaximumAmbientLoopDurationSeconds = 8.0;

    /// <summary>
    /// Throws on a null session. A null event selects the ambient range, and a null target uses the
    /// default lead and tail.
    /// </summary>
    public (double PreviewStartTimeSeconds, double PreviewEndTimeSeconds) ResolveLoopRange(
        SceneDirectorSessionState session,
        SceneDirectorEventBase? sceneEvent,
        SceneDirectorTargetBinding? target)
    {
        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        var total = NormalizeTimelineTotal(session, sceneEvent);

        if (sceneEvent != null)
        {
            return ResolveEventLoopRange(session, sceneEvent, total);
        }

        return ResolveAmbientLoopRange(session, target, total);
    }

    private static (double StartSeconds, double EndSeconds) ResolveEventLoopRange(
        SceneDirectorSessionState session,
        SceneDirectorEventBase sceneEvent,
        double total)
    {
        var eventStart = ClampFloor(sceneEvent.StartTimeSeconds);
        var eventEnd = Math.Max(eventStart + 0.05, ClampFloor(sceneEvent.EndTimeSeconds));
        // A playhead inside the event is kept. Otherwise the loop centres on a point at most 0.35
        // s into the event, or halfway through for shorter events.
        var playhead = IsWithin(session.PlayheadSeconds, eventStart, eventEnd)
            ? session.PlayheadSeconds
            : eventStart + Math.Min(0.35, (eventEnd - eventStart) * 0.5);
        // The loop starts up to 0.22 s before the playhead and ends at least 0.18 s after the
        // event and 0.95 s after the playhead. E.g. event 10–14 with playhead 12 gives 10–14.18,
        // which exceeds 2.35 s and is replaced by 11.55–13.9.
        var start = Math.Max(0, Math.Min(eventStart, playhead - 0.22));
        var end = Math.Max(eventEnd + 0.18, playhead + 0.95);

        if (end - start > MaximumEventLoopDurationSeconds)
        {
            start = Math.Max(0, playhead - 0.45);
            end = start + MaximumEventLoopDurationSeconds;
        }

        return FinalizeRange(
            start,
            end,
            total,
            MinimumLoopDurationSeconds,
            MaximumEventLoopDurationSeconds);
    }

    private static (double StartSeconds, double EndSeconds) ResolveAmbientLoopRange(
        SceneDirectorSessionState session,
        SceneDirectorTargetBinding? target,
        double total)
    {
        var position = ClampFloor(session.PlayheadSeconds);
        // E.g. a Background target at playhead 5 yields the range 4.8–5.92.
        var lead = target?.Kind switch
        {
            SceneDirectorTargetKind.Background => 0.2,
            SceneDirectorTargetKind.Particles => 0.26,
            SceneDirectorTargetKind.External => 0.3,
            _ => 0.24
        };

        var tail = target?.Kind switch
        {
            SceneDirectorTargetKind.Background => 0.92,
            SceneDirectorTargetKind.Particles => 1.02,
            SceneDirectorTargetKind.External => 1.12,
            _ => 0.98
        };

        var start = Math.Max(0, position - lead);
        var end = Math.Max(start + MinimumLoopDurationSeconds, position + tail);

        return FinalizeRange(start, end, total, MinimumLoopDurationSeconds, MaximumAmbientLoopDurationSeconds);
    }

    /// <summary>
    /// Floors both ends at 0 and enforces the minimum, then the maximum length. When the window
    /// overruns the total, it shifts back inside while keeping its length within bounds. E.g. total
    /// 3 and range 2.5–3.62, with minimum 0.8 and maximum 2.35, becomes end 3 and start 3 −
    /// max(0.8, 0.5) = 2.2.
    /// </summary>
    private static (double StartSeconds, double EndSeconds) FinalizeRange(
        double start,
        double end,
        double total,
        double minimum,
        double maximum)
    {
        start = ClampFloor(start);
        end = Math.Max(start + minimum, ClampFloor(end));

        if (end - start > maximum)
        {
            end = start + maximum;
        }

        if (total > 0 && end > total)
        {
            end = total;
            start = Math.Max(0, end - Math.Min(maximum, Math.Max(minimum, end - start)));
        }

        // Reached when the total clipped the range below the minimum. If the timeline is shorter
        // than the minimum, start stays at 0 and the range stays shorter.
        if (end - start < minimum)
        {
            end = start + minimum;
            if (total > 0 && end > total)
            {
                end = total;
                start = Math.Max(0, end - minimum);
            }
        }

        // The 0.01 s floor keeps end after start even for a zero or tiny total.
        return (start, Math.Max(start + 0.01, end));
    }

    /// <summary>
    /// Uses the session's total when it is finite and positive. Otherwise it estimates one 1.2 s
    /// past the playhead and, with an event, at least 0.6 s past the event's end, so the result is
    /// never zero.
    /// </summary>
    private static double NormalizeTimelineTotal(
        SceneDirectorSessionState session,
        SceneDirectorEventBase? sceneEvent)
    {
        if (double.IsFinite(session.TotalDurationSeconds) && session.TotalDurationSeconds > 0)
        {
            return session.TotalDurationSeconds;
        }

        var calculatedTotal = Math.Max(ClampFloor(session.PlayheadSeconds) + 1.2, 1.2);
        if (sceneEvent != null)
        {
            calculatedTotal = Math.Max(calculatedTotal, ClampFloor(sceneEvent.EndTimeSeconds) + 0.6);
        }

        return calculatedTotal;
    }

    private static bool IsWithin(double value, double start, double end)
    {
        return double.IsFinite(value) && value >= start && value <= end;
    }

    private static double ClampFloor(double value)
    {
        // Maps NaN, infinities and non-positive values to 0.
        return !double.IsFinite(value) || value <= 0 ? 0 : value;
    }
}
