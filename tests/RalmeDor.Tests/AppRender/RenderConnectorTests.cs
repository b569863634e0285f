using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.AppRender;

/// <summary>
/// The render connector as the program runs it: EnqueueCardRenderAsync checks the card, the
/// licence (the local trial of a fresh data folder) and the render tools, then renders.
/// </summary>
[Collection("LocalAppData")]
public class RenderConnectorTests : IDisposable
{
    private readonly ConnectorTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private ObdemexCardData ClipCard(string title)
    {
        var clip = _host.Touch("clip.mp4");
        var story = new VideoStoryCardData();
        story.Clips.Add(new VideoStoryClipData { VideoPath = clip, TargetDurationSeconds = 4 });
        story.StoryLines.Add(new VideoStoryLineData { Text = "The door was never locked.", OrderIndex = 0, DurationSeconds = 3 });
        story.Audio.UseCustomNarrationAudio = true;
        story.Audio.CustomNarrationAudioPath = _host.Touch("voice.wav");
        return new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, Title = title, VideoPath = clip, VideoStory = story };
    }

    private static Task<bool> RenderAsync(ObdemexCardData card)
        => AppRenderEngineConnector.Instance.EnqueueCardRenderAsync(card);

    [Fact]
    public async Task ClipStory_RendersThroughFfmpegOverTheNarrationLength()
    {
        var card = ClipCard("Night shift");

        Assert.True(await RenderAsync(card));

        var args = File.ReadAllLines(_host.ArgsFile);
        var expectedOut = Path.Combine(_host.Root, "out", "Night shift_" + card.Id.ToString("N")[..8] + ".mp4");
        Assert.Equal(expectedOut, card.OutputPath);
        Assert.Equal(expectedOut, args[^1]);
        // The 4 s clip loops under 11.5 s of narration, at the 30 fps that a zero setting falls back to.
        Assert.Equal(new[] { "-stream_loop", "-1", "-i", Path.Combine(_host.Root, "clip.mp4") }, args.Skip(5).Take(4));
        Assert.Equal("11.5", args[Array.IndexOf(args, "-t") + 1]);
        Assert.Equal("30", args[Array.IndexOf(args, "-r") + 1]);
        Assert.Equal("60", args[Array.IndexOf(args, "-g") + 1]);
        Assert.Equal("[1:a]aresample=48000,apad=pad_dur=11.5[aout]", args[Array.IndexOf(args, "-filter_complex") + 1]);
    }

    // Ambient switched on with a file that is not there: the render goes on with the voice alone.
    [Fact]
    public async Task AmbientWithAMissingFile_RendersWithoutTheAmbientInput()
    {
        var card = ClipCard("Ambient");
        card.VideoStory.Audio.EnableAmbient = true;
        card.VideoStory.Audio.AmbientAudioPath = Path.Combine(_host.Root, "rain.wav");

        Assert.True(await RenderAsync(card));

        var args = File.ReadAllLines(_host.ArgsFile);
        Assert.Equal(2, args.Count(a => a == "-i"));
        Assert.DoesNotContain(args, a => a.Contains("amix"));
    }

    [Fact]
    public async Task ClipStoryWhoseClipFileIsGone_FailsWithoutStartingFfmpeg()
    {
        var card = ClipCard("Gone");
        File.Delete(card.VideoStory.Clips[0].VideoPath);

        Assert.False(await RenderAsync(card));
        Assert.False(File.Exists(_host.ArgsFile));
    }

    // Three images at their 3 s default against 12 s of narration: each image gets an equal
    // share, and the narration rides on the first slide only.
    [Fact]
    public void JobForAnImageStory_SpreadsTheNarrationOverItsImages()
    {
        using var fixture = new RalmeDor.Tests.Story.StoryCardFixture();
        var card = fixture.Card(3, true, ("One", 3), ("Two", 4), ("Three", 5));
        card.Title = "Three images";
        card.VideoStory.NarrationDurationSeconds = 12;

        var job = ConnectorTestHost.BuildJob(card);

        Assert.Equal((ObdemexCardKind.VideoStory, card.Id), (job.CardKind, job.OriginCardId));
        Assert.Equal(new[] { "img0.png", "img1.png", "img2.png" }, job.Slides.Select(s => Path.GetFileName(s.PrimarySource!.PhysicalPath)));
        Assert.All(job.Slides, s => Assert.Equal(4.0, s.DurationSeconds, 3));
        Assert.Equal(new[] { "One\n\nTwo\n\nThree", null, null }, job.Slides.Select(s => s.Text));
        Assert.Equal(Path.Combine(_host.Root, "out", "Three images_" + card.Id.ToString("N")[..8] + ".mp4"), job.OutputSettings.OutputPath);
        Assert.Equal((1080, 1920), (job.OutputSettings.Width, job.OutputSettings.Height));
    }

}
