using System.Globalization;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.AppRender;

/// <summary>
/// The render connector as the program runs it: EnqueueCardRenderAsync checks the card, the
/// licence (the local trial of a fresh data folder) and the render tools, then renders through
/// the installed FFmpeg and FFprobe.
/// </summary>
[Collection("LocalAppData")]
public class RenderConnectorTests : IDisposable
{
    private ConnectorTestHost _host = new();

    public void Dispose() => _host.Dispose();

    // A 2 s clip under 3.5 s of narration.
    private ObdemexCardData ClipCard(string title)
    {
        var clip = _host.MakeMedia("clip.mp4", "testsrc=duration=2:size=320x240:rate=25");
        var story = new VideoStoryCardData();
        story.Clips.Add(new VideoStoryClipData { VideoPath = clip, TargetDurationSeconds = 2 });
        story.StoryLines.Add(new VideoStoryLineData { Text = "The door was never locked.", OrderIndex = 0, DurationSeconds = 3 });
        story.Audio.UseCustomNarrationAudio = true;
        story.Audio.CustomNarrationAudioPath = _host.MakeMedia("voice.wav", "sine=frequency=440:duration=3.5");
        return new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, Title = title, VideoPath = clip, VideoStory = story };
    }

    // A minute bounds the render, so a wrong length fails the test instead of encoding for hours.
    private static async Task<bool> RenderAsync(ObdemexCardData card)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        return await AppRenderEngineConnector.Instance.EnqueueCardRenderAsync(card, timeout.Token);
    }

    [Fact]
    public async Task ClipStory_RendersThroughFfmpegOverTheNarrationLength()
    {
        var card = ClipCard("Night shift");
        var ready = new List<(Guid Card, string Output)>();
        Action<Guid, Guid, string> onReady = (cardId, _, output) => ready.Add((cardId, output));
        EngineEventBus.CardRenderFinalOutputReady += onReady;
        try
        {
            Assert.True(await RenderAsync(card));
        }
        finally
        {
            EngineEventBus.CardRenderFinalOutputReady -= onReady;
        }

        var expectedOut = Path.Combine(_host.Root, "out", "Night shift_" + card.Id.ToString("N")[..8] + ".mp4");
        Assert.Equal(expectedOut, card.OutputPath);
        Assert.Contains((card.Id, expectedOut), ready);
        // The clip loops under the whole narration, at the 30 fps that a zero setting falls back
        // to, with the voice as an AAC track.
        var streams = ConnectorTestHost.Probe(expectedOut, "stream=codec_type,codec_name,r_frame_rate");
        Assert.Equal(new[] { "codec_name=h264", "codec_type=video", "r_frame_rate=30/1", "codec_name=aac", "codec_type=audio", "r_frame_rate=0/0" }, streams);
        var duration = double.Parse(ConnectorTestHost.Probe(expectedOut, "format=duration")[0]["duration=".Length..], CultureInfo.InvariantCulture);
        Assert.InRange(duration, 3.4, 3.7);
    }

    // Ambient switched on with a file that is not there: the render goes on with the voice alone.
    [Fact]
    public async Task AmbientWithAMissingFile_RendersWithoutTheAmbientInput()
    {
        var card = ClipCard("Ambient");
        card.VideoStory.Audio.EnableAmbient = true;
        card.VideoStory.Audio.AmbientAudioPath = Path.Combine(_host.Root, "rain.wav");

        Assert.True(await RenderAsync(card));

        Assert.Contains("codec_type=audio", ConnectorTestHost.Probe(card.OutputPath, "stream=codec_type"));
    }

    // The scripted FFmpeg tells whether it was started for a render.
    [Fact]
    public async Task ClipStoryWhoseClipFileIsGone_FailsWithoutStartingFfmpeg()
    {
        _host.Dispose();
        _host = new ConnectorTestHost(scriptedTools: true);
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
        // The story-video GPU policy takes the story card the program creates.
        Assert.True(job.NativeGpuStoryVideoAdoptionRequired);
    }

}
