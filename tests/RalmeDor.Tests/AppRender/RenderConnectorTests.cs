using System.Reflection;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.AppRender;

/// <summary>
/// The render connector as the program runs it: EnqueueCardRenderAsync checks the card, the
/// licence (the local trial of a fresh data folder) and the render tools, then renders. FFmpeg
/// and FFprobe are one small script that answers the version check and the probes and writes
/// the arguments it was started with.
/// </summary>
[Collection("LocalAppData")]
public class RenderConnectorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ralmedor-connector-").FullName;
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _argsFile;
    private readonly (string, string, string, int) _settings;

    public RenderConnectorTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        LicenseService.Instance.Initialize();

        var tools = Directory.CreateDirectory(Path.Combine(_root, "tools")).FullName;
        _argsFile = Path.Combine(tools, "ffmpeg.args");
        var script =
            "#!/bin/sh\n" +
            "case \"$*\" in\n" +
            "  -version) echo 'ffmpeg version test'; exit 0;;\n" +
            "  *'-select_streams v:0'*) printf '1080\\n1920\\n30/1\\n4.0\\n'; exit 0;;\n" +
            "  *'-select_streams a:0'*) printf '11.5\\n2\\n48000\\n'; exit 0;;\n" +
            "esac\n" +
            $"for a in \"$@\"; do printf '%s\\n' \"$a\"; done > '{_argsFile}'\n";
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var path = Path.Combine(tools, tool);
            File.WriteAllText(path, script);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var settings = SettingsService.Current;
        _settings = (settings.FfmpegPath, settings.FfprobePath, settings.OutputFolder, settings.Fps);
        settings.FfmpegPath = Path.Combine(tools, "ffmpeg");
        settings.FfprobePath = Path.Combine(tools, "ffprobe");
        settings.OutputFolder = Path.Combine(_root, "out");
        settings.Fps = 0;
        FfmpegHelper.ResetCachedStatus();
    }

    public void Dispose()
    {
        var settings = SettingsService.Current;
        (settings.FfmpegPath, settings.FfprobePath, settings.OutputFolder, settings.Fps) = _settings;
        FfmpegHelper.ResetCachedStatus();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        try { Directory.Delete(_root, true); } catch { }
    }

    private string Touch(string name)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
        return path;
    }

    private ObdemexCardData ClipCard(string title)
    {
        var clip = Touch("clip.mp4");
        var story = new VideoStoryCardData();
        story.Clips.Add(new VideoStoryClipData { VideoPath = clip, TargetDurationSeconds = 4 });
        story.StoryLines.Add(new VideoStoryLineData { Text = "The door was never locked.", OrderIndex = 0, DurationSeconds = 3 });
        story.Audio.UseCustomNarrationAudio = true;
        story.Audio.CustomNarrationAudioPath = Touch("voice.wav");
        return new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, Title = title, VideoPath = clip, VideoStory = story };
    }

    private static Task<bool> RenderAsync(ObdemexCardData card)
        => AppRenderEngineConnector.Instance.EnqueueCardRenderAsync(card);

    [Fact]
    public async Task ClipStory_RendersThroughFfmpegOverTheNarrationLength()
    {
        var card = ClipCard("Night shift");

        Assert.True(await RenderAsync(card));

        var args = File.ReadAllLines(_argsFile);
        var expectedOut = Path.Combine(_root, "out", "Night shift_" + card.Id.ToString("N")[..8] + ".mp4");
        Assert.Equal(expectedOut, card.OutputPath);
        Assert.Equal(expectedOut, args[^1]);
        // The 4 s clip loops under 11.5 s of narration, at the 30 fps that a zero setting falls back to.
        Assert.Equal(new[] { "-stream_loop", "-1", "-i", Path.Combine(_root, "clip.mp4") }, args.Skip(5).Take(4));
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
        card.VideoStory.Audio.AmbientAudioPath = Path.Combine(_root, "rain.wav");

        Assert.True(await RenderAsync(card));

        var args = File.ReadAllLines(_argsFile);
        Assert.Equal(2, args.Count(a => a == "-i"));
        Assert.DoesNotContain(args, a => a.Contains("amix"));
    }

    [Fact]
    public async Task ClipStoryWhoseClipFileIsGone_FailsWithoutStartingFfmpeg()
    {
        var card = ClipCard("Gone");
        File.Delete(card.VideoStory.Clips[0].VideoPath);

        Assert.False(await RenderAsync(card));
        Assert.False(File.Exists(_argsFile));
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

        var job = BuildJob(card);

        Assert.Equal((ObdemexCardKind.VideoStory, card.Id), (job.CardKind, job.OriginCardId));
        Assert.Equal(new[] { "img0.png", "img1.png", "img2.png" }, job.Slides.Select(s => Path.GetFileName(s.PrimarySource!.PhysicalPath)));
        Assert.All(job.Slides, s => Assert.Equal(4.0, s.DurationSeconds, 3));
        Assert.Equal(new[] { "One\n\nTwo\n\nThree", null, null }, job.Slides.Select(s => s.Text));
        Assert.Equal(Path.Combine(_root, "out", "Three images_" + card.Id.ToString("N")[..8] + ".mp4"), job.OutputSettings.OutputPath);
        Assert.Equal((1080, 1920), (job.OutputSettings.Width, job.OutputSettings.Height));
    }

    private static RenderJob BuildJob(ObdemexCardData card)
    {
        var method = typeof(AppRenderEngineConnector).GetMethod("BuildJobFromCard", BindingFlags.NonPublic | BindingFlags.Instance)!;
        try
        {
            return (RenderJob)method.Invoke(AppRenderEngineConnector.Instance, new object[] { card })!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }
}
