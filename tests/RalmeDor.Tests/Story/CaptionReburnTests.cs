using RalmeDor.App.Features.Captions;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.Story;

public class CaptionReburnTests
{
    [Fact]
    public async Task Reburn_refuses_a_missing_video_or_caption_file_before_touching_anything()
    {
        using var fx = new StoryCardFixture();
        var video = fx.Image("final.mp4");
        var srt = Path.Combine(fx.Folder, "final.srt");
        var service = new CaptionReburnService();

        var noVideo = await Assert.ThrowsAsync<FileNotFoundException>(() => service.ReburnAsync(Path.Combine(fx.Folder, "gone.mp4"), srt, VideoStoryCaptionSettings.CreateDefaults()));
        var noCaptions = await Assert.ThrowsAsync<FileNotFoundException>(() => service.ReburnAsync(video, srt, VideoStoryCaptionSettings.CreateDefaults()));

        Assert.EndsWith("gone.mp4", noVideo.FileName);
        Assert.Equal(srt, noCaptions.FileName);
        Assert.Equal(new[] { "final.mp4" }, Directory.GetFiles(fx.Folder).Select(Path.GetFileName));
    }
}
