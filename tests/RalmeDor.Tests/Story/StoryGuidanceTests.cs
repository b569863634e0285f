using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.App.Features.Story.Guidance;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// The creator flow on a story card: the style preset comes from the per-card session store, the
/// next action follows the fixed step order, and a lost media file is reported first.
/// </summary>
public class StoryGuidanceTests
{
    private static readonly (string, double)[] Lines =
    {
        ("A ship vanished at sea.", 2.0),
        ("Then the radio woke up.", 2.5),
        ("Finally the wreck was found.", 2.5)
    };

    [Fact]
    public void Ready_card_with_a_style_reaches_render_with_every_step_done()
    {
        using var fx = new StoryCardFixture();
        var card = fx.Card(3, lockedHook: true, Lines);
        // A fresh persistence instance is enough, because the builder reads the same store keyed
        // by card.Id. The key is trimmed and shown as "Dark Mystery Fact" in the headline.
        new CreatorFlowSessionPersistence().SetPresetKey(card.Id, " Dark_Mystery_Fact ");

        var snapshot = new StoryCardGuidanceBuilder().Build(card);

        Assert.Equal("Dark Mystery Fact • ready to build", snapshot.Headline);
        Assert.True(snapshot.CanRender);
        Assert.Equal("ready_render", snapshot.NextAction.ActionKey);
        Assert.Equal(CreatorFlowSurface.Render, snapshot.Attention!.Surface);
        Assert.Equal(new[] { "Done", "Done", "Done", "Done", "Ready" }, snapshot.Steps.Select(s => s.StateLabel));
        Assert.All(snapshot.StatusChips.Take(4), chip => Assert.Equal(CreatorFlowStatusChipTone.Ready, chip.Tone));
    }

    [Fact]
    public void Steps_are_taken_in_order_style_then_story_then_images_then_scene_director()
    {
        using var fx = new StoryCardFixture();
        // Each card lacks one thing, which exposes the order: style, story text, images, then the
        // hook plan via the scene director.
        var noStyle = fx.Card(3, lockedHook: true, Lines);
        var noText = fx.Card(3, lockedHook: false);
        var noImages = fx.Card(0, lockedHook: false, Lines);
        var noHook = fx.Card(3, lockedHook: false, Lines);
        var sessions = new CreatorFlowSessionPersistence();
        // noStyle deliberately gets no preset.
        foreach (var card in new[] { noText, noImages, noHook })
        {
            sessions.SetPresetKey(card.Id, "history_reveal");
        }

        Assert.Equal("open_preset", StoryCardGuidanceActionResolver.Resolve(noStyle).ActionKey);
        Assert.Equal("open_story", StoryCardGuidanceActionResolver.Resolve(noText).ActionKey);
        Assert.Equal("open_assets", StoryCardGuidanceActionResolver.Resolve(noImages).ActionKey);
        Assert.Equal("open_scene_director", StoryCardGuidanceActionResolver.Resolve(noHook).ActionKey);
        // A null card points at the video source.
        Assert.Equal("open_video_source", StoryCardGuidanceActionResolver.Resolve(null).ActionKey);
    }

    [Fact]
    public void Image_deleted_after_it_was_added_is_fixed_first()
    {
        using var fx = new StoryCardFixture();
        var card = fx.Card(3, lockedHook: true, Lines);
        new CreatorFlowSessionPersistence().SetPresetKey(card.Id, "dark_mystery_fact");
        // The path stays registered on the card but the file is gone from disk.
        File.Delete(card.VideoStory.GetOrderedStillImagePaths()[1]);

        var action = StoryCardGuidanceActionResolver.Resolve(card);
        var snapshot = new StoryCardGuidanceBuilder().Build(card);

        // The missing file outranks every other step, even on a card that would otherwise be
        // ready.
        Assert.Equal("1 story image is missing", action.Title);
        Assert.Equal("Fix it", action.ButtonText);
        Assert.Equal(CreatorFlowSurface.AssetCommander, action.Surface);
        Assert.Equal("1 story image is missing", snapshot.Detail);
        Assert.True(snapshot.StatusChips.Last().Pulse);
    }

    [Fact]
    public void Transcript_readiness_waits_for_story_text_then_for_a_transcript()
    {
        using var fx = new StoryCardFixture();
        var builder = new StoryCardTranscriptReadinessBuilder();
        var empty = fx.Card(3);
        var spoken = fx.Card(3, lockedHook: true, Lines);
        spoken.OutputPath = fx.Image("final.mp4");

        var noText = builder.Build(empty, empty.VideoStory);
        var noTranscript = builder.Build(spoken, spoken.VideoStory);

        Assert.Equal("Story first", noText.BadgeText);
        Assert.Equal("open_story", Assert.Single(noText.Actions).ActionKey);
        Assert.Equal("Voice ready", noTranscript.BadgeText);
        // With story text but no transcript, narration is the primary action and render comes
        // second.
        Assert.Equal(new[] { "open_narration", "open_render" }, noTranscript.Actions.Select(a => a.ActionKey));
        Assert.True(noTranscript.Actions[0].IsPrimary);
    }
}
