using Xunit;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Tests.CoreModels;

public class VideoStoryMigrationTests
{
    [Fact]
    public void LoadedStoryIsRepairedInPlace()
    {
        // A null Audio is replaced with an object. The old transition id is mapped to
        // CineThreeStageGate, while the Custom id is kept as it is.
        var story = new VideoStoryCardData
        {
            Audio = null!,
            Beat1TransitionEffectId = "VS|Transition.InkRevealMorph",
            Beat2TransitionEffectId = "VS|Transition.Custom"
        };
        // An undefined loop mode becomes Loop, speed 0 becomes 1 and a negative duration becomes
        // 0. The lowercase id still maps, so matching ignores case.
        story.Clips.Add(new VideoStoryClipData
        {
            LoopMode = (VideoStoryLoopMode)42,
            PlaybackSpeed = 0,
            TargetDurationSeconds = -2,
            EffectId = "vs|transition.cineforwardgate"
        });
        // Values that are already valid must survive normalisation unchanged.
        story.Clips.Add(new VideoStoryClipData { PlaybackSpeed = 0.5, EffectId = "VS|Glow" });

        VideoStoryMigration.Normalize(story);

        Assert.NotNull(story.Audio);
        Assert.Equal("VS|Transition.CineThreeStageGate", story.Beat1TransitionEffectId);
        Assert.Equal("VS|Transition.Custom", story.Beat2TransitionEffectId);
        var first = story.Clips[0];
        Assert.Equal(VideoStoryLoopMode.Loop, first.LoopMode);
        Assert.Equal(1, first.PlaybackSpeed);
        Assert.Equal(0, first.TargetDurationSeconds);
        Assert.Equal("VS|Transition.CineThreeStageGate", first.EffectId);
        Assert.Equal(0.5, story.Clips[1].PlaybackSpeed);
        Assert.Equal("VS|Glow", story.Clips[1].EffectId);
    }
}
