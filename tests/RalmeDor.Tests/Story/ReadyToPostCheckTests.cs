using RalmeDor.App.Features.ReadyToPost;
using RalmeDor.Core.Obdemex.Models;
using Xunit;

namespace RalmeDor.Tests.Story;

public class ReadyToPostCheckTests
{
    [Fact]
    public void Complete_story_card_can_render_and_points_at_scene_director_first()
    {
        using var fx = new StoryCardFixture();
        var card = fx.Card(3, lockedHook: true, ("A ship vanished at sea.", 2.0), ("Then the radio woke up.", 2.5), ("Finally the wreck was found.", 2.5));

        var result = new ReadyToPostCheckService().Evaluate(card);

        Assert.Equal(ReadyToPostSeverity.Amber, result.Severity);
        Assert.True(result.CanRender);
        Assert.Equal("open_scene_director", result.PrimaryActionKey);
        Assert.Contains(result.Issues, i => i.Title == "Visuals ready");
        Assert.Contains(result.Issues, i => i.Title == "Voice timing ready");
    }

    [Fact]
    public void Story_card_without_media_is_blocked_on_images_before_voice()
    {
        using var fx = new StoryCardFixture();
        // With no images and no narration lines, both visuals and voice block.
        var card = fx.Card(0);

        var result = new ReadyToPostCheckService().Evaluate(card);

        Assert.True(result.BlocksRender);
        // When several blockers exist, the images action takes the primary slot ahead of the voice
        // one.
        Assert.Equal("open_assets_images", result.PrimaryActionKey);
        Assert.Equal("Add images", result.PrimaryActionText);
        // The voice blocker is listed too, but the visual one comes first.
        Assert.Contains(result.Issues, i => i.IsBlocker && i.ActionKey == "open_story");
    }

    [Fact]
    public void Narration_without_a_locked_hook_plan_blocks_on_timing()
    {
        using var fx = new StoryCardFixture();
        // The narration is there but no hook plan is applied, so timing is the blocker.
        var card = fx.Card(3, lockedHook: false, ("One line of story.", 3.0));

        var result = new ReadyToPostCheckService().Evaluate(card);

        Assert.Equal("open_hook", result.PrimaryActionKey);
        Assert.Contains(result.Issues, i => i.Title == "Timing plan missing");
    }

    [Fact]
    public void Missing_card_is_red_and_other_card_kinds_are_never_blocked()
    {
        var service = new ReadyToPostCheckService();

        Assert.Equal(ReadyToPostSeverity.Red, service.Evaluate(null).Severity);
        // A VideoStory card whose story data is null is reported as needing repair instead of
        // throwing.
        Assert.Equal("Story Card needs repair", service.Evaluate(new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, VideoStory = null! }).Title);
        // Card kinds other than VideoStory come back Green.
        Assert.Equal(ReadyToPostSeverity.Green, service.Evaluate(new ObdemexCardData { Kind = ObdemexCardKind.Ranking }).Severity);
    }
}
