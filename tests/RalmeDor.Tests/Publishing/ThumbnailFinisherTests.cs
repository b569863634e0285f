using System.Diagnostics;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.Publishing;

/// <summary>
/// Cover variants are pulled with the real FFmpeg from a small rendered test video in a temporary
/// folder; FFmpeg is set in the settings for the test and restored afterwards.
/// </summary>
[Collection("LocalAppData")]
public class ThumbnailFinisherTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("finisher-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the real setting before
    /// the constructor overrides it.
    /// </summary>
    private readonly string _previousFfmpeg = SettingsService.Current.FfmpegPath;

    public ThumbnailFinisherTests()
    {
        SettingsService.Current.FfmpegPath = "/usr/bin/ffmpeg";
        // The cached FFmpeg status is reset after every path change, here and in Dispose, so the
        // new path is probed again.
        FfmpegHelper.ResetCachedStatus();
    }

    public void Dispose()
    {
        SettingsService.Current.FfmpegPath = _previousFfmpeg;
        FfmpegHelper.ResetCachedStatus();
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public async Task Variants_come_from_the_video_a_reroll_picks_other_frames_and_the_post_kit_carries_them()
    {
        var video = Path.Combine(_root, "render.mp4");
        // testsrc is a moving pattern, 8 s at 25 fps. Frames taken at different times therefore
        // differ, which the reroll check below depends on.
        using (var ffmpeg = Process.Start("/usr/bin/ffmpeg", $"-v error -f lavfi -i testsrc=size=180x320:rate=25:duration=8 -pix_fmt yuv420p \"{video}\"")!)
            await ffmpeg.WaitForExitAsync();
        var extractor = new PublishPackThumbnailExtractor();

        var first = await extractor.CreateFinisherVariantsAsync(video, 0, CancellationToken.None);
        var reroll = await extractor.CreateFinisherVariantsAsync(video, 1, CancellationToken.None);

        Assert.Equal(4, first.Count);
        // Names follow thumbnail_finisher_{reroll, two digits}_{1-based index}.png, in a folder
        // beside the video. So first[0] is _00_1 and reroll[3] is _01_4.
        Assert.Equal(Path.Combine(_root, "thumbnail_finisher", "thumbnail_finisher_00_1.png"), first[0]);
        Assert.Equal("thumbnail_finisher_01_4.png", Path.GetFileName(reroll[3]));
        // Every variant must start with the four-byte PNG signature.
        Assert.All(first.Concat(reroll), path => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(path)[..4]));
        Assert.All(first.Zip(reroll), pair => Assert.NotEqual(File.ReadAllBytes(pair.First), File.ReadAllBytes(pair.Second)));

        var draft = new PublishDraft { DraftId = Guid.NewGuid(), OutputVideoPath = video, SelectedTitle = "Test pattern" };
        var pack = await new PublishPackExportService().ExportWithThumbnailFinisherAsync(draft, reroll, CancellationToken.None);

        // Directory listing order is not guaranteed, hence Order(). The reroll names already sort
        // 1 to 4.
        Assert.Equal(reroll.Select(Path.GetFileName), Directory.GetFiles(Path.Combine(pack.RootPath, "thumbnail_finisher")).Select(Path.GetFileName).Order());
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(pack.VideoPath));
        // The export records its pack root on the draft.
        Assert.Equal(pack.RootPath, draft.LastPublishPackRoot);
    }
}
