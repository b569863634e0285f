/*
 * Turns scene events into an atmosphere track: it keeps ambient local effect events, sorts them,
 * converts each into a range fitted to the given duration, and stamps the result with a hash of
 * its contents. The track is logged before it is returned.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAtmosphereTrackPlanner
{
    public static SceneDirectorAtmosphereTrack Build(IEnumerable<SceneDirectorEventBase> events, double totalDurationSeconds)
    {
        // Negative durations become zero, and a null event list is treated as empty.
        var duration = Math.Max(0, totalDurationSeconds);
        var localEvents = (events ?? Array.Empty<SceneDirectorEventBase>())
            .OfType<SceneDirectorLocalEffectEvent>()
            .Where(SceneDirectorAmbientLayerRules.IsAmbientEvent)
            .OrderBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.StackOrder)
            .ThenBy(x => x.EventId)
            .ToList();

        // Events for which the adapter returns null are dropped here, so SourceEventCount can be
        // larger than the number of ranges.
        var ranges = localEvents
            .Select(x => SceneDirectorAmbientEventAdapter.TryCreateRange(x, duration))
            .Where(x => x is not null)
            .Select(x => x!)
            .ToList();

        var trackHash = BuildTrackHash(duration, ranges);
        var track = new SceneDirectorAtmosphereTrack
        {
            TrackHash = trackHash,
            TotalDurationSeconds = duration,
            SourceEventCount = localEvents.Count,
            HasUserOwnedRanges = ranges.Any(x => x.UserOwned),
            Ranges = ranges
        };

        Serilog.Log.Information(
            "[SD_ATMOSPHERE_TRACK_RESOLVED] TrackHash={TrackHash} SourceEvents={SourceEvents} Ranges={Ranges} UserOwned={UserOwned} Duration={Duration:F3}s Owner=SceneDirector Role=ExecutionDerived",
            track.TrackHash,
            track.SourceEventCount,
            track.Ranges.Count,
            track.HasUserOwnedRanges,
            track.TotalDurationSeconds);

        return track;
    }

    private static string BuildTrackHash(double duration, IReadOnlyList<SceneDirectorAtmosphereTrackRange> ranges)
    {
        // Parts go in a fixed order, schema tag and duration first, then eight values per range;
        // reordering or adding parts changes every hash produced.
        var parts = new List<object?>
        {
            "sd-ambient-truth-v1",
            "AtmosphereTrack",
            duration
        };

        foreach (var range in ranges)
        {
            parts.Add(range.SourceEventId);
            parts.Add(range.EffectId);
            parts.Add(range.StartSeconds);
            parts.Add(range.EndSeconds);
            parts.Add(range.StackOrder);
            parts.Add(range.TargetHash);
            parts.Add(range.ParamHash);
            parts.Add(range.UserOwned ? "user" : "auto");
        }

        return SceneDirectorAmbientPlanHash.Build(parts.ToArray());
    }
}
