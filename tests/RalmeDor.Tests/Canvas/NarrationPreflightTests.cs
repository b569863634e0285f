using System.Diagnostics;
using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.Canvas;

public class NarrationPreflightTests
{
    [Fact]
    public async Task Own_narration_audio_is_probed_taken_onto_every_line_and_timed_over_its_length()
    {
        var folder = Directory.CreateTempSubdirectory("ralmedor-narration-").FullName;
        var wav = Path.Combine(folder, "voice.wav");
        // This writes a 3 s, 440 Hz tone as the own narration. Standard error is redirected so
        // FFmpeg's messages stay out of the test output.
        using (var p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", $"-v error -y -f lavfi -i sine=frequency=440:duration=3 \"{wav}\"") { RedirectStandardError = true })!)
        {
            p.WaitForExit();
        }

        var story = new VideoStoryCardData();
        story.StoryLines.Add(new VideoStoryLineData { Text = "The door was open.", OrderIndex = 0 });
        story.StoryLines.Add(new VideoStoryLineData { Text = "Nobody had been home for years.", OrderIndex = 1 });
        story.Audio.UseCustomNarrationAudio = true;
        story.Audio.CustomNarrationAudioPath = wav;
        var settings = SettingsService.Current;
        // The global setting is restored in finally, so other tests keep the path they had.
        var previous = settings.FfmpegPath;
        settings.FfmpegPath = "/usr/bin/ffmpeg";
        // The availability check is cached, and resetting it makes the check use the path just
        // set.
        FfmpegHelper.ResetCachedStatus();
        try
        {
            Assert.True(await FfmpegHelper.EnsureAvailableAsync());

            var result = await new HookEngineNarrationPreflightService().EnsureNarrationWithTimingAsync(story, CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.Equal(wav, result.AudioPath);
            Assert.InRange(result.DurationSeconds, 2.9, 3.1);
            // One file covers the whole story, so every line points at it and the story ends where
            // the audio ends.
            Assert.All(story.StoryLines, line => Assert.Equal(wav, line.VoiceAudioPath));
            Assert.Equal(result.DurationSeconds, story.StoryEndSeconds);
            Assert.NotNull(result.TimingMap);
            Assert.Equal(2, result.TimingMap!.Sentences.Count);
            // The last sentence ends within the audio's length, with some slack allowed at the
            // end.
            Assert.InRange(result.TimingMap.Sentences[^1].EndSeconds, 2.5, 3.1);

            // Switched off, the own file left on the lines is not reused: speech must be made again.
            story.Audio.UseCustomNarrationAudio = false;
            var switchedOff = await new HookEngineNarrationPreflightService().EnsureNarrationAsync(story, CancellationToken.None);
            Assert.NotEqual(wav, switchedOff.AudioPath);
            Assert.True(switchedOff.NeedsSetup, switchedOff.Message);
        }
        finally
        {
            settings.FfmpegPath = previous;
            FfmpegHelper.ResetCachedStatus();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task A_story_without_text_or_own_audio_is_refused_before_any_voice_is_made()
    {
        var story = new VideoStoryCardData();
        // Text made only of whitespace counts as no text.
        story.StoryLines.Add(new VideoStoryLineData { Text = "   " });

        var result = await new HookEngineNarrationPreflightService().EnsureNarrationWithTimingAsync(story, CancellationToken.None);

        Assert.False(result.Success);
        // NeedsSetup stays false because the story is refused for its content, not for a missing
        // voice setup.
        Assert.False(result.NeedsSetup);
        Assert.Null(result.AudioPath);
        Assert.Null(result.TimingMap);
        Assert.StartsWith("No narration text found", result.Message);
    }
}
