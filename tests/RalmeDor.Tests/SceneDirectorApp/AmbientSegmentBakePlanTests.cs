using System.Reflection;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class AmbientSegmentBakePlanTests
{
    // The ambient planners are internal to the App; they are reached the way the bake runtime
    // reaches them, by name.
    private static object Call(string type, string method, params object?[] args)
    {
        var t = typeof(SceneDirectorAtmosphereSegmentPlan).Assembly.GetType("RalmeDor.App.Features.SceneDirector." + type, throwOnError: true)!;
        // Picks the first public static method with this name and arity. Two overloads with the
        // same parameter count would make the choice arbitrary.
        var m = t.GetMethods(BindingFlags.Public | BindingFlags.Static).First(x => x.Name == method && x.GetParameters().Length == args.Length);
        // Exceptions from the target surface wrapped in TargetInvocationException.
        return m.Invoke(null, args)!;
    }

    private static SceneDirectorLocalEffectEvent Ambient(double start, double end) => new()
    {
        EffectId = SceneDirectorEffectIds.LocalAmbientDust,
        StartTimeSeconds = start,
        EndTimeSeconds = end,
        NumericParams = new Dictionary<string, double> { ["Intensity"] = 0.6, ["Density"] = 0.5 }
    };

    [Fact]
    public void AmbientEventsBecomeBakeRequestsReadFromTheirSegmentStart()
    {
        var late = Ambient(6.0, 14.0);   // runs past the 10 s timeline
        var early = Ambient(1.0, 3.0);
        var events = new List<SceneDirectorEventBase>
        {
            late,
            early,
            Ambient(9.98, 12.0),          // starts in the last 0.05 s: nothing left to bake
            new SceneDirectorLocalEffectEvent { EffectId = SceneDirectorEffectIds.LocalPowerSurge, StartTimeSeconds = 2, EndTimeSeconds = 4 }
        };

        // The power surge is not ambient and the 9.98 s event has too little left, so neither
        // becomes a segment. The rest are ordered by start, not insertion.
        var plan = (SceneDirectorAtmosphereSegmentPlan)Call("SceneDirectorAtmosphereSegmentPlanner", "Build", null, events, 10.0, "SharedPreviewFinalTruth");
        Assert.Equal(new[] { early.EventId, late.EventId }, plan.Segments.Select(x => x.EventId));
        // The late event's 14 s end is clipped to the 10 s timeline, within three decimal places.
        Assert.Equal(10.0, plan.Segments[1].EndSeconds, 3);

        var track = new SceneDirectorAtmosphereTrack { TrackHash = plan.TrackHash, TotalDurationSeconds = 10, Ranges = plan.TrackRanges };
        var renderPlan = (SceneDirectorAmbientRenderPlan)Call("SceneDirectorAmbientRenderPlanBuilder", "Build", null, track, plan, "SharedPreviewFinalTruth");
        var manifest = (SceneDirectorAmbientSegmentBakeManifest)Call("SceneDirectorAmbientSegmentBakePlanner", "Build", plan, renderPlan);

        Assert.Equal(2, manifest.RequestCount);
        Assert.True(manifest.AllRequestsHaveSegmentStartAsSourceOffset);
        // Each bake request reads its source from where its segment starts, not from zero.
        Assert.All(manifest.Requests, r => Assert.Equal(r.SegmentStartSeconds, r.SourceOffsetSeconds));
        // The manifest is tied to the exact segment plan it was built from.
        Assert.Equal(plan.PlanHash, manifest.SegmentPlanHash);
        // Nothing has been baked yet, so outputs cannot be ready.
        Assert.False(manifest.AllBakedOutputsReady);
    }
}
