using System.Text.Json;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using Xunit;

namespace RalmeDor.Tests.Publishing;

/// <summary>
/// The Post Kit is written next to the rendered video, under UploadPacks, in a temporary folder.
/// </summary>
public class PublishPackExportTests : IDisposable
{
    /// <summary>
    /// Each test instance writes under its own root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pack-" + Guid.NewGuid().ToString("N"));

    public PublishPackExportTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    private PublishDraft MakeDraft()
    {
        var video = Path.Combine(_root, "render.mp4");
        // 4096 varying bytes make the byte comparison of the copied video meaningful.
        File.WriteAllBytes(video, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
        var srt = Path.Combine(_root, "render.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
        var cover = Path.Combine(_root, "my_cover.png");
        File.WriteAllBytes(cover, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        return new PublishDraft
        {
            DraftId = Guid.NewGuid(),
            OutputVideoPath = video,
            CaptionsPath = srt,
            ThumbnailPath = cover,
            SelectedTitle = "Did you know? Cats purr",
            SelectedDescription = "Why cats purr, in one minute.",
            SuggestedTags = new List<string> { "cats", "story short", "story-short" },
        };
    }

    [Fact]
    public async Task Export_writes_the_post_kit_next_to_the_video_and_records_it_on_the_draft()
    {
        var draft = MakeDraft();

        var pack = await new PublishPackExportService().ExportAsync(draft, CancellationToken.None);

        Assert.StartsWith(Path.Combine(_root, "UploadPacks"), pack.RootPath);
        // The folder name drops the "?" and turns the spaces into underscores.
        Assert.EndsWith("_Did_you_know_Cats_purr_Story_Short", pack.RootPath);
        Assert.Equal(File.ReadAllBytes(draft.OutputVideoPath), File.ReadAllBytes(pack.VideoPath));
        Assert.True(File.Exists(Path.Combine(pack.RootPath, "captions_en.srt")));
        // No VTT file was given, so none is packed.
        Assert.Null(pack.VttPath);
        Assert.Equal(Path.Combine(pack.RootPath, "thumbnail_frame.png"), pack.RecommendedThumbnailPath);
        // A manual cover is packed under a name that sorts first.
        Assert.Equal("00_manual_cover.png", Path.GetFileName(Assert.Single(pack.ThumbnailCandidatePaths)));

        var titles = File.ReadAllLines(pack.TitleSuggestionsPath);
        Assert.Equal("Did you know? Cats purr", titles[0]);
        Assert.Contains("Cats purr | The Reveal", titles);
        Assert.Equal("cats, story short, story-short, shorts, storyshorts, ralmedor, story", File.ReadAllText(pack.TagsPath));
        Assert.Equal("#cats #storyshort #shorts #storyshorts #ralmedor #story", File.ReadAllText(pack.HashtagsPath));
        Assert.StartsWith("TITLE\n", File.ReadAllText(pack.YouTubeFieldsPath).ReplaceLineEndings("\n"));
        var check = File.ReadAllText(pack.PlatformCheckPath);
        Assert.Contains("[OK] Caption sidecar included", check);
        Assert.Contains("[OK] Thumbnail candidate included", check);
        Assert.DoesNotContain("[WARN]", check);

        foreach (var name in new[] { "final.mp4", "captions.srt", "cover.png", "copy_fields.txt", "README.txt" })
            Assert.True(File.Exists(Path.Combine(pack.RootPath, "CreatorPack", name)), name);

        using var manifest = JsonDocument.Parse(File.ReadAllText(pack.ManifestJsonPath));
        Assert.Equal(pack.VideoPath, manifest.RootElement.GetProperty("PackedVideoPath").GetString());
        Assert.Equal(pack.RootPath, draft.LastPublishPackRoot);
        Assert.Equal(pack.ManifestJsonPath, draft.LastPublishPackManifestPath);
        Assert.Equal(pack.ExportedAtUtc, draft.LastPublishPackCreatedUtc);
    }

    [Fact]
    public async Task Second_export_on_the_same_day_gets_its_own_folder()
    {
        var draft = MakeDraft();
        var service = new PublishPackExportService();

        var first = await service.ExportAsync(draft, CancellationToken.None);
        var second = await service.ExportAsync(draft, CancellationToken.None);

        Assert.NotEqual(first.RootPath, second.RootPath);
        // The second folder extends the first folder's name with a suffix.
        Assert.StartsWith(first.RootPath + "_", second.RootPath);
    }

    [Fact]
    public async Task Export_of_a_missing_video_throws_and_writes_nothing()
    {
        var draft = MakeDraft();
        File.Delete(draft.OutputVideoPath);

        // The missing video is detected before any folder is created, and the draft is left
        // unchanged.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new PublishPackExportService().ExportAsync(draft, CancellationToken.None));

        Assert.False(Directory.Exists(Path.Combine(_root, "UploadPacks")));
        Assert.Null(draft.LastPublishPackRoot);
    }
}
