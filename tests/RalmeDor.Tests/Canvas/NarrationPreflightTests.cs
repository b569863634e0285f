using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.Canvas;

public class NarrationPreflightTests
{
    [Fact]
    public async Task A_story_without_text_or_own_audio_is_refused_before_any_voice_is_made()
    {
        var story = new VideoStoryCardData();
        story.StoryLines.Add(new VideoStoryLineData { Text = "   " });

        var result = await new HookEngineNarrationPreflightService().EnsureNarrationWithTimingAsync(story, CancellationToken.None);

        Assert.False(result.Success);
        Assert.False(result.NeedsSetup);
        Assert.Null(result.AudioPath);
        Assert.Null(result.TimingMap);
        Assert.StartsWith("No narration text found", result.Message);
    }
}
