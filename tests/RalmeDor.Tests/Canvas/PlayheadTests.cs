using RalmeDor.App.ObdemexCanvas.Preview.Ranking;
using RalmeDor.App.ObdemexCanvas.Preview.VideoStory;
using Xunit;

namespace RalmeDor.Tests.Canvas;

public class PlayheadTests
{
    [Fact]
    public void Ranking_playhead_clamps_negative_time_ignores_tiny_moves_and_reset_notifies_all()
    {
        var playhead = new RankingPlayhead();
        var changes = new List<string?>();
        playhead.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        playhead.CurrentTimeSeconds = 2.0;
        playhead.CurrentTimeSeconds = 2.0 + 1e-10;
        playhead.DurationSeconds = -3;
        Assert.Equal(new[] { nameof(RankingPlayhead.CurrentTimeSeconds) }, changes);
        Assert.Equal(0.0, playhead.DurationSeconds);

        changes.Clear();
        playhead.Reset();
        Assert.Equal(3, changes.Count);
        Assert.Equal(0.0, playhead.CurrentTimeSeconds);
    }

    [Fact]
    public void Video_story_playhead_keeps_time_at_zero_or_above()
    {
        var playhead = new VideoStoryPlayhead { CurrentTimeSeconds = 1.5 };

        playhead.CurrentTimeSeconds = -0.2;

        Assert.Equal(0.0, playhead.CurrentTimeSeconds);
    }
}
