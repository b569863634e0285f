using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.HeroFx;

public class HeroFxGraphPlanTests
{
    /// <summary>
    /// Projects a one-event timeline and turns its hero event into the values a render segment
    /// carries: the event's params, the target geometry and, when a frame is given, the evidence
    /// its support maps yield (as the runtime writes it before the graph is resolved).
    /// </summary>
    private static Dictionary<string, double> SegmentValues(string effectId, byte[]? frame)
    {
        // The target centre (0.4, 0.55) and radius 0.12 are repeated by hand in the scopes and the
        // contract calls below.
        var target = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.4, YNorm = 0.55, RadiusNorm = 0.12 };
        var timeline = new SceneDirectorTimeline();
        timeline.UpsertTarget(target);
        var hero = new SceneDirectorLocalEffectEvent
        {
            EffectId = effectId,
            Source = SceneDirectorEventSource.User,
            OwnershipState = SceneDirectorOwnershipState.UserCreated,
            StartTimeSeconds = 1,
            EndTimeSeconds = 2.5,
            TargetBinding = target.Clone()
        };
        hero.NumericParams["Intensity"] = 0.8;
        timeline.AddOrReplaceEvent(hero);

        // A single committed event must project to exactly one render event.
        var projected = (SceneDirectorLocalEffectEvent)SceneDirectorRenderProjectionService.BuildCommitted(timeline).RenderEvents.Single();
        // The copy is case-insensitive, so the params and the added geometry keys are looked up
        // regardless of case.
        var values = new Dictionary<string, double>(projected.NumericParams, StringComparer.OrdinalIgnoreCase)
        {
            ["centerX"] = projected.TargetBinding!.XNorm,
            ["centerY"] = projected.TargetBinding.YNorm,
            ["radius"] = projected.TargetBinding.RadiusNorm,
            ["targetKind"] = 1
        };
        if (frame != null)
        {
            // These scope arguments repeat the target's centre and radius.
            var scope = HeroFxApp.New("HeroFxGraphV2TargetScope", 1f, 0.4f, 0.55f, 0.12f, 0f, 0f);
            var bundle = HeroFxApp.Call("HeroFxGraphV2SupportMapGenerator", "BuildFromRgba", frame, FrameSize, FrameSize, scope, "event", "target", 1, 0d, 384)!;
            var family = Enum.Parse(HeroFxApp.Type("HeroFxGraphV2EffectFamily"), "PowerSurge");
            var snapshot = HeroFxApp.Call("HeroFxGraphV2SupportMapCoreV2", "BuildSnapshot", bundle, scope, family)!;
            HeroFxApp.Call("HeroFxGraphV2SupportEvidenceParamWriter", "Write", values, snapshot, true);
        }

