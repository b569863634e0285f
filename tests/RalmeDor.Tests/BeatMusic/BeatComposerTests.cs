using RalmeDor.App.Features.BeatMusic;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.BeatMusic;

public class BeatComposerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("beat-composer-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private BeatMusicCardData AnalyzedCard()
    {
        // A 40-second song analysed with 30, so the plan covers only 30 of its seconds.
        var wav = BeatApp.WriteClickTrack(Path.Combine(_dir, "song.wav"), 120, 40);
        var data = BeatMusicCardData.CreateDefault();
        data.MusicAudioPath = wav;
        foreach (var name in new[] { "a.png", "b.png" })
        {
            var path = Path.Combine(_dir, name);
            // 64 zero bytes, not a decodable picture; these tests check only the paths.
            File.WriteAllBytes(path, new byte[64]);
            data.ImagePaths.Add(path);
        }

        // Reached by name through reflection, so renaming ApplyAnalysis breaks these tests at run
        // time, not at build.
        BeatApp.Call("BeatMusicComposerService", "ApplyAnalysis", data, BeatMusicBeatAnalyzer.Analyze(wav, 30));
        return data;
    }

    [Fact]
    public void Analysis_of_a_song_plans_sections_beats_media_and_effects_for_the_short()
    {
        var data = AnalyzedCard();

        Assert.True(data.IsAnalyzed);
        Assert.False(data.VariantsCreated);
        Assert.InRange(data.DetectedBpm, 117, 123);
        Assert.Equal(new[] { "Intro", "Build", "Drop", "Recovery", "End hit" }, data.PlanSections.Select(x => x.Name));
        Assert.NotEmpty(data.MediaSlots);
        Assert.Equal(0, data.MediaSlots.Min(x => x.StartSeconds), 2);
        Assert.Equal(30, data.MediaSlots.Max(x => x.EndSeconds), 1);
        Assert.All(data.MediaSlots, s => Assert.Contains(s.SourcePath, data.ImagePaths));
        Assert.NotEmpty(data.EffectChips);
        // Four variant plans exist after analysis alone, while VariantsCreated is still false.
        Assert.Equal(4, data.VariantPlans.Count);
    }

    [Fact]
    public void Variants_a_to_d_carry_their_own_look_and_a_fix_rerolls_only_what_was_asked()
    {
        var data = AnalyzedCard();
        BeatApp.Call("BeatMusicComposerService", "CreateVariants", data);
        Assert.True(data.VariantsCreated);
        Assert.Equal(new[] { "Hype", "Glow", "Bounce", "Night" }, data.VariantPlans.Select(x => x.Recipe));

        // The lowercase "variant d" resolves to "Variant D" with its Night style.
        BeatApp.Call("BeatMusicVariantRerollPlanner", "ApplyToData", data, "variant d");
        Assert.Equal("Variant D", data.SelectedVariant);
        Assert.Equal("Night", data.SelectedStyle);

        // Seeds taken before the fix, to show that only the effect seed changes.
        var (scene, rhythm, fx) = (data.SceneRerollSeed, data.RhythmRerollSeed, data.EffectRerollSeed);
        BeatApp.Call("BeatMusicVariantRerollPlanner", "ApplyFixAction", data, "New effects");
        // The first fix action moves the generation from 0 to 1.
        Assert.Equal(1, data.VariationGeneration);
        Assert.Equal("NewEffects", data.VariationIntent);
        Assert.Equal((scene, rhythm), (data.SceneRerollSeed, data.RhythmRerollSeed));
        Assert.NotEqual(fx, data.EffectRerollSeed);
    }

    // The composer's "Faster cuts" choice rebuilds the plan with more, shorter media slots.
    [Fact]
    public void A_quick_fix_choice_rebuilds_the_plan()
    {
        var data = AnalyzedCard();
        var (slots, cutDensity) = (data.MediaSlots.Count, data.CutDensityBoost);

        BeatApp.Call("BeatMusicComposerService", "ApplyQuickFix", data, "Faster cuts");

        Assert.True(data.CutDensityBoost > cutDensity);
        Assert.True(data.MediaSlots.Count > slots);
        Assert.Equal(30, data.MediaSlots.Max(x => x.EndSeconds), 1);
    }

    [Fact]
    public void A_beat_lab_hero_effect_survives_a_plan_rebuild()
    {
        var data = AnalyzedCard();
        // The chip MarkUserOwned returns is the one added, since it carries the UserPlacementId
        // checked below.
        var hero = (BeatMusicEffectChip)BeatApp.Call("BeatMusicUserHeroEffectGuard", "MarkUserOwned",
            new BeatMusicEffectChip("Impact Flash", 4.0), data.SelectedVariant, string.Empty)!;
        data.EffectChips.Add(hero);

        BeatApp.Call("BeatMusicComposerService", "RebuildPlan", data);

        // Exactly one chip with that id: the rebuild neither drops nor duplicates it.
        Assert.Single(data.EffectChips, x => x.UserPlacementId == hero.UserPlacementId);
    }

    [Fact]
    public void A_long_song_keeps_its_late_beats()
    {
        // 200 seconds at 16000 Hz keeps the file to 3.2 million samples; the last click is at
        // 199.75 s, far past the 30-second plan.
        var wav = BeatApp.WriteClickTrack(Path.Combine(_dir, "long.wav"), 120, 200, 16000);
        var data = BeatMusicCardData.CreateDefault();
        data.MusicAudioPath = wav;

        BeatApp.Call("BeatMusicComposerService", "ApplyAnalysis", data, BeatMusicBeatAnalyzer.Analyze(wav, 30));

        Assert.True(data.BeatMarkersSeconds.Max() > 190);
    }

    [Fact]
    public void A_four_second_song_is_still_cut_into_slots()
    {
        // A 4-second song analysed with 4, so the slots must end at 4 seconds.
        var wav = BeatApp.WriteClickTrack(Path.Combine(_dir, "short.wav"), 120, 4);
        var data = BeatMusicCardData.CreateDefault();
        data.MusicAudioPath = wav;
        foreach (var name in new[] { "a.png", "b.png" })
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, new byte[64]);
            data.ImagePaths.Add(path);
        }

        BeatApp.Call("BeatMusicComposerService", "ApplyAnalysis", data, BeatMusicBeatAnalyzer.Analyze(wav, 4));

        Assert.Equal(4, data.MediaSlots.Max(x => x.EndSeconds), 1);
    }

    [Fact]
    public void A_beat_effect_on_a_very_short_video_segment_stays_inside_it()
    {
        // The event type is internal, so it is built by reflection from its constructor with more
        // than one parameter. Strings get "", Guids a new value, and every other parameter takes
        // the double from times under its parameter name, or 0 when the name is absent. A
        // parameter of another value type would make Invoke throw.
        var eventType = typeof(BeatMusicBeatAnalyzer).Assembly.GetType("RalmeDor.App.Features.BeatMusic.BeatFxPro.BeatFxProEvent", throwOnError: true)!;
        var ctor = eventType.GetConstructors().Single(c => c.GetParameters().Length > 1);
        var times = new Dictionary<string, double> { ["StartTimeSeconds"] = 3.0, ["PeakTimeSeconds"] = 3.1, ["EndTimeSeconds"] = 3.2 };
        var beat = ctor.Invoke(ctor.GetParameters()
            .Select(p => p.ParameterType == typeof(string) ? "" : p.ParameterType == typeof(Guid) ? Guid.NewGuid() : (object)times.GetValueOrDefault(p.Name!))
            .ToArray());
        // A segment only 0.13 s long, with the beat at 3.0-3.2 s entirely after it.
        var segment = new SceneDirectorVideoEvent { StartTimeSeconds = 2.0, EndTimeSeconds = 2.13 };

        var local = (SceneDirectorLocalEffectEvent)BeatApp.Call("BeatMusicVideoStoryProjection", "CreateLocalBeatEvent", beat, 0, null, null, segment)!;

        Assert.InRange(local.StartTimeSeconds, 2.0, 2.13);
    }

    [Fact]
    public void Projection_turns_the_beat_card_into_a_video_story_with_the_cut_music()
    {
        var card = new ObdemexCardData { BeatMusic = AnalyzedCard() };

        var story = (VideoStoryCardData)BeatApp.Call("BeatMusicVideoStoryProjection", "ApplyToCard", card)!;

        Assert.Same(story, card.VideoStory);
        Assert.Equal(30, story.StoryEndSeconds, 1);
        Assert.True(File.Exists(story.Audio.AmbientAudioPath));
        // The story gets its own cut audio file, not the source music path.
        Assert.NotEqual(card.BeatMusic.MusicAudioPath, story.Audio.AmbientAudioPath);
        Assert.StartsWith("Beat render package ready", card.BeatMusic.LastPreparedHandoffSummary);
    }

    [Fact]
    public void Projection_without_music_is_refused_before_anything_is_written()
    {
        var data = BeatMusicCardData.CreateDefault();
        // The image path does not exist and no music is set; the refusal must come before any
        // output, so VideoStory stays null and the proof path stays empty.
        data.ImagePaths.Add(Path.Combine(_dir, "missing.png"));
        var card = new ObdemexCardData { BeatMusic = data };

        var ex = Assert.Throws<InvalidOperationException>(() => BeatApp.Call("BeatMusicVideoStoryProjection", "ApplyToCard", card));

        Assert.Equal("Add your own music/audio before rendering.", ex.Message);
        Assert.Null(card.VideoStory);
        Assert.Empty(data.BeatRankerProofPath);
    }
}
