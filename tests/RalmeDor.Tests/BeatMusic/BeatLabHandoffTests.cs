using System.Collections;
using System.Reflection;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Xunit;

namespace RalmeDor.Tests.BeatMusic;

public class BeatLabHandoffTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("beat-lab-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string WriteHypePreviewWithAutoFx()
    {
        var preview = Path.Combine(_dir, "hype.mp4");
        File.WriteAllBytes(preview, new byte[16]);
        File.WriteAllText(Path.Combine(_dir, "hype.auto_fx.json"), """
        {
          "VariantName": "Variant A",
          "EffectCount": 2,
          "Effects": [
            { "Name": "Beat Zoom", "EffectId": "VS|SD.Beat.Zoom", "TimeSeconds": 1.5, "DurationSeconds": 0.3, "Intensity": 0.9, "Target": "Core" },
            { "Name": "Clean Pose Glow", "EffectId": "VS|SD.Beat.PoseGlow", "TimeSeconds": 3.0, "DurationSeconds": 0.4, "Intensity": 0.7, "Target": "Core" }
          ]
        }
        """);
        return preview;
    }

    private static BeatMusicCardData CardWithUserHero(string preview)
    {
        var data = BeatMusicCardData.CreateDefault();
        var hero = (BeatMusicEffectChip)BeatApp.Call("BeatMusicUserHeroEffectGuard", "MarkUserOwned",
            new BeatMusicEffectChip("Impact Flash", 2.0) { EffectId = "VS|SD.Beat.Flash" }, "Variant A", preview)!;
        data.EffectChips.Add(hero);
        return data;
    }

    [Fact]
    public void Entering_beat_lab_with_auto_fx_imports_the_manifest_and_keeps_the_users_hero_effect()
    {
        var preview = WriteHypePreviewWithAutoFx();
        var data = CardWithUserHero(preview);

        var result = (BeatLabVariantEntryResult)BeatApp.Call("BeatMusicVariantAutoFxBeatLabHandoff", "Apply",
            data, "variant a", preview, BeatLabVariantEntryMode.WithAutoFx)!;

        // HYPE never takes a pose glow, so one of the two manifest effects is imported.
        Assert.Equal("Variant A", result.VariantName);
        Assert.Equal(1, result.ImportedAutoFxCount);
        Assert.Equal(new[] { "Beat Zoom", "Impact Flash" }, data.EffectChips.Select(x => x.Name));
        Assert.All(data.EffectChips, x => Assert.True(x.IsUserOwned));
        Assert.True(data.BeatLabSelectedVariantAutoFxExpected);
        Assert.Equal(2, data.BeatLabSelectedVariantAutoFxExpectedCount);
        Assert.False(data.BeatLabSelectedVariantAutoFxUserCleared);
    }

    [Fact]
    public void Entering_without_auto_fx_keeps_only_the_users_effects_and_records_the_choice()
    {
        var preview = WriteHypePreviewWithAutoFx();
        var data = CardWithUserHero(preview);
        BeatApp.Call("BeatMusicVariantAutoFxBeatLabHandoff", "Apply", data, "Variant A", preview, BeatLabVariantEntryMode.WithAutoFx);

        BeatApp.Call("BeatMusicVariantAutoFxBeatLabHandoff", "Apply", data, "Variant A", preview, BeatLabVariantEntryMode.WithoutAutoFx);

        Assert.Equal("Impact Flash", Assert.Single(data.EffectChips).Name);
        Assert.True(data.BeatLabSelectedVariantAutoFxUserCleared);
        Assert.Equal(0, data.BeatLabSelectedVariantAutoFxExpectedCount);
    }

    [Fact]
    public void A_plan_rebuild_keeps_hero_effects_and_drops_a_generated_copy_of_them()
    {
        var data = CardWithUserHero(Path.Combine(_dir, "none.mp4"));
        var captured = (IReadOnlyList<BeatMusicEffectChip>)BeatApp.Call("BeatMusicUserHeroEffectGuard", "Capture", data)!;
        var generated = new List<BeatMusicEffectChip>
        {
            new("Punch", "VS|SD.Beat.Punch", 2.0, 0.28, 1.0, "#FFB45E"),
            data.EffectChips[0] with { Intensity = 0.1 },
            new("Hold", "VS|SD.Beat.Hold", 0.5, 0.46, 0.6, "#77F0B7")
        };

        var merged = (IReadOnlyList<BeatMusicEffectChip>)BeatApp.Call("BeatMusicUserHeroEffectGuard", "Merge", generated, captured, "test")!;

        // The hero comes back once with its own settings, and at equal times it sorts first.
        Assert.Equal(new[] { "Hold", "Impact Flash", "Punch" }, merged.Select(x => x.Name));
        Assert.Equal(data.EffectChips[0].Intensity, merged.Single(x => x.Name == "Impact Flash").Intensity);
    }

    private static object PoseTrack(double x)
    {
        var app = typeof(BeatMusicBeatAnalyzer).Assembly;
        var track = Activator.CreateInstance(app.GetType("RalmeDor.App.Features.BeatMusic.BeatLabTargetTrack", true)!)!;
        track.GetType().GetProperty("DurationSeconds")!.SetValue(track, 2.0);
        foreach (var time in new[] { 0.0, 2.0 })
        {
            var sample = Activator.CreateInstance(app.GetType("RalmeDor.App.Features.BeatMusic.BeatLabTargetTrackSample", true)!)!;
            sample.GetType().GetProperty("TimeSeconds")!.SetValue(sample, time);
            var point = Activator.CreateInstance(app.GetType("RalmeDor.App.Features.BeatMusic.BeatLabTargetPoint", true)!)!;
            point.GetType().GetProperty("X")!.SetValue(point, x);
            point.GetType().GetProperty("Confidence")!.SetValue(point, 0.9);
            point.GetType().GetProperty("Source")!.SetValue(point, "Pose");
            ((IDictionary)sample.GetType().GetProperty("Points")!.GetValue(sample)!)["Core"] = point;
            ((IList)track.GetType().GetProperty("Samples")!.GetValue(track)!).Add(sample);
        }
        return track;
    }

    [Fact]
    public void A_video_stamped_with_another_videos_pose_track_gets_its_own_once_it_is_built()
    {
        var first = Path.Combine(_dir, "first.mp4");
        var second = Path.Combine(_dir, "second.mp4");
        File.WriteAllBytes(first, new byte[16]);
        File.WriteAllBytes(second, new byte[16]);
        var stamper = typeof(BeatMusicBeatAnalyzer).Assembly.GetType("RalmeDor.App.Features.BeatMusic.BeatLabRenderPoseTrackStamper", true)!;
        var builder = typeof(BeatMusicBeatAnalyzer).Assembly.GetType("RalmeDor.App.Features.BeatMusic.BeatLabTargetTrackBuilder", true)!;
        var lastGood = stamper.GetField("LastGoodModelBackedTrack", BindingFlags.NonPublic | BindingFlags.Static)!;
        var lastGoodSource = stamper.GetField("LastGoodModelBackedTrackSource", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (savedTrack, savedSource) = (lastGood.GetValue(null), lastGoodSource.GetValue(null));
        var builderCache = (IDictionary)builder.GetField("TrackCache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var key = (string)BeatApp.Call("BeatLabTargetTrackBuilder", "BuildCacheKey", second, 0.0, BeatApp.Call("BeatLabTargetTrackBuilder", "ProbeDuration", second))!;
        var (firstTrack, secondTrack) = (PoseTrack(0.2), PoseTrack(0.8));
        try
        {
            BeatApp.Call("BeatLabRenderPoseTrackStamper", "RememberGoodTrack", first, firstTrack);
            var lookup = new object?[] { second, null };
            Assert.True((bool)BeatApp.Call("BeatLabRenderPoseTrackStamper", "TryGetTrack", lookup)!);
            Assert.Same(firstTrack, lookup[1]);

            // The editor has since built this video's own track.
            builderCache[key] = secondTrack;
            lookup = new object?[] { second, null };
            Assert.True((bool)BeatApp.Call("BeatLabRenderPoseTrackStamper", "TryGetTrack", lookup)!);
            Assert.Same(secondTrack, lookup[1]);
        }
        finally
        {
            builderCache.Remove(key);
            ((IDictionary)stamper.GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Remove(second);
            lastGood.SetValue(null, savedTrack);
            lastGoodSource.SetValue(null, savedSource);
        }
    }
}