        return values;
    }

    private const int FrameSize = 128;

    /// <summary>A dark frame, with a bright diagonal line crossing the target when asked.</summary>
    private static byte[] Frame(bool brightLine)
    {
        var rgba = new byte[FrameSize * FrameSize * 4];
        for (var y = 0; y < FrameSize; y++)
        {
            for (var x = 0; x < FrameSize; x++)
            {
                var o = (y * FrameSize + x) * 4;
                // The line x − 51 = y − 70 is three pixels thick. It passes through (51, 70),
                // which is the target centre 0.4 × 128 and 0.55 × 128, rounded.
                var onLine = brightLine && Math.Abs((x - 51) - (y - 70)) <= 1;
                rgba[o] = rgba[o + 1] = rgba[o + 2] = onLine ? (byte)250 : (byte)40;
                rgba[o + 3] = 255;
            }
        }

        return rgba;
    }

    /// <summary>The same chain the ROI runtime layer builder runs for a segment.</summary>
    private static object ResolveGraph(string? effectId, Dictionary<string, double> values)
    {
        // The order matters: the feed is built from the contract, and ResolveAndWrite writes the
        // sd* values the tests then read from values.
        var contract = HeroFxApp.Call("SceneDirectorEffectApplicationContractResolver", "Resolve", effectId, values, 1f, 0f, 0f, 0.12f)!;
        var feed = HeroFxApp.Call("SceneDirectorEffectSupportFeedResolver", "Resolve", values, contract, 1f, 0f, 0f, 0.12f)!;
        var scope = HeroFxApp.New("HeroFxGraphV2TargetScope", 1f, (float)values["centerX"], (float)values["centerY"], 0.12f, 0f, 0f);
        return HeroFxApp.Call("HeroFxGraphV2Resolver", "ResolveAndWrite", effectId, values, contract, feed, scope)!;
    }

    /// <summary>
    /// Roles and dependencies are compared as strings, because the pass types are reached only by
    /// reflection.
    /// </summary>
    private static List<(string Role, bool SafeFallback, List<string> DependsOn)> Passes(object plan)
        => HeroFxApp.Get<System.Collections.IEnumerable>(plan, "Passes").Cast<object>()
            .Select(p => (HeroFxApp.Get<object>(p, "Role").ToString()!,
                          HeroFxApp.Get<bool>(p, "IsSafeFallback"),
                          HeroFxApp.Get<System.Collections.IEnumerable>(p, "DependsOn").Cast<object>().Select(d => d.ToString()!).ToList()))
            .ToList();

    [Fact]
    public void Hero_power_surge_on_a_timeline_event_plans_the_route_graph_in_dependency_order()
    {
        var values = SegmentValues("VS|SD.Local.PowerSurge", Frame(brightLine: true));

        var plan = ResolveGraph("VS|SD.Local.PowerSurge", values);

        Assert.Equal("PowerSurge", HeroFxApp.Get<object>(plan, "Family").ToString());
        var passes = Passes(plan);
        // The bright line is both an energy route and a specular highlight, so material spill joins.
        Assert.Equal(new[] { "Anchor", "Flow", "CoreEnergy", "MaterialReaction", "FinalUnifier" }, passes.Select(p => p.Role));
        // Every pass depends only on passes planned before it.
        for (var i = 0; i < passes.Count; i++)
        {
            // Every dependency must name a pass planned earlier.
            Assert.All(passes[i].DependsOn, d => Assert.Contains(d, passes.Take(i).Select(p => p.Role)));
        }
        Assert.True(HeroFxApp.Get<bool>(plan, "PassEvidenceComplete"));
        Assert.DoesNotContain(passes, p => p.SafeFallback);
        Assert.Equal(1001, values["sdHeroFxGraphPlannerCode"]);
        Assert.Equal(5, values["sdHeroFxPassCount"]);
        Assert.True(values["sdHeroFxActiveArcCount"] >= 1);
        Assert.Equal(0, values["sdHeroFxPassSafeFallbackCount"]);
        Assert.Equal(1, values["sdHeroFxMultiPassValidationPassed"]);
    }

    [Fact]
    public void Missing_route_evidence_or_an_unknown_effect_id_falls_back_to_a_minimal_safe_graph()
    {
        var noRoute = SegmentValues("VS|SD.Local.PowerSurge", Frame(brightLine: false));
        var fallback = Passes(ResolveGraph("VS|SD.Local.PowerSurge", noRoute));

        // A flat frame has no energy route: the anchor plus one tiny spark, nothing that crawls.
        Assert.Equal(new[] { "Anchor", "CoreEnergy" }, fallback.Select(p => p.Role));
        Assert.True(fallback[1].SafeFallback);
        Assert.Equal(1, noRoute["sdHeroFxPassSafeFallbackCount"]);

        // A misspelt id resolves to the Unknown family with a lone FinalUnifier pass.
        var typo = SegmentValues("VS|SD.Local.PowerSurj", Frame(brightLine: true));
        var unknownPlan = ResolveGraph("VS|SD.Local.PowerSurj", typo);

        Assert.Equal("Unknown", HeroFxApp.Get<object>(unknownPlan, "Family").ToString());
        Assert.Equal(new[] { "FinalUnifier" }, Passes(unknownPlan).Select(p => p.Role));
        Assert.Equal(1099, typo["sdHeroFxGraphPlannerCode"]);
    }

    [Fact]
    public void Beat_shockwave_event_is_stamped_with_the_local_core_surface_graph()
    {
        var target = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.5, YNorm = 0.6, RadiusNorm = 0.1 };
        var timeline = new SceneDirectorTimeline();
        timeline.UpsertTarget(target);
        var beat = new SceneDirectorLocalEffectEvent
        {
            EffectId = "VS|SD.Beat.BodyBounce Shockwave",
            StartTimeSeconds = 3,
            EndTimeSeconds = 3.6,
            TargetBinding = target.Clone()
        };
        beat.NumericParams["BeatFxStrengthTier"] = 1;
        beat.NumericParams["radius"] = 0.1;
        timeline.AddOrReplaceEvent(beat);
        // Stamping works on the projected copy. The last assert checks that the timeline's own
        // event gets no graph id.
        var projected = (SceneDirectorLocalEffectEvent)SceneDirectorRenderProjectionService.BuildCommitted(timeline).RenderEvents.Single();

        Assert.True((bool)HeroFxApp.Call("HeroFxCoreProjectionStamp", "TryStamp", projected, "Test")!);

        // Field, mask, displace, refract, light, grade and composite; no particles or debug asked for.
        Assert.Equal(7, projected.NumericParams["HeroFxGraphEnabledPassCount"]);
        Assert.Equal(0, projected.NumericParams["HeroFxPassParticleEnabled"]);
        Assert.StartsWith("HFXA-", projected.StringParams["HeroFxGraphId"]);
        Assert.Equal("MidControlled", projected.StringParams["HeroFxGraphQualityProfile"]);
        Assert.Equal(1, projected.NumericParams["HeroFxGraphLocalOnly"]);
        Assert.Equal("MasterF_TemporalReady_BeatAdoptionWave1", projected.StringParams["HeroFxCoreSystemsState"]);
        Assert.Equal(100, projected.NumericParams["HeroFxCoreMasterAGateScore"]);
        // The timeline's own event is left as authored.
        Assert.DoesNotContain("HeroFxGraphId", ((SceneDirectorLocalEffectEvent)timeline.Events.Single()).StringParams.Keys);
    }
}
