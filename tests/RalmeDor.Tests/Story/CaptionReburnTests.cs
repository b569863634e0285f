using System.Diagnostics;
using RalmeDor.App.Features.Captions;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.Story;

public class CaptionReburnTests
{
    [Fact]
    public async Task Reburn_burns_the_srt_into_the_video_in_place_and_keeps_the_uncaptioned_copy()
    {
        using var fx = new StoryCardFixture();
        var video = Path.Combine(fx.Folder, "final.mp4");
        var srt = Path.Combine(fx.Folder, "final.srt");
        // A one-second black 216x384 clip, so any bright pixel after reburning can only come from
        // the burned caption text.
        Ffmpeg("-f lavfi -i color=c=black:s=216x384:d=1 -pix_fmt yuv420p " + video);
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHELLO WORLD\n");
        var settings = SettingsService.Current;
        var previous = settings.FfmpegPath;
        // The service takes the ffmpeg path from the shared settings; the cached status is reset
        // so the new path is used, and the finally block restores both for other tests.
        settings.FfmpegPath = "/usr/bin/ffmpeg";
        FfmpegHelper.ResetCachedStatus();
        try
        {
            var captions = VideoStoryCaptionSettings.CreateDefaults();

            Assert.True(await new CaptionReburnService().ReburnAsync(video, srt, captions));
        }
        finally
        {
            settings.FfmpegPath = previous;
            FfmpegHelper.ResetCachedStatus();
        }

        Assert.True(File.Exists(Path.Combine(fx.Folder, "final.nocaptions.mp4")));
        Assert.True(BrightestLuma(video) > 128, "no caption text in the burned frame");
        // The kept uncaptioned copy is still the plain black frame.
        Assert.True(BrightestLuma(Path.Combine(fx.Folder, "final.nocaptions.mp4")) < 64);
    }

    [Fact]
    public async Task Reburn_refuses_a_missing_video_or_caption_file_before_touching_anything()
    {
        using var fx = new StoryCardFixture();
        // The caption file is never written, so after the missing-video case the second call fails
        // on the SRT path.
        var video = fx.Image("final.mp4");
        var srt = Path.Combine(fx.Folder, "final.srt");
        var service = new CaptionReburnService();

        var noVideo = await Assert.ThrowsAsync<FileNotFoundException>(() => service.ReburnAsync(Path.Combine(fx.Folder, "gone.mp4"), srt, VideoStoryCaptionSettings.CreateDefaults()));
        var noCaptions = await Assert.ThrowsAsync<FileNotFoundException>(() => service.ReburnAsync(video, srt, VideoStoryCaptionSettings.CreateDefaults()));

        Assert.EndsWith("gone.mp4", noVideo.FileName);
        Assert.Equal(srt, noCaptions.FileName);
        // Neither refusal created, renamed or removed any file in the folder.
        Assert.Equal(new[] { "final.mp4" }, Directory.GetFiles(fx.Folder).Select(Path.GetFileName));
    }

    /// <summary>Runs Debian's FFmpeg and returns what it writes to stdout.</summary>
    internal static byte[] Ffmpeg(string args)
    {
        // "-v error" limits stderr to real errors for the assert message, and -y lets output files
        // be overwritten.
        var psi = new ProcessStartInfo("/usr/bin/ffmpeg", "-v error -y " + args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var ms = new MemoryStream();
        // Stdout is read to the end before waiting for exit, because a full output pipe would
        // block the process.
        p.StandardOutput.BaseStream.CopyTo(ms);
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
        return ms.ToArray();
    }

    // The first frame as 8-bit grey, brightest pixel.
    private static int BrightestLuma(string video) => Ffmpeg("-i " + video + " -frames:v 1 -f rawvideo -pix_fmt gray -").Max();
}
