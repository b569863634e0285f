using System.Text.Json;
using Xunit;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Tests.CoreModels;

public class CardJsonRoundTripTests
{
    [Fact]
    public void StoryCardDataSurvivesJsonRoundTrip()
    {
        var story = new VideoStoryCardData { Beat2StartSeconds = 4.5, NarrationDurationSeconds = 12, RawVideoSourceEnabled = true };
        // Paths are trimmed, blanks dropped and duplicates removed keeping the first, so these
        // four inputs read back as "one.png", "two.png".
        story.SetOrderedStillImagePaths(new[] { "one.png", " two.png ", "", "one.png" });
        story.SetOrderedPrimaryVideoPaths(new[] { "carrier.mp4" });
        story.Clips.Add(new VideoStoryClipData { VideoPath = "a.mp4", TargetDurationSeconds = 3, LoopMode = VideoStoryLoopMode.FreezeLastFrame });
        story.StoryLines.Add(new VideoStoryLineData { Text = "It glows.", Role = VideoStoryLineRole.Hook, OrderIndex = 1 });
        // Narration lines come back sorted by OrderIndex, so this line, with index 0, precedes "It
        // glows." with index 1. The whitespace-only line below is dropped.
        story.StoryLines.Add(new VideoStoryLineData { Text = "Deep down,", OrderIndex = 0 });
        story.StoryLines.Add(new VideoStoryLineData { Text = "  " });

        var back = JsonSerializer.Deserialize<VideoStoryCardData>(JsonSerializer.Serialize(story))!;

        Assert.Equal(new[] { "one.png", "two.png" }, back.GetOrderedStillImagePaths());
        Assert.Equal(4.5, back.Beat2StartSeconds);
        // A beat start that was never set stays null after the round trip.
        Assert.Null(back.Beat3StartSeconds);
        Assert.Equal(VideoStoryLoopMode.FreezeLastFrame, back.Clips.Single().LoopMode);
        Assert.Equal(new[] { "Deep down,", "It glows." }, back.GetNarrationLines().Select(l => l.Text));
        // The total is the 12-second narration duration, not the 3-second clip target.
        Assert.Equal(12, back.GetTotalTimelineDurationSeconds());
        // Raw video mode plays the primary video; without it the stills are the story media.
        Assert.Equal("carrier.mp4", back.GetPreferredAdaptiveStoryMediaUnits().Single().SourcePath);
        back.RawVideoSourceEnabled = false;
        Assert.Equal(new[] { "one.png", "two.png" }, back.GetPreferredAdaptiveStoryMediaUnits().Select(u => u.SourcePath));
    }

    [Fact]
    public void BeatCardDataSurvivesJsonRoundTrip()
    {
        var beat = BeatMusicCardData.CreateDefault();
        beat.MusicAudioPath = "song.mp3";
        beat.ClipPaths.Add("dance.mp4");
        // Marking the draft changed raises its revision from 0 to 1.
        beat.MarkBeatLabDraftChanged("Hero effect moved.");
        // Sealing records the current visual sources, so a clip added after deserialising reports
        // the identity as changed.
        beat.SealBeatVisualSourceIdentity("test");

        var back = JsonSerializer.Deserialize<BeatMusicCardData>(JsonSerializer.Serialize(beat))!;

        // The default card carries four variant preview states.
        Assert.Equal(4, back.VariantPreviewStates.Count);
        Assert.Equal(1, back.BeatLabDraftRevision);
        // The draft counts as current only when both the revision and the effect signature match.
        Assert.True(back.IsBeatLabDraftCurrent(1, beat.BuildBeatLabDraftEffectSignature()));
        Assert.False(back.IsBeatLabDraftCurrent(0, beat.BuildBeatLabDraftEffectSignature()));
        Assert.False(back.IsBeatVisualSourceIdentityChanged());
        back.ClipPaths.Add("second.mp4");
        Assert.True(back.IsBeatVisualSourceIdentityChanged());
    }
}
