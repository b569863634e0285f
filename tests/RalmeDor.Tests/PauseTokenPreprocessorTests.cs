using RalmeDor.Core.Services.TTS;
using Xunit;

namespace RalmeDor.Tests;

public class PauseTokenPreprocessorTests
{
    [Fact]
    public void Pause_tokens_become_ssml_breaks_and_leave_the_display_text()
    {
        // 5 s exceeds MaxPauseMs and is clamped, while 300 ms is not, so one of the two tokens
        // counts as clamped.
        var r = PauseTokenPreprocessor.Preprocess("Wait [pause 300ms] for it [pause 5s]");

        Assert.Equal(2, r.TokenCount);
        Assert.DoesNotContain("[pause", r.DisplayText);
        Assert.Contains("<break", r.TtsText);
        Assert.Equal(PauseTokenPreprocessor.MaxPauseMs, r.MaxPauseMsFound);
        Assert.Equal(1, r.ClampedCount);
    }

    [Fact]
    public void Speed_above_one_stays_a_multiplier()
    {
        // 1.08 is kept as a speed multiplier and the directive is removed from the spoken text.
        var r = StoryTtsDirectivePreprocessor.Preprocess("[speed 1.08] Go!");

        Assert.Equal(1.08, r.VoiceSettingsOverride!.Speed);
        Assert.Equal("Go!", r.TtsText.Trim());
    }

    [Fact]
    public void Text_without_tokens_passes_unchanged()
    {
        // Without tokens even the surrounding whitespace is kept.
        var r = PauseTokenPreprocessor.Preprocess("  plain  ");

        Assert.Equal("  plain  ", r.TtsText);
        Assert.Equal(0, r.TokenCount);
    }
}
